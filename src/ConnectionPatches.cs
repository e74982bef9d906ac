/*
 * Version-gates peer connections with Harmony patches over Valheim's networking. When a connection
 * opens, each side registers a version RPC on that peer and sends its own version string. The
 * receiving handler compares it: on the server a match adds the connection to the shared
 * _validatedPeers list, and a mismatch records connectionError and sends an error. When peer info
 * arrives, the server drops any connection not yet in that list. Disconnects remove the connection
 * from the list, and the connect-error screen shows the recorded message.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace PelvaVik;

[HarmonyPatch]
public class ServerPatch
{
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    [HarmonyPrefix]
    public static void Prefix()
    {
        // Only a server registers these routed handlers; a client reaching Game.Start skips all of
        // them.
        if (!ZNet.m_isServer) return;

        ZRoutedRpc.instance.Register<ZPackage>("ServerBuddyBypass", ServerBypassCheck.RPC_EventServerBuddyBypass);
        ZRoutedRpc.instance.Register<ZPackage>("SyncServerBuddy", ServerBypassCheck.RPC_EventSyncServerBuddy);
        ZRoutedRpc.instance.Register<ZPackage>("RequestSyncServerBuddy", ServerBypassCheck.RPC_RequestSyncServerBuddy);
        ZRoutedRpc.instance.Register<ZPackage>("RequestServerBuddyBypass", ServerBypassCheck.RPC_RequestServerBuddyBypass);
        ZRoutedRpc.instance.Register<ZPackage>("RPC_TestConnectionServerBuddy", ServerBypassCheck.RPC_RequestTestConnectionServerBuddy);
        ZRoutedRpc.instance.Register<ZPackage>("RequestLoadedDLLS", ServerBypassCheck.RPC_RequestLoadedDLLS);
        ZRoutedRpc.instance.Register<ZPackage>("EventLoadedDLLS", ServerBypassCheck.RPC_EventLoadedDLLS);
        ZRoutedRpc.instance.Register<ZPackage>("Event_RequestBadRequestMsgServerBuddy", ServerBypassCheck.RPC_RequestBadRequestMsgServerBuddy);
    }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
public abstract class EnableOnDedicatedServer
{
    private static void Prefix(ref ZNet __instance)
    {
        // Only applies to a dedicated server
        if (!__instance.IsDedicated()) return;

        PelvaVik.SBLogger.LogInfo("Most clients will need ServerBuddy!");
    }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
public abstract class RegisterAndCheckVersion
{
    private static void Prefix(ZNetPeer peer, ref ZNet __instance)
    {
        // A fresh package is built per connection and carries just the version string.
        ZPackage package = new();

        PelvaVik.SBLogger.LogInfo("Version Check - Server is registering version check RPC");
        // The handler must be registered on this peer's rpc before the other side replies. Nothing
        // here checks for server or client, so both sides register and send, and the handler
        // branches on IsServer.
        peer.m_rpc.Register<ZPackage>("Renberex_ServerBuddy_Version", RpcHandlers.RPC_Renberex_ServerBuddy_Version);

        PelvaVik.SBLogger.LogInfo("Version Check - Server is sending version check RPC");
        package.Write("2.1.0");

        peer.m_rpc.Invoke("Renberex_ServerBuddy_Version", package);
    }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
public abstract class VerifyClient
{
    private static bool Prefix(ZRpc rpc, ZPackage pkg, ref ZNet __instance)
    {
        // Check if peer is registered or if peer has sent correct mod version
        if (__instance.IsServer() && (!RpcHandlers._validatedPeers.Contains(rpc)))
        {
            PelvaVik.SBLogger.LogWarning($"{rpc.m_socket.GetHostName()} failed connection attempt: Uses Mod & incorrect version of mod.");
            rpc.Invoke("Error", 3);
            return false;
        }

        return true;
    }

    // Ask the server for the bypass state unless the user is bypassed both as admin and for mods.
    private static void Postfix(ZNet __instance)
    {
        if (PelvaVik.adminbypassedUser && PelvaVik.modbypassedUser) return;
        // Sent with an empty package to the server's peer id.
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "RequestServerBuddyBypass", new ZPackage());
    }
}

[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
public class ShowConnectionError
{
    private static void Postfix(FejdStartup __instance)
    {
        if (ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.ErrorVersion)
        {
            __instance.m_connectionFailedError.text = "Incorrect server version. Please check <color=orange>Mods Breakdown</color> for each player, ensuring that everyone is using the same version.";
        }

        // The version message above is set before this check, but connectionError is appended only
        // while the failed panel is showing.
        if (!__instance.m_connectionFailedPanel.activeSelf) return;

        if (PelvaVik.connectionError != null)
        {
            __instance.m_connectionFailedError.text += "\n" + PelvaVik.connectionError;
        }
    }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
public abstract class RemoveDisconnectedPeerFromVerified
{
    private static void Prefix(ZNetPeer peer, ref ZNet __instance)
    {
        // Remove Disconnecting Peer from Validated Peers
        if (!__instance.IsServer())
            // not the server
            return;

        PelvaVik.SBLogger.LogInfo($"{peer.m_rpc.m_socket.GetHostName()} is leaving.");
        // Remove drops the first matching entry, so the same connection object is no longer
        // treated as validated.
        RpcHandlers._validatedPeers.Remove(peer.m_rpc);
    }
}

public abstract class RpcHandlers
{
    /// <summary>
    /// Filled by the version handler, read by VerifyClient and pruned on disconnect. Entries are
    /// matched by ZRpc reference.
    /// </summary>
    public static List<ZRpc> _validatedPeers = new();

    public static void RPC_Renberex_ServerBuddy_Version(ZRpc rpc, ZPackage pkg)
    {
        // This is where we handle the version check when the user is in player list. We could skip it with the VerifyClient patch but this is to notify the user
        string version = pkg.ReadString();
        if (ZNet.instance.IsServer())
        {
            PelvaVik.SBLogger.LogInfo($"Client sent Version: {version}.");
        }
        else
        {
            PelvaVik.SBLogger.LogInfo($"Sever bounced back Version: {version}."); // Just a bit of logging to know what the server is sending us
        }

        // This is an exact string comparison, so "2.1.1" or "2.1" falls into the mismatch branch.
        if (version == "2.1.0")
        {
            if (!ZNet.instance.IsServer())
            {
                PelvaVik.SBLogger.LogInfo("Received same version from server!");
                PelvaVik.SBLogger.LogInfo($"Server version: {version}");
                return;
            }

            PelvaVik.SBLogger.LogInfo($"Player ({rpc.m_socket.GetHostName()}) has passed validation.");
            // Adding here before peer info arrives is what lets VerifyClient pass this connection.
            _validatedPeers.Add(rpc);
        }
        else
        {
            // This runs on both sides before the branch, so a client that gets a mismatched server
            // version later sees this text on the connect-error panel.
            PelvaVik.connectionError = $"Incompatible ServerBuddy version: {version}";
            if (!ZNet.instance.IsServer())
            {
                PelvaVik.SBLogger.LogWarning($"Server has an incompatible ServerBuddy version: {version}");
                return;
            }

            PelvaVik.SBLogger.LogWarning($"{rpc.m_socket.GetHostName()} failed connection attempt: Uses Mod & incorrect version of mod.");
            // This sends the same error code VerifyClient uses and leaves the connection out of
            // _validatedPeers, so its peer info is rejected as well.
            rpc.Invoke("Error", 3);
        }
    }
}
