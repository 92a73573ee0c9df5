/*
 * When KeepInventoryOnDeath is on, prefixes stop tombstone creation, the races mod's item
 * destruction, death points, the skull marker and death pins, and answer the death-related world
 * keys as keep everything. A thread-static counter, raised for the span of Player.OnDeath and
 * restored by its finalizer, limits death-point and pin suppression to death handling. With the
 * setting off, every prefix lets vanilla run.
 */
using BepInEx.Configuration; using HarmonyLib; using System; using System.Collections.Generic;
namespace DalriFen;
internal static class DeathRules
{
    static ConfigEntry<bool> keep;
    static bool Enabled => keep != null && keep.Value;
    /// <summary>
    /// Depth of enabled OnDeath calls on the current thread; zero outside death handling.
    /// </summary>
    [ThreadStatic] static int dying;
    internal static void Bind(ConfigFile config) { keep = config.Bind("Death", "KeepInventoryOnDeath", true, "Server setting: keep all carried inventory on death, prevent new tombstones and death map markers. Existing graves and pins are not deleted. Skill/food death penalties are unchanged."); }
    internal static void Install(Harmony h)
    {
        h.Patch(AccessTools.Method(typeof(Player), "OnDeath"), prefix: new HarmonyMethod(typeof(DeathRules), nameof(Begin)){
            priority = Priority.First}, finalizer: new HarmonyMethod(typeof(DeathRules), nameof(End)){priority = Priority.Last});
        Patch(h, AccessTools.Method(typeof(Player), "CreateTombStone"), nameof(NoGrave));
        Patch(h, AccessTools.Method(typeof(PlayerProfile), "SetDeathPoint"), nameof(NoDeathPoint));
        Patch(h, AccessTools.Method(typeof(PlayerProfile), "HaveDeathPoint"), nameof(NoSkull));
        Patch(h, AccessTools.Method(typeof(Minimap), "AddPin"), nameof(NoPin));
        Patch(h, AccessTools.Method(typeof(ZoneSystem), "GetGlobalKey", new[] { typeof(GlobalKeys) }), nameof(KeepKey));
        // Also suppress the item destruction of the races mod's permadeath.
        var racesPermadeath = AccessTools.TypeByName("PassiveTree.Permadeath");
        if (racesPermadeath != null) Patch(h, AccessTools.Method(racesPermadeath, "DestroyItems"), nameof(NoGrave));
    }
    static void Patch(Harmony h, System.Reflection.MethodInfo method, string prefix)
    {
        if (method == null) throw new MissingMethodException("Death rule target: " + prefix);
        h.Patch(method, prefix: new HarmonyMethod(typeof(DeathRules), prefix){priority = Priority.First});
    }
    /// <summary>
    /// Saves the prior depth and raises it only when enabled, so End restores exactly that value.
    /// </summary>
    static void Begin(out int __state) { __state = dying; if (Enabled) dying++; }
    static void End(int __state) { dying = __state; }
    static bool NoGrave() { return !Enabled; }
    /// <summary>
    /// Death points are blocked only during OnDeath, so other callers still set them.
    /// </summary>
    static bool NoDeathPoint() { return !Enabled || dying == 0; }
    static bool NoSkull(ref bool __result) { if (!Enabled) return true; __result = false; return false; }
    static bool NoPin(Minimap.PinType __1, ref Minimap.PinData __result)
    { if (!Enabled || dying == 0 || __1 != Minimap.PinType.Death) return true; __result = null; return false; }
    static bool KeepKey(GlobalKeys __0, ref bool __result)
    {
        if (!Enabled) return true;
        if (__0 == GlobalKeys.DeathKeepEquip) { __result = true; return false; }
        // Other keys go to vanilla.
        if (__0 == GlobalKeys.DeathDeleteItems || __0 == GlobalKeys.DeathDeleteUnequipped) { __result = false; return false; }
        return true;
    }
}
