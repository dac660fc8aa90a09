/*
 * The match facts that MatchStateMachine asks for on every decision. The plug-in's match
 * controller answers them from the live match.
 */
namespace UltimateCombatArena.Core.Match
{
    /// <summary>Live match facts read by <see cref="MatchStateMachine"/>; never cached.</summary>
    public interface IMatchFlow
    {
        bool AllWavesCleared { get; }
        bool IsMatchOver { get; }
        bool AllReady { get; }
        bool HasPendingDuel { get; }
        bool CeremonyPlanned { get; }
    }
}
