/*
 * Job 1 (start, headless start, patch failure, unload) and job 11 (settings migration).
 */
using System.IO;
using System.Linq;
using System.Reflection;
using ForgeOfDestiny.Example;
using ForgeOfDestiny.Networking;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ForgeOfDestiny.Tests;

/// <summary>
/// Checks what loading the plug-in patches and adds, using Harmony's patch records filtered by the
/// plug-in's GUID.
/// </summary>
public class StartTests
{
    /// <summary>
    /// Resolved once; three facts check whether this method carries the plug-in's patch.
    /// </summary>
    private static readonly MethodInfo DoCrafting = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.DoCrafting));

    /// <summary>
    /// True only when the method has patch info and the plug-in GUID is among its owners. A method
    /// that was never patched gives null info, which ?. and == true turn into false.
    /// </summary>
    private static bool Patched(MethodBase method) =>
        Harmony.GetPatchInfo(method)?.Owners.Contains(ForgeOfDestinyPlugin.PluginGuid) == true;

    /// <summary>
    /// Type names of every MonoBehaviour on the plug-in's object, in component order, which shows
    /// the windows that a start added.
    /// </summary>
    private static string[] Windows(Session session) =>
        session.Plugin.GetComponents<MonoBehaviour>().Select(part => part.GetType().Name).ToArray();

    [Fact]
    public void StartPatchesEverythingAddsWindowsWritesSettingsAndUnloadUnpatches()
    {
        using var session = new Session(world: false);
        Assert.Contains("[Info   : Better Forge of Potential] Better Forge of Potential 1.0.1 loaded.", session.Log);
        // Assert.Equal compares arrays element by element, so the component order is checked too.
        Assert.Equal(new[] { "ForgeOfDestinyPlugin", "RepairWindow", "UpgradeCostWindow" }, Windows(session));
        Assert.True(Patched(DoCrafting));
        Assert.True(Patched(AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList")));
        // Each key must appear as "key = " at the start of a line, which shows that the first
        // start wrote every setting to the file.
        string settings = File.ReadAllText(session.SettingsFile);
        foreach (string key in new[] { "WriteStartupMessage", "EnableDamageInsteadOfDestruction", "DoubleUpgradeChance", "MaxItemLevel",
                     "EnableWardIdol", "WardIdolsPerProtectedFailure", "EnableDropService", "WardIdolDropMultiplier", "LevelCosts",
                     "FirstChargedLevel", "MaterialCostPercent", "StartingTrophyCost", "TrophyIncreaseEveryLevels", "MaxTrophyCost",
                     "Swamp", "RepairMaterialCostPercent", "ExcludedRepairMaterialPrefabs", "RepairRecipeSelection",
                     "RequireIdolForRepair", "CostDefaultsVersion" })
            Assert.Contains("\n" + key + " = ", settings);

        // Destroying the plug-in object is the unload path; afterwards no method in Harmony's
        // patched set may still list the plug-in as an owner.
        Object.Destroy(session.Plugin.gameObject);
        Assert.False(Patched(DoCrafting));
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), Patched);
    }

    [Fact]
    public void HeadlessStartAddsNoWindowAndSkipsTheInterfacePatches()
    {
        // A headless start adds only the plug-in component and leaves DoCrafting and
        // OnCraftPressed alone, yet still patches the ZNet connection hook and logs the start
        // message.
        using var session = new Session(world: false, headless: true);
        Assert.Equal(new[] { "ForgeOfDestinyPlugin" }, Windows(session));
        Assert.False(Patched(DoCrafting));
        Assert.False(Patched(AccessTools.Method(typeof(InventoryGui), "OnCraftPressed")));
        Assert.True(Patched(AccessTools.Method(typeof(ZNet), "OnNewConnection")));
        Assert.Contains("loaded.", session.Log);
    }

    /// <summary>Another mod's transpiler has put an instruction between the upgrade chance and its comparison.</summary>
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Reshape(System.Collections.Generic.IEnumerable<CodeInstruction> code)
    {
        // Passes every instruction through and adds a Nop after each load of m_upgradeChance, so
        // the field load is no longer directly followed by its comparison.
        foreach (CodeInstruction instruction in code)
        {
            yield return instruction;
            if (instruction.LoadsField(AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_upgradeChance")))
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Nop);
        }
    }

    [Fact]
    public void APatchThatCannotApplyUnpatchesStopsNetworkingAndLogsTheError()
    {
        // Uses a separate Harmony ID so its transpiler can be removed in finally without touching
        // the plug-in's patches.
        var other = new Harmony("another.mod");
        other.Patch(DoCrafting, transpiler: new HarmonyMethod(typeof(StartTests), nameof(Reshape)));
        // The finally block removes the other mod's patch even if an assertion fails, since later
        // tests need DoCrafting unchanged.
        try
        {
            using var session = new Session(world: false);
            // Expected here: the error and its reason are logged, there is no "loaded." line, no
            // window is added, every plug-in patch is rolled back and the network authority is
            // left null.
            Assert.Contains("[Error  : Better Forge of Potential] Better Forge of Potential patches could not be applied.", session.Log);
            Assert.Contains("Unsupported InventoryGui.DoCrafting IL.", session.Log);
            Assert.DoesNotContain("loaded.", session.Log);
            Assert.Equal(new[] { "ForgeOfDestinyPlugin" }, Windows(session));
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), Patched);
            // Reads ForgeNetwork's private static _authority by reflection; null shows that
            // networking is not running after the failed start.
            Assert.Null(typeof(ForgeNetwork).GetField("_authority", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }
        finally
        {
            other.UnpatchAll(other.Id);
        }
    }

    [Fact]
    public void OldCostDefaultsAreMigratedOnceAndAnEditBackSurvives()
    {
        // Seeds the settings file with the old defaults: a repair percent of 5 and a six-entry
        // level table.
        using var session = new Session(world: false,
            settings: "[Repair]\nRepairMaterialCostPercent = 5\n[UpgradeCosts]\nLevelCosts = 5:1:2;6:2:2;7:3:3;8:4:3;9:5:4;10:6:5;\n");
        string settings = File.ReadAllText(session.SettingsFile);
        // Start replaces those values with the current defaults (2 and Automatic) and records
        // CostDefaultsVersion 1.
        Assert.Contains("RepairMaterialCostPercent = 2\n", settings);
        Assert.Contains("LevelCosts = Automatic\n", settings);
        Assert.Contains("CostDefaultsVersion = 1\n", settings);

        // Writing 5 back and loading the plug-in again from the same folder must keep the 5,
        // because the recorded version stops the migration from running a second time.
        session.Set("Repair", "RepairMaterialCostPercent", 5);
        Object.Destroy(session.Plugin.gameObject);
        session.Plugin = World.LoadPlugin(session.Folder);
        Assert.Contains("RepairMaterialCostPercent = 5\n", File.ReadAllText(session.SettingsFile));
    }
}
