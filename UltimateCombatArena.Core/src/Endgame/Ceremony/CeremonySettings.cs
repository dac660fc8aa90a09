/*
 * Holds the ceremony's timing settings in seconds, along with its on/off and auto-return switches.
 * From reads them from the settings store. A celebration length of zero or below is stored as
 * null, and CeremonyTimeline.Apply copies that null into the phase timings as it is.
 */
using UltimateCombatArena.Core.Configuration;

namespace UltimateCombatArena.Core.Endgame.Ceremony
{
    /// <summary>
    /// The ceremony's settings.
    /// </summary>
    public sealed class CeremonySettings
    {
        public bool Enabled { get; set; } = true;
        public double IntroSeconds { get; set; } = 16;
        public double AwardSeconds { get; set; } = 5;
        public double ChampionSeconds { get; set; } = 14;
        /// <summary>
        /// Null means the settings store gave zero or a negative value (see From).
        /// </summary>
        public double? CelebrationSeconds { get; set; } = 30;
        public bool AutoReturn { get; set; } = true;
        /// <summary>Read from Timers.MatchResultsSeconds: the final results'
        /// length before auto-return.</summary>
        public double FinalResultsSeconds { get; set; } = 30;

        public static CeremonySettings From(SettingsStore settings)
        {
            // The stored value is a whole number of seconds. For example, 30 becomes 30.0, and 0
            // or -1 becomes null.
            int timeout = settings.Get(UcaSettings.Ceremony.CelebrationSeconds);
            return new CeremonySettings
            {
                Enabled = settings.Get(UcaSettings.Ceremony.Enabled),
                IntroSeconds = settings.Get(UcaSettings.Ceremony.IntroSeconds),
                AwardSeconds = settings.Get(UcaSettings.Ceremony.AwardSeconds),
                ChampionSeconds = settings.Get(UcaSettings.Ceremony.ChampionSeconds),
                CelebrationSeconds = timeout > 0 ? (double?)timeout : null,
                AutoReturn = settings.Get(UcaSettings.Ceremony.AutoReturn),
                FinalResultsSeconds = settings.Get(UcaSettings.Timers.MatchResultsSeconds)
            };
        }
    }
}
