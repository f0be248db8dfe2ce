/*
 * Estimates the chance that at least one winning entry appears when a loot table is rolled a
 * number of times picked uniformly between a minimum and a maximum, then scaled by the table's own
 * chance. Both Appearance overloads end in the weighted-probability version. That version uses a
 * closed form when draws are independent, and a memoized recursion over remaining item counts when
 * each draw removes an entry. GroundAppearance calls Appearance at fixed roll counts, once per
 * possible count, and multiplies the per-draw rejections together.
 */
using System;
using System.Linq;

namespace ForgeOfDestiny.Drops
{
    internal static class WeightedLootProbability
    {
        /// <summary>
        /// Averages the two chances, scales the average and caps it at 1; battle 0.2, protection
        /// 0.4 and multiplier 1.5 give 0.45.
        /// </summary>
        internal static double WardChance(double battle, double protection, double multiplier) => Math.Min(1.0, ((battle + protection) * 0.5) * multiplier);

        /// <summary>
        /// Turns each flag into a certain win (1.0) or a certain miss (0.0) and reuses the weighted
        /// version.
        /// </summary>
        internal static double Appearance(System.Collections.Generic.IReadOnlyList<(double Weight, bool Wins)> entries, int minRolls, int maxRolls, double tableChance, bool withoutReplacement) =>
            Appearance
            (
                entries.Select(static entry => (entry.Weight, entry.Wins ? 1.0 : 0.0)).ToArray(),
                minRolls,
                maxRolls,
                tableChance,
                withoutReplacement
            );

        internal static double Appearance(System.Collections.Generic.IReadOnlyList<(double Weight, double WinProbability)> entries, int minRolls, int maxRolls, double tableChance, bool withoutReplacement)
         {
            int deterministic = Math.Max(0, minRolls);
            // An empty table, max below min, a table chance that is not positive (NaN included) or
            // any negative, NaN or infinite weight gives 0; a negative minimum counts as 0.
            if (entries.Count == 0 || maxRolls < deterministic || !(tableChance > 0) || entries.Any(static entry => entry.Weight < 0 || double.IsNaN(entry.Weight) || double.IsInfinity(entry.Weight))) return 0.0;

            // Every count from the minimum to maxRolls is equally likely, so the miss chance is
            // averaged over this many counts.
            double probabilisticRolls = maxRolls - deterministic + 1.0;
            double clampedTableChance = Math.Min(1.0, tableChance);
            double totalWeight = entries.Sum(static entry => entry.Weight);

            // With replacement, p is the weight-averaged win chance; when every weight is zero,
            // the first entry's chance is used.
            if (!withoutReplacement)
            {
                // Kolejne rzuty są niezależne, ponieważ po udanej losowości trofeum nie opuszcza tabeli.
                double weightedWinProbability = totalWeight > 0 ? entries.Sum(static entry => entry.Weight * entry.WinProbability) / totalWeight : entries[0].WinProbability;
                double missProbability = 1.0 - weightedWinProbability;
                // Averages q^n over the counts with the geometric sum q^d(1-q^k)/(p·k); for p =
                // 0.5 and counts 1 and 2 this is (0.5+0.25)/2 = 0.375, giving 0.625 times the
                // table chance. A q of exactly 1 skips the division by p = 0.
                return clampedTableChance * Math.Max(0.0, Math.Min(1.0, 1.0 - (missProbability == 1.0 ? 1.0 : Math.Pow(missProbability, deterministic) * (1.0 - Math.Pow(missProbability, probabilisticRolls)) / (weightedWinProbability * probabilisticRolls))));
            }

            // Bez zwrotu: sumaryczna nieobecność liczy niezgodne permutacje rzutów, a nie sam iloczyn (1 - p)^n.
            var collapsed = entries.Where(entry => entry.Weight > 0).GroupBy(entry => entry).ToArray();
            // Identical (weight, chance) entries with positive weight become one outcome with a
            // count, so the recursion branches once per distinct outcome.
            var unique = collapsed.Select(group => group.Key).ToArray();
            var capacities = collapsed.Select(group => group.Count()).ToArray();
            // Zero-weight entries are never picked while weighted ones remain; they keep table
            // order for the rolls left after the weighted ones run out.
            var zeroWeight = entries.Where(entry => entry.Weight == 0).Select(entry => entry.WinProbability).ToArray();
            // Shared by every MissWithoutReplacement call below; the key holds the rolls and
            // remaining counts, which also fix the remaining weight.
            var memo = new System.Collections.Generic.Dictionary<string, double>();
            double miss = 0.0;
            for (int i = deterministic; i < Math.Min(maxRolls, entries.Count); i++) miss += MissWithoutReplacement(i, totalWeight, unique, capacities, zeroWeight, memo);
            int simulationLimit = Math.Min(maxRolls, entries.Count);
            // Every count at or past the table size draws the whole table, so those counts share
            // one miss value; with 3 entries and rolls 2 to 5, counts 3, 4 and 5 add 3 times the
            // miss at 3.
            miss += ((maxRolls - Math.Max(simulationLimit, deterministic)) + 1.0) * MissWithoutReplacement(simulationLimit, totalWeight, unique, capacities, zeroWeight, memo);
            return clampedTableChance * Math.Max(0.0, Math.Min(1.0, 1.0 - miss / probabilisticRolls));
        }

         /// <summary>
         /// Averages, over each equally likely roll count, the chance that not every draw is
         /// rejected. The first draw tests battle chances and later draws test protection chances.
         /// </summary>
         internal static double GroundAppearance(System.Collections.Generic.IReadOnlyList<(double Weight, double Battle, double Protection)> entries, int minRolls, int maxRolls, double tableChance, bool withoutReplacement, float resourceRate)
         {
            int deterministic = Math.Max(0, minRolls);
            if (!(resourceRate > 0) || deterministic > maxRolls || !(tableChance > 0)) return 0.0;
            // A rate of 2.5 gives 3 draws with a fractional part of 0.5; a whole rate has no
            // fractional part.
            int draws = (int)Math.Ceiling(resourceRate);
            float extraDrawChance = resourceRate % 1f;

            var battle = entries.Select(static entry => (entry.Weight, entry.Battle)).ToArray();
            var protection = entries.Select(static entry => (entry.Weight, entry.Protection)).ToArray();
            double acceptedTables = 0.0;
            for (int rolls = deterministic; rolls <= maxRolls; rolls++)
            {
                // With a fractional rate and more rolls than entries, the last draw uses a rounded
                // share of the rolls, at least 1; 6 rolls at 0.5 give 3.
                int extraRolls = extraDrawChance > 0 && rolls > entries.Count ? Math.Max(1, (int)Math.Round(rolls * extraDrawChance)) : rolls;
                // One draw tests battle only. Otherwise the first draw tests battle, draws - 2
                // middle draws test protection at full rolls, and the last tests protection at the
                // reduced count, each at table chance 1.
                double rejected = draws == 1
                    ? 1.0 - Appearance(battle, extraRolls, extraRolls, 1.0, withoutReplacement)
                    : (1.0 - Appearance(battle, rolls, rolls, 1.0, withoutReplacement)) * Math.Pow(1.0 - Appearance(protection, rolls, rolls, 1.0, withoutReplacement), draws - 2) * (1.0 - Appearance(protection, extraRolls, extraRolls, 1.0, withoutReplacement));
                acceptedTables += 1.0 - rejected;
            }
            // The table chance is applied once, after averaging.
            return Math.Min(1.0, tableChance) * acceptedTables / (maxRolls - deterministic + 1.0);
        }

        /// <summary>
        /// Gives the chance that none of the rolls wins when each pick removes one item; a distinct
        /// outcome is picked with probability count·weight/total.
        /// </summary>
        private static double MissWithoutReplacement(int rolls, double total, (double Weight, double WinProbability)[] outcomes, int[] remaining, double[] zeroWeight, System.Collections.Generic.Dictionary<string, double> memo)
         {
            if (rolls == 0) return 1.0;
            // Once every weighted item is gone, further rolls take zero-weight entries in order,
            // each missing by its own chance.
            if (remaining.All(static count => count == 0))
             {
                double miss = 1.0;
                for (int i = 0; i < Math.Min(rolls, zeroWeight.Length); i++) miss *= 1.0 - zeroWeight[i];
                return miss;
             }
            string key = rolls.ToString() + ':' + string.Join(",", remaining);
            // On a miss, the failed lookup leaves result at 0, and the loop adds to it from there.
            if (memo.TryGetValue(key, out double result)) return result;

            // Permutacje symetryczne w obrębie jednakowych ozdób są zwinięte do stanu z aktualnymi pojemnościami gatunków.
            for (int i = 0; i < remaining.Length; i++)
             {
                int count = remaining[i];
                if (count == 0) continue;
                (double weight, double wins) = outcomes[i];
                // A certain win contributes no miss, so its branch is skipped.
                if (wins == 1) continue;
                // The count is lowered for the recursion and restored after it, so the shared
                // array is unchanged on return.
                remaining[i]--;
                result += count * weight / total * (1.0 - wins) * MissWithoutReplacement(rolls - 1, total - weight, outcomes, remaining, zeroWeight, memo);
                remaining[i]++;
            }
            memo.Add(key, result);
            return result;
        }
    }
}
