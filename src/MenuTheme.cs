/*
 * Gives the main-menu scene a cold blue look when the BlueMenuTheme option is on. Bind has to run
 * before Install, because Apply reads the entry. Apply is a last-priority prefix on
 * MenuScene.Update, so it runs after earlier prefixes. It overwrites the fog, ambient, wind and
 * light fields before each Update uses them.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DalriFen
{
    /// <summary>Cold blue title-scene appearance; does not override world weather.</summary>
    internal static class MenuTheme
    {
        private static ConfigEntry<bool> enabled;
        internal static void Bind(ConfigFile config)
        {
            enabled = config.Bind("Interface", "BlueMenuTheme", true,
                "Use a Moder-inspired cold blue lighting/fog palette in the main-menu scene. Replaces the old EikthyrMenuTheme option. " +
                "Does not change weather in the world. Restart after changing.");
        }
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(MenuScene), "Update"), prefix: new HarmonyMethod(typeof(MenuTheme), nameof(Apply)) { priority = Priority.Last });
        }

        private static void Apply(ref Color ___m_sunFogColor, ref Color ___m_fogColor, ref Color ___m_ambientLightColor,
            ref float ___m_fogDensity, ref float ___m_windIntensity, Light ___m_dirLight)
        {
            // When the option is off, the fields are left as the scene set them.
            if (!enabled.Value) return;
            ___m_sunFogColor = new Color(0.12f, 0.30f, 0.55f, 1f);
            ___m_fogColor = new Color(0.055f, 0.12f, 0.24f, 1f);
            ___m_ambientLightColor = new Color(0.14f, 0.20f, 0.30f, 1f);
            ___m_fogDensity = 0.008f;
            ___m_windIntensity = 0.7f;
            // The light is optional; only its color and intensity change.
            if (___m_dirLight != null) { ___m_dirLight.color = new Color(0.40f, 0.65f, 1f, 1f); ___m_dirLight.intensity = 0.65f; }
        }
    }
}
