/*
 * Wires the forge protocol into the game's networking. Start creates the server-side
 * ForgeAuthority and listens for config sync. Each new connection gets the request handler on the
 * server, or the reply handler on a client's link to the server. Stop and ZNet teardown clear the
 * sync state and cancel any pending request.
 */
using HarmonyLib;

using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ForgeOfDestiny.Networking;

[HarmonyPatch]
internal static class ForgeNetwork
{
    internal const string RequestMethod = "ForgeOfDestiny.Forge.Request";
    internal const string ReplyMethod = "ForgeOfDestiny.Forge.Reply";
    private static ForgeAuthority? _authority;
    private static ZNet? _syncedClient;

    internal static bool IsHeadless =>
        SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
        ZNet.instance && ZNet.instance.IsDedicated();
    internal static bool IsRemote => ZNet.instance && !ZNet.instance.IsServer();
    /// <summary>
    /// A server or host always has gameplay config. A client has it only after the sync event
    /// recorded this very ZNet, so every new session needs a fresh sync.
    /// </summary>
    internal static bool HasGameplayConfig =>
        !IsRemote || _syncedClient == ZNet.instance;

    internal static void Start(Upgrades.UpgradePayment upgrades, Repairs.RepairCostCalculator repairs)
    {
        _authority = new ForgeAuthority(upgrades, repairs);
        SynchronizationManager.OnConfigurationSynchronized += OnConfigurationSynchronized;
    }

    internal static void Stop()
    {
        SynchronizationManager.OnConfigurationSynchronized -= OnConfigurationSynchronized;
        _authority = null;
        _syncedClient = null;
        ForgeClient.Cancel();
    }

    private static void OnConfigurationSynchronized(
        object? sender,
        ConfigurationSynchronizationEventArgs args)
    {
        if (IsRemote &&
            args.InitialSynchronization &&
            args.UpdatedPluginGUIDs.Contains(ForgeOfDestinyPlugin.PluginGuid))
        {
            // Only the first synchronization that includes this plugin marks the session as
            // synced.
            _syncedClient = ZNet.instance;
        }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "OnNewConnection", typeof(ZNetPeer))]
    private static void Register(ZNet __instance, ZNetPeer peer)
    {
        if (__instance.IsServer() && _authority is { } authority)
        {
            // Registered only when an authority exists, so requests before Start or after Stop get
            // no handler.
            peer.m_rpc.Register<ZPackage>(RequestMethod, authority.OnRequest);
        }
        else if (peer.m_server)
        {
            peer.m_rpc.Register<ZPackage>(ReplyMethod, ForgeClient.OnReply);
        }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(ZNet), "OnDestroy")]
    private static void Reset()
    {
        _syncedClient = null;
        ForgeClient.Cancel();
    }
}
