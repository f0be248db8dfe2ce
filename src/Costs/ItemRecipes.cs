/*
 * Reads recipes from the object database and turns them into material lists sorted by prefab name.
 * ForItem finds enabled recipes that produce a prefab. Ingredients gives the materials for one
 * quality level, and CumulativeIngredients sums every level from 1 to the target; both skip
 * upgrader resources and excluded names. For one-ingredient recipes, each material comes as its
 * own single-element set. All are lazy, so ObjectDB.instance is read when enumerated.
 */
using System.Collections.Generic;
using System.Linq;

namespace ForgeOfDestiny.Costs
{
   /// <summary>
   /// Czysta geometria receptur używana przez ulepszanie i odkuwanie; bez efektów rozgrywki.
   /// </summary>
    internal readonly struct MaterialAmount
    {
       /// <param name="prefabName">Nazwa prefabu materiału z receptury.</param>
       /// <param name="displayName">Tekst tokena współpracujący z dotychczasowym formatowaniem kosztów.</param>
       /// <param name="amount">Liczba sztuk po zastosowaniu procentu oraz zaokrąglenia w górę.</param>
        internal MaterialAmount(string prefabName, string displayName, int amount)
        {
            PrefabName = prefabName;
            DisplayName = displayName;
            Amount = amount;
        }

        internal string PrefabName { get; }

        internal string DisplayName { get; }

        internal int Amount { get; }
    }

    internal static class ItemRecipes
    {
        /// <summary>
        /// When the item has no drop prefab and the object database exists, looks the prefab up by
        /// shared item data; returns null if neither yields one.
        /// </summary>
        internal static string GetPrefabName(ItemDrop.ItemData item)
        {
            var prefab = item.m_dropPrefab;
            if (!prefab && ObjectDB.instance) prefab = ObjectDB.instance.GetItemPrefab(item.m_shared);
            return prefab ? prefab.name : null;
        }

        // Ordinal zachowuje deterministyczny wybór bez kulturowego porządkowania etykiet.
        internal static IEnumerable<Recipe> ForItem(string prefabName) => ObjectDB.instance.m_recipes
            .Where(recipe => recipe && recipe.m_enabled && recipe.m_amount > 0 && recipe.m_item && recipe.m_item.gameObject.name == prefabName)
            .OrderBy(recipe => recipe.name, System.StringComparer.Ordinal);

        // Alternatywa zachowuje jeden z wymaganych materiałów, jak klasyczne RequireOnlyOneIngredient.
        internal static IEnumerable<MaterialAmount[]> Ingredients(Recipe recipe, int quality, HashSet<string> exclusions = null)
        {
            // Yields nothing at all, rather than an empty set, when the recipe has no resource
            // list.
            if (recipe.m_resources == null) yield break;
            // Duplicate requirements for one prefab stay separate entries here;
            // RecipeAmounts.Price merges them when pricing.
            var materials = MaterialRequirements(recipe, exclusions)
                .Select(requirement => new MaterialAmount(requirement.m_resItem.gameObject.name, requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(quality)))
                .Where(material => material.Amount > 0)
                .OrderBy(material => material.PrefabName, System.StringComparer.Ordinal)
                .ToArray();
            // A normal recipe yields one set, which is empty when every amount is zero.
            if (!recipe.m_requireOnlyOneIngredient)
            {
                yield return materials;
                yield break;
            }
            foreach (var material in materials) yield return new[] { material };
        }

        /// <summary>
        /// A null exclusion set excludes nothing, because the null-conditional result is then not
        /// true.
        /// </summary>
        private static IEnumerable<Piece.Requirement> MaterialRequirements(Recipe recipe, HashSet<string> exclusions) => (recipe.m_resources ?? System.Array.Empty<Piece.Requirement>())
            .Where(requirement => requirement != null && !requirement.m_upgraderResource && requirement.m_resItem && exclusions?.Contains(requirement.m_resItem.gameObject.name) != true);

        // Agreguje ilość wszystkich poziomów wymaganych do osiągnięcia celu, więc receptury odkuwania są niezależne od źródła poziomu.
        internal static IEnumerable<(string PrefabName, string DisplayName, long Amount)[]> CumulativeIngredients(Recipe recipe, int quality, HashSet<string> exclusions)
        {
            if (recipe.m_resources == null) yield break;
            var totals = new SortedDictionary<string, (string Display, long Amount)>(System.StringComparer.Ordinal);
            // Sums levels 1 to quality, so per-level amounts 4, 2 and 2 at quality 3 give 8; a
            // quality below 1 adds nothing.
            for (int level = 1; level <= quality; level++)
                foreach (var requirement in recipe.m_resources.Where(requirement => requirement != null && !requirement.m_upgraderResource && requirement.m_resItem && exclusions?.Contains(requirement.m_resItem.gameObject.name) != true))
                {
                    string prefabName = requirement.m_resItem.gameObject.name;
                    // Totals are long, so sums over many levels stay exact past the int range.
                    long amount = (totals.TryGetValue(prefabName, out var total) ? total.Amount : 0L) + requirement.GetAmount(level);
                    // The display name comes from the last requirement seen for that prefab.
                    totals[prefabName] = (requirement.m_resItem.m_itemData.m_shared.m_name, amount);
                }
            // Drops totals that are not positive and rebuilds the ordinal-sorted map.
            totals = new SortedDictionary<string, (string Display, long Amount)>(totals.Where(entry => entry.Value.Amount > 0).ToDictionary(entry => entry.Key, entry => entry.Value), System.StringComparer.Ordinal);
            // Unlike Ingredients, nothing is yielded when every total is zero.
            if (totals.Count == 0) yield break;
            var materials = totals.Select(entry => (entry.Key, entry.Value.Display, entry.Value.Amount)).ToArray();
            if (!recipe.m_requireOnlyOneIngredient)
            {
                yield return materials;
                yield break;
            }
            foreach (var material in materials) yield return new[] { material };
        }
    }
}
