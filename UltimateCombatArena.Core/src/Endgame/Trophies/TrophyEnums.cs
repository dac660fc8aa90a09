/*
 * The trophy enums. TrophyReason records why a trophy event was granted; FinalRanking reads the
 * award ids back from the events whose reason is Award.
 */
namespace UltimateCombatArena.Core.Endgame.Trophies
{
    /// <summary>Why a trophy was granted.</summary>
    public enum TrophyReason
    {
        /// <summary>Won at the ceremony; the event's detail is the award id.</summary>
        Award,
        /// <summary>Main trophies for a won duel.</summary>
        DuelWin,
        /// <summary>Main trophies for clearing every wave of a round first.</summary>
        FirstClear
    }
}
