// Stand-ins for the game's classes whose methods the plugin patches or calls: the game, its
// zones, its start screen, the player and the chat. Patched methods stay patchable.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Game
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _RequestRespawn()
    {
    }
}

public class ZoneSystem
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}

public class FejdStartup
{
    public GameObject m_connectionFailedPanel = new GameObject();
    public Text m_connectionFailedError = new Text();

    // Shows the failure panel with the status when the connection failed, and hides it otherwise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError()
    {
        ZNet.ConnectionStatus status = ZNet.GetConnectionStatus();
        m_connectionFailedPanel.SetActive(status > ZNet.ConnectionStatus.Connected);
        m_connectionFailedError.text = status.ToString();
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public string m_name;
    public long m_playerID;

    public string GetPlayerName()
    {
        return m_name;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }
}

public class PlayerController : MonoBehaviour
{
}

public class Chat
{
    public static Chat instance;
    public List<string> m_lines = new List<string>();

    public void AddString(string user, string text, Talker.Type type)
    {
        m_lines.Add(user + ": " + text);
    }
}

public class Talker
{
    public enum Type
    {
        Normal
    }
}
