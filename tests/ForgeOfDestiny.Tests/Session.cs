/*
 * One run of the host for a test: a fresh game folder, the plug-in loaded as BepInEx loads it,
 * optionally the example's world, and the console captured so the log can be read. Disposing
 * unloads the plug-in and the scene. Tests share the engine's static state, so they run one at a
 * time.
 */
using System;
using System.IO;
using BepInEx;
using ForgeOfDestiny.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ForgeOfDestiny.Tests;

internal sealed class Session : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new();
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "fod-" + Guid.NewGuid().ToString("N"));
    internal BaseUnityPlugin Plugin;
    internal World World;

    internal Session(bool world = true, bool headless = false, string settings = null)
    {
        Console.SetOut(_log);
        // The game loads a plug-in once a process; each session starts with its settings registry empty.
        ((System.Collections.IList)typeof(Networking.ForgeSettings).GetField("Gameplay", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
        if (settings != null)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            File.WriteAllText(SettingsFile, settings);
        }
        Plugin = World.LoadPlugin(Folder, headless);
        if (world) World = World.Build();
    }

    internal string SettingsFile => Path.Combine(Folder, "BepInEx", "config", "pl.forgeofdestiny.cfg");
    internal string Log => _log.ToString();
    internal Player Player => World.Player;
    internal Inventory Inventory => World.Player.GetInventory();

    /// <summary>Sets a setting the way a player editing the file and the game reloading it would.</summary>
    internal void Set(string section, string key, object value)
    {
        File.AppendAllText(SettingsFile, $"\n[{section}]\n{key} = {Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)}\n");
        Plugin.Config.Reload();
    }

    /// <summary>A requirement slot as shown: name, amount and tooltip, or nothing when it is hidden.</summary>
    internal static string[] Slot(InventoryGui gui, int index)
    {
        Transform slot = gui.m_recipeRequirementList[index].transform;
        return slot.Find("res_icon").gameObject.activeSelf
            ? new[] { slot.Find("res_name").GetComponent<TMPro.TMP_Text>().text, slot.Find("res_amount").GetComponent<TMPro.TMP_Text>().text, slot.GetComponent<UITooltip>().m_text }
            : new string[0];
    }

    public void Dispose()
    {
        if (Plugin) UnityEngine.Object.Destroy(Plugin.gameObject);
        Host.Reset();
        Player.m_localPlayer = null;
        Console.SetOut(_console);
        Directory.Delete(Folder, true);
    }
}
