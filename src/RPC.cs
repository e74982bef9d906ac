/*
 * Harmony patches for the client side of the exchange with the server. When a game starts on a
 * non-server instance, eleven ClientBypassCheck handlers are registered with the routed RPC
 * system. After each respawn request the client pings the server and asks about bypass status.
 * Once per process it also sends a comma-joined list of plugin names.
 */
using BepInEx;
using HarmonyLib;
using System.Linq;
using System;
using System.Reflection;

namespace PelvaVik;


[HarmonyPatch]
public class RPC
{
    [HarmonyPatch(typeof(Game), "Start")]
    [HarmonyPrefix]
    public static void Start_Prefix()
    {
        // A server instance skips registration, so these handlers exist only on clients.
        if (ZNet.m_isServer)
        {
            return;
        }
        PelvaVik.SBLogger.LogInfo("The initial connection to the server is successful. Send the client mod request info to the client");
        ZRoutedRpc.instance.Register<ZPackage>("RPC_RequestTestConnectionServerBuddy", new Action<long, ZPackage>(ClientBypassCheck.RPC_RequestTestConnectionServerBuddy));
        ZRoutedRpc.instance.Register<ZPackage>("RPC_EventTestConnectionServerBuddy", new Action<long, ZPackage>(ClientBypassCheck.RPC_EventTestConnectionServerBuddy));
        ZRoutedRpc.instance.Register<ZPackage>("RPC_RequestServerBuddyBypass", new Action<long, ZPackage>(ClientBypassCheck.RPC_RequestServerBuddyBypass));
        ZRoutedRpc.instance.Register<ZPackage>("RPC_AdminRequestServerBuddyBypass", new Action<long, ZPackage>(ClientBypassCheck.RPC_AdminRequestServerBuddyBypass));
        ZRoutedRpc.instance.Register<ZPackage>("RPC_AdminEventServerBuddyBypass", new Action<long, ZPackage>(ClientBypassCheck.RPC_AdminEventServerBuddyBypass));
        ZRoutedRpc.instance.Register<ZPackage>("RPC_ModRequestServerBuddyBypass", new Action<long, ZPackage>(ClientBypassCheck.RPC_ModRequestServerBuddyBypass));
        ZRoutedRpc.instance.Register<ZPackage>("RPC_ModEventServerBuddyBypass", new Action<long, ZPackage>(ClientBypassCheck.RPC_ModEventServerBuddyBypass));
        ZRoutedRpc.instance.Register<ZPackage>("RPC_EventBadRequestMsgServerBuddy", new Action<long, ZPackage>(ClientBypassCheck.RPC_EventBadRequestMsgServerBuddy));
        ZRoutedRpc.instance.Register<ZPackage>("RPC_RequestBadRequestMsgServerBuddy", new Action<long, ZPackage>(ClientBypassCheck.RPC_RequestBadRequestMsgServerBuddy));
        ZRoutedRpc.instance.Register<ZPackage>("RPC_RequestLoadedDLLS", new Action<long, ZPackage>(ClientBypassCheck.RPC_RequestLoadedDLLS));
        ZRoutedRpc.instance.Register<ZPackage>("RPC_EventLoadedDLLS", new Action<long, ZPackage>(ClientBypassCheck.RPC_EventLoadedDLLS));
        return;
    }

    [HarmonyPatch(typeof(Game), "_RequestRespawn")]
    [HarmonyPostfix]
    public static void Awake_Postfix()
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "RPC_TestConnectionServerBuddy", new object[]
        {
            new ZPackage()
        });
        // The request is sent unless both the admin and mod bypass flags are set.
        if (!PelvaVik.adminbypassedUser || !PelvaVik.modbypassedUser)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "RequestServerBuddyBypass", new object[]
            {
                new ZPackage()
            });
        }
        ZPackage zpackage = new ZPackage();
        // clientFoundDLLs only grows, so this guard sends the list once per process instead of
        // adding duplicate entries after every respawn.
        if (PelvaVik.pluginsAlreadyLoaded)
        {
            return;
        }
        PelvaVik.SBLogger.LogWarning("The server mod was successfully started! Now instructing the client to load mods!");
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Only the first module of each assembly is scanned. When some of its types fail to
            // load, the ones that did load are scanned.
            Type[] types;
            try
            {
                // Only the first module of each assembly is scanned.
                types = assembly.GetModules()[0].GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            for (int j = 0; j < types.Length; j++)
            {
                BepInPlugin bepInPlugin = types[j].GetCustomAttribute<BepInPlugin>();
                if (bepInPlugin != null)
                {
                    // A null GUID is stored as an empty string, which leaves an empty entry in the
                    // joined list.
                    PelvaVik.clientFoundDLLs.Add(bepInPlugin.GUID ?? "");
                }
            }
        }
        // The list mixes the DLL file names gathered in Awake with plugin GUIDs, for example
        // "a.dll,com.x.plugin".
        zpackage.Write(string.Join(",", PelvaVik.clientFoundDLLs));
        PelvaVik.pluginsAlreadyLoaded = true;
        PelvaVik.SBLogger.LogWarning("This is a test of logger visibility");
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "RequestLoadedDLLS", new object[]
        {
            zpackage
        });
    }
}
