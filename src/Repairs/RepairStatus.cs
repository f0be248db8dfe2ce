/*
 * Lists each status a repair attempt can report, from ready to in progress.
 */
namespace ForgeOfDestiny.Repairs
{
    internal enum RepairStatus
    {
        Ready,
        Restored,
        StationUnavailable,
        InvalidItem,
        NoPrice,
        InsufficientMaterials,
        InProgress
    }
}
