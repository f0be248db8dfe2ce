/*
 * Holds what one upgrade attempt will charge: material stacks, plus ward stacks with their tier.
 * Settle charges the wards instead of the materials when the attempt leaves the item unchanged and
 * wards were reserved; otherwise it charges the materials. Every charge is validated before any
 * stack is reduced, so a failed check aborts with a message and takes nothing.
 */
namespace ForgeOfDestiny.Upgrades;

using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

/// <summary>Snapshot of the native material and optional ward charge consumed by one attempt.
/// Migawka zwykłego materiału i opcjonalnego ładunku warty zużywanych podczas próby.</summary>
internal sealed class UpgradeAttemptPayment
{
    private static readonly System.Action<Inventory, bool, bool> InventoryChanged =
        AccessTools.MethodDelegate<System.Action<Inventory, bool, bool>>(
            AccessTools.Method(typeof(Inventory), "Changed"));
    internal List<(ItemDrop.ItemData Item, int Amount)> Materials { get; } = new();
    internal List<(ItemDrop.ItemData Item, int Amount)> Wards { get; } = new();
    internal Items.WardTier Ward { get; set; }

    internal static UpgradeSettlement Settle(
        UpgradeOutcome outcome, Player player, UpgradeAttemptPayment? payment)
    {
        // Without a snapshot, nothing is charged and the result is Regular.
        if (payment == null) return UpgradeSettlement.Regular;
        var inventory = player.GetInventory();
        var warded = outcome == UpgradeOutcome.Failure && payment.Wards.Count > 0;
        var charges = warded ? payment.Wards : payment.Materials;
        // Each charge must still be in the inventory, have at least its amount in its stack, and
        // not be marked by DamagedItem.
        if (!ValidateCharges(inventory, charges))
        {
            player.Message(MessageHud.MessageType.Center,
                warded ? Items.WardIdol.MissingMessage(payment.Ward)
                    : UpgradePayment.Explain(UpgradeCostStatus.MissingPayment));
            return UpgradeSettlement.Aborted;
        }

        if (charges.Count > 0)
        {
            var all = inventory.GetAllItems();
            foreach (var charge in charges)
            {
                charge.Item.m_stack -= charge.Amount;
                // An emptied stack is removed from the list GetAllItems returns; the count cannot
                // go below zero, because validation required enough in the stack.
                if (charge.Item.m_stack == 0) all.Remove(charge.Item);
            }
            try
            {
                foreach (var charge in charges)
                    if (charge.Item.m_stack == 0)
                    {
                        player.RemoveEquipAction(charge.Item);
                        player.UnequipItem(charge.Item, triggerEquipEffects: false);
                    }
            }
            finally
            {
                // Runs even if unequipping throws, so the inventory change is always signalled
                // after the stacks were reduced.
                InventoryChanged(inventory, false, false);
            }
        }
        // Protected is returned, and ward use is notified, only when wards were charged.
        if (!warded) return UpgradeSettlement.Regular;
        Items.WardIdol.NotifyUsed(player);
        return UpgradeSettlement.Protected;
    }

    private static bool ValidateCharges(
        Inventory inventory, List<(ItemDrop.ItemData Item, int Amount)> charges)
        => charges.All(charge =>
            inventory.ContainsItem(charge.Item) && charge.Item.m_stack >= charge.Amount
            && !Items.DamagedItem.IsMarked(charge.Item));
}
