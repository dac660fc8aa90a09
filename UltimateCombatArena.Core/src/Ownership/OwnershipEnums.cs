/*
 * The ownership enums: what kind of entity the registry reports, and how an attack between two
 * entities is treated (RelationRules). Unknown is EntityKind's zero value, so a default
 * EntityInfo reads as untracked.
 */
namespace UltimateCombatArena.Core.Ownership
{
    /// <summary>What a game entity is to the mode.</summary>
    public enum EntityKind
    {
        /// <summary>Not tracked by the mode.</summary>
        Unknown,
        /// <summary>A participant's own body.</summary>
        Participant,
        /// <summary>Something a participant owns, such as a summon or a turret.</summary>
        Minion,
        Monster,
        /// <summary>The world itself, e.g. fall damage or hazards.</summary>
        Environment
    }

    /// <summary>How damage from one entity to another is treated.</summary>
    public enum Relation
    {
        /// <summary>The damage is blocked.</summary>
        Protected,
        /// <summary>A real attack that lands.</summary>
        Hostile,
        /// <summary>Not filtered by the mode; the damage lands.</summary>
        Unfiltered
    }
}
