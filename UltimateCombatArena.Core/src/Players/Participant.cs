/*
 * Holds one participant's mutable match state: name, team, lives, elimination and connection
 * status, and current farming arena, alongside an id and kind that never change.
 */
namespace UltimateCombatArena.Core.Players
{
    /// <summary>A participant's match state. Pure data: no game types.</summary>
    public sealed class Participant
    {
        public Participant(ParticipantId id, string displayName, ParticipantKind kind)
        {
            Id = id;
            DisplayName = displayName;
            Kind = kind;
        }

        public ParticipantId Id { get; }
        public string DisplayName { get; set; }
        public ParticipantKind Kind { get; }
        public int TeamId { get; set; }
        /// <summary>Current lives.</summary>
        public int Lives { get; set; }
        public bool IsEliminated { get; set; }
        public int EliminatedInRound { get; set; }
        public bool IsConnected { get; set; } = true;
        /// <summary>
        /// A disconnected participant is inactive even with lives left, and reconnecting makes them
        /// active again only if they are not eliminated.
        /// </summary>
        public bool IsActive => !IsEliminated && IsConnected;

        /// <summary>Farming arena while farming between duels; None otherwise.</summary>
        public ArenaId FarmingArena { get; set; } = ArenaId.None;

        public override string ToString()
        {
            return string.Format("{0} '{1}' ({2}, lives {3})", Id, DisplayName, Kind, Lives);
        }
    }
}
