/*
 * Runs the sample plugin's settings through the catalogue, the policy checks, the key checks and a
 * change's commit, and checks for each the exact message or value that comes back. Tests that read
 * settings or keys do so inside a using block of a Session named "host". The policy tests and the
 * unanswered-wait test call static members without one. The expected strings must match word for
 * word, so rewording a message means changing these assertions too.
 */
using System.Linq;
using Xunit;

namespace Lawspeaker.Tests
{
    // The rules the jobs rest on: what the catalogue says of each setting, what may change and
    // be shared, and how a change is settled on this computer.
    public class RulesTests
    {
        /// <summary>
        /// Reads the catalogue afresh on every call. Single throws, and so fails the test, when the
        /// sample plugin or the key is missing or appears twice. Keys here must therefore match the
        /// sample's exactly, case included.
        /// </summary>
        private static EntrySlice Entry(string key)
        {
            return Catalog.Read().Plugins.Single(p => p.Guid == SamplePlugin.Guid).Entries.Single(e => e.Key == key);
        }

        [Fact]
        public void CatalogGivesEachSettingItsKindChoicesAndRange()
        {
            using (new Session("host"))
            {
                Assert.Equal("bool", Entry("Loud").Kind);
                Assert.Equal("text", Entry("Greeting").Kind);
                Assert.Equal(new[] { "Clear", "Rain", "Storm" }, Entry("Sky").Choices);
                Assert.Equal("choice", Entry("Size").Kind);
                Assert.Equal(new[] { "small", "large" }, Entry("Size").Choices);
                EntrySlice speed = Entry("Speed");
                // One tuple compares all four fields at once. The bounds and the step come back as
                // text, so Speed reads "1" to "10" in steps of "1".
                Assert.Equal(("number", "1", "10", "1"), (speed.Kind, speed.Min, speed.Max, speed.Step));
                // A setting without a fixed step reports the word "any" where a number would be.
                Assert.Equal("any", Entry("Ratio").Step);
                // Assert.Equal on sequences is order-sensitive, so Lawspeaker must be listed
                // before Sample and not merely be present.
                Assert.Equal(new[] { "Lawspeaker", "Sample" }, Catalog.Read().Plugins.Select(p => p.Name));
            }
        }

        [Fact]
        public void CatalogMarksWhatCannotBeEdited()
        {
            using (new Session("host"))
            {
                // Each kind of read-only setting gives its own reason. Speed, which has none, is
                // reported as editable.
                Assert.Equal("this value cannot be edited as text", Entry("Spot").ReadOnlyReason);
                Assert.Equal("the mod hid this setting", Entry("Hidden").ReadOnlyReason);
                Assert.Equal("the mod marked this setting read-only", Entry("Locked").ReadOnlyReason);
                Assert.False(Entry("Speed").ReadOnly);
                Assert.Equal("Key bindings stay on this computer", Entry("Jump").LocalReason);
            }
        }

        [Fact]
        public void ValidateChecksPolicyThenExistenceThenReadOnlyThenSharingThenValue()
        {
            using (new Session("host"))
            {
                string guid = SamplePlugin.Guid;
                // The null value is reported even though the mod does not exist, so the value
                // check runs before the mod lookup.
                Assert.Equal("the value is missing", Catalog.Validate("nobody", "Misc", "Locked", null, true));
                Assert.Equal("that mod is not loaded", Catalog.Validate("nobody", "Misc", "Locked", "x", true));
                // "speed" differs from the loaded "Speed" only in case and is still not found, so
                // the key lookup is case-sensitive.
                Assert.Equal("that setting is not loaded", Catalog.Validate(guid, "World", "speed", "x", true));
                Assert.Equal("the mod marked this setting read-only", Catalog.Validate(guid, "Misc", "Locked", "x", true));
                // With the last argument true, Jump stops at its local reason. With false it gets
                // past that step and fails on parsing "no such key" instead.
                Assert.Equal("Key bindings stay on this computer", Catalog.Validate(guid, "Keys", "Jump", "x", true));
                Assert.StartsWith("could not read that value", Catalog.Validate(guid, "Keys", "Jump", "no such key", false));
                // 11 is one past the maximum of 10 asserted for Speed and is refused, while 10
                // itself passes, so the upper bound is inclusive.
                Assert.Equal("that value is outside the range this setting allows", Catalog.Validate(guid, "World", "Speed", "11", true));
                Assert.Null(Catalog.Validate(guid, "World", "Speed", "10", true));
            }
        }

        [Fact]
        public void PolicyKeepsOwnKeyAndWindowSettingsLocal()
        {
            // An all-capitals GUID is enough here to get a reason, whatever the section, key and
            // type.
            Assert.NotNull(SettingPolicy.LocalReason("COM.ELVOTIA.LAWSPEAKER", "Any", "Thing", "Int32"));
            // The type name "KeyCode" alone keeps a setting local, whatever its plugin, section
            // and key.
            Assert.Equal("Key bindings stay on this computer", SettingPolicy.LocalReason("a", "b", "c", "KeyCode"));
            Assert.Equal("Window and web settings stay on this computer", SettingPolicy.LocalReason("a", "UI", "WebPort", "Int32"));
            // Null means the setting may be shared.
            Assert.Null(SettingPolicy.LocalReason("a", "Combat", "Damage", "Single"));
        }

        [Fact]
        public void PolicyRejectsBadNamesAndValues()
        {
            // With everything empty, the plugin is the first thing reported.
            Assert.Equal("the plugin is missing", SettingPolicy.Reject("", "", "", null));
            Assert.Equal("the section contains a control character", SettingPolicy.Reject("a", "b\nc", "", null));
            // 181 characters is over the key limit, and 4001 on the next line is over the value
            // limit.
            Assert.Equal("the key is too long", SettingPolicy.Reject("a", "b", new string('k', 181), "v"));
            Assert.Equal("the value is too long", SettingPolicy.Reject("a", "b", "c", new string('v', 4001)));
            Assert.Equal("the value contains a control character", SettingPolicy.Reject("a", "b", "c", "v\u0001"));
            Assert.Null(SettingPolicy.Reject("a", "b", "c", "two\nlines\tand a tab"));
            Assert.Null(SettingPolicy.Reject("a", "b", "c", ""));
        }

        [Fact]
        public void PolicyTellsKeyStoresApart()
        {
            // "global" and "standard" are world key stores, while "player" is a key store but not
            // a world one.
            Assert.True(SettingPolicy.IsKeyStore("player") && SettingPolicy.IsWorldKey("global") && SettingPolicy.IsWorldKey("standard"));
            // "mod" and null belong to neither group, and null gives false rather than throwing.
            Assert.False(SettingPolicy.IsWorldKey("player") || SettingPolicy.IsKeyStore("mod") || SettingPolicy.IsKeyStore(null) || SettingPolicy.IsWorldKey(null));
        }

        [Fact]
        public void KeysRefuseBadNamesValuesAndUnknownStandardKeys()
        {
            using (new Session("host"))
            {
                Assert.Equal("the key is missing", WorldKeys.Validate("global", "", "true", true));
                Assert.Equal("the key is too long", WorldKeys.Validate("global", new string('k', 181), "true", true));
                // A space inside the key is refused along with control characters.
                Assert.Equal("the key contains white space or a control character", WorldKeys.Validate("global", "two words", "true", true));
                Assert.Equal("the value is too long", WorldKeys.Validate("global", "k", new string('v', 4001), true));
                Assert.Equal("the value contains a control character", WorldKeys.Validate("player", "k", "a\nb", false));
                // A name that is well formed but not among the standard keys is still refused in
                // the "standard" store.
                Assert.Equal("that is not a standard key", WorldKeys.Validate("standard", "hardcore", "true", true));
                // Clearing the local player makes the player store answer that no character is
                // loaded. This step comes last because the player stays cleared for the rest of
                // the block.
                Player.m_localPlayer = null;
                Assert.Equal("No character is loaded.", WorldKeys.Validate("player", "k", "true", false));
            }
        }

        [Fact]
        public void KeysReadBackByKindAndGroup()
        {
            using (new Session("host"))
            {
                // The keys are set in the order zeta, playerdamage, defeated_queen, which differs
                // from the order they are read back in.
                ZoneSystem.instance.SetGlobalKey("zeta");
                ZoneSystem.instance.SetGlobalKey("playerdamage 150");
                ZoneSystem.instance.SetGlobalKey("defeated_queen");
                // Commit replaces the 150 that "playerdamage 150" stored with 120.
                WorldKeys.Commit("global", "playerdamage", "120");
                Snapshot snap = Catalog.Read();
                // The keys come back sorted by name, not in the order they were set.
                Assert.Equal(new[] { "defeated_queen", "playerdamage", "zeta" }, snap.GlobalKeys.Select(k => k.Name));
                // A defeated_ key lands in Bosses, playerdamage in World modifiers, and the
                // unknown zeta in Custom.
                Assert.Equal(new[] { "Bosses", "World modifiers", "Custom" }, snap.GlobalKeys.Select(k => k.Group));
                // A key stored with a value is of kind text and reports its value, while a bare
                // key is a bool that reads On.
                Assert.Equal(("text", "120"), (snap.GlobalKeys[1].Kind, snap.GlobalKeys[1].Value));
                Assert.Equal(("bool", true), (snap.GlobalKeys[2].Kind, snap.GlobalKeys[2].On));
                // The standard list always has 13 entries, and the one set above as a global key
                // shows as On.
                Assert.Equal(13, snap.StandardKeys.Count);
                Assert.True(snap.StandardKeys.Single(k => k.Name == "defeated_queen").On);
            }
        }

        [Fact]
        public void ALocalSaveAndAHostsPushCommitHere()
        {
            using (Session game = new Session("host"))
            {
                // Without Push the change is settled on this computer only.
                Authority.Change local = new Authority.Change { Id = "a", Guid = SamplePlugin.Guid, Section = "World", Key = "Speed", Value = "7" };
                // Every change here is prepared under its Id before Begin, and Wait then finds the
                // answer by that Id.
                Authority.Prepare(local.Id);
                Authority.Begin(local);
                // The whole reply is compared, so its field order and its nulls for the fields a
                // local change leaves empty are fixed.
                Assert.Equal("{\"id\":\"a\",\"store\":null,\"ok\":true,\"error\":null,\"pushed\":false,\"guid\":null,\"section\":null,\"key\":null,\"value\":null}", Authority.Wait("a", 100));
                // The config file shows the new value in the "Key = value" form that the config
                // file's Save writes.
                Assert.Contains("Speed = 7", game.Cfg(SamplePlugin.Guid));

                Authority.Change shared = new Authority.Change { Id = "b", Guid = SamplePlugin.Guid, Section = "World", Key = "Speed", Value = "8", Push = true };
                Authority.Prepare(shared.Id);
                Authority.Begin(shared);
                Assert.Contains("\"ok\":true,\"error\":null,\"pushed\":true", Authority.Wait("b", 100));
                Assert.Contains("Speed = 8", game.Cfg(SamplePlugin.Guid));
                // A shared change is logged with the plugin, section, key, value and the word
                // "(shared)".
                Assert.Contains("test.sample [World] Speed = 8 (shared)", game.Log);

                // 80 is above Speed's maximum of 10, and the reply carries the same message
                // Validate gives for that.
                Authority.Change bad = new Authority.Change { Id = "c", Guid = SamplePlugin.Guid, Section = "World", Key = "Speed", Value = "80" };
                Authority.Prepare(bad.Id);
                Authority.Begin(bad);
                Assert.Contains("\"ok\":false,\"error\":\"that value is outside the range this setting allows\"", Authority.Wait("c", 100));
            }
        }

        [Fact]
        public void WaitGivesUpOnAnUnansweredRequest()
        {
            // The request is prepared but never begun, so nothing answers it.
            Authority.Prepare("late");
            Assert.Contains("The server did not answer. Lawspeaker has to be installed there too.", Authority.Wait("late", 50));
            // A second Wait on the same Id finds nothing, so a request can be waited on only once,
            // even when the first wait timed out.
            Assert.Contains("lost the request", Authority.Wait("late", 50));
        }
    }
}
