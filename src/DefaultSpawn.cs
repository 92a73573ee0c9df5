/*
 * Sends players without a logout or custom spawn point to a configured default spawn. Bind parses
 * the setting and parses again on each change; an empty or invalid value leaves position null,
 * meaning vanilla. The FindSpawnPoint prefix makes clients wait up to 15 seconds for server
 * config, then keeps returning false while the target area loads, and finally places the player
 * just above the ground.
 */
using HarmonyLib; using System;
using UnityEngine; using BepInEx.Configuration; using System.Globalization;
namespace DalriFen;
internal static class DefaultSpawn
{
    /// <summary>
    /// useTerrainHeight is set by the last parse, including a failed one.
    /// </summary>
    static ConfigEntry<string> coordinates; static Vector3? position; static bool useTerrainHeight;

    internal static void Bind(ConfigFile config, Action<string> warn)
    {
        coordinates = config.Bind("Spawn", "DefaultSpawnCoordinates", "",
            "Server default spawn. Enter X, Z for terrain height or X, Y, Z (Y is height). Use a decimal point. Leave empty to use the vanilla default spawn.");
        coordinates.SettingChanged += (_, __) => ReadCoordinates(warn);
        ReadCoordinates(warn);
    }

    private static void ReadCoordinates(Action<string> warn)
    {
        // Cleared first, so an empty or invalid value falls back to vanilla.
        position = null;
        if (string.IsNullOrWhiteSpace(coordinates.Value)) return;
        if (TryParse(coordinates.Value, out Vector3 value, out useTerrainHeight)) position = value;
        else warn("Invalid [Spawn] DefaultSpawnCoordinates. Expected X, Z or X, Y, Z; using the vanilla default spawn.");
    }

    private static bool TryParse(string value, out Vector3 parsed, out bool terrainHeight)
    {
        // Brackets are trimmed and commas, spaces or tabs split: "(100, 250)" gives two parts, x
        // 100, z 250 at terrain height; "100, 30, 250" sets y to 30.
        string[] parts = value.Trim().Trim('(', ')', '[', ']').Split(new[] { ',', ' ', '\t' },
            StringSplitOptions.RemoveEmptyEntries);
        parsed = Vector3.zero; terrainHeight = parts.Length == 2;
        // z always comes from the last part, so one expression covers both the two and three part
        // forms.
        return (terrainHeight || parts.Length == 3) && TryNumber(parts[0], out parsed.x) && TryNumber(parts[parts.Length - 1], out parsed.z) &&
               (terrainHeight || TryNumber(parts[1], out parsed.y));
    }

    private static bool TryNumber(string text, out float coordinate)
    {
        // Invariant culture needs a decimal point; NaN and infinity are rejected.
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out coordinate) &&
               !float.IsNaN(coordinate) && !float.IsInfinity(coordinate);
    }

    internal static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(Game), "FindSpawnPoint"), prefix: new HarmonyMethod(typeof(DefaultSpawn), nameof(FindSpawnPoint)));
    }

    private static bool FindSpawnPoint(ref Vector3 __0, ref bool __1, float __2, PlayerProfile ___m_playerProfile, bool ___m_respawnAfterDeath, ref float ___m_respawnWait, ref bool __result)
    {
        // && binds tighter than ||: a logout point is used unless respawning after death, and a
        // custom spawn point always goes to vanilla.
        if (!___m_respawnAfterDeath && ___m_playerProfile.HaveLogoutPoint() || ___m_playerProfile.HaveCustomSpawnPoint()) return true;
        ZNet net = ZNet.instance;
        if (net == null) return true;
        if (!net.IsServer() && !Plugin.One.HasServerConfig(net))
        {
            // Each call adds the frame time to the wait; after 15 accumulated, vanilla spawning
            // proceeds.
            if (___m_respawnWait >= 15f) return true; // bounded wait for the server packet, then vanilla proceeds
            ___m_respawnWait += __2; __result = false; return false;
        }
        if (!position.HasValue) return true;
        // Setting the reference position loads zones around the target, and a false result asks
        // the game to try again.
        Vector3 desired = position.Value; net.SetReferencePosition(desired); __result = false;
        if (ZNetScene.instance == null || ZoneSystem.instance == null || !ZNetScene.instance.IsAreaReady(desired)) return false;
        // Without a ground height the vanilla spawn is used.
        if (!ZoneSystem.instance.GetGroundHeight(desired, out float height)) return true;
        // Terrain mode gives ground plus 0.25; an explicit y is raised to the ground, so ground 40
        // with y 30 gives 40.25 and y 50 gives 50.25.
        desired.y = (useTerrainHeight ? height : Mathf.Max(height, desired.y)) + 0.25f;
        __0 = desired; __1 = false; __result = true;
        return false;
    }
}
