/*
 * Holds one preset as a name, format and mod version fields, and a sorted map from setting key to
 * text value, kept apart from the live store so presets can be saved, shared and reapplied. Clone
 * copies one, and FromStore takes one from a store.
 */
using System;
using System.Collections.Generic;
using UltimateCombatArena.Core.Configuration;

namespace UltimateCombatArena.Core.Presets
{
    /// <summary>
    /// A named, versioned snapshot of settings values, keyed by <see cref="SettingDefinition.Key"/>
    /// - the identity of each setting, not its display path, so presets are rename-safe. Separate
    /// from the live <see cref="SettingsStore"/>.
    /// </summary>
    public sealed class Preset
    {
        /// <summary>Format version written to every serialized preset.</summary>
        public const int CurrentFormatVersion = 3;

        public string Name { get; set; } = "Unnamed";
        public int FormatVersion { get; set; } = CurrentFormatVersion;
        public string ModVersion { get; set; } = "0.16.1";

        /// <summary>True for the presets that ship with the mod.</summary>
        public bool IsBuiltIn { get; set; }

        /// <summary>Values keyed by setting identity. Sorted for stable serialization output.</summary>
        public SortedDictionary<string, string> Values { get; } = new SortedDictionary<string, string>(StringComparer.Ordinal);

        public Preset Clone(string newName = null)
        {
            // IsBuiltIn is not copied, so a clone of a shipped preset starts out as a user preset.
            Preset copy = new Preset { Name = newName ?? Name, FormatVersion = FormatVersion, ModVersion = ModVersion };
            foreach (KeyValuePair<string, string> entry in Values)
                copy.Values[entry.Key] = entry.Value;
            return copy;
        }

        /// <summary>Snapshots the store's modified values.</summary>
        public static Preset FromStore(string name, SettingsStore store)
        {
            // FormatVersion takes the current default, so the snapshot is written as the current
            // format and skips every migration step when loaded back.
            Preset preset = new Preset { Name = name };
            foreach (KeyValuePair<string, string> entry in store.ExportValues(true))
                preset.Values[entry.Key] = entry.Value;
            return preset;
        }
    }
}
