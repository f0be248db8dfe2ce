/*
 * Declares an upgrade's three outcomes and the three ways its cost settles.
 */
using Jotunn.Managers;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;

namespace ForgeOfDestiny.Upgrades
{
 internal enum UpgradeOutcome { Failure, Success, DoubleSuccess }
 internal enum UpgradeSettlement { Aborted, Regular, Protected }
}
