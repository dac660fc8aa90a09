using RoR2;
using UnityEngine;

namespace UltimateCombatArena.Match
{
    /// <summary>One of the two people scheduled into a duel.</summary>
    internal sealed class Duelist
    {
        public Duelist(MatchParticipant participant, int side, TeamIndex team)
        {
            Participant = participant;
            Side = side;
            Team = team;
        }

        public MatchParticipant Participant { get; }

        /// <summary>Which side of the arena the duelist starts on.</summary>
        public int Side { get; }

        public TeamIndex Team { get; }

        /// <summary>A master that stands in for the participant's own; null when there is none.</summary>
        public CharacterMaster StandIn { get; set; }

        /// <summary>The stand-in when there is one, else the participant's own master.</summary>
        public CharacterMaster Master => StandIn != null && StandIn ? StandIn : Participant.Master;

        /// <summary>
        /// Null when the resolved master is missing or destroyed.
        /// </summary>
        public CharacterBody Body
        {
            get
            {
                CharacterMaster master = Master;
                return master != null && master ? master.GetBody() : null;
            }
        }

        public bool Dead { get; set; }

        public float MinHealth { get; set; } = 1f;

        public float HealthFraction
        {
            get
            {
                CharacterBody body = Body;
                // Returns 0 when there is no body or the body is dead; otherwise returns the
                // combined health fraction clamped to the range 0 to 1.
                return body != null && body && body.healthComponent.alive ? Mathf.Clamp01(body.healthComponent.combinedHealthFraction) : 0f;
            }
        }
    }
}
