/*
 * Reports what the registry knows about one game entity: its kind, owning participant, current
 * arena and attributed arena, with Unknown as the answer for entities the mod does not track.
 */
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Ownership
{
    /// <summary>
    /// Registry answer about a game entity, including rejections: its kind, owner and arenas.
    /// </summary>
    public readonly partial struct EntityInfo
    {
        public EntityKind Kind { get; }

        /// <summary>Owner of a participant or minion; empty otherwise.</summary>
        public ParticipantId? Owner { get; }

        /// <summary>Arena the entity is in right now; None when Unknown.</summary>
        public ArenaId Arena { get; }

        /// <summary>Arena the entity was attributed to.</summary>
        public ArenaId Home { get; }

        /// <summary>
        /// Needs both a kind that can have an owner and a set Owner; an entity of any other kind
        /// counts as unowned even if Owner is set.
        /// </summary>
        public bool IsOwned => (Kind == EntityKind.Participant || Kind == EntityKind.Minion) && Owner != null;

        /// <summary>Not tracked by the mod.</summary>
        public static EntityInfo Unknown => new EntityInfo(EntityKind.Unknown, null, ArenaId.None, null);

        public override string ToString()
        {
            // Example output: "Minion of P3 on Arena(2)"; the owner part is left out when Owner is
            // empty.
            return Kind + (Owner != null ? " of " + Owner : string.Empty) + " on " + Arena;
        }
    }
}
