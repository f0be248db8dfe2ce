/*
 * Draws the upgrade station's extra costs and ward toggle into the game's requirement slots, and
 * locks the craft button when the upgrade cannot go ahead. Two Harmony patches call in through the
 * static instance set by Initialize. The prefix on SetupRequirementList replaces the game's slot
 * drawing on the upgrade tab, and the postfix on UpdateRecipe adjusts the button after the game
 * has set it. Both paths go through RefreshQuote, which rebuilds the cached quote at once when the
 * selection changes and otherwise at most every 0.2 seconds. The last requirement slot holds the
 * trophy icon and also anchors the ward control.
 */
using System;
using System.Linq;
using ForgeOfDestiny.Costs;
using ForgeOfDestiny.Items;
using ForgeOfDestiny.Repairs;
using ForgeOfDestiny.UI;
using HarmonyLib;
using UnityEngine;

namespace ForgeOfDestiny.Upgrades;

internal sealed class UpgradeCostWindow : MonoBehaviour
{
    /// <summary>
    /// Lets the static patch entry points reach the live window. It is set in Initialize and
    /// cleared in OnDestroy.
    /// </summary>
    private static UpgradeCostWindow? _instance;
    private UpgradePayment _payment = null!;
    private UpgradeSelection _selection = null!;
    private WardProtectionSlot? _ward;
    /// <summary>
    /// These quoted fields are the cache key. RefreshQuote compares them to decide whether to
    /// requote immediately and reset paging.
    /// </summary>
    private ItemDrop.ItemData? _quotedItem;
    private Recipe? _quotedRecipe;
    private Player? _quotedPlayer;
    private int _quotedQuality;
    private bool _quotedFree;
    private bool _canPay;
    private int _trophyStock;
    /// <summary>
    /// Unscaled time after which an unchanged selection is quoted again.
    /// </summary>
    private float _nextRefresh;
    private readonly ForgeRequirementPager _pages = new();
    private UpgradeQuote _quote = new();
    private string[] _trophyOptions = [];

    internal void Initialize(UpgradePayment payment, UpgradeSelection selection)
    {
        _instance = this;
        _payment = payment;
        _selection = selection;
    }

    private static bool IsUpgradeTab(InventoryGui gui, Player player) =>
        player.GetCurrentCraftingStation()?.m_upgrader is true && !gui.InCraftTab() && !RepairWindow.IsRepairTab(gui);

    private void Update()
    {
        // Leaving the upgrade tab or closing the inventory hides the extras and clears tracking.
        // Nulling the quoted item makes the next RefreshQuote treat the selection as new.
        if (!InventoryGui.instance || !InventoryGui.IsVisible() || !Player.m_localPlayer || !IsUpgradeTab(InventoryGui.instance, Player.m_localPlayer))
        {
            Hide();
            _selection.Track(null, null, null);
            _quotedItem = null;
        }
    }

    /// <summary>
    /// Returns true only when it drew the slots, so the prefix skips the game's own drawing.
    /// Otherwise the game draws as usual.
    /// </summary>
    internal static bool RenderRequirements(InventoryGui gui, Player player, int quality, bool allowedQuality, int amount)
    {
        if (!_instance || !IsUpgradeTab(gui, player))
        {
            return false;
        }
        _instance.DrawCosts(gui, player, quality, allowedQuality, amount);
        return true;
    }

    private void DrawCosts(InventoryGui gui, Player player, int quality, bool allowedQuality, int amount)
    {
        var (item, recipe) = UpgradeSelectionPatch.GetSelection(gui);
        var slots = gui.m_recipeRequirementList;
        // Nothing extra is drawn for disallowed levels, damaged items or items at the cap.
        if (!allowedQuality || item is null || !recipe || item.IsMarked() || ForgeUpgradeRoll.IsCapped(player, item))
        {
            ClearExtraCosts(slots, 0);
            return;
        }
        RefreshQuote(player, item, recipe);
        int materialSlots = 0;
        foreach (var requirement in recipe.m_resources ?? [])
        {
            // Only upgrader resources go here, in the first slots, each scaled by the craft
            // amount.
            if (materialSlots >= slots.Length || requirement is null || !requirement.m_upgraderResource || !requirement.m_resItem)
            {
                continue;
            }
            int amountPerLevel = requirement.GetAmount(quality) * amount;
            if (amountPerLevel <= 0)
            {
                continue;
            }
            int available = player.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name);
            ForgeRequirements.ShowMaterial(slots[materialSlots++].transform, requirement.m_resItem, available, amountPerLevel, _quotedFree);
        }
        if (_quote.Status != UpgradeCostStatus.Ready)
        {
            ClearExtraCosts(slots, materialSlots);
            return;
        }
        // The trophy slot needs a positive count, at least one known trophy, and a slot left after
        // the native materials.
        bool showTrophy = _quote.TrophyCount > 0 && _trophyOptions.Length > 0 && materialSlots < slots.Length;
        // Example: 4 slots, 1 native material and a trophy leave 2 slots for extra materials. The
        // pager gets slot index 2, the last of them, and returns an offset into the quote's list.
        int materialCapacity = slots.Length - materialSlots - (showTrophy ? 1 : 0);
        int offset = _pages.GetOffset(gui, item, _quote.Materials.Length, materialCapacity, materialSlots + materialCapacity - 1);
        for (int index = 0; index < materialCapacity && index + offset < _quote.Materials.Length; index++)
        {
            var material = _quote.Materials[index + offset];
            ItemDrop? drop = ForgeRequirements.FindMaterial(material.PrefabName);
            // A prefab with no known item uses no slot, so later materials move up.
            if (drop is not null)
            {
                ForgeRequirements.ShowMaterial(slots[materialSlots++].transform, drop, _quote.Count(material.PrefabName), material.Amount, false);
            }
        }
        if (showTrophy)
        {
            DrawTrophySlot(slots[^1].transform);
        }
        // Hides the leftover slots but leaves the trophy slot alone.
        for (int slot = materialSlots; slot < slots.Length - (showTrophy ? 1 : 0); slot++)
        {
            InventoryGui.HideRequirement(slots[slot].transform);
        }
    }

    private void ClearExtraCosts(GameObject[] slots, int firstUnusedSlot)
    {
        _pages.Hide();
        for (int slot = firstUnusedSlot; slot < slots.Length; slot++)
        {
            InventoryGui.HideRequirement(slots[slot].transform);
        }
    }

    internal static void RenderDetails(InventoryGui gui, Player player)
    {
        if (!_instance || !IsUpgradeTab(gui, player))
        {
            return;
        }
        var window = _instance;
        var (item, recipe) = UpgradeSelectionPatch.GetSelection(gui);
        if (item is null || !recipe)
        {
            window.Hide();
            return;
        }
        window.RefreshQuote(player, item, recipe);
        // The ward is drawn before the button checks, so it updates even when the button gets
        // locked.
        bool hasWard = window.RenderWard(gui, player, item, recipe);
        // A damaged item, or a ward chosen but not held, blocks crafting. The tooltip says which.
        if (item.IsMarked() || window._selection.UseWard && !hasWard)
        {
            gui.m_craftButton.interactable = false;
            gui.m_craftButton.GetComponent<UITooltip>().m_text = item.IsMarked()
                ? DamagedItemPresentation.Warning()
                : WardIdol.MissingMessage(WardIdol.ForRecipe(recipe));
            return;
        }
        var quote = window._quote;
        // No lock happens for a Free quote or a capped item. A Ready quote that still cannot
        // be paid is explained as MissingPayment.
        if (quote.Status != UpgradeCostStatus.Free && !ForgeUpgradeRoll.IsCapped(player, item) && !window._canPay)
        {
            gui.m_craftButton.interactable = false;
            gui.m_craftButton.GetComponent<UITooltip>().m_text =
                UpgradePayment.Explain(quote.Status == UpgradeCostStatus.Ready ? UpgradeCostStatus.MissingPayment : quote.Status);
        }
    }

    private void RefreshQuote(Player player, ItemDrop.ItemData item, Recipe recipe)
    {
        _selection.Track(player, item, recipe);
        bool free = ForgeCosts.AreWaived(player);
        bool selectionChanged = _quotedPlayer != player || _quotedItem != item || _quotedRecipe != recipe ||
            _quotedQuality != item.m_quality || _quotedFree != free;
        if (!selectionChanged && Time.unscaledTime < _nextRefresh)
        {
            return;
        }
        if (selectionChanged)
        {
            _pages.Reset();
        }
        _nextRefresh = Time.unscaledTime + 0.2f;
        _quotedPlayer = player;
        _quotedItem = item;
        _quotedRecipe = recipe;
        _quotedQuality = item.m_quality;
        _quotedFree = free;
        _quote = _payment.Preview(player, item, recipe);
        // Sorted so DrawTrophySlot cycles in a stable order.
        _trophyOptions = _quote.Trophies.Keys.OrderBy(prefab => prefab, StringComparer.Ordinal).ToArray();
        // Stock and payability come from the same quote, so the slot text and button state agree.
        _trophyStock = UpgradeCostCalculator.GetTrophyStock(_quote.Materials, _trophyOptions, _quote.Available);
        _canPay = UpgradePayment.GetPayment(_quote) is not null;
    }

    private bool RenderWard(InventoryGui gui, Player player, ItemDrop.ItemData item, Recipe recipe)
    {
        GameObject[] slots = gui.m_recipeRequirementList;
        if (slots.Length == 0)
        {
            _ward?.Hide();
            return false;
        }
        var anchor = (RectTransform)slots[^1].transform;
        // Rebuilt when the last slot changes, destroying the old control first.
        if (_ward?.Anchor != anchor)
        {
            _ward?.Destroy();
            _ward = new(gui, anchor);
        }
        WardTier? tier = WardIdol.ForRecipe(recipe);
        int available = tier is null ? 0 : WardIdol.Count(player.GetInventory(), tier);
        bool hasWard = tier is not null && WardIdol.Enabled && available >= WardIdol.RequiredAmount;
        bool selectable = !item.IsMarked() && !ForgeUpgradeRoll.IsCapped(player, item);
        bool crafting = UpgradeSelectionPatch.IsCrafting(gui);
        // While crafting, this is the running craft's ward choice, or null if it cannot be matched
        // to this item.
        bool? craftingWard = crafting ? UpgradeSelectionPatch.GetCraftingWard(gui, player, item, recipe) : null;
        bool usageState = crafting ? craftingWard == true : _selection.UseWard;
        // Usable only on an upgradable item, with a known choice if crafting, and only when the
        // ward is held or already on. This lets an active choice be switched off after the idols
        // run out.
        bool interactable = selectable && (!crafting || craftingWard.HasValue) && (hasWard || usageState);
        // With no tier for this recipe, a placeholder is drawn and the upgrade counts as
        // unprotected.
        if (tier is null)
        {
            _ward.Render(WardIdol.Enabled, null, false, false, 0, WardIdol.RequiredAmount, WardIdol.MissingMessage(null));
            return false;
        }
        string name = tier.LocalizedName();
        string guidance = crafting && craftingWard is null
            ? DamagedItem.Localize("Select the item being upgraded to change its protection.",
                "Wybierz ulepszany przedmiot, aby zmienić jego ochronę.")
            : DamagedItem.Localize("On failure, only the matching Ward Idol is spent. The item keeps its level and durability.",
                "Przy porażce kuźnia zużywa wyłącznie pasujący Posążek Ocalenia. Przedmiot zachowuje poziom i wytrzymałość.");
        _ward.Render(WardIdol.Enabled || usageState, tier, usageState, interactable, available, WardIdol.RequiredAmount,
            $"{name} · {available} / {WardIdol.RequiredAmount}\n{guidance}");
        return hasWard;
    }

    private void DrawTrophySlot(Transform slot)
    {
        // Cycles the icon once per second through the sorted options. showTrophy guarantees there
        // is at least one.
        string prefab = _trophyOptions[Mathf.FloorToInt(Time.fixedTime) % _trophyOptions.Length];
        string title = DamagedItem.Localize("Trophies", "Trofea");
        string biome = Localization.instance.Localize(BiomeSector.GetBiomeName(_quote.Biome));
        string name = Localization.instance.Localize(_quote.Trophies[prefab]);
        string help = DamagedItem.Localize("Taken automatically from inventory", "Pobierane automatycznie z ekwipunku");
        Sprite icon = ForgeRequirements.FindMaterial(prefab)?.m_itemData.GetIcon()!;
        // Marked satisfied when spare stock reaches the required count.
        ForgeRequirements.Show(slot, icon, title, _quote.TrophyCount.ToString(),
            $"{title} · {biome}\n{_trophyStock} / {_quote.TrophyCount}\n{name}\n{help}",
            _trophyStock >= _quote.TrophyCount);
    }

    private void Hide()
    {
        _pages.Reset();
        _ward?.Hide();
    }

    private void OnDestroy()
    {
        // Only the registered window clears the static reference.
        if (_instance == this)
        {
            _instance = null;
        }
        _pages.Reset();
        _ward?.Destroy();
    }
}

[HarmonyPatch]
internal static class UpgradeCostPatches
{
    /// <summary>
    /// Returning false skips the game's method whenever the window drew the slots.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirementList), typeof(int), typeof(Player), typeof(bool), typeof(int))]
    private static bool RenderCosts(InventoryGui __instance, Player player, int quality, bool allowedQuality, int amount) =>
        !UpgradeCostWindow.RenderRequirements(__instance, player, quality, allowedQuality, amount);

    /// <summary>
    /// Runs after the game's UpdateRecipe, so the button changes made here come last.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe), typeof(Player), typeof(float))]
    private static void RenderDetails(InventoryGui __instance, Player player) =>
        UpgradeCostWindow.RenderDetails(__instance, player);
}
