/*
 * Assembles everything the podium ceremony shows for one finished serial. Build clones the match's
 * trophy ledger, resolves the planned awards, applies them to the clone, and then ranks the
 * players on that clone so that award trophies count toward the score. The cage decision, the
 * per-entrant statistics and the duel list are all derived from that ranking. The order matters:
 * ranking before Apply would miss the award trophies, and applying to the original ledger would
 * alter the match's own record. CageRules.From reads the three prison settings and leaves TeamMode
 * at false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Endgame.Awards;
using UltimateCombatArena.Core.Endgame.Eligibility;
using UltimateCombatArena.Core.Endgame.Ranking;
using UltimateCombatArena.Core.Endgame.Statistics;
using UltimateCombatArena.Core.Endgame.Trophies;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Endgame.Ceremony
{
    /// <summary>
    /// The prison's operating rules, gathered from the settings.
    /// </summary>
    public sealed class CageRules
    {
        public bool Enabled       { get; set; } = true;
        public bool AsPedestal    { get; set; }
        /// <summary>
        /// DecideCage raises any value below 2 to 2, so MinPlayers 0 or 1 still needs two ranked
        /// players.
        /// </summary>
        public int MinPlayers     { get; set; } = 3;

        /// <summary>The Prison is never shown for Team matches.</summary>
        public bool TeamMode      { get; set; }

        public static CageRules From(SettingsStore settings) => new CageRules
        {
            Enabled    = settings.Get(UcaSettings.Ceremony.PrisonEnabled),
            AsPedestal = settings.Get(UcaSettings.Ceremony.PrisonAsPedestal),
            MinPlayers = settings.Get(UcaSettings.Ceremony.PrisonMinPlayers)
        };
    }

    /// <summary>
    /// Bundles the outputs of one completed serial for the celebration.
    /// </summary>
    public static class CeremonyBuilder
    {
        /// <summary>
        /// Build the ceremony for a finished serial.
        /// </summary>
        /// <param name="standingsBestFirst">From the match's own elimination order, first = best.</param>
        /// <param name="stats">What the player screens would show.</param>
        /// <param name="matchTrophies">The match's main + joke Trophies, before any Award rank is applied.</param>
        public static CeremonyOutcome Build(int serial,
                                            IReadOnlyList<EndgameParticipant> standingsBestFirst,
                                            StatsSnapshot stats,
                                            TrophyLedger matchTrophies,
                                            IReadOnlyList<PlannedAward> plan,
                                            AwardRules awardRules,
                                            RankingRules rankingRules,
                                            CageRules cageRules,
                                            Func<ParticipantId, string> nameOf = null)
        {
            // Used only to flag a solo ceremony, which has exactly one human entrant.
            var entrants = AwardEligibility.CeremonyEntrants(standingsBestFirst);

            // Awards are applied to a working copy of the ledger, so the match's own ledger is left untouched.
            var ledger = matchTrophies.Clone();
            // Resolution receives the full standings, not the filtered entrant list.
            var resolved = AwardResolver.Resolve(plan, standingsBestFirst, stats, awardRules);
            AwardResolver.Apply(resolved, ledger);

            // The plan's ids give the award order, so each entrant's award list follows the plan.
            var ranking = FinalRanking.Compute(standingsBestFirst, stats, ledger, rankingRules,
                                               plan.Select(p => p.Id).ToList());

            var outcome = new CeremonyOutcome
            {
                Serial    = serial,
                Rule      = rankingRules.Rule,
                Cage      = FinalRanking.DecideCage(ranking, cageRules.Enabled, cageRules.AsPedestal,
                                                    cageRules.MinPlayers, cageRules.TeamMode),
                Solo      = entrants.Count == 1,
                JokesCount = rankingRules.JokesCount,
                Awards    = resolved.ToList(),
                LastSurvivor  = ranking.LastSurvivor,
                MatchWinnerName = ranking.MatchWinnerName,
                MatchWinnerIsBot = ranking.MatchWinnerIsBot
            };

            // ranking.Players is already sorted, so Entrants ends up in place order.
            foreach (var r in ranking.Players)
            {
                // A player without a statistics line gets a zeroed array with one slot per
                // StatKind value. The three trophy slots are then overwritten with the ranked
                // counts, so an entrant with 2 main, 0 bonus and 1 joke reports 2, 0 and 1 there,
                // whatever the snapshot held.
                var values = stats.Of(r.Id)?.ToArray() ?? new double[Enum.GetValues(typeof(StatKind)).Length];
                values[(int)StatKind.MainTrophies]  = r.Main;
                values[(int)StatKind.BonusTrophies] = r.Bonus;
                values[(int)StatKind.JokeTrophies]  = r.Joke;

                // MainHistory is read from the ledger with awards applied, so Main trophies
                // granted by awards appear alongside those from the match, each as a round and an
                // amount.
                outcome.Entrants.Add(new CeremonyEntrant
                {
                    Id          = r.Id,
                    Name        = r.Participant.Name,
                    Body        = r.Participant.Body,
                    Connected   = r.Participant.Connected,
                    Eliminated  = r.Participant.Eliminated,
                    Lives       = r.Participant.Lives,
                    Place       = r.Place,
                    SurvivalRank = r.SurvivalRank,
                    Main        = r.Main,
                    Bonus       = r.Bonus,
                    Joke        = r.Joke,
                    Total       = r.Total,
                    Awards      = r.Awards.ToList(),
                    Stats       = values,
                    MainHistory = ledger.HistoryOf(r.Id)
                                        .Where(e => e.Kind == TrophyKind.Main)
                                        .Select(e => (e.Round, e.Amount))
                                        .ToList()
                });
            }

            // One duel progression for the whole table, shared by every podium screen.
            var name = nameOf ?? (id => standingsBestFirst.FirstOrDefault(p => p.Id == id)?.Name ?? id.ToString());
            // Names come from nameOf when it is given, otherwise from the full standings, falling
            // back to the id's string form for an unknown id. Duels keep the snapshot's order.
            foreach (var d in stats.Duels)
            {
                // Result is 2 for a draw, 0 when the winner is A, and 1 in every other case,
                // including a winner that matches neither side.
                outcome.Duels.Add(new CeremonyDuel
                {
                    Round = d.Round,
                    A = name(d.A),
                    B = name(d.B),
                    Result = d.Draw ? 2 : (d.Winner == d.A ? 0 : 1)
                });
            }

            return outcome;
        }
    }
}
