/*
 * Stand-in for Jotunn (Jotunn, Jotunn.Utils, Jotunn.Extensions, Jotunn.Managers): the mod GUID, the
 * network compatibility attribute, BindConfig, which binds on the settings file and remembers
 * which entries the server synchronizes, and the synchronization manager: through a Harmony
 * postfix on ZNet's new connections, a server sends every synced entry to a joining client, which
 * applies them and raises OnConfigurationSynchronized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are discarded here, so nothing is checked on connection; Jotunn uses them
        /// to compare mod presence and versions between client and server.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }

    public sealed class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<string> UpdatedPluginGUIDs { get; set; } = new();
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue,
            string description, bool synced = true, AcceptableValueBase acceptableValues = null)
        {
            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
            if (synced) SynchronizationManager.Track(entry);
            return entry;
        }
    }
}

namespace Jotunn.Managers
{
    public static class SynchronizationManager
    {
        private const string SyncMethod = "Jotunn.ConfigSync";
        /// <summary>Every entry bound with synced set, in binding order.</summary>
        private static readonly List<ConfigEntryBase> Synced = new();
        private static Harmony s_harmony;
        private static ZNet s_synchronized;

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        internal static void Track(ConfigEntryBase entry)
        {
            Synced.Add(entry);
            if (s_harmony != null) return;
            s_harmony = new Harmony(Main.ModGuid);
            s_harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"),
                postfix: new HarmonyMethod(typeof(SynchronizationManager), nameof(OnNewConnection)));
        }

        private static string PluginGuid(ConfigEntryBase entry) => Path.GetFileNameWithoutExtension(entry.ConfigFile.ConfigFilePath);

        private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
        {
            if (!__instance.IsServer())
            {
                peer.m_rpc.Register<ZPackage>(SyncMethod, Apply);
                return;
            }
            var package = new ZPackage();
            package.Write(Synced.Count);
            foreach (ConfigEntryBase entry in Synced)
            {
                package.Write(PluginGuid(entry));
                package.Write(entry.Definition.Section);
                package.Write(entry.Definition.Key);
                package.Write(entry.GetSerializedValue());
            }
            peer.m_rpc.Invoke(SyncMethod, package);
        }

        private static void Apply(ZRpc rpc, ZPackage package)
        {
            var updated = new HashSet<string>();
            for (int count = package.ReadInt(); count > 0; count--)
            {
                string guid = package.ReadString(), section = package.ReadString(), key = package.ReadString(), value = package.ReadString();
                foreach (ConfigEntryBase entry in Synced.Where(entry => PluginGuid(entry) == guid && entry.Definition.Equals(new ConfigDefinition(section, key))))
                    entry.SetSerializedValue(value);
                updated.Add(guid);
            }
            bool initial = s_synchronized != ZNet.instance;
            s_synchronized = ZNet.instance;
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial, UpdatedPluginGUIDs = updated });
        }
    }
}
