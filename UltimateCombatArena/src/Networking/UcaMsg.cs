/*
 * Defines what host and clients exchange. Byte-backed enums cover duel stages, client request
 * kinds, chest offer kinds and ceremony events, and a roster entry pairs an index with a count.
 * Fixed message type ids and a protocol version that both sides must share complete it.
 */
using System;

namespace UltimateCombatArena.Networking
{
    /// <summary>Stages of an open duel as clients see it.</summary>
    enum DuelStage : byte
    {
        None = 0,
        Setup = 1,
        Countdown = 2,
        Fight = 3,
        Result = 4
    }

    /// <summary>What a client request asks for.</summary>
    enum ClientRequestType : byte
    {
        /// <summary>
        /// The values are explicit and not contiguous; changing or reusing one changes what the
        /// other side decodes, so it goes with a Version bump.
        /// </summary>
        Ping = 1,           // diagnostics
        ToggleReady = 2,    // join/leave the queue
        BuyChest = 3,
        PlaceBet = 4,       // spectator betting window
        ArenaReady = 5,     // player tells the server its own arena reached Ready
        PickChestItem = 6,
        RerollChest = 7,
        Roster = 8,
        CeremonyReady = 9,
        CeremonyHostAction = 11
    }

    enum ChestOfferKind : byte
    {
        Purchase = 0,
        Reroll = 1,
        Picked = 2
    }

    struct RosterItem
    {
        public int Index;
        public int Count;
    }

    enum CeremonyEventKind : byte
    {
        CageOpened = 2,
        Failed = 3
    }

    /// <summary>
    /// Network message type ids. Host and client move in lockstep within one version; any
    /// protocol change bumps <see cref="UcaProtocol.Version"/> so a stale client is rejected at
    /// the lobby instead of desyncing later.
    /// </summary>
    static class UcaMsg
    {
        /// <summary>
        /// The ids run consecutively from MatchState to LiveBoard and must stay distinct; a new
        /// message type needs an id not already in this list.
        /// </summary>
        public const short MatchState = 21827;
        public const short SettingsSnapshot = 21828;
        public const short ClientRequest = 21829;
        public const short RequestReply = 21830;
        public const short ArenaSetup = 21831;
        public const short ChestOffer = 21832;
        public const short Wallet = 21833;
        public const short DuelState = 21834;
        public const short Standings = 21835;
        public const short Bets = 21836;
        public const short FarmStatus = 21837;
        public const short Roster = 21838;
        public const short Ceremony = 21839;
        public const short CeremonyEvent = 21840;
        public const short LiveBoard = 21841;
    }

    static class UcaProtocol
    {
        /// <summary>Protocol version; host and client must match.</summary>
        public const int Version = 14;
    }
}
