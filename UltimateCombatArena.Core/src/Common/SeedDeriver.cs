/*
 * Derives independent random streams from one match seed. Each use names its stream with a label
 * and an index (for example "uca.waves" and the round), so adding draws to one stream never shifts
 * another.
 */
namespace UltimateCombatArena.Core.Common;

/// <summary>Creates labelled sub-streams of a root seed.</summary>
public static class SeedDeriver
{
    /// <summary>
    /// The same root seed, label, index and sub-stream always give the same stream; changing any
    /// of them gives an unrelated one.
    /// </summary>
    public static DeterministicRandom Create(ulong rootSeed, string label, int index, int subStream = 0)
    {
        ulong seed = DeterministicRandom.Mix(rootSeed ^ StableHash.Fnv1a64(label ?? string.Empty));
        seed = DeterministicRandom.Mix(seed ^ (ulong)(uint)index);
        seed = DeterministicRandom.Mix(seed ^ (ulong)(uint)subStream);
        return new DeterministicRandom(seed);
    }
}
