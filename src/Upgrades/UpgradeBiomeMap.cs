/*
 * Builds lookup tables from config. For each biome tier in DefaultBiomePrefabs, one setting lists
 * equipment prefab IDs and another lists trophy prefab IDs. ReadSettings rebuilds both tables from
 * every setting whenever any of them changes, so lookups follow the current config. TryGetBiome
 * finds an equipment prefab's tier, and GetTrophies returns a tier's allowed trophies.
 */
namespace ForgeOfDestiny.Upgrades;

using System.Collections.Generic;
using BepInEx.Configuration;
using static ForgeOfDestiny.Networking.ForgeSettings;

/// <summary>Config-backed mapping from item and drop prefab IDs to vanilla biome tiers.
/// Oparte na konfiguracji mapowanie identyfikatorów przedmiotów i dropu na vanillowe tiery biomów.</summary>
internal sealed class UpgradeBiomeMap
{
    private readonly Dictionary<string, Heightmap.Biome> _equipment = new(System.StringComparer.Ordinal);
    private readonly Dictionary<Heightmap.Biome, HashSet<string>> _trophies = new();
    private readonly Dictionary<Heightmap.Biome, ConfigEntry<string>> _equipmentSettings = new();
    private readonly Dictionary<Heightmap.Biome, ConfigEntry<string>> _trophySettings = new();

    internal UpgradeBiomeMap(ConfigFile config)
    {
        foreach (var tier in DefaultBiomePrefabs.Equipment)
        {
            _equipmentSettings.Add(tier.Key, Bind(config, "UpgradeItemBiomes", tier.Key.ToString(), tier.Value,
                "Equipment prefab IDs in this biome tier, separated by commas. "
                + "Identyfikatory prefabrykatów przedmiotów tego tieru, rozdzielone przecinkami."));
            // Trophy defaults are looked up with the equipment tier's key, so every tier in the
            // equipment defaults needs a trophy default too.
            _trophySettings.Add(tier.Key, Bind(config, "UpgradeTrophyBiomes", tier.Key.ToString(),
                DefaultBiomePrefabs.Trophies[tier.Key],
                "Allowed trophy prefab IDs, separated by commas. "
                + "Identyfikatory dozwolonych trofeów, rozdzielone przecinkami."));
        }
        foreach (var setting in _equipmentSettings.Values)
            setting.SettingChanged += (_, _) => ReadSettings();
        foreach (var setting in _trophySettings.Values)
            setting.SettingChanged += (_, _) => ReadSettings();
        ReadSettings();
    }

    internal bool TryGetBiome(string prefab, out Heightmap.Biome biome)
        => _equipment.TryGetValue(prefab, out biome) && biome != Heightmap.Biome.None;

    /// <summary>
    /// Throws for a biome that has no tier setting, since the dictionary is indexed directly.
    /// </summary>
    internal HashSet<string> GetTrophies(Heightmap.Biome biome) => _trophies[biome];

    private void ReadSettings()
    {
        // Both tables are cleared and rebuilt from scratch, so IDs removed from the config
        // disappear.
        _equipment.Clear();
        _trophies.Clear();
        foreach (var setting in _equipmentSettings)
        {
            // A prefab listed under more than one tier is set to None, and TryGetBiome then
            // returns false for it; for example, an ID in both the Meadows and Swamp lists has no
            // tier.
            foreach (var prefab in Parse(setting.Value.Value))
                _equipment[prefab] = _equipment.ContainsKey(prefab)
                    ? Heightmap.Biome.None : setting.Key;
            // Each trophy setting is read with the same tier key, so both tables share one set of
            // keys.
            _trophies.Add(setting.Key, Parse(_trophySettings[setting.Key].Value));
        }
    }

    private static HashSet<string> Parse(string prefabs)
    {
        // Splits on commas, trims whitespace and drops empty entries; IDs are compared
        // case-sensitively, and duplicates collapse into one.
        var result = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var value in prefabs.Split(',')) {
            var prefab = value.Trim(); if (prefab.Length > 0) result.Add(prefab); }
        return result;
    }
}
