/*
 * Lets a user change config entries from a web page and, inside a multiplayer world, share a
 * change with every connected player over three routed calls. The web thread calls Prepare with a
 * request id, the change goes to Begin on the game thread, and the web thread blocks in Wait.
 * Begin, OnResult, Expire or Wait settle the shared Pending entry through Finish, which wakes the
 * waiting thread. A host commits and broadcasts Apply. An admin client sends Push to the server,
 * which checks rights, commits, broadcasts and answers with Result. Describe tells the page which
 * of these paths applies.
 */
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
    /// Data sent to the web page through Serialize, so its property names reach the page in camel
    /// case; Describe fills only the role fields.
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

    /// <summary>
    /// One config entry as the page sees it, with its value, default and limits carried as strings.
    /// </summary>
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

    public static class Authority
    {
        /// <summary>
        /// The same names are used to send and to handle routed calls, so server and client must
        /// agree on them.
        /// </summary>
        public const string PushRpc = "Lawspeaker_Push";
        public const string ApplyRpc = "Lawspeaker_Apply";
        public const string ResultRpc = "Lawspeaker_Result";

        /// <summary>
        /// Camel-case names are used both for writing and for reading, so the JSON keys of Change
        /// and Reply match on both ends.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// Requests in flight, keyed by the id given to Prepare; it is concurrent because the web
        /// thread waits on and removes entries while the game thread settles them.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Pending> Waiting = new ConcurrentDictionary<string, Pending>();

        /// <summary>
        /// One requested edit: Id ties it to a Pending entry on the asking computer, and Push asks
        /// for the value to be shared rather than kept local.
        /// </summary>
        public sealed class Change
        {
            public string Id { get; set; }
            public string Guid { get; set; }
            public string Section { get; set; }
            public string Key { get; set; }
            public string Value { get; set; }
            public bool Push { get; set; }
        }

        /// <summary>
        /// The server's answer to a pushed change; on success it echoes guid, section, key and
        /// value so the asking client commits the same value.
        /// </summary>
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

        /// <summary>
        /// State for one request: Finish writes the fields, and Wait reads them after Done is set;
        /// Settled lets only the first Finish take effect.
        /// </summary>
        private sealed class Pending
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
            /// <summary>
            /// Start time in ticks, compared by Expire against an eight-second cutoff.
            /// </summary>
            public readonly long Started = DateTime.UtcNow.Ticks;
            public bool Ok;
            public string Error;
            public bool Pushed;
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

        /// <summary>
        /// Roles are checked in order: no network means menu, a server means host (dedicated or
        /// not), then admin, else player. CanPush is true for a server or an admin, which matches
        /// the paths Begin can take.
        /// </summary>
        public static void Describe(Snapshot snap)
        {
            ZNet net = ZNet.instance;
            snap.InWorld = net != null;
            snap.Dedicated = net != null && net.IsCurrentServerDedicated();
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

        public static void Prepare(string id)
        {
            // Overwrites any entry with the same id, so a reused id starts again unsettled.
            Waiting[id] = new Pending();
        }

        // Runs on the game thread. A host commits locally and fans out; a client with the
        // permission sends one small message; anything else never leaves this computer.
        public static void Begin(Change change)
        {
            if (change == null || string.IsNullOrEmpty(change.Id)) return;
            Pending pending;
            // Prepare made the entry. Without it Wait has already given up and answered, so the
            // change is dropped rather than saved after the user was told it failed.
            if (!Waiting.TryGetValue(change.Id, out pending))
                return;
            bool push = change.Push;
            // Pushed is stored before validation so Wait can report whether a successful change
            // was shared.
            pending.Pushed = push;

            string refusal = Catalog.Validate(change.Guid, change.Section, change.Key, change.Value, push);
            if (refusal != null)
            {
                Finish(change.Id, false, refusal);
                LawspeakerGui.Note(refusal, true);
                return;
            }

            // A local-only edit, or a push made on the server itself, commits here; Broadcast runs
            // only after a successful commit, so clients never get a value the host rejected.
            if (!push || IsHost())
            {
                string fault = Catalog.Commit(change.Guid, change.Section, change.Key, change.Value);
                if (fault != null) { Finish(change.Id, false, fault); LawspeakerGui.Note(fault, true); return; }
                if (push) Broadcast(change);
                Note(change, true, push);
                LawspeakerGui.Note(push ? "Saved for everyone." : "Saved on this computer.", false);
                Finish(change.Id, true, null);
                return;
            }

            ZNet net = ZNet.instance;
            // Only an admin client goes on to the server path; anyone else is refused at once.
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
            // No Finish here: the request settles when OnResult gets the server's reply, or fails
            // through Expire or Wait when no reply comes.
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, PushRpc, Serialize(change));
        }

        // Blocks the web thread until the change settles or the time runs out.
        public static string Wait(string id, int milliseconds)
        {
            Pending pending;
            if (!Waiting.TryGetValue(id, out pending))
                return Serialize(new Reply { Id = id, Ok = false, Error = "lost the request" });
            // Finish sets Done; a timeout makes Wait return false.
            bool arrived = pending.Done.Wait(milliseconds);
            Reply reply = new Reply { Id = id };
            // On timeout Finish marks the entry failed first, so a late Finish from OnResult is
            // ignored.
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
                // Pushed is reported only for success; a refused push gives Ok false and Pushed
                // false.
                reply.Pushed = pending.Ok && pending.Pushed;
            }
            Pending ignored;
            // Once the entry is gone, a later Begin for this id returns early and a late reply
            // finds nothing to settle.
            Waiting.TryRemove(id, out ignored);
            return Serialize(reply);
        }

        // Settles any request still unanswered after eight seconds.
        public static void Expire()
        {
            // Example: if now is 100 s, the cutoff is 92 s, so an unsettled entry started at 91 s
            // fails and one started at 93 s keeps waiting.
            long old = DateTime.UtcNow.AddSeconds(-8).Ticks;
            // Enumerating a ConcurrentDictionary while other threads add or remove entries does
            // not throw.
            foreach (KeyValuePair<string, Pending> item in Waiting)
            {
                if (!item.Value.Settled && item.Value.Started < old)
                    Finish(item.Key, false, "The server did not answer. Lawspeaker has to be installed there too.");
            }
        }

        /// <summary>
        /// Server side of a pushed change. Admin rights are checked by the host name of the
        /// sender's socket. The change is then validated as shared, committed, broadcast and
        /// answered. Each failure gets an answer as well.
        /// </summary>
        public static void OnPush(long sender, string payload)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            Change change = Parse<Change>(payload);
            // This Reply has no Id, so the client's OnResult drops it and the client's wait ends
            // only by timeout.
            if (change == null) { ReplyTo(sender, new Reply { Ok = false, Error = "could not read that change" }); return; }

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            string host = HostOf(peer);
            if (peer == null || string.IsNullOrEmpty(host) || !ZNet.instance.IsAdmin(host))
            {
                ReplyTo(sender, Failed(change, "You are not a server admin."));
                return;
            }

            string fault = Catalog.Validate(change.Guid, change.Section, change.Key, change.Value, true);
            // Commit runs only when validation passed.
            if (fault == null) fault = Catalog.Commit(change.Guid, change.Section, change.Key, change.Value);
            if (fault != null) { ReplyTo(sender, Failed(change, fault)); return; }

            Broadcast(change);
            Note(change, true, true);
            ReplyTo(sender, new Reply { Id = change.Id, Ok = true, Pushed = true, Guid = change.Guid, Section = change.Section, Key = change.Key, Value = change.Value });
        }

        /// <summary>
        /// Client side of a broadcast. The server returns at once, having already committed. Only
        /// messages from the server peer are taken, the value is validated again, and failures are
        /// dropped silently because nothing waits on them.
        /// </summary>
        public static void OnApply(long sender, string payload)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !peer.m_server) return;
            Change change = Parse<Change>(payload);
            if (change == null) return;
            if (Catalog.Validate(change.Guid, change.Section, change.Key, change.Value, true) != null) return;
            Catalog.Commit(change.Guid, change.Section, change.Key, change.Value);
        }

        /// <summary>
        /// Client side of the server's answer, taken only from the server peer. On success the
        /// echoed value is committed before Finish, so the client holds the value the server saved.
        /// </summary>
        public static void OnResult(long sender, string payload)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !peer.m_server) return;
            Reply reply = Parse<Reply>(payload);
            if (reply == null || string.IsNullOrEmpty(reply.Id)) return;
            if (reply.Ok) Catalog.Commit(reply.Guid, reply.Section, reply.Key, reply.Value);
            Finish(reply.Id, reply.Ok, reply.Error);
            if (!reply.Ok) LawspeakerGui.Note(string.IsNullOrEmpty(reply.Error) ? "The server refused that change." : reply.Error, true);
            else LawspeakerGui.Note("Pushed to the server.", false);
        }

        public static void Broadcast(Change change)
        {
            if (change == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;
            // Target 0 is the routed-call broadcast address, so every peer receives Apply.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, ApplyRpc, Serialize(change));
        }

        private static void ReplyTo(long target, Reply reply)
        {
            if (ZRoutedRpc.instance == null || reply == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(target, ResultRpc, Serialize(reply));
        }

        private static Reply Failed(Change change, string error)
        {
            // A null change yields empty strings, so the reply still serializes; an empty Id is
            // then dropped by OnResult.
            return new Reply { Id = change != null ? change.Id : "", Ok = false, Error = error,
                               Guid = change != null ? change.Guid : "",
                               Section = change != null ? change.Section : "",
                               Key = change != null ? change.Key : "" };
        }

        private static void Finish(string id, bool ok, string error)
        {
            Pending pending;
            // Only the first call for an id takes effect; later calls from Expire, Wait or
            // OnResult are ignored.
            if (string.IsNullOrEmpty(id) || !Waiting.TryGetValue(id, out pending) || pending.Settled) return;
            pending.Settled = true; pending.Ok = ok; pending.Error = error;
            pending.Done.Set();
        }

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
            // Keys containing password, token or secret, in any letter case, are logged as hidden.
            // Other values over 80 characters are cut: a 100-character value logs its first 80
            // plus an ellipsis.
            string k = (key ?? "").ToLowerInvariant();
            if (k.IndexOf("password", StringComparison.Ordinal) >= 0 || k.IndexOf("token", StringComparison.Ordinal) >= 0 || k.IndexOf("secret", StringComparison.Ordinal) >= 0)
                return "(hidden)";
            if (value != null && value.Length > 80) return value.Substring(0, 80) + "...";
            return value ?? "";
        }

        private static string HostOf(ZNetPeer peer)
        {
            // Returns null when the peer, its RPC or its socket is missing, and OnPush then treats
            // the sender as not an admin.
            if (peer == null || peer.m_rpc == null) return null;
            ISocket socket = peer.m_rpc.GetSocket();
            return socket == null ? null : socket.GetHostName();
        }

        private static T Parse<T>(string payload) where T : class
        {
            // Empty payloads, payloads over 6000 characters and any JSON error give null, and each
            // caller treats null as an unreadable message.
            if (string.IsNullOrEmpty(payload) || payload.Length > 6000) return null;
            try { return JsonConvert.DeserializeObject<T>(payload, JsonSettings); }
            catch { return null; }
        }
    }
}
