/*
 * Immutable result of one duel. It is built only through the Win, Draw and Cancelled factories, so
 * a winner exists only for wins and always belongs to the pair.
 */
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Rounds;

public sealed class DuelOutcome
{
    private DuelOutcome(DuelPair pair, DuelResultKind kind,
        ParticipantId? winner, DuelEndReason reason)
    {
        Pair = pair; Kind = kind; Winner = winner; Reason = reason;
    }

    public DuelPair Pair { get; }
    public DuelResultKind Kind { get; }
    public ParticipantId? Winner { get; }
    /// <summary>
    /// Loser is derived rather than stored: it is the pair member opposite the winner, or null for
    /// draws and cancellations.
    /// </summary>
    public ParticipantId? Loser => Winner is { } winner ? Pair.Opponent(winner) : null;
    public DuelEndReason Reason { get; }

    public static DuelOutcome Win(DuelPair pair, ParticipantId winner, DuelEndReason reason)
    {
        // Refusing a winner from outside the pair also guarantees that Loser can be resolved.
        if (!pair.Contains(winner))
            throw new ArgumentException($"{winner} is not part of {pair}.");
        return new DuelOutcome(pair, DuelResultKind.Win, winner, reason);
    }
    public static DuelOutcome Draw(DuelPair pair, DuelEndReason reason) =>
        new(pair, DuelResultKind.Draw, null, reason);
    public static DuelOutcome Cancelled(DuelPair pair, DuelEndReason reason) =>
        new(pair, DuelResultKind.Cancelled, null, reason);
    public override string ToString() => Kind == DuelResultKind.Win
        ? $"{Pair}: {Winner} wins ({Reason})" : $"{Pair}: {Kind} ({Reason})";
}
