/*
 * Computes how long each end-of-match phase lasts and where playback stands inside the timed
 * phases. Apply, or ApplyFor for a finished outcome, writes every phase length into a PhaseTimings
 * object. AwardAt and PlacesRevealed map time elapsed in a phase to the current award or the
 * number of lit places.
 */
using System;
using UltimateCombatArena.Core.Endgame.Ranking;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Endgame.Ceremony
{
    /// <summary>
    /// The phase lengths: the ceremony measures its own beats and
    /// writes them into the match's phase timings.
    /// </summary>
    public static class CeremonyTimeline
    {
        public const double MatchEndingSeconds = 3;
        public const double ReturnSeconds = 3;

        /// <summary>The podium's length: longer when a cage verdict is
        /// shown.</summary>
        public static double PodiumSeconds(bool cage) { return cage ? 13 : 8; }

        /// <summary>The trophy beats' total: one per-award dwell for each
        /// award.</summary>
        public static double AwardsSeconds(int awards, double perAward)
        {
            // A negative count gives zero seconds, and the dwell per award is at least one second.
            // For example, 4 awards at 5 s give 20 s, and 4 awards at 0.5 s give 4 s.
            return Math.Max(0, awards) * Math.Max(1, perAward);
        }

        /// <summary>Ascension: 2 s for the leader, 1.5 s for each rung
        /// below.</summary>
        public static double RankingSeconds(int players)
        {
            // For example, 5 players give 2 + 1.5 × 4 = 8 s.
            return players <= 1 ? 2 : 2 + 1.5 * (players - 1);
        }

        /// <summary>Which award the trophy phase has reached, and how far
        /// into it (0..1). Past the last award, the last one is held.</summary>
        public static (int Award, double Fraction) AwardAt(double timeInPhase, int awards,
            double perAward)
        {
            // With no awards, index -1 tells the caller there is nothing to show.
            if (awards <= 0) return (-1, 1);
            double each = Math.Max(1, perAward);
            // For example, 12 s into the phase at 5 s per award gives award 2 with fraction (12 −
            // 10) / 5 = 0.4. At 25 s with 4 awards, the index would be 5, so the result is (3, 1).
            int i = (int)Math.Floor(Math.Max(0, timeInPhase) / each);
            if (i >= awards) return (awards - 1, 1);
            return (i, (timeInPhase - i * each) / each);
        }

        /// <summary>How many places of the ascension are lit at a moment:
        /// the first after one second, then one more each 1.5 s.</summary>
        public static int PlacesRevealed(double timeInPhase, int players)
        {
            // Nothing is lit during the first second.
            if (players <= 1 || timeInPhase < 1) return 0;
            // For example, 5 players at 4 s give floor(3 / 1.5) + 1 = 3. The count never goes
            // above players − 1.
            int revealed = (int)Math.Floor(Math.Max(0, timeInPhase - 1) / 1.5) + 1;
            return Math.Max(0, Math.Min(players - 1, revealed));
        }

        /// <summary>Sets the timings for one resolved outcome: the presented
        /// awards, the entrants, the cage verdict.</summary>
        public static void ApplyFor(PhaseTimings timings, CeremonySettings settings,
            CeremonyOutcome outcome)
        {
            // Counts Presented rather than Awards, so only the awards actually shown get a dwell.
            Apply(timings, settings, outcome.Presented.Count, outcome.Entrants.Count,
                outcome.Cage == CageDecision.Cage);
        }

        public static void Apply(PhaseTimings timings, CeremonySettings settings, int awards,
            int players, bool cage)
        {
            timings.MatchEnding = MatchEndingSeconds;
            // The intro and champion phases last at least one second, whatever the settings say.
            timings.CeremonyIntroduction = Math.Max(1, settings.IntroSeconds);
            timings.AwardsPresentation = AwardsSeconds(awards, settings.AwardSeconds);
            timings.FinalRanking = RankingSeconds(players);
            timings.ChampionReveal = Math.Max(1, settings.ChampionSeconds);
            timings.PodiumPresentation = PodiumSeconds(cage);
            timings.Celebration = settings.CelebrationSeconds;
            // Without auto-return, the final results have no length. When auto-return is on, they
            // last at least 5 s.
            timings.FinalResults = settings.AutoReturn
                ? (double?)Math.Max(5, settings.FinalResultsSeconds) : null;
            timings.ReturnToLobby = ReturnSeconds;
        }
    }
}
