// Stand-in for BepInEx 5, the plug-in loader: the plug-in base class, its attribute, the config
// folder, the loaded plug-in list and the log. Only what Lawspeaker and the host call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    public static class Paths
    {
        // Set by the host before any plug-in is made.
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Makes the plug-in as the loader does: the instance, its entry in PluginInfos, then Awake.
        public static BaseUnityPlugin Load(Type type)
        {
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            if (meta == null || PluginInfos.ContainsKey(meta.GUID)) return null;
            BaseUnityPlugin plugin = (BaseUnityPlugin)Activator.CreateInstance(type, true);
            PluginInfos[meta.GUID] = new PluginInfo { Instance = plugin, Metadata = meta };
            plugin.Send("Awake");
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_name;

        public ManualLogSource(string name)
        {
            m_name = name;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            System.Console.WriteLine("[" + level + ": " + m_name + "] " + data);
        }
    }
}
