/*
 * Tracks one arena's finishers. Every id passed to Finish is remembered, and only the first
 * non-empty batch of new ids becomes the winners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Waves;

/// <summary>
/// Records which players finished first, for one arena. Players finishing in the same tick are
/// grouped; the winning group is sorted by participant id for a deterministic result.
/// </summary>
public sealed class FirstClearRace
{
    readonly HashSet<ParticipantId> _finished = new();
    readonly List<ParticipantId> _winners = new();

    public IReadOnlyList<ParticipantId> Winners => _winners;
    public bool Decided => _winners.Count > 0;

    /// <summary>Players that finished together this tick, in ascending participant-id order.</summary>
    public IReadOnlyList<ParticipantId> Finish(IEnumerable<ParticipantId> finishedThisTick)
    {
        // Add filters out ids already seen, including duplicates within the batch, and records the
        // rest even after the race is decided; ToList forces that side effect to run. Example:
        // {7,3} then {5} gives winners [3,7], then an empty return, and HasFinished(5) is true.
        var group = finishedThisTick.Where(p => _finished.Add(p)).OrderBy(p => p.Value).ToList();
        if (Decided || group.Count == 0) return Array.Empty<ParticipantId>();
        _winners.AddRange(group);
        return group;
    }

    public bool HasFinished(ParticipantId id) => _finished.Contains(id);
}
