// Stand-in for the host program's frame loop: it makes the plug-ins as the loader does, then each
// frame runs every plug-in's Update, the camera's cursor capture and every plug-in's OnGUI.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Stubs
{
    public class FrameRunner
    {
        private readonly List<BaseUnityPlugin> m_plugins = new List<BaseUnityPlugin>();

        public string Role { get; }

        // One process in one role: "menu" (no network, world or character), "host" (a listen
        // server with a world and a character) or "server" (a dedicated server: a world and no
        // character). A "client" starts as in the menu; Network.Connect brings it into a world.
        public FrameRunner(string role)
        {
            Role = role;
            Network.Close();
            Chainloader.PluginInfos.Clear();
            Menu.Visible = Console.Visible = InventoryGui.Visible = TextInput.Visible = false;
            bool inWorld = role == "host" || role == "server";
            ZNet.instance = inWorld ? new ZNet(true, role == "server") : null;
            ZRoutedRpc.instance = inWorld ? new ZRoutedRpc(NewUid()) : null;
            ZoneSystem.instance = inWorld ? new ZoneSystem() : null;
            Player.m_localPlayer = role == "host" ? new Player() : null;
        }

        public static long NewUid()
        {
            return Random.Shared.NextInt64(1, long.MaxValue);
        }

        public BaseUnityPlugin Load(Type type)
        {
            BaseUnityPlugin plugin = Chainloader.Load(type);
            if (plugin != null) m_plugins.Add(plugin);
            return plugin;
        }

        public void Frame()
        {
            Input.BeginFrame();
            Network.Poll();
            foreach (BaseUnityPlugin plugin in m_plugins) plugin.Send("Update");
            GameCamera.UpdateMouseCapture();
            GUI.BeginFrame();
            foreach (BaseUnityPlugin plugin in m_plugins) plugin.Send("OnGUI");
            GUI.EndFrame();
        }

        public void Quit()
        {
            foreach (BaseUnityPlugin plugin in m_plugins) plugin.Send("OnDestroy");
            m_plugins.Clear();
            Network.Close();
        }
    }
}
