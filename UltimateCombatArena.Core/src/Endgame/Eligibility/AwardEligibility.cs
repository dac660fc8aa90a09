/*
 * Decides which participants count as real players: only those whose Kind is Human, and never
 * null. The ceremony entrant list, the compete check and the id lookup all build on the same
 * IsRealPlayer test, so changing it changes who is ranked, who is offered awards and who may
 * compete. CeremonyEntrants keeps the input order, which the survival ranks in FinalRanking depend
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Endgame.Eligibility
{
    /// <summary>
    /// Who may be nominated for an award. Minions are never nominated and never receive Trophies.
    /// </summary>
    public static class AwardEligibility
    {
        /// <summary>
        /// A seat a Trophy or an Award may be offered to: only human participants.
        /// </summary>
        public static bool IsRealPlayer(EndgameParticipant participant)
            => participant != null && participant.Kind == ParticipantKind.Human;
        /// <summary>
        /// Same decision against a live <see cref="Participant"/>. Kept next to
        /// <see cref="IsRealPlayer(EndgameParticipant)"/> so there is exactly one definition of "real player".
        /// </summary>
        public static bool IsRealPlayer(Participant participant)
            => participant != null && participant.Kind == ParticipantKind.Human;

        /// <summary>
        /// Everyone who takes part in the ceremony - every real player, Eliminated or not.
        /// </summary>
        public static IReadOnlyList<EndgameParticipant> CeremonyEntrants(IEnumerable<EndgameParticipant> everyone)
            => everyone.Where(IsRealPlayer).ToList();

        /// <param name="eliminatedCompete">Whether eliminated players may still compete.</param>
        public static bool MayCompete(EndgameParticipant participant, bool eliminatedCompete)
            => IsRealPlayer(participant) && (eliminatedCompete || !participant.Eliminated);

        /// <summary>
        /// A point-in-time membership lookup of the real players.
        /// </summary>
        public static Func<ParticipantId, bool> RealPlayerLookup(IEnumerable<EndgameParticipant> everyone)
        {
            // The set is filled once here, so participants added to or changed in the source
            // afterwards are not reflected by the returned lookup.
            var ids = new HashSet<ParticipantId>(everyone.Where(IsRealPlayer).Select(p => p.Id));
            // The returned delegate answers by set membership, so ids of non-human participants
            // return false.
            return ids.Contains;
        }
    }
}
