/*
 * Jobs 5 (Ward Idol protection), 6 (Ward Idol items: registration, look, names) and 7 (bonus idol
 * drops), then the loot odds they rest on.
 */
using System;
using System.IO;
using System.Linq;
using ForgeOfDestiny.Drops;
using ForgeOfDestiny.Example;
using HarmonyLib;
using StbImageWriteSharp;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ForgeOfDestiny.Tests;

/// <summary>
/// Checks Ward Idol registration, look and names, protected failures and bonus drops through
/// sessions, then calls the probability helpers directly.
/// </summary>
public class WardTests
{
    /// <summary>
    /// The eight tiered prefabs; the registration test also checks the untiered FOD_WardIdol.
    /// </summary>
    private static readonly string[] TierPrefabs =
    {
        "FOD_WardIdolWooden", "FOD_WardIdolBronze", "FOD_WardIdolIron", "FOD_WardIdolSilver",
        "FOD_WardIdolBlackMetal", "FOD_WardIdolBlackMarble", "FOD_WardIdolFlametal", "FOD_WardIdolBloodgold"
    };

    /// <summary>
    /// The _EmissionColor of the item's first shared material.
    /// </summary>
    private static Color Emission(GameObject item) =>
        item.GetComponent<MeshRenderer>().sharedMaterials[0].GetColor(Shader.PropertyToID("_EmissionColor"));

    /// <summary>
    /// The first pixel of the item's icon texture.
    /// </summary>
    private static Color32 Pixel(GameObject item) =>
        item.GetComponent<ItemDrop>().m_itemData.GetIcon().texture.GetPixels32()[0];

    [Fact]
    public void WorldStartRegistersEveryTierOnceInBothRegistries()
    {
        using var session = new Session();
        World world = session.World;
        // Each prefab must be the same object in both ObjectDB and ZNetScene, typed as a material
        // and stacking to 50.
        foreach (string prefab in TierPrefabs.Append("FOD_WardIdol"))
        {
            GameObject item = world.ObjectDB.GetItemPrefab(prefab);
            Assert.NotNull(item);
            Assert.Same(item, world.Scene.GetPrefab(prefab));
            Assert.Equal(ItemDrop.ItemData.ItemType.Material, item.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType);
            Assert.Equal(50, item.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        }
        Assert.Equal("$fod_ward_2", world.ObjectDB.GetItemPrefab("FOD_WardIdolIron").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        Assert.Equal("$fod_ward_idol", world.ObjectDB.GetItemPrefab("FOD_WardIdol").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        // Running UpdateRegisters again must not add the items a second time.
        int count = world.ObjectDB.m_items.Count;
        AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(world.ObjectDB, null);
        Assert.Equal(count, world.ObjectDB.m_items.Count);

        // Both holders are activated only after their lists are set, so Awake sees the foreign
        // object carrying a tier's name, and exactly one collision line must be logged.
        var foreign = new GameObject("FOD_WardIdolIron");
        var database = new GameObject("OtherObjectDB");
        database.SetActive(false);
        database.AddComponent<ObjectDB>().m_items = new() { foreign };
        database.SetActive(true);
        var scene = new GameObject("OtherScene");
        scene.SetActive(false);
        scene.AddComponent<ZNetScene>().m_prefabs = new() { foreign };
        scene.SetActive(true);
        Assert.Single(session.Log.Split('\n'), line => line.Contains("Prefab ID collision for FOD_WardIdolIron."));
    }

    [Fact]
    public void TiersTakeTheirAccentAndARecolouredOrSuppliedIcon()
    {
        // Writes the test icons into an icons folder beside the plug-in assembly: a 2x1 RGBA PNG
        // for silver and a file that is not an image for wooden.
        string icons = Path.Combine(Path.GetDirectoryName(typeof(ForgeOfDestinyPlugin).Assembly.Location), "icons");
        Directory.CreateDirectory(icons);
        var png = new MemoryStream();
        new ImageWriter().WritePng(new byte[] { 255, 0, 0, 255, 0, 0, 255, 255 }, 2, 1, ColorComponents.RedGreenBlueAlpha, png);
        File.WriteAllBytes(Path.Combine(icons, "FOD_WardIdolSilver.png"), png.ToArray());
        File.WriteAllText(Path.Combine(icons, "FOD_WardIdolWooden.png"), "not a picture");
        // The finally block deletes the folder so later sessions load without these icons.
        try
        {
            using var session = new Session();
            ObjectDB database = session.World.ObjectDB;
            Color iron = Emission(database.GetItemPrefab("FOD_WardIdolIron"));
            // Iron's accent, rounded to three places, is (0.8, 0.48, 0.12) and bronze's green is
            // above 0.75, while the base Upgrader2Armor keeps a green of 0.8.
            Assert.Equal((0.8f, 0.48f, 0.12f), ((float)Math.Round(iron.r, 3), (float)Math.Round(iron.g, 3), (float)Math.Round(iron.b, 3)));
            Assert.True(Emission(database.GetItemPrefab("FOD_WardIdolBronze")).g > 0.75f);
            Assert.Equal(0.8f, Emission(database.GetItemPrefab("Upgrader2Armor")).g, 3);

            // Generated icons are recoloured. Iron's first pixel has red above green above blue,
            // bronze's red differs from the base icon's, and bloodgold's pixel is (241, 233, 191).
            Color32 gold = Pixel(database.GetItemPrefab("FOD_WardIdolIron"));
            Assert.True(gold.r > gold.g && gold.g > gold.b, $"{gold.r} {gold.g} {gold.b}");
            Assert.NotEqual(Pixel(database.GetItemPrefab("Upgrader2Armor")).r, Pixel(database.GetItemPrefab("FOD_WardIdolBronze")).r);
            Color32 cream = Pixel(database.GetItemPrefab("FOD_WardIdolBloodgold"));
            Assert.Equal((241, 233, 191), (cream.r, cream.g, cream.b));
            // The supplied PNG replaces silver's icon at its own size. The unreadable wooden file
            // logs an error, and wooden keeps a recoloured icon whose red matches iron's.
            Sprite supplied = database.GetItemPrefab("FOD_WardIdolSilver").GetComponent<ItemDrop>().m_itemData.GetIcon();
            Assert.Equal((2, 1, (byte)255), (supplied.texture.width, supplied.texture.height, supplied.texture.GetPixels32()[0].r));
            Assert.Contains("Could not load ward icon / nie udało się wczytać ikony: ", session.Log);
            Assert.Equal(gold.r, Pixel(database.GetItemPrefab("FOD_WardIdolWooden")).r);
        }
        finally
        {
            Directory.Delete(icons, true);
        }

        // A headless session does no recolouring: iron shares the base icon sprite and keeps the
        // base green emission.
        using var headless = new Session(headless: true);
        GameObject plain = headless.World.ObjectDB.GetItemPrefab("FOD_WardIdolIron");
        Assert.Same(headless.World.Find("Upgrader2Armor").m_itemData.GetIcon(), plain.GetComponent<ItemDrop>().m_itemData.GetIcon());
        Assert.Equal(0.8f, Emission(plain).g, 3);
    }

    [Fact]
    public void NamesFollowTheLanguage()
    {
        using var session = new Session();
        Assert.Equal("Iron Ward Idol", Localization.instance.Localize("$fod_ward_2"));
        Assert.StartsWith("Iron Ward Idol. Protects gear", Localization.instance.Localize("$fod_ward_2_description"));
        // After switching to Polish the same keys resolve to Polish text, and the untiered idol
        // has its own name.
        Localization.instance.SetupLanguage("Polish");
        Assert.Equal("Żelazny Posążek Ocalenia", Localization.instance.Localize("$fod_ward_2"));
        Assert.StartsWith("Żelazny Posążek Ocalenia. Chroni sprzęt", Localization.instance.Localize("$fod_ward_2_description"));
        Assert.Equal("Dawny Posążek Ocalenia", Localization.instance.Localize("$fod_ward_idol"));
    }

    /// <summary>
    /// The protection toggle sits on the last requirement slot.
    /// </summary>
    private static Toggle WardToggle(InventoryGui gui) =>
        gui.m_recipeRequirementList[^1].transform.Find("ForgeOfDestiny.ProtectionSlot").GetComponent<Toggle>();

    [Fact]
    public void AWardProtectsAFailedUpgradeAndSpendsOnlyTheIdols()
    {
        using var session = new Session();
        World world = session.World;
        // Two idols are needed per protected failure, so with one idol the counter reads 1/2 and
        // the toggle will not stay on.
        session.Set("WardIdol", "WardIdolsPerProtectedFailure", 2);
        world.Find("SwordIron").m_itemData.m_shared.m_upgradeChance = 0f;
        ItemDrop.ItemData sword = world.Give("SwordIron", quality: 4);
        sword.m_durability = 123f;
        world.Give("Iron", 40);
        world.Give("Upgrader2Weapon", 2);
        world.Give("TrophyDraugr", 2);
        world.Give("FOD_WardIdolIron", 1);
        world.Gui.Show();
        World.Frames(2);
        Toggle ward = WardToggle(world.Gui);
        Assert.Same(world.ObjectDB.GetItemPrefab("FOD_WardIdolIron").GetComponent<ItemDrop>().m_itemData.GetIcon(),
            ward.transform.Find("Slot graphics/Ward Idol").GetComponent<Image>().sprite);
        Assert.Equal("1/2", ward.GetComponentsInChildren<TMPro.TMP_Text>(true).Single(text => text.name == "Ward count").text);
        ward.isOn = true;
        Assert.False(ward.isOn);

        // With three idols the toggle stays on. The failed roll keeps quality 4 and durability 123
        // with no damage, spends 2 ward idols (1 left) and leaves 40 iron, 2 idols and 2 trophies.
        world.Give("FOD_WardIdolIron", 2);
        World.Frames(1);
        ward.isOn = true;
        Assert.True(ward.isOn);
        world.PressUpgrade(sword);
        World.Frames(30);
        Assert.Equal((4, 123f, false), (sword.m_quality, sword.m_durability, sword.m_customData.ContainsKey("ForgeOfDestiny.Damaged")));
        Assert.Equal("The Ward Idol protected your item!", session.Player.m_messages.Last());
        Assert.Equal((1, 40, 2, 2), (session.Inventory.CountItems("$fod_ward_2"), session.Inventory.CountItems("Iron"),
            session.Inventory.CountItems("Battle idol 2"), session.Inventory.CountItems("Draugr trophy")));
        // Checks the colour of the light under the failure effect's clone.
        Light light = UnityEngine.Object.FindObjectsOfType<Light>().Single(item => item.transform.parent.name == "fx_UpgradeStation_Fail(Clone)");
        Assert.Equal((1f, 0.6f, 0.15f), (light.color.r, (float)Math.Round(light.color.g, 3), (float)Math.Round(light.color.b, 3)));

        // Second round: a sure success with the ward on at one idol per failure. The normal costs
        // are paid (38 iron, 1 idol left) and the ward idol is not spent.
        world.Find("SwordIron").m_itemData.m_shared.m_upgradeChance = 1f;
        session.Set("Forge", "DoubleUpgradeChance", 0);
        session.Set("WardIdol", "WardIdolsPerProtectedFailure", 1);
        World.Frames(1);
        WardToggle(world.Gui).isOn = true;
        world.PressUpgrade(sword);
        World.Frames(30);
        Assert.Equal(5, sword.m_quality);
        Assert.Equal((1, 38, 1), (session.Inventory.CountItems("$fod_ward_2"), session.Inventory.CountItems("Iron"), session.Inventory.CountItems("Battle idol 2")));
    }

    [Fact]
    public void WithoutTheWardAFailureDamagesAsUsual()
    {
        using var session = new Session();
        World world = session.World;
        world.Find("SwordIron").m_itemData.m_shared.m_upgradeChance = 0f;
        ItemDrop.ItemData sword = world.Give("SwordIron", quality: 4);
        world.Give("Iron", 40);
        world.Give("Upgrader2Weapon", 2);
        world.Give("TrophyDraugr", 2);
        // The toggle is never switched on, so all three ward idols remain, the sword is damaged
        // and the normal iron is spent.
        world.Give("FOD_WardIdolIron", 3);
        world.PressUpgrade(sword);
        World.Frames(30);
        Assert.True(sword.m_customData.ContainsKey("ForgeOfDestiny.Damaged"));
        Assert.Equal((3, 38), (session.Inventory.CountItems("$fod_ward_2"), session.Inventory.CountItems("Iron")));
    }

    /// <summary>
    /// A one-entry drop table with weight 1 and the given stack range.
    /// </summary>
    private static DropTable Table(string idol, int stackMin = 1, int stackMax = 1, bool dontScale = false) => new()
    {
        m_drops = new() { new DropTable.DropData { m_item = GameObject(idol), m_weight = 1f, m_stackMin = stackMin, m_stackMax = stackMax, m_dontScale = dontScale } }
    };

    /// <summary>
    /// Uses the world's prefab when an ObjectDB exists; otherwise a bare object with that name
    /// serves the tests that only do the maths.
    /// </summary>
    private static GameObject GameObject(string name) => ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : new GameObject(name);

    /// <summary>
    /// Builds the object inactive, adds a ZNetView first, runs the setup, then activates it so
    /// Awake sees the configured component.
    /// </summary>
    private static T Placed<T>(Action<T> setup) where T : Component
    {
        var holder = new GameObject(typeof(T).Name);
        holder.SetActive(false);
        holder.AddComponent<ZNetView>();
        T part = holder.AddComponent<T>();
        setup(part);
        holder.SetActive(true);
        return part;
    }

    [Fact]
    public void ChestsAndDestroyedObjectsRollABonusWardOncePerObject()
    {
        using var session = new Session();
        session.Set("WardIdol", "WardIdolDropMultiplier", 2);
        // At multiplier 2 a chest whose table holds the idol gets one ward idol besides its
        // regular protection idol.
        Container chest = Placed<Container>(container => container.m_defaultItems = Table("Upgrader2Armor"));
        Assert.Equal(1, chest.GetInventory().CountItems("$fod_ward_2"));
        Assert.Equal(1, chest.GetInventory().CountItems("Protection idol 2"));

        DropOnDestroyed rock = Placed<DropOnDestroyed>(drop => drop.m_dropWhenDestroyed = Table("Upgrader2Armor"));
        // Destroying the same object twice yields only one ward drop.
        rock.OnDestroyed();
        rock.OnDestroyed();
        Assert.Single(ItemDrop.s_instances, item => item.name == "FOD_WardIdolIron(Clone)");

        // A multiplier of 0, or the drop service turned off, gives a chest no ward idol.
        session.Set("WardIdol", "WardIdolDropMultiplier", 0);
        Assert.Equal(0, Placed<Container>(container => container.m_defaultItems = Table("Upgrader2Armor")).GetInventory().CountItems("$fod_ward_2"));
        session.Set("WardIdol", "WardIdolDropMultiplier", 2);
        session.Set("Drops", "EnableDropService", false);
        Assert.Equal(0, Placed<Container>(container => container.m_defaultItems = Table("Upgrader2Armor")).GetInventory().CountItems("$fod_ward_2"));
    }

    /// <summary>
    /// The bonus chance for the iron ward from a table rolled once.
    /// </summary>
    private static double Chance(DropTable table, float? resourceRate) =>
        WardDropRules.GetBonuses(table, 1, resourceRate).Single(bonus => bonus.Prefab == "FOD_WardIdolIron").Chance;

    [Fact]
    public void WardChancesCountOnlyStacksThatDropSomething()
    {
        // A stack of 1 to 1 without a rate gives 0.5. A stack of 0 to 3 gives 1/3, a reversed 3 to
        // 1 gives 0.5, and 0 to 0, zero rolls, or a table without an idol give no bonus at all.
        Assert.Equal(0.5, Chance(Table("Upgrader2Armor"), null), 6);
        Assert.Equal(1 / 3d, Chance(Table("Upgrader2Armor", 0, 3, dontScale: true), 1f), 6);
        Assert.Equal(0.5, Chance(Table("Upgrader2Armor", 3, 1, dontScale: true), 1f), 6);
        Assert.Empty(WardDropRules.GetBonuses(Table("Upgrader2Armor", 0, 0, dontScale: true), 1, 1f));
        Assert.Empty(WardDropRules.GetBonuses(Table("Upgrader2Armor"), 0, null));
        Assert.Empty(WardDropRules.GetBonuses(Table("Iron"), 1, null));
    }

    [Fact]
    public void AppearanceOddsWithAndWithoutReplacement()
    {
        // 0.625 is the mean of 1/2 for one draw and 3/4 for two draws with replacement; a fourth
        // argument of 0.5 halves it to 0.3125.
        Assert.Equal(0.625, WeightedLootProbability.Appearance(new[] { (1d, true), (1d, false) }, 1, 2, 1, false), 6);
        Assert.Equal(0.3125, WeightedLootProbability.Appearance(new[] { (1d, true), (1d, false) }, 1, 2, 0.5, false), 6);
        // Without replacement, from weights 1, 1 and 2, two draws miss the target with 1/4 × 2/3 +
        // 1/2 × 1/2 = 5/12, which gives 7/12.
        Assert.Equal(7 / 12d, WeightedLootProbability.Appearance(new[] { (1d, true), (1d, false), (2d, false) }, 2, 2, 1, true), 6);
        Assert.Equal(1, WeightedLootProbability.Appearance(new[] { (1d, true), (1d, false) }, 2, 5, 1, true), 6);
        // A zero-weight target is certain once the other entry has been drawn without replacement,
        // and all-zero weights give 1. A negative weight, a minimum above the maximum, or NaN give
        // 0.
        Assert.Equal(1, WeightedLootProbability.Appearance(new[] { (0d, true), (1d, false) }, 2, 2, 1, true), 6);
        Assert.Equal(0, WeightedLootProbability.Appearance(new[] { (0d, true), (1d, false) }, 2, 2, 1, false), 6);
        Assert.Equal(1, WeightedLootProbability.Appearance(new[] { (0d, true), (0d, false) }, 1, 1, 1, false), 6);
        Assert.Equal(0, WeightedLootProbability.Appearance(new[] { (-1d, true) }, 1, 1, 1, false));
        Assert.Equal(0, WeightedLootProbability.Appearance(new[] { (1d, true) }, 2, 1, 1, false));
        Assert.Equal(0, WeightedLootProbability.Appearance(new[] { (1d, true) }, 1, 1, double.NaN, false));
        Assert.Equal(0.625, WeightedLootProbability.WardChance(0.5, 0.75, 1), 6);
        Assert.Equal(1, WeightedLootProbability.WardChance(1, 1, 3));
    }

    [Fact]
    public void GroundOddsDrawOncePerResourceRateWithAFractionalLastDraw()
    {
        var entries = new[] { (1d, 0d, 1d), (3d, 0d, 0d) };
        // At rate 2 the result is 1 - 0.75^4, and 0.4375 at rate 1.5 equals 1 - 0.75^2; rates of 1
        // and 0 give 0.
        Assert.Equal(0.4375, WeightedLootProbability.GroundAppearance(entries, 4, 4, 1, false, 1.5f), 6);
        Assert.Equal(1 - Math.Pow(0.75, 4), WeightedLootProbability.GroundAppearance(entries, 4, 4, 1, false, 2f), 6);
        Assert.Equal(0, WeightedLootProbability.GroundAppearance(entries, 4, 4, 1, false, 1f), 6);
        Assert.Equal(0, WeightedLootProbability.GroundAppearance(entries, 4, 4, 1, false, 0f));
        Assert.Equal(0.5, WeightedLootProbability.GroundAppearance(new[] { (1d, 1d, 0d), (1d, 0d, 0d) }, 1, 1, 1, false, 1f), 6);
    }
}
