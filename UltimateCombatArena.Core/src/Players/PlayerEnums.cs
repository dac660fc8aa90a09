/*
 * The player enums. ParticipantKind separates real players from bots: only humans count as real
 * players for trophies and awards.
 */
namespace UltimateCombatArena.Core.Players
{
    /// <summary>Who plays a participant.</summary>
    public enum ParticipantKind
    {
        /// <summary>A real player.</summary>
        Human,
        /// <summary>A bot; it fights as a full participant but earns no trophies.</summary>
        Bot
    }
}
