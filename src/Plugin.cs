using System;
using BepInEx;
using HarmonyLib;

namespace DalriFen;
/// <summary>
/// Binds every part's settings and installs its patches under one Harmony id. A server sends its
/// shared settings to each client that joins; the client keeps them until its connection ends.
/// </summary>
[BepInPlugin("welteren.additional", "DalriFen", "1.0.0")]
[BepInDependency("com.nandor.racesofvalheim")]
[BepInDependency("NorseDemigods", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    const string ConfigRpc = "DalriFen_Config";
    public static Plugin One;
    public readonly ConfigAuthority Authority = new ConfigAuthority();

    void Awake()
    {
        One = this;
        // MenuTheme.Bind must come before its Install.
        DayNightCycle.Bind(Config); DeathRules.Bind(Config); DefaultSpawn.Bind(Config, Logger.LogWarning); MenuTheme.Bind(Config);
        Authority.Discover(this);
        var harmony = new Harmony("welteren.additional");
        DayNightCycle.Install(harmony); DeathRules.Install(harmony); DefaultSpawn.Install(harmony); BossEnvironments.Install(harmony);
        DemigodRunes.Install(harmony, Logger.LogInfo); GearInterface.Install(harmony); InventoryStatsLayout.Install(harmony); MenuTheme.Install(harmony);
        harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"), postfix: new HarmonyMethod(typeof(Plugin), nameof(Connected)));
        harmony.Patch(AccessTools.Method(typeof(ZNet), "Disconnect"), postfix: new HarmonyMethod(typeof(Plugin), nameof(Disconnected)));
    }
    /// <summary>Reverts any local edit of a server value; does nothing until a packet is applied.</summary>
    void Update() => Authority.Enforce();
    public bool HasServerConfig(ZNet net) => net.IsServer() || Authority.Received;

    static void Connected(ZNet __instance, ZNetPeer peer)
    {
        if (!__instance.IsServer()) { peer.m_rpc.Register<string>(ConfigRpc, (_, packet) => One.Receive(packet)); return; }
        // Edits made to the server's files since the last connection are picked up first.
        One.Authority.ReloadServerFiles(false);
        peer.m_rpc.Invoke(ConfigRpc, One.Authority.Snapshot());
    }
    void Receive(string packet)
    {
        // A refused packet changes nothing, so the client keeps its own values.
        try { Authority.Apply(packet); Logger.LogInfo("Server configuration applied."); }
        catch (Exception e) { Logger.LogError("Server configuration refused: " + e.Message); }
    }
    static void Disconnected(ZNet __instance) { if (!__instance.IsServer()) One.Authority.Restore(); }
}
