/*
 * Jobs 2 (extra upgrade costs), 3 (upgrade outcome) and 4 (cost window), run through the
 * crafting panel, then the rules they rest on.
 */
using System.Linq;
using ForgeOfDestiny.Costs;
using ForgeOfDestiny.Example;
using ForgeOfDestiny.Upgrades;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ForgeOfDestiny.Tests;

/// <summary>
/// Drives upgrades through the crafting panel of the example world, then calls the cost calculator,
/// the pricing helpers and the roll rules directly.
/// </summary>
public class UpgradeTests
{
    /// <summary>
    /// The refusal text expected when materials or trophies are short, both in chat and in the
    /// craft button's tooltip.
    /// </summary>
    private const string MissingPayment = "You need the listed materials and enough trophies from this biome.";

    /// <summary>A Swamp sword at quality 4 (next level 5 is charged) with its chance of success, iron, an idol and trophies.</summary>
    private static ItemDrop.ItemData Sword(Session session, float chance = 1f, int trophies = 2)
    {
        // Double chance is off, so with a chance of 1 a success raises exactly one level.
        session.Set("Forge", "DoubleUpgradeChance", 0);
        // The success chance is set on the prefab before the sword is given.
        session.World.Find("SwordIron").m_itemData.m_shared.m_upgradeChance = chance;
        ItemDrop.ItemData sword = session.World.Give("SwordIron", quality: 4);
        session.World.Give("Iron", 40);
        session.World.Give("Upgrader2Weapon", 2);
        // With trophies at 0 none are given, which leaves the trophy part of the cost unpaid.
        if (trophies > 0) session.World.Give("TrophyDraugr", trophies);
        return sword;
    }

    /// <summary>
    /// Presses upgrade and then runs 30 frames so the outcome, its messages and its effects are in
    /// place before the assertions.
    /// </summary>
    private static void Upgrade(Session session, ItemDrop.ItemData item)
    {
        session.World.PressUpgrade(item);
        World.Frames(30);
    }

    /// <summary>
    /// Counts by display name: iron, battle idols and Draugr trophies.
    /// </summary>
    private static (int Iron, int Idols, int Trophies) Stock(Session session) =>
        (session.Inventory.CountItems("Iron"), session.Inventory.CountItems("Battle idol 2"), session.Inventory.CountItems("Draugr trophy"));

    [Fact]
    public void AChargedUpgradeSpendsItsMaterialsTheExtraPercentAndATrophy()
    {
        using var session = new Session();
        ItemDrop.ItemData sword = Sword(session);
        Upgrade(session, sword);
        Assert.Equal(5, sword.m_quality);
        // Native at the forge: the idol; extra: 15% of 10 iron rounded up, and one trophy.
        Assert.Equal((38, 1, 1), Stock(session));
    }

    [Fact]
    public void APressThatCannotBePaidIsRefusedWithItsReasonAndSpendsNothing()
    {
        using var session = new Session();
        ItemDrop.ItemData sword = Sword(session, trophies: 0);
        Upgrade(session, sword);
        // A refused press spends nothing: the stock stays at 40 iron, 2 idols and 0 trophies.
        Assert.Equal(4, sword.m_quality);
        Assert.Equal(MissingPayment, session.Player.m_messages.Last());
        Assert.Equal((40, 2, 0), Stock(session));

        // Pointing the Swamp setting at a list without the sword leaves the sword without exactly
        // one biome, so the press is refused and the prefab name is shown.
        session.Set("UpgradeItemBiomes", "Swamp", "ArmorIronChest");
        Upgrade(session, sword);
        Assert.Equal("Assign this item to exactly one biome. [SwordIron]", session.Player.m_messages.Last());

        // The "x" in the table is not a number, so the configuration is invalid. Across all three
        // refusals the quality and the iron stay unchanged.
        session.Set("UpgradeCosts", "LevelCosts", "5:x:10");
        Upgrade(session, sword);
        Assert.Equal("Invalid upgrade cost configuration.", session.Player.m_messages.Last());
        Assert.Equal((4, 40), (sword.m_quality, session.Inventory.CountItems("Iron")));
    }

    [Fact]
    public void TheNoCostCheatAndTheNoWorkbenchKeyWaiveTheExtraCosts()
    {
        using var session = new Session();
        ItemDrop.ItemData sword = Sword(session, trophies: 0);
        // Under the NoWorkbench global key the upgrade succeeds without taking anything: 40 iron,
        // 2 idols and 0 trophies remain.
        session.World.Zones.SetGlobalKey(GlobalKeys.NoWorkbench);
        Upgrade(session, sword);
        Assert.Equal(5, sword.m_quality);
        Assert.Equal((40, 2, 0), Stock(session));

        // Once the zone system is gone the key no longer applies, so the second upgrade, to 6,
        // depends on the no-cost cheat alone.
        Object.Destroy(ZoneSystem.instance);
        session.Player.m_noCostCheat = true;
        Upgrade(session, sword);
        Assert.Equal(6, sword.m_quality);
        Assert.Equal((40, 2, 0), Stock(session));
    }

    [Fact]
    public void ALevelTableReplacesTheAutomaticFormula()
    {
        using var session = new Session();
        ItemDrop.ItemData sword = Sword(session, trophies: 3);
        // Level 5 now costs 2 trophies and 50%: 3 trophies become 1, 50% of 10 iron takes 5 (40 to
        // 35), and one idol is spent at the forge.
        session.Set("UpgradeCosts", "LevelCosts", "3:1:10;5:2:50");
        Upgrade(session, sword);
        Assert.Equal(5, sword.m_quality);
        Assert.Equal((35, 1, 1), Stock(session));
    }

    [Fact]
    public void ADoubleSuccessRaisesTwoLevelsWithItsMessageAndAGreenEffect()
    {
        using var session = new Session();
        ItemDrop.ItemData sword = Sword(session);
        // At 100 percent, and with a success chance of 1, the sword goes from 4 straight to 6.
        session.Set("Forge", "DoubleUpgradeChance", 100);
        Upgrade(session, sword);
        Assert.Equal(6, sword.m_quality);
        Assert.Equal("Great success! The item's extra potential has been unleashed!", session.Player.m_messages.Last());
        // Finds the one light under the success effect's clone and checks that its colour is
        // mostly green.
        Light light = Object.FindObjectsOfType<Light>().Single(item => item.transform.parent.name == "fx_UpgradeStation_Success(Clone)");
        Assert.True(light.color.g > 0.9f && light.color.r < 0.2f && light.color.b < 0.2f);
    }

    [Fact]
    public void ASuccessRaisesOneLevelRefillsDurabilityAndSetsTheCrafter()
    {
        using var session = new Session();
        ItemDrop.ItemData sword = Sword(session);
        // Durability is set low so the refill to 300 at quality 5 can be seen.
        sword.m_durability = 10f;
        session.Player.m_playerName = "Smith";
        Upgrade(session, sword);
        Assert.Equal((5, 300f, "Smith"), (sword.m_quality, sword.m_durability, sword.m_crafterName));
        // Assert.Same shows the sword is upgraded in place, not replaced by a new item.
        Assert.Same(sword, session.Inventory.GetAllItems().Single(item => item.m_shared.m_name == "Iron sword"));
    }

    [Fact]
    public void AFailureDamagesTheItemInsteadOfDestroyingIt()
    {
        using var session = new Session();
        ItemDrop.ItemData sword = Sword(session, chance: 0f);
        // The sword is equipped first, so the test can show that a damaged item gets unequipped.
        session.Player.EquipItem(sword);
        Upgrade(session, sword);
        Assert.Contains(sword, session.Inventory.GetAllItems());
        Assert.True(sword.m_customData.ContainsKey("ForgeOfDestiny.Damaged"));
        // Damage keeps quality 4, drops durability to 0 and unequips the sword, while the payment
        // is still taken, as the stock check after it shows.
        Assert.Equal((4, 0f, false), (sword.m_quality, sword.m_durability, session.Player.IsItemEquiped(sword)));
        Assert.Equal("The upgrade damaged the item (Iron sword).", session.Player.m_messages.Last());
        Assert.Equal((38, 1, 1), Stock(session));
    }

    [Fact]
    public void WithDamageOffTheGamesOwnBreakHandlingRuns()
    {
        using var session = new Session();
        ItemDrop.ItemData sword = Sword(session, chance: 0f);
        // A break chance of 1 makes the game's own failure path break the sword once damage mode
        // is turned off.
        session.World.Find("SwordIron").m_itemData.m_shared.m_breakChance = 1f;
        session.Set("Forge", "EnableDamageInsteadOfDestruction", false);
        Upgrade(session, sword);
        Assert.DoesNotContain(sword, session.Inventory.GetAllItems());
        Assert.Equal("The item broke", session.Player.m_messages.Last());
    }

    [Fact]
    public void AnItemAtTheLevelCapIsRefusedAndItsButtonLocked()
    {
        using var session = new Session();
        ItemDrop.ItemData sword = Sword(session);
        // A cap of 4 equals the sword's quality, so level 5 is out of reach.
        session.Set("Forge", "MaxItemLevel", 4);
        Upgrade(session, sword);
        Assert.Equal(4, sword.m_quality);
        Assert.Equal("This item has reached the forge's level limit.", session.Player.m_messages.Last());
        // The craft button is locked and its tooltip repeats the reason.
        Assert.False(session.World.Gui.m_craftButton.interactable);
        Assert.Equal("This item has reached the forge's level limit.", session.World.Gui.m_craftButton.GetComponent<UITooltip>().m_text);
    }

    [Fact]
    public void TheCostWindowShowsMaterialsExtrasTrophiesPagesAndTheLock()
    {
        using var session = new Session();
        ItemDrop.ItemData sword = Sword(session, trophies: 1);
        Recipe recipe = session.World.ObjectDB.m_recipes[0];
        // Appends a Hammer requirement and sets the per-level amount of the recipe's second
        // requirement to 4 before the panel is shown.
        recipe.m_resources = recipe.m_resources.Append(session.World.Requirement("Hammer", 1, 1)).ToArray();
        recipe.m_resources[1].m_amountPerLevel = 4;
        InventoryGui gui = session.World.Gui;
        gui.Show();
        World.Frames(2);
        // Slot 1 is the native idol, slot 2 the missing hammer (0 / 1), slot 3 the extra iron (15%
        // of 10, rounded up to 2) and slot 4 the Swamp trophies at 1 / 1.
        Assert.Equal(new[] { "Battle idol 2", "1", "Battle idol 2\n2 / 1" }, Session.Slot(gui, 0));
        Assert.Equal(new[] { "Hammer", "1", "Hammer\n0 / 1" }, Session.Slot(gui, 1));
        Assert.Equal(new[] { "Iron", "2", "Iron\n40 / 2" }, Session.Slot(gui, 2));
        Assert.Equal("Trophies", Session.Slot(gui, 3)[0]);
        Assert.StartsWith("Trophies · Swamp\n1 / 1\n", Session.Slot(gui, 3)[2]);
        // The pager sits on the third slot; "1/2" means the costs run to a second page.
        Button page = gui.m_recipeRequirementList[2].transform.Find("ForgeOfDestiny.NextCostPage").GetComponent<Button>();
        Assert.Equal("1/2 ›", page.GetComponentInChildren<TMP_Text>().text);
        // The missing hammer locks the button, and its tooltip shows the missing-payment reason.
        Assert.False(gui.m_craftButton.interactable);
        Assert.Equal(MissingPayment, gui.m_craftButton.GetComponent<UITooltip>().m_text);

        // Page 2 shows Wood in the second slot and hides the third slot, which Slot reports as an
        // empty array.
        page.onClick.Invoke();
        World.Frames(1);
        Assert.Equal(new[] { "Wood", "1", "Wood\n0 / 1" }, Session.Slot(gui, 1));
        Assert.Empty(Session.Slot(gui, 2));
        Assert.Equal("2/2 ›", page.GetComponentInChildren<TMP_Text>().text);
    }

    [Fact]
    public void TheAutomaticFormulaAndLevelTablesPriceLevels()
    {
        // With the defaults, level 4 is free, level 5 costs 1 trophy and 15%, level 8 costs 2 and
        // level 25 costs 10.
        var automatic = new UpgradeCostCalculator();
        Assert.Equal((0, 0m), automatic.GetLevelCost(4));
        Assert.Equal((1, 15m), automatic.GetLevelCost(5));
        Assert.Equal((2, 15m), automatic.GetLevelCost(8));
        Assert.Equal((10, 15m), automatic.GetLevelCost(25));
        // Spaces and case around "automatic" are accepted, and level int.MaxValue still prices as
        // (1, 0); a first level of 1 is invalid.
        Assert.Equal((1, 0m), new UpgradeCostCalculator(" automatic ", 2, 0f, int.MaxValue, 1, 1).GetLevelCost(int.MaxValue));
        Assert.False(new UpgradeCostCalculator("Automatic", firstLevel: 1).IsValid);

        // The trailing semicolon is accepted. Levels 5 and 8 take their own entries, level 6
        // between them is free, and level 12 is priced like level 8.
        var table = new UpgradeCostCalculator("5:1:10;8:2:20;");
        Assert.Equal((1, 10m), table.GetLevelCost(5));
        Assert.Equal((0, 0m), table.GetLevelCost(6));
        Assert.Equal((2, 20m), table.GetLevelCost(12));
        // The broken tables: a missing field, a repeated level, level 1, a negative trophy count,
        // a negative percent and a non-number. Each is invalid and prices level 5 at (0, 0).
        foreach (string broken in new[] { "5:1", "5:1:10;5:2:20", "1:1:10", "5:-1:10", "5:1:-3", "5:1:x" })
        {
            var invalid = new UpgradeCostCalculator(broken);
            Assert.False(invalid.IsValid, broken);
            Assert.Equal((0, 0m), invalid.GetLevelCost(5));
        }
    }

    [Fact]
    public void PaymentPlansReserveMaterialsBeforeTrophies()
    {
        // B's material amount of 1 is reserved before trophies are drawn. With A=2 and B=5, 3
        // trophies end up all taken from B, so the plan is B=4, 1 for the material and 3 as
        // trophies.
        var materials = new[] { new MaterialAmount("B", "B", 1) };
        var stock = new System.Collections.Generic.Dictionary<string, int> { ["A"] = 2, ["B"] = 5 };
        var plan = UpgradeCostCalculator.PlanPayment(materials, 3, new[] { "A", "B", "B" }, stock);
        Assert.Equal(new System.Collections.Generic.Dictionary<string, int> { ["B"] = 4 }, plan);
        // Trophy stock is 2 A plus 5 B less the 1 reserved B, which makes 6; asking for 7
        // therefore returns null.
        Assert.Equal(6, UpgradeCostCalculator.GetTrophyStock(materials, new[] { "A", "B" }, stock));
        Assert.Null(UpgradeCostCalculator.PlanPayment(materials, 7, new[] { "A", "B" }, stock));
        // A material that is not in stock makes the plan null, even when no trophies are needed.
        Assert.Null(UpgradeCostCalculator.PlanPayment(new[] { new MaterialAmount("C", "C", 1) }, 0, new string[0], stock));
        // With A=2 and B=2, one B pays the material and the 2 trophies come from A.
        Assert.Equal(new System.Collections.Generic.Dictionary<string, int> { ["B"] = 1, ["A"] = 2 },
            UpgradeCostCalculator.PlanPayment(materials, 2, new[] { "A", "B" }, new System.Collections.Generic.Dictionary<string, int> { ["A"] = 2, ["B"] = 2 }));
    }

    [Fact]
    public void PricesRoundUpPerMergedMaterial()
    {
        // The two iron lines merge into 7; 30% of that is 2.1, rounded up to 3. Wood's 0.3 rounds
        // up to 1, and resin at 0 is dropped.
        var price = RecipeAmounts.Price(new[] { ("Iron", "Iron", 4L), ("Iron", "Iron", 3L), ("Wood", "Wood", 1L), ("Resin", "Resin", 0L) }, 30m);
        Assert.Equal(new[] { ("Iron", 3), ("Wood", 1) }, price.Select(material => (material.PrefabName, material.Amount)));
        // A percent of 0 gives an empty price, while a negative percent, only zero amounts, or
        // int.MaxValue at 200% each give null.
        Assert.Empty(RecipeAmounts.Price(new[] { ("Iron", "Iron", 4L) }, 0m));
        Assert.Null(RecipeAmounts.Price(new[] { ("Iron", "Iron", 4L) }, -1m));
        Assert.Null(RecipeAmounts.Price(new[] { ("Iron", "Iron", 0L) }, 10m));
        Assert.Null(RecipeAmounts.Price(new[] { ("Iron", "Iron", (long)int.MaxValue) }, 200m));
        // The cumulative amount over 3 levels is 4 + 2 + 2 = 8; zero levels or negative per-level
        // amounts give null.
        Assert.Equal(8, RecipeAmounts.CumulativeAmount(3, level => level == 1 ? 4 : 2));
        Assert.Null(RecipeAmounts.CumulativeAmount(0, level => 1));
        Assert.Null(RecipeAmounts.CumulativeAmount(2, level => -level));
        Assert.Single(UpgradeCostCalculator.PriceMaterials(new[] { new[] { new MaterialAmount("A", "A", 9) }, new[] { new MaterialAmount("B", "B", 3) } }, 50m));
    }

    [Fact]
    public void TheRollResolvesAtItsEdgesAndTheCapLimitsLevels()
    {
        // With 0.6 and 0.1 the last flag decides between a double and a single success. A second
        // value equal to the first still succeeds, while 0.61 fails.
        Assert.Equal(UpgradeOutcome.DoubleSuccess, UpgradeRollService.Resolve(0.6f, 0.1f, 25f, true));
        Assert.Equal(UpgradeOutcome.Success, UpgradeRollService.Resolve(0.6f, 0.1f, 25f, false));
        Assert.Equal(UpgradeOutcome.Success, UpgradeRollService.Resolve(0.6f, 0.6f, 25f, true));
        Assert.Equal(UpgradeOutcome.Failure, UpgradeRollService.Resolve(0.6f, 0.61f, 25f, true));
        // With the third value at 100, the same edge case becomes a double success. A zero or NaN
        // first value fails, and a first value of 2 succeeds even at 1.
        Assert.Equal(UpgradeOutcome.DoubleSuccess, UpgradeRollService.Resolve(0.6f, 0.6f, 100f, true));
        Assert.Equal(UpgradeOutcome.Failure, UpgradeRollService.Resolve(0f, 0f, 25f, true));
        Assert.Equal(UpgradeOutcome.Failure, UpgradeRollService.Resolve(float.NaN, 0f, 25f, true));
        Assert.Equal(UpgradeOutcome.Success, UpgradeRollService.Resolve(2f, 1f, 0f, true));
        // 3 plus 1 fits under a cap of 4 but 3 plus 2 does not. With 0 as the third value,
        // int.MaxValue - 1 can still rise by one, int.MaxValue cannot, and a quality of 0 or a
        // step of 0 is refused.
        Assert.True(UpgradeRollService.CanReachLevel(3, 1, 4));
        Assert.False(UpgradeRollService.CanReachLevel(3, 2, 4));
        Assert.True(UpgradeRollService.CanReachLevel(int.MaxValue - 1, 1, 0));
        Assert.False(UpgradeRollService.CanReachLevel(int.MaxValue, 1, 0));
        Assert.False(UpgradeRollService.CanReachLevel(0, 1, 0));
        Assert.False(UpgradeRollService.CanReachLevel(1, 0, 0));
    }
}
