/*
 * Starts the plug-in in the stand-in host. With no argument it builds a small world, upgrades an
 * iron sword and restores a damaged chest piece at the forge through the crafting panel and
 * prints what happened; "headless" starts it as a dedicated server starts it, with no graphics
 * device. "server <port> [address]" runs a
 * headless dedicated server for two minutes at most; "client <port> [address]" joins it as a
 * player at the forge, upgrades and restores an item through the panel and prints what happened.
 */
using System;
using System.IO;
using ForgeOfDestiny.Example;
using Jotunn.Managers;
using UnityEngine;

string mode = args.Length > 0 ? args[0] : "";
string folder = Path.Combine(Path.GetTempPath(), "forge-of-destiny-example-" + (mode == "" ? "game" : mode));
bool headless = mode is "headless" or "server";
var plugin = World.LoadPlugin(folder, headless);
Console.WriteLine("Components: " + string.Join(", ", Array.ConvertAll(plugin.GetComponents<MonoBehaviour>(), part => part.GetType().Name)));
Console.WriteLine("Settings file: " + plugin.Config.ConfigFilePath);
if (mode == "headless") return;

int port = args.Length > 1 ? int.Parse(args[1]) : 0;
string address = args.Length > 2 ? args[2] : "127.0.0.1";
if (mode == "server")
{
    World.Build(net => (net.m_isDedicated, net.m_port, net.m_address) = (true, port, address));
    Console.WriteLine($"Listening on {address}:{port}");
    var clock = System.Diagnostics.Stopwatch.StartNew();
    while (clock.Elapsed < TimeSpan.FromMinutes(2)) World.FramesUntil(() => false, 50);
    return;
}

bool synced = false;
SynchronizationManager.OnConfigurationSynchronized += (_, _) => synced = true;
World world = mode == "client"
    ? World.Build(net => (net.m_isServer, net.m_sessionID, net.m_port, net.m_address) = (false, 2, port, address))
    : World.Build();
if (mode == "client") Console.WriteLine("Settings synchronized: " + World.FramesUntil(() => synced));
UnityEngine.Random.InitState(7);
ItemDrop.ItemData sword = world.Give("SwordIron", quality: 4);
world.Give("Iron", 40);
world.Give("Upgrader2Weapon", 2);
world.Give("TrophyDraugr", 2);
world.PressUpgrade(sword);
// A client waits for the server's answer, or for its own timeout after ten seconds.
int frames = mode == "client" ? int.MaxValue : 100;
World.FramesUntil(() => world.Player.GetInventory().CountItems("Battle idol 2") < 2 || world.Player.m_messages.Count > 0, frames);
World.Frames(2);
Report("Iron sword", sword);

ItemDrop.ItemData chest = world.Give("ArmorIronChest", quality: 3);
world.Give("Wood", 1);
chest.m_durability = 0f;
chest.m_customData["ForgeOfDestiny.Damaged"] = "true";
world.Gui.m_tabUpgrade.transform.parent.Find("ForgeOfDestiny.RepairTab").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
World.Frames(1);
world.Select(chest);
world.Gui.m_craftButton.onClick.Invoke();
World.FramesUntil(() => !chest.m_customData.ContainsKey("ForgeOfDestiny.Damaged") || world.Player.m_messages.Count > 0, frames);
Report("Iron chest", chest);

void Report(string name, ItemDrop.ItemData item)
{
    foreach (string message in world.Player.m_messages) Console.WriteLine("Player sees: " + message);
    world.Player.m_messages.Clear();
    Console.WriteLine($"{name}: quality {item.m_quality}, durability {item.m_durability}, " +
        $"damaged {item.m_customData.ContainsKey("ForgeOfDestiny.Damaged")}, in inventory {world.Player.GetInventory().ContainsItem(item)}");
    Console.WriteLine($"Left: iron {world.Player.GetInventory().CountItems("Iron")}, idols {world.Player.GetInventory().CountItems("Battle idol 2")}, " +
        $"trophies {world.Player.GetInventory().CountItems("Draugr trophy")}");
}
