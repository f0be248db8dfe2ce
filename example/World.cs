/*
 * The host's part: a small world on the stand-ins (an upgrade forge with its completion effects, a
 * Swamp sword and armour whose recipes take the game's idols, their materials and trophies, the
 * eight tiers of idols, a local player at the forge and the inventory screen), and the plug-in
 * loaded the way BepInEx's chainloader loads it.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;
using ItemType = ItemDrop.ItemData.ItemType;

namespace ForgeOfDestiny.Example;

public sealed class World
{
    public readonly GameObject Prefabs = new("Prefabs");
    public ObjectDB ObjectDB;
    public ZNetScene Scene;
    public ZNet Net;
    public ZoneSystem Zones;
    public CraftingStation Forge;
    public Player Player;
    public InventoryGui Gui;

    /// <summary>Points BepInEx at the game folder, sets the graphics device and loads the plug-in.</summary>
    public static BaseUnityPlugin LoadPlugin(string gameFolder, bool headless = false)
    {
        Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
        Paths.PluginPath = Path.Combine(gameFolder, "BepInEx", "plugins");
        SystemInfo.graphicsDeviceType = headless ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        return Chainloader.LoadPlugin(typeof(ForgeOfDestinyPlugin));
    }

    /// <summary>
    /// Starts a world as the game does: network (a single player server unless the caller sets it
    /// up otherwise), prefab registries, the forge and, except on a dedicated server, the player and the screen.
    /// </summary>
    public static World Build(System.Action<ZNet> network = null)
    {
        Localization.instance.SetupLanguage("English");
        var world = new World();
        world.Prefabs.SetActive(false);
        world.Net = Inactive<ZNet>("ZNet");
        network?.Invoke(world.Net);
        world.Net.gameObject.SetActive(true);
        world.Zones = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        world.ObjectDB = Inactive<ObjectDB>("ObjectDB");
        world.Scene = Inactive<ZNetScene>("ZNetScene");

        world.Item("Iron", "Iron", ItemType.Material, stack: 300);
        world.Item("Wood", "Wood", ItemType.Material, stack: 300);
        world.Item("TrophyDraugr", "Draugr trophy", ItemType.Trophy, stack: 20);
        world.Item("TrophyLeech", "Leech trophy", ItemType.Trophy, stack: 20);
        world.Item("Hammer", "Hammer", ItemType.Tool);
        for (int tier = 0; tier < 8; tier++)
        {
            world.Idol($"Upgrader{tier}Weapon", $"Battle idol {tier}");
            world.Idol($"Upgrader{tier}Armor", $"Protection idol {tier}");
        }
        world.Recipe(world.Item("SwordIron", "Iron sword", ItemType.OneHandedWeapon, quality: 30), "Upgrader2Weapon");
        world.Recipe(world.Item("ArmorIronChest", "Iron chest", ItemType.Chest, quality: 30), "Upgrader2Armor");

        GameObject forge = world.Prefab("forge");
        forge.GetComponent<ZNetView>().m_placedID = new ZDOID(0, 1);
        CraftingStation station = forge.AddComponent<CraftingStation>();
        station.m_name = "$piece_forge";
        station.m_upgrader = true;
        station.m_useDistance = 3f;
        station.m_craftItemDoneEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = world.Effect("fx_UpgradeStation_Success") } };
        station.m_craftItemDoneFailEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = world.Effect("fx_UpgradeStation_Fail") } };
        foreach (Recipe recipe in world.ObjectDB.m_recipes) recipe.m_craftingStation = station;

        world.ObjectDB.gameObject.SetActive(true);
        world.Scene.gameObject.SetActive(true);
        world.Forge = Object.Instantiate(station, new Vector3(1f, 0f, 0f), Quaternion.identity);
        if (world.Net.IsDedicated()) return world;
        world.Player = Inactive<Player>("Player");
        world.Player.gameObject.AddComponent<ZNetView>();
        world.Player.gameObject.SetActive(true);
        Player.m_localPlayer = world.Player;
        world.Player.SetCraftingStation(world.Forge);
        world.Gui = new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
        return world;
    }

    private static T Inactive<T>(string name) where T : Component
    {
        var holder = new GameObject(name);
        holder.SetActive(false);
        return holder.AddComponent<T>();
    }

    /// <summary>A networked prefab, kept under the inactive prefab root so it never wakes itself.</summary>
    public GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(Prefabs.transform, false);
        prefab.AddComponent<ZNetView>();
        Scene.m_prefabs.Add(prefab);
        return prefab;
    }

    public GameObject Item(string name, string displayName, ItemType type, int quality = 1, int stack = 1)
    {
        GameObject prefab = Prefab(name);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = displayName, m_description = displayName + ".", m_itemType = type, m_maxQuality = quality,
            m_maxStackSize = stack, m_upgradeChance = 0.8f, m_icons = new[] { Icon(new Color32(150, 110, 70, 255)) }
        };
        ObjectDB.m_items.Add(prefab);
        return prefab;
    }

    /// <summary>A game idol: its model's engraving glows through the upgradestatuette_e emission map.</summary>
    private void Idol(string name, string displayName)
    {
        GameObject idol = Item(name, displayName, ItemType.Material, stack: 50);
        idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Icon(new Color32(125, 179, 179, 255)) };
        var glow = new Material { name = "upgradestatuette" };
        glow.SetColor(Shader.PropertyToID("_EmissionColor"), new Color(0.2f, 0.8f, 0.8f));
        glow.SetTexture(Shader.PropertyToID("_EmissionMap"), new Texture2D(1, 1) { name = "upgradestatuette_e" });
        idol.AddComponent<MeshRenderer>().sharedMaterials = new[] { glow };
    }

    /// <summary>
    /// A recipe at the forge: iron each level, wood to craft, and one idol per upgrade. The forge, an
    /// upgrader station, charges only the idol; the plug-in adds a share of the iron and trophies.
    /// </summary>
    public Recipe Recipe(GameObject item, string idol)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.name;
        recipe.m_item = item.GetComponent<ItemDrop>();
        recipe.m_resources = new[]
        {
            Requirement("Iron", 20, 10), Requirement("Wood", 4, 0),
            new Piece.Requirement { m_resItem = Find(idol), m_amount = 0, m_amountPerLevel = 1, m_upgraderResource = true }
        };
        ObjectDB.m_recipes.Add(recipe);
        return recipe;
    }

    public Piece.Requirement Requirement(string item, int amount, int perLevel) =>
        new() { m_resItem = Find(item), m_amount = amount, m_amountPerLevel = perLevel };

    public ItemDrop Find(string item) => ObjectDB.m_items.First(prefab => prefab.name == item).GetComponent<ItemDrop>();

    /// <summary>A completion effect: a light and a lightning particle system with its own material.</summary>
    private GameObject Effect(string name)
    {
        GameObject effect = Prefab(name);
        new GameObject("Light").AddComponent<Light>().transform.SetParent(effect.transform, false);
        var lightning = new GameObject("Lighting");
        lightning.transform.SetParent(effect.transform, false);
        lightning.AddComponent<ParticleSystem>();
        var spark = new Material { name = "spark" };
        spark.SetColor(Shader.PropertyToID("_Color"), new Color(0.3f, 0.5f, 1f));
        lightning.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { spark };
        return effect;
    }

    private static Sprite Icon(Color32 ink)
    {
        var texture = new Texture2D(8, 8);
        texture.SetPixels32(Enumerable.Range(0, 64).Select(index => index % 3 == 0 ? ink : new Color32(60, 50, 40, 255)).ToArray());
        return Sprite.Create(texture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
    }

    /// <summary>Puts items into the player's inventory, as picking them up would.</summary>
    public ItemDrop.ItemData Give(string prefab, int stack = 1, int quality = 1) =>
        Player.GetInventory().AddItem(prefab, stack, quality, 0, 0, "", new Vector2i(-1, -1), false, true, true);

    public static void Frames(int count, float seconds = 0.1f)
    {
        for (int frame = 0; frame < count; frame++) Host.RunFrame(seconds);
    }

    /// <summary>Runs frames, ten milliseconds apart so the network can answer, until done or out of frames.</summary>
    public static bool FramesUntil(System.Func<bool> done, int count = 300)
    {
        for (int frame = 0; frame < count && !done(); frame++)
        {
            Host.RunFrame(0.1f);
            System.Threading.Thread.Sleep(10);
        }
        return done();
    }

    /// <summary>At the forge: opens the screen, selects the item on the upgrade tab and presses craft.</summary>
    public void PressUpgrade(ItemDrop.ItemData item)
    {
        if (!InventoryGui.IsVisible()) Gui.Show();
        Gui.OnTabUpgradePressed();
        Select(item);
        Gui.m_craftButton.onClick.Invoke();
    }

    /// <summary>Clicks the item's entry in the open tab's list.</summary>
    public void Select(ItemDrop.ItemData item)
    {
        Gui.m_availableRecipes.Find(entry => entry.ItemData == item).InterfaceElement.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Frames(1);
    }
}
