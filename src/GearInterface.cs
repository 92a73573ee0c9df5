/*
 * Forces the PathOfValheiman equipment module into compact mode with the character layer off, and
 * keeps the sheet's fold tab, layer buttons and settings controls hidden. Install resolves the
 * field handles first, because HideControls reads them after every SyncFold and Tick call.
 * ToggleSettings is skipped entirely, so its settings panel cannot be opened through it. The fold
 * tab, settings button and settings fields are required; both layer-button fields are optional.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DalriFen
{
    /// <summary>Permanent equipment-screen layout policy for PoV's existing sheet.</summary>
    internal static class GearInterface
    {
        private static FieldInfo foldTab, craftLayerButton, characterLayerButton, settingsButton, settings;

        internal static void Install(Harmony harmony)
        {
            var sheetType = AccessTools.TypeByName("PassiveTree.Gear.Sheet");
            var moduleType = AccessTools.TypeByName("PassiveTree.Gear.Module");
            if (sheetType == null || moduleType == null) throw new System.MissingMemberException("PathOfValheiman equipment interface");
            foldTab = Field(sheetType, "foldTab");
            // Both layer buttons are read without a throwing helper and may be null; HideControls
            // uses ?. for them.
            craftLayerButton = AccessTools.Field(sheetType, "craftLayerButton");
            characterLayerButton = AccessTools.Field(sheetType, "characterLayerButton");
            settingsButton = Field(sheetType, "settingsButton");
            settings = Field(sheetType, "settings");
            harmony.Patch(Method(moduleType, "get_Compact"), prefix: new HarmonyMethod(typeof(GearInterface), nameof(Compact)) { priority = Priority.First });
            var characterLayer = AccessTools.PropertyGetter(moduleType, "CharacterLayer");
            // The CharacterLayer getter is forced to false only when the character-layer button
            // field exists.
            if (characterLayerButton != null && characterLayer != null)
                harmony.Patch(characterLayer, prefix: new HarmonyMethod(typeof(GearInterface), nameof(CraftingLayer)) { priority = Priority.First });
            foreach (string name in new[] { "SyncFold", "Tick" })
                harmony.Patch(Method(sheetType, name), postfix: new HarmonyMethod(typeof(GearInterface), nameof(HideControls)) { priority = Priority.Last });
            harmony.Patch(Method(sheetType, "ToggleSettings"), prefix: new HarmonyMethod(typeof(GearInterface), nameof(BlockSettings)) { priority = Priority.First });
        }

        private static FieldInfo Field(System.Type type, string name) =>
            AccessTools.Field(type, name) ?? throw new System.MissingFieldException(type.FullName, name);
        private static MethodInfo Method(System.Type type, string name) =>
            AccessTools.Method(type, name) ?? throw new System.MissingMethodException(type.FullName, name);

        /// <summary>
        /// Prefix that sets the getter's result and returns false, so the original getter never
        /// runs. CraftingLayer does the same with false.
        /// </summary>
        private static bool Compact(ref bool __result) { __result = true; return false; }
        private static bool CraftingLayer(ref bool __result) { __result = false; return false; }
        private static bool BlockSettings() { return false; }
        /// <summary>
        /// Runs after SyncFold and Tick, so a control those methods re-enable is hidden again
        /// before the call returns.
        /// </summary>
        private static void HideControls(object __instance)
        {
            Hide(foldTab.GetValue(__instance));
            Hide(craftLayerButton?.GetValue(__instance));
            Hide(characterLayerButton?.GetValue(__instance));
            Hide(settingsButton.GetValue(__instance));
            Hide(settings.GetValue(__instance));
        }
        private static void Hide(object value)
        {
            // Accepts a GameObject or any Component; null and other types are ignored. SetActive
            // is called only on objects that are still active.
            var go = value as GameObject; if (go == null && value is Component c) go = c.gameObject;
            if (go != null && go.activeSelf) go.SetActive(false);
        }
    }
}
