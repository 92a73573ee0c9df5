using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DalriFen;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the three mods and the plug-in once through the stand-in chainloader, as the example does,
/// and runs the game's world. The game's statics are shared, so the tests run one at a time.
/// </summary>
static class Host
{
    internal static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "dalrifen-tests-" + Guid.NewGuid().ToString("N"));
    static GameObject world;

    static Host()
    {
        Chainloader.Start(ConfigDir, typeof(PassiveTree.RacesPlugin), typeof(NorseDemigods.NorseDemigods), typeof(QuickStackStore.QuickStackStorePlugin), typeof(Plugin));
        Load(true);
    }
    static void Load(bool server)
    {
        if (world != null) UnityEngine.Object.Destroy(world);
        ZNet.m_isServer = server;
        world = Game.LoadWorld();
    }
    /// <summary>Makes sure that the world runs as a server.</summary>
    internal static void Server() { if (!ZNet.m_isServer) Load(true); }
    /// <summary>Loads the world as a client and returns the server's end of its connection.</summary>
    internal static ZRpc JoinAsClient()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        ZNet.m_serverPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        Load(false);
        var server = new ZRpc(listener.AcceptTcpClient().GetStream());
        listener.Stop();
        Step();
        return server;
    }
    internal static void Step(int frames = 1, float deltaTime = 0.05f) { for (int i = 0; i < frames; i++) Engine.Step(deltaTime); }
    internal static void StepUntil(Func<bool> done) { for (int i = 0; i < 1000 && !done(); i++) { Step(); System.Threading.Thread.Sleep(5); } }
    internal static Player Respawn()
    {
        if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        Step(3);
        return Player.m_localPlayer;
    }
    internal static ConfigEntry<T> Entry<T>(string key) => (ConfigEntry<T>)Plugin.One.Config.First(p => p.Key.Key == key).Value;
    internal static string Base64(string text) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
    internal static void AssertAt(float x, float y, float z, Vector3 actual)
    {
        Assert.Equal(x, actual.x, 3); Assert.Equal(y, actual.y, 3); Assert.Equal(z, actual.z, 3);
    }
}
