/*
 * Creates one placeable item per boss environment name and makes the environment follow the
 * nearest such item near the local player. Item prefabs are built once, when Jotunn reports
 * vanilla prefabs available. Each prefab carries a marker that joins the active set while enabled.
 * A postfix on the environment override then picks the closest live marker within 200 metres whose
 * environment the EnvMan can resolve. Two prefixes block interaction pickup of these items and
 * replace the new-day message text.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace DalriFen;
internal static class BossEnvironments
{
    internal static readonly string[] Names = {
        "Eikthyr", "GDKing", "Bonemass", "Moder", "GoblinKing", "Queen", "Fader", "DN_Bossroom" };
    /// <summary>
    /// Resolved once by reflection; the override calls it to skip names the EnvMan cannot resolve
    /// to an environment.
    /// </summary>
    static readonly System.Reflection.MethodInfo GetEnv = AccessTools.Method(typeof(EnvMan), "GetEnv");
    /// <summary>
    /// Guards against a repeated availability event adding the same items twice.
    /// </summary>
    static bool registered;
    internal static string Prefab(string name) => "KAG_Environment_" + name;

    internal static void Install(Harmony harmony)
    {
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        harmony.Patch(AccessTools.Method(typeof(EnvMan), "GetEnvironmentOverride"),
            postfix: new HarmonyMethod(typeof(BossEnvironments), nameof(Environment)){priority=Priority.Last});
        harmony.Patch(AccessTools.Method(AccessTools.TypeByName("Localization"), "Localize",
                new[] { typeof(string), typeof(string[]) }),
            prefix: new HarmonyMethod(typeof(BossEnvironments), nameof(NewDay)){priority=Priority.First});
        harmony.Patch(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.Interact)),
            prefix: new HarmonyMethod(typeof(BossEnvironments), nameof(NoPickup)){priority=Priority.First});
    }

    static void Register()
    {
        // A throw partway through leaves this false, so a later event retries the whole loop.
        if (registered) return;
        foreach (string name in Names)
        {
            string asset = Prefab(name);
            // Each item is a clone of the vanilla Stone item with its own name and description.
            var item = new CustomItem(asset, "Stone", new ItemConfig
            {
                Name = "Environment " + name,
                Description = "Persistent boss environment: " + name + ". Radius: 200 metres. Place with spawn " + Prefab(name) + ". Remove with an admin world-edit tool.",
                StackSize = 1,
            });
            GameObject prefab = item.ItemPrefab;
            ItemDrop drop = item.ItemDrop;
            drop.m_autoPickup = false;
            drop.m_autoDestroy = false;
            Rigidbody physics = prefab.GetComponent<Rigidbody>();
            // Kinematic with no gravity, so the placed item stays where it was spawned.
            if (physics != null) { physics.isKinematic = true; physics.useGravity = false; }
            ZNetView view = prefab.GetComponent<ZNetView>();
            // Persistent so the placed item is saved with the world.
            view.m_persistent = true;
            view.m_distant = true;
            prefab.AddComponent<BossEnvironmentMarker>().EnvironmentName = name;
            if (!ItemManager.Instance.AddItem(item)) throw new System.InvalidOperationException("Cannot register " + Prefab(name));
        }
        registered = true;
    }

    static bool NewDay(string __0, ref string __result)
    {
        // Only this one token is replaced; returning true lets vanilla Localize handle every other
        // key.
        if (__0 != "$msg_newday") return true;
        __result = "A new day has dawned"; return false;
    }
    static bool NoPickup(ItemDrop __instance, ref bool __result)
    {
        // Only marker items are blocked; returning false with a false result skips vanilla pickup.
        if (__instance.GetComponent<BossEnvironmentMarker>() == null) return true;
        __result = false; return false;
    }
    static void Environment(EnvMan __instance, ref string __result)
    {
        // With no local player or a debug environment set, the override result is left as it is.
        if (Player.m_localPlayer == null || !string.IsNullOrEmpty(__instance.m_debugEnv)) return;
        Vector3 avatar = Player.m_localPlayer.transform.position;
        BossEnvironmentMarker nearest = null;
        // Squared distances avoid a square root: a marker 150 m away gives 22500, below 40000 and
        // accepted; one 250 m away gives 62500 and is skipped. Because the test is strictly
        // greater, an equally distant later marker replaces the earlier one.
        float best = BossEnvironmentMarker.Radius * BossEnvironmentMarker.Radius;
        foreach (BossEnvironmentMarker marker in BossEnvironmentMarker.Active)
        {
            if (marker == null || !marker.Live) continue;
            float distance = (marker.transform.position - avatar).sqrMagnitude;
            if (distance > best) continue;
            if (GetEnv.Invoke(__instance, new object[] { marker.EnvironmentName }) == null) continue;
            nearest = marker; best = distance;
        }
        // When no marker qualifies, the result from vanilla or earlier postfixes is kept.
        if (nearest != null) __result = nearest.EnvironmentName;
    }
}
