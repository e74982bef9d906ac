// Stand-in for the game's connection RPC: one at each end of a connection. Invoke runs the
// handler that the other end registered under that name, with the other end's side current.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRpc
{
    public ZSocket m_socket;
    private ZNet m_net;
    private ZRpc m_other;
    private Dictionary<string, Action<object>> m_functions = new Dictionary<string, Action<object>>();

    public ZRpc(ZNet net, ZSocket socket)
    {
        m_net = net;
        m_socket = socket;
    }

    // Joins the two ends of one connection.
    public static void Connect(ZRpc a, ZRpc b)
    {
        a.m_other = b;
        b.m_other = a;
    }

    public ZSocket GetSocket()
    {
        return m_socket;
    }

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        m_functions[name] = value => f(this, (T)value);
    }

    public void Invoke(string name, params object[] parameters)
    {
        if (!m_other.m_functions.TryGetValue(name, out Action<object> f))
        {
            Debug.Log("ZRpc: no handler for " + name + ", dropped");
            return;
        }
        ZNet.RunOn(m_other.m_net, () => f(ZPackage.Received(parameters[0])));
    }
}

// Stand-in for the game's socket: the host name of the other end.
public class ZSocket
{
    private string m_hostName;

    public ZSocket(string hostName)
    {
        m_hostName = hostName;
    }

    public string GetHostName()
    {
        return m_hostName;
    }
}
