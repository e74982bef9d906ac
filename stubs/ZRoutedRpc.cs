// Stand-in for the game's routed RPC: one per side, with its id. A call runs the handler
// registered under its name on the side whose id is the target, with that side current.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private static Dictionary<long, ZRoutedRpc> m_sides = new Dictionary<long, ZRoutedRpc>();
    private static long m_serverPeerID;
    private long m_id;
    private ZNet m_net;
    private Dictionary<string, Action<long, object>> m_functions = new Dictionary<string, Action<long, object>>();

    public ZRoutedRpc(ZNet net, long id)
    {
        m_net = net;
        m_id = id;
        m_sides[id] = this;
        if (net.IsServer())
        {
            m_serverPeerID = id;
        }
    }

    public long GetServerPeerID()
    {
        return m_serverPeerID;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, value) => f(sender, (T)value);
    }

    public void InvokeRoutedRPC(long target, string name, params object[] parameters)
    {
        if (!m_sides.TryGetValue(target, out ZRoutedRpc receiver) || !receiver.m_functions.TryGetValue(name, out Action<long, object> f))
        {
            Debug.Log("ZRoutedRpc: no handler for " + name + ", dropped");
            return;
        }
        ZNet.RunOn(receiver.m_net, () => f(m_id, ZPackage.Received(parameters[0])));
    }
}
