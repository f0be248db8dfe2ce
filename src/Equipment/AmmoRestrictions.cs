/*
 * Keeps flagged ammunition out of attacks. It does this by checking the answers of the game's two
 * ammo lookups after they run. A flagged result is either cleared or replaced with another stack
 * of the same ammo type.
 */
using ForgeOfDestiny.Items;
using HarmonyLib;

namespace ForgeOfDestiny.Equipment
{
    [HarmonyPatch]
    internal static class AmmoRestrictions
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAmmoItem))]
        private static void EquippedAmmo(ref ItemDrop.ItemData __result)
        {
            // Clearing the result makes the character report no equipped ammo instead of handing
            // back the flagged item.
            if (DamagedItem.IsMarked(__result))
                __result = null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAmmoItem))]
        private static void InventoryAmmo(Inventory __instance, string ammoName,
            string? matchPrefabName, ref ItemDrop.ItemData? __result)
        {
            // Unflagged results are left untouched, so the search below runs only when the game's
            // own pick was flagged.
            if (!DamagedItem.IsMarked(__result))
                return;

            // Repeats the lookup in grid order and skips flagged stacks, so the next usable stack
            // of that ammo type wins; Find yields null when none exists. The prefab name narrows
            // the match only when one was given.
            __result = __instance.GetAllItemsInGridOrder()
                .Find(item =>
                    !DamagedItem.IsMarked(item) &&
                    item.m_shared.m_itemType is
                        ItemDrop.ItemData.ItemType.Ammo or
                        ItemDrop.ItemData.ItemType.AmmoNonEquipable or
                        ItemDrop.ItemData.ItemType.Consumable &&
                    item.m_shared.m_ammoType == ammoName &&
                    (matchPrefabName == null ||
                     item.m_dropPrefab != null &&
                     item.m_dropPrefab.name == matchPrefabName));
        }
    }
}
