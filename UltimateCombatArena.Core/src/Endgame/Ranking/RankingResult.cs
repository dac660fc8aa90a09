/*
 * Carries the result of a ranking. Each ranked player has a survival rank, trophy counts by kind,
 * a total, a score and award names. The outcome also records match-level facts about the last
 * survivor and the match winner. Players is read in order, so the first entry is the champion and
 * the last is the last place.
 */
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Endgame.Eligibility;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Endgame.Ranking
{
    public sealed class RankedPlayer
    {
        /// <summary>
        /// Place is not a constructor argument; it is assigned afterwards through its internal
        /// setter.
        /// </summary>
        internal RankedPlayer(EndgameParticipant participant, int survivalRank, int main,
            int bonus, int joke, int total, double score, IReadOnlyList<string> awards)
        {
            Participant = participant;
            SurvivalRank = survivalRank;
            Main = main;
            Bonus = bonus;
            Joke = joke;
            Total = total;
            Score = score;
            Awards = awards;
        }

        public EndgameParticipant Participant { get; }
        public ParticipantId Id => Participant.Id;

        public int SurvivalRank { get; }
        public int Main { get; }
        public int Bonus { get; }
        public int Joke { get; }
        public int Total { get; }
        public double Score { get; }
        public IReadOnlyList<string> Awards { get; }

        /// <summary>1-based place in the ranking.</summary>
        public int Place { get; internal set; }
    }

    public sealed class RankingOutcome
    {
        internal RankingOutcome(IReadOnlyList<RankedPlayer> players, ParticipantId? lastSurvivor,
            ParticipantId? matchWinner, bool matchWinnerIsBot, string matchWinnerName)
        {
            Players = players;
            LastSurvivor = lastSurvivor;
            MatchWinner = matchWinner;
            MatchWinnerIsBot = matchWinnerIsBot;
            MatchWinnerName = matchWinnerName;
        }

        public IReadOnlyList<RankedPlayer> Players { get; }

        /// <summary>
        /// Null when nobody was ranked.
        /// </summary>
        public RankedPlayer? Champion => Players.Count > 0 ? Players[0] : null;

        /// <summary>
        /// Requires at least two players, so a lone player is never both champion and last place.
        /// </summary>
        public RankedPlayer? LastPlace => Players.Count > 1 ? Players[Players.Count - 1] : null;

        /// <summary>The last-survivor decorative award.</summary>
        public ParticipantId? LastSurvivor { get; }

        public ParticipantId? MatchWinner { get; }

        public bool MatchWinnerIsBot { get; }

        public string MatchWinnerName { get; }

        /// <summary>
        /// A linear search through Players that returns null for an id not in the ranking.
        /// </summary>
        public RankedPlayer? Of(ParticipantId id) => Players.FirstOrDefault(p => p.Id == id);
    }
}
