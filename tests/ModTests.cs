/*
 * Tests for the demigod rune chooser, the gear sheet's folded state and where controls land on the
 * inventory screen, run against the live game through the Host helper. The chooser tests share one
 * respawned player, give it runes or the runestone, use or open them, then read the choice back
 * from the player's custom data. The layout tests build a bare screen with Rect, run frames with
 * Host.Step, and compare the final local positions, so each expected number follows from the sizes
 * given here.
 */
using System.Linq;
using DalriFen;
using Jotunn.Managers;
using NorseDemigods;
using PassiveTree.Gear;
using QuickStackStore;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

public class ModTests
{
    /// <summary>
    /// Gives null while no demigod has been chosen, which is what the refusal checks expect.
    /// </summary>
    static string Chosen(Player player) => player.m_customData.TryGetValue("NorseDemigods.Demigod", out string name) ? name : null;
    /// <summary>
    /// Adds a single item of the prefab and returns its stack, so later checks can test whether
    /// that exact item was consumed.
    /// </summary>
    static ItemDrop.ItemData Give(Player player, string prefab) => player.GetInventory().AddItem(ZNetScene.instance.GetPrefab(prefab), 1);

    [Fact]
    public void A_rune_opens_the_chooser_locked_to_its_demigod_and_choosing_consumes_it()
    {
        Host.Server();
        Player player = Host.Respawn();
        Assert.Empty(player.GetInventory().GetAllItems()); // no starter runestone
        // Odin, Thor and Tyr have rune items registered and Loki does not.
        Assert.Equal(new[] { true, false, true, true }, new[] { "Odin", "Loki", "Thor", "Tyr" }.Select(n => ItemManager.Instance.GetItem(DemigodRunes.PrefabName(n)) != null));
        ItemDrop.ItemData rune = Give(player, "KAG_Rune_Thor");
        player.UseItem(player.GetInventory(), rune, true);
        Assert.True(CustomUI.RunestoneMenuPanel.activeSelf);
        // Using a rune hides the dropdown, so no other demigod can be picked.
        Assert.False(CustomUI.RunestoneMenuPanel.GetComponentsInChildren<Dropdown>(true).Single().gameObject.activeSelf);
        // Page 2 is Thor, the same index as DemigodDefaults[2] below.
        Assert.Equal(2, CustomUI.RunestoneMenuPage);
        // Asking for page 0 leaves the page on 2 because the rune locks the page.
        CustomUI.RunestoneMenuUpdatePage(0);
        Assert.Equal(2, CustomUI.RunestoneMenuPage);
        CustomUI.RunestoneMenuChooseDemigod();
        Assert.Equal("Thor", Chosen(player));
        Assert.False(player.GetInventory().ContainsItem(rune));
    }

    [Fact]
    public void A_gone_rune_a_hidden_or_disabled_demigod_is_refused_and_the_menu_without_a_rune_takes_the_runestone()
    {
        Host.Server();
        Player player = Host.Respawn();
        ItemDrop.ItemData rune = Give(player, "KAG_Rune_Thor");
        player.UseItem(player.GetInventory(), rune, true);
        // The rune leaves the inventory after the menu has opened, so choosing must check again
        // that it is still there.
        player.GetInventory().RemoveItem(rune, 1);
        CustomUI.RunestoneMenuChooseDemigod();
        Assert.Null(Chosen(player));

        ItemDrop.ItemData tyr = Give(player, "KAG_Rune_Tyr");
        player.UseItem(player.GetInventory(), tyr, true);
        // Confirming with Tyr's rune sets no choice and leaves the rune in the inventory.
        CustomUI.RunestoneMenuConfirmChoice();
        Assert.Null(Chosen(player));
        Assert.True(player.GetInventory().ContainsItem(tyr));

        // The panel is shut by hand so the next check shows whether using a rune opens it.
        CustomUI.RunestoneMenuPanel.SetActive(false);
        Demigod thor = Demigod.DemigodDefaults[2];
        // Hidden is set back to false straight after the use, because the defaults are shared with
        // the other tests.
        thor.Hidden = true;
        player.UseItem(player.GetInventory(), Give(player, "KAG_Rune_Thor"), true);
        thor.Hidden = false;
        Assert.False(CustomUI.RunestoneMenuPanel.activeSelf);

        ItemDrop.ItemData stone = Give(player, "DemigodRunestone");
        // Opening the menu without a rune starts on page 0, and choosing takes the runestone
        // instead of a rune.
        CustomUI.RunestoneMenuOpen();
        Assert.Equal(0, CustomUI.RunestoneMenuPage);
        CustomUI.RunestoneMenuChooseDemigod();
        Assert.Equal("Odin", Chosen(player));
        Assert.False(player.GetInventory().ContainsItem(stone));
    }

    /// <summary>
    /// Builds a Sheet whose controls are child objects; with layerButtons false the two layer
    /// buttons stay null, so the fold code also runs without them.
    /// </summary>
    static Sheet NewSheet(bool layerButtons)
    {
        var sheet = new GameObject("Sheet").AddComponent<Sheet>();
        GameObject Control(string name) { var control = new GameObject(name); control.transform.parent = sheet.transform; return control; }
        sheet.foldTab = Control("Fold"); sheet.settingsButton = Control("SettingsButton"); sheet.settings = Control("Settings");
        if (layerButtons) { sheet.craftLayerButton = Control("Craft"); sheet.characterLayerButton = Control("Character"); }
        return sheet;
    }

    [Fact]
    public void The_gear_sheet_is_compact_with_its_controls_hidden_and_its_settings_shut()
    {
        Sheet sheet = NewSheet(true), bare = NewSheet(false);
        sheet.SyncFold(); bare.SyncFold();
        Host.Step();
        // Skip(1) drops the sheet's own transform, which GetComponentsInChildren lists first, so
        // only the controls are checked.
        Assert.All(sheet.GetComponentsInChildren<Transform>(true).Skip(1), t => Assert.False(t.gameObject.activeSelf));
        Assert.All(bare.GetComponentsInChildren<Transform>(true).Skip(1), t => Assert.False(t.gameObject.activeSelf));
        Assert.True(Module.Compact);
        Assert.False(Module.CharacterLayer);
        // Settings stay shut after a toggle while the sheet is compact.
        sheet.ToggleSettings();
        Assert.False(sheet.settings.activeSelf);
        Object.Destroy(sheet.gameObject); Object.Destroy(bare.gameObject);
    }

    static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height)
    {
        // The Graphic component is there so the layout code sees the rect as a visible element.
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform), typeof(Graphic)).transform;
        rect.parent = parent; rect.anchoredPosition = new Vector2(x, y); rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    /// <summary>An inventory screen at twice the scale, so that local and world units differ.</summary>
    static (InventoryGui, RectTransform) Screen()
    {
        var screen = new GameObject("InventoryGui", typeof(RectTransform));
        var player = Rect("Player", screen.transform, 0f, 0f, 400f, 300f);
        player.localScale = new Vector3(2f, 2f, 1f);
        // With its Graphic off, the player panel itself is not laid out as an element.
        player.GetComponent<Graphic>().enabled = false;
        return (screen.AddComponent<InventoryGui>(), player);
    }

    [Fact]
    public void The_inventory_screen_places_the_coin_pocket_the_armour_icon_and_the_sort_buttons()
    {
        (InventoryGui gui, RectTransform player) = Screen();
        Rect("Trash", player, 0f, 0f, 20f, 20f);
        RectTransform coin = Rect("CoinPocketUI", player, 50f, 30f, 10f, 10f);
        RectTransform icon = Rect("armor_icon", Rect("Armor", player, 0f, 80f, 30f, 30f), 5f, 5f, 10f, 10f);
        Rect("Weight", player, 0f, -40f, 40f, 10f);
        Graphic Button(float width) => Rect("Button", player, 100f, 100f, width, 10f).GetComponent<Graphic>();
        ButtonRenderer.favoritingTogglingButton = Button(30f); ButtonRenderer.sortInventoryButton = Button(40f);
        ButtonRenderer.restockAreaButton = Button(50f); ButtonRenderer.quickStackAreaButton = Button(20f);
        // The restock button is inactive, so the row skips it and quick stack moves up next to
        // sort.
        ButtonRenderer.restockAreaButton.gameObject.SetActive(false);
        gui.m_player = player;
        // Awake is not public, so it is invoked through reflection.
        HarmonyLib.AccessTools.Method(typeof(InventoryGui), "Awake").Invoke(gui, null);
        Assert.Single(gui.GetComponentsInChildren<InventoryStatsLayout>());
        Host.Step(2);
        // The trash button is 20 wide at 0, so its right edge is at 10, and the coin centre ends
        // 17 further right, at 27.
        Host.AssertAt(27f, 0f, 0f, coin.localPosition);
        Assert.Equal(new Vector2(5f, -9f), icon.anchoredPosition);
        // Active buttons are placed left to right with a gap of 10: favouriting spans -20 to 10,
        // sort 20 to 60 and quick stack 70 to 90. The row's top at -55 sits 10 below the weight
        // bar's bottom at -45.
        Host.AssertAt(-5f, -60f, 0f, ButtonRenderer.favoritingTogglingButton.transform.localPosition);
        Host.AssertAt(40f, -60f, 0f, ButtonRenderer.sortInventoryButton.transform.localPosition);
        Host.AssertAt(80f, -60f, 0f, ButtonRenderer.quickStackAreaButton.transform.localPosition);
        Object.Destroy(gui.gameObject);
    }

    [Fact]
    public void The_coin_pocket_goes_beside_the_trash_button_of_QuickStackStore_and_stays_without_any_trash_control()
    {
        (InventoryGui gui, RectTransform player) = Screen();
        RectTransform coin = Rect("CoinPocketUI", player, 50f, 30f, 10f, 10f);
        gui.m_player = player;
        Host.Step();
        // With no trash control the coin keeps its own place of 50, 30.
        Host.AssertAt(50f, 30f, 0f, coin.localPosition);
        var button = new GameObject("QuickStackTrash").AddComponent<TrashModule.TrashButton>();
        button.transform.parent = gui.transform;
        button.rectTransform = Rect("Bin", player, -100f, 10f, 20f, 20f);
        Host.Step();
        // The bin's right edge is -100 + 10 = -90, and 17 past it gives -73, as with the vanilla
        // trash. The height 10 comes from the bin.
        Host.AssertAt(-73f, 10f, 0f, coin.localPosition);
        Object.Destroy(gui.gameObject);
    }
}
