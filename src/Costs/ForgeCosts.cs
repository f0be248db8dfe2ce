/*
 * Costs are waived by the player's no-cost cheat or by the world global key cast from 25.
 */
namespace ForgeOfDestiny.Costs
{
    internal static class ForgeCosts
    {
        internal static bool AreWaived(Player player) => player.NoCostCheat() || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey((GlobalKeys)25));
    }
}
