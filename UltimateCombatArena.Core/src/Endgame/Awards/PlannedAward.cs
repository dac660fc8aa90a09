/*
 * Represents one entry of a ceremony plan: the award id to resolve, and whether it was chosen
 * randomly and is hidden.
 */
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Endgame.Eligibility;
using UltimateCombatArena.Core.Endgame.Statistics;
using UltimateCombatArena.Core.Endgame.Trophies;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Endgame.Awards;

/// <summary>One award slot in the ceremony's deterministic roll, with its hiding flag.</summary>
public sealed class PlannedAward
{
    public PlannedAward(string id, bool randomlyChosen, bool hidden)
    {
        Id = id;
        RandomlyChosen = randomlyChosen;
        Hidden = hidden;
    }

    /// <summary>
    /// Resolved through the catalogue's `Find`, so casing and surrounding spaces do not matter; the
    /// resolver skips ids it does not know, without producing a result.
    /// </summary>
    public string Id { get; }

    /// <summary>True for slots the roll chose randomly.</summary>
    public bool RandomlyChosen { get; }

    public bool Hidden { get; }
}
