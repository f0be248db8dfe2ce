/*
 * Takes an item off a character and refreshes player stat modifiers. Both equip patches share this
 * one helper.
 */
using HarmonyLib;

namespace ForgeOfDestiny.Equipment
{
    internal static class DamagedEquipment
    {
        /// <summary>
        /// Bound once to a private game method by name, so it can be called on any player later.
        /// </summary>
        private static readonly System.Action<Player> UpdateModifiers =
            AccessTools.MethodDelegate<System.Action<Player>>(
                AccessTools.Method(typeof(Player), "UpdateModifiers"));

        internal static void Remove(Humanoid owner, ItemDrop.ItemData item)
        {
            // Read before unequipping, because the call below changes this state.
            var equipped = owner.IsItemEquiped(item);
            var player = owner as Player;
            if (player != null)
                player.RemoveEquipAction(item);
            owner.UnequipItem(item, false);
            // Sets the item's own flag off directly, whatever UnequipItem left behind.
            item.m_equipped = false;

            // Modifiers are recomputed only for players whose item was really equipped.
            if (equipped && player != null)
                UpdateModifiers(player);
        }
    }
}
