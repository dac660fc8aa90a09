/*
 * Decides from two entity snapshots, the match phase and the optional duel pair whether one entity
 * may harm another, with no world access. Between walks a fixed order of checks and returns as
 * soon as one applies. MayDamage reduces that answer to yes or no, where only Protected refuses.
 */
using System;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Rounds;

namespace UltimateCombatArena.Core.Ownership
{
    /// <summary>
    /// The single pure decision of which entities may harm which. Nothing needs a world for this.
    ///
    /// The relations it produces:
    ///   * Environment on either side: Unfiltered — the world is never a relation either way.
    ///   * Two different arenas:       Protected.
    ///   * Owned versus owned:         Unfiltered for the same owner; Hostile only for the
    ///                                 active duel pair, both in the main PvP arena during
    ///                                 DuelActive; otherwise Protected.
    ///   * Monster versus monster:     Unfiltered — preserving wild/dungeon behaviour.
    ///   * Everything else:            Hostile only during Farming, in the owned side's arena
    ///                                 (its home arena when it stands in none) when that arena
    ///                                 farms; otherwise Protected.
    /// </summary>
    public static class RelationRules
    {
        /// <param name="attacker">The effective owner — follower owners already resolved.</param>
        /// <param name="victim">Where the body actually is, dead or alive.</param>
        /// <param name="phase">Decides the Farming and duel branches.</param>
        /// <param name="duel">The active duel pair, when there is one.</param>
        public static Relation Between(EntityInfo attacker, EntityInfo victim, MatchPhase phase, DuelPair? duel)
        {
            // Environment is checked first, so it wins over every arena, owner and phase check
            // below.
            if (attacker.Kind == EntityKind.Environment || victim.Kind == EntityKind.Environment)
            {
                // The world inflicting harm is not a relation either way — filtering it is
                // the caller's channel rule, not ours.
                return Relation.Unfiltered;
            }

            // Cross-arena between two arenas is never an attack: those positions belong to
            // different matches.
            if (attacker.Arena != victim.Arena && attacker.Arena != ArenaId.None && victim.Arena != ArenaId.None)
            {
                // An entity in no arena (ArenaId.None) never triggers this check; such positions
                // are settled by the home-arena fallback further down.
                return Relation.Protected;
            }

            if (attacker.IsOwned && victim.IsOwned)
            {
                // Owner values are compared, not entities, so anything whose effective owner
                // resolves to the same participant is treated as that participant.
                if (attacker.Owner.Value == victim.Owner.Value)
                {
                    // Friendly fire exists — a group is not a safety net. A player's own
                    // summons are "owned by this participant", so with this unfiltered they
                    // can damage their own captain.
                    return Relation.Unfiltered;
                }

                // Both owners must belong to the same active pair; a duelist hitting an owned
                // bystander, or two owners outside the pair, gets Protected below.
                bool dueling = duel.HasValue && duel.Value.Contains(attacker.Owner.Value)
                    && duel.Value.Contains(victim.Owner.Value);
                // All four conditions must hold, so the duel pair cannot harm each other during
                // DuelCountdown or outside MainPvP.
                if (!dueling || phase != MatchPhase.DuelActive || attacker.Arena != ArenaId.MainPvP
                    || victim.Arena != ArenaId.MainPvP)
                {
                    return Relation.Protected;
                }
                return Relation.Hostile;
            }

            if (attacker.Kind == EntityKind.Monster && victim.Kind == EntityKind.Monster)
            {
                return Relation.Unfiltered;
            }

            // At most one side owned.
            if (phase != MatchPhase.Farming)
            {
                // Outside Farming nothing involving an unowned side is hostile, and that includes
                // the duel phases.
                return Relation.Protected;
            }

            // An explicit entity arena takes precedence over the home arena.
            var owned = attacker.IsOwned ? attacker : victim;
            var monster = attacker.IsOwned ? victim : attacker;
            // Example: during Farming, an owned attacker with Arena None and Home X hits a monster
            // standing in X, and X farms, so the result is Hostile; the same attacker standing in
            // arena Y is Protected.
            var ownedArena = owned.Arena == ArenaId.None ? owned.Home : owned.Arena;
            if (ownedArena != monster.Arena || !monster.Arena.IsFarming)
            {
                // Protected, not Unfiltered — another arena's monster must not reach into a
                // combat that is fenced off from it.
                return Relation.Protected;
            }

            return Relation.Hostile;
        }

        /// <summary>
        /// The single Protected decision — no combat site filters by distance any more.
        /// Unfiltered (no-owner and monster-versus-monster alike) still damages here; some
        /// combat sites historically protected monster-versus-monster and can attach that
        /// exception to their own predicate explicitly.
        /// </summary>
        public static bool MayDamage(EntityInfo attacker, EntityInfo victim, MatchPhase phase, DuelPair? duel)
        {
            // Hostile and Unfiltered both answer true.
            return Between(attacker, victim, phase, duel) != Relation.Protected;
        }
    }
}
