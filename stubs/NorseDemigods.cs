// Stand-in for NorseDemigods: a plug-in whose runestone opens a menu in which the player chooses a
// demigod, and which gives a runestone to a player who spawns.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace NorseDemigods
{
    [BepInPlugin("NorseDemigods", "NorseDemigods", "1.0.0")]
    public class NorseDemigods : BaseUnityPlugin
    {
        void Awake()
        {
            Configs.RunestoneSpawnAtStart = Config.Bind("Runestone", "RunestoneSpawnAtStart", true, "Give a runestone to a player who spawns.");
            Configs.RunestoneConsumable = Config.Bind("Runestone", "RunestoneConsumable", true, "Choosing a demigod uses up the runestone.");
            PrefabManager.OnVanillaPrefabsAvailable += AddCustomItems;
            new Harmony("NorseDemigods").Patch(AccessTools.Method(typeof(Player), nameof(Player.OnSpawned)),
                postfix: new HarmonyMethod(typeof(Player_OnSpawned_Patch), nameof(Player_OnSpawned_Patch.Postfix)));
        }
        static void AddCustomItems() => ItemManager.Instance.AddItem(new CustomItem("DemigodRunestone", "Stone", new ItemConfig { Name = "Demigod Runestone" }));

        static class Player_OnSpawned_Patch
        {
            internal static void Postfix(Player __instance)
            {
                if (Configs.RunestoneSpawnAtStart.Value) __instance.GetInventory().AddItem(ZNetScene.instance.GetPrefab("DemigodRunestone"), 1);
            }
        }
    }

    public static class Configs { public static ConfigEntry<bool> RunestoneSpawnAtStart, RunestoneConsumable; }

    public class Demigod
    {
        public string Name { get; set; }
        public bool Hidden { get; set; }
        public bool Disabled { get; set; }
        public static List<Demigod> DemigodDefaults { get; } = new List<Demigod>
        {
            new Demigod { Name = "Odin" }, new Demigod { Name = "Loki", Hidden = true },
            new Demigod { Name = "Thor" }, new Demigod { Name = "Tyr", Disabled = true },
        };
        public static bool IsDemigodDisabled(Demigod demigod) => demigod.Disabled;
    }

    public static class CustomUI
    {
        public static GameObject RunestoneMenuPanel;
        public static int RunestoneMenuPage;
        public static Player Owner { get; set; }
        public static void RunestoneMenuOpen()
        {
            Owner = Player.m_localPlayer;
            if (RunestoneMenuPanel == null) BuildRunestoneMenu();
            RunestoneMenuPanel.SetActive(true);
            RunestoneMenuUpdatePage(0);
        }
        public static void BuildRunestoneMenu()
        {
            RunestoneMenuPanel = new GameObject("RunestoneMenu");
            new GameObject("DemigodDropdown", typeof(Dropdown)).transform.parent = RunestoneMenuPanel.transform;
        }
        public static void RunestoneMenuUpdatePage(int page) => RunestoneMenuPage = page;
        /// <summary>The stand-in has no confirmation dialog: choosing confirms at once.</summary>
        public static void RunestoneMenuChooseDemigod() => RunestoneMenuConfirmChoice();
        public static void RunestoneMenuConfirmChoice()
        {
            Owner.m_customData["NorseDemigods.Demigod"] = Demigod.DemigodDefaults[RunestoneMenuPage].Name;
            RunestoneDemigodChosen();
            RunestoneMenuPanel.SetActive(false);
        }
        public static void RunestoneDemigodChosen()
        {
            if (!Configs.RunestoneConsumable.Value) return;
            ItemDrop.ItemData stone = Owner.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == "DemigodRunestone");
            if (stone != null) Owner.GetInventory().RemoveItem(stone, 1);
        }
    }
}
