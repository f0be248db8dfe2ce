/*
 * Lists the ways a repair recipe can be chosen among several.
 */
namespace ForgeOfDestiny.Repairs
{
    internal enum RepairRecipeSelection
    {
        LowestTotal,
        HighestTotal,
        Alphabetical
    }
}
