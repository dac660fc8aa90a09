/*
 * Client half of the arena networking: handlers registered by message type number read each host
 * message and store it in a static holder for match state and settings, the round board, roster,
 * duel, standings, farm status, bets and chest offers. Other code polls those holders or listens
 * to their Changed events. Each holder keeps only the latest message with a receive time and a
 * counter, except the chest log, which keeps every offer. Requests go out through UcaClient.Send
 * under the type number that the host-side HandleRequest listens on, and that handler passes them
 * to UcaServerRequests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Chests;
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Endgame;
using UltimateCombatArena.UI;

namespace UltimateCombatArena.Networking
{
    /// <summary>Server → client: the round board with its entries and the current duel pairs.</summary>
    internal sealed class LiveBoardMessage : MessageBase
    {
        /// <summary>
        /// Both sides use this cap: the writer truncates to it and the reader clamps to it. Writer
        /// and reader therefore consume the same number of entries, and the duel fields after the
        /// entries stay aligned.
        /// </summary>
        public const int MaxEntries = 32;

        public int Round;
        public byte Phase;
        public List<LiveEntry> Entries = new List<LiveEntry>();
        public int DuelRound;
        public int DuelsStarted;
        public bool DuelRunning;
        public List<int> PairA = new List<int>();
        public List<int> PairB = new List<int>();

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Round);
            writer.Write(Phase);
            // Entries past the cap are dropped without notice. With 40 entries, only the first 32
            // are written and the count goes out as 32.
            int count = Math.Min(Entries.Count, MaxEntries);
            writer.Write(count);
            for (int i = 0; i < count; i++)
            {
                LiveEntry entry = Entries[i];
                writer.Write(entry.Id);
                writer.Write(entry.Name ?? string.Empty);
                writer.Write(entry.IsBot);
                writer.Write(entry.Body);
                writer.Write(entry.Health);
                writer.Write(entry.MaxHealth);
                writer.Write(entry.Lives);
                writer.Write(entry.Activity);
                writer.Write(entry.Wave);
                writer.Write(entry.Waves);
            }
            writer.Write(DuelRound);
            writer.Write(DuelsStarted);
            writer.Write(DuelRunning);
            // Pairs go out as matched A/B ids, limited by the shorter list and by 16. With 5 ids
            // in PairA and 3 in PairB, three pairs are written and the last two A ids are lost.
            int pairs = Math.Min(Math.Min(PairA.Count, PairB.Count), 16);
            writer.Write(pairs);
            for (int i = 0; i < pairs; i++) { writer.Write(PairA[i]); writer.Write(PairB[i]); }
            writer.Write(Dummy);
        }

        /// <summary>
        /// Fields must be read in exactly the order Serialize writes them, so a new field has to be
        /// added at the same position in both methods.
        /// </summary>
        public override void Deserialize(NetworkReader reader)
        {
            Round = reader.ReadInt32();
            Phase = reader.ReadByte();
            int count = Math.Min(reader.ReadInt32(), MaxEntries);
            // Math.Max keeps a negative count from throwing on the list capacity; the loop then
            // reads no entries.
            Entries = new List<LiveEntry>(Math.Max(0, count));
            for (int i = 0; i < count; i++)
            {
                Entries.Add(new LiveEntry
                {
                    Id = reader.ReadInt32(),
                    Name = reader.ReadString(),
                    IsBot = reader.ReadBoolean(),
                    Body = reader.ReadUInt32(),
                    Health = reader.ReadInt32(),
                    MaxHealth = reader.ReadInt32(),
                    Lives = reader.ReadInt32(),
                    Activity = reader.ReadByte(),
                    Wave = reader.ReadInt32(),
                    Waves = reader.ReadInt32()
                });
            }
            DuelRound = reader.ReadInt32();
            DuelsStarted = reader.ReadInt32();
            DuelRunning = reader.ReadBoolean();
            int pairs = Math.Min(reader.ReadInt32(), 16);
            PairA = new List<int>(Math.Max(0, pairs));
            PairB = new List<int>(Math.Max(0, pairs));
            for (int i = 0; i < pairs; i++) { PairA.Add(reader.ReadInt32()); PairB.Add(reader.ReadInt32()); }
            Dummy = reader.ReadUInt32();
        }

        public uint Dummy;
    }

    /// <summary>The latest round board received from the host.</summary>
    internal static class ClientLiveBoard
    {
        /// <summary>
        /// Null until the first board arrives, and null again after Reset.
        /// </summary>
        public static LiveBoardMessage Latest { get; private set; }
        public static float ReceivedAt { get; private set; }
        public static int Received { get; private set; }

        /// <summary>
        /// Replaces the whole board; nothing is merged from the previous message.
        /// </summary>
        internal static void Apply(LiveBoardMessage msg)
        {
            Latest = msg;
            ReceivedAt = Time.unscaledTime;
            Received++;
        }

        /// <summary>
        /// Linear search over the latest board's entries. Returns null when no board has arrived or
        /// when no entry has that id.
        /// </summary>
        public static LiveEntry Find(int id)
        {
            if (Latest == null) { return null; }
            foreach (LiveEntry entry in Latest.Entries) { if (entry.Id == id) { return entry; } }
            return null;
        }

        /// <summary>
        /// Clears the board and its counter; ReceivedAt keeps its last value.
        /// </summary>
        public static void Reset() { Latest = null; Received = 0; }
    }

    /// <summary>The host's match phase, timers and settings as last received.</summary>
    internal static class ClientMatchState
    {
        /// <summary>
        /// False until a message with a matching protocol is applied, and false again after Reset.
        /// </summary>
        public static bool HasState { get; private set; }
        public static MatchPhase Phase { get; private set; } = MatchPhase.Lobby;
        /// <summary>Orders phase messages; a message that is older is dropped.</summary>
        public static int PhaseSerial { get; private set; } = -1;
        public static float Remaining { get; private set; } = -1f;
        public static int Round { get; private set; }
        public static float ReceivedAt { get; private set; }
        public static int MessagesReceived { get; private set; }
        public static int ReadyCount { get; private set; }
        public static int ParticipantCount { get; private set; }

        public static event Action Changed;

        /// <summary>
        /// MessagesReceived counts every message, including one rejected for a protocol mismatch. A
        /// rejected message changes nothing else and only logs an error.
        /// </summary>
        internal static void Apply(MatchStateMessage msg)
        {
            MessagesReceived++;
            if (msg.Protocol != UcaProtocol.Version)
            {
                Log.Error("Host uses protocol " + msg.Protocol + ", this client " + UcaProtocol.Version +
                          ". Versions must match.");
                return;
            }
            // Serials decide the order. With 5 stored, a message carrying 4 is ignored, a repeat
            // of 5 refreshes the timers and counts, and 6 is taken as a new phase.
            if (msg.PhaseSerial < PhaseSerial)
            {
                return; // Out of order; never move a client backwards.
            }
            // A repeat of the stored serial is a refresh, not a new phase: it keeps the local
            // Ready answer and logs nothing.
            bool newPhase = msg.PhaseSerial != PhaseSerial;
            HasState = true;
            PhaseSerial = msg.PhaseSerial;
            Phase = (MatchPhase)msg.Phase;
            Round = msg.Round;
            Remaining = msg.Remaining;
            ReadyCount = msg.ReadyCount;
            ParticipantCount = msg.ParticipantCount;
            // A new phase clears the local Ready answer.
            if (newPhase) { LocalReady = false; }
            // The stamp uses unscaled time, so Time.timeScale does not affect it.
            ReceivedAt = Time.unscaledTime;
            if (newPhase)
            {
                Log.Info("[Client] Phase " + Phase + " (serial " + PhaseSerial + ", round " + Round + ").");
            }
            // Changed fires for refreshes as well as new phases, and subscribers run synchronously
            // inside the network handler.
            Changed?.Invoke();
        }

        /// <summary>
        /// Takes the snapshot whole, whatever its revision, and fires the same Changed event that
        /// phase messages fire.
        /// </summary>
        internal static void ApplySettings(SettingsSnapshotMessage msg)
        {
            SettingsRevision = msg.Revision;
            Settings = msg.Values;
            Log.Info("[Client] Received host settings revision " + msg.Revision + " (" + msg.Values.Count + " values).");
            Changed?.Invoke();
        }

        /// <summary>
        /// Restores defaults for phase state, tokens, participant id, Ready answer and settings.
        /// The message counter and the ready and participant counts keep their values.
        /// </summary>
        public static void Reset()
        {
            HasState = false;
            Phase = MatchPhase.Lobby;
            PhaseSerial = -1;
            Round = 0;
            Remaining = -1f;
            RerollTokens = 0;
            LocalParticipantId = -1;
            LocalReady = false;
            SettingsRevision = -1;
            Settings = Array.Empty<KeyValuePair<string, string>>();
        }

        /// <summary>The local participant's reroll tokens.</summary>
        public static int RerollTokens { get; set; }

        /// <summary>This client's own Ready answer for the current phase.</summary>
        public static bool LocalReady { get; set; }

        /// <summary>The local player's own participant id, set when its wallet arrives.</summary>
        public static int LocalParticipantId { get; set; } = -1;

        /// <summary>The host's effective settings as last received.</summary>
        public static int SettingsRevision { get; private set; } = -1;
        public static IReadOnlyList<KeyValuePair<string, string>> Settings { get; private set; } =
            Array.Empty<KeyValuePair<string, string>>();
    }

    /// <summary>Sends requests to the host and hands out its replies.</summary>
    internal static class UcaClient
    {
        /// <summary>
        /// This counter is only ever incremented, so ids start at 1 and each send in the process
        /// gets a new one. The host keys its stored replies on this id together with the
        /// connection.
        /// </summary>
        private static long _nextRequestId;

        /// <summary>Fires for every reply.</summary>
        public static event Action<RequestReplyMessage> ReplyReceived;

        /// <summary>
        /// Returns the id to match against ReplyReceived. Returns -1 when there is no ready
        /// connection, in which case nothing is sent.
        /// </summary>
        public static long Send(ClientRequestType type, string payload = "")
        {
            NetworkConnection connection = ClientScene.readyConnection;
            if (connection == null)
            {
                Log.Warning("Cannot send " + type + ": not connected.");
                return -1;
            }
            long id = ++_nextRequestId;
            // The type number matches the host's HandleRequest. The message carries the client's
            // current phase serial, which is -1 before any state has arrived.
            connection.Send(UcaMsg.ClientRequest, new ClientRequestMessage
            {
                Type = (byte)type,
                RequestId = id,
                PhaseSerial = ClientMatchState.PhaseSerial,
                Payload = payload
            });
            return id;
        }

        /// <summary>
        /// Replies are not matched to requests here; every subscriber sees every reply and has to
        /// filter on RequestId.
        /// </summary>
        internal static void OnReply(RequestReplyMessage reply) => ReplyReceived?.Invoke(reply);
    }

    /// <summary>The current duel, standings, farm status and this client's bets as last received.</summary>
    internal static class ClientDuelState
    {
        public static DuelStateMessage Duel { get; private set; }
        public static float DuelReceivedAt { get; private set; }

        public static StandingsMessage Standings { get; private set; }

        /// <summary>This client's stakes; null when there are none.</summary>
        public static BetsMessage Bets { get; private set; }

        public static int BetsMessages { get; private set; }

        public static int DuelMessages { get; private set; }

        /// <summary>
        /// A bets message with no duels sets Bets to null, so null is the only sign that the client
        /// has no stakes.
        /// </summary>
        internal static void ApplyBets(BetsMessage msg)
        {
            BetsMessages++;
            Bets = msg.Duels.Count == 0 ? null : msg;
        }

        /// <summary>
        /// changed is worked out before Duel is replaced. A stage that differs from the held one
        /// counts as a change, and so does having no duel held.
        /// </summary>
        internal static void Apply(DuelStateMessage msg)
        {
            DuelMessages++;
            bool changed = Duel == null || Duel.Stage != msg.Stage;
            Duel = msg.Stage == (byte)DuelStage.None ? null : msg;
            DuelReceivedAt = Time.unscaledTime;
            if (changed)
            {
                // Result is logged minus one, so a Result of 1 shows as result 0. A Result of 0
                // means no result, and the winner is left out.
                Log.Info("[Client] Duel " + (DuelStage)msg.Stage + ": " + msg.NameA + " vs " + msg.NameB +
                         (msg.Result > 0 ? ", result " + (msg.Result - 1) + ", winner " + msg.WinnerId : string.Empty));
            }
        }

        internal static void ApplyStandings(StandingsMessage msg)
        {
            Standings = msg;
        }

        /// <summary>
        /// HandleFarmStatus sets this directly rather than through an Apply method.
        /// </summary>
        public static FarmStatusMessage Farm { get; set; }
        public static float FarmReceivedAt { get; set; }

        /// <summary>
        /// Clears the stored messages; the counters and receive times keep their values.
        /// </summary>
        public static void Reset()
        {
            Duel = null;
            Standings = null;
            Bets = null;
            Farm = null;
        }
    }

    /// <summary>Network message handlers, found by RoR2's attribute scan.</summary>
    internal static class UcaMessageHandlers
    {
        /// <summary>
        /// The attribute's msgType must equal the number the host sends under, and client = true
        /// registers the method as a client-side handler.
        /// </summary>
        [RoR2.Networking.NetworkMessageHandler(msgType = UcaMsg.MatchState, client = true)]
        private static void HandleMatchState(NetworkMessage netMsg) =>
            ClientMatchState.Apply(netMsg.ReadMessage<MatchStateMessage>());

        [RoR2.Networking.NetworkMessageHandler(msgType = UcaMsg.SettingsSnapshot, client = true)]
        private static void HandleSettings(NetworkMessage netMsg)
        {
            ClientMatchState.ApplySettings(netMsg.ReadMessage<SettingsSnapshotMessage>());
            ClientChestView.Warm();
        }
        [RoR2.Networking.NetworkMessageHandler(msgType = UcaMsg.RequestReply, client = true)]
        private static void HandleReply(NetworkMessage netMsg) =>
            UcaClient.OnReply(netMsg.ReadMessage<RequestReplyMessage>());

        [RoR2.Networking.NetworkMessageHandler(msgType = UcaMsg.ArenaSetup, client = true)]
        private static void HandleArenaSetup(NetworkMessage netMsg)
        {
            var msg = netMsg.ReadMessage<ArenaSetupMessage>();
            // The ArenaReady request goes back only when Build returns true, carrying the setup
            // serial as invariant-culture digits. A failed build sends nothing.
            if (ArenaWorld.Build(msg.Serial, msg.TemplateKey, msg.Size, msg.Count, (PvpArenaKind)msg.PvpKind))
            {
                UcaClient.Send(ClientRequestType.ArenaReady, msg.Serial.ToString(CultureInfo.InvariantCulture));
            }
        }

        [RoR2.Networking.NetworkMessageHandler(msgType = UcaMsg.ChestOffer, client = true)]
        private static void HandleChestOffer(NetworkMessage netMsg)
        {
            var msg = netMsg.ReadMessage<ChestOfferMessage>();
            // Every offer is logged before any branching, failed purchases included, and its token
            // count overwrites the local one.
            ClientChestLog.Record(msg);
            ClientMatchState.RerollTokens = msg.Tokens;
            // A failed purchase becomes a red chat line whose language key is UCA_PURCHASE_ plus
            // the upper-cased failure name. It is not passed on to ChestOpening.
            if (msg.Kind == (byte)ChestOfferKind.Purchase && !msg.Success)
            {
                var failure = (PurchaseFailure)msg.Failure;
                RoR2.Chat.AddMessage("<color=#e9493a>" + RoR2.Language.GetString("UCA_PURCHASE_" + failure.ToString().ToUpperInvariant()) + "</color>");
                return;
            }
            ChestOpening.OnOfferMessage(msg);
        }

        [RoR2.Networking.NetworkMessageHandler(msgType = UcaMsg.DuelState, client = true)]
        private static void HandleDuelState(NetworkMessage netMsg) => ClientDuelState.Apply(netMsg.ReadMessage<DuelStateMessage>());

        [RoR2.Networking.NetworkMessageHandler(msgType = UcaMsg.Standings, client = true)]
        private static void HandleStandings(NetworkMessage netMsg) => ClientDuelState.ApplyStandings(netMsg.ReadMessage<StandingsMessage>());

        /// <summary>
        /// The wallet message is where the client learns its own participant id; until one arrives,
        /// LocalParticipantId stays -1.
        /// </summary>
        [RoR2.Networking.NetworkMessageHandler(msgType = UcaMsg.Wallet, client = true)]
        private static void HandleWallet(NetworkMessage netMsg)
        {
            WalletMessage msg = netMsg.ReadMessage<WalletMessage>();
            ClientMatchState.RerollTokens = msg.Tokens;
            ClientMatchState.LocalParticipantId = msg.ParticipantId;
        }

        [RoR2.Networking.NetworkMessageHandler(msgType = UcaMsg.FarmStatus, client = true)]
        private static void HandleFarmStatus(NetworkMessage netMsg)
        {
            ClientDuelState.Farm = netMsg.ReadMessage<FarmStatusMessage>();
            ClientDuelState.FarmReceivedAt = Time.unscaledTime;
        }

        [RoR2.Networking.NetworkMessageHandler(msgType = UcaMsg.Bets, client = true)]
        private static void HandleBets(NetworkMessage netMsg) =>
            ClientDuelState.ApplyBets(netMsg.ReadMessage<BetsMessage>());

        [RoR2.Networking.NetworkMessageHandler(msgType = UcaMsg.Roster, client = true)]
        private static void HandleRoster(NetworkMessage netMsg) => ClientRoster.Apply(netMsg.ReadMessage<RosterMessage>());

        [RoR2.Networking.NetworkMessageHandler(msgType = UcaMsg.LiveBoard, client = true)]
        private static void HandleLiveBoard(NetworkMessage netMsg) => ClientLiveBoard.Apply(netMsg.ReadMessage<LiveBoardMessage>());

        [RoR2.Networking.NetworkMessageHandler(msgType = UcaMsg.Ceremony, client = true)]
        private static void HandleCeremony(NetworkMessage netMsg) => CeremonyClient.Apply(netMsg.ReadMessage<CeremonyMessage>());

        [RoR2.Networking.NetworkMessageHandler(msgType = UcaMsg.CeremonyEvent, client = true)]
        private static void HandleCeremonyEvent(NetworkMessage netMsg) => CeremonyClient.ApplyEvent(netMsg.ReadMessage<CeremonyEventMessage>());

        /// <summary>The host's way in for client requests.</summary>
        [RoR2.Networking.NetworkMessageHandler(msgType = UcaMsg.ClientRequest, server = true)]
        private static void HandleRequest(NetworkMessage netMsg) =>
            UcaServerRequests.OnRequest(netMsg.conn, netMsg.ReadMessage<ClientRequestMessage>());
    }

    /// <summary>The latest roster received from the host.</summary>
    internal static class ClientRoster
    {
        public static RosterMessage Latest { get; private set; }
        public static float ReceivedAt { get; private set; }
        public static int Received { get; private set; }

        public static event Action Changed;

        /// <summary>
        /// Replaces the roster whole and always fires Changed, even if the content is the same.
        /// </summary>
        internal static void Apply(RosterMessage msg)
        {
            Latest = msg;
            ReceivedAt = Time.unscaledTime;
            Received++;
            Changed?.Invoke();
        }

        public static void Reset()
        {
            Latest = null;
            Received = 0;
        }
    }

    /// <summary>Every chest offer message received, in order.</summary>
    internal static class ClientChestLog
    {
        /// <summary>
        /// Grows with each offer; nothing in this class removes entries.
        /// </summary>
        private static readonly List<ChestOfferMessage> Received = new List<ChestOfferMessage>();

        /// <summary>
        /// Exposes the underlying list itself, so holders of this view also see offers added later.
        /// </summary>
        public static IReadOnlyList<ChestOfferMessage> All => Received;

        internal static void Record(ChestOfferMessage msg) => Received.Add(msg);
    }
}
