/*
 * A fixed, platform-independent random generator. Wave plans, drop rolls, pairings and award
 * picks are drawn from it, and every peer must draw the same numbers from the same seed, so it
 * uses only 64-bit integer arithmetic (xorshift64* over a SplitMix64-scrambled seed) and never the
 * runtime's System.Random, whose sequence may differ between runtimes.
 */
using System;
using System.Collections.Generic;

namespace UltimateCombatArena.Core.Common;

/// <summary>
/// Seeded random stream. The same seed always yields the same sequence of draws, so callers must
/// keep their draw order fixed.
/// </summary>
public sealed class DeterministicRandom
{
    private ulong _state;

    public DeterministicRandom(ulong seed)
    {
        // The scrambled seed is never 0, which xorshift could not leave.
        _state = Mix(seed);
        if (_state == 0) _state = 0x9E3779B97F4A7C15UL;
    }

    /// <summary>The next raw 64-bit value.</summary>
    public ulong NextULong()
    {
        _state ^= _state >> 12;
        _state ^= _state << 25;
        _state ^= _state >> 27;
        return _state * 0x2545F4914F6CDD1DUL;
    }

    /// <summary>A value in [0, maxExclusive); 0 when maxExclusive is 0 or less.</summary>
    public int NextInt(int maxExclusive)
    {
        if (maxExclusive <= 1) return 0;
        // Rejection keeps every value equally likely: draws in the incomplete last block are
        // thrown away.
        ulong bound = (ulong)maxExclusive;
        ulong limit = ulong.MaxValue - ulong.MaxValue % bound;
        ulong value;
        do
        {
            value = NextULong();
        }
        while (value >= limit);
        return (int)(value % bound);
    }

    /// <summary>A value in [0, 1) with 53 random bits.</summary>
    public double NextDouble() => (NextULong() >> 11) * (1.0 / (1UL << 53));

    /// <summary>True with probability p; one draw is always taken, so the stream stays aligned.</summary>
    public bool Chance(double p) => NextDouble() < p;

    /// <summary>
    /// Picks an index with probability proportional to its weight. Weights that are not positive
    /// (or not finite) are never picked; when nothing can be picked the answer is -1 and no draw
    /// is taken.
    /// </summary>
    public int PickWeightedIndex(IReadOnlyList<double> weights)
    {
        double total = 0;
        int last = -1;
        for (int i = 0; i < weights.Count; i++)
        {
            if (IsPickable(weights[i]))
            {
                total += weights[i];
                last = i;
            }
        }

        if (last < 0) return -1;

        double roll = NextDouble() * total;
        for (int i = 0; i < weights.Count; i++)
        {
            if (!IsPickable(weights[i])) continue;
            roll -= weights[i];
            if (roll < 0) return i;
        }

        // Rounding can leave a tiny remainder; it belongs to the last pickable entry.
        return last;
    }

    /// <summary>Fisher–Yates shuffle in place.</summary>
    public void Shuffle<T>(IList<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = NextInt(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    /// <summary>SplitMix64 finaliser: spreads close seeds far apart.</summary>
    internal static ulong Mix(ulong z)
    {
        z += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    private static bool IsPickable(double weight) => weight > 0 && !double.IsInfinity(weight);
}
