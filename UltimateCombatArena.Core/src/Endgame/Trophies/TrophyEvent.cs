/*
 * Immutable record of one signed trophy change: each value is set once by the constructor and
 * afterwards only read through get-only properties, so a further change is stored as a new event
 * rather than by editing one.
 */
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Endgame.Trophies
{
    /// <summary>One evidence-backed change of a participant's trophies: <c>amount</c> is
    /// signed (+award, -redemption), with the reason and round it happened in.</summary>
    public sealed class TrophyEvent
    {
        /// <summary>
        /// No argument is checked, so a zero amount or a null detail is kept exactly as passed.
        /// </summary>
        public TrophyEvent(ParticipantId participant, TrophyKind kind, int amount, TrophyReason reason, int round, string detail)
        {
            Participant = participant;
            Kind = kind;
            Amount = amount;
            Reason = reason;
            Round = round;
            Detail = detail;
        }

        public ParticipantId Participant { get; }
        public TrophyKind Kind { get; }
        /// <summary>The change in trophies of <see cref="Kind"/>; signed (+award, -redemption).</summary>
        public int Amount { get; }
        public TrophyReason Reason { get; }
        /// <summary>The round the evidence belongs to (0 for the ceremony).</summary>
        public int Round { get; }
        public string Detail { get; }
    }
}
