/*
 * Prices forge upgrades and turns that price into a concrete list of inventory stacks to spend.
 * Settings feed an UpgradeCostCalculator, which is rebuilt whenever any of them changes.
 * BuildRecipeQuote combines the calculator, the biome map and the native recipe to set the extra
 * materials and trophies for a target level, and BuildQuote adds station checks and inventory
 * counts. A craft press calls TryBegin, which stores one pending attempt (player, station, item,
 * recipe, level, ward). TryPrepare must then be called for the same selection to turn that attempt
 * into an UpgradeAttemptPayment, and by default it clears the attempt so one press pays once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ForgeOfDestiny.Costs;
using ForgeOfDestiny.Items;
using ForgeOfDestiny.Networking;
using ForgeOfDestiny.Repairs;

namespace ForgeOfDestiny.Upgrades
{
    /// <summary>
    /// Holds one pending upgrade attempt at a time, shared by TryBegin, the ward-change methods,
    /// TryPrepare and Cancel.
    /// </summary>
    sealed class UpgradePayment
    {
        readonly UpgradeBiomeMap _biomes;
        /// <summary>
        /// Not readonly because each SettingChanged handler swaps in a new calculator, so a quote
        /// built after a config edit sees the new rules.
        /// </summary>
        UpgradeCostCalculator _calculator;
        (Player Player, CraftingStation Station, ItemDrop.ItemData Item, Recipe Recipe, int Level, WardTier Ward, int WardAmount)? _pending;

        internal UpgradePayment(ConfigFile config)
        {
            _biomes = new UpgradeBiomeMap(config);
            var costs = ForgeSettings.Bind(config, "UpgradeCosts", "LevelCosts", UpgradeCostCalculator.Automatic,
                "Automatic uses the level, rate and trophy settings below. An optional level:trophies:percent table, separated by semicolons, overrides them. Automatic korzysta z poniższych ustawień. Opcjonalna tabela poziom:trofea:procent, rozdzielona średnikami, ma pierwszeństwo.");
            var firstLevel = ForgeSettings.Bind(config, "UpgradeCosts", "FirstChargedLevel", UpgradeCostCalculator.DefaultFirstLevel,
                new ConfigDescription("First target level with extra costs. Pierwszy poziom docelowy z dodatkowymi kosztami.", new AcceptableValueRange<int>(2, int.MaxValue)));
            var materialPercent = ForgeSettings.Bind(config, "UpgradeCosts", "MaterialCostPercent", UpgradeCostCalculator.DefaultMaterialPercent,
                new ConfigDescription("Fixed percent of the native target level recipe. Stały procent natywnej receptury poziomu docelowego.", new AcceptableValueRange<float>(0f, 100f)));
            var startingTrophies = ForgeSettings.Bind(config, "UpgradeCosts", "StartingTrophyCost", UpgradeCostCalculator.DefaultStartingTrophies,
                new ConfigDescription("Trophies required at the first charged level. Liczba trofeów przy pierwszym płatnym poziomie.", new AcceptableValueRange<int>(0, int.MaxValue)));
            var trophyInterval = ForgeSettings.Bind(config, "UpgradeCosts", "TrophyIncreaseEveryLevels", UpgradeCostCalculator.DefaultTrophyInterval,
                new ConfigDescription("Number of levels between increases of one trophy. Liczba poziomów między podwyżkami o jedno trofeum.", new AcceptableValueRange<int>(1, int.MaxValue)));
            var maxTrophies = ForgeSettings.Bind(config, "UpgradeCosts", "MaxTrophyCost", UpgradeCostCalculator.DefaultMaxTrophies,
                new ConfigDescription("Maximum trophy cost. Maksymalna liczba trofeów.", new AcceptableValueRange<int>(0, int.MaxValue)));
            // The local function reads every setting's current value at call time, so one rebuild
            // after any single change picks up all six values together.
            UpgradeCostCalculator Create() => new UpgradeCostCalculator(costs.Value, firstLevel.Value,
                materialPercent.Value, startingTrophies.Value, trophyInterval.Value, maxTrophies.Value);
            _calculator = Create();
            costs.SettingChanged += (sender, args) => _calculator = Create();
            firstLevel.SettingChanged += (sender, args) => _calculator = Create();
            materialPercent.SettingChanged += (sender, args) => _calculator = Create();
            startingTrophies.SettingChanged += (sender, args) => _calculator = Create();
            trophyInterval.SettingChanged += (sender, args) => _calculator = Create();
            maxTrophies.SettingChanged += (sender, args) => _calculator = Create();
        }

        internal UpgradeQuote Preview(Player player, ItemDrop.ItemData item, Recipe recipe)
        {
            // Always prices the next level (quality + 1) and counts inventory; a null item gives
            // level 1, but BuildQuote rejects a null item first anyway.
            return BuildQuote(player, item, recipe, (item?.m_quality ?? 0) + 1, true);
        }

        internal bool HasValidCost(Player player, ItemDrop.ItemData item, Recipe recipe, int targetLevel)
        {
            // Inventory is not counted here, so this checks only that the level can be priced, not
            // that the player can afford it.
            var status = BuildQuote(player, item, recipe, targetLevel, false).Status;
            return status == UpgradeCostStatus.Free || status == UpgradeCostStatus.Ready;
        }

        UpgradeQuote BuildQuote(Player player, ItemDrop.ItemData item, Recipe recipe, int targetLevel, bool countInventory)
        {
            var quote = new UpgradeQuote();
            // Returns the unmodified quote when the item is missing or damaged or the player is
            // not at an upgrading station, so none of the checks below apply.
            if (item == null || !recipe || player?.GetCurrentCraftingStation()?.m_upgrader != true ||
                DamagedItem.IsMarked(item))
                return quote;
            // When costs are waived for this player, a preview charges nothing extra; HasValidCost
            // skips this so it still validates the pricing.
            if (countInventory && ForgeCosts.AreWaived(player)) return quote;

            var station = RepairService.GetForge(player);
            quote = BuildRecipeQuote(ItemRecipes.GetPrefabName(item), recipe, targetLevel);
            // Any status other than Ready (including the no-extra-cost case) is final and needs
            // neither the forge nor inventory counts.
            if (quote.Status != UpgradeCostStatus.Ready) return quote;
            if (!station || !station.CheckUsable(player, false))
            {
                quote.Status = UpgradeCostStatus.StationUnavailable;
                return quote;
            }
            if (countInventory)
            {
                foreach (var stack in player.GetInventory().GetAllItems())
                    if (EligibleStack(stack, item, quote))
                    {
                        var prefab = ItemRecipes.GetPrefabName(stack);
                        // Sums stacks of the same prefab in long and clamps at int.MaxValue so
                        // huge stacks cannot overflow; for example, stacks of 50 and 30 of one
                        // prefab give 80.
                        if (prefab != null) quote.Available[prefab] = (int)Math.Min(int.MaxValue, (long)quote.Count(prefab) + stack.m_stack);
                    }
            }
            return quote;
        }

        internal bool IsPricingAvailable(string item, Recipe recipe, int targetLevel)
        {
            var status = BuildRecipeQuote(item, recipe, targetLevel).Status;
            return status == UpgradeCostStatus.Free || status == UpgradeCostStatus.Ready;
        }

        UpgradeQuote BuildRecipeQuote(string prefab, Recipe recipe, int targetLevel)
        {
            var quote = new UpgradeQuote();
            // The calculator reports its own validity, so a bad LevelCosts table turns every
            // priced upgrade into an InvalidSettings error rather than a guessed price.
            if (!_calculator.IsValid)
            {
                quote.Status = UpgradeCostStatus.InvalidSettings;
                return quote;
            }
            var (trophyCount, percent) = _calculator.GetLevelCost(targetLevel);
            // A level with no trophies and no material percent adds no cost, and the quote is
            // returned before any biome or recipe lookup.
            if (trophyCount == 0 && percent == 0m) return quote;
            quote.ItemPrefab = prefab;
            // The biome lookup happens before the recipe checks, so an unassigned item reports
            // UnknownBiome even if its recipe is also unusable.
            if (prefab == null || !_biomes.TryGetBiome(prefab, out var biome))
            {
                quote.Status = UpgradeCostStatus.UnknownBiome;
                return quote;
            }
            quote.Biome = biome;
            quote.TrophyCount = trophyCount;

            var objectDb = ObjectDB.instance;
            var native = recipe.m_resources?.FirstOrDefault(requirement => requirement?.m_upgraderResource == true);
            // Pricing requires the recipe to produce this exact prefab, to have no null
            // requirement, and to have a first upgrader requirement that names an item.
            if (!objectDb || !recipe.m_item || recipe.m_item.gameObject.name != prefab ||
                recipe.m_resources == null || recipe.m_resources.Any(requirement => requirement == null) ||
                native?.m_resItem == null)
            {
                quote.Status = UpgradeCostStatus.NoPrice;
                return quote;
            }
            // Collects the display names of every upgrader resource; later steps use them to keep
            // extra costs apart from what the native recipe already takes.
            foreach (var requirement in recipe.m_resources)
                if (requirement.m_upgraderResource && requirement.m_resItem)
                    quote.NativeResourceNames.Add(requirement.m_resItem.m_itemData.m_shared.m_name);

            if (percent > decimal.Zero)
            {
                var levelIngredients = ItemRecipes.Ingredients(recipe, targetLevel);
                var materials = UpgradeCostCalculator.PriceMaterials(levelIngredients, percent);
                // A material sharing a name with a native upgrader resource could never be paid,
                // because EligibleStack excludes such stacks, so it is treated as unpriceable.
                if (materials == null || materials.Any(material => quote.NativeResourceNames.Contains(material.DisplayName)))
                {
                    quote.Status = UpgradeCostStatus.NoPrice;
                    return quote;
                }
                quote.Materials = materials;
            }
            if (trophyCount > 0)
            {
                // Ordinal ordering gives the same trophy order on every machine and call, which
                // keeps the Trophies map and any payment plan built from it stable.
                foreach (var trophyName in _biomes.GetTrophies(biome).OrderBy(name => name, StringComparer.Ordinal))
                {
                    var component = objectDb.GetItemPrefab(trophyName)?.GetComponent<ItemDrop>();
                    // Only prefabs that exist, are of type Trophy and are not native upgrader
                    // resources count; if none are left, the level cannot be priced.
                    if (component && component.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy &&
                        !quote.NativeResourceNames.Contains(component.m_itemData.m_shared.m_name))
                        quote.Trophies.Add(trophyName, component.m_itemData.m_shared.m_name);
                }
                if (quote.Trophies.Count == 0)
                {
                    quote.Status = UpgradeCostStatus.NoTrophies;
                    return quote;
                }
            }
            quote.Status = UpgradeCostStatus.Ready;
            return quote;
        }

        internal bool TryBegin(Player player, ItemDrop.ItemData item, Recipe recipe, bool useWard)
        {
            // Any earlier pending attempt is dropped first, so a rejected press never leaves an
            // older attempt that TryPrepare could still accept.
            Cancel();
            var station = player?.GetCurrentCraftingStation();
            // Returns true for anything that is not a forge upgrade, so the native craft press
            // goes ahead unchanged.
            if (item == null || !recipe || !(station?.m_upgrader == true)) return true;
            var level = item.m_quality + 1;
            var tier = useWard ? WardIdol.ForRecipe(recipe) : null;
            var wardAmount = useWard ? WardIdol.RequiredAmount : 0;
            // Ward checks run before pricing, so a missing ward reports its own message rather
            // than a cost error.
            if (useWard && !CheckWardRequirements(player, recipe, level, tier, wardAmount)) return false;
            var quote = Preview(player, item, recipe);
            // A Ready quote still fails when the payment plan comes back null, that is, when the
            // counted inventory cannot cover the materials and trophies.
            if (quote.Status != UpgradeCostStatus.Free && GetPayment(quote) == null)
            {
                ShowError(player, quote);
                return false;
            }
            // The station is stored so MatchesPending can reject the attempt if the player moves
            // to another station before the craft finishes.
            _pending = (player, station, item, recipe, level, tier, wardAmount);
            return true;
        }

        internal void Cancel() => _pending = null;

        bool MatchesPending(Player player, ItemDrop.ItemData item, Recipe recipe)
        {
            // The level check makes the attempt stale once the item's quality changes; for
            // example, an attempt stored at quality 3 (level 4) no longer matches after the item
            // reaches quality 4.
            return _pending is var pending && pending.HasValue && pending.Value.Player == player &&
                   pending.Value.Item == item && pending.Value.Recipe == recipe &&
                   pending.Value.Station == player.GetCurrentCraftingStation() && pending.Value.Level == item.m_quality + 1;
        }

        internal bool? GetPendingWard(Player player, ItemDrop.ItemData item, Recipe recipe)
        {
            // Returns null when no attempt matches, otherwise whether the matching attempt will
            // spend wards.
            return MatchesPending(player, item, recipe) ? _pending.Value.WardAmount > 0 : null;
        }

        internal bool TryChangePendingWard(Player player, ItemDrop.ItemData item, Recipe recipe, bool useWard)
        {
            // pending is a copy of the stored tuple, so the changed fields take effect only when
            // it is written back to _pending below.
            if (!MatchesPending(player, item, recipe) || _pending is not { } pending) return false;
            var amount = useWard ? WardIdol.RequiredAmount : 0;
            var tier = useWard ? WardIdol.ForRecipe(recipe) : null;
            // Turning the ward on is checked in full against the stored level; turning it off
            // needs no checks.
            if (useWard && !CheckWardRequirements(player, recipe, pending.Level, tier, amount)) return false;
            pending.WardAmount = amount;
            pending.Ward = tier;
            _pending = pending;
            return true;
        }

        internal bool TryPrepare(Player player, ItemDrop.ItemData item, Recipe recipe, out UpgradeAttemptPayment prepared,
            bool consumeAttempt = true)
        {
            prepared = null;
            // The attempt is copied before Cancel may clear it, so it can still be used for this
            // call.
            var pending = _pending;
            var consumingPending = MatchesPending(player, item, recipe);
            if (consumeAttempt) Cancel();

            var quote = Preview(player, item, recipe);
            // With no attempt, nothing to charge and no upgrading station, this is not a forge
            // upgrade and needs no payment.
            if (pending == null && quote.Status == UpgradeCostStatus.Free &&
                player.GetCurrentCraftingStation()?.m_upgrader != true) return true;
            // Any forge upgrade without a matching pending attempt is refused; a Free quote is
            // shown as MissingPayment because Explain has no text for Free.
            if (!(consumingPending && pending.HasValue))
            {
                ShowError(player, quote.Status != UpgradeCostStatus.Free
                    ? quote
                    : new UpgradeQuote { Status = UpgradeCostStatus.MissingPayment });
                return false;
            }

            var (level, ward, wardAmount) = (pending.Value.Level, pending.Value.Ward, pending.Value.WardAmount);
            // A Free quote still runs through the loop below with an empty plan, so wards alone
            // can be collected.
            var materials = quote.Status == UpgradeCostStatus.Free
                ? new Dictionary<string, int>(StringComparer.Ordinal)
                : GetPayment(quote);
            if (materials == null)
            {
                ShowError(player, quote);
                return false;
            }
            // Ward rules are checked again because settings, the recipe's ward tier or the
            // inventory may have changed since TryBegin.
            if (wardAmount > 0 && !CheckWardRequirements(player, recipe, level, ward, wardAmount)) return false;
            var attempt = new UpgradeAttemptPayment { Ward = ward };
            foreach (var stack in player.GetInventory().GetAllItems())
            {
                // Ward stacks are taken first, up to the required amount; for example, needing 3
                // wards with stacks of 2 and 5 takes 2 from the first and 1 from the second. Once
                // enough are taken, further ward stacks fall through to EligibleStack, which
                // rejects them.
                if (wardAmount > 0 && ward != null && stack.m_stack > 0 && WardIdol.Matches(stack, ward))
                {
                    var count = Math.Min(stack.m_stack, wardAmount);
                    attempt.Wards.Add((stack, count));
                    wardAmount -= count;
                    continue;
                }
                if (!EligibleStack(stack, item, quote)) continue;
                var prefab = ItemRecipes.GetPrefabName(stack);
                // Each stack covers as much of its prefab's remaining need as it can, so a need of
                // 10 with stacks of 6 and 8 records 6 and then 4.
                if (prefab != null && materials.TryGetValue(prefab, out var needed) && needed > 0)
                {
                    var count = Math.Min(stack.m_stack, needed);
                    attempt.Materials.Add((stack, count));
                    materials[prefab] -= count;
                }
            }
            // Only stacks and counts are recorded here; nothing leaves the inventory in this
            // method, so a failure needs no rollback.
            if (wardAmount > 0)
            {
                player.Message(MessageHud.MessageType.Center, WardIdol.MissingMessage(ward));
                return false;
            }
            // Any prefab still owed means the inventory changed after the plan was made, so the
            // attempt is refused as a missing payment.
            if (materials.Values.Any(count => count != 0))
            {
                ShowError(player, quote);
                return false;
            }
            prepared = attempt;
            return true;
        }

        static bool CheckWardRequirements(Player player, Recipe recipe, int targetLevel, WardTier tier, int wardAmount)
        {
            // The stored tier and amount must still equal what the current settings require for
            // this recipe, so a ward attempt fails if the ward setup changed after it was chosen.
            if (tier == null || tier != WardIdol.ForRecipe(recipe) || !WardIdol.Enabled ||
                WardIdol.RequiredAmount != wardAmount || WardIdol.Count(player.GetInventory(), tier) < wardAmount)
            {
                player.Message(MessageHud.MessageType.Center, WardIdol.MissingMessage(tier));
                return false;
            }
            var forge = RepairService.GetForge(player);
            // Beyond the forge being usable, the recipe needs at least one non-ward upgrader
            // resource, no null requirement and no ward among its upgrader resources, and the
            // player must meet the native requirements for the target level unless costs are
            // waived.
            if (forge is null || !forge.CheckUsable(player, false) || recipe.m_resources == null ||
                !recipe.m_resources.Any(requirement => requirement != null && requirement.m_upgraderResource &&
                                                       requirement.m_resItem &&
                                                       !WardIdol.IsWard(requirement.m_resItem.m_itemData)) ||
                recipe.m_resources.Any(requirement => requirement == null ||
                                                      (requirement.m_upgraderResource && requirement.m_resItem &&
                                                       WardIdol.IsWard(requirement.m_resItem.m_itemData))) ||
                !ForgeCosts.AreWaived(player) && !player.HaveRequirements(
                    recipe, false, targetLevel, 1))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return false;
            }
            return true;
        }

        internal static Dictionary<string, int> GetPayment(UpgradeQuote quote)
        {
            // Only a Ready quote yields a plan; callers treat null as unaffordable or unpriced.
            return quote.Status == UpgradeCostStatus.Ready
                ? UpgradeCostCalculator.PlanPayment(quote.Materials, quote.TrophyCount,
                    quote.Trophies.Keys, quote.Available)
                : null;
        }

        static bool EligibleStack(ItemDrop.ItemData stack, ItemDrop.ItemData target, UpgradeQuote quote)
        {
            // Skips empty stacks, the item being upgraded, damaged items, wards and native
            // upgrader resources, so none of them are counted or spent as extra cost.
            return stack.m_stack > 0 && stack != target && !DamagedItem.IsMarked(stack) &&
                   !WardIdol.IsWard(stack) &&
                   !quote.NativeResourceNames.Contains(stack.m_shared.m_name);
        }

        internal static string Explain(UpgradeCostStatus status)
        {
            // Statuses with no entry, such as Free and Ready, map to an empty message.
            return status switch
            {
                UpgradeCostStatus.InvalidSettings => DamagedItem.Localize("Invalid upgrade cost configuration.", "Błędna konfiguracja kosztów ulepszania."),
                UpgradeCostStatus.UnknownBiome => DamagedItem.Localize("Assign this item to exactly one biome.", "Przypisz ten przedmiot do dokładnie jednego biomu."),
                UpgradeCostStatus.StationUnavailable => DamagedItem.Localize("The forge is unavailable.", "Kuźnia jest niedostępna."),
                UpgradeCostStatus.NoPrice => DamagedItem.Localize("No valid recipe cost is available.", "Brak prawidłowego kosztu receptury."),
                UpgradeCostStatus.NoTrophies => DamagedItem.Localize("No valid trophies are configured for this biome.", "Brak prawidłowych trofeów skonfigurowanych dla tego biomu."),
                UpgradeCostStatus.MissingPayment => DamagedItem.Localize("You need the listed materials and enough trophies from this biome.", "Potrzebujesz wskazanych surowców i odpowiedniej liczby trofeów z tego biomu."),
                _ => ""
            };
        }

        static void ShowError(Player player, UpgradeQuote quote)
        {
            // A Ready quote reaching here means it was priced but could not be paid, so it is
            // reported as MissingPayment.
            var message = Explain(quote.Status == UpgradeCostStatus.Ready ? UpgradeCostStatus.MissingPayment : quote.Status);
            // The prefab name is added so the player can see which item needs a biome entry in the
            // settings.
            if (quote.Status == UpgradeCostStatus.UnknownBiome && quote.ItemPrefab != null)
                message += $" [{quote.ItemPrefab}]";
            player.Message(MessageHud.MessageType.Center, message);
        }
    }
}
