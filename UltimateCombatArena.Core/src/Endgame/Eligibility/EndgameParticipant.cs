/*
 * Holds one participant's fixed identity and kind, plus the settable end-of-match state that the
 * ranking and the ceremony copy from.
 */
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Endgame.Eligibility
{
    /// <summary>
    /// A participant as seen by the End Game: identity, kind and the state it finished the match in.
    /// </summary>
    public sealed class EndgameParticipant
    {
        public EndgameParticipant(ParticipantId id, string name, ParticipantKind kind)
        {
            Id = id;
            Name = name;
            Kind = kind;
        }

        public ParticipantId Id          { get; }
        public string Name               { get; }
        public ParticipantKind Kind      { get; }
        /// <summary>
        /// Empty rather than null by default, and copied unchanged into the ceremony entrant.
        /// </summary>
        public string Body               { get; set; } = string.Empty;
        public bool Connected            { get; set; } = true;
        /// <summary>
        /// May be negative; the Hybrid score clamps it to zero.
        /// </summary>
        public int Lives                 { get; set; }
        public bool Eliminated           { get; set; }
        public int EliminatedInRound     { get; set; }

        /// <summary>
        /// Formats as the id, the quoted name and the kind in parentheses.
        /// </summary>
        public override string ToString() => string.Format("{0} '{1}' ({2})", Id, Name, Kind);
    }
}
