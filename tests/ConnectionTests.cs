/*
 * Tests the plugin's connection path across a server and a client that share one process: loading
 * and patching, the server's config files, the version handshake, the join gate, leaving and the
 * connect-error screen. Most tests start a fresh Session and drive the connection step by step, so
 * the order of ClientConnects, ServerConnects and PeerInfo decides what the server has seen.
 * Plugin.connectionError, Plugin.listDLL and RpcHandlers._validatedPeers are read through their
 * type names, so each assertion reads what the latest session left in them.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PelvaVik;
using Xunit;
using Plugin = PelvaVik.PelvaVik;

public class ConnectionTests
{
    [Fact]
    public void LoadPatchesTheGameAndListsEveryDllUnderTheRoot()
    {
        Assert.NotNull(Session.Loader);
        // Exactly two DLLs are expected: one under plugins and one under core, so the listing
        // reaches folders other than plugins.
        Assert.Equal(2, Session.LoadedDlls.Count);
        Assert.Contains(Session.LoadedDlls, dll => dll.EndsWith("plugins/Valid.dll"));
        Assert.Contains(Session.LoadedDlls, dll => dll.EndsWith("core/Loader.dll"));
        // Each patched method is named as Type.Method, so the list can be compared with the
        // targets below.
        string[] patched = Harmony.GetAllPatchedMethods().Select(method => method.DeclaringType.Name + "." + method.Name).ToArray();
        string[] targets = { "Game.Start", "Game._RequestRespawn", "ZoneSystem.Start", "ZNet.Awake", "ZNet.OnNewConnection", "ZNet.RPC_PeerInfo", "ZNet.Disconnect", "FejdStartup.ShowConnectError" };
        Assert.All(targets, target => Assert.Contains(target, patched));
    }

    [Fact]
    public void ServerConfigIsMadeAndReadOnADedicatedServerOnly()
    {
        Session session = new Session();
        Assert.True(File.Exists(session.Root + "/config/" + Plugin.modbypassFileName));
        Assert.True(File.Exists(session.Root + "/config/Weltera/ServerWhitelist.txt"));
        // The entries are written in mixed case; after the next server frame the plugin's list
        // holds them lowercased.
        File.WriteAllLines(session.Root + "/config/Weltera/ServerWhitelist.txt", new[] { "Valid.DLL", "PelvaVik" });
        File.WriteAllLines(session.Root + "/config/Weltera/WebhookConfig.txt", new[] { "http://localhost/hook" });
        session.ServerFrame();
        Assert.Equal(new[] { "valid.dll", "pelvavik" }, Plugin.listDLL);
        Assert.Equal(new[] { "http://localhost/hook" }, Plugin.webhookLink);

        // A fresh, empty root: neither the client nor a server that is not dedicated (second
        // argument false) may create anything under it on Update.
        Paths.BepInExRootPath = Directory.CreateTempSubdirectory().FullName;
        ZNet.RunOn(session.Client, () => Session.Loader.SendMessage("Update"));
        ZNet.RunOn(new ZNet(true, false, 3), () => Session.Loader.SendMessage("Update"));
        Assert.Empty(Directory.GetFileSystemEntries(Paths.BepInExRootPath));
    }

    [Fact]
    public void OnlyADedicatedServerLogsTheNotice()
    {
        Session session = new Session();
        // The log holds both sides' output, so exactly one matching line shows that only the
        // dedicated server wrote it.
        Assert.Single(session.Log.ToString().Split('\n'), line => line.Contains("Most clients will need ServerBuddy!"));
    }

    [Fact]
    public void HandshakeValidatesTheSameVersionAndRefusesAnother()
    {
        Session session = new Session();
        session.Connect();
        // Only the server's end of the connection is recorded, and only once.
        Assert.Equal(new[] { session.ServerEnd }, RpcHandlers._validatedPeers);
        Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
        Assert.Equal("", Plugin.connectionError);

        session = new Session();
        // The refusal reaches the client both as the error text and as the ErrorVersion status,
        // which the connect-error screen reads later.
        session.ConnectOldClient("2.0.0");
        Assert.Empty(RpcHandlers._validatedPeers);
        Assert.Equal("Incompatible ServerBuddy version: 2.0.0", Plugin.connectionError);
        Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, ZNet.GetConnectionStatus());
    }

    [Fact]
    public void JoinGateRefusesAnUnvalidatedPeerAndSkipsTheGamesHandler()
    {
        Session session = new Session();
        // The client's version check goes out before the server listens, so it is never validated.
        session.ClientConnects();
        session.ServerConnects();
        session.PeerInfo();
        // The server names the peer by the host name of its socket.
        Assert.Contains("client-host failed connection attempt", session.Log.ToString());
        // Had the game's handler run, the server would have answered and the client would be connected.
        Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, ZNet.GetConnectionStatus());
    }

    [Fact]
    public void LeavingTakesThePeerOutOfTheValidatedPeers()
    {
        Session session = new Session();
        session.Connect();
        // Uid 2 is the client's peer on the server side.
        ZNet.RunOn(session.Server, () => session.Server.Disconnect(session.Server.GetPeer(2)));
        Assert.Empty(RpcHandlers._validatedPeers);
        Assert.Contains("client-host is leaving.", session.Log.ToString());
    }

    [Fact]
    public void ConnectErrorScreenShowsTheVersionTextAndTheErrorOnlyWhileShown()
    {
        Session session = new Session();
        session.ConnectOldClient("2.0.0");
        FejdStartup startup = new FejdStartup();
        // Run with the client current, since ShowConnectError reads the client's connection
        // status.
        ZNet.RunOn(session.Client, startup.ShowConnectError);
        Assert.StartsWith("Incorrect server version.", startup.m_connectionFailedError.text);
        Assert.EndsWith("\nIncompatible ServerBuddy version: 2.0.0", startup.m_connectionFailedError.text);

        session = new Session();
        session.Connect();
        // With the status Connected the screen shows just the status name, so this leftover text
        // must not be appended.
        Plugin.connectionError = "Not shown";
        ZNet.RunOn(session.Client, startup.ShowConnectError);
        Assert.Equal("Connected", startup.m_connectionFailedError.text);
    }
}
