/*
 * The duel enums: what a draw, a timeout and a disconnect cost, how a duel ended and why. The
 * three rules back settings and are stored by name; the plug-in sends DuelResultKind to clients
 * as a number, so its order stays stable.
 */
namespace UltimateCombatArena.Core.Rounds;

/// <summary>What a drawn duel costs the duelists (LivesSystem).</summary>
public enum DrawRule
{
    /// <summary>Nobody loses a life; the default.</summary>
    NoLivesLost,
    /// <summary>Both duelists lose a life.</summary>
    BothLoseLife
}

/// <summary>How a duel that runs out of time is decided (DuelResolver.OnTimeout).</summary>
public enum TimeoutRule
{
    /// <summary>The duelist with the higher health fraction wins; equal fractions draw.</summary>
    HigherHealthFractionWins
}

/// <summary>What happens when a duelist disconnects (DuelResolver.OnDisconnect).</summary>
public enum DisconnectRule
{
    /// <summary>The disconnected duelist forfeits: the opponent wins.</summary>
    Forfeit
}

/// <summary>The result of a duel (DuelOutcome).</summary>
public enum DuelResultKind
{
    /// <summary>One duelist won; the outcome names the winner.</summary>
    Win,
    Draw,
    /// <summary>No result: nothing is recorded, no lives are lost and bets are refunded.</summary>
    Cancelled
}

/// <summary>How a duel ended.</summary>
public enum DuelEndReason
{
    /// <summary>One duelist died.</summary>
    Kill,
    /// <summary>Both duelists died at once.</summary>
    SimultaneousDeath,
    Timeout,
    Disconnect,
    /// <summary>The host stopped the duel.</summary>
    HostAbort
}
