/*
 * Stand-in for Jotunn (Jotunn, Jotunn.Utils, Jotunn.Extensions, Jotunn.Managers): the mod GUID, the
 * network compatibility attribute, BindConfig, which binds on the settings file and remembers
 * which entries the server synchronizes, and the synchronization manager's event.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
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
            if (synced) SynchronizationManager.Synced.Add(entry);
            return entry;
        }
    }
}

namespace Jotunn.Managers
{
    public static class SynchronizationManager
    {
        /// <summary>Every entry bound with synced set, in binding order.</summary>
        internal static readonly List<ConfigEntryBase> Synced = new();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        internal static void RaiseSynchronized(ConfigurationSynchronizationEventArgs args) =>
            OnConfigurationSynchronized?.Invoke(null, args);
    }
}
