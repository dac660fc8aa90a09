/*
 * Builds the presets offered with the mod, each a name plus text values for only the settings it
 * changes. Anything not named stays at the schema default, because PresetApplier resets the store
 * before applying. All returns fresh Preset objects on every call, so a caller can edit one
 * without affecting later lists. Values are kept as text here and parsed only when applied, so a
 * value outside a setting's bounds shows up in the apply report rather than at construction.
 */
using System.Collections.Generic;
using UltimateCombatArena.Core.Configuration;

namespace UltimateCombatArena.Core.Presets
{
    /// <summary>
    /// Presets shipped with the mod. They only override the settings they mention, so a preset
    /// survives new settings being added (new keys fall back to their defaults).
    /// </summary>
    public static class BuiltInPresets
    {
        public static IReadOnlyList<Preset> All()
        {
            // The array order is the order callers receive the presets in. The initializers use
            // the indexer form, so a setting listed twice would overwrite rather than throw.
            return new[]
            {
                Make("Classic KKA", new Dictionary<SettingDefinition, string>
                {
                    [UcaSettings.General.StartingLives] = "3",
                    [UcaSettings.Timers.FarmingSeconds] = "120",
                    [UcaSettings.Timers.PreparationSeconds] = "60",
                }),
                Make("Balanced Arena", new Dictionary<SettingDefinition, string>
                {
                }), // exactly the defaults
                Make("Fast Match", new Dictionary<SettingDefinition, string>
                {
                    [UcaSettings.General.StartingLives] = "2",
                    [UcaSettings.Timers.FarmingSeconds] = "60",
                    [UcaSettings.Timers.PreparationSeconds] = "30",
                    [UcaSettings.Timers.DuelSeconds] = "75",
                    [UcaSettings.Waves.WaveCount] = "4",
                    [UcaSettings.Waves.IntervalSeconds] = "14",
                    [UcaSettings.Economy.StartingGold] = "100",
                    [UcaSettings.Economy.MonsterGoldPerCost] = "0.8",
                }),
                Make("Long Match", new Dictionary<SettingDefinition, string>
                {
                    [UcaSettings.General.StartingLives] = "5",
                    [UcaSettings.Timers.FarmingSeconds] = "180",
                    [UcaSettings.Timers.PreparationSeconds] = "90",
                    [UcaSettings.Waves.WaveCount] = "9",
                    [UcaSettings.Waves.MonstersPerWaveGrowth] = "1",
                    [UcaSettings.Economy.MonsterGoldPerCost] = "0.4",
                }),
                Make("Hardcore", new Dictionary<SettingDefinition, string>
                {
                    [UcaSettings.General.StartingLives] = "2",
                    [UcaSettings.General.DrawRule] = "BothLoseLife",
                    [UcaSettings.Waves.HealthMultiplier] = "1.5",
                    [UcaSettings.Waves.DamageMultiplier] = "1.5",
                    [UcaSettings.Waves.MonsterLevelPerRound] = "3",
                    [UcaSettings.Elites.BaseChance] = "0.2",
                    [UcaSettings.Elites.ChanceGrowthPerRound] = "0.08",
                    [UcaSettings.Elites.Tier2MinRound] = "3",
                    [UcaSettings.Economy.DuelLoserCompensation] = "0",
                }),
                Make("Bot Challenge", new Dictionary<SettingDefinition, string>
                {
                    [UcaSettings.General.StartingLives] = "3",
                    [UcaSettings.Betting.Enabled] = "true",
                    [UcaSettings.Bots.Count] = "3",
                    [UcaSettings.Bots.Difficulty] = "Hard",
                }),
                Make("Chaos Arena", new Dictionary<SettingDefinition, string>
                {
                    [UcaSettings.Waves.MonstersPerWave] = "12",
                    [UcaSettings.Waves.MonstersPerWaveGrowth] = "4",
                    [UcaSettings.Waves.MaxAlivePerArena] = "60",
                    [UcaSettings.Elites.BaseChance] = "0.3",
                    [UcaSettings.Elites.MaxFraction] = "0.8",
                    [UcaSettings.Economy.StartingGold] = "200",
                    [UcaSettings.Economy.MonsterGoldPerCost] = "1",
                    [UcaSettings.Chests.Small.GrowthPercent] = "5",
                    [UcaSettings.Chests.Medium.GrowthPercent] = "5",
                    [UcaSettings.Chests.Large.GrowthPercent] = "5",
                }),
            };
        }

        /// <summary>Builds a built-in preset from setting overrides, keyed by setting identity (rename-safe).</summary>
        private static Preset Make(string name, Dictionary<SettingDefinition, string> overrides)
        {
            // Marked built-in here. FormatVersion keeps the class default, the current format, so
            // these presets never need a migration step.
            Preset preset = new Preset { Name = name, IsBuiltIn = true };
            // Values sorts by key, so the order of overrides in an initializer has no effect on
            // later serialized output.
            foreach (KeyValuePair<SettingDefinition, string> entry in overrides)
                preset.Values[entry.Key.Key] = entry.Value;
            return preset;
        }
    }
}
