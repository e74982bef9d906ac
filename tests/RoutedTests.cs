/*
 * Tests the routed messages between the plugin's client and server sides: the bypass state, the
 * connection test at respawn, enforcement on a flagged client, the admin alert with its webhook
 * post, the bad-request chat notice and the sync request. Each test builds a fresh Session and
 * connects it; the bypass and enforcement tests also vary the server's admin list and the
 * mod-bypass file, which lists host names one per line.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;
using Plugin = PelvaVik.PelvaVik;

public class RoutedTests
{
    [Fact]
    public void BypassStateIsAnsweredForAnAdminAndAModBypassedHostOnly()
    {
        // Made admin after joining: the request at respawn is answered.
        Session session = new Session();
        session.Connect();
        session.Server.m_adminList.Add(Session.ClientHost);
        session.Respawn();
        Assert.True(Plugin.adminbypassedUser);
        Assert.False(Plugin.modbypassedUser);

        // Listed before joining: the request after peer info is answered.
        session = new Session();
        // The host may sit on any line of the file, not only the first.
        File.WriteAllLines(session.Root + "/config/" + Plugin.modbypassFileName, new[] { "other-host", Session.ClientHost });
        session.Connect();
        Assert.False(Plugin.adminbypassedUser);
        Assert.True(Plugin.modbypassedUser);

        session = new Session();
        session.Connect();
        Assert.False(Plugin.adminbypassedUser);
        Assert.False(Plugin.modbypassedUser);
    }

    [Fact]
    public void RespawnTestsTheConnection()
    {
        Session session = new Session();
        session.Connect();
        session.Respawn();
        Assert.Contains("[Warning:ServerBuddy] Server Connected", session.Log.ToString());
    }

    [Fact]
    public void EnforcementFreezesAFlaggedClientUnlessItIsModBypassed()
    {
        // The whitelist is empty, so the DLL report flags the client.
        Session session = new Session();
        session.Connect();
        session.Respawn();
        // Enforcement is checked only after the client's frames have run.
        session.ClientFrames();
        Assert.False(Player.m_localPlayer.GetComponent<PlayerController>().enabled);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.False(Cursor.visible);
        Assert.Equal("Detected uninstalled mods from " + Plugin.dllUsed, Plugin.connectionError);
        // The alert reached the server, which kicked the client.
        Assert.Null(session.Server.GetPeer(2));

        session = new Session();
        // A file holding just the host name, with no line break, is enough to spare the client.
        File.WriteAllText(session.Root + "/config/" + Plugin.modbypassFileName, Session.ClientHost);
        session.Connect();
        session.Respawn();
        session.ClientFrames();
        // The client is still flagged; the bypass spares it only the freeze and the kick.
        Assert.True(Plugin.nonWhitelistedDLL);
        Assert.True(Player.m_localPlayer.GetComponent<PlayerController>().enabled);
        Assert.NotNull(session.Server.GetPeer(2));
    }

    [Fact]
    public void AdminAlertKicksThePeerAndPostsTheEmbedToTheWebhook()
    {
        Listener webhook = new Listener("");
        Session session = new Session();
        File.WriteAllText(session.Root + "/config/Weltera/WebhookConfig.txt", webhook.Address);
        session.ServerFrame();
        session.Connect();
        // Called on the client: the alert travels to the server, which drops peer 2 and posts the
        // message to the webhook.
        ZNet.RunOn(session.Client, () => Plugin.MSGLOGGER(" sent \"this\""));
        Assert.Null(session.Server.GetPeer(2));
        // The post goes out in the background, so the test waits up to ten seconds for the
        // listener to get it.
        Assert.True(webhook.Received.Wait(10000));
        // The quotes in the message arrive escaped inside the JSON value.
        Assert.Contains("{\"name\": \"ServerBuddy\",\"value\": \"Message from client-host sent \\\"this\\\"\",\"inline\": false}", webhook.Received.Result);
    }

    [Fact]
    public void BadRequestNoticeIsAddedToTheClientsChatInRed()
    {
        Session session = new Session();
        session.Connect();
        session.SendToServer(session.Client, "Event_RequestBadRequestMsgServerBuddy", new ZPackage());
        // The notice is the only chat line, sent under the name ServerBuddy and wrapped in a red
        // color tag.
        Assert.Equal(new[] { "ServerBuddy: <color=#FF0000FF>Bad request detected.</color>" }, Chat.instance.m_lines);
    }

    [Fact]
    public void SyncRequestIsAnsweredByWhetherTheSenderIsAPeer()
    {
        Session session = new Session();
        session.Connect();
        List<string> answers = new List<string>();
        // Each side registers its own answer handler, so the order of the recorded answers shows
        // which reply each sender got.
        ZNet.RunOn(session.Client, () => ZRoutedRpc.instance.Register<ZPackage>("RPC_EventServerBuddyBypass", (sender, pkg) => answers.Add("to the peer")));
        ZNet.RunOn(session.Server, () => ZRoutedRpc.instance.Register<ZPackage>("RPC_EventSyncServerBuddy", (sender, pkg) => answers.Add("to the server " + pkg.ReadString())));
        session.SendToServer(session.Client, "RequestSyncServerBuddy", new ZPackage());
        // The server is not one of its own peers, so sending to itself gets the sync answer
        // carrying ServerBuddySync instead of the bypass answer.
        session.SendToServer(session.Server, "RequestSyncServerBuddy", new ZPackage());
        Assert.Equal(new[] { "to the peer", "to the server ServerBuddySync" }, answers);
    }
}
