/*
 * Binds server-synced config entries and records them in binding order. It hashes their sections,
 * keys and invariant-culture values with SHA-256 into a Base64 fingerprint. Client and server
 * compare this fingerprint to detect differing gameplay settings. The cached hash resets whenever
 * an entry is bound or changed. Both sides must bind the same entries in the same order for the
 * hashes to match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using Jotunn.Extensions;
using System.Security.Cryptography;

namespace ForgeOfDestiny.Networking;

internal static class ForgeSettings
{
    private static readonly List<ConfigEntryBase> Gameplay = [];
    private static string? _fingerprint;

    internal static ConfigEntry<T> Bind<T>(
        ConfigFile config,
        string section,
        string key,
        T value,
        string description) =>
        Bind(config, section, key, value, new ConfigDescription(description));

    internal static ConfigEntry<T> Bind<T>(
        ConfigFile config,
        string section,
        string key,
        T value,
        ConfigDescription description)
    {
        ConfigEntry<T> entry = config.BindConfig(
            section,
            key,
            value,
            description.Description,
            synced: true,
            acceptableValues: description.AcceptableValues);
        Gameplay.Add(entry);
        _fingerprint = null;
        entry.SettingChanged += static (_, _) => _fingerprint = null;
        return entry;
    }

    internal static string Fingerprint
    {
        get
        {
            if (_fingerprint is not null)
            {
                return _fingerprint;
            }

            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                foreach (ConfigEntryBase entry in Gameplay)
                {
                    writer.Write(entry.Definition.Section);
                    writer.Write(entry.Definition.Key);
                    // Invariant culture keeps a value such as 0.5 from being written as 0,5 on
                    // some machines, which would change the hash.
                    writer.Write(Convert.ToString(
                            entry.BoxedValue,
                            CultureInfo.InvariantCulture) ??
                        "");
                }

                writer.Flush();
                // Rewound so ComputeHash reads everything written, not from the end of the stream.
                stream.Position = 0L;
                using SHA256 digest = SHA256.Create();
                _fingerprint = Convert.ToBase64String(digest.ComputeHash(stream));
            }

            return _fingerprint;
        }
    }
}
