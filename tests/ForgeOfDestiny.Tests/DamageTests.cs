/*
 * Jobs 8 (damaged items) and 9 (the Repair tab), run through the game's own calls, then the
 * restoration cost rules and payment planning they rest on.
 */
using System.Collections.Generic;
using System.Linq;
using ForgeOfDestiny.Example;
using ForgeOfDestiny.Repairs;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace ForgeOfDestiny.Tests;

/// <summary>
/// Each test builds its own Session and World, and calls World.Frames before it checks anything
/// drawn, such as badges or cost slots.
/// </summary>
public class DamageTests
{
    /// <summary>
    /// Name of the child that marks a damaged item; Badged counts it only while active, so a hidden
    /// badge reads as absent.
    /// </summary>
    private const string Badge = "ForgeOfDestiny.DamageBadge";

    /// <summary>
    /// Zero durability plus the custom-data flag. The default quality of 4 is what the repair-tab
    /// cost figures assume.
    /// </summary>
    private static ItemDrop.ItemData Damaged(World world, string prefab = "SwordIron", int quality = 4)
    {
        ItemDrop.ItemData item = world.Give(prefab, quality: quality);
        item.m_durability = 0f;
        item.m_customData["ForgeOfDestiny.Damaged"] = "true";
        return item;
    }

    /// <summary>Carries an item made from a prefab that is not in the database, at a grid position.</summary>
    private static ItemDrop.ItemData Carry(Session session, GameObject prefab, int stack, int x)
    {
        // Placed in row 3 by pushing it into the list that GetAllItems returns, which the ammo
        // test relies on being the live inventory.
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        item.m_gridPos = new Vector2i(x, 3);
        session.Inventory.GetAllItems().Add(item);
        return item;
    }

    private static bool Badged(Transform element) => element.Find(Badge) is { } badge && badge.gameObject.activeSelf;

    [Fact]
    public void ADamagedItemCannotBeEquippedUsedRepairedOrUpgradedAndCarriesItsMarks()
    {
        using var session = new Session();
        World world = session.World;
        ItemDrop.ItemData sword = Damaged(world);
        // EquipItem refuses; ToggleEquipped still reports the call as handled, but the sword stays
        // unequipped and a message names it.
        Assert.False(session.Player.EquipItem(sword));
        Assert.True(session.Player.ToggleEquipped(sword));
        Assert.False(session.Player.IsItemEquiped(sword));
        Assert.Equal("Cannot equip a damaged item (Iron sword).", session.Player.m_messages.Last());
        Assert.EndsWith("\n\n<color=red>Damaged by the Forge of Potential. Requires special restoration.</color>",
            ItemDrop.ItemData.GetTooltip(sword, 4, false, 0, 1, false));

        // The station's ordinary repair leaves a damaged item at zero durability.
        world.Gui.Show();
        world.Gui.OnRepairPressed();
        Assert.Equal(0f, sword.m_durability);

        // Badges appear a frame later, on the sword's slot only and on the recipe icon; they
        // follow the sword when it moves and vanish once the flag is cleared.
        World.Frames(1);
        Assert.True(Badged(world.Gui.m_playerGrid.GetElement(sword.m_gridPos.x, sword.m_gridPos.y).transform));
        Assert.Single(world.Gui.m_playerGrid.GetComponentsInChildren<InventoryElement>(), element => Badged(element.transform));
        Assert.True(Badged(world.Gui.m_availableRecipes.Single().InterfaceElement.transform.Find("icon")));
        sword.m_gridPos = new Vector2i(5, 2);
        World.Frames(1);
        Assert.Single(world.Gui.m_playerGrid.GetComponentsInChildren<InventoryElement>(), element => Badged(element.transform));
        Assert.True(Badged(world.Gui.m_playerGrid.GetElement(5, 2).transform));
        sword.m_customData.Clear();
        World.Frames(1);
        Assert.DoesNotContain(world.Gui.m_playerGrid.GetComponentsInChildren<InventoryElement>(), element => Badged(element.transform));

        // Even with iron, the upgrade item and a trophy on hand, the upgrade is refused: after 30
        // frames the quality is still 4.
        sword.m_customData["ForgeOfDestiny.Damaged"] = "true";
        world.Give("Iron", 40);
        world.Give("Upgrader2Weapon", 1);
        world.Give("TrophyDraugr", 1);
        world.PressUpgrade(sword);
        World.Frames(30);
        Assert.Equal(4, sword.m_quality);
        Assert.Equal("Cannot upgrade a damaged item (Iron sword).", session.Player.m_messages.Last());
    }

    [Fact]
    public void ADamagedWeaponNeitherStartsNorLandsAnAttackAndDamagedAmmoIsPassedOver()
    {
        using var session = new Session();
        World world = session.World;
        ItemDrop.ItemData sword = world.Give("SwordIron", quality: 2);
        Assert.True(session.Player.EquipItem(sword));
        // The attack starts while the sword is sound; the flag set mid-swing already stops the
        // hit, and later starts, animated or not, land nothing.
        Assert.True(session.Player.StartAttack());
        sword.m_customData["ForgeOfDestiny.Damaged"] = "true";
        session.Player.m_currentAttack.OnAttackTrigger();
        Assert.Equal(0, session.Player.m_currentAttack.m_hits);
        Assert.False(session.Player.StartAttack());
        var immediate = new Attack();
        immediate.StartWithoutAnimation(session.Player, sword);
        Assert.Equal(0, immediate.m_hits);

        // Bow and arrows come from new prefabs that share one ammo type; the damaged arrow stack
        // sits in column 1, ahead of the sound one.
        GameObject bowPrefab = world.Item("Bow", "Bow", ItemType.Bow);
        bowPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType = "$ammo_arrows";
        GameObject arrowPrefab = world.Item("ArrowWood", "Wood arrow", ItemType.Ammo, stack: 100);
        arrowPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType = "$ammo_arrows";
        session.Player.UnequipItem(sword);
        ItemDrop.ItemData bow = Carry(session, bowPrefab, 1, 0);
        ItemDrop.ItemData brokenArrows = Carry(session, arrowPrefab, 10, 1);
        ItemDrop.ItemData arrows = Carry(session, arrowPrefab, 10, 2);
        brokenArrows.m_customData["ForgeOfDestiny.Damaged"] = "true";
        session.Player.EquipItem(bow);
        Assert.True(session.Player.StartAttack());
        session.Player.m_currentAttack.OnAttackTrigger();
        // The one projectile comes from the sound stack (10 to 9), while the damaged stack keeps
        // all 10 even though it is placed first.
        Assert.Equal((1, 10, 9), (session.Player.m_currentAttack.m_projectiles, brokenArrows.m_stack, arrows.m_stack));

        // Damaging the bow between triggers stops further shots: the projectile count and the
        // arrows stay as they were.
        bow.m_customData["ForgeOfDestiny.Damaged"] = "true";
        session.Player.m_currentAttack.OnAttackTrigger();
        Assert.Equal((1, 9), (session.Player.m_currentAttack.m_projectiles, arrows.m_stack));
    }

    private static Button RepairTab(InventoryGui gui) => gui.m_tabUpgrade.transform.parent.Find("ForgeOfDestiny.RepairTab").GetComponent<Button>();

    [Fact]
    public void TheRepairTabListsDamagedItemsPricesThemAndRestoresThem()
    {
        using var session = new Session();
        World world = session.World;
        InventoryGui gui = world.Gui;
        // With nothing damaged, the tab shows an empty-list notice in the item type label.
        gui.Show();
        World.Frames(1);
        Button tab = RepairTab(gui);
        Assert.Equal("Repair", tab.GetComponentInChildren<TMP_Text>().text);
        tab.onClick.Invoke();
        World.Frames(1);
        Assert.True(RepairWindow.IsRepairTab(gui));
        Assert.Equal("No damaged items in inventory", gui.m_itemCraftType.text);

        // A sound quality-3 sword is given too, but only the damaged one is listed; switching to
        // the craft tab leaves repair mode.
        ItemDrop.ItemData sword = Damaged(world);
        world.Give("SwordIron", quality: 3);
        gui.OnTabCraftPressed();
        Assert.False(RepairWindow.IsRepairTab(gui));
        tab.onClick.Invoke();
        World.Frames(1);
        Assert.Equal(sword, gui.m_availableRecipes.Single().ItemData);
        // 2% of the iron of levels 1 to 4 (20 + 10 + 10 + 10) and of the wood (4), each rounded up.
        Assert.Equal(new[] { "Iron", "1", "Iron\n0 / 1" }, Session.Slot(gui, 0));
        Assert.Equal(new[] { "Wood", "1", "Wood\n0 / 1" }, Session.Slot(gui, 1));
        // Only two slots are filled; with no materials on hand the button is disabled, and
        // invoking it anyway posts a message instead of restoring.
        Assert.Empty(Session.Slot(gui, 2));
        Assert.False(gui.m_craftButton.interactable);
        gui.m_craftButton.onClick.Invoke();
        Assert.Equal("Missing materials.", session.Player.m_messages.Last());

        // 5 iron and 1 wood cover the cost and leave 4 iron and no wood; the sword returns to 250
        // durability without the flag.
        world.Give("Iron", 5);
        world.Give("Wood", 1);
        World.Frames(1);
        Assert.True(gui.m_craftButton.interactable);
        gui.m_craftButton.onClick.Invoke();
        World.Frames(30);
        Assert.Equal("Item restored.", session.Player.m_messages.Last());
        Assert.Equal((250f, false, 4, 0), (sword.m_durability, sword.m_customData.ContainsKey("ForgeOfDestiny.Damaged"),
            session.Inventory.CountItems("Iron"), session.Inventory.CountItems("Wood")));
        Assert.Empty(gui.m_availableRecipes);

        Damaged(world, quality: 2);
        Recipe recipe = world.ObjectDB.m_recipes[0];
        // With three materials added to the first recipe, a quality-2 sword has five cost lines;
        // four fill the first page, not in the recipe's order, and Wood follows through the
        // next-page button on the fourth slot.
        recipe.m_resources = recipe.m_resources.Concat(new[] { world.Requirement("Hammer", 1, 1), world.Requirement("TrophyDraugr", 1, 1), world.Requirement("TrophyLeech", 1, 1) }).ToArray();
        gui.OnTabUpgradePressed();
        Assert.False(RepairWindow.IsRepairTab(gui));
        tab.onClick.Invoke();
        World.Frames(1);
        Assert.Equal(new[] { "Hammer", "Iron", "Draugr trophy", "Leech trophy" }, Enumerable.Range(0, 4).Select(index => Session.Slot(gui, index)[0]));
        Button page = gui.m_recipeRequirementList[3].transform.Find("ForgeOfDestiny.NextCostPage").GetComponent<Button>();
        page.onClick.Invoke();
        World.Frames(1);
        Assert.Equal("Wood", Session.Slot(gui, 0)[0]);
        gui.Hide();
        Assert.False(RepairWindow.IsRepairTab(gui));
    }

    /// <summary>
    /// All four settings are written on every call, so a call with defaults undoes an earlier
    /// call's changes before the calculator reads the config.
    /// </summary>
    private static RepairCostCalculator Calculator(Session session, string percent = "50", string excluded = "", string selection = "LowestTotal", bool idol = false)
    {
        session.Set("Repair", "RepairMaterialCostPercent", percent);
        session.Set("Repair", "ExcludedRepairMaterialPrefabs", excluded);
        session.Set("Repair", "RepairRecipeSelection", selection);
        session.Set("Repair", "RequireIdolForRepair", idol);
        return new RepairCostCalculator(session.Plugin.Config);
    }

    /// <summary>
    /// Joins the lines as Prefab:Amount in the calculator's order, or gives null when Calculate
    /// gives no cost.
    /// </summary>
    private static string Cost(RepairCostCalculator calculator, int quality = 4) =>
        calculator.Calculate("SwordIron", quality) is { } cost ? string.Join(",", cost.Select(line => line.PrefabName + ":" + line.Amount)) : null;

    [Fact]
    public void RestorationCostsFollowTheirSettings()
    {
        using var session = new Session();
        // At 50% and quality 4, iron (20 + 10 + 10 + 10) × 0.5 = 25 and wood 4 × 0.5 = 2; quality
        // 1 counts only the first 20 iron, and quality 0 has no cost.
        Assert.Equal("Iron:25,Wood:2", Cost(Calculator(session)));
        Assert.Equal("Iron:10,Wood:2", Cost(Calculator(session), 1));
        Assert.Null(Cost(Calculator(session), 0));
        // Exclusions are trimmed, matched regardless of case and split on ';' or ','; excluding
        // every material gives no cost rather than an empty one.
        Assert.Equal("Wood:2", Cost(Calculator(session, excluded: " iron ;")));
        Assert.Null(Cost(Calculator(session, excluded: "Iron,WOOD")));
        Assert.Equal("Iron:25,Wood:2,Upgrader2Weapon:1", Cost(Calculator(session, idol: true)));
        // A zero or tiny percent gives no cost, so it is not rounded up to one per material; at
        // 100% the full 50 iron and 4 wood are charged.
        Assert.Null(Cost(Calculator(session, "0")));
        Assert.Null(Cost(Calculator(session, "1E-30")));
        Assert.Equal("Iron:50,Wood:4", Cost(Calculator(session, "100")));

        // A second, wood-only recipe costs 4 wood at 50%, so LowestTotal picks it over 25 + 2 and
        // HighestTotal the iron recipe; Alphabetical goes by recipe name, with Recipe_A first and
        // Recipe_Z after the other.
        Recipe cheap = session.World.Recipe(session.World.ObjectDB.GetItemPrefab("SwordIron"), "Upgrader2Weapon");
        cheap.name = "Recipe_A";
        cheap.m_resources = new[] { session.World.Requirement("Wood", 2, 2) };
        Assert.Equal("Wood:4", Cost(Calculator(session)));
        Assert.Equal("Iron:25,Wood:2", Cost(Calculator(session, selection: "HighestTotal")));
        Assert.Equal("Wood:4", Cost(Calculator(session, selection: "Alphabetical")));
        cheap.name = "Recipe_Z";
        Assert.Equal("Iron:25,Wood:2", Cost(Calculator(session, selection: "Alphabetical")));
    }

    [Fact]
    public void ARestorationPaysAcrossStacksAndSkipsDamagedOnes()
    {
        using var session = new Session();
        World world = session.World;
        ItemDrop.ItemData sword = Damaged(world);
        var iron = new List<ItemDrop.ItemData>();
        foreach (var (stack, x) in new[] { (6, 4), (3, 5), (8, 6) })
            iron.Add(session.Inventory.AddItem("Iron", stack, 1, 0, 0, "", new Vector2i(x, 3), false, false, true));
        iron[1].m_customData["ForgeOfDestiny.Damaged"] = "true";
        world.Give("Wood", 1);
        // At 20%, iron is 50 × 0.2 = 10 and wood 4 × 0.2 = 0.8, rounded up to 1; 14 iron counts as
        // available because the damaged stack of 3 is left out.
        var service = new RepairService(Calculator(session, "20"));
        Assert.Equal(RepairStatus.Ready, service.Preview(session.Player, sword, out var lines));
        Assert.Equal((10, 14), (lines[0].Material.Amount, lines[0].Available));
        // Payment takes 6 from the first stack, which empties and is removed, then 4 from the
        // third (8 to 4), and leaves the damaged stack alone.
        Assert.Equal(RepairStatus.Restored, service.TryRestore(session.Player, sword));
        Assert.Equal((0, 3, 4), (iron[0].m_stack, iron[1].m_stack, iron[2].m_stack));
        Assert.DoesNotContain(iron[0], session.Inventory.GetAllItems());
        Assert.Equal(RepairStatus.InvalidItem, service.TryRestore(session.Player, sword));

        sword.m_customData["ForgeOfDestiny.Damaged"] = "true";
        // Flagged again, the sword needs 10 iron but only 4 usable iron remain, so nothing is
        // taken.
        Assert.Equal(RepairStatus.InsufficientMaterials, service.TryRestore(session.Player, sword));
        Assert.Equal(4, iron[2].m_stack);
        // Moving the player away gives StationUnavailable, even though the materials are also
        // short.
        session.Player.transform.position = new Vector3(9f, 0f, 0f);
        Assert.Equal(RepairStatus.StationUnavailable, service.Preview(session.Player, sword, out _));
    }
}
