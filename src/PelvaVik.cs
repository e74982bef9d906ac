/*
 * Gathers the file name of every DLL under the BepInEx root when the plugin starts, and on a
 * dedicated server keeps the Weltera config folder and its text files in place, re-reading the
 * whitelist and webhook lines on every frame. On a client, LateUpdate counts frames while a local
 * player exists. About every thousand frames it checks the shared static flags, and when a
 * non-whitelisted DLL is flagged for a user without mod bypass it logs, alerts the server over a
 * routed RPC and disables the player's controller. The RPC patches read and write these same
 * static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Mono.Cecil;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Assembly = System.Reflection.Assembly;


namespace PelvaVik
{
    [BepInPlugin("PelvaVik", "PelvaVik", "1.0.0")]
    public class PelvaVik : BaseUnityPlugin
    {
        public const string version = "1.0.0";
        private static List<string> knownPlugins = new List<string>();
        public static bool nonWhitelistedDLL = false;
        public static bool pluginsAlreadyLoaded = false;
        public static bool adminbypassedUser = false;
        public static bool modbypassedUser = false;
        public static string link;
        public static List<string> webhookLink = new List<string>();
        public static string foundDLLs = "";
        public static string connectionError = "";
        public static string dllUsed = "";
        public static string cheatUsed = "";
        public static List<string> listDLL = new List<string>();
        private static List<string> fileEntries = new List<string>();
        public static List<string> clientFoundDLLs = new List<string>();
        public static string modbypassFileName = "disable_ModBypassed-PELVAVIK.txt";
        // The lookup service that Fetch asks for this machine's public address.
        public static string fetchAddress = "https://ipv4.icanhazip.com/";
        
        public static ManualLogSource SBLogger = BepInEx.Logging.Logger.CreateLogSource("ServerBuddy"); // Direct logging instance

        /// <summary>
        /// Frame counter for LateUpdate's periodic check. It starts at 500, so the first check
        /// comes after 501 counted frames (500 to 1001) rather than a full thousand.
        /// </summary>
        private static int time = 500;
        
        /// <summary>
        /// Matches attributes by simple type name only, so an attribute of the same name from
        /// another namespace also counts. The do-while always scans td itself. With inherit it then
        /// walks base types through Resolve and stops before BaseUnityPlugin or at a base that
        /// cannot be resolved.
        /// </summary>
        internal static IEnumerable<CustomAttribute> GetCustomAttributes<T>(TypeDefinition td, bool inherit) where T : Attribute
        {
            var type = typeof(T);

            var customAttributes = new List<CustomAttribute>();

            do
            {
                customAttributes.AddRange(td.CustomAttributes.Where(ca => ca.AttributeType.Name == type.Name));
                td = td.BaseType?.Resolve();
            } while (inherit && td != null && td.FullName != typeof(BaseUnityPlugin).FullName);

            return customAttributes;
        }
        
        /// <summary>
        /// Makes a blocking request and returns the whole response body as text. Errors from
        /// GetResponse are not caught here, so they reach the caller.
        /// </summary>
        public static string Fetch()
        {
            var request = (HttpWebRequest)WebRequest.Create(fetchAddress);
            request.AutomaticDecompression = DecompressionMethods.GZip;

            using var response = (HttpWebResponse)request.GetResponse();
            using var stream = response.GetResponseStream();
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        private void Awake()
        {
            Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly());
            Debug.Log("✓ ServerBuddy loaded");
            // Searches recursively, so DLLs in nested plugin folders are included.
            fileEntries = Directory.GetFiles(Paths.BepInExRootPath, "*.dll", SearchOption.AllDirectories).ToList();
            foreach (string path in fileEntries)
            {
                // Keeps only the text after the last backslash, so "C:\game\BepInEx\plugins\a.dll"
                // gives "a.dll". A path with only forward slashes gives -1 + 1 = 0 and stays
                // whole. foundDLLs ends up holding just the last name.
                int length = path.LastIndexOf("\\") + 1;
                foundDLLs = path.Substring(length, path.Length - length);
                clientFoundDLLs.Add(foundDLLs);
            }
        }

        private void Update()
        {
            // Together these four checks let the rest of Update run only on a dedicated server
            // instance.
            if (!ZNet.m_isServer)
            {
                return;
            }
            if (ZNet.instance == null)
            {
                return;
            }
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            if (!ZNet.instance.IsDedicated())
            {
                return;
            }
            Directory.CreateDirectory(Paths.BepInExRootPath + "/config/Weltera");
            if (!Directory.Exists(Paths.BepInExRootPath + "/config/Weltera"))
            {
                return;
            }
            // Creating the files empty keeps ReadAllLines below from throwing on a fresh install.
            if (!File.Exists(Paths.BepInExRootPath + "/config/" + modbypassFileName))
            {
                File.WriteAllText(Paths.BepInExRootPath + "/config/" + modbypassFileName, "");
            }
            if (!File.Exists(Paths.BepInExRootPath + "/config/Weltera/ServerWhitelist.txt"))
            {
                File.WriteAllText(Paths.BepInExRootPath + "/config/Weltera/ServerWhitelist.txt", "");
            }
            if (!File.Exists(Paths.BepInExRootPath + "/config/Weltera/WebhookConfig.txt"))
            {
                File.WriteAllText(Paths.BepInExRootPath + "/config/Weltera/WebhookConfig.txt", "");
            }
            // Lines are lowercased so that later comparisons against this list can ignore case.
            listDLL = File.ReadAllLines(Paths.BepInExRootPath + "/config/Weltera/ServerWhitelist.txt").Select(x => x.ToLower()).ToList<string>();
            webhookLink = File.ReadAllLines(Paths.BepInExRootPath + "/config/Weltera/WebhookConfig.txt").ToList<string>();
        }
        private void EXITCLIENT()
        {
            Application.Quit();
        } //kill the game if the condition specified is complete.

        /// <summary>
        /// Builds an alert with the player's name, ID and world name, appends s, and sends it to
        /// the server peer. It does nothing when there is no local player.
        /// </summary>
        private void MSG(string s)
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }
            ZPackage zpackage = new ZPackage();
            string playerName = Player.m_localPlayer.GetPlayerName();
            long playerID = Player.m_localPlayer.GetPlayerID();
            string worldName = ZNet.m_world.m_name;
            string text = playerName + $"({playerID})" + " tried to bypass the mod!\n" + "World: " + worldName + s;
            zpackage.Write(text);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "WUNN_AdminAlert", new object[]
            {
                zpackage
            });
        }
        /// <summary>
        /// Sends s unchanged as the alert text to the server peer.
        /// </summary>
        public static void MSGLOGGER(string s)
        {
            ZPackage zpackage = new ZPackage();
            Player.m_localPlayer.GetPlayerID();
            ZNet.m_world.m_name.ToString();
            zpackage.Write(s);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "WUNN_AdminAlert", new object[]
            {
                zpackage
            });
        }
        private void LateUpdate()
        {
            // The counter only advances while a player exists, so time spent in menus does not
            // bring the next check closer.
            if (Player.m_localPlayer != null)
            {
                time++;
            }

            bool bypassDetected = false;

            // An admin-bypassed user returns before the reset below, so the counter keeps growing
            // and no check ever runs.
            if (adminbypassedUser)
            {
                return;
            }
            if (time <= 1000)
            {
                return;
            }
            // Resetting here spaces the checks about 1001 frames apart.
            time = 0;

            Player player = Player.m_localPlayer;
            if (player != null && nonWhitelistedDLL && !modbypassedUser)
            {
                SBLogger.LogWarning("User ATTEMPTED to bypass ServerBuddy with " + dllUsed);
                MSGLOGGER("BYPASSED ServerBuddy with " + dllUsed);
                connectionError = "Detected uninstalled mods from " + dllUsed;
                bypassDetected = true;
            }

            if (player != null && bypassDetected)
            {
                // Disabling the controller stops input from moving the player. The cursor is
                // unlocked but left hidden.
                player.GetComponent<PlayerController>().enabled = false;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = false;
            }
        }
    }
}
