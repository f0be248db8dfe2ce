/*
 * Harmony patches that block the normal repair check for marked items and append a red warning to
 * their tooltip.
 */
using HarmonyLib;

namespace ForgeOfDestiny.Items;

[HarmonyPatch]
internal static class DamagedItemPresentation
{
    [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "CanRepair", typeof(ItemDrop.ItemData))]
    private static bool CanRepair(ItemDrop.ItemData item, ref bool __result)
    {
        if (!DamagedItem.IsMarked(item))
        {
            return true;
        }

        // Returning false skips the game's own check, so a marked item always reports as not
        // repairable.
        __result = false;
        return false;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    private static void Tooltip(ItemDrop.ItemData item, ref string __result)
    {
        if (DamagedItem.IsMarked(item))
        {
            __result += $"\n\n<color=red>{Warning()}</color>";
        }
    }

    internal static string Warning() => DamagedItem.Localize(
        "Damaged by the Forge of Potential. Requires special restoration.",
        "Uszkodzony przez Kuźnię Przeznaczenia. Wymaga specjalnej odbudowy.");
}
