/*
 * Stand-in for the game's world (global namespace): crafting stations and their effect lists,
 * biomes, global keys and ground height, localization with the language's words, tooltips,
 * chests that fill from a drop table, and objects that drop loot when destroyed. Written from
 * what the plug-in calls; the game itself is not rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
    public float m_useDistance = 2f;
    public EffectList m_craftItemEffects = new();
    public EffectList m_craftItemDoneEffects = new();
    public EffectList m_craftItemDoneFailEffects = new();

    public bool InUseDistance(Humanoid human) => Vector3.Distance(transform.position, human.transform.position) < m_useDistance;

    public bool CheckUsable(Player player, bool showMessage) => InUseDistance(player);
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) => m_effectPrefabs
        .Where(effect => effect.m_enabled && effect.m_prefab)
        .Select(effect => UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot)).ToArray();

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None, Meadows, Swamp, Mountain, BlackForest, Plains, AshLands, DeepNorth, Ocean, Mistlands }
}

public static class BiomeSector
{
    public static string GetBiomeName(Heightmap.Biome biome) => "$biome_" + biome.ToString().ToLowerInvariant();
}

public enum GlobalKeys { NoWorkbench = 25 }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_groundHeight;
    private readonly HashSet<GlobalKeys> m_globalKeys = new();

    private void Awake() => instance = this;

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
    /// <summary>
    /// The point is ignored and every position gets m_groundHeight, unlike the game, which samples
    /// the terrain under the point.
    /// </summary>
    public float GetGroundHeight(Vector3 point) => m_groundHeight;
}

public class Localization
{
    /// <summary>
    /// Only these two languages, each with five words, exist in this stub; the game loads its
    /// languages from its translation data.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Languages = new()
    {
        ["English"] = new()
        {
            ["msg_missingrequirement"] = "Missing requirements", ["msg_upgradebroke"] = "The item broke",
            ["inventory_full"] = "Inventory full", ["biome_swamp"] = "Swamp", ["biome_meadows"] = "Meadows"
        },
        ["Polish"] = new()
        {
            ["msg_missingrequirement"] = "Brak wymagań", ["msg_upgradebroke"] = "Przedmiot się zniszczył",
            ["inventory_full"] = "Ekwipunek pełny", ["biome_swamp"] = "Bagna", ["biome_meadows"] = "Łąki"
        }
    };

    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new();
    private string m_language = "English";

    /// <summary>
    /// A new instance here has no words until SetupLanguage runs, so Localize leaves every token as
    /// it is; the game's instance loads a language when it is created.
    /// </summary>
    public static Localization instance => m_instance ??= new Localization();

    public bool SetupLanguage(string language)
    {
        if (!Languages.TryGetValue(language, out Dictionary<string, string> words)) return false;
        m_language = language;
        m_translations.Clear();
        foreach (var word in words) AddWord(word.Key, word.Value);
        return true;
    }

    private void AddWord(string key, string value) => m_translations[key] = value;

    public string GetSelectedLanguage() => m_language;

    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)",
        match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
    public GameObject m_tooltipPrefab;

    /// <summary>
    /// anchor and offset are ignored here; the game keeps them to place the tooltip.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 offset = default)
    {
        m_topic = topic;
        m_text = text;
    }
}

[Serializable]
public class DropTable
{
    public List<DropData> m_drops = new();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    /// <summary>Rolls the table: a count between the bounds, weighted picks, each picked stack sized in its range.</summary>
    public List<(GameObject Item, int Stack)> GetDropList()
    {
        var result = new List<(GameObject, int)>();
        if (UnityEngine.Random.value >= m_dropChance) return result;
        var pool = new List<DropData>(m_drops);
        int rolls = m_dropMin + (int)(UnityEngine.Random.value * (m_dropMax - m_dropMin + 1));
        for (int roll = 0; roll < rolls && pool.Count > 0; roll++)
        {
            float pick = UnityEngine.Random.value * pool.Sum(drop => drop.m_weight);
            DropData chosen = pool.FirstOrDefault(drop => (pick -= drop.m_weight) < 0f);
            if (!chosen.m_item) chosen = pool[pool.Count - 1];
            if (m_oneOfEach) pool.Remove(chosen);
            int stack = chosen.m_stackMin + (int)(UnityEngine.Random.value * (chosen.m_stackMax - chosen.m_stackMin + 1));
            if (stack > 0) result.Add((chosen.m_item, stack));
        }
        return result;
    }
}

public class Container : MonoBehaviour
{
    public DropTable m_defaultItems = new();
    public int m_width = 4;
    public int m_height = 2;
    private ZNetView m_nview;
    private Inventory m_inventory;

    /// <summary>The owner fills a new chest once; the flag goes on after the items are in.</summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // The inventory always starts empty here; the game also loads the chest's saved items from
        // its ZDO.
        m_inventory = new Inventory("Chest", null, m_width, m_height);
        if (!m_nview.IsOwner() || m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems)) return;
        AddDefaultItems();
        m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
    }

    public Inventory GetInventory() => m_inventory;

    public void AddDefaultItems()
    {
        foreach (var (item, stack) in m_defaultItems.GetDropList())
        {
            ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = item;
            data.m_stack = stack;
            m_inventory.AddItem(data);
        }
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new();
    public float m_spawnYOffset = 0.5f;

    /// <summary>The game calls this when the object's health runs out: the table's loot lands at it.</summary>
    public void OnDestroyed()
    {
        foreach (var (item, stack) in m_dropWhenDestroyed.GetDropList())
        {
            GameObject drop = UnityEngine.Object.Instantiate(item, transform.position + new Vector3(0f, m_spawnYOffset, 0f), Quaternion.identity);
            drop.GetComponent<ItemDrop>().m_itemData.m_stack = stack;
            ItemDrop.OnCreateNew(drop, false);
        }
    }
}
