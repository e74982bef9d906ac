// The host's part: loads the plugin as the loader does, runs a dedicated server and one client in
// one process, connects them, respawns the player, runs frames and shows the connect-error
// screen. Everything the plugin logs is printed.
using System;
using System.Threading;
using BepInEx;
using UnityEngine;

// The loader's root folder: plugins/*.dll and config/ are read under it.
Paths.BepInExRootPath = args.Length > 0 ? args[0] : "BepInEx";
GameObject loader = new GameObject();
loader.AddComponent<PelvaVik.PelvaVik>();

ZNet server = new ZNet(true, true, 1);
ZNet client = new ZNet(false, false, 2);
ZNet.m_world = new World { m_name = "Example" };

Console.WriteLine("-- server starts");
ZNet.RunOn(server, () =>
{
    server.Awake();
    new Game().Start();
    new ZoneSystem().Start();
    loader.SendMessage("Update");
});

Console.WriteLine("-- client starts");
Game game = new Game();
ZNet.RunOn(client, () =>
{
    client.Awake();
    game.Start();
});
GameObject playerObject = new GameObject();
playerObject.AddComponent<PlayerController>();
Player.m_localPlayer = playerObject.AddComponent<Player>();
Player.m_localPlayer.m_name = "Example player";
Player.m_localPlayer.m_playerID = 1001;

Console.WriteLine("-- client connects as \"client-host\"");
ZRpc serverEnd = new ZRpc(server, new ZSocket("client-host"));
ZRpc clientEnd = new ZRpc(client, new ZSocket("server-host"));
ZRpc.Connect(serverEnd, clientEnd);
ZNet.RunOn(server, () => server.OnNewConnection(new ZNetPeer(serverEnd, 2)));
ZNet.RunOn(client, () => client.OnNewConnection(new ZNetPeer(clientEnd, 1)));
ZNet.RunOn(client, () => clientEnd.Invoke("PeerInfo", new ZPackage()));

Console.WriteLine("-- player respawns");
ZNet.RunOn(client, () => game._RequestRespawn());

Console.WriteLine("-- client frames");
for (int frame = 0; frame < 1001; frame++)
{
    ZNet.RunOn(client, () => loader.SendMessage("LateUpdate"));
}

Console.WriteLine("-- connect-error screen");
FejdStartup startup = new FejdStartup();
ZNet.RunOn(client, () => startup.ShowConnectError());
Console.WriteLine(startup.m_connectionFailedError.text);

// The server runs on while its webhook posts go out.
Thread.Sleep(1000);
