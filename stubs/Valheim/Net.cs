// Stand-in for Valheim's network (assembly_valheim): ZNet, ZNetPeer, ZRpc, ISocket, ZRoutedRpc.
// A server (dedicated or hosted) listens on 127.0.0.1, a client connects; messages are
// length-prefixed ZPackages over TCP, read on a background thread and handled on the main
// thread in ZNet.Update.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// When the main thread pulls accepted sockets or a finished connect task in ZNet.Update, it wraps
/// each one in a ZSocket, whose own reader thread queues the incoming messages. ZRpc.Update later
/// drains that queue on the main thread and calls handlers by the method name at the start of each
/// message. A connection whose socket is closed and whose queue is empty is dropped. The client
/// sends PeerInfo first and the server answers with its own, then the server sends the player list
/// again each time a peer joins, leaves or reports its character. ZRoutedRpc puts named calls
/// inside a "RoutedRPC" message, and the server sets the sender uid and passes the call on.
/// </summary>
public interface ISocket
{
    bool IsConnected();
    string GetHostName();
    void Close();
}

/// <summary>One TCP connection: 4-byte length, then the message.</summary>
internal sealed class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<byte[]> m_inbox = new ConcurrentQueue<byte[]>();
    private readonly object m_sendLock = new object();
    private volatile bool m_closed;
    internal string m_hostName = "";

    internal ZSocket(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        new Thread(ReadLoop) { IsBackground = true, Name = "ZSocket reader" }.Start();
    }

    public bool IsConnected() => !m_closed;
    public string GetHostName() => m_hostName;

    public void Close()
    {
        m_closed = true;
        try { m_client.Close(); } catch (Exception) { }
    }

    internal void Send(byte[] data)
    {
        if (m_closed) return;
        lock (m_sendLock)
        {
            try
            {
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
            }
            catch (Exception) { m_closed = true; }
        }
    }

    internal bool TryReceive(out byte[] data) => m_inbox.TryDequeue(out data);
    internal bool HasQueued => !m_inbox.IsEmpty;

    private void ReadLoop()
    {
        try
        {
            var reader = new BinaryReader(m_stream);
            while (true)
            {
                int length = reader.ReadInt32();
                m_inbox.Enqueue(reader.ReadBytes(length));
            }
        }
        catch (Exception) { }
        m_closed = true;
    }
}

/// <summary>Calls by name on one connection.</summary>
public class ZRpc
{
    private readonly ZSocket m_socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    internal ZRpc(ZSocket socket) { m_socket = socket; }

    public ISocket GetSocket() => m_socket;

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, pkg) => f(rpc, (T)pkg.ReadObject(typeof(T)));

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method);
        foreach (object p in parameters) pkg.WriteObject(p);
        m_socket.Send(pkg.GetArray());
    }

    /// <summary>Handles what arrived; false once the connection is gone and nothing is left to read.</summary>
    internal bool Update()
    {
        while (m_socket.TryReceive(out byte[] data))
        {
            var pkg = new ZPackage(data);
            string method = pkg.ReadString();
            if (!m_functions.TryGetValue(method, out Action<ZRpc, ZPackage> f)) continue;
            try { f(this, pkg); }
            catch (Exception ex) { System.Console.WriteLine("[Net] RPC " + method + " failed: " + ex); }
        }
        return m_socket.IsConnected() || m_socket.HasQueued;
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public bool m_server;

    internal ZNetPeer(ZSocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
    }

    public static ZNet instance;
    private bool m_isServer, m_isDedicated, m_shutdown;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<PlayerInfo> m_players = new List<PlayerInfo>();
    private SyncedList m_adminList;
    private TcpListener m_listener;
    private readonly ConcurrentQueue<TcpClient> m_accepted = new ConcurrentQueue<TcpClient>();
    private Task<TcpClient> m_connecting;
    private float m_nextConnect;
    private bool m_connectFailedLogged;
    private string m_worldName = "Dedicated";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_isServer = GameHost.s_mode != "client";
        m_isDedicated = GameHost.s_mode == "server";
        m_worldName = m_isServer ? "Dedicated" : "";
        new ZDOMan(NewUid());
        new ZRoutedRpc(m_isServer);
        if (!m_isServer) return;
        m_adminList = new SyncedList(Path.Combine(GameHost.s_root ?? ".", "adminlist.txt"));
        if (GameHost.s_port <= 0) return;
        m_listener = new TcpListener(IPAddress.Loopback, GameHost.s_port);
        m_listener.Start();
        System.Console.WriteLine("[Net] Listening on 127.0.0.1:" + GameHost.s_port);
        new Thread(AcceptLoop) { IsBackground = true, Name = "ZNet accept" }.Start();
    }

    private static long NewUid()
    {
        long uid = 0;
        while (uid <= 0) uid = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & 0x7FFFFFFFFFFFL;
        return uid;
    }

    private void AcceptLoop()
    {
        try { while (true) m_accepted.Enqueue(m_listener.AcceptTcpClient()); }
        catch (Exception) { }
    }

    /// <summary>The world's name: the server's own ("Dedicated", as a dedicated server starts by default); a client learns it at connect.</summary>
    public string GetWorldName() => m_worldName;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetUID() => ZDOMan.instance != null ? ZDOMan.instance.m_sessionID : 0L;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server && p.IsReady());
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.IsReady() && p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers.FindAll(p => p.IsReady());

    /// <summary>The players in the world with their names; a client has the server's list.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        if (!m_isServer) return new List<PlayerInfo>(m_players);
        var list = new List<PlayerInfo>();
        Player local = Player.m_localPlayer;
        if (!m_isDedicated && local != null)
            list.Add(new PlayerInfo { m_name = local.GetPlayerName(), m_host = GameHost.s_platformId, m_characterID = CharacterId(local) });
        foreach (ZNetPeer p in GetPeers())
            list.Add(new PlayerInfo { m_name = p.m_playerName, m_host = p.m_socket.GetHostName(), m_characterID = p.m_characterID });
        return list;
    }

    private static ZDOID CharacterId(Player p) => p.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;

    private bool ListContainsId(SyncedList list, string id) => list != null && list.Contains(id);

    private void Update()
    {
        while (m_accepted.TryDequeue(out TcpClient client))
        {
            if (m_shutdown) { client.Close(); continue; }
            var peer = new ZNetPeer(new ZSocket(client), false);
            m_peers.Add(peer);
            OnNewConnection(peer);
        }
        if (!m_isServer && !m_shutdown) UpdateConnect();
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (m_peers.Contains(peer) && !peer.m_rpc.Update()) Disconnect(peer);
    }

    /// <summary>The client keeps trying to reach the server (once a second) until it is connected.</summary>
    private void UpdateConnect()
    {
        if (m_peers.Count > 0) return;
        if (m_connecting == null)
        {
            if (Time.unscaledTime < m_nextConnect || string.IsNullOrEmpty(GameHost.s_connect)) return;
            string[] hp = GameHost.s_connect.Split(':');
            string host = hp[0];
            int port = hp.Length > 1 ? int.Parse(hp[1]) : 2456;
            m_connecting = Task.Run(() => { var c = new TcpClient(); c.Connect(host, port); return c; });
            return;
        }
        if (!m_connecting.IsCompleted) return;
        if (m_connecting.Status == TaskStatus.RanToCompletion)
        {
            var peer = new ZNetPeer(new ZSocket(m_connecting.Result), true);
            m_peers.Add(peer);
            OnNewConnection(peer);
        }
        else if (!m_connectFailedLogged)
        {
            m_connectFailedLogged = true;
            System.Console.WriteLine("[Net] Could not connect to " + GameHost.s_connect + "; retrying");
        }
        m_connecting = null;
        m_nextConnect = Time.unscaledTime + 1f;
    }

    /// <summary>A connection is open: the game's handshake starts (the client introduces itself).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
        peer.m_rpc.Register<ZPackage>("CharacterID", RPC_CharacterID);
        peer.m_rpc.Register<ZPackage>("Disconnect", (rpc, pkg) => Disconnect(peer));
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) =>
            ZRoutedRpc.instance?.Route(pkg.ReadLong(), pkg.ReadLong(), pkg.ReadString(), pkg.ReadByteArray(), peer));
        if (m_isServer) return;
        peer.m_rpc.Register<int>("Error", (rpc, status) => RPC_Error(peer, status));
        peer.m_rpc.Invoke("PeerInfo", PeerInfoPackage());
    }

    /// <summary>The server refused this game (3 = ConnectionStatus.ErrorVersion): the player is told why,
    /// and the game leaves and does not try again, as it goes back to the menu.</summary>
    private void RPC_Error(ZNetPeer peer, int status)
    {
        System.Console.WriteLine("[Net] Connection failed: " + (status == 3 ? "Incompatible version" : "error " + status));
        GameHost.s_connect = "";
        Disconnect(peer);
    }

    /// <summary>
    /// The package carries only uid, player name, platform id and world name. Valheim's own peer
    /// info also carries the game version and a password hash that the server checks, and nothing
    /// here checks either of them.
    /// </summary>
    private ZPackage PeerInfoPackage()
    {
        var pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(GameHost.s_playerName ?? "");
        pkg.Write(GameHost.s_platformId ?? "");
        pkg.Write(m_isServer ? m_worldName : "");
        return pkg;
    }

    /// <summary>Who is at the other end: its uid, player name and platform id (the socket's host name).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        // Any peer can connect and is accepted after this exchange alone. Valheim's server refuses
        // a wrong password, a banned player or a full server at this step.
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        ((ZSocket)peer.m_socket).m_hostName = pkg.ReadString();
        string world = pkg.ReadString();
        if (!m_isServer) m_worldName = world;
        if (m_isServer)
        {
            rpc.Invoke("PeerInfo", PeerInfoPackage());
            System.Console.WriteLine("[Net] " + peer.m_playerName + " connected (id " + peer.m_socket.GetHostName() + ", uid " + peer.m_uid + ")");
            SendPlayerList();
        }
        else System.Console.WriteLine("[Net] Connected to the server " + GameHost.s_connect);
    }

    private void RPC_CharacterID(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null || !m_isServer) return;
        peer.m_characterID = pkg.ReadZDOID();
        SendPlayerList();
    }

    private void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        var list = new List<PlayerInfo>();
        for (int n = pkg.ReadInt(); n > 0; n--)
            list.Add(new PlayerInfo { m_name = pkg.ReadString(), m_host = pkg.ReadString(), m_characterID = pkg.ReadZDOID() });
        m_players = list;
        foreach (PlayerInfo info in list) KnowPlayer(info);
    }

    /// <summary>Another machine's player as this one knows it: a ZDO with its name.</summary>
    private static void KnowPlayer(PlayerInfo info)
    {
        if (info.m_characterID.IsNone() || ZDOMan.instance == null) return;
        ZDO zdo = ZDOMan.instance.GetOrAdd(info.m_characterID, info.m_characterID.UserID, ZDOVars.Hash("Player"));
        zdo.Set(ZDOVars.s_playerName, info.m_name);
    }

    /// <summary>The server tells every client who is in the world.</summary>
    internal void SendPlayerList()
    {
        if (!m_isServer) return;
        List<PlayerInfo> list = GetPlayerList();
        var pkg = new ZPackage();
        pkg.Write(list.Count);
        foreach (PlayerInfo info in list)
        {
            pkg.Write(info.m_name ?? "");
            pkg.Write(info.m_host ?? "");
            pkg.Write(info.m_characterID);
            KnowPlayer(info);
        }
        foreach (ZNetPeer peer in GetPeers()) peer.m_rpc.Invoke("PlayerList", pkg);
    }

    /// <summary>The local player is in the world: the server learns its character.</summary>
    internal void OnLocalPlayerSpawned(Player player)
    {
        if (m_isServer) { SendPlayerList(); return; }
        ZNetPeer server = GetServerPeer();
        if (server == null) return;
        var pkg = new ZPackage();
        pkg.Write(CharacterId(player));
        server.m_rpc.Invoke("CharacterID", pkg);
    }

    internal void SendRouted(ZNetPeer peer, long sender, long target, string method, byte[] args)
    {
        var pkg = new ZPackage();
        pkg.Write(sender);
        pkg.Write(target);
        pkg.Write(method);
        pkg.Write(args);
        peer.m_rpc.Invoke("RoutedRPC", pkg);
    }

    /// <summary>Drops a peer: its connection closes and the others learn it left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (peer == null || !m_peers.Remove(peer)) return;
        peer.m_socket.Close();
        if (peer.m_server) System.Console.WriteLine("[Net] Disconnected from the server");
        else if (peer.IsReady()) System.Console.WriteLine("[Net] " + peer.m_playerName + " disconnected");
        if (m_isServer && !m_shutdown) SendPlayerList();
    }

    /// <summary>A clean end of the network: every peer is told and dropped, and the server stops listening.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        if (m_shutdown) return;
        m_shutdown = true;
        System.Console.WriteLine("[Net] Shutting down the network");
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Invoke("Disconnect", new ZPackage());
            Disconnect(peer);
        }
        try { m_listener?.Stop(); } catch (Exception) { }
    }

    internal bool IsShutDown() => m_shutdown;

    /// <summary>Gone with the world: the sockets close without a goodbye, and the routed RPC and ZDOs go too.</summary>
    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
        try { m_listener?.Stop(); } catch (Exception) { }
        if (instance != this) return;
        instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }
}

/// <summary>Calls by name to a peer (by uid), to the server, or to everybody (0), routed through the server.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly bool m_server;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, pkg) => f(sender, (T)pkg.ReadObject(typeof(T)));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (object p in parameters) args.WriteObject(p);
        Route(ZNet.instance != null ? ZNet.instance.GetUID() : 0L, targetPeerID, methodName, args.GetArray(), null);
    }

    /// <summary>Handles a call meant for this machine and passes it on: a server to the target peer or to all
    /// peers but the one it came from, a client to the server.</summary>
    internal void Route(long sender, long target, string method, byte[] args, ZNetPeer from)
    {
        ZNet net = ZNet.instance;
        if (net == null) return;
        if (from != null && m_server) sender = from.m_uid;
        long me = net.GetUID();
        if (target == me || target == Everybody) Handle(sender, method, args);
        if (target == me) return;
        if (m_server)
        {
            foreach (ZNetPeer peer in net.GetPeers())
                if (peer != from && (target == Everybody || peer.m_uid == target)) net.SendRouted(peer, sender, target, method, args);
        }
        else if (from == null)
        {
            ZNetPeer server = net.GetServerPeer();
            if (server != null) net.SendRouted(server, sender, target, method, args);
        }
    }

    private void Handle(long sender, string method, byte[] args)
    {
        if (!m_functions.TryGetValue(method, out Action<long, ZPackage> f)) return;
        try { f(sender, new ZPackage(args)); }
        catch (Exception ex) { System.Console.WriteLine("[Net] Routed RPC " + method + " failed: " + ex); }
    }
}
