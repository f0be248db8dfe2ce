/*
 * Declares an upgrade's three outcomes and the three ways its cost settles.
 */
namespace ForgeOfDestiny.Upgrades
{
 internal enum UpgradeOutcome { Failure, Success, DoubleSuccess }
 internal enum UpgradeSettlement { Aborted, Regular, Protected }
}
