/*
 * Tests the report of loaded DLLs that the client sends after respawn, and how the server checks
 * it against its whitelist. The first test pads the list to 42 entries to check the forty-per-line
 * split of the log, then shrinks the whitelist so one DLL is flagged and named. The second loads
 * an assembly whose types cannot all be loaded and checks that the report still goes out.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Xunit;
using Plugin = PelvaVik.PelvaVik;

public class DllReportTests
{
    [Fact]
    public void DllReportIsLoggedFortyToALineAndFlagsTheFirstEntryNotWhitelisted()
    {
        // 42 DLLs and the plugin id "PelvaVik", matched against the lowercased whitelist.
        Session session = new Session();
        // The list already holds the two found DLLs, so Take(40) covers them and Mod0 to Mod37,
        // leaving Mod38 and Mod39 for the second line.
        Plugin.clientFoundDLLs.AddRange(Enumerable.Range(0, 40).Select(i => "Mod" + i + ".dll"));
        // Every entry and the plugin id are whitelisted, so nothing may be flagged.
        File.WriteAllLines(session.Root + "/config/Weltera/ServerWhitelist.txt", Plugin.clientFoundDLLs.Append("pelvavik"));
        session.ServerFrame();
        session.Connect();
        session.Respawn();
        Assert.False(Plugin.nonWhitelistedDLL);
        string[] lines = session.Log.ToString().Split(Environment.NewLine);
        Assert.Contains("[Warning:ServerBuddy] File: \"client-host\" Loaded Dlls: " + string.Join(", ", Plugin.clientFoundDLLs.Take(40)), lines);
        Assert.Contains("[Warning:ServerBuddy] File: \"client-host\" Loaded Dlls: Mod38.dll, Mod39.dll", lines);
        Assert.Contains("[Warning:ServerBuddy] File: \"client-host\" Other Dlls: PelvaVik", lines);

        session = new Session();
        // Only the first loaded DLL is listed, so the second is the first entry not whitelisted
        // and is the one named in the error.
        File.WriteAllLines(session.Root + "/config/Weltera/ServerWhitelist.txt", new[] { Session.LoadedDlls[0], "PelvaVik" });
        session.ServerFrame();
        session.Connect();
        session.Respawn();
        Assert.True(Plugin.nonWhitelistedDLL);
        Assert.Equal(Session.LoadedDlls[1], Plugin.dllUsed);
        Assert.Equal("Bad request, your client is sending a hostile DLL called " + Session.LoadedDlls[1], Plugin.connectionError);
    }

    [Fact]
    public void DllReportIsSentWhenALoadedAssemblyHasATypeWhoseBaseCannotBeLoaded()
    {
        // An assembly whose type derives from one in an assembly that is not there.
        AssemblyDefinition broken = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("Broken", new Version(1, 0)), "Broken", ModuleKind.Dll);
        AssemblyNameReference missing = new AssemblyNameReference("Missing", new Version(1, 0));
        broken.MainModule.AssemblyReferences.Add(missing);
        // The base type lives in the assembly Missing, which is never loaded, so loading Derived
        // fails.
        broken.MainModule.Types.Add(new TypeDefinition("Broken", "Derived", Mono.Cecil.TypeAttributes.Public, new TypeReference("Missing", "Base", broken.MainModule, missing)));
        MemoryStream image = new MemoryStream();
        broken.Write(image);
        // Loaded into this process so that the plugin's look at the loaded assemblies meets it.
        Assembly.Load(image.ToArray());

        Session session = new Session();
        session.ServerFrame();
        session.Connect();
        session.Respawn();
        Assert.True(Plugin.pluginsAlreadyLoaded);
        Assert.Contains("[Warning:ServerBuddy] File: \"client-host\" Other Dlls: PelvaVik", session.Log.ToString().Split(Environment.NewLine));
    }
}
