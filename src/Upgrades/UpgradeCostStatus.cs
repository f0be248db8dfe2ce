/*
 * Declares each reason an upgrade cost can or can't be paid, and the effect variants a forge can
 * show.
 */
namespace ForgeOfDestiny.Upgrades
{
    internal enum UpgradeCostStatus { Free, InvalidSettings, UnknownBiome, StationUnavailable, NoPrice, NoTrophies, MissingPayment, Ready }
    internal enum ForgeEffectVariant { None, GreenSuccess, GoldWard }
}
