/*
 * Holds spawns that a wave could not place yet and hands them back first-in, first-out as room
 * under the alive cap opens.
 */
using System.Collections.Generic;

namespace UltimateCombatArena.Core.Waves;

/// <summary>
/// Enforces the per-arena alive cap. Spawns that exceed the cap are queued in order and released as
/// monsters die.
/// </summary>
public sealed class ArenaSpawnQueue
{
    readonly Queue<WaveSpawn> _pending = new();

    public int Pending => _pending.Count;

    public void Enqueue(IEnumerable<WaveSpawn> spawns)
    {
        foreach (var s in spawns) _pending.Enqueue(s);
    }

    /// <summary>Release queued spawns so the arena alive count does not exceed the cap.</summary>
    public IReadOnlyList<WaveSpawn> Release(int aliveCount, int cap)
    {
        var released = new List<WaveSpawn>();
        // Room is cap minus alive: cap 10 with 7 alive releases up to 3, while alive at or above
        // cap gives zero or less and releases nothing.
        int budget = cap - aliveCount;
        while (budget > 0 && _pending.Count > 0)
        {
            released.Add(_pending.Dequeue());
            budget -= 1;
        }
        return released;
    }

    public void Clear() => _pending.Clear();
}
