/*
 * Defines byte-sized codes for the two forge operations and for the three answers a host can give.
 */
namespace ForgeOfDestiny.Networking
{
    internal enum ForgeOperation : byte
    {
        Upgrade,
        Restore
    }

    internal enum ForgeDecision : byte
    {
        Denied,
        Approved,
        SettingsChanged
    }
}
