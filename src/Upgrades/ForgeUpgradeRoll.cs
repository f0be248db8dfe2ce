/*
 * Decides and applies the result of a forge upgrade. BindConfig must run first, because the
 * double-success share and the level cap are read from its entries without null checks. Resolve
 * uses an outcome authorized by ForgeClient when one is present; otherwise it computes one from
 * the native chance and roll. It then lowers DoubleSuccess to Success unless CanDouble confirms
 * that the item, recipe, forge, cost and cap all allow two levels. ApplySuccess then raises the
 * quality and updates the item's durability, crafter and cheat flag.
 */
namespace ForgeOfDestiny.Upgrades;

using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using static ForgeOfDestiny.Networking.ForgeSettings;

/// <summary>Resolves and applies forge upgrade outcomes.
/// Rozstrzyga i stosuje wyniki ulepszeń w kuźni.</summary>
internal static class ForgeUpgradeRoll
{
    private static ConfigEntry<float>? _doubleChance;
    private static ConfigEntry<int>? _maxItemLevel;
    /// <summary>
    /// Binds Inventory's non-public Changed method once, so it can be invoked directly after this
    /// class edits an item.
    /// </summary>
    private static readonly System.Action<Inventory, bool, bool> InventoryChanged =
        AccessTools.MethodDelegate<System.Action<Inventory, bool, bool>>(
            AccessTools.Method(typeof(Inventory), "Changed"));

    internal static void BindConfig(ConfigFile config)
    {
        _doubleChance = Bind(config, "Forge", "DoubleUpgradeChance", 3f,
            new ConfigDescription(
                "Percentage points reserved from the standard success chance. "
                + "Punkty procentowe wydzielane ze standardowej szansy powodzenia.",
                new AcceptableValueRange<float>(0f, 100f)));
        _maxItemLevel = Bind(config, "Forge", "MaxItemLevel", 30,
            new ConfigDescription(
                "Maximum quality in the Forge of Potential; 0 disables the extra limit. "
                + "Maksymalny poziom w Kuźni potencjału. 0 wyłącza dodatkowy limit.",
                new AcceptableValueRange<int>(0, int.MaxValue)));
    }

    internal static bool IsCapped(Player player, ItemDrop.ItemData? item)
        => item != null && player != null
           && (player.GetCurrentCraftingStation()?.m_upgrader ?? false)
           && !CanReach(item.m_quality, 1);

    internal static string CapMessage() => Items.DamagedItem.Localize(
        "This item has reached the forge's level limit.",
        "Przedmiot osiągnął limit poziomu w kuźni.");

    /// <summary>
    /// Returns true and shows the cap message only when IsCapped holds: the player is at an
    /// upgrader station and the item cannot gain one more level under the cap.
    /// </summary>
    internal static bool BlockIfCapped(Player player, ItemDrop.ItemData? item)
    {
        if (!IsCapped(player, item)) return false;
        player.Message(MessageHud.MessageType.Center, CapMessage());
        return true;
    }

    /// <summary>
    /// True whenever the current station is an upgrader; a player with no station gives false.
    /// </summary>
    internal static bool ShouldDeferRemoval(Player player)
        => player.GetCurrentCraftingStation()?.m_upgrader ?? false;

    internal static bool CanReach(int quality, int steps)
        => UpgradeRollService.CanReachLevel(quality, steps, _maxItemLevel!.Value);

    /// <summary>Resolves an outcome from the chance, the roll and the configured double-success share.
    /// Rozstrzyga wynik na podstawie szansy, rzutu i skonfigurowanej części podwójnego sukcesu.</summary>
    internal static UpgradeOutcome ResolveServer(float chance, float roll, bool canDouble)
        => UpgradeRollService.Resolve(chance, roll, _doubleChance!.Value, canDouble);

    /// <summary>
    /// A roll authorized through ForgeClient takes precedence; the player's native upgrade roll for
    /// the hash is used only when none is present.
    /// </summary>
    internal static float GetNativeOrAuthorizedRoll(Player player, int nativeHash)
        => Networking.ForgeClient.AuthorizedRoll ?? player.GetItemUpgradeChance(nativeHash);

    /// <summary>
    /// Even an authorized DoubleSuccess is checked against CanDouble, so a double is returned only
    /// when the item and recipe qualify at this moment.
    /// </summary>
    internal static UpgradeOutcome Resolve(
        float nativeChance, float roll, Player player, ItemDrop.ItemData item, Recipe recipe)
    {
        var outcome = Networking.ForgeClient.AuthorizedOutcome
                      ?? ResolveServer(nativeChance, roll, canDouble: true);
        return outcome == UpgradeOutcome.DoubleSuccess && !CanDouble(player, item, recipe)
            ? UpgradeOutcome.Success : outcome;
    }

    private static bool CanDouble(Player player, ItemDrop.ItemData item, Recipe recipe)
    {
        // A double needs a single, non-stacking item that the cap allows to rise two levels and
        // whose maximum quality is at least 2. The recipe must yield exactly one item of the same
        // prefab, and the item must still be in the inventory.
        if (!CanReach(item.m_quality, 2) || item.m_stack != 1 || item.m_shared.m_maxStackSize != 1
            || item.m_shared.m_maxQuality < 2 || recipe.m_amount != 1
            || recipe.m_item == null
            || recipe.m_item.gameObject.name != Costs.ItemRecipes.GetPrefabName(item)
            || !player.GetInventory().ContainsItem(item)) return false;

        var forge = Repairs.RepairService.GetForge(player);
        if (forge == null || !forge.CheckUsable(player, false)) return false;

        // Requirements and payment are checked for the quality two levels above the current one,
        // so an item at quality 3 must meet the quality 5 cost.
        var targetQuality = item.m_quality + 2;
        if (!Costs.ForgeCosts.AreWaived(player)
            && !player.HaveRequirements(recipe, false, targetQuality, 1)) return false;

        // This check runs even when costs are waived.
        if (!UpgradeSelectionPatch.Payment.HasValidCost(player, item, recipe, targetQuality)) return false;

        // Finally, the recipe must be among those the player can currently use.
        var available = new List<Recipe>();
        player.GetAvailableRecipes(ref available);
        return available.Contains(recipe);
    }

    internal static ItemDrop.ItemData? ApplySuccess(
        Player player, ItemDrop.ItemData item, Recipe recipe, UpgradeOutcome outcome,
        bool nativeCheated)
    {
        var doubled = outcome == UpgradeOutcome.DoubleSuccess;
        // A single success re-checks the single-item and matching-prefab rules, and returns null
        // without changing anything when they fail. A DoubleSuccess arriving here is not
        // re-checked, since Resolve keeps it only after CanDouble has passed.
        if (!doubled && (item.m_stack != 1 || item.m_shared.m_maxStackSize != 1 || recipe.m_amount != 1
                        || recipe.m_item.gameObject.name
                           != Costs.ItemRecipes.GetPrefabName(item))) return null;

        // Equip effects are removed and the item is unequipped before its quality changes.
        player.RemoveEquipAction(item); player.UnequipItem(item);
        item.m_quality += doubled ? 2 : 1;
        // Durability is refilled after the quality change, so it uses the maximum for the new
        // level.
        item.m_durability = item.GetMaxDurability();
        // Only a single success records the player's ID, name and world level as crafter data; a
        // double keeps the existing crafter data.
        if (!doubled)
        {
            item.m_crafterID = player.GetPlayerID();
            item.m_crafterName = player.GetPlayerName();
            item.m_worldLevel = (byte)Game.m_worldLevel;
        }

        var before = item.m_cheated;
        // A single success takes the native flag alone, clearing any earlier flag; a double also
        // keeps an earlier flag. For example, an earlier flag of true with a single success and a
        // native value of false gives false.
        item.m_cheated = nativeCheated || doubled && before;
        // True when the flag changed in either direction; it is passed as the second argument to
        // Changed.
        var cheatChanged = before != item.m_cheated;
        InventoryChanged(player.GetInventory(), true, cheatChanged);
        if (doubled)
            player.Message(MessageHud.MessageType.Center,
                Items.DamagedItem.Localize(
                    "Great success! The item's extra potential has been unleashed!",
                    "Wielki sukces! Uwolniono dodatkowy potencjał przedmiotu!"));
        return item;
    }
}
