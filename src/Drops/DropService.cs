/*
 * Adds bonus loot when a container fills its default items or a destructible object is destroyed.
 * Both patches hand the object's network view to one shared DropService. The service asks every
 * registered rule for bonuses from the object's drop table. It rolls each bonus at most once per
 * object and stores a per-prefab flag on the object's ZDO. Chest bonuses go into the container
 * inventory, while destroyed-object bonuses spawn as world items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using ForgeOfDestiny.Networking;
using HarmonyLib;
using UnityEngine;

namespace ForgeOfDestiny.Drops
{
    [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
    internal static class DropPatches
    {
        /// <summary>
        /// Must be assigned before either patch fires, because neither patch checks it for null.
        /// </summary>
        internal static DropService Service { get; set; } = null!;

        private static void Postfix(Container __instance, ZNetView ___m_nview) =>
            Service.GenerateChestLoot(__instance, ___m_nview);
    }

    [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
    internal static class DestroyedLootPatch
    {
        private static void Postfix(DropOnDestroyed __instance, DropTable ___m_dropWhenDestroyed,
            float ___m_spawnYOffset)
        {
            // Objects without a network view get no bonus.
            if (__instance.TryGetComponent(out ZNetView view))
                DropPatches.Service.GenerateDestroyedLoot(view, ___m_dropWhenDestroyed, ___m_spawnYOffset);
        }
    }

    internal readonly struct DropBonus
    {
        internal DropBonus(string prefab, double chance)
        {
            Prefab = prefab;
            Chance = chance;
        }

        internal string Prefab { get; }
        internal double Chance { get; }
    }

    internal sealed class DropService
    {
        private readonly ConfigEntry<bool> _enabled;
        private readonly ManualLogSource _logger;
        private readonly System.Random _random = new();
        /// <summary>
        /// Each rule maps a drop table and an optional resource rate to bonuses, and the results of
        /// all rules are combined.
        /// </summary>
        private readonly List<Func<DropTable, float?, IEnumerable<DropBonus>>> _rules = new();

        internal DropService(ConfigFile config, ManualLogSource logger)
        {
            _logger = logger;
            _enabled = ForgeSettings.Bind(config, "Drops", "EnableDropService", true,
                "Enable bonus loot. Włącza dodatkowy łup.");
        }

        internal void Register(Func<DropTable, float?, IEnumerable<DropBonus>> rule) => _rules.Add(rule);

        internal void GenerateChestLoot(Container chest, ZNetView view)
        {
            // Stops for a missing, invalid or unowned view, or when the ZDO already records
            // default items as added.
            if (!view || !view.IsValid() || !view.IsOwner() ||
                view.GetZDO().GetBool(ZDOVars.s_addedDefaultItems))
                return;

            // Chests pass no resource rate, so rules use plain appearance odds.
            GrantBonuses(view, chest.m_defaultItems, null, (prefab, cheated) =>
            {
                var inventory = chest.GetInventory();
                // Clones the prefab's item data into a one-item stack stamped with the current
                // world level. The grant succeeds only if the inventory accepts it.
                var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = 1;
                item.m_worldLevel = (byte)Game.m_worldLevel;
                item.m_cheated = cheated;
                return inventory.CanAddItem(item) && inventory.AddItem(item);
            });
        }

        internal void GenerateDestroyedLoot(ZNetView view, DropTable table, float spawnOffset) =>
            GrantBonuses(view, table, Game.m_resourceRate, (prefab, cheated) =>
            {
                var spawn = view.transform.position;
                // Lifts the spawn to at least 0.1 above the ground below the object, then adds the
                // table's offset. The yaw is a random whole number from 0 to 359 degrees.
                spawn.y = Mathf.Max(spawn.y, ZoneSystem.instance.GetGroundHeight(spawn) + 0.1f) + spawnOffset;
                var rotation = Quaternion.Euler(0f, _random.Next(360), 0f);
                ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(prefab, spawn, rotation), cheated);
                return true;
            });

        private void GrantBonuses(ZNetView view, DropTable? table, float? resourceRate,
            Func<GameObject, bool, bool> grant)
        {
            // Also waits until ForgeNetwork.HasGameplayConfig is true, and only the owner of the
            // object grants loot.
            if (!_enabled.Value || !ForgeNetwork.HasGameplayConfig ||
                !view.IsValid() || !view.IsOwner() || table?.m_drops == null ||
                view.GetZDO() is not { } zdo)
                return;

            var source = Utils.GetPrefabName(view.gameObject);
            try
            {
                // A throwing rule or grant ends the remaining bonuses for this object, and the
                // error is logged rather than rethrown.
                foreach (var bonus in _rules.SelectMany(rule => rule(table, resourceRate)))
                    GrantBonus(zdo, source, bonus, grant);
            }
            catch (Exception error)
            {
                _logger.LogError($"[Drops] Could not grant bonus loot from {source}. " +
                    $"Nie udało się dodać łupu z {source}. {error}");
            }
        }

        private void GrantBonus(ZDO zdo, string source, DropBonus bonus, Func<GameObject, bool, bool> grant)
        {
            // The key is per bonus prefab. Different bonuses on one object roll independently, but
            // the same one never rolls twice.
            var key = StringExtensionMethods.GetStableHashCode($"ForgeOfDestiny.DropRolled.{bonus.Prefab}");
            if (zdo.GetBool(key))
                return;

            if (!(bonus.Chance > 0) || !ObjectDB.instance ||
                !ObjectDB.instance.TryGetItemPrefab(bonus.Prefab, out var prefab))
                return;

            // The flag is stored before the roll, so a miss is final too. A zero chance or an
            // unknown prefab leaves the flag unset.
            zdo.Set(key, true);
            // Example: with a chance of 0.02, the bonus is granted only when NextDouble returns
            // below 0.02.
            if (_random.NextDouble() >= bonus.Chance)
                return;

            // The grant's return value is ignored, so a full chest still spends the roll.
            grant(prefab, IsCheated(zdo) && !PlayerProfile.s_bypassCheatChecks);
        }

        /// <summary>
        /// Binds the game's cheat check by type and method name.
        /// </summary>
        private static readonly Func<ZDO, bool> IsCheated =
            AccessTools.MethodDelegate<Func<ZDO, bool>>(
                AccessTools.Method("CheatUtils:IsCheated", new[] { typeof(ZDO) }));
    }
}
