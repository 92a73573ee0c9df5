// The host's part: the stand-in chainloader loads the three mods and the plug-in with their config
// files in a folder, the stand-in game loads its world as a server on a loopback port or as a
// client of one, and the frames are stepped. A client prints the values in force when the server's
// packet is applied, and again when its connection ends.
using System;
using System.Threading;
using BepInEx.Bootstrap;
using DalriFen;
using UnityEngine;

if (args.Length != 3 || args[0] != "server" && args[0] != "client" || !int.TryParse(args[1], out int port))
{
    Console.Error.WriteLine("usage: Example server|client PORT CONFIG_DIR");
    return 2;
}
Chainloader.Start(args[2], typeof(PassiveTree.RacesPlugin), typeof(NorseDemigods.NorseDemigods), typeof(QuickStackStore.QuickStackStorePlugin), typeof(Plugin));
ZNet.m_isServer = args[0] == "server";
ZNet.m_serverPort = port;
Game.LoadWorld();
Console.WriteLine(ZNet.m_isServer ? $"Server listening on loopback port {port}" : $"Joined loopback port {port}");
bool applied = false;
while (true)
{
    Engine.Step(0.05f);
    Thread.Sleep(50);
    if (ZNet.m_isServer || Plugin.One.HasServerConfig(ZNet.instance) == applied) continue;
    applied = !applied;
    Console.WriteLine(applied ? "Server values in force:" : "Connection ended; own values in force:");
    foreach (var entry in Plugin.One.Config) Console.WriteLine($"  [{entry.Key.Section}] {entry.Key.Key} = {entry.Value.GetSerializedValue()}");
    if (!applied) return 0;
}
