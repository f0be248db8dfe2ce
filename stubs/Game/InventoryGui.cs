/*
 * Stand-in for the game's inventory screen (global namespace): the player's inventory grid and the
 * crafting panel with its craft and upgrade tabs, recipe list, requirement slots, craft button and
 * craft timer, and the game's repair. The panel builds its own plain UI on Awake. DoCrafting
 * performs forge upgrades only (rolled against the item's upgrade chance), and it and
 * UpdateRecipeList keep the instruction shapes that the plug-in's transpilers rewrite.
 * Written from what the plug-in calls; the game itself is not rebuilt.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryElement : MonoBehaviour
{
    public bool m_used;
    public Vector2i Position { get; internal set; }
}

public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new();

    public InventoryElement GetElement(int x, int y) => m_elements.Find(element => element.Position.Equals(new Vector2i(x, y)));

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        for (int index = m_elements.Count; index < m_inventory.GetWidth() * m_inventory.GetHeight(); index++)
        {
            InventoryElement element = new GameObject("Element", typeof(RectTransform)).AddComponent<InventoryElement>();
            element.transform.SetParent(transform, false);
            element.Position = new Vector2i(index % m_inventory.GetWidth(), index / m_inventory.GetWidth());
            m_elements.Add(element);
        }
        // Only whether each cell is occupied is tracked here, and the player and drag item are
        // ignored. The game's grid also fills each element's icon, stack amount, durability bar
        // and quality.
        foreach (InventoryElement element in m_elements)
            element.m_used = m_inventory.GetAllItems().Any(item => item.m_gridPos.Equals(element.Position));
    }
}

public struct RecipeDataPair
{
    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, GameObject element, bool canCraft)
    {
        Recipe = recipe;
        ItemData = item;
        InterfaceElement = element;
        CanCraft = canCraft;
    }

    public Recipe Recipe { get; }
    public ItemDrop.ItemData ItemData { get; }
    public GameObject InterfaceElement { get; }
    public bool CanCraft { get; }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public float m_craftDuration = 2f;
    public float m_recipeListSpace = 30f;
    public RectTransform m_crafting;
    public InventoryGrid m_playerGrid;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public Button m_craftButton;
    public RectTransform m_recipeListRoot;
    public Image m_recipeIcon;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_itemCraftType;
    public TMP_Text m_upgradeItemNextQuality;
    public GameObject[] m_recipeRequirementList;
    public readonly List<RecipeDataPair> m_availableRecipes = new();
    private RecipeDataPair m_selectedRecipe;
    private float m_craftTimer = -1f;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        gameObject.AddComponent<Canvas>();
        m_playerGrid = Panel<InventoryGrid>(transform, "PlayerGrid");
        m_crafting = (RectTransform)Panel<Image>(transform, "Crafting").transform;
        m_tabCraft = Labelled(Panel<Button>(m_crafting, "TabCraft"), "$inventory_craftbutton");
        m_tabUpgrade = Labelled(Panel<Button>(m_crafting, "TabUpgrade"), "$inventory_upgradebutton");
        m_tabCraft.targetGraphic = m_tabCraft.gameObject.AddComponent<Image>();
        m_tabUpgrade.targetGraphic = m_tabUpgrade.gameObject.AddComponent<Image>();
        m_recipeListRoot = (RectTransform)Panel<Image>(m_crafting, "RecipeList").transform;
        RectTransform details = (RectTransform)Panel<Image>(m_crafting, "Decription").transform;
        m_recipeIcon = Panel<Image>(details, "icon");
        m_recipeDecription = Panel<TextMeshProUGUI>(details, "Description");
        m_itemCraftType = Panel<TextMeshProUGUI>(details, "ItemCraftType");
        m_upgradeItemNextQuality = Panel<TextMeshProUGUI>(details, "NextQuality");
        m_recipeRequirementList = Enumerable.Range(0, 4).Select(index =>
        {
            GameObject slot = Panel<Image>(details, "res" + index).gameObject;
            slot.AddComponent<UITooltip>();
            Panel<Image>(slot.transform, "res_icon");
            Panel<TextMeshProUGUI>(slot.transform, "res_name");
            Panel<TextMeshProUGUI>(slot.transform, "res_amount");
            return slot;
        }).ToArray();
        m_craftButton = Labelled(Panel<Button>(details, "CraftButton"), "$inventory_craftbutton");
        m_craftButton.gameObject.AddComponent<UITooltip>();
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_tabCraft.onClick.AddListener(OnTabCraftPressed);
        m_tabUpgrade.onClick.AddListener(OnTabUpgradePressed);
    }

    private static T Panel<T>(Transform parent, string name) where T : Component
    {
        var panel = new GameObject(name, typeof(RectTransform));
        panel.transform.SetParent(parent, false);
        return panel.AddComponent<T>();
    }

    private static Button Labelled(Button button, string text)
    {
        Panel<TextMeshProUGUI>(button.transform, "Text").text = text;
        return button;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    /// <summary>Opens the screen; at an upgrade station the upgrade tab is the open one.</summary>
    public void Show()
    {
        m_visible = true;
        CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
        m_tabCraft.interactable = station && station.m_upgrader;
        m_tabUpgrade.interactable = !m_tabCraft.interactable;
        UpdateCraftingPanel(true);
    }

    public void Hide()
    {
        m_visible = false;
        m_craftTimer = -1f;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || !player) return;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
        m_crafting.gameObject.SetActive(player.GetCurrentCraftingStation());
        if (m_crafting.gameObject.activeSelf) UpdateRecipe(player, Time.deltaTime);
    }

    public bool InCraftTab() => !m_tabCraft.interactable;

    public void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel(false);
    }

    public void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel(false);
    }

    /// <summary>Rebuilds the list and keeps the selection when it is still listed, else selects the first entry.</summary>
    private void UpdateCraftingPanel(bool focusView)
    {
        UpdateRecipeList();
        int kept = m_availableRecipes.FindIndex(entry => entry.ItemData == m_selectedRecipe.ItemData && entry.Recipe == m_selectedRecipe.Recipe);
        m_selectedRecipe = kept >= 0 ? m_availableRecipes[kept] : m_availableRecipes.FirstOrDefault();
    }

    private void UpdateRecipeList()
    {
        Player player = Player.m_localPlayer;
        foreach (RecipeDataPair entry in m_availableRecipes) Destroy(entry.InterfaceElement);
        m_availableRecipes.Clear();
        var recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        foreach (Recipe recipe in recipes)
        {
            if (InCraftTab()) AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
            else
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItemsInGridOrder())
                    if (item.m_dropPrefab == recipe.m_item.gameObject && item.m_quality < item.m_shared.m_maxQuality)
                        AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1));
        }
        float height = m_availableRecipes.Count * m_recipeListSpace;
        m_recipeListRoot.sizeDelta = new Vector2(m_recipeListRoot.sizeDelta.x, height);
    }

    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        Button element = Panel<Button>(m_recipeListRoot, "RecipeElement");
        Panel<Image>(element.transform, "icon").sprite = (item ?? recipe.m_item.m_itemData).GetIcon();
        Panel<TextMeshProUGUI>(element.transform, "name").text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        var entry = new RecipeDataPair(recipe, item, element.gameObject, canCraft);
        element.onClick.AddListener(() => m_selectedRecipe = entry);
        m_availableRecipes.Add(entry);
    }

    public void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        ItemDrop.ItemData item = m_selectedRecipe.ItemData;
        if (!recipe)
        {
            foreach (GameObject slot in m_recipeRequirementList) HideRequirement(slot.transform);
            m_craftButton.interactable = false;
            return;
        }
        int quality = item != null ? item.m_quality + 1 : 1;
        bool allowedQuality = quality <= recipe.m_item.m_itemData.m_shared.m_maxQuality;
        m_recipeIcon.sprite = (item ?? recipe.m_item.m_itemData).GetIcon();
        m_recipeDecription.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_description);
        m_itemCraftType.gameObject.SetActive(item != null);
        m_itemCraftType.text = item != null ? "$inventory_upgradebutton" : "";
        m_upgradeItemNextQuality.text = quality.ToString();
        SetupRequirementList(quality, player, allowedQuality, 1);
        bool canCraft = allowedQuality && (player.HaveRequirements(recipe, false, quality) || player.NoCostCheat());
        m_craftButton.interactable = canCraft && m_craftTimer < 0f;
        m_craftButton.GetComponent<UITooltip>().m_text = canCraft ? "" : Localization.instance.Localize("$msg_missingrequirement");
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1f;
        DoCrafting(player);
    }

    public void SetupRequirementList(int quality, Player player, bool allowedQuality, int amount)
    {
        Piece.Requirement[] requirements = player.ChargedRequirements(m_selectedRecipe.Recipe.m_resources);
        for (int index = 0; index < m_recipeRequirementList.Length; index++)
        {
            Transform slot = m_recipeRequirementList[index].transform;
            if (!allowedQuality || index >= requirements.Length || requirements[index].GetAmount(quality) <= 0)
            {
                HideRequirement(slot);
                continue;
            }
            ItemDrop resource = requirements[index].m_resItem;
            int needed = requirements[index].GetAmount(quality) * amount;
            slot.Find("res_icon").GetComponent<Image>().sprite = resource.m_itemData.GetIcon();
            slot.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(resource.m_itemData.m_shared.m_name);
            slot.Find("res_amount").GetComponent<TMP_Text>().text = needed.ToString();
            slot.GetComponent<UITooltip>().m_text = resource.m_itemData.m_shared.m_name;
            foreach (Transform child in new[] { "res_icon", "res_name", "res_amount" }.Select(slot.Find)) child.gameObject.SetActive(true);
        }
    }

    public static void HideRequirement(Transform elementRoot)
    {
        foreach (string part in new[] { "res_icon", "res_name", "res_amount" }) elementRoot.Find(part).gameObject.SetActive(false);
        elementRoot.GetComponent<UITooltip>().m_text = "";
    }

    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        Recipe recipe = m_selectedRecipe.Recipe;
        if (!recipe || m_craftTimer >= 0f) return;
        ItemDrop.ItemData item = m_selectedRecipe.ItemData;
        if (!player.HaveRequirements(recipe, false, item != null ? item.m_quality + 1 : 1) && !player.NoCostCheat()) return;
        m_craftRecipe = recipe;
        m_craftUpgradeItem = item;
        m_craftTimer = 0f;
    }

    public void OnCraftCancelPressed() => m_craftTimer = -1f;

    /// <summary>
    /// Finishes an upgrade: the original leaves the inventory, the roll is compared with the item's
    /// upgrade chance, a success adds the next level in its place and a failure may break the item
    /// (else it comes back); the resources are taken unless the no-cost cheat is on, and the
    /// station plays its done or fail effects.
    /// </summary>
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftUpgradeItem == null) return;
        ItemDrop.ItemData.SharedData shared = m_craftUpgradeItem.m_shared;
        int quality = m_craftUpgradeItem.m_quality + 1;
        CraftingStation station = player.GetCurrentCraftingStation();
        float roll = player.GetItemUpgradeChance(m_craftRecipe.m_item.gameObject.name.GetStableHashCode());
        ItemDrop.ItemData result = null;
        bool upgraded;
        bool cheated = player.NoCostCheat();
        player.UnequipItem(m_craftUpgradeItem);
        player.GetInventory().RemoveItem(m_craftUpgradeItem);
        if (shared.m_upgradeChance >= roll)
        {
            result = player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, 1, quality, m_craftUpgradeItem.m_variant,
                player.GetPlayerID(), player.GetPlayerName(), m_craftUpgradeItem.m_gridPos, cheated, false, true);
            upgraded = true;
        }
        else
        {
            if (Random.value < shared.m_breakChance) player.Message(MessageHud.MessageType.Center, "$msg_upgradebroke");
            else player.GetInventory().AddItem(m_craftUpgradeItem);
            upgraded = false;
        }
        if (!player.NoCostCheat()) player.ConsumeResources(m_craftRecipe.m_resources, quality);
        if (upgraded) station.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
        else station.m_craftItemDoneFailEffects.Create(player.transform.position, Quaternion.identity);
        if (upgraded && result == null) player.Message(MessageHud.MessageType.Center, "$inventory_full");
        UpdateCraftingPanel(false);
    }

    /// <summary>The game's repair: worn gear at a station is mended to full, one item a press.</summary>
    public void OnRepairPressed()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData worn = player.GetInventory().GetAllItems().FirstOrDefault(CanRepair);
        if (worn == null) return;
        worn.m_durability = worn.GetMaxDurability();
        player.Message(MessageHud.MessageType.Center, "$msg_repaired");
    }

    /// <summary>
    /// Any worn item qualifies once some station is near. The game also requires that the item can
    /// be repaired at all, and that the current station is the one that crafts it at a high enough
    /// level.
    /// </summary>
    private bool CanRepair(ItemDrop.ItemData item) =>
        Player.m_localPlayer.GetCurrentCraftingStation() && item.m_durability < item.GetMaxDurability();
}
