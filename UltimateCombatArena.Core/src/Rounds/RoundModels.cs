/*
 * Value types for scheduling: a duel pair that ignores order, and one round's list of pairs with
 * an optional bye.
 */
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Rounds;

/// <summary>Canonical unordered duel reference.</summary>
public readonly struct DuelPair : IEquatable<DuelPair>
{
    public DuelPair(ParticipantId a, ParticipantId b)
    {
        if (a == b) throw new ArgumentException("A participant cannot duel itself.");
        // The lower id always becomes A: ids valued 5 and 2, given in either order, both store A=2
        // and B=5, so equality and hashing ignore order.
        A = a.Value < b.Value ? a : b;
        B = a.Value < b.Value ? b : a;
    }

    public ParticipantId A { get; }
    public ParticipantId B { get; }
    public bool Contains(ParticipantId p) => A == p || B == p;

    public ParticipantId Opponent(ParticipantId p)
    {
        if (p == A) return B;
        if (p == B) return A;
        throw new ArgumentException($"{p} is not in {this}.");
    }

    public bool Equals(DuelPair other) => A == other.A && B == other.B;
    public override bool Equals(object? obj) => obj is DuelPair other && Equals(other);
    public override int GetHashCode() => A.Value * 397 ^ B.Value;
    public override string ToString() => $"{A} vs {B}";
}

public sealed class RoundPairing
{
    public RoundPairing(IReadOnlyList<DuelPair> pairs, ParticipantId? bye)
    {
        Pairs = pairs; Bye = bye;
    }

    public IReadOnlyList<DuelPair> Pairs { get; }
    public ParticipantId? Bye { get; }
}
