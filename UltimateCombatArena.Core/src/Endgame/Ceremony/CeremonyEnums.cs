/*
 * The ceremony enums: the beats of the intro, award, champion and podium phases, and how damage
 * between players is treated during the celebration. CeremonyBeats casts each beat's index in its
 * bounds array to the beat enum, so every beat enum lists its beats in time order from 0, with
 * exactly one value fewer than its bounds array has entries (7, 5, 6 and 4).
 */
namespace UltimateCombatArena.Core.Endgame.Ceremony
{
    /// <summary>The intro's beats: the hall lights up one part at a time.</summary>
    public enum IntroBeat
    {
        /// <summary>Only the dim base light.</summary>
        Dark,
        /// <summary>The corridor torches come up.</summary>
        Torches,
        /// <summary>The gate opens.</summary>
        Gate,
        /// <summary>The hall torches come up.</summary>
        HallTorches,
        /// <summary>The platforms light up and the entrants appear on them.</summary>
        Platforms,
        /// <summary>The wall symbols light up.</summary>
        Walls,
        /// <summary>The lit hall holds until the phase ends.</summary>
        Hold
    }

    /// <summary>The beats of one award's presentation.</summary>
    public enum AwardBeat
    {
        /// <summary>The award's icon fades in; its trophy waits inside the altar.</summary>
        Approach,
        /// <summary>The altar throbs and the trophy climbs out of it.</summary>
        Pulse,
        /// <summary>The winners are revealed.</summary>
        Reveal,
        /// <summary>The trophy flies to its winner.</summary>
        Present,
        /// <summary>The result is shown while the trophy floats above the winner.</summary>
        Result
    }

    /// <summary>The champion reveal's beats.</summary>
    public enum ChampionBeat
    {
        /// <summary>The hall dims.</summary>
        Winner,
        /// <summary>Darkness with flickering braziers and drum beats.</summary>
        Suspense,
        /// <summary>The north door opens.</summary>
        Drums,
        /// <summary>The champion's platform rises in a stream of light.</summary>
        Approach,
        /// <summary>The relic descends and the throne appears.</summary>
        Artifact,
        /// <summary>The champion is crowned.</summary>
        Crowned
    }

    /// <summary>
    /// The podium's beats. Without a cage verdict the whole phase is the Podium beat; with one,
    /// the last place is shown and caged after it.
    /// </summary>
    public enum PodiumBeat
    {
        Podium,
        /// <summary>The last-placed player is presented.</summary>
        WorstDramatic,
        /// <summary>The cage drops.</summary>
        Cage,
        /// <summary>The cage locks and lifts.</summary>
        Lock
    }

    /// <summary>How a hit on a player is treated during the celebration.</summary>
    public enum DungeonDamage
    {
        /// <summary>No damage at all.</summary>
        Block,
        /// <summary>Damage that hurts but cannot kill.</summary>
        NonLethal,
        /// <summary>Real damage.</summary>
        Full
    }
}
