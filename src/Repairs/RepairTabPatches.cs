/*
 * Harmony patches that let RepairWindow take over InventoryGui's crafting panel. Each hook
 * forwards to RepairWindow, which acts only when the repair tab is open for that GUI and otherwise
 * leaves vanilla behaviour alone. Switching to the craft or upgrade tab, or hiding the GUI, closes
 * the repair tab.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using ForgeOfDestiny.Networking;
using HarmonyLib;

namespace ForgeOfDestiny.Repairs
{
    [HarmonyPatch]
    internal static class RepairTabPatches
    {
        /// <summary>
        /// Harmony calls Prepare first; returning false on a headless instance skips every patch in
        /// this class.
        /// </summary>
        private static bool Prepare() => !ForgeNetwork.IsHeadless;

        /// <summary>
        /// Inserts a call to RepairWindow.PopulateItems(this) right after m_availableRecipes is
        /// cleared. When it returns true, execution jumps to the instruction five before the first
        /// load of m_recipeListSpace, skipping everything in between.
        /// </summary>
        [HarmonyTranspiler, HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        private static IEnumerable<CodeInstruction> PopulateRepairList(
            IEnumerable<CodeInstruction> source, ILGenerator generator)
        {
            List<CodeInstruction> code = new(source);
            FieldInfo recipes = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
            FieldInfo space = AccessTools.Field(typeof(InventoryGui), "m_recipeListSpace");
            int clear = code.FindIndex(instruction => instruction.operand is MethodInfo method &&
                method.DeclaringType == recipes.FieldType && method.Name == "Clear");
            int branch = code.FindIndex(instruction => instruction.LoadsField(space)) - 5;
            // The jump target must be ldarg.0, a load of m_availableRecipes, then a Count getter
            // call. Any mismatch throws, so patching fails instead of inserting at the wrong
            // place.
            if (clear < 1 || !code[clear - 1].LoadsField(recipes) || branch <= clear ||
                code[branch].opcode != OpCodes.Ldarg_0 || !code[branch + 1].LoadsField(recipes) ||
                code[branch + 2].operand is not MethodInfo method || method.DeclaringType != recipes.FieldType ||
                method.Name != "get_Count")
                throw new System.InvalidOperationException("Unsupported InventoryGui.UpdateRecipeList IL.");

            Label normal = generator.DefineLabel();
            code[branch].labels.Add(normal);
            code.InsertRange(clear + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                CodeInstruction.Call(typeof(RepairWindow), nameof(RepairWindow.PopulateItems)),
                new CodeInstruction(OpCodes.Brtrue, normal)
            });
            return code;
        }

        /// <summary>
        /// A prefix returning false skips the original, so the vanilla list is replaced only when
        /// RenderRequirements handled the repair tab.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "SetupRequirementList",
             new[] { typeof(int), typeof(Player), typeof(bool), typeof(int) })]
        private static bool RequirementList(InventoryGui __instance, Player player) =>
            !RepairWindow.RenderRequirements(__instance, player);

        /// <summary>
        /// Runs after vanilla UpdateRecipe, so the repair text overwrites what it set.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "UpdateRecipe",
             new[] { typeof(Player), typeof(float) })]
        private static void RenderDetails(InventoryGui __instance, Player player) =>
            RepairWindow.RenderDetails(__instance, player);

        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "OnTabCraftPressed")]
        private static void LeaveForCrafting(InventoryGui __instance) =>
            RepairWindow.Leave(__instance);

        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "OnTabUpgradePressed")]
        private static void LeaveForUpgrading(InventoryGui __instance) =>
            RepairWindow.Leave(__instance);

        /// <summary>
        /// Cancels any outstanding ForgeClient request before leaving the tab.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static void LeaveRepairTab(InventoryGui __instance)
        {
            ForgeClient.Cancel();
            RepairWindow.Leave(__instance);
        }
    }
}
