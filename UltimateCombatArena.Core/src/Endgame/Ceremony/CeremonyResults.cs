/*
 * Holds the data that CeremonyBuilder.Build fills and that the podium and celebration are drawn
 * from. CeremonyEntrant carries one ranked human with places, trophy counts, award ids and a
 * statistics array indexed by StatKind. CeremonyDuel records one duel by display names.
 * CeremonyOutcome gathers the entrants in place order with the awards, the cage decision and the
 * duel list; its derived members Presented, Champion, Prisoner and Of are recomputed from the
 * current lists on every access.
 */
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Endgame.Awards;
using UltimateCombatArena.Core.Endgame.Ranking;
using UltimateCombatArena.Core.Endgame.Statistics;
using UltimateCombatArena.Core.Endgame.Trophies;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Endgame.Ceremony
{
    /// <summary>
    /// One line in the End game trophies podium.
    ///
    /// Every number rendered for an entrant lives on this object, including the statistics it was built from.
    /// </summary>
    public sealed class CeremonyEntrant
    {
        public ParticipantId Id               { get; set; }
        public string Name                    { get; set; } = string.Empty;
        public string Body                    { get; set; } = string.Empty;
        public bool Connected                 { get; set; } = true;
        public bool Eliminated                { get; set; }
        public int Lives                      { get; set; }

        /// <summary>1st, 2nd, ...</summary>
        public int Place                      { get; set; }
        /// <summary>
        /// 1-based position among humans in survival order; it is kept apart from Place, which can
        /// differ when scores reorder the table.
        /// </summary>
        public int SurvivalRank               { get; set; }

        public int Main                       { get; set; }
        public int Bonus                      { get; set; }
        public int Joke                       { get; set; }
        public int Total                      { get; set; }      // main + bonus, plus joke when jokes count

        /// <summary>
        /// The Main trophies, each with the round it was earned in.
        /// </summary>
        public List<(int Round, int Value)> MainHistory { get; set; } = new List<(int, int)>();

        /// <summary>Ids of the awards the entrant received, in the order they were planned.</summary>
        public List<string> Awards            { get; set; } = new List<string>();

        /// <summary>The match statistics, with the trophy counts filled in.</summary>
        public double[] Stats                 { get; set; } = System.Array.Empty<double>();

        /// <summary>
        /// The enum value is used as the array index; any kind past the end of the array reads 0,
        /// and on the default empty array every kind does.
        /// </summary>
        public double Stat(StatKind kind) => (int)kind < Stats.Length ? Stats[(int)kind] : 0;
    }

    /// <summary>
    /// One completed duel, for the duel-titles progression.
    /// </summary>
    public sealed class CeremonyDuel
    {
        public int Round      { get; set; }
        /// <summary>0 = first participant won, 1 = otherwise, 2 = draw.</summary>
        public int Result     { get; set; }
        /// <summary>
        /// Display names rather than ids, resolved when the outcome was built.
        /// </summary>
        public string A       { get; set; } = string.Empty;
        public string B       { get; set; } = string.Empty;
    }

    /// <summary>
    /// Everything the End Game celebration, including its podium, is rendered from.
    /// </summary>
    public sealed class CeremonyOutcome
    {
        /// <summary>
        /// The serial number passed to Build.
        /// </summary>
        public int Serial                                         { get; set; }
        public ChampionRule Rule                                  { get; set; }
        public List<CeremonyEntrant> Entrants                     { get; set; } = new List<CeremonyEntrant>();
        public List<AwardResult> Awards                           { get; set; } = new List<AwardResult>();
        /// <summary>
        /// Returns a new filtered list on every read, holding only the awards whose Given is true,
        /// in the order of Awards.
        /// </summary>
        public IReadOnlyList<AwardResult> Presented => Awards.Where(a => a.Given).ToList();
        public CageDecision Cage                                  { get; set; }
        public bool Solo                                          { get; set; }
        public bool JokesCount                                    { get; set; }
        public List<CeremonyDuel> Duels                           { get; set; } = new List<CeremonyDuel>();
        /// <summary>
        /// Copied from the ranking outcome's LastSurvivor.
        /// </summary>
        public ParticipantId? LastSurvivor                        { get; set; }
        public string MatchWinnerName                             { get; set; } = string.Empty;
        public bool MatchWinnerIsBot                              { get; set; }

        /// <summary>
        /// Null when there are no entrants or when no entrant holds place 1.
        /// </summary>
        public CeremonyEntrant Champion => Entrants.FirstOrDefault(e => e.Place == 1);

        /// <summary>The last-placed player, when the cage or the pedestal is used.</summary>
        public CeremonyEntrant Prisoner => Cage != CageDecision.None
            ? Entrants.OrderByDescending(e => e.Place).FirstOrDefault()
            : null;

        /// <summary>
        /// Returns null when the id is not among the entrants.
        /// </summary>
        public CeremonyEntrant Of(ParticipantId id) => Entrants.FirstOrDefault(e => e.Id == id);
    }
}
