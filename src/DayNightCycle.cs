/*
 * Replaces the game's fixed day length with configured day and night minutes. Prefixes on EnvMan
 * set the cycle length, map real time to the visual day so dawn and dusk fall at a quarter and
 * three quarters, compute morning start and drive sleep skipping. Bind must run before any patched
 * method runs, since they all read the bound entries.
 */
using BepInEx.Configuration; using HarmonyLib; using System;
using UnityEngine; using System.Linq;
namespace DalriFen;
internal static class DayNightCycle
{
    static ConfigEntry<int> day; static ConfigEntry<int> night;
    internal static void Install(Harmony harmony)
    {
        Install(harmony, "FixedUpdate", nameof(SetCycle));
        Install(harmony, "RescaleDayFraction", nameof(RescaleTime));
        Install(harmony, "GetMorningStartSec", nameof(Morning));
        Install(harmony, "SkipToMorning", nameof(Sleep));
    }
    private static void Install(Harmony harmony, string target, string prefix)
    {
        var method = AccessTools.Method(typeof(EnvMan), target);
        // A missing target throws rather than leaving part of the time patches installed.
        if (method == null) throw new MissingMethodException(typeof(EnvMan).FullName, target);
        harmony.Patch(method, prefix: new HarmonyMethod(typeof(DayNightCycle), prefix){priority = Priority.Last});
        var info = Harmony.GetPatchInfo(method);
        // Checks that the prefix was really installed under the Harmony id "welteren.additional".
        // It throws if the Harmony instance uses any other id.
        if (info == null || !info.Prefixes.Any(p => p.owner == "welteren.additional" && p.PatchMethod.Name == prefix))
            throw new InvalidOperationException("Time patch was not installed: " + target);
    }
    internal static void Bind(ConfigFile config)
    {
        day = config.Bind("Time", "DayDurationMinutes", 21, new ConfigDescription(
            "Real minutes from dawn to dusk. Server authoritative. Change before starting the world; changing cycle length changes the displayed day number.",
            new AcceptableValueRange<int>(1, 24 * 60)));
        night = config.Bind("Time", "NightDurationMinutes", 9, new ConfigDescription(
            "Real minutes from dusk to dawn. Server authoritative. Sleeping still skips the night. Change before starting the world.",
            new AcceptableValueRange<int>(1, 24 * 60)));
    }
    /// <summary>
    /// With 21 and 9 minutes: 30 × 60 = 1800 seconds per cycle.
    /// </summary>
    internal static long CycleSeconds => (day.Value + night.Value) * 60L;
    /// <summary>
    /// Half the night lies before the cycle's zero point; 9 / (2 × 30) gives dawn at 0.15.
    /// </summary>
    internal static double Dawn => (double)night.Value / (2 * (day.Value + night.Value));
    /// <summary>
    /// Piecewise linear: [0, dawn) maps to [0, 0.25), the day span to [0.25, 0.75], the rest to
    /// (0.75, 1]. With dawn 0.15, fraction 0.15 gives 0.25 and 0.5 gives 0.25 + 0.35 / 0.7 × 0.5 =
    /// 0.5.
    /// </summary>
    internal static float Rescale(float fraction, double dawn)
    {
        if (fraction < dawn) return (float)(fraction / dawn * 0.25);
        if (fraction <= 1 - dawn) return (float)(0.25 + (fraction - dawn) / (1 - 2 * dawn) * 0.5);
        return (float)(0.75 + (fraction - (1 - dawn)) / dawn * 0.25);
    }
    /// <summary>
    /// Returns void, so vanilla FixedUpdate still runs after the length is set.
    /// </summary>
    static void SetCycle(ref long ___m_dayLengthSec) { ___m_dayLengthSec = CycleSeconds; }
    private static bool RescaleTime(float __0, ref float __result)
    {
        __result = Rescale(__0, Dawn);
        return false;
    }
    /// <summary>
    /// Day 3 with an 1800 second cycle and 9 night minutes: 3 × 1800 + 270 = 5670.
    /// </summary>
    static bool Morning(int __0, ref double __result) { __result = __0 * (double)CycleSeconds + night.Value * 30.0; return false; }
    static bool Sleep(ref bool ___m_skipTime, ref double ___m_skipToTime, ref double ___m_timeSkipSpeed)
    {
        // Clients skip vanilla and do nothing; only the server moves time.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;
        double now = ZNet.instance.GetTimeSeconds(), night = DayNightCycle.night.Value * 30.0;
        // Next dawn after now: with cycle 1800, offset 270 and now 2000, floor(1730 / 1800) = 0,
        // so the target is 1 × 1800 + 270 = 2070.
        double target = (Math.Floor((now - night) / CycleSeconds) + 1) * CycleSeconds + night;
        ___m_skipTime = true; ___m_skipToTime = target; ___m_timeSkipSpeed = (target - now) / 12.0;
        return false;
    }
}
