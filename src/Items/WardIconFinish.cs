/*
 * Lists the three finishes a ward icon can have.
 */
using System.Collections.Concurrent;
using UnityEngine;

namespace ForgeOfDestiny.Items
{
    internal enum WardIconFinish
    {
        Gold,
        Bronze,
        Bloodgold
    }
}
