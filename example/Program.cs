/*
 * Starts the plug-in in the stand-in host. With no argument it builds a small world, upgrades an
 * iron sword at the forge through the crafting panel and prints what happened; "headless" starts
 * it as a dedicated server starts it, with no graphics device.
 */
using System;
using System.IO;
using ForgeOfDestiny.Example;
using UnityEngine;

string folder = Path.Combine(Path.GetTempPath(), "forge-of-destiny-example");
bool headless = args.Length > 0 && args[0] == "headless";
var plugin = World.LoadPlugin(folder, headless);
Console.WriteLine("Components: " + string.Join(", ", Array.ConvertAll(plugin.GetComponents<MonoBehaviour>(), part => part.GetType().Name)));
Console.WriteLine("Settings file: " + plugin.Config.ConfigFilePath);
if (headless) return;

World world = World.Build();
UnityEngine.Random.InitState(7);
ItemDrop.ItemData sword = world.Give("SwordIron", quality: 4);
world.Give("Iron", 40);
world.Give("Upgrader2Weapon", 2);
world.Give("TrophyDraugr", 2);
world.PressUpgrade(sword);
World.Frames(30);
foreach (string message in world.Player.m_messages) Console.WriteLine("Player sees: " + message);
Console.WriteLine($"Iron sword: quality {sword.m_quality}, durability {sword.m_durability}, " +
    $"damaged {sword.m_customData.ContainsKey("ForgeOfDestiny.Damaged")}, in inventory {world.Player.GetInventory().ContainsItem(sword)}");
Console.WriteLine($"Left: iron {world.Player.GetInventory().CountItems("Iron")}, idols {world.Player.GetInventory().CountItems("Battle idol 2")}, " +
    $"trophies {world.Player.GetInventory().CountItems("Draugr trophy")}");
