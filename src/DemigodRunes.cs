/*
 * Links this mod to NorseDemigods through reflection and Harmony patches, and does nothing if the
 * NorseDemigods.CustomUI type cannot be found. It stops the starter runestone from spawning and
 * registers one craftable rune item for each visible demigod entry. Using such a rune opens the
 * runestone menu locked to that demigod. The static usedRune, selectedClass and opening fields
 * carry state between patches. The order is: UseRune or BeforeOpen sets the state, AfterOpen and
 * LockPage pin the page, ValidChoice gates the choice, and ConsumeRune spends the rune and clears
 * the state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DalriFen
{
    internal static class DemigodRunes
    {
        /// <summary>
        /// Resolved in Install; they stay null when NorseDemigods is absent, and then no patch that
        /// reads them is installed.
        /// </summary>
        private static Type ui, demigod, configs;
        private static Action<string> log;
        /// <summary>
        /// Maps a rune prefab name to its demigod name. Add throws if two visible entries share a
        /// Name.
        /// </summary>
        private static readonly Dictionary<string, string> classes = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Inventory item spent on confirmation; it may be null on the non-rune path, which makes
        /// ValidChoice refuse every choice.
        /// </summary>
        private static ItemDrop.ItemData usedRune;
        private static string selectedClass;
        /// <summary>
        /// opening is true only while UseRune invokes RunestoneMenuOpen, so BeforeOpen can tell
        /// that a rune started the call. registered stops Register from adding items twice.
        /// </summary>
        private static bool opening, registered;

        /// <summary>
        /// Read through reflection on every access, so changes NorseDemigods makes to the list are
        /// always seen.
        /// </summary>
        private static IList Defaults => (IList)AccessTools.Property(demigod, "DemigodDefaults").GetValue(null, null);
        private static string Name(object entry) => (string)AccessTools.Property(entry.GetType(), "Name").GetValue(entry, null);
        private static bool Hidden(object entry) => (bool)AccessTools.Property(entry.GetType(), "Hidden").GetValue(entry, null);
        /// <summary>
        /// For example, "Alpha" becomes "KAG_Rune_Alpha". This is the key used in classes and in
        /// UseRune's lookup.
        /// </summary>
        internal static string PrefabName(string name) => "KAG_Rune_" + name;
        /// <summary>
        /// Gives the position of the first non-hidden entry whose name matches exactly, which is
        /// also the menu page index. Returns -1 for a null, unknown or hidden name.
        /// </summary>
        private static int Index(string name)
        {
            var defaults = Defaults;
            for (int i = 0; i < defaults.Count; i++) if (Name(defaults[i]) == name && !Hidden(defaults[i])) return i;
            return -1;
        }

        /// <summary>
        /// Missing hooks throw, and any patches applied before the failing one stay in place.
        /// Prefixes use first priority and postfixes last, so these run around other patches.
        /// </summary>
        internal static void Install(Harmony harmony, Action<string> logger)
        {
            ui = AccessTools.TypeByName("NorseDemigods.CustomUI");
            if (ui == null) return;
            log = logger;
            demigod = AccessTools.TypeByName("NorseDemigods.Demigod");
            configs = AccessTools.TypeByName("NorseDemigods.Configs");
            var starter = AccessTools.Method(AccessTools.Inner(AccessTools.TypeByName("NorseDemigods.NorseDemigods"), "Player_OnSpawned_Patch"), "Postfix");
            if (starter == null) throw new MissingMethodException("NorseDemigods starter runestone hook");
            harmony.Patch(starter, transpiler: new HarmonyMethod(typeof(DemigodRunes), nameof(NoStarterRune)));
            log("NorseDemigods automatic starter runestone disabled; pickup and crafting preserved.");
            Hook(harmony, AccessTools.TypeByName("NorseDemigods.NorseDemigods"), "AddCustomItems", null, nameof(Register));
            Hook(harmony, ui, "RunestoneMenuOpen", nameof(BeforeOpen), nameof(AfterOpen));
            Hook(harmony, ui, "BuildRunestoneMenu", null, nameof(HideDropdown));
            Hook(harmony, ui, "RunestoneMenuUpdatePage", nameof(LockPage), null);
            Hook(harmony, ui, "RunestoneMenuChooseDemigod", nameof(ValidChoice), null);
            Hook(harmony, ui, "RunestoneMenuConfirmChoice", nameof(ValidChoice), null);
            Hook(harmony, ui, "RunestoneDemigodChosen", nameof(ConsumeRune), null);
            Hook(harmony, typeof(Humanoid), "UseItem", nameof(UseRune), null);
        }

        /// <summary>
        /// Either pre or post may be null to skip that side. A missing target method throws instead
        /// of being skipped.
        /// </summary>
        private static void Hook(Harmony harmony, Type type, string name, string pre, string post)
        {
            var method = AccessTools.Method(type, name);
            if (method == null) throw new MissingMethodException(type.FullName, name);
            harmony.Patch(method,
                prefix: pre == null ? null : new HarmonyMethod(typeof(DemigodRunes), pre) { priority = Priority.First },
                postfix: post == null ? null : new HarmonyMethod(typeof(DemigodRunes), post) { priority = Priority.Last });
        }

        /// <summary>
        /// Finds the load of Configs.RunestoneSpawnAtStart followed by its bool get_Value call.
        /// Rewrites the pair in place as "push 0; nop", so the following branch always sees false.
        /// Editing in place rather than removing instructions keeps any labels on them valid.
        /// </summary>
        private static IEnumerable<CodeInstruction> NoStarterRune(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            int replaced = 0;
            for (int i = 0; i + 1 < code.Count; i++)
                if (code[i].opcode == OpCodes.Ldsfld && code[i].operand is FieldInfo field && field.DeclaringType.FullName == "NorseDemigods.Configs" &&
                    field.Name == "RunestoneSpawnAtStart" && code[i + 1].operand is MethodInfo method && method.Name == "get_Value" && method.ReturnType == typeof(bool))
                {
                    // Force the false branch, removing NorseDemigods' condition and its starter branch.
                    code[i].opcode = OpCodes.Ldc_I4_0; code[i].operand = null;
                    code[i + 1].opcode = OpCodes.Nop; code[i + 1].operand = null;
                    replaced++;
                }
            // Zero matches, or more than one, means the code has an unexpected shape, and throwing
            // makes the patch and Install fail.
            if (replaced != 1) throw new InvalidOperationException("Unsupported NorseDemigods starter-rune branch: " + replaced);
            return code;
        }

        /// <summary>
        /// Postfix on AddCustomItems. Each rune is cloned from DemigodRunestone, so that item has
        /// to be registered first. Each rune costs 1 Stone and 1 Resin.
        /// </summary>
        private static void Register()
        {
            if (registered) return;
            if (ItemManager.Instance.GetItem("DemigodRunestone") == null) throw new InvalidOperationException("DemigodRunestone is not registered.");
            foreach (object entry in Defaults)
            {
                if (Hidden(entry)) continue;
                string cls = Name(entry), prefab = PrefabName(cls);
                var item = new CustomItem(prefab, "DemigodRunestone", new ItemConfig
                {
                    Name = "Rune " + cls,
                    Description = "Use to read about " + cls + " and choose this demigod.",
                    Amount = 1,
                    Requirements = new[] { new RequirementConfig("Stone", 1, 0, true), new RequirementConfig("Resin", 1, 0, true) }
                });
                if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Cannot register " + prefab);
                classes.Add(prefab, cls); log("Registered Rune " + cls + ": " + prefab);
            }
            registered = true;
        }

        /// <summary>
        /// Prefix on Humanoid.UseItem. Items that are not registered runes return true, so normal
        /// use continues. Every rune returns false, so the base use never runs for it. Only the
        /// local player's runes that are still in the inventory and match a visible class open the
        /// menu.
        /// </summary>
        private static bool UseRune(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null || !classes.TryGetValue(item.m_dropPrefab.name, out string cls)) return true;
            if (__instance != Player.m_localPlayer || !__instance.GetInventory().ContainsItem(item)) return false;
            if (Index(cls) < 0) return false;
            usedRune = item; selectedClass = cls; opening = true;
            // finally resets opening even if the menu method throws, so later menu openings are
            // not mistaken for rune use.
            try { AccessTools.Method(ui, "RunestoneMenuOpen").Invoke(null, null); } finally { opening = false; }
            return false;
        }

        /// <summary>
        /// When the menu is not opened by a rune, locks it to the first visible entry and uses the
        /// first plain DemigodRunestone in the inventory as the item to spend, which may be none.
        /// </summary>
        private static void BeforeOpen()
        {
            if (!opening)
            {
                usedRune = null; selectedClass = null; foreach (object entry in Defaults) if (!Hidden(entry)) { selectedClass = Name(entry); break; }
                if (Player.m_localPlayer != null) usedRune = Player.m_localPlayer.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "DemigodRunestone");
            }
        }
        /// <summary>
        /// Sets Owner and jumps to the locked page; RunestoneMenuUpdatePage also passes through
        /// LockPage. Then hides the dropdowns the menu just showed.
        /// </summary>
        private static void AfterOpen()
        {
            AccessTools.Property(ui, "Owner").SetValue(null, Player.m_localPlayer, null);
            int index = Index(selectedClass);
            if (index >= 0) AccessTools.Method(ui, "RunestoneMenuUpdatePage").Invoke(null, new object[] { index });
            HideDropdown();
        }
        private static void HideDropdown()
        {
            // Also runs after BuildRunestoneMenu. It includes inactive children, so dropdowns that
            // become visible later are hidden as well. It returns if the panel has not been built.
            var panel = (GameObject)AccessTools.Field(ui, "RunestoneMenuPanel").GetValue(null);
            if (panel == null) return;
            foreach (Dropdown dropdown in panel.GetComponentsInChildren<Dropdown>(true)) dropdown.gameObject.SetActive(false);
        }
        /// <summary>
        /// Rewrites the requested page. For example, a request for page 3 with the selected class
        /// at index 1 shows page 1. The request is left alone when no valid class is selected.
        /// </summary>
        private static void LockPage(ref int __0) { int index = Index(selectedClass); if (index >= 0) __0 = index; }
        /// <summary>
        /// Prefix for both choose and confirm. It blocks the original unless the local player still
        /// holds usedRune and the class is visible and not disabled by NorseDemigods. It then
        /// forces RunestoneMenuPage so the original acts on the locked class.
        /// </summary>
        private static bool ValidChoice()
        {
            var player = Player.m_localPlayer; int index = Index(selectedClass);
            if (player == null || usedRune == null || !player.GetInventory().ContainsItem(usedRune) || index < 0) return false;
            var entry = Defaults[index];
            bool disabled = (bool)AccessTools.Method(demigod, "IsDemigodDisabled").Invoke(null, new[] { entry });
            if (disabled) return false;
            AccessTools.Field(ui, "RunestoneMenuPage").SetValue(null, index);
            return true;
        }
        /// <summary>
        /// With no locked class, the original handler runs. Otherwise one usedRune is removed when
        /// the RunestoneConsumable config is true, the state is cleared, and the original is
        /// skipped.
        /// </summary>
        private static bool ConsumeRune()
        {
            if (selectedClass == null) return true;
            var consumable = AccessTools.Field(configs, "RunestoneConsumable").GetValue(null);
            if ((bool)AccessTools.Property(consumable.GetType(), "Value").GetValue(consumable, null) && Player.m_localPlayer != null && usedRune != null && Player.m_localPlayer.GetInventory().ContainsItem(usedRune))
                Player.m_localPlayer.GetInventory().RemoveItem(usedRune, 1);
            usedRune = null; selectedClass = null; return false;
        }
    }
}
