/*
 * Defines the ward idol tiers and puts a clone of each into the game's item and network
 * registries. Each clone is built once from its tier's native protection idol, retinted, given its
 * own item data and cached, so the ObjectDB and ZNetScene patches both add the same object.
 * Localization words are added after every successful language setup. Initialize must run first,
 * because the settings, logger and icon loader it stores are used throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ForgeOfDestiny.Costs;
using ForgeOfDestiny.Networking;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ForgeOfDestiny.Items
{
    internal static class WardIdol
    {
        // Former single-tier name; still registered so existing items keep loading.
        internal const string LegacyPrefab = "FOD_WardIdol";
        private const string LegacyName = "fod_ward_idol";
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _amount;
        private static ManualLogSource _logger;
        private static WardIcons _icons;

        internal static bool Enabled => _enabled.Value;
        internal static int RequiredAmount => _amount.Value;

        /// <summary>
        /// A delegate to Localization's AddWord(string, string) overload, looked up by reflection
        /// once when the class is first used.
        /// </summary>
        private static readonly System.Action<Localization, string, string> AddWord =
            AccessTools.MethodDelegate<System.Action<Localization, string, string>>(
                AccessTools.Method(typeof(Localization), "AddWord", new[] { typeof(string), typeof(string) }));

        internal static void Initialize(ConfigFile config, ManualLogSource logger, string pluginDirectory)
        {
            _logger = logger;
            _icons = new WardIcons(pluginDirectory, logger);
            _enabled = ForgeSettings.Bind(config, "WardIdol", "EnableWardIdol", true, "Allow the forge to use Ward Idols. Zezwala na używanie Posążków Ocalenia w kuźni.");
            // The accepted range keeps the cost per protected failure at 1 or more.
            _amount = ForgeSettings.Bind(config, "WardIdol", "WardIdolsPerProtectedFailure", 1, new ConfigDescription("Ward Idols consumed on a protected failure. Liczba Posążków Ocalenia zużywanych przy chronionej porażce.", new AcceptableValueRange<int>(1, int.MaxValue)));
        }

        internal static IReadOnlyList<WardTier> Tiers { get; } = new[]
        {
            new WardTier(0, "Wooden", "Drewniany Posążek Ocalenia"),
            new WardTier(1, "Bronze", "Brązowy Posążek Ocalenia", new Color(0.16f, 1f, 0.34f),
                WardIconFinish.Bronze),
            new WardTier(2, "Iron", "Żelazny Posążek Ocalenia"),
            new WardTier(3, "Silver", "Srebrny Posążek Ocalenia"),
            new WardTier(4, "Black Metal", "Posążek Ocalenia z czarnego metalu"),
            new WardTier(5, "Black Marble", "Posążek Ocalenia z czarnego marmuru"),
            new WardTier(6, "Flametal", "Posążek Ocalenia z ognometalu"),
            new WardTier(7, "Bloodgold", "Posążek Ocalenia z krwawego złota", new Color(0.76f, 0.2f, 1f),
                WardIconFinish.Bloodgold)
        };
        /// <summary>
        /// Both native idols of a tier, Upgrader{n}Weapon and Upgrader{n}Armor, lead to the same
        /// ward tier. Each native tier number appears once, so the keys never clash.
        /// </summary>
        private static readonly Dictionary<string, WardTier> ByNativeIdol = Tiers
            .SelectMany(tier => new[] { new { Prefab = tier.BattleIdol, Tier = tier }, new { Prefab = tier.ProtectionIdol, Tier = tier } })
            .ToDictionary(value => value.Prefab, value => value.Tier, StringComparer.Ordinal);
        /// <summary>
        /// The legacy prefab counts as a ward for IsWard. However, Matches compares against a
        /// tier's own prefab, so a legacy idol never satisfies any tier.
        /// </summary>
        private static readonly HashSet<string> WardPrefabs = new HashSet<string>(Tiers
            .Select(tier => tier.Prefab).Append(LegacyPrefab), StringComparer.Ordinal);
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private static readonly HashSet<string> ReportedCollisions = new HashSet<string>(StringComparer.Ordinal);
        private static Transform _holder;

        internal static bool IsWard(ItemDrop.ItemData item) => WardPrefabs.Contains(ItemRecipes.GetPrefabName(item));
        internal static bool Matches(ItemDrop.ItemData item, WardTier tier) =>
            ItemRecipes.GetPrefabName(item) == tier.Prefab && !DamagedItem.IsMarked(item);
        /// <summary>
        /// Takes the recipe's first requirement flagged as an upgrader resource and looks up its
        /// item by game object name. It returns null when the recipe, that requirement or its item
        /// is missing, or when the item is not a native idol.
        /// </summary>
        internal static WardTier ForRecipe(Recipe recipe) =>
            recipe?.m_resources?.FirstOrDefault(requirement => requirement != null && requirement.m_upgraderResource)?
                .m_resItem is { } catalyst && catalyst && ByNativeIdol.TryGetValue(catalyst.gameObject.name, out var tier)
                ? tier : null;

        /// <summary>
        /// Sums matching stacks in a long and clamps the total to int.MaxValue so it cannot wrap.
        /// Damaged idols and empty or negative stacks are skipped.
        /// </summary>
        internal static int Count(Inventory inventory, WardTier tier)
        {
            var count = 0L;
            foreach (var item in inventory.GetAllItems())
                if (item.m_stack > 0 && Matches(item, tier)) count += item.m_stack;
            return (int)Math.Min(int.MaxValue, count);
        }

        internal static string MissingMessage(WardTier tier) =>
            DamagedItem.Localize(tier == null
                    ? "This recipe has no compatible Ward Idol."
                    : "This protection requires " + tier.LocalizedName() + ".",
                tier == null
                    ? "Ta receptura nie ma pasującego Posążka Ocalenia."
                    : "Do ochrony potrzebujesz przedmiotu " + tier.LocalizedName() + ".");

        internal static void NotifyUsed(Player player) => player.Message(
            MessageHud.MessageType.Center, DamagedItem.Localize("The Ward Idol protected your item!", "Posążek Ocalenia ochronił przedmiot!"));

        /// <summary>
        /// Each tier is cloned from its protection idol. The legacy prefab takes the tier 2 battle
        /// idol's look and no tier, so it keeps that item's model colours and icon.
        /// </summary>
        internal static void AddPrefabs(List<GameObject> prefabs, List<GameObject> additionalPrefabs = null)
        {
            foreach (var tier in Tiers) RegisterPrefab(prefabs, additionalPrefabs, tier.Prefab, tier.ProtectionIdol, tier.NameKey, tier);
            RegisterPrefab(prefabs, additionalPrefabs, LegacyPrefab, Tiers[2].BattleIdol, LegacyName);
        }

        /// <summary>
        /// Entries are matched by stable name hash. If an entry with that hash already exists, the
        /// call stops: when it is this clone, that avoids adding it twice, and any other object is
        /// a collision, reported once per name. Otherwise the clone is built on first need, cached
        /// and added, so the second registry receives the same object. Nothing is added when the
        /// appearance prefab, its ItemDrop or its ZNetView is missing.
        /// </summary>
        private static void RegisterPrefab(List<GameObject> prefabs, List<GameObject> additionalPrefabs,
            string name, string appearancePrefab, string nameKey, WardTier tier = null)
        {
            var hash = name.GetStableHashCode();
            var existing = FindByHash(prefabs, hash) ?? FindByHash(additionalPrefabs, hash);
            Prefabs.TryGetValue(name, out var stored);
            if (existing)
            {
                if (existing != stored && ReportedCollisions.Add(name))
                    _logger.LogError("Prefab ID collision for " + name + ". Konflikt identyfikatora prefabrykatu " + name + ".");
                return;
            }
            if (!stored)
            {
                var appearance = prefabs.Find(prefab => prefab && prefab.name == appearancePrefab);
                // Falls back to the live ObjectDB when the given list lacks the appearance prefab.
                if (!appearance && ObjectDB.instance) appearance = ObjectDB.instance.GetItemPrefab(appearancePrefab);
                if (!appearance || !appearance.TryGetComponent<ItemDrop>(out var sourceItem)
                    || !appearance.TryGetComponent<ZNetView>(out _)) return;
                if (!_holder)
                {
                    var holderObject = new GameObject("ForgeOfDestiny.Prefabs");
                    holderObject.SetActive(false); // Stored prefabs must never run Awake.
                    UnityEngine.Object.DontDestroyOnLoad(holderObject);
                    _holder = holderObject.transform;
                }
                // Instantiating under the inactive holder keeps the clone inactive in the
                // hierarchy even after SetActive(true).
                var clone = UnityEngine.Object.Instantiate(appearance, _holder);
                clone.name = name;
                clone.SetActive(true);
                // A cloned copy of the native shared data: its tooltip would still promise
                // stat bonuses this item no longer has.
                var shared = sourceItem.m_itemData.m_shared;
                var icons = shared.m_icons;
                if (tier != null && WardAppearance.CanRender)
                {
                    WardAppearance.TintModel(clone, tier.Accent);
                    // A PNG from the icons folder wins over a generated tint. If both fail, the
                    // native icons are kept.
                    var icon = _icons.Load(name) ?? WardAppearance.CreateIcon(sourceItem.m_itemData.GetIcon(), name, tier.IconFinish, _logger);
                    if (icon) icons = new[] { icon };
                }
                // Fresh item data with a new shared block makes the clone a teleportable quality-1
                // material that keeps only the native stack size and weight.
                clone.GetComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData
                {
                    m_dropPrefab = clone, m_quality = 1, m_stack = 1,
                    m_shared = new ItemDrop.ItemData.SharedData
                    {
                        m_name = "$" + nameKey, m_description = "$" + nameKey + "_description",
                        m_icons = icons,
                        m_itemType = ItemDrop.ItemData.ItemType.Material, m_maxStackSize = shared.m_maxStackSize,
                        m_maxQuality = 1, m_weight = shared.m_weight, m_teleportable = true }
                };
                stored = clone; Prefabs[name] = clone;
            }
            prefabs.Add(stored);
        }

        private static GameObject FindByHash(List<GameObject> prefabs, int hash) =>
            prefabs?.Find(prefab => prefab && prefab.name.GetStableHashCode() == hash);

        /// <summary>
        /// Only the exact language name Polish selects Polish text; every other language gets
        /// English. The legacy description key is the legacy name plus _description, matching the
        /// key RegisterPrefab gives its item.
        /// </summary>
        internal static void AddWords(Localization localization, string language)
        {
            var polish = language == "Polish";
            foreach (var tier in Tiers)
            {
                AddWord(localization, tier.NameKey, polish ? tier.PolishName : tier.EnglishName);
                AddWord(localization, tier.NameKey + "_description", polish
                    ? tier.PolishName + ". Chroni sprzęt wymagający posążka bojowego lub ochronnego tego samego tieru."
                    : tier.EnglishName + ". Protects gear that uses a Battle Idol or a Protection Idol of the same tier.");
            }
            AddWord(localization, LegacyName, polish ? "Dawny Posążek Ocalenia" : "Legacy Ward Idol");
            AddWord(localization, LegacyName + "_description", polish
                ? "Pamiątka ze starszej wersji kuźni. Do ochrony wybierz posążek właściwego tieru."
                : "A relic from an earlier version of the forge. Use a Ward Idol of the required tier for protection.");
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
    internal static class WardItemRegistryPatch
    {
        private static void Prefix(ObjectDB __instance)
        {
            // Runs before ObjectDB's UpdateRegisters, so the idols are already in m_items when it
            // runs.
            WardIdol.AddPrefabs(__instance.m_items);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class WardNetworkRegistryPatch
    {
        private static void Prefix(ZNetScene __instance)
        {
            // Runs before ZNetScene's Awake with both prefab lists. Passing both lets a hash
            // present in either list count as taken.
            WardIdol.AddPrefabs(__instance.m_prefabs, __instance.m_nonNetViewPrefabs);
        }
    }

    // Add the ward words whenever a language has been set up successfully.
    [HarmonyPatch(typeof(Localization), "SetupLanguage", new[] { typeof(string) })]
    internal static class WardLocalizationPatch
    {
        private static void Postfix(Localization __instance, string __0, bool __result)
        {
            // __0 is the language name passed to SetupLanguage.
            if (__result) WardIdol.AddWords(__instance, __0);
        }
    }
}
