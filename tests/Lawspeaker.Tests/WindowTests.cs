/*
 * Covers what the plug-in does as the host runs it: reading its settings, writing its start-up
 * lines to the log, and opening and closing the window on F8. It also covers taking input from the
 * character while the window is open, editing the sample plug-in's settings, searching, and adding
 * and clearing world and player keys. Each test drives the window through Session.Click and Type,
 * which find controls by their drawn labels, then checks the config file, the key stores or the
 * screen text.
 */
using Lawspeaker;
using UnityEngine;
using Xunit;

namespace Lawspeaker.Tests
{
    // The jobs of the plug-in and its in-game window, through the frame runner as the host runs it.
    public class WindowTests
    {
        [Fact]
        public void StartsWithItsSettingsAndThePortFromItsConfig()
        {
            // The extra line is written after WebPort, and the other settings checked here take
            // the values the plug-in writes itself.
            using (Session game = new Session("host", "EnableWebGui = false\n"))
            {
                string cfg = game.Cfg(LawspeakerPlugin.PluginGUID);
                foreach (string key in new[] { "Enabled = true", "OpenKey = F8", "EnableWebGui = false", "WebPort = " + game.Port })
                    Assert.Contains(key, cfg);
                Assert.Contains("Lawspeaker ready. In game: F8. Page: http://127.0.0.1:" + game.Port + "/", game.Log);
            }
        }

        [Fact]
        public void DisabledItServesAndDrawsNothing()
        {
            using (Session game = new Session("host", "Enabled = false\n"))
            {
                Input.Press(KeyCode.F8);
                // With Enabled = false, even a press of F8 draws nothing.
                Assert.Empty(game.Frame());
                Assert.Contains("Lawspeaker is disabled.", game.Log);
                Assert.DoesNotContain("ready", game.Log);
            }
        }

        [Fact]
        public void F8OpensAndClosesTheWindowButNotUnderAMenu()
        {
            using (Session game = new Session("host"))
            {
                // The window starts closed, and an F8 press while Menu.Visible is true leaves it
                // closed; once the menu is gone the same key opens it, and a second press closes
                // it.
                Assert.Empty(game.Frame());
                Menu.Visible = true;
                Input.Press(KeyCode.F8);
                Assert.Empty(game.Frame());
                Menu.Visible = false;
                Input.Press(KeyCode.F8);
                Assert.Contains("You are hosting.", game.Screen());
                Input.Press(KeyCode.F8);
                Assert.Empty(game.Frame());
            }
        }

        [Fact]
        public void WhileOpenTheCharacterTakesNoInputAndTheCursorStaysFree()
        {
            using (Session game = new Session("host"))
            {
                game.Frame();
                // Before the window opens the character takes input and the cursor is locked; once
                // open, both the player and a PlayerController refuse input and report an
                // inventory-like state, and the cursor is freed.
                Assert.True(Player.m_localPlayer.TakeInput());
                Assert.Equal(CursorLockMode.Locked, ZCursor.LockState);
                Input.Press(KeyCode.F8);
                game.Frame();
                Assert.False(Player.m_localPlayer.TakeInput());
                Assert.False(new PlayerController().TakeInput());
                Assert.True(new PlayerController().InInventoryEtc());
                Assert.Equal(CursorLockMode.None, ZCursor.LockState);
            }
        }

        [Fact]
        public void EditsAPluginsSettings()
        {
            using (Session game = new Session("host"))
            {
                Input.Press(KeyCode.F8);
                game.Click("Sample   10");
                // The Greeting field shows its current text, hello, so it is found as "hello"
                // below the Greeting line.
                game.Type("hello", "welcome", "Greeting");
                game.Click("Save for everyone", "Greeting");
                Assert.Contains("Greeting = welcome", game.Cfg(SamplePlugin.Guid));
                Assert.Contains("Saved for everyone.", game.Screen());

                // Loud is bound false, so its toggle reads Off, and clicking it saves true.
                game.Click("Off", "Loud");
                Assert.Contains("Loud = true", game.Cfg(SamplePlugin.Guid));

                game.Click("Storm", "Sky");
                Assert.Contains("Sky = Storm", game.Cfg(SamplePlugin.Guid));
                // The chosen enum value is drawn between asterisks.
                Assert.Contains("*Storm*", game.Screen());

                // Reset restores the bound default, hello, after the earlier save of welcome.
                game.Click("Reset", "Greeting");
                Assert.Contains("Greeting = hello", game.Cfg(SamplePlugin.Guid));
            }
        }

        [Fact]
        public void SearchNarrowsTheList()
        {
            using (Session game = new Session("host"))
            {
                Input.Press(KeyCode.F8);
                game.Click("Sample   10");
                // The search box is the first empty field. Only Sky's description holds "weather",
                // so the plug-in's count drops to 1 and Lawspeaker's own entry leaves the list.
                game.Type("", "weather");
                string screen = game.Screen();
                Assert.Contains("Sample   1", screen);
                Assert.Contains("Sky", screen);
                Assert.DoesNotContain("Greeting", screen);
                Assert.DoesNotContain("Lawspeaker   ", screen);
            }
        }

        [Fact]
        public void KeyTabsSetAndClearKeys()
        {
            using (Session game = new Session("host"))
            {
                Input.Press(KeyCode.F8);
                game.Click("Standard keys  13");
                // The "No map" key is set with the Off button and removed with On, which adds and
                // then removes nomap in the global keys.
                game.Click("Off", "No map");
                Assert.Contains("nomap", ZoneSystem.instance.GetGlobalKeys());
                game.Click("On", "No map");
                Assert.DoesNotContain("nomap", ZoneSystem.instance.GetGlobalKeys());

                game.Click("Global keys  0");
                // Both values go into the first empty field after "Add a key". Once the name is
                // typed, that field is no longer empty, so the second Type fills the value field,
                // and the key is saved as "hardcore yes".
                game.Type("", "hardcore", "Add a key");
                game.Type("", "yes", "Add a key");
                game.Click("Add", "Add a key");
                Assert.Contains("hardcore yes", ZoneSystem.instance.GetGlobalKeys());
                Assert.Contains("Saved for the world.", game.Screen());

                game.Click("Player keys  0");
                // Add with no name typed shows an error instead of adding a key.
                game.Click("Add", "Add a key");
                Assert.Contains("The key needs a name.", game.Screen());
                game.Type("", "seen_troll", "Add a key");
                game.Click("Add", "Add a key");
                Assert.Contains("seen_troll", Player.m_localPlayer.GetUniqueKeys());
                game.Click("On", "seen_troll");
                Assert.Empty(Player.m_localPlayer.GetUniqueKeys());
            }
        }

        [Fact]
        public void WorldKeysNeedAWorld()
        {
            using (Session game = new Session("menu"))
            {
                // In the menu role no world exists, so a change to the global store fails with
                // "Not in a world.", and the catalog reports InWorld as false.
                Authority.Change change = new Authority.Change { Id = "k1", Store = "global", Key = "hardcore", Value = "true" };
                Authority.Prepare(change.Id);
                Authority.Begin(change);
                Assert.Contains("\"error\":\"Not in a world.\"", Authority.Wait(change.Id, 100));
                Assert.False(Catalog.Read().InWorld);
            }
        }
    }
}
