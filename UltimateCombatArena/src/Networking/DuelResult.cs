/*
 * The result byte of the duel state message. The host writes Core's DuelResultKind plus one
 * (Match/DuelService.cs) and clients read it back through this enum (UI/DuelHud.cs), so 0 stays
 * free for "no result yet" and each other value follows DuelResultKind's order.
 */
using UltimateCombatArena.Core.Rounds;

namespace UltimateCombatArena.Networking
{
    /// <summary>How a duel ended, as sent to clients: <see cref="DuelResultKind"/> plus one.</summary>
    internal enum DuelResult : byte
    {
        /// <summary>No result yet: the duel is still open.</summary>
        None = 0,
        /// <summary>One duelist won; the message names the winner.</summary>
        Decided = (int)DuelResultKind.Win + 1,
        Drawn = (int)DuelResultKind.Draw + 1,
        Cancelled = (int)DuelResultKind.Cancelled + 1
    }
}
