/*
 * Stand-in for the game's items (global namespace): item drops and their item data, recipes and
 * their requirements, inventories, the object database, grid positions, stable name hashes and
 * prefab names. Written from what the plug-in calls; the game itself is not rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object other) => other is Vector2i value && Equals(value);
    public override int GetHashCode() => x * 397 ^ y;
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // This is a single multiply-and-xor over each character, so it gives different numbers
            // from the game's hash. The game's hash runs two such sums over alternate characters
            // and combines them, so a hash stored by the game will not match one made here.
            int hash = 5381;
            foreach (char letter in text) hash = hash * 33 ^ letter;
            return hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        // This cuts only a "(Clone)" part and what follows it. The game's version cuts at the
        // first space or opening parenthesis, so a name such as "Sword (1)" keeps its suffix here
        // but not in the game.
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();

    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);

    internal override void OnCopied() => m_itemData = m_itemData.Clone();

    /// <summary>Stamps an item that has just appeared in the world.</summary>
    public static void OnCreateNew(GameObject gameObject, bool cheated)
    {
        ItemData item = gameObject.GetComponent<ItemDrop>().m_itemData;
        item.m_worldLevel = Game.m_worldLevel;
        item.m_cheated = cheated;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Trophy, TwoHandedWeapon, Utility, Tool, AmmoNonEquipable }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new();
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public bool m_equipped;
        public bool m_cheated;
        public Vector2i m_gridPos;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Min(m_variant, m_shared.m_icons.Length - 1)];

        /// <summary>
        /// This lists only the description, quality and durability, and ignores the crafting, world
        /// level, stack and compact arguments. The game's tooltip shows many more of the item's
        /// stats.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool compact) =>
            $"{item.m_shared.m_description}\n$item_quality: {qualityLevel}\n$item_durability: {item.m_durability:0}/{item.GetMaxDurability(qualityLevel):0}";

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_movementModifier;
            public string m_ammoType = "";
            /// <summary>The forge's chance that an upgrade succeeds, and that a failed one breaks the item.</summary>
            public float m_upgradeChance = 1f;
            public float m_breakChance;
        }
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        /// <summary>
        /// The stub uses this value as it is for every level past the first, whereas the game
        /// multiplies it by the level minus one. With 2 per level, level 4 costs 2 here and 6 in
        /// the game.
        /// </summary>
        public int m_amountPerLevel = 1;
        /// <summary>Marks the catalyst the forge takes for an upgrade, such as an idol.</summary>
        public bool m_upgraderResource;

        /// <summary>The first level costs m_amount, every later level m_amountPerLevel.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : m_amountPerLevel;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
    public bool m_requireOnlyOneIngredient;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width;
    private readonly int m_height;
    public Action m_onChanged;

    public Inventory(string name, Sprite background, int width, int height)
    {
        // The name and background are dropped here, while the game's inventory keeps them.
        m_width = width;
        m_height = height;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetAllItemsInGridOrder() =>
        m_inventory.OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToList();

    public int CountItems(string name) => m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool CanAddItem(ItemDrop.ItemData item) => FreeSlot().HasValue || StackFor(item) != null;

    public bool AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData stack = StackFor(item);
        if (stack != null && stack.m_stack + item.m_stack <= stack.m_shared.m_maxStackSize) stack.m_stack += item.m_stack;
        else if (FreeSlot() is { } slot)
        {
            item.m_gridPos = slot;
            m_inventory.Add(item);
        }
        else return false;
        Changed(true, false);
        return true;
    }

    /// <summary>Creates the named item from its prefab and places it, at the position if that is free.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool cheated, bool pickedUp, bool durabilityFull)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (!prefab) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_cheated = cheated;
        item.m_worldLevel = Game.m_worldLevel;
        if (durabilityFull) item.m_durability = item.GetMaxDurability();
        if (m_inventory.Any(other => other.m_gridPos.Equals(position)) || position.x < 0) return AddItem(item) ? item : null;
        item.m_gridPos = position;
        m_inventory.Add(item);
        Changed(true, false);
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(true, false);
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in GetAllItemsInGridOrder().Where(item => item.m_shared.m_name == name))
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
            if (amount == 0) break;
        }
        Changed(true, false);
    }

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null) =>
        GetAllItemsInGridOrder().Find(item =>
            item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable
                or ItemDrop.ItemData.ItemType.Consumable &&
            item.m_shared.m_ammoType == ammoName &&
            (matchPrefabName == null || item.m_dropPrefab && item.m_dropPrefab.name == matchPrefabName));

    private void Changed(bool itemsChanged, bool cheatChanged) => m_onChanged?.Invoke();

    private ItemDrop.ItemData StackFor(ItemDrop.ItemData item) => m_inventory.Find(other =>
        other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality &&
        other.m_stack + item.m_stack <= other.m_shared.m_maxStackSize);

    private Vector2i? FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(item => item.m_gridPos.x == x && item.m_gridPos.y == y)) return new Vector2i(x, y);
        return null;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items.Where(item => item)) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;

    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared) =>
        m_items.Find(item => item && item.GetComponent<ItemDrop>().m_itemData.m_shared == shared);

    public bool TryGetItemPrefab(string name, out GameObject prefab) => prefab = GetItemPrefab(name);
}
