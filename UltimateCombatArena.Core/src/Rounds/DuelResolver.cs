/*
 * Maps raw duel endings (deaths, timeouts and disconnects) onto DuelOutcome values according to
 * the given timeout and disconnect rules.
 */
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Rounds;

/// <summary>Turns engine events into outcomes without deciding how abilities work.</summary>
public static class DuelResolver
{
    public static DuelOutcome OnDeath(DuelPair pair, bool aDied, bool bDied)
    {
        if (aDied && bDied) return DuelOutcome.Draw(pair, DuelEndReason.SimultaneousDeath);
        if (aDied) return DuelOutcome.Win(pair, pair.B, DuelEndReason.Kill);
        if (bDied) return DuelOutcome.Win(pair, pair.A, DuelEndReason.Kill);
        throw new ArgumentException("Nobody died.");
    }

    public static DuelOutcome OnTimeout(DuelPair pair, TimeoutRule rule,
        double healthFractionA, double healthFractionB)
    {
        // Health fractions within 1e-6 count as equal: 0.5 against 0.4999995 differ by 5e-7 and
        // end in a draw. Under any other rule a timeout is always a draw.
        if (rule == TimeoutRule.HigherHealthFractionWins
            && Math.Abs(healthFractionA - healthFractionB) > 1e-6)
            return DuelOutcome.Win(pair, healthFractionA > healthFractionB ? pair.A : pair.B,
                DuelEndReason.Timeout);
        return DuelOutcome.Draw(pair, DuelEndReason.Timeout);
    }

    /// <summary>
    /// Under any rule but Forfeit the duel is cancelled, which in a classic match records
    /// nothing and costs no lives. A disconnected id outside the pair throws.
    /// </summary>
    public static DuelOutcome OnDisconnect(DuelPair pair, ParticipantId disconnected,
        DisconnectRule rule) => rule == DisconnectRule.Forfeit
        ? DuelOutcome.Win(pair, pair.Opponent(disconnected), DuelEndReason.Disconnect)
        : DuelOutcome.Cancelled(pair, DuelEndReason.Disconnect);
}
