/*
 * Adds a Repair tab button beside the upgrade tab and, while it is active, turns the crafting
 * panel into a list of damaged items with their repair costs. One instance registers as _instance;
 * the static hooks check IsRepairTab and act only for the GUI that opened the tab. A craft press
 * stores the item as pending. Completion restores locally, or in remote multiplayer after the
 * server replies, then rebuilds the panel.
 */
using System;
using System.Collections.Generic;
using ForgeOfDestiny.Costs;
using ForgeOfDestiny.Items;
using ForgeOfDestiny.Networking;
using ForgeOfDestiny.Upgrades;
using ForgeOfDestiny.UI;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ForgeOfDestiny.Repairs
{
    internal sealed class RepairWindow : MonoBehaviour
    {
        /// <summary>
        /// Sets the instance that the static hooks read; a later call replaces it.
        /// </summary>
        internal void Initialize(RepairService service)
        {
            _service = service;
            _instance = this;
        }

        internal static bool IsRepairTab(InventoryGui gui) => _instance && _instance._repairGui == gui;

        internal static void Leave(InventoryGui gui) { if (IsRepairTab(gui)) _instance.Close(); }
        /// <summary>
        /// With _pending cleared, the next HandleCraftCompletion returns without restoring.
        /// </summary>
        internal static void CancelCraft() { if (_instance) _instance._pending = null; }

        /// <summary>
        /// Each frame it closes the tab and hides the button when there is no visible GUI, no forge
        /// or no active crafting panel. A tab opened for another GUI or forge is closed and the
        /// panel rebuilt. Otherwise the button sits 6 units right of the upgrade tab and shows only
        /// when that tab does.
        /// </summary>
        private void Update()
        {
            var gui = InventoryGui.instance;
            CraftingStation forge = gui && InventoryGui.IsVisible()
                ? RepairService.GetForge(Player.m_localPlayer) : null;
            if (!forge || !gui.m_crafting.gameObject.activeInHierarchy)
            {
                Close();
                if (_tabButton) _tabButton.gameObject.SetActive(false);
                return;
            }
            if (_repairGui && (_repairGui != gui || _repairForge != forge))
            {
                Close();
                UpdateCraftingPanel(gui, false);
            }
            EnsureNativeTab(gui);
            var upgrade = (RectTransform)gui.m_tabUpgrade.transform;
            ((RectTransform)_tabButton.transform).anchoredPosition =
                upgrade.anchoredPosition + new Vector2(upgrade.rect.width + 6, 0);
            _tabButton.gameObject.SetActive(gui.m_tabUpgrade.gameObject.activeSelf);
            _tabButton.interactable = !IsRepairTab(gui);
            // Keeps the upgrade tab clickable, so pressing it leaves repair mode through the
            // OnTabUpgradePressed hook.
            if (IsRepairTab(gui)) gui.m_tabUpgrade.interactable = true;
        }

        /// <summary>
        /// Clones the upgrade tab so the button matches it, recreating the clone if the parent
        /// changed. A fresh click event makes Open its only listener.
        /// </summary>
        private void EnsureNativeTab(InventoryGui gui)
        {
            Button upgrade = gui.m_tabUpgrade;
            if (_tabButton && _tabButton.transform.parent == upgrade.transform.parent) return;
            if (_tabButton) Destroy(_tabButton.gameObject);
            _tabButton = Instantiate(upgrade, upgrade.transform.parent, false);
            _tabButton.name = "ForgeOfDestiny.RepairTab";
            _tabButton.onClick = new Button.ButtonClickedEvent();
            _tabButton.onClick.AddListener(() => Open(gui));
            _tabButton.interactable = true;
            TMP_Text label = _tabButton.GetComponentInChildren<TMP_Text>(true);
            if (label is not null)
                label.text = DamagedItem.Localize("Repair", "Napraw");
        }

        /// <summary>
        /// Clears the game's craft state (timer -1, no recipe, no upgrade item), cancels any
        /// upgrade payment and selection tracking, and rebuilds the panel.
        /// </summary>
        private void Open(InventoryGui gui)
        {
            CraftingStation forge = RepairService.GetForge(Player.m_localPlayer);
            if (!forge || IsRepairTab(gui)) return;
            _repairGui = gui;
            _repairForge = forge;
            _pending = null;
            CraftTimer(gui) = -1f;
            CraftRecipe(gui) = null;
            CraftUpgradeItem(gui) = null;
            UpgradeSelectionPatch.Payment.Cancel();
            UpgradeSelectionPatch.Selection.Track(null, null, null);
            UpdateCraftingPanel(gui, false);
            gui.m_tabUpgrade.interactable = true;
            _tabButton.interactable = false;
        }

        /// <summary>
        /// The timer is reset while _repairGui still names the GUI; the pager reset makes the next
        /// cost list start at its first page.
        /// </summary>
        private void Close()
        {
            if (_repairGui) CraftTimer(_repairGui) = -1f;
            _repairGui = null;
            _repairForge = null;
            _pending = null;
            _previewItem = null;
            _pages.Reset();
        }

        /// <summary>
        /// Returns false off the repair tab so vanilla list building runs. Otherwise it adds one
        /// entry per marked item in grid order, enabled only when Preview is Ready, and returns
        /// true so the inserted branch skips vanilla code.
        /// </summary>
        internal static bool PopulateItems(InventoryGui gui)
        {
            if (!IsRepairTab(gui)) return false;
            RepairWindow window = _instance;
            Player player = Player.m_localPlayer;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItemsInGridOrder())
            {
                if (!DamagedItem.IsMarked(item)) continue;
                Recipe recipe = window.GetDisplayRecipe(item, window._repairForge);
                if (recipe)
                {
                    bool canRepair = window._service.Preview(player, item, out _) == RepairStatus.Ready;
                    AddRecipeToList(gui, player, recipe, item, canRepair);
                }
            }
            return true;
        }

        /// <summary>
        /// AddRecipeToList needs a Recipe, so this builds one per item prefab with amount 1 and no
        /// resources, caches it and updates its station on each call. Returns null when the prefab
        /// name, ObjectDB or the ItemDrop component is missing.
        /// </summary>
        private Recipe GetDisplayRecipe(ItemDrop.ItemData item, CraftingStation forge)
        {
            string prefab = ItemRecipes.GetPrefabName(item);
            GameObject prefabObject = prefab != null && ObjectDB.instance
                ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (!prefabObject || !prefabObject.TryGetComponent(out ItemDrop itemComponent)) return null;
            if (!_displayRecipes.TryGetValue(itemComponent, out Recipe recipe))
            {
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.m_item = itemComponent;
                recipe.m_amount = 1;
                recipe.m_resources = System.Array.Empty<Piece.Requirement>();
                _displayRecipes.Add(itemComponent, recipe);
            }
            recipe.m_craftingStation = forge;
            return recipe;
        }

        internal static bool RenderRequirements(InventoryGui gui, Player player)
        {
            if (!IsRepairTab(gui)) return false;
            RepairWindow window = _instance;
            ItemDrop.ItemData item = UpgradeSelectionPatch.GetSelection(gui).Item1;
            IReadOnlyList<RepairCostLine> cost = System.Array.Empty<RepairCostLine>();
            window._previewItem = item;
            window._previewStatus = item == null ? RepairStatus.InvalidItem :
                window._service.Preview(player, item, out cost);
            GameObject[] slots = gui.m_recipeRequirementList;
            // With no slots nothing is drawn, but returning true still suppresses the vanilla
            // list.
            if (slots.Length == 0) return true;
            int offset = window._pages.GetOffset(gui, item, cost.Count, slots.Length, slots.Length - 1);
            for (var i = 0; i < slots.Length; i++)
            {
                Transform slot = slots[i].transform;
                if (i + offset < cost.Count)
                {
                    RepairCostLine line = cost[i + offset];
                    ItemDrop material = ForgeRequirements.FindMaterial(line.Material.PrefabName);
                    if (material)
                    {
                        ForgeRequirements.ShowMaterial(slot, material, line.Available, line.Material.Amount, false);
                        continue;
                    }
                }
                InventoryGui.HideRequirement(slot);
            }
            return true;
        }

        /// <summary>
        /// Uses the status cached by RenderRequirements only when it was computed for the current
        /// selection; otherwise it shows InvalidItem. The craft button stays disabled while a
        /// repair is pending.
        /// </summary>
        internal static void RenderDetails(InventoryGui gui, Player player)
        {
            if (!IsRepairTab(gui)) return;
            RepairWindow window = _instance;
            ItemDrop.ItemData item = UpgradeSelectionPatch.GetSelection(gui).Item1;
            if (item == null) window._pages.Reset();
            RepairStatus status = window._previewItem == item ? window._previewStatus : RepairStatus.InvalidItem;
            Button craft = gui.m_craftButton;
            craft.interactable = item != null && status == RepairStatus.Ready && window._pending == null;
            craft.GetComponentInChildren<TMP_Text>(true).text =
                DamagedItem.Localize("Repair item", "Napraw przedmiot");
            craft.GetComponent<UITooltip>().m_text = item == null ? NoDamagedItems() : Explain(status);
            gui.m_itemCraftType.gameObject.SetActive(true);
            gui.m_itemCraftType.text = item == null ? NoDamagedItems()
                : status == RepairStatus.Ready
                    ? (ForgeCosts.AreWaived(player)
                        ? DamagedItem.Localize("Free restoration", "Darmowa odbudowa")
                        : DamagedItem.Localize("Restores full durability", "Przywraca pełną wytrzymałość"))
                    : Explain(status);
            if (item != null)
            {
                gui.m_recipeIcon.sprite = item.GetIcon();
                gui.m_recipeDecription.text = Localization.instance.Localize(
                    ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel, item.m_stack, false));
                gui.m_upgradeItemNextQuality.text = item.m_quality.ToString();
            }
        }

        /// <summary>
        /// Off the repair tab it returns false; on it, it always returns true. It does nothing when
        /// a repair is pending, nothing is selected or there is no forge, and it shows the reason
        /// when Preview fails. Otherwise it marks the item pending, sets the timer to 0 and plays
        /// the craft effect.
        /// </summary>
        internal static bool HandleCraftPress(InventoryGui gui)
        {
            if (!IsRepairTab(gui)) return false;
            RepairWindow window = _instance;
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item = UpgradeSelectionPatch.GetSelection(gui).Item1;
            if (window._pending != null || item == null) return true;
            CraftingStation forge = RepairService.GetForge(player);
            if (forge is null) return true;
            RepairStatus status = window._service.Preview(player, item, out _);
            if (status != RepairStatus.Ready)
            {
                player.Message(MessageHud.MessageType.Center, Explain(status));
                return true;
            }

            window._pending = item;
            CraftTimer(gui) = 0f;
            forge.m_craftItemEffects?.Create(player.transform.position, Quaternion.identity);
            return true;
        }

        /// <summary>
        /// Takes _pending and resets the timer first, so each press is completed at most once. In
        /// remote multiplayer at the same forge it re-checks, sends a Restore request and finishes
        /// only if the reply has a value and the GUI, tab, quality and forge are unchanged.
        /// Otherwise it finishes directly, which reports StationUnavailable if the forge changed.
        /// </summary>
        internal static bool HandleCraftCompletion(InventoryGui gui, Player player)
        {
            if (!IsRepairTab(gui)) return false;
            RepairWindow window = _instance;
            ItemDrop.ItemData item = window._pending;
            window._pending = null;
            CraftTimer(gui) = -1f;
            if (item == null) return true;
            CraftingStation forge = RepairService.GetForge(player);
            if (forge == window._repairForge && forge && ForgeNetwork.IsRemote)
            {
                RepairStatus preview = window._service.Preview(player, item, out _);
                if (preview != RepairStatus.Ready)
                {
                    player.Message(MessageHud.MessageType.Center, Explain(preview));
                    return true;
                }

                var quality = item.m_quality;
                ForgeClient.Request(player, forge, item, ForgeOperation.Restore, "", false, reply =>
                {
                    if (reply.HasValue && InventoryGui.IsVisible() && IsRepairTab(gui) &&
                        item.m_quality == quality && RepairService.GetForge(player) == forge)
                        window.FinishRestoration(gui, player, item, forge);
                });
            }
            else window.FinishRestoration(gui, player, item, forge);
            return true;
        }

        /// <summary>
        /// Restores only at the forge the tab was opened for and always reports the status.
        /// </summary>
        private void FinishRestoration(InventoryGui gui, Player player, ItemDrop.ItemData item,
            CraftingStation forge)
        {
            RepairStatus status = forge && forge == _repairForge
                ? _service.TryRestore(player, item) : RepairStatus.StationUnavailable;
            if (status == RepairStatus.Restored)
                forge.m_craftItemDoneEffects?.Create(player.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.Center, Explain(status));
            UpdateCraftingPanel(gui, false);
        }

        private static string NoDamagedItems() =>
            DamagedItem.Localize("No damaged items in inventory", "Brak uszkodzonych przedmiotów w ekwipunku");

        private static string Explain(RepairStatus status) => status switch
        {
            RepairStatus.Restored => DamagedItem.Localize("Item restored.", "Przedmiot odbudowany."),
            RepairStatus.StationUnavailable => DamagedItem.Localize("The forge is unavailable.", "Kuźnia jest niedostępna."),
            RepairStatus.InvalidItem => DamagedItem.Localize("The selected item is no longer available for restoration.",
                "Wybrany przedmiot nie jest już dostępny do odbudowy."),
            RepairStatus.NoPrice => DamagedItem.Localize("No valid recipe cost for this item quality.",
                "Brak prawidłowego kosztu receptury dla tego poziomu przedmiotu."),
            RepairStatus.InsufficientMaterials => DamagedItem.Localize("Missing materials.",
                "Brakuje wymaganych materiałów."),
            RepairStatus.InProgress => DamagedItem.Localize("Restoration in progress.", "Odbudowa jest w toku."),
            _ => ""
        };

        /// <summary>
        /// Destroys the tab button and the cached recipes, and clears _instance so every hook falls
        /// back to vanilla.
        /// </summary>
        private void OnDestroy()
        {
            Close();
            if (_tabButton) Destroy(_tabButton.gameObject);
            foreach (Recipe recipe in _displayRecipes.Values) Destroy(recipe);
            _instance = null;
        }

        private static RepairWindow _instance;
        private readonly Dictionary<ItemDrop, Recipe> _displayRecipes = new();
        private readonly ForgeRequirementPager _pages = new();
        private RepairService _service;
        private Button _tabButton;
        private InventoryGui _repairGui;
        private CraftingStation _repairForge;
        /// <summary>
        /// While an item is pending, new presses are ignored and the craft button stays disabled.
        /// </summary>
        private ItemDrop.ItemData _pending;
        private ItemDrop.ItemData _previewItem;
        private RepairStatus _previewStatus;
        /// <summary>
        /// Delegates and field references to non-public InventoryGui members, resolved by name
        /// once.
        /// </summary>
        private static readonly Action<InventoryGui, bool> UpdateCraftingPanel =
            AccessTools.MethodDelegate<Action<InventoryGui, bool>>(
                AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"));
        private static readonly Action<InventoryGui, Player, Recipe, ItemDrop.ItemData, bool> AddRecipeToList =
            AccessTools.MethodDelegate<Action<InventoryGui, Player, Recipe, ItemDrop.ItemData, bool>>(
                AccessTools.Method(typeof(InventoryGui), "AddRecipeToList"));
        private static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer =
            AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe =
            AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftUpgradeItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
    }
}
