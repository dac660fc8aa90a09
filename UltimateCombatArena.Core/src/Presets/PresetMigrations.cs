/*
 * Upgrades older presets step by step: each registered step handles exactly one source format, and
 * Migrate walks the steps in ascending FromVersion order, applying a step only when the preset is
 * at that format and then raising the format by one. Because the walk is ordered, a format 1
 * preset passes through both built-in steps in a single call and ends at format 3.
 */
using System.Collections.Generic;
using System.Linq;

namespace UltimateCombatArena.Core.Presets
{
    /// <summary>
    /// One forward step of the format chain. <see cref="FromVersion"/> is the format the step
    /// consumes; it rewrites the preset in place (edit values, rename or remap keys) and
    /// <see cref="PresetMigrations"/> then declares the preset one version higher. A step must
    /// leave the preset loadable - <see cref="PresetMigrations.Migrate"/> does not re-validate.
    /// </summary>
    public interface IPresetMigration
    {
        int FromVersion { get; }
        void Apply(Preset preset);
    }

    /// <summary>
    /// The preset format chain: every older format has a migration to the current one.
    /// Steps exist only where semantics changed; settings added since are plain settings whose
    /// absent keys fall back to their defaults.
    /// </summary>
    public static class PresetMigrations
    {
        /// <summary>
        /// Adds to the shared static list used by every later Migrate call. Of two steps with the
        /// same FromVersion only the first in sort order runs, since the format has already moved
        /// on when the second is reached.
        /// </summary>
        public static void Register(IPresetMigration migration) => Steps.Add(migration);

        public static void Migrate(Preset preset)
        {
            // A preset already at the current format matches no step and is left unchanged.
            foreach (IPresetMigration step in Steps.OrderBy(s => s.FromVersion))
            {
                if (preset.FormatVersion != step.FromVersion)
                    continue;
                step.Apply(preset);
                preset.FormatVersion = step.FromVersion + 1;
            }
        }

        private static readonly List<IPresetMigration> Steps = new List<IPresetMigration>
        {
            new ChampionRuleMigration(),
            new MaxBetPercentMigration(),
        };
    }

    /// <summary>
    /// Format 1 -> 2: presets that never chose a champion rule keep the classic one.
    /// </summary>
    public sealed class ChampionRuleMigration : IPresetMigration
    {
        public int FromVersion => 1;

        public void Apply(Preset preset)
        {
            // Fills the key only when it is absent, so a format 1 preset that did choose a
            // champion rule keeps its choice.
            if (!preset.Values.ContainsKey("ceremony.championRule"))
                preset.Values["ceremony.championRule"] = "Classic";
        }
    }

    /// <summary>
    /// Format 2 -> 3: betting.maxBet stopped being a preset value, so the old key is removed.
    /// </summary>
    public sealed class MaxBetPercentMigration : IPresetMigration
    {
        public const string RemovedKey = "betting.maxBet";

        public int FromVersion => 2;

        public void Apply(Preset preset)
        {
            // Removing a missing key does nothing, so presets without the old key pass through
            // unchanged.
            preset.Values.Remove(RemovedKey);
        }
    }
}
