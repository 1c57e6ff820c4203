/*
 * Reads every loaded plug-in's config entries into a Snapshot and writes edited values back into
 * them. Read fills the authority and world-key parts through Authority and WorldKeys, then walks
 * Chainloader.PluginInfos and turns each entry into an EntrySlice with Describe. Validate and
 * Commit both find the live entry by plug-in GUID, section and key. Validate runs the policy,
 * read-only and conversion checks without changing anything, while Commit repeats only the lookup
 * and conversion before assigning. Values travel as text through TomlTypeConverter, and each
 * public method reports trouble as a returned message, with null meaning success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace Lawspeaker
{
    public static class Catalog
    {
        public static Snapshot Read()
        {
            Snapshot snap = new Snapshot();
            snap.Plugins = new List<PluginSlice>();
            Authority.Describe(snap);
            WorldKeys.Describe(snap);

            Dictionary<string, PluginInfo> infos = Chainloader.PluginInfos;
            // With no plug-in table the snapshot still carries the authority and key parts, but
            // its plug-in list stays empty.
            if (infos == null) return snap;

            foreach (PluginInfo info in infos.Values)
            {
                // A plug-in without an instance, metadata or config cannot be described, so it is
                // skipped rather than shown half-filled.
                if (info == null || info.Instance == null || info.Metadata == null || info.Instance.Config == null) continue;
                List<ConfigEntryBase> entries;
                // One plug-in whose config throws while its entries are listed is dropped, and the
                // rest of the read goes on.
                try { entries = EntriesOf(info.Instance.Config); } catch { continue; }
                if (entries.Count == 0) continue;

                PluginSlice slice = new PluginSlice();
                slice.Guid = info.Metadata.GUID ?? "";
                // A plug-in with an empty or null Name is listed under its GUID, which is itself
                // "" when the metadata has none.
                slice.Name = string.IsNullOrEmpty(info.Metadata.Name) ? slice.Guid : info.Metadata.Name;
                slice.Version = info.Metadata.Version == null ? "" : info.Metadata.Version.ToString();
                slice.Entries = new List<EntrySlice>();

                for (int i = 0; i < entries.Count; i++)
                {
                    EntrySlice row = Describe(slice.Guid, entries[i]);
                    if (row != null) slice.Entries.Add(row);
                }
                // Entries are ordered by section, then by key, ignoring case; see CompareEntries.
                slice.Entries.Sort(CompareEntries);
                // Checking again here drops a plug-in whose every entry was rejected by Describe.
                if (slice.Entries.Count > 0) snap.Plugins.Add(slice);
            }
            // Plug-ins are ordered by display name with a case-insensitive ordinal compare, so
            // "alpha" and "Beta" sort as a, B.
            snap.Plugins.Sort(delegate (PluginSlice a, PluginSlice b)
            {
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return snap;
        }

        public static string Validate(string pluginGuid, string section, string key, string value, bool pushing)
        {
            // The policy check runs before the lookup, so a refused setting is refused even when
            // its mod is not loaded.
            string refusal = SettingPolicy.Reject(pluginGuid, section, key, value);
            if (refusal != null) return refusal;
            string error;
            ConfigEntryBase entry = Find(pluginGuid, section, key, out error);
            if (entry == null) return error;
            string readOnly = ReadOnlyReason(entry);
            if (readOnly != null) return readOnly;
            string localReason = SettingPolicy.LocalReason(pluginGuid, section, key, entry.SettingType.Name);
            // A local setting may still be edited on this machine; only a push with pushing set to
            // true is refused with its local reason.
            if (pushing && localReason != null) return localReason;
            object ignored;
            // The converted value is thrown away here; Commit converts the text again itself.
            return TryConvert(entry, value, out ignored);
        }

        public static string Commit(string pluginGuid, string section, string key, string value)
        {
            string error;
            ConfigEntryBase entry = Find(pluginGuid, section, key, out error);
            if (entry == null) return error;
            object converted;
            string fault = TryConvert(entry, value, out converted);
            if (fault != null) return fault;
            try
            {
                // Both values are compared in text form, so typing a different spelling of the
                // current value leaves the entry unassigned.
                if (!Same(entry, converted)) entry.BoxedValue = converted;
            }
            catch (Exception e) { return e.Message; }
            return null;
        }

        /// <summary>
        /// Returns null for an entry missing its definition or type, and Read then leaves that
        /// entry out.
        /// </summary>
        private static EntrySlice Describe(string pluginGuid, ConfigEntryBase entry)
        {
            if (entry == null || entry.Definition == null || entry.SettingType == null) return null;
            EntrySlice row = new EntrySlice();
            row.Section = entry.Definition.Section ?? "";
            row.Key = entry.Definition.Key ?? "";
            row.Type = entry.SettingType.Name;
            row.Value = Show(entry.BoxedValue, entry.SettingType);
            row.DefaultValue = Show(entry.DefaultValue, entry.SettingType);
            row.Description = entry.Description == null ? "" : (entry.Description.Description ?? "");
            row.LocalReason = SettingPolicy.LocalReason(pluginGuid, row.Section, row.Key, row.Type);
            row.Local = row.LocalReason != null;
            row.ReadOnlyReason = ReadOnlyReason(entry);
            row.ReadOnly = row.ReadOnlyReason != null;
            row.Choices = Choices(entry);
            row.Min = "";
            row.Max = "";
            // Min and Max stay "" unless Range finds both bounds on the entry's acceptable values.
            Range(entry, row);
            // KindOf reads row.Choices, so it has to run after Choices has filled that list.
            row.Kind = KindOf(entry, row);
            // Float and double settings get "any", as do text, bool and enum settings.
            row.Step = IsIntegral(entry.SettingType) ? "1" : "any";
            return row;
        }

        private static string KindOf(ConfigEntryBase entry, EntrySlice row)
        {
            Type type = entry.SettingType;
            if (type == typeof(bool)) return "bool";
            // An allow-list turns any type into a choice, so an int setting limited to 1, 2 and 4
            // is shown as a choice, not a number; bool is tested first and is never a choice.
            if (type.IsEnum || (row.Choices != null && row.Choices.Count > 0)) return "choice";
            if (IsIntegral(type) || type == typeof(float) || type == typeof(double)) return "number";
            return "text";
        }

        private static bool IsIntegral(Type type)
        {
            return type == typeof(int) || type == typeof(long) || type == typeof(short)
                || type == typeof(byte) || type == typeof(uint) || type == typeof(ushort);
        }

        private static List<string> Choices(ConfigEntryBase entry)
        {
            List<string> choices = new List<string>();
            AcceptableValueBase acceptable = entry.Description == null ? null : entry.Description.AcceptableValues;
            if (acceptable != null)
            {
                // Read the allow-list reflectively rather than naming the concrete generic type.
                PropertyInfo p = acceptable.GetType().GetProperty("AcceptableValues");
                // A missing property leaves raw null, and the enum fallback below can still fill
                // the list.
                object raw = p == null ? null : p.GetValue(acceptable, null);
                System.Collections.IEnumerable seq = raw as System.Collections.IEnumerable;
                // A string is itself enumerable, so without this test it would come out as one
                // choice per character.
                if (seq != null && !(raw is string))
                {
                    foreach (object item in seq) choices.Add(Show(item, entry.SettingType));
                }
            }
            // An enum setting with no allow-list offers every name the enum declares.
            if (choices.Count == 0 && entry.SettingType.IsEnum)
            {
                string[] names = Enum.GetNames(entry.SettingType);
                for (int i = 0; i < names.Length; i++) choices.Add(names[i]);
            }
            return choices;
        }

        private static void Range(ConfigEntryBase entry, EntrySlice row)
        {
            AcceptableValueBase acceptable = entry.Description == null ? null : entry.Description.AcceptableValues;
            if (acceptable == null) return;
            Type type = acceptable.GetType();
            PropertyInfo minP = type.GetProperty("MinValue");
            PropertyInfo maxP = type.GetProperty("MaxValue");
            // Both bounds are needed; an acceptable-values object with only one of them leaves
            // both empty.
            if (minP == null || maxP == null) return;
            row.Min = Show(minP.GetValue(acceptable, null), entry.SettingType);
            row.Max = Show(maxP.GetValue(acceptable, null), entry.SettingType);
        }

        private static string ReadOnlyReason(ConfigEntryBase entry)
        {
            // A type the converter cannot handle is read-only before any tag is looked at, since
            // its value could not be turned back from text.
            if (!TomlTypeConverter.CanConvert(entry.SettingType)) return "this value cannot be edited as text";
            object[] tags = entry.Description == null ? null : entry.Description.Tags;
            if (tags == null) return null;
            for (int i = 0; i < tags.Length; i++)
            {
                object tag = tags[i];
                if (tag == null) continue;
                BrowsableAttribute hidden = tag as BrowsableAttribute;
                // A tag with Browsable set to false wins over everything after it in the array.
                if (hidden != null && !hidden.Browsable) return "the mod hid this setting";
                // Other tools declare their own ConfigurationManagerAttributes types, binary compatible
                // but not the same class, so ReadOnly has to be read off the tag itself.
                object marked = null;
                // A property named ReadOnly is used when one exists, and a field of that name only
                // when it does not.
                PropertyInfo prop = tag.GetType().GetProperty("ReadOnly");
                if (prop != null) marked = prop.GetValue(tag, null);
                else
                {
                    FieldInfo field = tag.GetType().GetField("ReadOnly");
                    if (field != null) marked = field.GetValue(tag);
                }
                // A ReadOnly that is not a bool, or is false, has no effect, and the loop moves on
                // to the next tag.
                if (marked is bool && (bool)marked) return "the mod marked this setting read-only";
            }
            return null;
        }

        private static string TryConvert(ConfigEntryBase entry, string text, out object converted)
        {
            converted = null;
            // On failure converted is left null and the message names the converter's own error.
            try { converted = TomlTypeConverter.ConvertToValue(text, entry.SettingType); }
            catch (Exception e)
            {
                return "could not read that value (" + e.Message + ")";
            }
            AcceptableValueBase acceptable = entry.Description == null ? null : entry.Description.AcceptableValues;
            // The range or allow-list check runs on the converted value, so "7" against a 1 to 5
            // range parses but is refused.
            if (acceptable != null && !acceptable.IsValid(converted))
                return "that value is outside the range this setting allows";
            return null;
        }

        private static bool Same(ConfigEntryBase entry, object converted)
        {
            string current = Show(entry.BoxedValue, entry.SettingType);
            string after = Show(converted, entry.SettingType);
            return string.Equals(current, after, StringComparison.Ordinal);
        }

        private static string Show(object value, Type type)
        {
            // A null value and a null type both show as "", which is also how a missing default
            // appears.
            if (value == null || type == null) return "";
            try
            {
                if (TomlTypeConverter.CanConvert(type))
                    return TomlTypeConverter.ConvertToString(value, type) ?? "";
            }
            catch { }
            // Values the converter cannot handle, or that make it throw, fall back to their own
            // ToString.
            return value.ToString();
        }

        private static ConfigEntryBase Find(string pluginGuid, string section, string key, out string error)
        {
            error = null;
            Dictionary<string, PluginInfo> infos = Chainloader.PluginInfos;
            PluginInfo info;
            // The GUID match uses the dictionary's own comparer, while section and key below are
            // matched exactly with ==, unlike the case-insensitive sorting in Read.
            if (infos == null || !infos.TryGetValue(pluginGuid, out info) || info == null || info.Instance == null)
            {
                error = "that mod is not loaded";
                return null;
            }
            ConfigFile file = info.Instance.Config;
            if (file == null) { error = "that mod has no config"; return null; }
            List<ConfigEntryBase> entries = EntriesOf(file);
            for (int i = 0; i < entries.Count; i++)
            {
                ConfigEntryBase e = entries[i];
                // The first entry with a matching section and key is the one returned.
                if (e != null && e.Definition != null && e.Definition.Section == section && e.Definition.Key == key)
                    return e;
            }
            error = "that setting is not loaded";
            return null;
        }

        private static List<ConfigEntryBase> EntriesOf(ConfigFile file)
        {
            List<ConfigEntryBase> found = new List<ConfigEntryBase>();
            // The config's values are copied into a new list, leaving out nulls, and Read, Find
            // and the loop callers iterate that copy.
            foreach (ConfigEntryBase e in ((IDictionary<ConfigDefinition, ConfigEntryBase>)file).Values) if (e != null) found.Add(e);
            return found;
        }

        private static int CompareEntries(EntrySlice a, EntrySlice b)
        {
            // Entries are grouped by section first, so every key of one section lies next to the
            // others in that section.
            int bySection = string.Compare(a.Section, b.Section, StringComparison.OrdinalIgnoreCase);
            if (bySection != 0) return bySection;
            return string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
        }
    }
}
