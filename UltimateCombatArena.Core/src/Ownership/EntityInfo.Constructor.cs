/*
 * The constructor half of EntityInfo: the registry builds every answer through it.
 */
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Ownership
{
    public readonly partial struct EntityInfo
    {
        /// <summary>A missing home is stored as <see cref="ArenaId.None"/>.</summary>
        public EntityInfo(EntityKind kind, ParticipantId? owner, ArenaId arena, ArenaId? home)
        {
            Kind = kind;
            Owner = owner;
            Arena = arena;
            Home = home ?? ArenaId.None;
        }
    }
}
