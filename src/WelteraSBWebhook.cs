/*
 * Relays player alerts to webhooks and runs a request/answer exchange between server and client
 * that compares the DLL names a client reports against a list. On the server, a Harmony prefix on
 * ZoneSystem.Start registers an alert RPC; its handler disconnects the sending peer and posts the
 * alert text as a JSON embed to each configured webhook URL. The two check classes hold matching
 * request and answer handlers. The server answers bypass, sync, test-connection, DLL-list and
 * bad-request calls by invoking routed RPCs back at the sender. The client answer handlers set
 * shared flags on PelvaVik such as adminbypassedUser, modbypassedUser, nonWhitelistedDLL, dllUsed
 * and connectionError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;

namespace PelvaVik
{
    /// <summary>
    /// Holds the server-side alert path: RPC registration, webhook posting and the JSON helpers it
    /// uses.
    /// </summary>
    [HarmonyPatch]
    public abstract class WelteraSBWebhook
    {
        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        private static void Prefix()
        {
            // Registration happens only when running as server, so the alert RPC has a handler
            // only there.
            if (ZNet.m_isServer)
            {
                ZRoutedRpc.instance.Register<ZPackage>("WUNN_AdminAlert", new Action<long, ZPackage>(RPC_SendMessage));
            }
        }

        public static void RPC_SendMessage(long sender, ZPackage pkg)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // Host name and package text are joined with no separator: host "h" and text "x" give
            // "Message from hx". The text is built here because the peer is disconnected just
            // after.
            string msg = "Message from " + peer.m_rpc.GetSocket().GetHostName() + pkg.ReadString();

            // Both branches send a console message to the peer and disconnect it; the catch
            // repeats the disconnect with a different argument if the first invoke throws.
            try
            {
                peer.m_rpc.Invoke("ConsoleMessage", new object[] { 498209834 });
                ZNet.instance.Disconnect(peer);
            }
            catch
            {
                peer.m_rpc.Invoke("ConsoleMessage", new object[] { 3 });
                ZNet.instance.Disconnect(peer);
            }

            // Each URL is posted on its own and asynchronously, so this method returns before any
            // post has finished.
            foreach (string webhook in PelvaVik.webhookLink)
            {
                WebRequest webRequest = WebRequest.Create(webhook.Trim());

                webRequest.Method = "POST";
                webRequest.ContentType = "application/json; charset=utf-8";

                // Reading t.Result rethrows if getting the request stream failed, which faults
                // this task and triggers the logging continuation below.
                webRequest.GetRequestStreamAsync().ContinueWith(t =>
                {
                    using (var streamWriter = new StreamWriter(t.Result))
                    {
                        // The alert text is escaped so quotes or newlines in it cannot break the
                        // JSON; the image URL passes through p first.
                        string json = "{ \"content\": null, \"embeds\": [{\"title\": null, \"fields\": [{\"name\": \"ServerBuddy\",\"value\": \"" + JsonEscape(msg) + "\",\"inline\": false}],\"image\": {\"url\": \"" + p("https://images.example/logo.png") + "\"}}],  \"username\":\"ServerBuddy\"}";

                        streamWriter.Write(json);
                    }
                    // The body is sent once the writer is closed; the answer is then released.
                    webRequest.GetResponse().Close();
                }).ContinueWith(t => PelvaVik.SBLogger.LogError("Webhook post failed: " + t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Removes the literal "color":"16777215", text and replaces each "content": with a comma;
        /// a string containing neither, such as the logo URL, comes back unchanged.
        /// </summary>
        internal static string p(string s)
        {
            return s.Replace("\"color\":\"16777215\",", "").Replace("\"content\":", ",");
        }

        /// <summary>
        /// Null gives an empty string; otherwise each character is copied or replaced by its JSON
        /// escape.
        /// </summary>
        private static string JsonEscape(string s)
        {
            if (s == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029')
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }
    }

    [HarmonyPatch]
    public class ClientBypassCheck
    {
        /// <summary>
        /// The client-side request handlers are empty; the server handles these requests in
        /// ServerBypassCheck.
        /// </summary>
        public static void RPC_AdminRequestServerBuddyBypass(long sender, ZPackage pkg)
        {

        }

        public static void RPC_RequestTestConnectionServerBuddy(long sender, ZPackage pkg)
        {

        }

        public static void RPC_ModRequestServerBuddyBypass(long sender, ZPackage pkg)
        {

        }

        public static void RPC_RequestLoadedDLLS(long sender, ZPackage pkg)
        {

        }

        public static void RPC_RequestServerBuddyBypass(long sender, ZPackage pkg)
        {

        }

        public static void RPC_RequestBadRequestMsgServerBuddy(long sender, ZPackage pkg)
        {

        }

        //Answers

        public static void RPC_AdminEventServerBuddyBypass(long sender, ZPackage pkg)
        {
            // These flags stay set on PelvaVik; RPC_EventLoadedDLLS later reads modbypassedUser.
            PelvaVik.SBLogger.LogWarning("User Admin evaluated ");
            PelvaVik.adminbypassedUser = true;
        }


        public static void RPC_EventTestConnectionServerBuddy(long sender, ZPackage pkg)
        {
            PelvaVik.SBLogger.LogWarning("Server Connected ");
        }

        public static void RPC_ModEventServerBuddyBypass(long sender, ZPackage pkg)
        {
            PelvaVik.SBLogger.LogWarning("User Mod evaluated ");
            PelvaVik.modbypassedUser = true;
        }

        public static void RPC_EventLoadedDLLS(long sender, ZPackage pkg)
        {
            PelvaVik.SBLogger.LogWarning("Received loaded DLL from server.");

            // The log line comes before this check, so a packet from a non-server sender is still
            // logged and then ignored.
            if (sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                return;
            }

            if (pkg != null && pkg.Size() > 0)
            {
                // Must be read in the server's write order: the bool, then the DLL name.
                bool dllDetected = pkg.ReadBool();
                string dll = pkg.ReadString();

                if (!dllDetected)
                {
                    return;
                }

                // Both flags are set even for mod-bypassed users; only connectionError is skipped,
                // and only if RPC_ModEventServerBuddyBypass has already run.
                PelvaVik.nonWhitelistedDLL = true;
                PelvaVik.dllUsed = dll;

                if (PelvaVik.modbypassedUser)
                {
                    return;
                }
                try
                {
                    PelvaVik.connectionError = "Bad request, your client is sending a hostile DLL called " + dll;
                }
                catch (Exception ex)
                {
                    PelvaVik.SBLogger.LogError("PelvaVik: " + ex);
                }
            }
            else
            {
                return;
            }
        }


        /// <summary>
        /// Only messages from the server are shown, in red, under the name ServerBuddy.
        /// </summary>
        public static void RPC_EventBadRequestMsgServerBuddy(long sender, ZPackage pkg)
        {
            // Check if the sender is the server
            if (sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                // If not, return
                return;
            }

            // Check if the package is not null and has a size greater than 0
            if (pkg != null && pkg.Size() > 0)
            {
                // Read a string from the package
                string message = pkg.ReadString();

                // Check if the string is not empty
                if (!string.IsNullOrEmpty(message))
                {
                    // Add the string to the Chat instance with the specified type and text
                    Chat.instance.AddString("ServerBuddy", "<color=#FF0000FF>" + message + "</color>", Talker.Type.Normal);
                }
            }
        }

    }


    [HarmonyPatch]
    public class ServerBypassCheck
    {
        //Receives
        public static void RPC_RequestSyncServerBuddy(long sender, ZPackage pkg)
        {
            PelvaVik.SBLogger.LogWarning("Someone made a  Sync Request, Sending it back.");

            // A sender with a known peer gets an empty bypass answer; any other sender gets a sync
            // package holding one fixed string.
            var peer = ZNet.instance.GetPeer(sender);
            if (peer != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_EventServerBuddyBypass", new object[] { new ZPackage() });
                return;
            }

            var pkgsync = new ZPackage();
            pkgsync.Write("ServerBuddySync");

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_EventSyncServerBuddy", new object[] { pkgsync });
        }

        public static void RPC_RequestServerBuddyBypass(long sender, ZPackage pkg)
        {
            PelvaVik.SBLogger.LogWarning("Someone made a Bypass Request");

            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null)
            {
                return;
            }

            // The socket host name is the identity matched against both the admin list and the
            // lines of the bypass file.
            string name = peer.m_rpc.GetSocket().GetHostName();
            string modbypassFile = Paths.BepInExRootPath + "/config/" + PelvaVik.modbypassFileName;

            // The two checks are independent, so a name found in both gets both answers.
            if (ZNet.instance.m_adminList.Contains(name))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_AdminEventServerBuddyBypass", new object[] { new ZPackage() });
            }

            // The mod-bypass file lists one host name a line; Update creates it on a dedicated server.
            if (File.Exists(modbypassFile) && File.ReadAllLines(modbypassFile).Contains(name))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_ModEventServerBuddyBypass", new object[] { new ZPackage() });
            }
        }

        public static void RPC_RequestTestConnectionServerBuddy(long sender, ZPackage pkg)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_EventTestConnectionServerBuddy", new object[] { new ZPackage() });
        }

        public static void RPC_RequestLoadedDLLS(long sender, ZPackage pkg)
        {
            PelvaVik.SBLogger.LogWarning("Someone made a Dll Request");

            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null)
            {
                return;
            }

            string name = peer.m_rpc.GetSocket().GetHostName();

            var pkgdll = new ZPackage();

            // The package holds one comma-separated string. Only the whole string is trimmed, so
            // an entry with a trailing space fails the ".dll" test and is logged as other.
            string[] dlls = pkg.ReadString().Trim().Split(',');

            List<string> dlllist = dlls.Where(dllName => dllName.EndsWith(".dll")).ToList();
            List<string> otherlist = dlls.Where(dllName => !dllName.EndsWith(".dll")).ToList();

            // Names are logged in chunks of 40: 95 DLL names give three lines of 40, 40 and 15.
            int size = 40;

            for (int i = 0; i < dlllist.Count(); i += size)
            {
                IEnumerable<string> part = dlllist.Skip(i).Take(size);
                PelvaVik.SBLogger.LogWarning("File: \"" + name + "\" Loaded Dlls: " + string.Join(", ", part));
            }

            for (int i = 0; i < otherlist.Count(); i += size)
            {
                IEnumerable<string> part = otherlist.Skip(i).Take(size);
                PelvaVik.SBLogger.LogWarning("File: \"" + name + "\" Other Dlls: " + string.Join(", ", part));
            }

            // Each entry is trimmed and lowercased before the lookup. The first entry not found is
            // reported in a single reply and the method returns, so at most one name is sent back.
            // If every entry is found, nothing is sent.
            foreach (string check in dlls)
            {
                if (PelvaVik.listDLL.Contains(check.Trim().ToLower()))
                {
                    continue;
                }

                PelvaVik.SBLogger.LogWarning("File: \"" + name + "\" Cheat/Mod Dll Detected: " + check.Trim());

                pkgdll.Write(true);
                pkgdll.Write(check.Trim());

                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_EventLoadedDLLS", new object[] { pkgdll });

                return;
            }
        }

        /// <summary>
        /// Answers any known peer with a fixed text, which the client's
        /// RPC_EventBadRequestMsgServerBuddy shows in chat.
        /// </summary>
        public static void RPC_RequestBadRequestMsgServerBuddy(long sender, ZPackage pkg)
        {
            // Get the peer with the specified sender ID
            var peer = ZNet.instance.GetPeer(sender);

            // If the peer is null, return
            if (peer == null)
            {
                return;
            }

            // Create a new ZPackage
            var pkgdll = new ZPackage();

            // Write the message to the package
            pkgdll.Write("Bad request detected.");

            // Invoke the RPC_EventBadRequestMsgServerBuddy routed RPC with the package
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_EventBadRequestMsgServerBuddy", new object[] { pkgdll });
        }

        //Answers
        public static void RPC_EventServerBuddyBypass(long sender, ZPackage pkg)
        {

        }

        /// <summary>
        /// The server-side answer handlers are empty; these answers are acted on in
        /// ClientBypassCheck.
        /// </summary>
        public static void RPC_EventSyncServerBuddy(long sender, ZPackage pkg)
        {

        }

        public static void RPC_EventLoadedDLLS(long sender, ZPackage pkg)
        {

        }


        public static void RPC_EventBadRequestMsgServerBuddy(long sender, ZPackage pkg)
        {

        }
    }
}
