// A dedicated server and one client, joined as the example joins them, on a fresh loader folder
// for each test. The plugin itself is loaded once, as the loader does.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using PelvaVik;
using UnityEngine;
using Xunit;
using Plugin = PelvaVik.PelvaVik;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Session
{
    public const string ClientHost = "client-host";
    /// <summary>
    /// Static initializers run in textual order, so LoadRoot and LoadedDlls must be declared before
    /// Loader, whose Load uses both.
    /// </summary>
    public static readonly string LoadRoot = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Holds the plugin's clientFoundDLLs as its Awake left them, so each Session can restore that
    /// list.
    /// </summary>
    public static readonly List<string> LoadedDlls = new List<string>();
    public static readonly GameObject Loader = Load();

    /// <summary>
    /// Ids 1 and 2 are the routed RPC ids; each connecting side gives its peer the other side's id
    /// as uid.
    /// </summary>
    public ZNet Server = new ZNet(true, true, 1);
    public ZNet Client = new ZNet(false, false, 2);
    public ZRpc ServerEnd;
    public ZRpc ClientEnd;
    public Game ClientGame = new Game();
    public StringWriter Log = new StringWriter();
    public string Root = Directory.CreateTempSubdirectory().FullName;

    private static GameObject Load()
    {
        // AddComponent runs the plugin's Awake at once, so the folders, files and root path must
        // be ready first.
        Directory.CreateDirectory(LoadRoot + "/plugins");
        Directory.CreateDirectory(LoadRoot + "/core");
        File.WriteAllText(LoadRoot + "/plugins/Valid.dll", "");
        File.WriteAllText(LoadRoot + "/core/Loader.dll", "");
        Paths.BepInExRootPath = LoadRoot;
        GameObject loader = new GameObject();
        loader.AddComponent<Plugin>();
        LoadedDlls.AddRange(Plugin.clientFoundDLLs);
        return loader;
    }

    public Session()
    {
        // Printed output, the plugin's log lines included, goes to Log for the test to read.
        Console.SetOut(Log);
        // Plugin state is static and shared by all tests, so each one resets it.
        Plugin.nonWhitelistedDLL = Plugin.adminbypassedUser = Plugin.modbypassedUser = Plugin.pluginsAlreadyLoaded = false;
        Plugin.connectionError = Plugin.dllUsed = "";
        Plugin.clientFoundDLLs = new List<string>(LoadedDlls);
        RpcHandlers._validatedPeers.Clear();
        Paths.BepInExRootPath = Root;
        ZNet.m_world = new World { m_name = "Test world" };
        ZNet.RunOn(Server, () =>
        {
            Server.Awake();
            new Game().Start();
            new ZoneSystem().Start();
        });
        ServerFrame();
        ZNet.RunOn(Client, () =>
        {
            Client.Awake();
            ClientGame.Start();
        });
        GameObject playerObject = new GameObject();
        playerObject.AddComponent<PlayerController>();
        Player.m_localPlayer = playerObject.AddComponent<Player>();
        Chat.instance = new Chat();
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = true;
        ServerEnd = new ZRpc(Server, new ZSocket(ClientHost));
        ClientEnd = new ZRpc(Client, new ZSocket("server-host"));
        ZRpc.Connect(ServerEnd, ClientEnd);
    }

    public static ZPackage Package(string text)
    {
        ZPackage package = new ZPackage();
        package.Write(text);
        // The writer leaves the stream at its end; a receiver reads a copy from the start.
        return package;
    }

    public void ServerFrame()
    {
        ZNet.RunOn(Server, () => Loader.SendMessage("Update"));
    }

    public void ServerConnects()
    {
        ZNet.RunOn(Server, () => Server.OnNewConnection(new ZNetPeer(ServerEnd, 2)));
    }

    public void ClientConnects()
    {
        ZNet.RunOn(Client, () => Client.OnNewConnection(new ZNetPeer(ClientEnd, 1)));
    }

    public void PeerInfo()
    {
        ZNet.RunOn(Client, () => ClientEnd.Invoke("PeerInfo", new ZPackage()));
    }

    // As the example does: the server sees the connection first, then the client.
    public void Connect()
    {
        // The server's version message is dropped, as the client has no handler yet; the client's
        // then reaches the server, which adds ServerEnd to _validatedPeers, so the peer info
        // passes VerifyClient.
        ServerConnects();
        ClientConnects();
        PeerInfo();
    }

    // The client's own check is sent before the server listens; then the server hears another version.
    public void ConnectOldClient(string version)
    {
        ClientConnects();
        ServerConnects();
        // The client's own "2.1.0" is dropped, as the server has not registered yet. A version
        // other than "2.1.0" fails the server's check, which sends error 3, and the client status
        // becomes ErrorVersion (3).
        ZNet.RunOn(Client, () => ClientEnd.Invoke("Renberex_ServerBuddy_Version", Package(version)));
    }

    // A routed call from that side to the server.
    public void SendToServer(ZNet side, string name, ZPackage package)
    {
        // GetServerPeerID gives 1, so the handler runs on the server, with the calling side's id
        // as sender.
        ZNet.RunOn(side, () => ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), name, package));
    }

    public void Respawn()
    {
        ZNet.RunOn(Client, () => ClientGame._RequestRespawn());
    }

    // Enough client frames for exactly one check of the enforcement window.
    public void ClientFrames()
    {
        for (int frame = 0; frame < 1001; frame++)
        {
            ZNet.RunOn(Client, () => Loader.SendMessage("LateUpdate"));
        }
    }
}
