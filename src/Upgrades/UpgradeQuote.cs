/*
 * Holds one price preview built by UpgradePayment.Preview and read by the cost window: status,
 * priced materials, the biome's trophy names by prefab, and stock counts.
 */
using System;
using System.Collections.Generic;
using ForgeOfDestiny.Costs;

namespace ForgeOfDestiny.Upgrades;

internal sealed class UpgradeQuote
{
    internal UpgradeCostStatus Status { get; set; }
    internal MaterialAmount[] Materials { get; set; } = [];
    internal Dictionary<string, string> Trophies { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, int> Available { get; } = new(StringComparer.Ordinal);
    internal HashSet<string> NativeResourceNames { get; } = new(StringComparer.Ordinal);
    internal Heightmap.Biome Biome { get; set; }
    internal int TrophyCount { get; set; }
    internal string? ItemPrefab { get; set; }
    /// <summary>
    /// Prefabs missing from Available count as zero.
    /// </summary>
    internal int Count(string prefab) => Available.TryGetValue(prefab, out int amount) ? amount : 0;
}
