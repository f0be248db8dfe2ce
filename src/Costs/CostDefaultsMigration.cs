/*
 * Runs a one-time migration of old cost defaults, tracked by a version setting under Balance. A
 * repair cost of exactly 5 becomes 2, and the old per-level cost string becomes "Automatic". Only
 * entries already bound on the config are found, so Apply must run after those settings are bound.
 */
using BepInEx.Configuration;
using System;
using System.Linq;

namespace ForgeOfDestiny.Costs
{
   /// <summary>
   /// Wydań automatyczne koszty jeden raz; gracz może celowo wrócić do 5/6/7/8/9/10.
   /// </summary>
    internal static class CostDefaultsMigration
     {
        private const string PreviousUpgradeDefaults = "5:1:2;6:2:2;7:3:3;8:4:3;9:5:4;10:6:5";
        private const int CurrentVersion = 1;
        internal static void Apply(ConfigFile config)
         {
            var version = config.Bind("Balance", "CostDefaultsVersion", 0, "Tracks local migration of old cost defaults. Numer migracji dawnych ustawień kosztów.");
            if (version.Value >= CurrentVersion) return;
            if (config.TryGetEntry(new ConfigDefinition("Repair", "RepairMaterialCostPercent"), out ConfigEntry<float> repairCost) && repairCost.Value == 5f) repairCost.Value = 2f;
            // The comparison is ordinal and order-sensitive after trimming and dropping blank
            // segments, so a trailing semicolon still matches but any changed level keeps the
            // player's string.
            if (config.TryGetEntry(new ConfigDefinition("UpgradeCosts", "LevelCosts"), out ConfigEntry<string> levels) && levels.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(level => level.Trim()).SequenceEqual(PreviousUpgradeDefaults.Split(';'), StringComparer.Ordinal)) levels.Value = Upgrades.UpgradeCostCalculator.Automatic;
            // The version is stored even when nothing matched, so later edits back to the old
            // values are left alone.
            version.Value = CurrentVersion;
         }
      }
}
