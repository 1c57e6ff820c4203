/*
 * A BepInEx plugin that binds its config in Awake and, unless disabled, patches player input and
 * starts the web editor. Each Update runs work queued from other threads, registers RPC handlers
 * on each new ZRoutedRpc instance, lets Authority expire its state, and checks the hotkey, while
 * OnGUI draws the editor window. Ask lets code on another thread, such as the web editor that is
 * given this instance, run work on the game thread and wait up to 3 seconds for its result.
 * LawspeakerInput blocks player input and frees the cursor while the window is open.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Lawspeaker
{
    /// <summary>
    /// PluginGUID also names the Harmony instance, so UnpatchSelf in OnDestroy removes only these
    /// patches.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class LawspeakerPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.elvotia.lawspeaker";
        public const string PluginName = "Lawspeaker";
        public const string PluginVersion = "1.0.0";

        internal static ManualLogSource Log;
        /// <summary>
        /// Read by the window's address label and set once in Awake. A configured value of zero or
        /// less falls back to 8796.
        /// </summary>
        internal static int Port = 8796;

        private static ConfigEntry<bool> s_enabled;
        private static ConfigEntry<KeyboardShortcut> s_openKey;
        private static ConfigEntry<bool> s_web;
        private static ConfigEntry<int> s_port;

        private Harmony m_harmony;
        private LawspeakerWeb m_web;
        /// <summary>
        /// The routed RPC instance the handlers were last registered on. A different instance
        /// triggers a new registration.
        /// </summary>
        private ZRoutedRpc m_rpc;
        /// <summary>
        /// A concurrent queue, because Enqueue and Ask can be called off the game thread while
        /// Drain empties it in Update.
        /// </summary>
        private readonly ConcurrentQueue<Action> m_main =
            new ConcurrentQueue<Action>();

        /// <summary>
        /// Carries the result or the exception from the game-thread lambda back to the thread
        /// waiting in Ask.
        /// </summary>
        private sealed class Slot<T>
        {
            public T Value;
            public Exception Error;
        }

        private void Awake()
        {
            Log = Logger;
            s_enabled = Config.Bind("General", "Enabled", true,
                "Turn Lawspeaker off. The in-game window, the web page, and server " +
                "pushes all stop. A dedicated server has to leave this on for an " +
                "admin's push to land.");
            s_openKey = Config.Bind("General", "OpenKey",
                new KeyboardShortcut(KeyCode.F8), "Opens and closes the in-game editor.");
            s_web = Config.Bind("General", "EnableWebGui", true,
                "Serve the editor at http://127.0.0.1:<WebPort>/ while the game is running.");
            s_port = Config.Bind("General", "WebPort", 8796,
                "Port for the editor. A change applies the next time the game starts.");

            // When disabled, nothing is patched or started, and Update and OnGUI return early as
            // well.
            if (!s_enabled.Value)
            {
                Log.LogInfo("Lawspeaker is disabled.");
                return;
            }

            Port = s_port.Value > 0 ? s_port.Value : 8796;
            m_harmony = new Harmony(PluginGUID);
            m_harmony.PatchAll(typeof(LawspeakerInput));

            if (s_web.Value)
            {
                m_web = new LawspeakerWeb(this, Port);
                m_web.Start();
            }

            Log.LogInfo(PluginName + " ready. In game: " + s_openKey.Value +
                        ". Page: http://127.0.0.1:" + Port + "/");
        }

        private void OnDestroy()
        {
            if (m_web != null) { m_web.Stop(); m_web = null; }
            if (m_harmony != null) { m_harmony.UnpatchSelf(); m_harmony = null; }
            LawspeakerGui.Shutdown();
        }

        private void Update()
        {
            if (s_enabled == null || !s_enabled.Value) return;
            Drain();
            HookRpc();
            Authority.Expire();
            Hotkey();
        }

        private void OnGUI()
        {
            if (s_enabled == null || !s_enabled.Value) return;
            LawspeakerGui.Draw();
        }

        public void Enqueue(Action action)
        {
            if (action != null) m_main.Enqueue(action);
        }

        // Run the work on the game's thread, and wait for the answer here.
        public T Ask<T>(Func<T> work, T fallback)
        {
            if (work == null) return fallback;
            var done = new ManualResetEventSlim(false);
            var slot = new Slot<T>();
            m_main.Enqueue(() =>
            {
                try { slot.Value = work(); }
                catch (Exception e) { slot.Error = e; }
                finally { done.Set(); }
            });
            // After a timeout the queued work may still run later, and its result is discarded.
            if (!done.Wait(TimeSpan.FromSeconds(3)))
            {
                Log.LogWarning(PluginName + ": the page gave up waiting on the game.");
                return fallback;
            }
            if (slot.Error != null)
            {
                Log.LogWarning(PluginName + ": " + slot.Error.Message);
                return fallback;
            }
            return slot.Value;
        }

        private void Drain()
        {
            while (m_main.TryDequeue(out var action))
            {
                // Each action's exception is logged on its own, so one failure does not stop the
                // rest of the queue.
                try { action(); }
                catch (Exception e) { Log.LogError(PluginName + ": " + e); }
            }
        }

        private void HookRpc()
        {
            var rpc = ZRoutedRpc.instance;
            // Registers only when an instance exists and differs from the last one seen, so the
            // handlers are added once per instance.
            if (rpc == null || rpc == m_rpc) return;
            rpc.Register<string>(Authority.PushRpc, Authority.OnPush);
            rpc.Register<string>(Authority.ApplyRpc, Authority.OnApply);
            rpc.Register<string>(Authority.ResultRpc, Authority.OnResult);
            m_rpc = rpc;
            Log.LogInfo(PluginName + ": listening for admin pushes.");
        }

        private void Hotkey()
        {
            // The hotkey is ignored without a local player and while any menu, console, inventory,
            // text input or chat window is open, so typing the key elsewhere does not toggle the
            // editor.
            if (Player.m_localPlayer == null || s_openKey == null) return;
            if (Menu.IsVisible() || Console.IsVisible() ||
                InventoryGui.IsVisible() || TextInput.IsVisible() ||
                Minimap.InTextInput()) return;
            if (Chat.instance != null && Chat.instance.IsChatDialogWindowVisible()) return;
            if (s_openKey.Value.IsDown()) LawspeakerGui.Toggle();
        }
    }

    // Stop the player moving while the editor is up.
    internal static class LawspeakerInput
    {
        [HarmonyPatch(typeof(Player), "TakeInput")]
        [HarmonyPrefix]
        public static bool PlayerTakeInput(ref bool __result)
        {
            // Returning false skips the original method, and the result of false tells the game
            // there is no player input this frame.
            if (!LawspeakerGui.IsOpen) return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        [HarmonyPrefix]
        public static bool ControllerTakeInput(ref bool __result)
        {
            if (!LawspeakerGui.IsOpen) return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
        [HarmonyPostfix]
        public static void InInventoryEtc(ref bool __result)
        {
            // Runs after the original and reports true while the editor is open.
            if (LawspeakerGui.IsOpen) __result = true;
        }

        // Keep the cursor free while the editor is open.
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        [HarmonyPostfix]
        public static void KeepCursorFree()
        {
            // Runs after the camera's own mouse capture, so it overrides any lock the camera just
            // applied.
            if (!LawspeakerGui.IsOpen) return;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }
}
