// Stand-in for the game's network manager: one per side, a server (dedicated or not) or a
// client. The methods that the plugin patches stay patchable.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class ZNet
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected
    }

    public static ZNet instance;
    public static bool m_isServer;
    public static World m_world;
    // The client's status; one process holds one client.
    private static ConnectionStatus m_connectionStatus;
    public List<string> m_adminList = new List<string>();
    private bool m_server;
    private bool m_dedicated;
    private ZRoutedRpc m_routedRpc;
    private List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public ZNet(bool server, bool dedicated, long id)
    {
        m_server = server;
        m_dedicated = dedicated;
        m_routedRpc = new ZRoutedRpc(this, id);
    }

    // Makes this side current (instance, m_isServer, ZRoutedRpc.instance) while action runs.
    public static void RunOn(ZNet side, Action action)
    {
        ZNet net = instance;
        bool server = m_isServer;
        ZRoutedRpc routedRpc = ZRoutedRpc.instance;
        instance = side;
        m_isServer = side.m_server;
        ZRoutedRpc.instance = side.m_routedRpc;
        try
        {
            action();
        }
        finally
        {
            instance = net;
            m_isServer = server;
            ZRoutedRpc.instance = routedRpc;
        }
    }

    public bool IsServer()
    {
        return m_server;
    }

    public bool IsDedicated()
    {
        return m_dedicated;
    }

    public static ConnectionStatus GetConnectionStatus()
    {
        return m_connectionStatus;
    }

    public ZNetPeer GetPeer(long uid)
    {
        return m_peers.Find(peer => peer.m_uid == uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        if (!m_server)
        {
            m_connectionStatus = ConnectionStatus.Connecting;
        }
    }

    // The server answers a client's peer info with its own; the client is then connected.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        if (m_server)
        {
            rpc.Invoke("PeerInfo", new ZPackage());
            return;
        }
        m_connectionStatus = ConnectionStatus.Connected;
    }

    // Either end closing the connection leaves the client disconnected.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;

    public ZNetPeer(ZRpc rpc, long uid)
    {
        m_rpc = rpc;
        m_uid = uid;
    }
}

public class World
{
    public string m_name;
}
