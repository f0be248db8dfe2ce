/*
 * Handles a failed upgrade's damage outcome: a config switch, a guard that refuses damaged items,
 * and steps that remove or damage the original item.
 */
using BepInEx.Configuration;
using ForgeOfDestiny.Equipment;
using ForgeOfDestiny.Items;
using ForgeOfDestiny.Networking;

namespace ForgeOfDestiny.Upgrades;

internal static class UpgradeDamage
{
    private static ConfigEntry<bool> _enabled = null!;

    internal static void BindConfig(ConfigFile config)
    {
        // Must run before IsEnabled, which reads the bound entry.
        _enabled = ForgeSettings.Bind(config, "Forge", "EnableDamageInsteadOfDestruction", true,
            "Damage the existing item on a failed Forge of Potential upgrade. Uszkadza istniejący przedmiot po nieudanym ulepszeniu w Kuźni potencjału.");
    }
    internal static bool BlockIfDamaged(Player player, ItemDrop.ItemData item)
    {
        if (!item.IsMarked())
        {
            return false;
        }
        // Player may be absent. The refusal still returns true, just without a notice.
        if (player)
        {
            DamagedItem.Notify(player, item, "Cannot upgrade a damaged item", "Nie można ulepszyć uszkodzonego przedmiotu");
        }
        return true;
    }
    internal static bool IsEnabled() => _enabled.Value;

    internal static void RemoveOriginal(Player player, ItemDrop.ItemData original)
    {
        // Unequips before removing, so the item leaves both equipment and inventory.
        player.UnequipItem(original);
        player.GetInventory().RemoveItem(original);
    }

    internal static void MarkDamaged(Player player, ItemDrop.ItemData item)
    {
        // Zero durability and the custom-data flag mark the item, then DamagedEquipment.Remove
        // runs for the player.
        item.m_durability = 0;
        item.m_customData[DamagedItem.MarkerKey] = "true";
        DamagedEquipment.Remove(player, item);
        DamagedItem.Notify(player, item, "The upgrade damaged the item", "Próba ulepszenia uszkodziła przedmiot");
    }
}
