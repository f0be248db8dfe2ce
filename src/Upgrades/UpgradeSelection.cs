/*
 * Keeps the player's ward choice tied to one upgrade context. Track must be called with the
 * current player, item and recipe before UseWard is read, and a change in any of them, in the
 * station or in the item's quality clears the choice.
 */
namespace ForgeOfDestiny.Upgrades;

/// <summary>Remembers which optional upgrade materials the player selected.</summary>
internal sealed class UpgradeSelection
{
    Player _player;
    CraftingStation _station;
    ItemDrop.ItemData _item;
    Recipe _recipe;
    int _quality;

    /// <summary>Gets or sets whether the next native upgrade uses its Warded ingredient set.</summary>
    internal bool UseWard { get; set; }

    /// <summary>Clears the selection when the tracked item or station changes.</summary>
    internal void Track(Player player, ItemDrop.ItemData item, Recipe recipe)
    {
        CraftingStation station = player?.GetCurrentCraftingStation();
        // A null item counts as quality 0. Because quality is compared, upgrading the same item to
        // its next level also resets UseWard.
        int quality = item?.m_quality ?? 0;
        if (_player == player && _station == station && _item == item &&
            _recipe == recipe && _quality == quality) return;

        _player = player;
        _station = station;
        _item = item;
        _recipe = recipe;
        _quality = quality;
        UseWard = false;
    }
}
