/*
 * Sets up one play session for a test: a fresh temporary config folder, a Lawspeaker config that
 * points its web server at a free loopback port, captured console output, a reset window, and a
 * FrameRunner with Lawspeaker and SamplePlugin loaded in that order. Tests then drive it through
 * Frame, Click and Type, which find controls by label in the lines GUI holds after each frame.
 * They read results back through Cfg and Log. Dispose stops the runner, restores the console and
 * removes the folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Stubs;
using UnityEngine;
using Xunit;

// The tests share the stand-ins' static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lawspeaker.Tests
{
    /// <summary>
    /// Passed as a tag on the Locked setting to mark it as not editable.
    /// </summary>
    public class Flags
    {
        public bool ReadOnly;
    }

    // A plug-in with one setting of each kind the editor knows.
    [BepInPlugin(Guid, "Sample", "2.1.0")]
    public class SamplePlugin : BaseUnityPlugin
    {
        public const string Guid = "test.sample";
        public enum Weather { Clear, Rain, Storm }

        /// <summary>
        /// Binds ten settings, one per kind the editor handles: a string, a bool, an enum, a ranged
        /// int, a ranged float, a listed string, a shortcut, a read-only tag, a non-browsable tag
        /// and a Vector2.
        /// </summary>
        private void Awake()
        {
            Config.Bind("Text", "Greeting", "hello", "What the sign says.");
            Config.Bind("Text", "Loud", false, "Shout it.");
            Config.Bind("World", "Sky", Weather.Clear, "The weather.");
            Config.Bind("World", "Speed", 5, new ConfigDescription("How fast.", new AcceptableValueRange<int>(1, 10)));
            Config.Bind("World", "Ratio", 0.5f, new ConfigDescription("How much.", new AcceptableValueRange<float>(0f, 1f)));
            Config.Bind("World", "Size", "small", new ConfigDescription("How big.", new AcceptableValueList<string>("small", "large")));
            Config.Bind("Keys", "Jump", new KeyboardShortcut(KeyCode.J), "Jumps.");
            Config.Bind("Misc", "Locked", 1, new ConfigDescription("Fixed.", null, new Flags { ReadOnly = true }));
            Config.Bind("Misc", "Hidden", 2, new ConfigDescription("Secret.", null, new BrowsableAttribute(false)));
            Config.Bind("Misc", "Spot", new Vector2(1f, 2f), "No text form.");
        }
    }

    // One process in one role, with Lawspeaker and the sample plug-in loaded in a fresh folder.
    public sealed class Session : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "lawspeaker-" + System.Guid.NewGuid().ToString("N"));
        public readonly FrameRunner Runner;
        public readonly int Port = FreePort();
        private readonly StringWriter m_log = new StringWriter();
        private readonly TextWriter m_out = System.Console.Out;

        /// <summary>
        /// Every step that shapes the plug-in's start comes before the runner loads it. The config
        /// folder and the .cfg exist first, so Lawspeaker reads WebPort from the file, and
        /// ownConfig lines are added after it. Console output is redirected first, so the start-up
        /// messages land in Log.
        /// </summary>
        public Session(string role, string ownConfig = "")
        {
            Paths.ConfigPath = Path.Combine(Root, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, LawspeakerPlugin.PluginGUID + ".cfg"),
                "[General]\nWebPort = " + Port + "\n" + ownConfig);
            System.Console.SetOut(TextWriter.Synchronized(m_log));
            // The window keeps its tab, search and selection between opens, as a player would
            // expect; each test starts from a fresh window.
            foreach (string field in new[] { "s_query", "s_selected" })
                typeof(LawspeakerGui).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, "");
            typeof(LawspeakerGui).GetField("s_tab", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, "mods");
            LawspeakerGui.Note(null, false);
            Runner = new FrameRunner(role);
            Runner.Load(typeof(LawspeakerPlugin));
            Runner.Load(typeof(SamplePlugin));
        }

        public string Log { get { return m_log.ToString(); } }

        public string Cfg(string guid)
        {
            return File.ReadAllText(Path.Combine(Paths.ConfigPath, guid + ".cfg"));
        }

        public List<string> Frame(int count = 1)
        {
            // Returns the lines GUI holds after the last of the frames.
            for (int i = 0; i < count; i++) Runner.Frame();
            return GUI.Lines.ToList();
        }

        public string Screen()
        {
            return string.Join("\n", Frame());
        }

        // The number of the first control labelled text that is drawn after a line holding after.
        public int Control(string text, string after = null)
        {
            List<string> lines = Frame();
            int start = after == null ? 0 : lines.FindIndex(l => l.Contains(after));
            Assert.True(start >= 0, "no line holds " + after);
            Regex control = new Regex(@"\[(\d+)\] " + Regex.Escape(text) + @"(?=  |$)");
            for (int i = start; i < lines.Count; i++)
            {
                Match match = control.Match(lines[i]);
                if (match.Success) return int.Parse(match.Groups[1].Value);
            }
            throw new Xunit.Sdk.XunitException("no control " + text + " in\n" + string.Join("\n", lines));
        }

        public void Click(string text, string after = null)
        {
            GUI.Click(Control(text, after));
            // Control already ran one frame; two more pass so the click and what it changes have
            // gone through the frame loop before the caller checks.
            Frame(2);
        }

        public void Type(string field, string text, string after = null)
        {
            // A text field is labelled with its current text in quotes, so Type("hello", …) finds
            // the field now showing hello, and Type("", …) finds the first empty one.
            GUI.Type(Control("\"" + field + "\"", after), text);
            Frame();
        }

        public void Dispose()
        {
            Runner.Quit();
            System.Console.SetOut(m_out);
            // An IOException while deleting is swallowed, so a file still held open does not fail
            // the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        private static int FreePort()
        {
            // Port 0 makes the system pick an unused port; the listener is stopped so the plug-in
            // can bind the same port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
