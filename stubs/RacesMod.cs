// Stand-in for the races mod: a plug-in with its own config entries, its permadeath, which
// destroys a dead player's items, and its equipment sheet, whose fold and tick show its controls.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    [BepInPlugin("com.nandor.racesofvalheim", "RacesOfValheim", "1.0.0")]
    public class RacesPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> permadeath, compactGear;
        void Awake()
        {
            permadeath = Config.Bind("Death", "Permadeath", false, "Destroy the carried items on death.");
            compactGear = Config.Bind("Interface", "CompactGear", false, "Show the equipment sheet in its compact form.");
            new Harmony("com.nandor.racesofvalheim").Patch(AccessTools.Method(typeof(Player), "OnDeath"), prefix: new HarmonyMethod(typeof(Permadeath), nameof(Permadeath.OnDeath)));
        }
    }

    public static class Permadeath
    {
        internal static void OnDeath(Player __instance) { if (RacesPlugin.permadeath.Value) DestroyItems(__instance); }
        public static void DestroyItems(Player player) => player.GetInventory().RemoveAll();
    }
}

namespace PassiveTree.Gear
{
    public static class Module
    {
        public static bool Compact => RacesPlugin.compactGear.Value;
        public static bool CharacterLayer { get; set; } = true;
    }

    public class Sheet : MonoBehaviour
    {
        public GameObject foldTab, craftLayerButton, characterLayerButton, settingsButton, settings;
        public void SyncFold() { foldTab.SetActive(true); settingsButton.SetActive(true); }
        public void Tick()
        {
            if (craftLayerButton) craftLayerButton.SetActive(true);
            if (characterLayerButton) characterLayerButton.SetActive(true);
        }
        void Update() => Tick();
        public void ToggleSettings() => settings.SetActive(!settings.activeSelf);
    }
}
