/*
 * Marks damaged items with a small hammer badge drawn over their UI icons. Both patches run after
 * the game refreshes an inventory grid or appends a crafting-list entry, and they pass each
 * element to Set, which builds the badge once under that element and afterwards only shows or
 * hides it.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ForgeOfDestiny.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ForgeOfDestiny.Items
{
    internal static class ForgeDamageBadge
    {
        private const string BadgeName = "ForgeOfDestiny.DamageBadge";

        /// <summary>
        /// Looks for a badge child by its fixed name. If one is found, it is only shown or hidden.
        /// A new badge is built only when the item is damaged and a Hammer item is found, so an
        /// undamaged slot never gets one.
        /// </summary>
        internal static void Set(Transform parent, bool damaged)
        {
            var existing = parent.Find(BadgeName);
            if (existing)
            {
                if (existing.gameObject.activeSelf != damaged)
                    existing.gameObject.SetActive(damaged);
                return; // Create the badge at most once per inventory element.
            }
            ItemDrop hammer;
            if (!damaged || (hammer = ForgeRequirements.FindMaterial("Hammer")) is null) return;

            var badge = NativeForgeControls.Rect(parent, BadgeName, 1f, 1f, 22f, 22f);

            var outer = NativeForgeControls.Rect(badge, "Bronze frame", 11f, 11f, 14f, 14f);
            outer.pivot = new Vector2(0.5f, 0.5f);
            // With the centre pivot, the 45° turn makes the square frame a diamond behind the
            // hammer icon.
            outer.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Fill(outer, new Color(0.73f, 0.46f, 0.25f));
            Fill(NativeForgeControls.Rect(outer, "Inlay", 1f, 1f, 12f, 12f), new Color(0.24f, 0.075f, 0.05f));

            var icon = Fill(NativeForgeControls.Rect(badge, "Smithing hammer", 2f, 2f, 18f, 18f), Color.white);
            icon.sprite = hammer.m_itemData.GetIcon();
            icon.preserveAspect = true;
        }

        /// <summary>
        /// Adds a tinted Image that ignores raycasts, so the badge never takes clicks meant for the
        /// slot underneath.
        /// </summary>
        private static Image Fill(RectTransform rect, Color color)
        {
            var image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class InventoryForgeDamageBadgePatch
    {
        /// <summary>
        /// Rebuilds the set of damaged grid positions on every refresh, so a repaired or moved item
        /// loses its badge. Empty elements are always passed false, which hides any leftover badge.
        /// </summary>
        private static void Postfix(InventoryGrid __instance, Inventory ___m_inventory, List<InventoryElement> ___m_elements)
        {
            if (___m_inventory == null) return;
            var marked = DamagedSlots.GetOrCreateValue(__instance);
            marked.Clear();
            foreach (var item in ___m_inventory.GetAllItems())
                if (DamagedItem.IsMarked(item)) marked.Add(item.m_gridPos);

            foreach (var element in ___m_elements)
                if (element) ForgeDamageBadge.Set(element.transform, element.m_used && marked.Contains(element.Position));
        }

        // Weak table per grid: no per-slot bookkeeping, nothing to clean up on a container close.
        private static readonly ConditionalWeakTable<InventoryGrid, HashSet<Vector2i>>
            DamagedSlots = new ConditionalWeakTable<InventoryGrid, HashSet<Vector2i>>();
    }

    [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
    internal static class UpgradeForgeDamageBadgePatch
    {
        /// <summary>
        /// The game's method appends the new entry as the last child of the recipe list, so the
        /// newest child is taken. Only marked items get a badge here, placed on that entry's icon
        /// child.
        /// </summary>
        private static void Postfix(InventoryGui __instance, ItemDrop.ItemData item)
        {
            var listRoot = __instance.m_recipeListRoot;
            if (!DamagedItem.IsMarked(item) || listRoot.childCount <= 0) return;
            var topElement = listRoot.GetChild(listRoot.childCount - 1);
            var icon = topElement.Find("icon");
            if (icon is object) ForgeDamageBadge.Set(icon, true);
        }
    }
}
