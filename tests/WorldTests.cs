/*
 * Tests for the day cycle, death with and without kept inventory, the default spawn point, boss
 * environment markers, two localization strings and the blue menu theme. Each test starts the
 * server through Host, sets game or config state directly, runs frames or calls the patched game
 * methods, and checks the result. Shared state such as global keys, config entries and spawn
 * points is put back in finally blocks or at the end of the test, because the tests run against
 * one game instance.
 */
using System.Linq;
using DalriFen;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class WorldTests
{
    [Fact]
    public void Day_and_night_set_the_cycle_rescale_the_day_and_sleep_to_the_next_dawn()
    {
        Host.Server();
        EnvMan env = EnvMan.instance;
        // 21 + 9 minutes gives a 1800 s day, and 270 s is 0.15 of it, which counts as dawn.
        ZNet.instance.m_netTime = 270; // dawn of the first day, with 21 + 9 minutes
        Host.Step();
        Assert.Equal(1800, env.m_dayLengthSec);
        // A raw fraction of 0.15 is rescaled to 0.25, so dawn reads as a quarter of the day.
        Assert.Equal(0.25f, env.m_dayFraction, 4);
        Assert.Equal(1800 + 270, env.GetMorningStartSec(1));
        // The fraction is rescaled in three straight pieces: 0 to 0.15 maps onto 0 to 0.25, so 0.1
        // gives about 0.1667. The middle is unchanged at 0.5, and 0.9 lies 0.05 past 0.85, so it
        // gives 0.75 + 0.0833.
        Assert.Equal(0.1f / 0.15f * 0.25f, env.RescaleDayFraction(0.1f), 4);
        Assert.Equal(0.5f, env.RescaleDayFraction(0.5f), 4);
        Assert.Equal(0.75f + 0.05f / 0.15f * 0.25f, env.RescaleDayFraction(0.9f), 4);

        ZNet.instance.m_netTime = 100; // before the first dawn
        env.SkipToMorning();
        // Before the first dawn, sleeping skips to that dawn at 270 rather than to a later one.
        Assert.Equal(270, env.m_skipToTime);
        ZNet.instance.m_netTime = 2000;
        env.SkipToMorning();
        Assert.True(env.m_skipTime);
        // At 2000 s the next dawn is 1800 + 270 = 2070, 70 s ahead.
        Assert.Equal(2070, env.m_skipToTime);
        // The 70 s are covered over 12 s of skipping, so twelve steps of 1 s end the skip at dawn.
        Assert.Equal(70 / 12.0, env.m_timeSkipSpeed, 6);
        Host.Step(12, 1f);
        Assert.False(env.m_skipTime);
        Assert.Equal(0.25f, env.m_dayFraction, 2);
    }

    /// <summary>
    /// OnDeath is not public, so it is invoked through reflection.
    /// </summary>
    static void Die(Player player) => HarmonyLib.AccessTools.Method(typeof(Player), "OnDeath").Invoke(player, null);

    [Fact]
    public void Keeping_inventory_leaves_no_grave_death_point_pin_or_skull_and_no_permadeath()
    {
        Host.Server();
        Player player = Host.Respawn();
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        profile.m_deathPoint = null;
        // These keys and permadeath would delete or lose items, so the test checks that kept
        // inventory overrides them. All of them are reset in the finally block.
        foreach (GlobalKeys key in new[] { GlobalKeys.DeathDeleteItems, GlobalKeys.DeathDeleteUnequipped }) ZoneSystem.instance.m_globalKeys.Add(key.ToString());
        PassiveTree.RacesPlugin.permadeath.Value = true;
        try
        {
            ItemDrop.ItemData stone = player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Stone"), 3);
            Die(player);
            Assert.True(player.GetInventory().ContainsItem(stone));
            Assert.Empty(Object.FindObjectsOfType<Container>());
            Assert.Null(profile.m_deathPoint);
            Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.Death);
            Assert.True(ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepEquip));
            // Death switches the keys, setting DeathKeepEquip and clearing DeathDeleteUnequipped.
            Assert.False(ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathDeleteUnequipped));
            // Outside a death the point is kept, but no skull is shown for it.
            profile.SetDeathPoint(Vector3.zero);
            Assert.NotNull(profile.m_deathPoint);
            Assert.False(profile.HaveDeathPoint());
        }
        finally { ZoneSystem.instance.m_globalKeys.Clear(); PassiveTree.RacesPlugin.permadeath.Value = false; }
    }

    [Fact]
    public void Without_keeping_inventory_death_is_vanilla()
    {
        Host.Server();
        Player player = Host.Respawn();
        // The entry is restored to true in finally, since the other death test relies on kept
        // inventory.
        Host.Entry<bool>("KeepInventoryOnDeath").Value = false;
        try
        {
            ItemDrop.ItemData stone = player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Stone"), 3);
            Die(player);
            Container grave = Object.FindObjectsOfType<Container>().Single();
            Assert.True(grave.GetInventory().ContainsItem(stone));
            Assert.True(Game.instance.GetPlayerProfile().HaveDeathPoint());
            Assert.Contains(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.Death);
            // The grave is destroyed so later searches for a Container find none.
            Object.Destroy(grave.gameObject);
        }
        finally { Host.Entry<bool>("KeepInventoryOnDeath").Value = true; }
    }

    [Fact]
    public void Default_spawn_reads_each_form_of_its_text_and_keeps_vanilla_for_logout_and_custom_points()
    {
        Host.Server();
        var spawn = Host.Entry<string>("DefaultSpawnCoordinates");
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        ZoneSystem.instance.m_groundHeight = 30f;
        try
        {
            spawn.Value = "100, 50";
            // Two numbers are read as x and z. The height is the ground height of 30 plus 0.25.
            Host.AssertAt(100f, 30.25f, 50f, Host.Respawn().transform.position);
            spawn.Value = "(200 20 -50)";
            // A given height of 20 lies below the ground, so the spawn still ends at 30.25.
            Host.AssertAt(200f, 30.25f, -50f, Host.Respawn().transform.position);
            spawn.Value = "[200, 40, -50]";
            // A given height of 40 lies above the ground, so it is kept and raised by 0.25.
            Host.AssertAt(200f, 40.25f, -50f, Host.Respawn().transform.position);
            // Text that cannot be read as coordinates, including an empty entry, spawns at the
            // origin.
            foreach (string text in new[] { "1,5, 2,5", "" })
            {
                spawn.Value = text;
                Host.AssertAt(0f, 0f, 0f, Host.Respawn().transform.position);
            }
            spawn.Value = "100, 50";
            profile.m_logoutPoint = new Vector3(7f, 8f, 9f);
            // A logout point takes priority over the default spawn, as does a custom spawn point
            // below.
            Host.AssertAt(7f, 8f, 9f, Host.Respawn().transform.position);
            profile.m_logoutPoint = null;
            profile.m_customSpawnPoint = new Vector3(1f, 2f, 3f);
            Host.AssertAt(1f, 2f, 3f, Host.Respawn().transform.position);
        }
        finally { spawn.Value = ""; profile.m_logoutPoint = profile.m_customSpawnPoint = null; ZoneSystem.instance.m_groundHeight = 0f; }
    }

    static GameObject Place(string environment, float x) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(BossEnvironments.Prefab(environment)), new Vector3(x, 0f, 0f));

    [Fact]
    public void The_nearest_live_marker_within_200_m_sets_the_environment()
    {
        Host.Server();
        Player player = Host.Respawn();
        player.transform.position = Vector3.zero;
        EnvMan env = EnvMan.instance;
        // Only Moder and Eikthyr are known environments, so a marker naming any other is ignored.
        env.m_environments = new[] { "Moder", "Eikthyr" }.Select(n => new EnvMan.EnvSetup { m_name = n }).ToList();
        Assert.All(BossEnvironments.Names, n => Assert.NotNull(ItemManager.Instance.GetItem(BossEnvironments.Prefab(n))));
        GameObject[] markers = { Place("Moder", 200f), Place("Eikthyr", 250f) };
        // Moder at exactly 200 m counts as in range, and Eikthyr at 250 m does not.
        Assert.Equal("Moder", env.GetEnvironmentOverride());
        markers[1].transform.position = new Vector3(-150f, 0f, 0f);
        // At 150 m Eikthyr is now nearer than Moder at 200 m.
        Assert.Equal("Eikthyr", env.GetEnvironmentOverride());
        GameObject unknown = Place("Queen", 10f);
        // The Queen marker is the closest, at 10 m, but its environment is unknown, so it is
        // skipped.
        Assert.Equal("Eikthyr", env.GetEnvironmentOverride());
        env.m_debugEnv = "Clear";
        // A debug environment takes priority over any marker.
        Assert.Equal("Clear", env.GetEnvironmentOverride());
        env.m_debugEnv = "";
        markers[0].transform.position = markers[1].transform.position = new Vector3(201f, 0f, 0f);
        // Both markers sit at 201 m, just outside range, so no environment is set.
        Assert.Null(env.GetEnvironmentOverride());

        // A marker cannot be picked up, while an ordinary Stone drop still can.
        Assert.False(unknown.GetComponent<ItemDrop>().Interact(player, false, false));
        GameObject stone = Object.Instantiate(ZNetScene.instance.GetPrefab("Stone"), Vector3.zero);
        ItemDrop.ItemData data = stone.GetComponent<ItemDrop>().m_itemData;
        Assert.True(stone.GetComponent<ItemDrop>().Interact(player, false, false));
        Assert.Equal(new[] { data }, player.GetInventory().GetAllItems());
        Assert.Equal("A new day has dawned", Localization.instance.Localize("$msg_newday"));
        // The sleep message has no text, so the key comes back unchanged.
        Assert.Equal("$msg_sleep", Localization.instance.Localize("$msg_sleep"));
        foreach (GameObject marker in markers.Append(unknown)) Object.Destroy(marker);
    }

    [Fact]
    public void The_menu_scene_takes_the_blue_palette_only_when_the_theme_is_on()
    {
        var scene = new GameObject("Menu").AddComponent<MenuScene>();
        scene.m_dirLight = new GameObject("Sun").AddComponent<Light>();
        var grey = new Color(0.5f, 0.5f, 0.5f, 1f);
        scene.m_fogColor = grey;
        Host.Step();
        // With the theme on, fog, ambient light, fog density, wind and sun colour are all set to
        // the blue palette.
        Assert.Equal(new Color(0.055f, 0.12f, 0.24f, 1f), RenderSettings.fogColor);
        Assert.Equal(new Color(0.14f, 0.20f, 0.30f, 1f), RenderSettings.ambientLight);
        Assert.Equal(0.008f, RenderSettings.fogDensity);
        Assert.Equal(0.7f, scene.m_windIntensity);
        Assert.Equal(new Color(0.40f, 0.65f, 1f, 1f), scene.m_dirLight.color);
        var theme = Host.Entry<bool>("BlueMenuTheme");
        theme.Value = false;
        // The fog is reset to grey so the check shows the theme off leaves it untouched.
        scene.m_fogColor = grey;
        Host.Step();
        Assert.Equal(grey, RenderSettings.fogColor);
        // The theme is turned back on for the other tests.
        theme.Value = true;
        Object.Destroy(scene.gameObject);
    }
}
