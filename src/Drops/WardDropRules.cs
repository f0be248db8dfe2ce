/*
 * Turns the idol odds in a drop table into a bonus chance for each WardIdol tier. A tier counts
 * only if its battle or protection idol is in the table. For such a tier, the code estimates each
 * idol's appearance chance, and WardChance merges both with the configured multiplier. Chests use
 * plain appearance odds. Destroyed objects pass a resource rate and use the ground variant, which
 * separates drops that scale with the rate from those that don't.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using ForgeOfDestiny.Items;
using ForgeOfDestiny.Networking;

namespace ForgeOfDestiny.Drops
{
    internal static class WardDropRules
    {
        internal static void Register(DropService service, ConfigFile config)
        {
            var multiplier = ForgeSettings.Bind(config, "WardIdol", "WardIdolDropMultiplier", 0.5f,
                new ConfigDescription(
                    "Multiplier of the mean native idol appearance chance. " +
                    "Mnożnik średniej szansy pojawienia się zwykłych posążków.",
                    new AcceptableValueRange<float>(0f, 100f)));

            // The multiplier is read on every call, so config changes apply to later rolls.
            service.Register((table, resourceRate) => GetBonuses(table, multiplier.Value, resourceRate));
        }

        internal static System.Collections.Generic.IEnumerable<DropBonus> GetBonuses(
            DropTable table, double multiplier, float? resourceRate)
        {
            // A zero multiplier, or a table with no entries, yields no bonus.
            if (multiplier <= 0 || table.m_drops == null || table.m_drops.Count == 0)
                yield break;

            // Pairs each entry with its item's prefab name once, for the name comparisons below.
            var rows = table.m_drops
                .Select(entry => (Name: entry.m_item ? entry.m_item.name : "", entry))
                .ToArray();
            foreach (var tier in WardIdol.Tiers)
            {
                // Tiers with neither idol in the table are skipped.
                if (!rows.Any(row => row.Name == tier.BattleIdol ||
                    row.Name == tier.ProtectionIdol))
                    continue;

                // Gives the share of stack sizes in the adjusted range that are at least 1.
                // Example: min 0 and max 3 give low 0 and high 2, so sizes 1 and 2 count, for 2/3.
                // Equal bounds give 1 if positive, else 0.
                static double UnscaledStackChance(int min, int max)
                {
                    if (min == max)
                        return min > 0 ? 1 : 0;
                    var low = min < max ? min : max + 1d;
                    var high = min < max ? max - 1d : min;
                    return Math.Max(0d, high - Math.Max(1d, low) + 1d) / (high - low + 1d);
                }

                double Appearance(string prefab)
                {
                    if (resourceRate.HasValue)
                        return WeightedLootProbability.GroundAppearance(rows
                            .Select(row =>
                            {
                                // For the target idol, scaled is 1 when the entry scales with the
                                // rate. An unscaled entry uses its stack chance as the reduced
                                // value instead. Every other entry gets 0 for both.
                                var scaled = row.Name != prefab || row.entry.m_dontScale ? 0 : 1d;
                                var reduced = row.Name == prefab && row.entry.m_dontScale
                                    ? UnscaledStackChance(row.entry.m_stackMin, row.entry.m_stackMax)
                                    : scaled;
                                return ((double)row.entry.m_weight, reduced, scaled);
                            })
                            .ToArray(), table.m_dropMin, table.m_dropMax, table.m_dropChance,
                            table.m_oneOfEach, resourceRate.Value);

                    // Without a rate, each entry only states its weight and whether it is the
                    // target idol.
                    return WeightedLootProbability.Appearance(rows
                        .Select(row => ((double)row.entry.m_weight, row.Name == prefab))
                        .ToArray(), table.m_dropMin, table.m_dropMax, table.m_dropChance,
                        table.m_oneOfEach);
                }

                var battleAppearance = Appearance(tier.BattleIdol);
                var protectionAppearance = Appearance(tier.ProtectionIdol);
                var chance = WeightedLootProbability.WardChance(battleAppearance,
                    protectionAppearance, multiplier);
                // Only positive chances become bonuses, and each bonus uses the tier's own prefab.
                if (chance > 0)
                    yield return new DropBonus(tier.Prefab, chance);
            }
        }
    }
}
