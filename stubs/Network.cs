// Stand-in for the game's server and peer layer: a listen host or a dedicated server takes clients
// over TCP on 127.0.0.1, and routed calls and the world's keys travel between them, one message a
// line. What arrives is run on the frame loop's thread, as the game runs it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

namespace Stubs
{
    // One end of a connection. On the server, its host name is the client's platform id.
    public class Connection : ISocket
    {
        private readonly TcpClient m_client;
        private readonly StreamReader m_reader;
        private readonly StreamWriter m_writer;
        public string m_hostName;

        public Connection(TcpClient client, string hostName)
        {
            m_client = client;
            m_hostName = hostName;
            m_reader = new StreamReader(client.GetStream());
            m_writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
        }

        public string GetHostName() { return m_hostName; }

        public void Send(long sender, long target, string method, string payload)
        {
            Write("rpc", sender.ToString(), target.ToString(), method, payload);
        }

        public void Write(params string[] message)
        {
            // A write to a closed connection is dropped; its reader reports the loss.
            try { lock (m_writer) m_writer.WriteLine(JsonSerializer.Serialize(message)); }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        public string[] ReadOne()
        {
            string line = m_reader.ReadLine();
            return line == null ? null : JsonSerializer.Deserialize<string[]>(line);
        }

        // Reads until the other end goes, handing each message to the frame loop.
        public void Listen(Action<string[]> take, Action gone)
        {
            new Thread(() =>
            {
                try
                {
                    string[] message;
                    // Each action takes its own copy, so a second message read before the frame runs keeps the first.
                    while ((message = ReadOne()) != null) { string[] taken = message; Network.Post(() => take(taken)); }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                Network.Post(gone);
            }) { IsBackground = true }.Start();
        }

        public void Close() { m_client.Close(); }
    }

    public static class Network
    {
        private static readonly ConcurrentQueue<Action> s_arrived = new ConcurrentQueue<Action>();
        private static readonly List<Connection> s_connections = new List<Connection>();
        private static TcpListener s_listener;
        // The key list the clients were last sent.
        private static string s_sentKeys;

        public static void Post(Action action)
        {
            s_arrived.Enqueue(action);
        }

        // The server's side: clients join at 127.0.0.1:port; adminList holds the admins' ids, one a
        // line.
        public static void Listen(int port, string adminList)
        {
            if (File.Exists(adminList))
            {
                foreach (string line in File.ReadAllLines(adminList))
                {
                    if (line.Trim().Length > 0) ZNet.instance.m_adminList.Add(line.Trim());
                }
            }
            TcpListener listener = s_listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true) Welcome(new Connection(listener.AcceptTcpClient(), null));
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            System.Console.WriteLine("[Server] listening on 127.0.0.1:" + port);
        }

        private static void Welcome(Connection connection)
        {
            lock (s_connections) s_connections.Add(connection);
            ZNetPeer peer = null;
            connection.Listen(message =>
            {
                if (message[0] == "hello" && peer == null)
                {
                    // hello: the client's uid and platform id. The answer tells it the server's uid,
                    // whether it is an admin and whether the server is dedicated, then the keys.
                    connection.m_hostName = message[2];
                    peer = new ZNetPeer(long.Parse(message[1]), false, connection);
                    ZNet.instance.m_peers.Add(peer);
                    connection.Write("welcome", ZRoutedRpc.instance.m_id.ToString(),
                        ZNet.instance.IsAdmin(connection.m_hostName).ToString(),
                        ZNet.instance.IsCurrentServerDedicated().ToString());
                    connection.Write(Keys());
                    System.Console.WriteLine("[Server] " + connection.m_hostName + " joined");
                }
                else if (message[0] == "rpc" && peer != null)
                {
                    // The sender is the peer the call came from, whatever the message claims.
                    ZRoutedRpc.instance.Route(peer.m_uid, long.Parse(message[2]), message[3], message[4]);
                }
            }, () =>
            {
                if (peer == null || ZNet.instance == null) return;
                ZNet.instance.m_peers.Remove(peer);
                System.Console.WriteLine("[Server] " + connection.m_hostName + " left");
            });
        }

        // The client's side: joins the server at address (127.0.0.1:port) as id, with a character.
        public static void Connect(string address, string id)
        {
            string[] parts = address.Split(':');
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Parse(parts[0]), int.Parse(parts[1]));
            Connection server = new Connection(client, address);
            lock (s_connections) s_connections.Add(server);
            long uid = FrameRunner.NewUid();
            server.Write("hello", uid.ToString(), id);
            string[] welcome = server.ReadOne();
            ZNet.instance = new ZNet(false, bool.Parse(welcome[3])) { m_admin = bool.Parse(welcome[2]) };
            ZNet.instance.m_peers.Add(new ZNetPeer(long.Parse(welcome[1]), true, server));
            ZRoutedRpc.instance = new ZRoutedRpc(uid);
            ZoneSystem.instance = new ZoneSystem();
            Player.m_localPlayer = new Player();
            server.Listen(message =>
            {
                if (message[0] == "rpc")
                {
                    ZRoutedRpc.instance.Deliver(long.Parse(message[1]), message[3], message[4]);
                }
                else if (message[0] == "keys")
                {
                    // The world's keys are the server's: this copy follows its list.
                    foreach (string key in ZoneSystem.instance.GetGlobalKeys()) ZoneSystem.instance.RemoveGlobalKey(key);
                    for (int i = 1; i < message.Length; i++) ZoneSystem.instance.SetGlobalKey(message[i]);
                }
            }, () =>
            {
                // As in the game, a lost server drops the player back to the main menu.
                System.Console.WriteLine("[Client] the server closed the connection");
                ZNet.instance = null;
                ZRoutedRpc.instance = null;
                ZoneSystem.instance = null;
                Player.m_localPlayer = null;
            });
            System.Console.WriteLine("[Client] joined " + address + " as " + id);
        }

        // Runs what arrived since the last frame, then sends the clients the world's keys if they
        // changed.
        public static void Poll()
        {
            while (s_arrived.TryDequeue(out Action action)) action();
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return;
            string[] keys = Keys();
            string sent = string.Join("\n", keys);
            if (sent == s_sentKeys) return;
            s_sentKeys = sent;
            foreach (ZNetPeer peer in ZNet.instance.m_peers)
            {
                if (peer.m_rpc.GetSocket() is Connection connection) connection.Write(keys);
            }
        }

        private static string[] Keys()
        {
            List<string> message = new List<string> { "keys" };
            message.AddRange(ZoneSystem.instance.GetGlobalKeys());
            return message.ToArray();
        }

        public static void Close()
        {
            if (s_listener != null) s_listener.Stop();
            s_listener = null;
            lock (s_connections)
            {
                foreach (Connection connection in s_connections) connection.Close();
                s_connections.Clear();
            }
            s_arrived.Clear();
            s_sentKeys = null;
        }
    }
}
