/*
 * Sums native per-level amounts up to a quality, and prices ingredient lists by a percentage,
 * rounding each material up. A null result means no price can be made, while an empty array from
 * Price means nothing is owed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeOfDestiny.Costs
{
    internal static class RecipeAmounts
    {
        internal const int MaxCumulativeQuality = 65535;

        /// <summary>
        /// Returns null for a quality outside 1 to 65535 or when any level reports a negative
        /// amount; levels giving 4, 2 and 2 sum to 8.
        /// </summary>
        internal static long? CumulativeAmount(int quality, Func<int, int> getNativeAmount)
         {
            if (quality < 1 || quality > MaxCumulativeQuality) return null;
            long result = 0;
            for (int currentQuality = 1; currentQuality <= quality; currentQuality++)
             {
                int amount = getNativeAmount(currentQuality);
                if (amount < 0) return null;
                result += amount;
            }
            return result;
         }

        internal static MaterialAmount[] Price(this IEnumerable<MaterialAmount> ingredients, decimal percent) => Price(ingredients.Select(material => (material.PrefabName, material.DisplayName, (long)material.Amount)), percent);
        internal static MaterialAmount[] Price(IEnumerable<(string PrefabName, string DisplayName, long Amount)> ingredients, decimal percent)
        {
            if (percent == 0M) return Array.Empty<MaterialAmount>();
            if (percent < 0M || percent > int.MaxValue * 100M) return null;
            var result = new List<MaterialAmount>();
            // Merges same-prefab entries by ordinal name and skips amounts that are not positive
            // before pricing.
            foreach (var group in ingredients.Where(material => material.Amount > 0).GroupBy(material => material.PrefabName, StringComparer.Ordinal))
             {
                // Rounds up per merged material: 7 at 30 percent is 2.1, charged as 3.
                var rawAmount = Math.Ceiling((decimal)group.Sum(material => material.Amount) / 100M * percent);
                // One oversized material makes the whole price null.
                if (rawAmount > int.MaxValue) return null;
                var material = group.First();
                result.Add(new MaterialAmount(material.PrefabName, material.DisplayName, (int)rawAmount));
            }
            // Null when no material had a positive amount.
            return result.Count == 0 ? null : result.ToArray();
        }
    }
}
