/*
 * Exercises how settings and world keys are shared between a dedicated server and its clients.
 * Join adds a peer whose Socket records each message it is sent as "method payload", and the tests
 * feed calls in through ZRoutedRpc.instance.Deliver with a sender uid. Server sets up an admin and
 * a plain client; Client builds a client world with the server as uid 1. The tests then check the
 * config file, the global keys and the recorded messages.
 */
using System.Collections.Generic;
using Xunit;

namespace Lawspeaker.Tests
{
    // Sharing through the server: calls are handed to the handlers the running plug-in registered,
    // and what it sends to its peers is kept by their sockets.
    public class ShareTests
    {
        private sealed class Socket : ISocket
        {
            private readonly string m_hostName;
            public readonly List<string> Sent = new List<string>();

            public Socket(string hostName) { m_hostName = hostName; }

            public string GetHostName() { return m_hostName; }

            public void Send(long sender, long target, string method, string payload)
            {
                Sent.Add(method + " " + payload);
            }
        }

        /// <summary>
        /// The host name given here is what GetHostName returns, and Server checks it against the
        /// admin list.
        /// </summary>
        private static Socket Join(long uid, string hostName, bool server = false)
        {
            Socket socket = new Socket(hostName);
            ZNet.instance.m_peers.Add(new ZNetPeer(uid, server, socket));
            return socket;
        }

        /// <summary>
        /// Builds a pushed change to the sample plug-in's World section. With store set, the key
        /// goes to that store instead, as "global" does in AnAdminsWorldKeyLandsInTheServersKeys.
        /// </summary>
        private static string Change(string id, string key, string value, string store = null)
        {
            return Authority.Serialize(new Authority.Change
            {
                Id = id, Store = store, Guid = SamplePlugin.Guid, Section = "World", Key = key, Value = value, Push = true
            });
        }

        // A dedicated server with two clients: alice (uid 10), an admin, and bob (uid 11).
        private static Socket[] Server(Session game)
        {
            ZNet.instance.m_adminList.Add("alice");
            Socket[] peers = { Join(10, "alice"), Join(11, "bob") };
            // One frame runs after both peers have joined and before any call is delivered.
            game.Frame();
            return peers;
        }

        // A client of a dedicated server, in a world with a character, with the server as uid 1.
        private static Socket Client(Session game, bool admin)
        {
            // Replaces the shared ZNet, ZRoutedRpc, ZoneSystem and local player, so the session
            // acts as a client in a world rather than in the role it was made with.
            ZNet.instance = new ZNet(false, true) { m_admin = admin };
            ZRoutedRpc.instance = new ZRoutedRpc(2);
            ZoneSystem.instance = new ZoneSystem();
            Player.m_localPlayer = new Player();
            Socket server = Join(1, "server", true);
            game.Frame();
            return server;
        }

        [Fact]
        public void AnAdminsPushLandsOnTheServerAndGoesToEveryone()
        {
            using (Session game = new Session("server"))
            {
                Socket[] peers = Server(game);
                Socket alice = peers[0], bob = peers[1];

                // Alice's push is written to the server's own file, then sent as an ApplyRpc to
                // every peer, bob receiving only that one message. Alice gets the same broadcast
                // first, then a ResultRpc echoing id "p" with ok and pushed set.
                ZRoutedRpc.instance.Deliver(10, Authority.PushRpc, Change("p", "Speed", "7"));
                Assert.Contains("Speed = 7", game.Cfg(SamplePlugin.Guid));
                Assert.StartsWith(Authority.ApplyRpc + " ", Assert.Single(bob.Sent));
                Assert.Contains("\"key\":\"Speed\",\"value\":\"7\"", bob.Sent[0]);
                Assert.Equal(bob.Sent[0], alice.Sent[0]);
                Assert.Contains(Authority.ResultRpc + " {\"id\":\"p\",\"store\":null,\"ok\":true,\"error\":null,\"pushed\":true,"
                    + "\"guid\":\"test.sample\",\"section\":\"World\",\"key\":\"Speed\",\"value\":\"7\"}", alice.Sent);
            }
        }

        [Fact]
        public void TheServerRefusesOthersAndLocalSettings()
        {
            using (Session game = new Session("server"))
            {
                Socket[] peers = Server(game);
                Socket alice = peers[0], bob = peers[1];

                // Bob is not on the admin list, so his push is answered with an error and nothing
                // else reaches him. An admin's push of a key binding is refused too, and both
                // values keep their bound defaults, 5 and J.
                ZRoutedRpc.instance.Deliver(11, Authority.PushRpc, Change("p", "Speed", "7"));
                Assert.Contains("\"error\":\"You are not a server admin.\"", Assert.Single(bob.Sent));
                ZRoutedRpc.instance.Deliver(10, Authority.PushRpc, Authority.Serialize(new Authority.Change
                {
                    Id = "q", Guid = SamplePlugin.Guid, Section = "Keys", Key = "Jump", Value = "K", Push = true
                }));
                Assert.Contains("\"error\":\"Key bindings stay on this computer\"", Assert.Single(alice.Sent));
                Assert.Contains("Speed = 5", game.Cfg(SamplePlugin.Guid));
                Assert.Contains("Jump = J", game.Cfg(SamplePlugin.Guid));
            }
        }

        [Fact]
        public void AnAdminsWorldKeyLandsInTheServersKeys()
        {
            using (Session game = new Session("server"))
            {
                Socket alice = Server(game)[0];

                // A change to the "global" store is written into the server's global keys as name
                // and value joined by one space, "stormy 3".
                ZRoutedRpc.instance.Deliver(10, Authority.PushRpc, Change("k", "stormy", "3", "global"));
                Assert.Equal(new[] { "stormy 3" }, ZoneSystem.instance.GetGlobalKeys());
                Assert.Contains("\"ok\":true", Assert.Single(alice.Sent));
            }
        }

        [Fact]
        public void AClientTakesBroadcastsOnlyFromTheServer()
        {
            using (Session game = new Session("client"))
            {
                Client(game, false);
                // A broadcast from uid 3 is ignored; only the same call from uid 1, the server,
                // changes Speed from 5 to 8.
                ZRoutedRpc.instance.Deliver(3, Authority.ApplyRpc, Change("a", "Speed", "8"));
                Assert.Contains("Speed = 5", game.Cfg(SamplePlugin.Guid));
                ZRoutedRpc.instance.Deliver(1, Authority.ApplyRpc, Change("a", "Speed", "8"));
                Assert.Contains("Speed = 8", game.Cfg(SamplePlugin.Guid));
            }
        }

        [Fact]
        public void AClientsPushWaitsForTheServersAnswer()
        {
            using (Session game = new Session("client"))
            {
                Socket server = Client(game, true);
                // Prepare comes before Begin for the same id, as in WindowTests, so Wait can later
                // collect the reply for it.
                Authority.Prepare("r");
                Authority.Begin(Authority.ReadChange(Change("r", "Speed", "9")));
                Assert.StartsWith(Authority.PushRpc + " {\"id\":\"r\"", Assert.Single(server.Sent));
                // The client's own file keeps 5 until the server answers.
                Assert.Contains("Speed = 5", game.Cfg(SamplePlugin.Guid));

                ZRoutedRpc.instance.Deliver(1, Authority.ResultRpc, Authority.Serialize(new Authority.Reply
                {
                    Id = "r", Ok = true, Pushed = true, Guid = SamplePlugin.Guid, Section = "World", Key = "Speed", Value = "9"
                }));
                Assert.Contains("Speed = 9", game.Cfg(SamplePlugin.Guid));
                Assert.Contains("\"ok\":true,\"error\":null,\"pushed\":true", Authority.Wait("r", 100));

                Authority.Prepare("s");
                Authority.Begin(Authority.ReadChange(Change("s", "Speed", "4")));
                // No reply ever comes for "s", so Wait returns the timeout message and the last
                // confirmed value, 9, stays in the file.
                Assert.Contains("The server did not answer. Lawspeaker has to be installed there too.", Authority.Wait("s", 50));
                Assert.Contains("Speed = 9", game.Cfg(SamplePlugin.Guid));
            }
        }
    }
}
