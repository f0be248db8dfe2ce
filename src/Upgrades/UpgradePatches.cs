/*
 * Hooks the inventory crafting screen so forge upgrades go through UpgradePayment and the roll
 * rules. The craft-press patch reads the selected item and recipe through reflection, blocks
 * damaged or capped items, records the selection and lets TryBegin decide whether the native craft
 * runs. The recipe-update patch disables the craft button for capped items, and the cancel patch
 * clears the pending payment together with the client and repair state. Every patch is skipped on
 * a headless instance.
 */
using System;
using System.Reflection;
using ForgeOfDestiny.Items;
using ForgeOfDestiny.Networking;
using ForgeOfDestiny.Repairs;
using HarmonyLib;

namespace ForgeOfDestiny.Upgrades
{
    static class UpgradeRollService
    {
        /// <summary>
        /// Decides one upgrade roll against the native success chance.
        /// </summary>
        internal static UpgradeOutcome Resolve(float nativeChance, float roll, float doubleChancePoints, bool canDouble)
        {
            var native = Math.Min(1f, nativeChance);
            // The negated comparisons also fail NaN inputs, and a roll must lie within [0, native]
            // to succeed.
            if (!(native > 0f) || !(roll >= 0f) || !(roll <= native)) return UpgradeOutcome.Failure;
            // Double-success points are percent and capped at the native chance; for example,
            // native 0.6 with 25 points gives 0.25, so roll 0.1 is a double success, 0.4 a success
            // and 0.7 a failure.
            var doubleChance = Math.Min(native, doubleChancePoints / 100f);
            // When the double chance equals the native chance, every success is a double,
            // including a roll exactly at native.
            return canDouble && doubleChance > 0f && (roll < doubleChance || doubleChance == native)
                ? UpgradeOutcome.DoubleSuccess
                : UpgradeOutcome.Success;
        }

        internal static bool CanReachLevel(int currentLevel, int upgradeSteps, int maxItemLevel)
        {
            // The sum is taken in long so a large step count cannot overflow; a maxItemLevel of 0
            // means no cap, and current 3 plus 2 steps against a max of 4 fails.
            var target = (long)currentLevel + upgradeSteps;
            return currentLevel >= 1 && upgradeSteps > 0 &&
                   target <= (maxItemLevel == 0 ? int.MaxValue : maxItemLevel);
        }
    }
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    static class UpgradeSelectionPatch
    {
        /// <summary>
        /// Skipped on a headless instance, where no crafting screen is used.
        /// </summary>
        static bool Prepare() => !ForgeNetwork.IsHeadless;

        /// <summary>
        /// The selected recipe entry is read through reflection, and its ItemData and Recipe
        /// properties are read from that entry's own type.
        /// </summary>
        static readonly FieldInfo SelectedRecipe =
            AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");

        static readonly PropertyInfo SelectedItem =
            AccessTools.Property(SelectedRecipe.FieldType, "ItemData");

        static readonly PropertyInfo Recipe =
            AccessTools.Property(SelectedRecipe.FieldType, "Recipe");

        internal static (ItemDrop.ItemData Item, Recipe Recipe) GetSelection(InventoryGui gui)
        {
            var selected = SelectedRecipe.GetValue(gui);
            return ((ItemDrop.ItemData)SelectedItem.GetValue(selected), (Recipe)Recipe.GetValue(selected));
        }

        internal static UpgradePayment Payment { get; set; }
        internal static UpgradeSelection Selection { get; set; }

        internal static bool TryPrepare(Player player, ItemDrop.ItemData item, Recipe recipe, out UpgradeAttemptPayment prepared)
        {
            return Payment.TryPrepare(player, item, recipe, out prepared);
        }

        static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer =
            AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
        static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe =
            AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
        static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

        /// <summary>
        /// A negative craft timer means no craft is in progress.
        /// </summary>
        internal static bool IsCrafting(InventoryGui gui) => CraftTimer(gui) >= 0f;

        internal static bool? GetCraftingWard(InventoryGui gui, Player player, ItemDrop.ItemData item, Recipe recipe)
        {
            return MatchesActiveCraft(gui, item, recipe) ? Payment.GetPendingWard(player, item, recipe) : null;
        }

        internal static bool TryChangeWard(InventoryGui gui, bool useWard)
        {
            var player = Player.m_localPlayer;
            var (item, recipe) = GetSelection(gui);
            // A ward cannot be changed while the client is waiting, outside an upgrading station,
            // on the repair tab, or for a missing, damaged or capped item.
            if (ForgeClient.IsWaiting || player?.GetCurrentCraftingStation()?.m_upgrader != true ||
                item == null || !recipe || RepairWindow.IsRepairTab(gui) || DamagedItem.IsMarked(item) ||
                ForgeUpgradeRoll.IsCapped(player, item))
                return false;
            // During a craft the change goes to the pending payment and must match the active
            // craft; when idle, turning the ward on only checks that enough wards are available.
            if (IsCrafting(gui))
            {
                if (!MatchesActiveCraft(gui, item, recipe) || !Payment.TryChangePendingWard(player, item, recipe, useWard))
                    return false;
            }
            else if (useWard && (!WardIdol.Enabled ||
                                 WardIdol.ForRecipe(recipe) is not { } tier ||
                                 WardIdol.Count(player.GetInventory(), tier) < WardIdol.RequiredAmount))
            {
                return false;
            }
            Selection.Track(player, item, recipe);
            Selection.UseWard = useWard;
            return true;
        }

        static bool MatchesActiveCraft(InventoryGui gui, ItemDrop.ItemData item, Recipe recipe)
        {
            return CraftItem(gui) == item && CraftRecipe(gui) == recipe;
        }

        static bool Prefix(InventoryGui __instance)
        {
            // Returning false skips the native OnCraftPressed, so every early exit here cancels
            // the press.
            if (ForgeClient.IsWaiting) return false;
            if (RepairWindow.HandleCraftPress(__instance)) return false;
            var (item, recipe) = GetSelection(__instance);
            var player = Player.m_localPlayer;
            if (UpgradeDamage.BlockIfDamaged(player, item) || ForgeUpgradeRoll.BlockIfCapped(player, item)) return false;
            Selection.Track(player, item, recipe);
            // TryBegin's result decides whether the native craft starts.
            return Payment.TryBegin(player, item, recipe, Selection.UseWard);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe", typeof(Player), typeof(float))]
    static class UpgradeLimitPreviewPatch
    {
        static bool Prepare() => !ForgeNetwork.IsHeadless;

        static void Postfix(InventoryGui __instance, Player player)
        {
            var (selected, recipe) = UpgradeSelectionPatch.GetSelection(__instance);
            // Runs after the native update so the disabled button and the cap tooltip are not
            // overwritten for this frame.
            if (!RepairWindow.IsRepairTab(__instance) && ForgeUpgradeRoll.IsCapped(player, selected))
            {
                __instance.m_craftButton.interactable = false;
                var tooltip = __instance.m_craftButton.GetComponentInChildren<UITooltip>();
                if (tooltip != null) tooltip.m_text = ForgeUpgradeRoll.CapMessage();
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnCraftCancelPressed")]
    static class UpgradeCancellationPatch
    {
        static bool Prepare() => !ForgeNetwork.IsHeadless;

        static void Postfix()
        {
            // Clears the client wait, the pending upgrade payment and the repair craft together,
            // so none of them outlives a cancelled craft.
            ForgeClient.Cancel();
            UpgradeSelectionPatch.Payment.Cancel();
            RepairWindow.CancelCraft();
        }
    }
}
