// Stand-in for the game's own classes that the plug-in calls: the network session and its peers,
// routed calls, the world's global keys, the local character, the camera's cursor capture and
// the windows that take the keyboard. They live in the global namespace, as the game's do.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface ISocket
{
    string GetHostName();

    // Carries one routed call to the other end.
    void Send(long sender, long target, string method, string payload);
}

public class ZRpc
{
    private readonly ISocket m_socket;

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() { return m_socket; }
}

public class ZNetPeer
{
    public long m_uid;
    public bool m_server;
    public ZRpc m_rpc;

    public ZNetPeer(long uid, bool server, ISocket socket)
    {
        m_uid = uid;
        m_server = server;
        m_rpc = new ZRpc(socket);
    }
}

public class ZNet
{
    // Null in the main menu.
    public static ZNet instance;

    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    // Host names (platform ids) of the server's admins.
    public readonly HashSet<string> m_adminList = new HashSet<string>();
    private readonly bool m_server;
    private readonly bool m_dedicated;
    // On a client, whether the server counts this player as an admin.
    public bool m_admin;

    public ZNet(bool server, bool dedicated)
    {
        m_server = server;
        m_dedicated = dedicated;
    }

    public bool IsServer() { return m_server; }
    public bool IsCurrentServerDedicated() { return m_dedicated; }

    // A listen host's own character is the host; a client is what the server told it.
    public bool LocalPlayerIsAdminOrHost() { return m_server ? !m_dedicated : m_admin; }

    public bool IsAdmin(string hostName) { return hostName != null && m_adminList.Contains(hostName); }

    public ZNetPeer GetServerPeer()
    {
        return m_server ? null : m_peers.Find(p => p.m_server);
    }

    public ZNetPeer GetPeer(long uid)
    {
        return m_peers.Find(p => p.m_uid == uid);
    }
}

// Calls by name between peers, always through the server.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    // Target 0 reaches every peer.
    public const long Everybody = 0L;

    public readonly long m_id;
    private readonly Dictionary<string, Action<long, object>> m_handlers = new Dictionary<string, Action<long, object>>();

    public ZRoutedRpc(long id)
    {
        m_id = id;
    }

    public void Register<T>(string name, Action<long, T> handler)
    {
        m_handlers[name] = (sender, payload) => handler(sender, (T)payload);
    }

    public void InvokeRoutedRPC(long target, string name, params object[] parameters)
    {
        Route(m_id, target, name, parameters.Length > 0 ? parameters[0] as string : null);
    }

    // Hands a call on towards its target: the server passes it to the peers it names, a client
    // sends everything to the server, and a call for this peer runs its handler.
    public void Route(long sender, long target, string name, string payload)
    {
        ZNet net = ZNet.instance;
        if (target == m_id || net == null)
        {
            Deliver(sender, name, payload);
            return;
        }
        foreach (ZNetPeer peer in net.m_peers.ToArray())
        {
            bool wanted = net.IsServer() ? target == Everybody || peer.m_uid == target : peer.m_server;
            if (wanted && peer.m_uid != sender) peer.m_rpc.GetSocket().Send(sender, target, name, payload);
        }
        if (target == Everybody && sender != m_id) Deliver(sender, name, payload);
    }

    // Runs the handler registered for a call that arrived from sender.
    public void Deliver(long sender, string name, string payload)
    {
        if (m_handlers.TryGetValue(name, out Action<long, object> handler)) handler(sender, payload);
    }
}

public class ZoneSystem
{
    public static ZoneSystem instance;

    // Each key as "name" or "name value".
    private readonly List<string> m_globalKeys = new List<string>();

    public List<string> GetGlobalKeys() { return new List<string>(m_globalKeys); }

    // Replaces a key of the same name.
    public void SetGlobalKey(string key)
    {
        RemoveGlobalKey(key);
        m_globalKeys.Add(key);
    }

    public void RemoveGlobalKey(string key)
    {
        m_globalKeys.RemoveAll(k => NameOf(k) == NameOf(key));
    }

    private static string NameOf(string key)
    {
        int space = key.IndexOf(' ');
        return (space >= 0 ? key.Substring(0, space) : key).ToLowerInvariant();
    }
}

public class Player
{
    public static Player m_localPlayer;

    private readonly HashSet<string> m_uniques = new HashSet<string>();

    // The character acts on keys only while no window has the keyboard.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return !Menu.IsVisible() && !Console.IsVisible() && !InventoryGui.IsVisible() && !TextInput.IsVisible();
    }

    public List<string> GetUniqueKeys() { return new List<string>(m_uniques); }
    public void AddUniqueKey(string name) { m_uniques.Add(name); }
    public void RemoveUniqueKey(string name) { m_uniques.Remove(name); }
}

public class PlayerController
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return Player.m_localPlayer != null && Player.m_localPlayer.TakeInput();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InInventoryEtc()
    {
        return InventoryGui.IsVisible();
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState = CursorLockMode.None;
    public static bool Visible = true;

    public static void Show() { Visible = true; }
}

public static class GameCamera
{
    // Each frame the camera captures the mouse while a character plays and no game menu is up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateMouseCapture()
    {
        bool capture = Player.m_localPlayer != null && !Menu.IsVisible() && !InventoryGui.IsVisible();
        ZCursor.LockState = capture ? CursorLockMode.Locked : CursorLockMode.None;
        ZCursor.Visible = !capture;
    }
}

public static class Menu
{
    public static bool Visible;
    public static bool IsVisible() { return Visible; }
}

public static class Console
{
    public static bool Visible;
    public static bool IsVisible() { return Visible; }
}

public static class InventoryGui
{
    public static bool Visible;
    public static bool IsVisible() { return Visible; }
}

public static class TextInput
{
    public static bool Visible;
    public static bool IsVisible() { return Visible; }
}

public static class Minimap
{
    public static bool TextInputOpen;
    public static bool InTextInput() { return TextInputOpen; }
}

public class Chat
{
    public static Chat instance = new Chat();

    public bool m_dialogVisible;

    public bool IsChatDialogWindowVisible() { return m_dialogVisible; }
}
