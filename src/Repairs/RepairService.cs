/*
 * Checks whether the local player can restore a damaged item at a nearby forge, then charges
 * materials and resets its durability. Preview and TryRestore share Plan, which validates the
 * station and item, asks the calculator for the cost lines and walks the inventory. TryRestore
 * also passes a payment list, so the same scan records which stacks to draw from. After deducting,
 * it unequips emptied stacks and calls Inventory's non-public Changed through a cached delegate.
 */
using System;
using System.Collections.Generic;
using ForgeOfDestiny.Costs;
using ForgeOfDestiny.Items;
using HarmonyLib;

namespace ForgeOfDestiny.Repairs
{
    internal sealed class RepairService
    {
        internal RepairService(RepairCostCalculator calculator) => _calculator = calculator;

        /// <summary>
        /// Returns null unless the player is the live local character it owns and is not
        /// teleporting, and the station has m_upgrader and is within use distance; callers treat
        /// null as no forge.
        /// </summary>
        internal static CraftingStation GetForge(Player player)
        {
            if (!player || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || player.IsTeleporting())
                return null;
            CraftingStation station = player.GetCurrentCraftingStation();
            return station && station.m_upgrader && station.InUseDistance(player) ? station : null;
        }

        internal RepairStatus Preview(Player player, ItemDrop.ItemData item,
            out IReadOnlyList<RepairCostLine> cost) => Plan(player, item, null, out cost);

        internal RepairStatus TryRestore(Player player, ItemDrop.ItemData item)
        {
            // A call made while a restore is still running on this service returns InProgress and
            // changes nothing.
            if (_restoring) return RepairStatus.InProgress;
            _restoring = true;
            try
            {
                var payments = new List<(ItemDrop.ItemData Item, int Amount)>();
                RepairStatus status = Plan(player, item, payments, out _);
                if (status != RepairStatus.Ready) return status;
                Inventory inventory = player.GetInventory();
                List<ItemDrop.ItemData> slots = inventory.GetAllItems();
                float max = item.GetMaxDurability();
                foreach ((ItemDrop.ItemData source, int amount) in payments)
                {
                    // Plan never assigns more than a stack holds, so stacks end at zero or above;
                    // emptied ones are removed from the list GetAllItems returned.
                    source.m_stack -= amount;
                    if (source.m_stack == 0) slots.Remove(source);
                }
                item.m_durability = max;
                item.m_customData.Remove(DamagedItem.MarkerKey);
                // Unequipping runs inside try so the Changed notification in finally fires even if
                // it throws.
                try
                {
                    foreach ((ItemDrop.ItemData source, _) in payments)
                        if (source.m_stack == 0)
                        {
                            player.RemoveEquipAction(source);
                            player.UnequipItem(source, false);
                        }
                }
                finally { InventoryChanged(inventory, false, false); }
                return RepairStatus.Restored;
            }
            finally { _restoring = false; }
        }

        /// <summary>
        /// Checks in order: a usable forge, the item still marked and in the inventory, a non-null
        /// cost list, then waived costs. For each cost line it totals every unmarked stack with the
        /// same prefab name while taking greedily until the amount is met. Example: cost 10 and
        /// stacks of 6 and 8 record payments 6 and 4, available 14, and Ready.
        /// </summary>
        private RepairStatus Plan(Player player, ItemDrop.ItemData item,
            List<(ItemDrop.ItemData Item, int Amount)> payment, out IReadOnlyList<RepairCostLine> preview)
        {
            preview = System.Array.Empty<RepairCostLine>();
            CraftingStation forge = GetForge(player);
            if (!forge || !forge.CheckUsable(player, false)) return RepairStatus.StationUnavailable;
            Inventory inventory = player.GetInventory();
            if (!DamagedItem.IsMarked(item) || !inventory.ContainsItem(item))
                return RepairStatus.InvalidItem;
            IReadOnlyList<MaterialAmount> costs = _calculator.Calculate(item);
            if (costs == null) return RepairStatus.NoPrice;
            if (ForgeCosts.AreWaived(player)) return RepairStatus.Ready;

            var lines = new List<RepairCostLine>(costs.Count);
            var allPaid = true;
            foreach (MaterialAmount cost in costs)
            {
                int remaining = cost.Amount;
                long available = 0;
                foreach (ItemDrop.ItemData source in inventory.GetAllItems())
                {
                    // Marked items are skipped, so a damaged item, including the one being
                    // repaired, is never spent as material.
                    if (source.m_stack <= 0 || DamagedItem.IsMarked(source) ||
                        ItemRecipes.GetPrefabName(source) != cost.PrefabName) continue;
                    available += source.m_stack;
                    if (remaining <= 0) continue;
                    int paid = System.Math.Min(remaining, source.m_stack);
                    payment?.Add((source, paid));
                    remaining -= paid;
                }
                // Available is summed as a long and clamped to int.MaxValue for display.
                lines.Add(new RepairCostLine(cost, (int)System.Math.Min(int.MaxValue, available)));
                // One short line makes the result InsufficientMaterials, but every line is still
                // added so the preview shows all counts.
                allPaid &= remaining == 0;
            }
            preview = lines;
            return allPaid ? RepairStatus.Ready : RepairStatus.InsufficientMaterials;
        }

        private readonly RepairCostCalculator _calculator;
        private bool _restoring;

        private static readonly Action<Inventory, bool, bool> InventoryChanged =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "Changed"));
    }
}
