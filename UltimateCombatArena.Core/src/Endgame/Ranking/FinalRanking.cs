/*
 * Turns the survival order and each player's trophy counts into final places for the human
 * entrants only. Compute counts Main, Bonus and Joke trophies per entrant and derives a score
 * under the champion rule. It then collects and orders the entrant's award ids, sorts with Compare
 * and numbers the places from 1. Compare falls back through the configured tie-break criteria,
 * which Criterion reads from the statistics snapshot, then survival rank, then participant id.
 * DecideCage reads the finished outcome to choose the cage, the pedestal or neither.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Endgame.Eligibility;
using UltimateCombatArena.Core.Endgame.Statistics;
using UltimateCombatArena.Core.Endgame.Trophies;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Endgame.Ranking
{
    /// <summary>
    /// Final Ranking.
    ///
    /// The score is pure arithmetic over already-earned trophies and so can be checked by hand.
    /// Order of precedence:
    ///   1. Score.
    ///   2. The tie-break panel, only for modes other than Classic. A Classic table ends on survival.
    ///   3. Survival.
    ///   4. Seat, so an equal table always resolves to the same order and a replay can never disagree.
    ///
    /// The panel reads leftover Gold, the survival rank, and monsters + elites + bosses for Kills.
    /// </summary>
    public static class FinalRanking
    {
        /// <param name="standingsBestFirst">Participants in survival best-first order. Only entrants qualify.</param>
        /// <param name="awardOrder">
        /// Award ids in the order their Trophies were planned. Each player's award list is sorted on that
        /// order, so a replay and a save agree on it.
        /// </param>
        public static RankingOutcome Compute(IReadOnlyList<EndgameParticipant> standingsBestFirst,
                                             StatsSnapshot stats, TrophyLedger trophies, RankingRules rules,
                                             IReadOnlyList<string> awardOrder = null)
        {
            // Non-human participants are dropped here and never get a place, a score or a survival
            // rank; the filtered list keeps the best-first order.
            var entrants = AwardEligibility.CeremonyEntrants(standingsBestFirst).ToList();

            var survivalRank = new Dictionary<ParticipantId, int>();
            // Survival ranks are 1-based and counted among humans only: for standings [bot, A, B],
            // A gets 1 and B gets 2.
            for (int i = 0; i < entrants.Count; i++) survivalRank[entrants[i].Id] = i + 1;

            var players = new List<RankedPlayer>();
            foreach (var e in entrants)
            {
                int main = trophies.Count(e.Id, TrophyKind.Main);
                int bonus = trophies.Count(e.Id, TrophyKind.Bonus);
                int joke = trophies.Count(e.Id, TrophyKind.Joke);
                // Total always includes Main and Bonus, and Joke only when the rules count jokes:
                // 2 main, 1 bonus and 3 joke give 3 without jokes and 6 with them.
                int total = main + bonus + (rules.JokesCount ? joke : 0);

                double score;
                switch (rules.Rule)
                {
                    // Negating the rank makes the best survivor score highest: ranks 1, 2 and 3
                    // score -1, -2 and -3, and since ranks are unique no two Classic scores tie.
                    case ChampionRule.Classic:
                        // The winner is decided on survival, which is index 0.
                        score = -survivalRank[e.Id];
                        break;
                    // Weighted Main, Bonus (plus Joke when jokes count), duel wins and remaining
                    // lives; a player with no statistics line counts 0 wins, and negative lives
                    // count 0. With weights 10, 5, 1, 1 and 2 main, 1 bonus, 4 wins, 2 lives the
                    // score is 20 + 5 + 4 + 2 = 31.
                    case ChampionRule.Hybrid:
                        score = rules.HybridMainWeight * main
                              + rules.HybridBonusWeight * (bonus + (rules.JokesCount ? joke : 0))
                              + rules.HybridWinWeight * (stats.Of(e.Id)?[StatKind.DuelWins] ?? 0)
                              + rules.HybridLivesWeight * Math.Max(0, e.Lives);
                        break;
                    // Every other rule ranks on the trophy total computed above.
                    default:
                        score = total;
                        break;
                }

                // Awards received, in the order the match planned them.
                var awards = trophies.HistoryOf(e.Id)
                                     .Where(t => t.Reason == TrophyReason.Award)
                                     .Select(t => t.Detail)
                                     .Distinct()
                                     .ToList();
                // Ids missing from awardOrder sort after all planned ones, and OrderBy is stable,
                // so they keep their history order. Without an order, awards stay in
                // first-received order with duplicates removed.
                if (awardOrder != null) awards = awards.OrderBy(id => IndexOf(awardOrder, id)).ToList();

                players.Add(new RankedPlayer(e, survivalRank[e.Id], main, bonus, joke, total, score, awards));
            }

            // List.Sort is not stable, but Compare ends on the participant id, so players with
            // different ids always land in one fixed order regardless of input order.
            players.Sort((a, b) => Compare(a, b, rules, stats));
            for (int i = 0; i < players.Count; i++) players[i].Place = i + 1;

            // Taken from the unfiltered standings, so a non-human participant at the head can be
            // reported here; for an empty list the id is null, the bot flag false and the name
            // empty.
            var matchWinner = standingsBestFirst.FirstOrDefault();
            // The second argument is the first human in survival order, or null when no human took
            // part.
            return new RankingOutcome(players,
                entrants.Count > 0 ? (ParticipantId?)entrants[0].Id : null,
                matchWinner?.Id,
                matchWinner != null && !AwardEligibility.IsRealPlayer(matchWinner),
                matchWinner?.Name ?? "");
        }

        /// <summary>
        /// Whether the final placings put the last-placed player in the cage, on the pedestal, or neither.
        /// Never for team matches, and only when the table has at least the configured minimum of players.
        /// </summary>
        public static CageDecision DecideCage(RankingOutcome outcome, bool enabled, bool asPedestal, int minPlayers, bool teamMode)
        {
            // The table needs at least two ranked players even if minPlayers is lower; with
            // minPlayers 3 and two humans the answer is None. Team mode, a disabled setting or a
            // null LastPlace also give None.
            if (!enabled || teamMode || outcome.LastPlace == null || outcome.Players.Count < Math.Max(2, minPlayers))
                return CageDecision.None;
            return asPedestal ? CageDecision.Pedestal : CageDecision.Cage;
        }

        private static int Compare(RankedPlayer a, RankedPlayer b, RankingRules rules, StatsSnapshot stats)
        {
            int cmp = b.Score.CompareTo(a.Score);   // higher score ranks first
            // Scores within 1e-9 of each other count as equal and fall through to the tie-breaks,
            // so weighted Hybrid sums that differ only by floating-point rounding do not decide a
            // place.
            if (cmp != 0 && Math.Abs(a.Score - b.Score) > 1e-9) return cmp;

            // Only the non-Classic modes reach for the panel. A Classic table is decided by having been alive.
            if (rules.Rule != ChampionRule.Classic)
            {
                // Criteria are tried in their configured order; the first one that differs
                // decides, and the larger value ranks first.
                foreach (var c in rules.Tiebreak)
                {
                    double mine = Criterion(b, c, stats);     // b against a, so descending
                    cmp = mine.CompareTo(Criterion(a, c, stats));
                    if (cmp != 0) return cmp;
                }
            }

            // The lower survival rank comes first; the id is the last step, so two players with
            // different ids never compare as equal.
            cmp = a.SurvivalRank.CompareTo(b.SurvivalRank);
            return cmp != 0 ? cmp : a.Id.CompareTo(b.Id);
        }

        private static double Criterion(RankedPlayer p, TiebreakCriterion criterion, StatsSnapshot stats)
        {
            // A player without a statistics line reads 0 for every statistic-based criterion.
            var line = stats.Of(p.Id);
            switch (criterion)
            {
                case TiebreakCriterion.Main:     return p.Main;
                case TiebreakCriterion.Bonus:    return p.Bonus;
                case TiebreakCriterion.Wins:     return line?[StatKind.DuelWins] ?? 0;
                case TiebreakCriterion.Gold:     return line?[StatKind.GoldLeft] ?? 0;
                // Negation lets the descending comparison put rank 1 (value -1) above rank 2
                // (value -2).
                case TiebreakCriterion.Survival: return -p.SurvivalRank;       // holding out the longest
                case TiebreakCriterion.Damage:   return line?[StatKind.DamageDealt] ?? 0;
                // Each of the three kill counts reads 0 when the statistics line is missing.
                case TiebreakCriterion.Kills:
                    return (line?[StatKind.MonsterKills] ?? 0) + (line?[StatKind.EliteKills] ?? 0)
                         + (line?[StatKind.BossKills] ?? 0);
                // Unknown criteria return 0 for everyone and so never separate players.
                default:                         return 0;
            }
        }

        private static int IndexOf(IReadOnlyList<string> list, string id)
        {
            // If an id appears twice, its first position is used; an id not in the list returns
            // int.MaxValue, so it sorts last.
            for (int i = 0; i < list.Count; i++) if (list[i] == id) return i;
            return int.MaxValue;
        }
    }
}
