// Stand-in for Jotunn, the modding library: custom items cloned from a prefab that the game's
// prefabs hold, an item registry that feeds the game's prefab list, and the event that tells mods
// the game's prefabs are ready. Recipes are not built.
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Configs
{
    public sealed class ItemConfig
    {
        public string Name, Description;
        public int StackSize, Amount;
        public RequirementConfig[] Requirements;
    }
    public sealed class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(basePrefabName), Vector3.zero, Managers.PrefabManager.Container);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData = new ItemDrop.ItemData { m_dropPrefab = ItemPrefab };
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        internal readonly Dictionary<string, CustomItem> items = new Dictionary<string, CustomItem>();
        /// <summary>Refuses a second item of the same name.</summary>
        public bool AddItem(CustomItem item)
        {
            if (!items.TryAdd(item.ItemPrefab.name, item)) return false;
            ZNetScene.instance.m_namedPrefabs[item.ItemPrefab.name] = item.ItemPrefab;
            return true;
        }
        public CustomItem GetItem(string name) => items.TryGetValue(name, out CustomItem item) ? item : null;
    }

    public static class PrefabManager
    {
        /// <summary>Raised each time the game's prefab list wakes, after the custom items are put back in it.</summary>
        public static event Action OnVanillaPrefabsAvailable;
        internal static readonly Transform Container = new GameObject("PrefabContainer").transform;
        static PrefabManager()
        {
            Container.gameObject.SetActive(false);
            new Harmony("com.jotunn.jotunn").Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(PrefabManager), nameof(PrefabsReady)));
        }
        static void PrefabsReady(ZNetScene __instance)
        {
            foreach (CustomItem item in ItemManager.Instance.items.Values) __instance.m_namedPrefabs[item.ItemPrefab.name] = item.ItemPrefab;
            OnVanillaPrefabsAvailable?.Invoke();
        }
    }
}
