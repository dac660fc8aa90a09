/*
 * Loads a preset into a settings store by resetting the store to defaults and then setting each
 * listed key in turn, collecting a report instead of failing. Keys the schema lacks and values the
 * store rejects are listed separately.
 */
using System.Collections.Generic;
using UltimateCombatArena.Core.Configuration;

namespace UltimateCombatArena.Core.Presets
{
    /// <summary>
    /// Outcome of applying a preset. Unknown keys and invalid values are reported but never fatal:
    /// older presets keep loading while settings are added, removed, or their bounds change, and
    /// valid keys that were not listed fall back to their default.
    /// </summary>
    public sealed class PresetApplyReport
    {
        public int Applied { get; internal set; }
        public List<string> UnknownKeys { get; } = new List<string>();
        public List<string> InvalidValues { get; } = new List<string>();
        /// <summary>
        /// True only when every entry was applied; Applied alone cannot show this because it counts
        /// only successes.
        /// </summary>
        public bool IsClean => UnknownKeys.Count == 0 && InvalidValues.Count == 0;
    }

    public static class PresetApplier
    {
        /// <summary>
        /// Resets the store to its defaults, then applies the preset. Reset-then-apply is what makes
        /// selection deterministic: the result is a pure function of the preset, never of whatever
        /// modified values were already in effect - including a preset loaded previously.
        /// </summary>
        public static PresetApplyReport Apply(Preset preset, SettingsStore store)
        {
            PresetApplyReport report = new PresetApplyReport();
            store.ResetToDefaults();
            foreach (KeyValuePair<string, string> entry in preset.Values)
            {
                // Checking the schema first separates an unknown or removed setting from a known
                // setting whose value fails to parse or is out of range.
                if (!store.Schema.TryGet(entry.Key, out _))
                {
                    report.UnknownKeys.Add(entry.Key);
                    continue;
                }
                if (store.TrySetFromString(entry.Key, entry.Value, out string error))
                    report.Applied++;
                else
                    report.InvalidValues.Add(error ?? entry.Key);
            }
            return report;
        }
    }
}
