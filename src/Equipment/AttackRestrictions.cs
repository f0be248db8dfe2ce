/*
 * Blocks flagged weapons at every stage of an attack: starting or drawing, starting without
 * animation, and the trigger and projectile-burst steps of an attack already running. Each prefix
 * returns false to skip the game's method when the weapon is flagged.
 */
using System.Collections.Generic;
using System.Reflection;
using ForgeOfDestiny.Items;
using HarmonyLib;

namespace ForgeOfDestiny.Equipment
{
    [HarmonyPatch]
    internal static class AttackStartRestrictions
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Attack), nameof(Attack.Start));
            yield return AccessTools.Method(typeof(Attack), nameof(Attack.StartDraw));
        }

        private static bool Prefix(ItemDrop.ItemData weapon, ref bool __result)
        {
            if (!DamagedItem.IsMarked(weapon))
                return true;

            // Reports the attack as not started, because the skipped original never sets the
            // result itself.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.StartWithoutAnimation))]
    internal static class ImmediateAttackRestriction
    {
        private static bool Prefix(ItemDrop.ItemData weapon) =>
            !DamagedItem.IsMarked(weapon);
    }

    [HarmonyPatch]
    internal static class ActiveAttackRestrictions
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Attack), nameof(Attack.OnAttackTrigger));
            // Taken by string name rather than nameof, so a renamed game method would leave
            // AccessTools.Method without a match.
            yield return AccessTools.Method(typeof(Attack), "FireProjectileBurst");
        }

        /// <summary>
        /// Reads the weapon from the running attack, so an item flagged mid-attack stops further
        /// hits and projectiles.
        /// </summary>
        private static bool Prefix(Attack __instance) =>
            !DamagedItem.IsMarked(__instance.GetWeapon());
    }
}
