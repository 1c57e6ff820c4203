using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lawspeaker
{
    /// <summary>
    /// What the web page receives: the local role plus every plugin that has at least one
    /// describable setting.
    /// </summary>
    public sealed class Snapshot
    {
        public string Role { get; set; }
        public string RoleLabel { get; set; }
        public bool CanPush { get; set; }
        public bool InWorld { get; set; }
        public bool Dedicated { get; set; }
        public List<PluginSlice> Plugins { get; set; }
    }

    public sealed class PluginSlice
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public List<EntrySlice> Entries { get; set; }
    }

    public sealed class EntrySlice
    {
        public string Section { get; set; }
        public string Key { get; set; }
        public string Type { get; set; }
        public string Kind { get; set; }
        public string Value { get; set; }
        public string DefaultValue { get; set; }
        public string Description { get; set; }
        public bool Local { get; set; }
        public string LocalReason { get; set; }
        public bool ReadOnly { get; set; }
        public string ReadOnlyReason { get; set; }
        public List<string> Choices { get; set; }
        public string Min { get; set; }
        public string Max { get; set; }
        public string Step { get; set; }
    }

    public static class Catalog
    {
        /// <summary>
        /// Plugins whose config cannot be enumerated are skipped, so one faulty mod cannot hide the
        /// others.
        /// </summary>
        public static Snapshot Read()
        {
            Snapshot snap = new Snapshot();
            snap.Plugins = new List<PluginSlice>();
            // The role is filled in first, so even with no plugins loaded the page still learns
            // who may push.
            Authority.Describe(snap);

            Dictionary<string, PluginInfo> infos = Chainloader.PluginInfos;
            if (infos == null) return snap;

            foreach (PluginInfo info in infos.Values)
            {
                if (info == null || info.Instance == null || info.Metadata == null || info.Instance.Config == null) continue;
                List<ConfigEntryBase> entries;
                try { entries = EntriesOf(info.Instance.Config); } catch { continue; }
                // Mods with no entries are left out, and so are mods whose entries all fail
                // Describe.
                if (entries.Count == 0) continue;

                PluginSlice slice = new PluginSlice();
                slice.Guid = info.Metadata.GUID ?? "";
                // A mod with no name is listed under its GUID, so the sort below always has a
                // value to compare.
                slice.Name = string.IsNullOrEmpty(info.Metadata.Name) ? slice.Guid : info.Metadata.Name;
                slice.Version = info.Metadata.Version == null ? "" : info.Metadata.Version.ToString();
                slice.Entries = new List<EntrySlice>();

                for (int i = 0; i < entries.Count; i++)
                {
                    EntrySlice row = Describe(slice.Guid, entries[i]);
                    if (row != null) slice.Entries.Add(row);
                }
                slice.Entries.Sort(CompareEntries);
                if (slice.Entries.Count > 0) snap.Plugins.Add(slice);
            }
            // Case-insensitive order, so "alpha" and "Beta" sort the way a reader expects.
            snap.Plugins.Sort(delegate (PluginSlice a, PluginSlice b)
            {
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return snap;
        }

        /// <summary>
        /// Returns null when the change may go ahead, or else the first reason it may not. The
        /// order is policy, then existence, then read-only, then local-only (only when pushing),
        /// then conversion and range.
        /// </summary>
        public static string Validate(string pluginGuid, string section, string key, string value, bool pushing)
        {
            string refusal = SettingPolicy.Reject(pluginGuid, section, key, value);
            if (refusal != null) return refusal;
            string error;
            ConfigEntryBase entry = Find(pluginGuid, section, key, out error);
            if (entry == null) return error;
            string readOnly = ReadOnlyReason(entry);
            if (readOnly != null) return readOnly;
            string localReason = SettingPolicy.LocalReason(pluginGuid, section, key, entry.SettingType.Name);
            // A setting that is local only can still be changed on this computer; it is refused
            // only when it would be shared.
            if (pushing && localReason != null) return localReason;
            object ignored;
            return TryConvert(entry, value, out ignored);
        }

        /// <summary>
        /// Does not check read-only or policy again, so every caller validates first.
        /// </summary>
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
                // Assigns only when the text form differs, so an unchanged value raises no change
                // event on the entry.
                if (!Same(entry, converted)) entry.BoxedValue = converted;
            }
            catch (Exception e) { return e.Message; }
            return null;
        }

        /// <summary>
        /// Returns null for an entry with no definition or type. Such entries are skipped, never
        /// shown half-filled.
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
            Range(entry, row);
            // Runs after Choices, because a non-enum type that has an allow-list is shown as a
            // choice.
            row.Kind = KindOf(entry, row);
            // Integral types step by 1. Floats and doubles use "any" so the number input accepts
            // fractions.
            row.Step = IsIntegral(entry.SettingType) ? "1" : "any";
            return row;
        }

        private static string KindOf(ConfigEntryBase entry, EntrySlice row)
        {
            Type type = entry.SettingType;
            if (type == typeof(bool)) return "bool";
            // An enum, or any type with a non-empty allow-list, is a choice even when it is
            // numeric.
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
                object raw = p == null ? null : p.GetValue(acceptable, null);
                System.Collections.IEnumerable seq = raw as System.Collections.IEnumerable;
                // A string is itself enumerable, so it is excluded to avoid listing its characters
                // one by one.
                if (seq != null && !(raw is string))
                {
                    foreach (object item in seq) choices.Add(Show(item, entry.SettingType));
                }
            }
            // The enum names are a fallback only when the mod gave no allow-list of its own.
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
            // Both bounds must exist; otherwise Min and Max stay as the empty strings set in
            // Describe.
            if (minP == null || maxP == null) return;
            row.Min = Show(minP.GetValue(acceptable, null), entry.SettingType);
            row.Max = Show(maxP.GetValue(acceptable, null), entry.SettingType);
        }

        private static string ReadOnlyReason(ConfigEntryBase entry)
        {
            // Types the TOML converter cannot handle could not be parsed back from text, so they
            // are blocked before the tags are checked.
            if (!TomlTypeConverter.CanConvert(entry.SettingType)) return "this value cannot be edited as text";
            object[] tags = entry.Description == null ? null : entry.Description.Tags;
            if (tags == null) return null;
            for (int i = 0; i < tags.Length; i++)
            {
                object tag = tags[i];
                if (tag == null) continue;
                BrowsableAttribute hidden = tag as BrowsableAttribute;
                if (hidden != null && !hidden.Browsable) return "the mod hid this setting";
                // Other tools declare their own ConfigurationManagerAttributes types, binary compatible
                // but not the same class, so ReadOnly has to be read off the tag itself.
                object marked = null;
                PropertyInfo prop = tag.GetType().GetProperty("ReadOnly");
                if (prop != null) marked = prop.GetValue(tag, null);
                else
                {
                    FieldInfo field = tag.GetType().GetField("ReadOnly");
                    if (field != null) marked = field.GetValue(tag);
                }
                // Only a real boolean true counts; a null or non-bool ReadOnly member is ignored.
                if (marked is bool && (bool)marked) return "the mod marked this setting read-only";
            }
            return null;
        }

        private static string TryConvert(ConfigEntryBase entry, string text, out object converted)
        {
            converted = null;
            // Parse errors come back as a message instead of an exception, so the caller can show
            // them to the user.
            try { converted = TomlTypeConverter.ConvertToValue(text, entry.SettingType); }
            catch (Exception e)
            {
                return "could not read that value (" + e.Message + ")";
            }
            AcceptableValueBase acceptable = entry.Description == null ? null : entry.Description.AcceptableValues;
            // The range check runs on the converted value, so "5" and "5.0" are judged the same
            // for a float.
            if (acceptable != null && !acceptable.IsValid(converted))
                return "that value is outside the range this setting allows";
            return null;
        }

        /// <summary>
        /// Values are compared through their text form, so boxed values of one setting type compare
        /// by content rather than by reference.
        /// </summary>
        private static bool Same(ConfigEntryBase entry, object converted)
        {
            string current = Show(entry.BoxedValue, entry.SettingType);
            string after = Show(converted, entry.SettingType);
            return string.Equals(current, after, StringComparison.Ordinal);
        }

        private static string Show(object value, Type type)
        {
            // Null becomes an empty string, which is why an empty Min or Max means "no bound".
            if (value == null || type == null) return "";
            try
            {
                if (TomlTypeConverter.CanConvert(type))
                    return TomlTypeConverter.ConvertToString(value, type) ?? "";
            }
            catch { }
            // Falls back to ToString when the converter cannot handle the type or throws.
            return value.ToString();
        }

        private static ConfigEntryBase Find(string pluginGuid, string section, string key, out string error)
        {
            error = null;
            Dictionary<string, PluginInfo> infos = Chainloader.PluginInfos;
            PluginInfo info;
            // A null GUID would make TryGetValue throw instead of returning this message.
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
                // Section and key must match exactly, with case, unlike the case-insensitive
                // display sort.
                if (e != null && e.Definition != null && e.Definition.Section == section && e.Definition.Key == key)
                    return e;
            }
            error = "that setting is not loaded";
            return null;
        }

        private static List<ConfigEntryBase> EntriesOf(ConfigFile file)
        {
            List<ConfigEntryBase> found = new List<ConfigEntryBase>();
            // The cast reaches the entries through ConfigFile's dictionary interface.
            foreach (ConfigEntryBase e in ((IDictionary<ConfigDefinition, ConfigEntryBase>)file).Values) if (e != null) found.Add(e);
            return found;
        }

        private static int CompareEntries(EntrySlice a, EntrySlice b)
        {
            int bySection = string.Compare(a.Section, b.Section, StringComparison.OrdinalIgnoreCase);
            if (bySection != 0) return bySection;
            return string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class Authority
    {
        public const string PushRpc = "Lawspeaker_Push";
        public const string ApplyRpc = "Lawspeaker_Apply";
        public const string ResultRpc = "Lawspeaker_Result";

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// Pending requests keyed by id. The web thread waits on them while the game thread and RPC
        /// handlers settle them.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Pending> Waiting = new ConcurrentDictionary<string, Pending>();

        public sealed class Change
        {
            public string Id { get; set; }
            public string Guid { get; set; }
            public string Section { get; set; }
            public string Key { get; set; }
            public string Value { get; set; }
            public bool Push { get; set; }
        }

        public sealed class Reply
        {
            public string Id { get; set; }
            public bool Ok { get; set; }
            public string Error { get; set; }
            public bool Pushed { get; set; }
            public string Guid { get; set; }
            public string Section { get; set; }
            public string Key { get; set; }
            public string Value { get; set; }
        }

        private sealed class Pending
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
            /// <summary>
            /// Start time in ticks, which Expire compares against an eight-second cutoff.
            /// </summary>
            public readonly long Started = DateTime.UtcNow.Ticks;
            public bool Ok;
            public string Error;
            public bool Pushed;
            /// <summary>
            /// Set once. Finish ignores later results, so a late server reply cannot overwrite a
            /// timeout.
            /// </summary>
            public bool Settled;
        }

        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, JsonSettings);
        }

        public static Change ReadChange(string json)
        {
            return Parse<Change>(json);
        }

        public static void Describe(Snapshot snap)
        {
            ZNet net = ZNet.instance;
            snap.InWorld = net != null;
            snap.Dedicated = net != null && net.IsCurrentServerDedicated();
            // Hosts and admins can push, but an admin client still needs the server to confirm.
            snap.CanPush = net != null && (net.IsServer() || net.LocalPlayerIsAdminOrHost());

            if (net == null)
            {
                snap.Role = "menu";
                snap.RoleLabel = "Not in a world. Changes stay on this computer.";
            }
            else if (net.IsServer() && snap.Dedicated)
            {
                snap.Role = "host";
                snap.RoleLabel = "This is the dedicated server. Saving a shared setting updates everyone connected.";
            }
            else if (net.IsServer())
            {
                snap.Role = "host";
                snap.RoleLabel = "You are hosting. Saving a shared setting updates everyone connected.";
            }
            else if (net.LocalPlayerIsAdminOrHost())
            {
                snap.Role = "admin";
                snap.RoleLabel = "You are an admin on this server. You can push shared settings.";
            }
            else
            {
                snap.Role = "player";
                snap.RoleLabel = snap.Dedicated
                    ? "You are not an admin. Edits stay on this computer."
                    : "You are not the host. Edits stay on this computer.";
            }
        }

        public static bool IsHost()
        {
            return ZNet.instance != null && ZNet.instance.IsServer();
        }

        /// <summary>
        /// Called before Begin is queued so that Wait finds the entry even if it runs first.
        /// </summary>
        public static void Prepare(string id)
        {
            Waiting[id] = new Pending();
        }

        // Runs on the game thread. A host commits locally and fans out; a client with the
        // permission sends one small message; anything else never leaves this computer.
        public static void Begin(Change change)
        {
            if (change == null || string.IsNullOrEmpty(change.Id)) return;
            Pending pending;
            // Creates the entry when Prepare was skipped, so Finish always has a target.
            if (!Waiting.TryGetValue(change.Id, out pending))
            {
                pending = new Pending();
                Waiting[change.Id] = pending;
            }
            bool push = change.Push;
            pending.Pushed = push;

            string refusal = Catalog.Validate(change.Guid, change.Section, change.Key, change.Value, push);
            if (refusal != null)
            {
                Finish(change.Id, false, refusal);
                LawspeakerGui.Note(refusal, true);
                return;
            }

            // A local edit, or a push made by the host, commits here. Only an admin client goes
            // through the server.
            if (!push || IsHost())
            {
                string fault = Catalog.Commit(change.Guid, change.Section, change.Key, change.Value);
                if (fault != null) { Finish(change.Id, false, fault); LawspeakerGui.Note(fault, true); return; }
                // The host commits before broadcasting, so it never sends out a value it failed to
                // apply itself.
                if (push) Broadcast(change);
                Note(change, true, push);
                LawspeakerGui.Note(push ? "Saved for everyone." : "Saved on this computer.", false);
                Finish(change.Id, true, null);
                return;
            }

            ZNet net = ZNet.instance;
            if (net == null || !net.LocalPlayerIsAdminOrHost())
            {
                Finish(change.Id, false, "You are not a server admin.");
                LawspeakerGui.Note("You are not a server admin.", true);
                return;
            }
            ZNetPeer server = net.GetServerPeer();
            if (server == null || ZRoutedRpc.instance == null)
            {
                Finish(change.Id, false, "Not connected to a server.");
                LawspeakerGui.Note("Not connected to a server.", true);
                return;
            }
            LawspeakerGui.Note("Sending to the server…", false);
            // No Finish is called here; the request stays pending until OnResult or Expire settles
            // it.
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, PushRpc, Serialize(change));
        }

        // Blocks the web thread until the change settles or the time runs out.
        public static string Wait(string id, int milliseconds)
        {
            Pending pending;
            if (!Waiting.TryGetValue(id, out pending))
                return Serialize(new Reply { Id = id, Ok = false, Error = "lost the request" });
            // With the pending entry settled but no event yet, or the reverse, the Settled flag
            // decides the result.
            bool arrived = pending.Done.Wait(milliseconds);
            Reply reply = new Reply { Id = id };
            if (!arrived || !pending.Settled)
            {
                Finish(id, false, "The server did not answer. Lawspeaker has to be installed there too.");
                reply.Ok = false;
                reply.Error = "The server did not answer. Lawspeaker has to be installed there too.";
            }
            else
            {
                reply.Ok = pending.Ok;
                reply.Error = pending.Error;
                // Pushed is reported only for a success, so a failed push never reads as shared.
                reply.Pushed = pending.Ok && pending.Pushed;
            }
            Pending ignored;
            // Removed whatever the outcome, so each id can be waited on only once.
            Waiting.TryRemove(id, out ignored);
            return Serialize(reply);
        }

        // Settles any request still unanswered after eight seconds.
        public static void Expire()
        {
            long old = DateTime.UtcNow.AddSeconds(-8).Ticks;
            foreach (KeyValuePair<string, Pending> item in Waiting)
            {
                // Settles timed-out requests but does not remove them; that is left to Wait.
                if (!item.Value.Settled && item.Value.Started < old)
                    Finish(item.Key, false, "The server did not answer. Lawspeaker has to be installed there too.");
            }
        }

        public static void OnPush(long sender, string payload)
        {
            // Only the server handles pushes. A client that receives one ignores it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            Change change = Parse<Change>(payload);
            if (change == null) { ReplyTo(sender, new Reply { Ok = false, Error = "could not read that change" }); return; }

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            string host = HostOf(peer);
            // Admin status is checked on the server against the sender's own host name, not taken
            // from the payload.
            if (peer == null || string.IsNullOrEmpty(host) || !ZNet.instance.IsAdmin(host))
            {
                ReplyTo(sender, Failed(change, "You are not a server admin."));
                return;
            }

            // The server validates again, because the client's own checks do not count on the
            // server.
            string fault = Catalog.Validate(change.Guid, change.Section, change.Key, change.Value, true);
            if (fault == null) fault = Catalog.Commit(change.Guid, change.Section, change.Key, change.Value);
            if (fault != null) { ReplyTo(sender, Failed(change, fault)); return; }

            Broadcast(change);
            Note(change, true, true);
            // The reply carries the full change so that the sender can apply it itself in
            // OnResult.
            ReplyTo(sender, new Reply { Id = change.Id, Ok = true, Pushed = true, Guid = change.Guid, Section = change.Section, Key = change.Key, Value = change.Value });
        }

        public static void OnApply(long sender, string payload)
        {
            // Accepted only on a client and only from the server peer, so a fellow client cannot
            // push values.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !peer.m_server) return;
            Change change = Parse<Change>(payload);
            if (change == null) return;
            // Local-only settings are skipped on receipt, even though the server sent them.
            if (Catalog.Validate(change.Guid, change.Section, change.Key, change.Value, true) != null) return;
            Catalog.Commit(change.Guid, change.Section, change.Key, change.Value);
        }

        public static void OnResult(long sender, string payload)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !peer.m_server) return;
            Reply reply = Parse<Reply>(payload);
            if (reply == null || string.IsNullOrEmpty(reply.Id)) return;
            // The admin client commits the value only after the server says yes, so it never
            // applies a refused change.
            if (reply.Ok) Catalog.Commit(reply.Guid, reply.Section, reply.Key, reply.Value);
            Finish(reply.Id, reply.Ok, reply.Error);
            if (!reply.Ok) LawspeakerGui.Note(string.IsNullOrEmpty(reply.Error) ? "The server refused that change." : reply.Error, true);
            else LawspeakerGui.Note("Pushed to the server.", false);
        }

        public static void Broadcast(Change change)
        {
            if (change == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;
            // Target 0 is the routed-RPC broadcast address, which reaches every connected peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, ApplyRpc, Serialize(change));
        }

        private static void ReplyTo(long target, Reply reply)
        {
            if (ZRoutedRpc.instance == null || reply == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(target, ResultRpc, Serialize(reply));
        }

        private static Reply Failed(Change change, string error)
        {
            return new Reply { Id = change != null ? change.Id : "", Ok = false, Error = error,
                               Guid = change != null ? change.Guid : "",
                               Section = change != null ? change.Section : "",
                               Key = change != null ? change.Key : "" };
        }

        private static void Finish(string id, bool ok, string error)
        {
            Pending pending;
            if (string.IsNullOrEmpty(id) || !Waiting.TryGetValue(id, out pending) || pending.Settled) return;
            pending.Settled = true; pending.Ok = ok; pending.Error = error;
            pending.Done.Set();
        }

        /// <summary>
        /// Only successes are logged. The ok flag is always true at the current call sites.
        /// </summary>
        private static void Note(Change change, bool ok, bool pushed)
        {
            if (!ok) return;
            BepInEx.Logging.ManualLogSource log = LawspeakerPlugin.Log;
            if (log == null || change == null) return;
            string shown = Shown(change.Key, change.Value);
            log.LogInfo("Lawspeaker: " + change.Guid + " [" + change.Section + "] " + change.Key + " = " + shown + (pushed ? " (shared)" : " (this computer)"));
        }

        private static string Shown(string key, string value)
        {
            string k = (key ?? "").ToLowerInvariant();
            // Keys that look like credentials are logged as "(hidden)". Other values are cut to 80
            // characters plus "...".
            if (k.IndexOf("password", StringComparison.Ordinal) >= 0 || k.IndexOf("token", StringComparison.Ordinal) >= 0 || k.IndexOf("secret", StringComparison.Ordinal) >= 0)
                return "(hidden)";
            if (value != null && value.Length > 80) return value.Substring(0, 80) + "...";
            return value ?? "";
        }

        private static string HostOf(ZNetPeer peer)
        {
            if (peer == null || peer.m_rpc == null) return null;
            ISocket socket = peer.m_rpc.GetSocket();
            return socket == null ? null : socket.GetHostName();
        }

        private static T Parse<T>(string payload) where T : class
        {
            // Empty payloads, or any longer than 6000 characters, are dropped before parsing, and
            // malformed JSON yields null.
            if (string.IsNullOrEmpty(payload) || payload.Length > 6000) return null;
            try { return JsonConvert.DeserializeObject<T>(payload, JsonSettings); }
            catch { return null; }
        }
    }
}
