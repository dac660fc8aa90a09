/*
 * Carries the outcome of resolving one planned award: either the winners with their shared value
 * and trophies per winner, or a skip reason. Both cases keep the top standings so they can still
 * be shown.
 */
using System.Collections.Generic;
using UltimateCombatArena.Core.Endgame.Trophies;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Endgame.Awards;

/// <summary>One ranked participant as the standings show them.</summary>
public readonly struct AwardStanding
{
    public AwardStanding(ParticipantId participant, double value)
    {
        Participant = participant;
        Value = value;
    }

    public ParticipantId Participant { get; }
    public double Value { get; }
}

/// <summary>The verdict on one planned award: who earned what, or why nobody did.</summary>
public sealed class AwardResult
{
    /// <summary>
    /// No validation is done here; the resolver's skip path passes an empty winner list, a null
    /// value and zero trophies, while a paid result always has at least one trophy each.
    /// </summary>
    public AwardResult(string awardId, IReadOnlyList<ParticipantId> winners, double? value, int trophiesEach,
        TrophyKind kind, AwardSkipReason skipped, IReadOnlyList<AwardStanding> best)
    {
        AwardId = awardId;
        Winners = winners;
        Value = value;
        TrophiesEach = trophiesEach;
        Kind = kind;
        Skipped = skipped;
        Best = best;
    }

    public string AwardId { get; }
    public IReadOnlyList<ParticipantId> Winners { get; }

    /// <summary>The winners' value (shared on a tie).</summary>
    public double? Value { get; }

    public int TrophiesEach { get; }
    public TrophyKind Kind { get; }
    public AwardSkipReason Skipped { get; }

    /// <summary>Up to three eligible candidates with their values (player-facing; best first).</summary>
    public IReadOnlyList<AwardStanding> Best { get; }

    /// <summary>True when the award was actually paid out.</summary>
    public bool Given => Winners.Count > 0;
}
