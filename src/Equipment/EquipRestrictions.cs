/*
 * Intercepts the two equip entry points and refuses flagged items. Before refusing, it strips them
 * through DamagedEquipment.Remove. Only the player toggle shows a message.
 */
using HarmonyLib;
using ForgeOfDestiny.Items;

namespace ForgeOfDestiny.Equipment
{
    [HarmonyPatch]
    internal static class EquipRestrictions
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static bool EquipItem(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!DamagedItem.IsMarked(item))
                return true;

            DamagedEquipment.Remove(__instance, item);
            // A false result tells callers the equip failed.
            __result = false;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped))]
        private static bool ToggleEquipped(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!DamagedItem.IsMarked(item))
                return true;

            DamagedEquipment.Remove(__instance, item);
            DamagedItem.Notify(__instance, item,
                "Cannot equip a damaged item",
                "Nie można założyć uszkodzonego przedmiotu");
            // The toggle is reported as handled (true), yet the item stays unequipped. The player
            // sees the English or Polish notice above.
            __result = true;
            return false;
        }
    }
}
