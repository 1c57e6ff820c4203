/*
 * Routes a settings edit from the local interface to where it is stored. It either commits the
 * edit on this machine or sends it to the server over routed RPCs and waits for the answer. A
 * caller registers an id with Prepare and hands the Change to Begin, then Wait blocks on that id
 * until Finish settles it or the timeout passes; Expire settles requests left open past eight
 * seconds. The server handles PushRpc in OnPush: it checks that the sender is an admin, commits,
 * broadcasts ApplyRpc and answers with ResultRpc, and OnResult uses that answer to settle the
 * waiting entry. Key stores take the BeginKey and OnPushKey path through WorldKeys instead of
 * Catalog.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using BepInEx.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Lawspeaker
{
    public static class Authority
    {
        /// <summary>
        /// Routed RPC names used on both ends: clients send PushRpc to the server, and the server
        /// sends ApplyRpc to everybody and ResultRpc back to the sender.
        /// </summary>
        public const string PushRpc = "Lawspeaker_Push";
        public const string ApplyRpc = "Lawspeaker_Apply";
        public const string ResultRpc = "Lawspeaker_Result";

        /// <summary>
        /// Camel-case property names for everything Serialize writes; Parse reads with the same
        /// settings, so both ends of an RPC agree on field names.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };
        /// <summary>
        /// Open requests keyed by the id given to Prepare; entries are removed only in Wait.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Pending> Waiting = new ConcurrentDictionary<string, Pending>();

        /// <summary>
        /// Per-request state: Finish signals Done, Settled keeps a second result from overwriting
        /// the first, and Started in UTC ticks lets Expire find stale requests.
        /// </summary>
        private sealed class Pending
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
            public readonly long Started = DateTime.UtcNow.Ticks;
            public bool Ok;
            public string Error;
            public bool Pushed;
            public bool Settled;
        }

        /// <summary>
        /// One edit as it comes from the interface and goes over the wire. An empty Store means
        /// "mod", the Catalog path addressed by Guid, Section and Key; key stores use Store, Key
        /// and Value.
        /// </summary>
        public sealed class Change
        {
            public string Id { get; set; }
            public string Store { get; set; }
            public string Guid { get; set; }
            public string Section { get; set; }
            public string Key { get; set; }
            public string Value { get; set; }
            public bool Push { get; set; }
        }

        /// <summary>
        /// Outcome of one Change, returned by Wait and sent by the server as ResultRpc; on success
        /// the server echoes the setting so the client can commit the same value.
        /// </summary>
        public sealed class Reply
        {
            public string Id { get; set; }
            public string Store { get; set; }
            public bool Ok { get; set; }
            public string Error { get; set; }
            public bool Pushed { get; set; }
            public string Guid { get; set; }
            public string Section { get; set; }
            public string Key { get; set; }
            public string Value { get; set; }
        }

        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, JsonSettings);
        }

        /// <summary>
        /// Returns null on empty, over-long or malformed JSON, as Parse does.
        /// </summary>
        public static Change ReadChange(string json)
        {
            return Parse<Change>(json);
        }

        /// <summary>
        /// Fills the role fields of a snapshot from the current network state. CanPush is true on a
        /// server or for an admin or host client. The branches are checked in order menu, dedicated
        /// host, host, admin, player, so a server is always reported as "host" before the admin
        /// check is reached.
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

        /// <summary>
        /// Must run before Begin for the same id; a repeated id replaces the earlier entry and its
        /// state.
        /// </summary>
        public static void Prepare(string id)
        {
            Waiting[id] = new Pending();
        }

        /// <summary>
        /// Handles a local edit. It validates the edit, then commits locally when the edit is not
        /// pushed or this machine is the server, broadcasting pushed ones. Otherwise it sends the
        /// edit to the server and leaves the entry open for OnResult, Wait or Expire to settle.
        /// Each failure path settles the entry through Finish and shows a note.
        /// </summary>
        public static void Begin(Change change)
        {
            if (change == null || string.IsNullOrEmpty(change.Id)) return;
            Pending pending;
            // Prepare made the entry. Without it Wait has already given up and answered, so the
            // change is dropped rather than saved after the user was told it failed.
            if (!Waiting.TryGetValue(change.Id, out pending)) return;
            // An empty store defaults to the Catalog path; OnPush applies the same default on the
            // server.
            if (string.IsNullOrEmpty(change.Store)) change.Store = "mod";

            if (SettingPolicy.IsKeyStore(change.Store))
            {
                BeginKey(change, pending);
                return;
            }

            bool push = change.Push;
            // Recorded now so Wait can report Pushed only if the result also succeeds.
            pending.Pushed = push;
            string error = Catalog.Validate(change.Guid, change.Section, change.Key, change.Value, push);
            if (error != null) { Finish(change.Id, false, error); LawspeakerGui.Note(error, true); return; }

            // Example: Push false commits here on any machine; Push true on the server commits and
            // broadcasts; Push true on a client falls through to the RPC below.
            if (!push || IsHost())
            {
                error = Catalog.Commit(change.Guid, change.Section, change.Key, change.Value);
                if (error != null) { Finish(change.Id, false, error); LawspeakerGui.Note(error, true); return; }
                if (push) Broadcast(change);
                Note(change, true, push);
                LawspeakerGui.Note(push ? "Saved for everyone." : "Saved on this computer.", false);
                Finish(change.Id, true, null);
                return;
            }

            ZNet net = ZNet.instance;
            // A non-admin client is refused before anything is sent; the server repeats the admin
            // check in OnPush.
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

            // The entry stays unsettled here; OnResult settles it when ResultRpc arrives, or Wait
            // or Expire time it out.
            LawspeakerGui.Note("Sending to the server…", false);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, PushRpc, Serialize(change));
        }

        /// <summary>
        /// Blocks for up to the given milliseconds until the entry settles, then removes the entry
        /// and returns a serialised Reply. On a timeout the entry is first settled as failed. Once
        /// removed, a later Finish for the id from OnResult finds no entry and is ignored.
        /// </summary>
        public static string Wait(string id, int milliseconds)
        {
            Pending pending;
            if (!Waiting.TryGetValue(id, out pending))
                return Serialize(new Reply { Id = id, Ok = false, Error = "lost the request" });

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
                // A failed push reports Pushed as false even though the request asked to push.
                reply.Pushed = pending.Ok && pending.Pushed;
            }

            Pending removed;
            Waiting.TryRemove(id, out removed);
            return Serialize(reply);
        }

        /// <summary>
        /// Settles as failed any entry that has no result and is older than eight seconds, which
        /// wakes its Wait early. Example: a request started at t=0 is failed by the first Expire
        /// call after t=8s. Entries stay in the dictionary until Wait removes them.
        /// </summary>
        public static void Expire()
        {
            long cutoff = DateTime.UtcNow.AddSeconds(-8).Ticks;
            foreach (var pair in Waiting)
            {
                if (!pair.Value.Settled && pair.Value.Started < cutoff)
                    Finish(pair.Key, false, "The server did not answer. Lawspeaker has to be installed there too.");
            }
        }

        /// <summary>
        /// Server side of PushRpc, ignored on clients. The sender must be a known peer whose socket
        /// host name passes IsAdmin. A Catalog change is validated as a push, committed, broadcast
        /// as ApplyRpc and answered with a ResultRpc that echoes the setting. Refusals after
        /// parsing go back through Failed, which carries the change's id.
        /// </summary>
        public static void OnPush(long sender, string payload)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            Change change = Parse<Change>(payload);
            if (change == null)
            {
                // No change was read, so the reply has no Id; OnResult on the client drops it and
                // the client's request ends by timeout.
                ReplyTo(sender, new Reply { Ok = false, Error = "could not read that change" });
                return;
            }

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            string host = HostOf(peer);
            if (peer == null || string.IsNullOrEmpty(host) || !ZNet.instance.IsAdmin(host))
            {
                ReplyTo(sender, Failed(change, "You are not a server admin."));
                return;
            }

            if (string.IsNullOrEmpty(change.Store)) change.Store = "mod";
            if (SettingPolicy.IsKeyStore(change.Store))
            {
                OnPushKey(sender, change);
                return;
            }

            string error = Catalog.Validate(change.Guid, change.Section, change.Key, change.Value, true);
            if (error == null) error = Catalog.Commit(change.Guid, change.Section, change.Key, change.Value);
            if (error != null) { ReplyTo(sender, Failed(change, error)); return; }

            Broadcast(change);
            Note(change, true, true);
            ReplyTo(sender, new Reply
            {
                Id = change.Id, Ok = true, Pushed = true,
                Guid = change.Guid, Section = change.Section, Key = change.Key, Value = change.Value
            });
        }

        /// <summary>
        /// Client side of ApplyRpc, accepted only from the server peer; the server itself returns
        /// at once because it already committed in OnPush. Key stores are skipped, and the change
        /// is validated as a push before it is committed. Nothing is sent back.
        /// </summary>
        public static void OnApply(long sender, string payload)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !peer.m_server) return;
            Change change = Parse<Change>(payload);
            if (change == null) return;
            if (SettingPolicy.IsKeyStore(change.Store)) return;
            if (Catalog.Validate(change.Guid, change.Section, change.Key, change.Value, true) != null) return;
            Catalog.Commit(change.Guid, change.Section, change.Key, change.Value);
        }

        /// <summary>
        /// Client side of ResultRpc, accepted only from the server peer. A successful Catalog
        /// result is committed locally with the echoed values before the waiting entry is settled;
        /// key-store results are not committed here.
        /// </summary>
        public static void OnResult(long sender, string payload)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !peer.m_server) return;
            Reply reply = Parse<Reply>(payload);
            if (reply == null || string.IsNullOrEmpty(reply.Id)) return;

            if (reply.Ok && !SettingPolicy.IsKeyStore(reply.Store))
                Catalog.Commit(reply.Guid, reply.Section, reply.Key, reply.Value);
            Finish(reply.Id, reply.Ok, reply.Error);

            if (!reply.Ok) LawspeakerGui.Note(string.IsNullOrEmpty(reply.Error) ? "The server refused that change." : reply.Error, true);
            else LawspeakerGui.Note("Pushed to the server.", false);
        }

        /// <summary>
        /// Sends the change as ApplyRpc to every peer, where OnApply handles it.
        /// </summary>
        public static void Broadcast(Change change)
        {
            if (change == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, ApplyRpc, Serialize(change));
        }

        private static void ReplyTo(long target, Reply reply)
        {
            if (ZRoutedRpc.instance == null || reply == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(target, ResultRpc, Serialize(reply));
        }

        /// <summary>
        /// Builds a failure reply with the change's id so the client settles the right entry; Value
        /// is not echoed, and a null change gives empty fields.
        /// </summary>
        private static Reply Failed(Change change, string error)
        {
            return new Reply
            {
                Id = change != null ? change.Id : "",
                Ok = false,
                Error = error,
                Store = change != null ? change.Store : "",
                Guid = change != null ? change.Guid : "",
                Section = change != null ? change.Section : "",
                Key = change != null ? change.Key : ""
            };
        }

        /// <summary>
        /// Records the outcome once: an empty or unknown id, or an entry that is already settled,
        /// is ignored, so the first of OnResult, Wait and Expire wins. Done is set after Ok and
        /// Error so that Wait reads the final values.
        /// </summary>
        private static void Finish(string id, bool ok, string error)
        {
            Pending pending;
            if (string.IsNullOrEmpty(id) || !Waiting.TryGetValue(id, out pending) || pending.Settled) return;
            pending.Settled = true;
            pending.Ok = ok;
            pending.Error = error;
            pending.Done.Set();
        }

        /// <summary>
        /// Logs only successful changes. The suffix marks the scope: world or this character for
        /// key stores, shared or this computer for Catalog settings.
        /// </summary>
        private static void Note(Change change, bool ok, bool pushed)
        {
            if (!ok) return;
            ManualLogSource log = LawspeakerPlugin.Log;
            if (log == null || change == null) return;
            string value = Shown(change.Key, change.Value);
            if (SettingPolicy.IsKeyStore(change.Store))
            {
                log.LogInfo("Lawspeaker: " + change.Store + " key " + change.Key + " = " + value
                            + (pushed ? " (world)" : " (this character)"));
                return;
            }
            log.LogInfo("Lawspeaker: " + change.Guid + " [" + change.Section + "] " + change.Key + " = " + value
                        + (pushed ? " (shared)" : " (this computer)"));
        }

        /// <summary>
        /// Key-store path of Begin. Whether to push depends on the store being a world key, not on
        /// the incoming Push flag, which is overwritten so the serialised change carries it. Unlike
        /// Begin, there is no admin check on the client and no broadcast after a host commit; the
        /// server checks admin in OnPush before calling OnPushKey.
        /// </summary>
        private static void BeginKey(Change change, Pending pending)
        {
            bool push = SettingPolicy.IsWorldKey(change.Store);
            change.Push = push;
            pending.Pushed = push;

            string error = WorldKeys.Validate(change.Store, change.Key, change.Value, push);
            if (error != null) { Finish(change.Id, false, error); LawspeakerGui.Note(error, true); return; }

            if (!push || IsHost())
            {
                error = WorldKeys.Commit(change.Store, change.Key, change.Value);
                if (error != null) { Finish(change.Id, false, error); LawspeakerGui.Note(error, true); return; }
                Note(change, true, push);
                LawspeakerGui.Note(push ? "Saved for the world." : "Saved on this character.", false);
                Finish(change.Id, true, null);
                return;
            }

            ZNet net = ZNet.instance;
            ZNetPeer server = net != null ? net.GetServerPeer() : null;
            if (server == null || ZRoutedRpc.instance == null)
            {
                Finish(change.Id, false, "Not connected to a server.");
                LawspeakerGui.Note("Not connected to a server.", true);
                return;
            }

            LawspeakerGui.Note("Sending to the server…", false);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, PushRpc, Serialize(change));
        }

        /// <summary>
        /// Server side of a key-store push, reached after the admin check in OnPush. Only world
        /// keys are accepted, and the reply echoes Store, Key and Value but not Guid or Section.
        /// </summary>
        private static void OnPushKey(long sender, Change change)
        {
            if (!SettingPolicy.IsWorldKey(change.Store))
            {
                ReplyTo(sender, Failed(change, "player keys stay on this character"));
                return;
            }
            string error = WorldKeys.Validate(change.Store, change.Key, change.Value, true);
            if (error == null) error = WorldKeys.Commit(change.Store, change.Key, change.Value);
            if (error != null) { ReplyTo(sender, Failed(change, error)); return; }

            Note(change, true, true);
            ReplyTo(sender, new Reply
            {
                Id = change.Id, Store = change.Store, Ok = true, Pushed = true,
                Key = change.Key, Value = change.Value
            });
        }

        /// <summary>
        /// Hides the value of any key containing password, token or secret in any letter case, and
        /// cuts other values to 80 characters plus "...". A null value gives an empty string.
        /// Example: key "ApiToken" shows "(hidden)", and a 100-character value shows its first 80
        /// characters.
        /// </summary>
        private static string Shown(string key, string value)
        {
            string lower = (key ?? "").ToLowerInvariant();
            if (lower.IndexOf("password", StringComparison.Ordinal) >= 0 || lower.IndexOf("token", StringComparison.Ordinal) >= 0 || lower.IndexOf("secret", StringComparison.Ordinal) >= 0)
                return "(hidden)";
            if (value != null && value.Length > 80) return value.Substring(0, 80) + "...";
            return value ?? "";
        }

        /// <summary>
        /// Host name of the peer's socket, used as the identity passed to IsAdmin; it is null when
        /// the peer, its RPC or its socket is missing, and OnPush treats null as not an admin.
        /// </summary>
        private static string HostOf(ZNetPeer peer)
        {
            if (peer == null || peer.m_rpc == null) return null;
            ISocket socket = peer.m_rpc.GetSocket();
            return socket == null ? null : socket.GetHostName();
        }

        /// <summary>
        /// Returns null instead of throwing for an empty payload, a payload over 6000 characters or
        /// JSON that fails to deserialize, so each RPC handler only checks for null.
        /// </summary>
        private static T Parse<T>(string payload) where T : class
        {
            if (string.IsNullOrEmpty(payload) || payload.Length > 6000) return null;
            try { return JsonConvert.DeserializeObject<T>(payload, JsonSettings); }
            catch { return null; }
        }
    }
}
