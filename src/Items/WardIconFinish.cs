/*
 * Lists the three finishes a ward icon can have.
 */
namespace ForgeOfDestiny.Items
{
    internal enum WardIconFinish
    {
        Gold,
        Bronze,
        Bloodgold
    }
}
