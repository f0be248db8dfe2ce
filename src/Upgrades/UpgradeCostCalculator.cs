/*
 * Works out the extra price of an upgrade level and plans how to pay it from an inventory. The
 * constructor reads either the Automatic formula settings or an explicit per-level table and sets
 * IsValid. GetLevelCost turns a target level into a trophy count and a material percent, and
 * PriceMaterials applies that percent to the level's recipes. PlanPayment and GetTrophyStock then
 * check the result against a prefab-to-count stock map. Both reserve the material amounts first,
 * so a trophy that is also a material is never counted twice.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ForgeOfDestiny.Costs;

namespace ForgeOfDestiny.Upgrades;

internal sealed class UpgradeCostCalculator
{
    internal const string Automatic = "Automatic";
    internal const int DefaultFirstLevel = 5;
    internal const float DefaultMaterialPercent = 15;
    internal const int DefaultStartingTrophies = 1;
    internal const int DefaultTrophyInterval = 2;
    internal const int DefaultMaxTrophies = 10;

    /// <summary>
    /// Set only for an explicit table. Null means the Automatic formula is in use, and GetLevelCost
    /// checks this first.
    /// </summary>
    private readonly Dictionary<int, (int Trophies, decimal Percent)> _levels;
    private readonly int _highestLevel;
    private readonly int _firstLevel;
    private readonly decimal _materialPercent;
    private readonly int _startingTrophies;
    private readonly int _trophyInterval;
    private readonly int _maxTrophies;
    internal bool IsValid { get; } = true;

    internal UpgradeCostCalculator(string configuration = Automatic,
        int firstLevel = DefaultFirstLevel,
        float materialPercent = DefaultMaterialPercent,
        int startingTrophies = DefaultStartingTrophies,
        int trophyInterval = DefaultTrophyInterval,
        int maxTrophies = DefaultMaxTrophies)
    {
        // Automatic is matched ignoring case and surrounding spaces. Any other text is parsed as a
        // table.
        if (string.Equals(configuration.Trim(), Automatic, System.StringComparison.OrdinalIgnoreCase))
        {
            IsValid = firstLevel >= 2 && materialPercent is >= 0 and <= 100 &&
                      startingTrophies >= 0 && trophyInterval >= 1 && maxTrophies >= 0;
            if (IsValid)
            {
                _firstLevel = firstLevel;
                _materialPercent = (decimal)materialPercent;
                _startingTrophies = startingTrophies;
                _trophyInterval = trophyInterval;
                _maxTrophies = maxTrophies;
            }
            return;
        }

        _levels = [];
        // Entries look like level:trophies:percent separated by semicolons, for example
        // 5:1:10;8:2:20. One malformed, duplicate or out-of-range entry invalidates the whole
        // configuration, and GetLevelCost then returns no cost.
        foreach (var part in configuration.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = part.Split(':');
            if (fields.Length != 3 || !int.TryParse(fields[0], out var level) || level < 2 ||
                !int.TryParse(fields[1], out var trophies) || trophies < 0 ||
                !decimal.TryParse(fields[2], NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var percent) ||
                percent > int.MaxValue * 100m || _levels.ContainsKey(level))
            {
                IsValid = false;
                return;
            }
            _levels.Add(level, (trophies, percent));
            _highestLevel = System.Math.Max(_highestLevel, level);
        }
    }

    internal (int Trophies, decimal Percent) GetLevelCost(int targetLevel)
    {
        if (!IsValid)
        {
            return default;
        }
        if (_levels is not null)
        {
            // Levels above the highest entry reuse it, while a gap below it costs nothing. With 5
            // and 8 defined, level 12 uses 8's cost and level 6 gets zero.
            return _levels.TryGetValue(System.Math.Min(targetLevel, _highestLevel), out var cost) ? cost : default;
        }
        if (targetLevel < _firstLevel)
        {
            return default;
        }
        // With the defaults, level 5 needs 1 trophy and level 8 needs 1 + 3/2 = 2. Level 25
        // computes 11, which is capped at 10. The long sum keeps a huge starting count from
        // overflowing before the cap.
        long steps = (long)_startingTrophies + ((targetLevel - _firstLevel) / _trophyInterval);
        return ((int)System.Math.Min(_maxTrophies, steps), _materialPercent);
    }

    /// <summary>
    /// A zero percent costs nothing. Otherwise the priced recipe with the smallest summed amount
    /// wins, and ties go to the earlier recipe because OrderBy is stable.
    /// </summary>
    internal static MaterialAmount[] PriceMaterials(IEnumerable<MaterialAmount[]> levelRecipes, decimal percent) =>
        percent == decimal.Zero ? [] :
        levelRecipes.Select(recipe => recipe.Price(percent))
            .Where(price => price is not null).OrderBy(price => price!.Sum(material => (long)material.Amount)).FirstOrDefault()!;

    internal static Dictionary<string, int>? PlanPayment(
        IReadOnlyList<MaterialAmount> materials, int trophyCount, IEnumerable<string> allowedTrophies,
        IReadOnlyDictionary<string, int> available)
    {
        var required = materials.ToDictionary(material => material.PrefabName, material => material.Amount, System.StringComparer.Ordinal);
        if (required.Any(line => Stock(available, line.Key) < line.Value))
        {
            return null;
        }
        int remaining = trophyCount;
        if (remaining > 0)
        {
            // Draws greedily from the largest spare stack, with ties broken by name. Spare
            // excludes what the materials need of that prefab. For 3 trophies with A:2 and B:5 in
            // stock and B:1 as a material, spares are B:4 and A:2, so the plan asks for B:4.
            foreach (var trophy in allowedTrophies.Distinct(System.StringComparer.Ordinal)
                .Select(prefab => (Prefab: prefab, Spare: System.Math.Max(0, Stock(available, prefab) - Stock(required, prefab))))
                .OrderByDescending(trophy => trophy.Spare).ThenBy(trophy => trophy.Prefab, System.StringComparer.Ordinal))
            {
                int take = System.Math.Min(remaining, trophy.Spare);
                if (take <= 0)
                {
                    // The order is descending, so once a stack has nothing spare, no later one
                    // does either.
                    break;
                }
                required[trophy.Prefab] = Stock(required, trophy.Prefab) + take;
                remaining -= take;
            }
        }
        // Null when spare trophies fall short, even though the materials were covered.
        return remaining == 0 ? required : null;
    }

    internal static int GetTrophyStock(IReadOnlyList<MaterialAmount> materials, IEnumerable<string> allowedTrophies,
        IReadOnlyDictionary<string, int> available)
    {
        // Uses the same reservation as PlanPayment, so the shown count matches what a plan can
        // draw.
        var reserved = materials.ToDictionary(material => material.PrefabName, material => material.Amount, System.StringComparer.Ordinal);
        long stock = allowedTrophies.Distinct(System.StringComparer.Ordinal)
            .Sum(prefab => (long)System.Math.Max(0, Stock(available, prefab) - Stock(reserved, prefab)));
        // Summed as long and clamped, so large stacks cannot overflow.
        return (int)System.Math.Min(int.MaxValue, stock);
    }

    private static int Stock(IReadOnlyDictionary<string, int> inventory, string prefab) => inventory.TryGetValue(prefab, out int amount) ? amount : 0;
}
