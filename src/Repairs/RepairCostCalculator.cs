/*
 * Works out repair materials from four settings: a percentage, excluded prefab names, a
 * recipe-choice rule and an optional idol. Calculate checks its inputs and prices every recipe for
 * the target prefab through PriceRecipe. PriceRecipe turns each ingredient list that
 * CumulativeIngredients yields for the quality into amounts with RecipeAmounts.Price, and
 * Calculate then keeps one priced list by the chosen rule. A null result means no repair price
 * could be formed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ForgeOfDestiny.Costs;
using ForgeOfDestiny.Networking;
using static ForgeOfDestiny.Costs.ItemRecipes;

namespace ForgeOfDestiny.Repairs;

/// <summary>Prices a repair as a percentage of the item's cumulative creation and upgrade materials.</summary>
internal sealed class RepairCostCalculator
{
    internal const float DefaultMaterialPercent = 2f;

    readonly ConfigEntry<float> _basePercent;
    readonly ConfigEntry<string> _excludedPrefabs;
    readonly ConfigEntry<RepairRecipeSelection> _selection;
    readonly ConfigEntry<bool> _requireIdol;

    internal RepairCostCalculator(ConfigFile config)
    {
        _basePercent = ForgeSettings.Bind(config, "Repair", "RepairMaterialCostPercent", DefaultMaterialPercent,
            "Percent of the total native creation and upgrade materials through the current level. " +
            "Procent sumy natywnych kosztów stworzenia i ulepszeń do aktualnego poziomu.");
        _excludedPrefabs = ForgeSettings.Bind(config, "Repair", "ExcludedRepairMaterialPrefabs", "",
            "Material prefab names excluded from restoration, separated by commas or semicolons. " +
            "Prefabrykaty wyłączone z odbudowy, rozdzielone przecinkiem lub średnikiem.");
        _selection = ForgeSettings.Bind(config, "Repair", "RepairRecipeSelection", RepairRecipeSelection.LowestTotal,
            "How to choose a recipe: LowestTotal, HighestTotal, or Alphabetical. " +
            "Reguła wyboru receptury: LowestTotal, HighestTotal lub Alphabetical.");
        _requireIdol = ForgeSettings.Bind(config, "Repair", "RequireIdolForRepair", false,
            "Add one appropriate statuette to the restoration cost. Dodaje do kosztu odbudowy jeden odpowiedni posążek.");
    }

    internal IReadOnlyList<MaterialAmount> Calculate(ItemDrop.ItemData item) =>
        Calculate(GetPrefabName(item), item.m_quality);

    internal IReadOnlyList<MaterialAmount> Calculate(string targetPrefab, int quality)
    {
        float basePercent = _basePercent.Value;
        // Rejects quality outside 1..65535, percents that are not positive (the negated comparison
        // also catches NaN) and percents above the upper bound.
        if (!ObjectDB.instance || targetPrefab == null || quality is < 1 or > ushort.MaxValue ||
            !(basePercent > 0f) || !(basePercent <= int.MaxValue * 100d)) return null;

        decimal percent = (decimal)basePercent;
        // A very small positive float converts to decimal zero, so it is rejected here as well.
        if (percent == 0m) return null;
        // Exclusions are split on commas or semicolons, trimmed and compared without regard to
        // case; an empty setting gives an empty set.
        HashSet<string> exclusions = new HashSet<string>(
            _excludedPrefabs.Value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => name.Trim()),
            StringComparer.OrdinalIgnoreCase);

        MaterialAmount[] best = null;
        long bestTotal = 0;
        foreach (Recipe recipe in ForItem(targetPrefab))
            foreach (MaterialAmount[] priced in PriceRecipe(recipe, exclusions, quality, percent))
            {
                // Alphabetical returns the first priced list found, so the result depends on the
                // order in which ForItem yields recipes.
                if (_selection.Value == RepairRecipeSelection.Alphabetical) return priced;
                long total = priced.Sum(material => material.Amount);
                bool better = _selection.Value == RepairRecipeSelection.HighestTotal
                    ? total > bestTotal : total < bestTotal;
                // Ties keep the earlier list because better needs a strict comparison; with
                // LowestTotal, totals of 12, 9 and 9 keep the second list.
                if (best == null || better)
                {
                    best = priced;
                    bestTotal = total;
                }
            }
        return best;
    }

    IEnumerable<MaterialAmount[]> PriceRecipe(Recipe recipe, HashSet<string> exclusions, int quality,
        decimal percent)
    {
        if (recipe.m_resources == null) yield break;
        // The idol is the first requirement flagged as the upgrader resource. With the idol rule
        // on, a recipe without such a requirement yields no price.
        ItemDrop idol = _requireIdol.Value
            ? recipe.m_resources.FirstOrDefault(requirement => requirement != null && requirement.m_upgraderResource)?.m_resItem
            : null;
        if (_requireIdol.Value && !idol) yield break;
        foreach ((string item, string display, long amount)[] ingredients in
            CumulativeIngredients(recipe, quality, exclusions))
        {
            MaterialAmount[] price = RecipeAmounts.Price(ingredients, percent);
            // A null price, or an idol amount that cannot grow, drops only that one ingredient
            // list.
            if (price != null && AddIdol(price, idol) is { } result) yield return result;
        }
    }

    /// <summary>Adds one idol to the price, or returns null when its amount cannot grow further.</summary>
    static MaterialAmount[] AddIdol(MaterialAmount[] price, ItemDrop idol)
    {
        var result = new List<MaterialAmount>(price);
        if (idol)
        {
            string prefab = idol.gameObject.name;
            int matching = result.FindIndex(material => material.PrefabName == prefab);
            // An idol already among the materials gains one, e.g. 3 becomes 4; otherwise a new
            // line of 1 is added under the idol's shared name.
            if (matching < 0) result.Add(new MaterialAmount(prefab, idol.m_itemData.m_shared.m_name, 1));
            else
            {
                MaterialAmount material = result[matching];
                if (material.Amount == int.MaxValue) return null;
                result[matching] = new MaterialAmount(prefab, material.DisplayName, material.Amount + 1);
            }
        }

        return result.ToArray();
    }
}

/// <summary>One repair material with the amount available to the player.</summary>
internal readonly struct RepairCostLine
{
    internal RepairCostLine(MaterialAmount material, int available)
    {
        Material = material;
        Available = available;
    }

    internal MaterialAmount Material { get; }
    internal int Available { get; }
}
