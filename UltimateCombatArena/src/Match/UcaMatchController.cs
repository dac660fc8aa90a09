/*
 * Runs an arena match on the server. Each FixedUpdate drives a MatchStateMachine, and its phase
 * changes (OnPhaseChanged) set up the match, each round's farming, the lobby, the duels and the
 * closing ceremony. Per-tick helpers place late bodies, time respawns, throttle the broadcasts and
 * hold ceremony entrants on their dungeon spots. The services built in InitializeMatch (Registry,
 * Rewards, Shop, Duels, Bans) and the per-round Runner are shared by almost every method, so most
 * methods return early while they are still null. Clients reach the server through HandleRequest,
 * registered in Awake, and state goes back as network messages with fixed type ids. Connections
 * first seen ready also get a catch-up bundle of settings, arena, ceremony, standings and bets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using RoR2;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Bots;
using UltimateCombatArena.Chests;
using UltimateCombatArena.Characters;
using UltimateCombatArena.Compatibility;
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Core.Bots;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Endgame;
using UltimateCombatArena.Core.Endgame.Awards;
using UltimateCombatArena.Core.Endgame.Ceremony;
using UltimateCombatArena.Core.Endgame.Eligibility;
using UltimateCombatArena.Core.Endgame.Ranking;
using UltimateCombatArena.Core.Endgame.Statistics;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Ownership;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Rounds;
using UltimateCombatArena.Core.Waves;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Endgame;
using UltimateCombatArena.Networking;
using UltimateCombatArena.Spawning;
using UnityEngine;
using UnityEngine.Networking;
using EndgameParticipant = UltimateCombatArena.Core.Endgame.Eligibility.EndgameParticipant;

namespace UltimateCombatArena.Match
{
    /// <summary>
    /// Single server-side controller: Awake publishes it as Instance, and StartMatch passes it to
    /// the MatchStateMachine as its IMatchFlow. Nearly all the work runs only while
    /// NetworkServer.active, because FixedUpdate returns at once on clients.
    /// </summary>
    internal sealed class UcaMatchController : MonoBehaviour, IMatchFlow
    {
        /// <summary>
        /// Built by CreateStatistics for each match and disposed by DisposeCeremony or by the next
        /// CreateStatistics. Every use goes through ?., because it is null before the first match
        /// and after disposal.
        /// </summary>
        private MatchStatsCollector _stats;
        /// <summary>
        /// Frozen statistics for the ceremony. They are taken on entering VictoryLap, or lazily in
        /// FinalizeCeremony if that phase did not set them, and are reset to null whenever new
        /// statistics are created.
        /// </summary>
        private StatsSnapshot _snapshot;
        /// <summary>
        /// Connection ids that answered CeremonyReady for the current serial with a built dungeon.
        /// MovePlayersIntoDungeon waits for these, until the ready timeout, before placing that
        /// connection's player.
        /// </summary>
        private readonly HashSet<int> _ceremonyReady = new HashSet<int>();
        /// <summary>
        /// Connection ids whose CeremonyReady payload ended in ":0". Their players are never moved
        /// into the dungeon and never hold up the transition.
        /// </summary>
        private readonly HashSet<int> _ceremonyNoDungeon = new HashSet<int>();
        /// <summary>
        /// Participants actually placed in the dungeon. Keeping them on their spots, ceremony
        /// respawns and the ceremony damage rules all apply only to members of this set.
        /// </summary>
        private readonly HashSet<MatchParticipant> _inDungeon = new HashSet<MatchParticipant>();
        /// <summary>
        /// Target spot of each ceremony participant. BeginTransition fills it with platform spots
        /// and MoveToPodium overwrites them with podium or cage spots, so KeepPlayersOnSpots always
        /// pulls players to the spot for the current step.
        /// </summary>
        private readonly Dictionary<MatchParticipant, DungeonSpot> _ceremonySpots = new Dictionary<MatchParticipant, DungeonSpot>();
        /// <summary>
        /// Stays true once a ceremony has failed, until CreateStatistics resets it, and makes
        /// CeremonyPlanned false.
        /// </summary>
        private bool _ceremonyFailed;
        /// <summary>
        /// Failure reason handed from FinalizeCeremony or BeginTransition to the next TickCeremony,
        /// which then calls FailCeremony. Those two run inside the phase-change callback, so the
        /// failure is acted on one tick later.
        /// </summary>
        private string _ceremonyFailure;
        /// <summary>
        /// Raised once per FinalizeCeremony. CeremonyReady requests and cage or failure events
        /// carry it, so a reply naming an older serial is refused as stale.
        /// </summary>
        private int _ceremonySerial;
        /// <summary>
        /// Kept after BeginTransition so that SendCeremonyTo can give the same ceremony to
        /// connections that become ready later.
        /// </summary>
        private CeremonyMessage _ceremonyMessage;
        /// <summary>
        /// Seconds since the dungeon transition began, measured against CeremonyReadyTimeout.
        /// </summary>
        private float _ceremonyWait;
        /// <summary>
        /// Countdown until the next keep-on-spot correction; zero or less means correct on the next
        /// call.
        /// </summary>
        private float _keepOnSpot;
        /// <summary>
        /// Seconds spent in Celebration, compared with the PrisonSeconds setting for the automatic
        /// cage release.
        /// </summary>
        private float _celebrationTime;
        /// <summary>
        /// True once the cage release was sent, which keeps the automatic and the host release from
        /// firing twice.
        /// </summary>
        private bool _cageOpen;
        public const float FarmDoneDelay = 3f;
        /// <summary>
        /// After this many seconds, players whose client has not confirmed the dungeon are placed
        /// anyway, and four seconds later the transition ends even if someone is still missing.
        /// </summary>
        private const float CeremonyReadyTimeout = 12f;
        private const float KeepOnSpotInterval = 0.5f;
        /// <summary>
        /// Horizontal distance in world units a ceremony body may drift from its spot before it is
        /// pulled back.
        /// </summary>
        private const float KeepOnSpotDistance = 2.2f;
        private const float HeartbeatInterval = 1f;
        private const float ArenaReadyTimeout = 15f;
        /// <summary>
        /// Seconds a participant stays bodyless before the server respawns them, used both in play
        /// and in the ceremony.
        /// </summary>
        private const float RespawnDelay = 4f;
        /// <summary>
        /// Seconds the start gate waits for every connected player to get a body. The value also
        /// appears in the waiting announcement.
        /// </summary>
        private const float PlayerLoadTimeout = 30f;
        private const float LiveBoardInterval = 0.5f;

        /// <summary>
        /// Message type ids for the server-to-client messages, each paired with one message class
        /// in the sends below.
        /// </summary>
        private const short MatchStateMsgType = UcaMsg.MatchState;
        private const short SettingsMsgType = UcaMsg.SettingsSnapshot;
        private const short ArenaSetupMsgType = UcaMsg.ArenaSetup;
        private const short DuelStateMsgType = UcaMsg.DuelState;
        private const short StandingsMsgType = UcaMsg.Standings;
        private const short BetsMsgType = UcaMsg.Bets;
        private const short FarmStatusMsgType = UcaMsg.FarmStatus;
        private const short RosterMsgType = UcaMsg.Roster;
        private const short CeremonyMsgType = UcaMsg.Ceremony;
        private const short CeremonyEventMsgType = UcaMsg.CeremonyEvent;
        private const short LiveBoardMsgType = UcaMsg.LiveBoard;
        /// <summary>
        /// Kind values carried by CeremonyEventMessage: release opens the cage and failed tells the
        /// clients to drop the ceremony.
        /// </summary>
        private const byte CeremonyEventRelease = (byte)CeremonyEventKind.CageOpened;
        private const byte CeremonyEventFailed = (byte)CeremonyEventKind.Failed;

        /// <summary>Damage type flags a win hit in the ceremony must not carry.</summary>
        private const DamageType WinStrippedDamageTypes = (DamageType)0x80050000u;

        /// <summary>
        /// Makes sure the "waiting for players" announcement is made only once while the match is
        /// waiting to start.
        /// </summary>
        private bool _waitingAnnounced;
        private MatchStateMachine _machine;
        /// <summary>
        /// Drawn once in Awake from NewSecretSeed and passed to bans, bots, shop, duels, wave plans
        /// and statistics, so every random choice of the match starts from one value.
        /// </summary>
        private ulong _matchSeed;
        /// <summary>
        /// Raised for each arena build. ArenaReady requests must echo it, so a confirmation for an
        /// older layout is refused.
        /// </summary>
        private int _arenaSerial;
        /// <summary>
        /// True between sending the arena layout in InitializeMatch and the moment every ready
        /// client confirmed it or ArenaReadyTimeout ran out.
        /// </summary>
        private bool _waitingForArenas;
        private float _arenaWait;
        /// <summary>
        /// Throttle countdowns. Each starts at zero, so the first tick of its phase sends at once
        /// and then reloads the interval.
        /// </summary>
        private float _heartbeat;
        private bool _started;
        private float _duelBroadcast;
        private float _duelTeamCheck;
        private float _farmBroadcast;
        private float _liveBroadcast;

        /// <summary>
        /// Decides when the match may start, from how many connected players exist and how many
        /// already have a body, with PlayerLoadTimeout as the limit.
        /// </summary>
        private readonly MatchStartGate _startGate = new MatchStartGate(PlayerLoadTimeout);
        /// <summary>
        /// Player bodies reported by OnBodyStart and waiting for PlaceLateBodies. Keyed by master,
        /// so a newer body replaces an older entry for the same player.
        /// </summary>
        private readonly Dictionary<CharacterMaster, NewBody> _newBodies = new Dictionary<CharacterMaster, NewBody>();
        /// <summary>
        /// Masters already announced as late joiners or spectators, so each arrival is announced
        /// once.
        /// </summary>
        private readonly HashSet<CharacterMaster> _announcedArrivals = new HashSet<CharacterMaster>();
        /// <summary>
        /// Masters that had a body when InitializeMatch ran. A later body for one of them counts as
        /// a return, not as a late join.
        /// </summary>
        private readonly HashSet<CharacterMaster> _seenAtStart = new HashSet<CharacterMaster>();
        /// <summary>
        /// Connection ids that already received the settings. HashSet.Add returning false is what
        /// keeps SendStateToNewConnections from sending twice.
        /// </summary>
        private readonly HashSet<int> _knownConnections = new HashSet<int>();
        /// <summary>
        /// Connections that confirmed the current arena serial. Late bodies from a connection
        /// missing here stay queued.
        /// </summary>
        private readonly HashSet<int> _arenaReadyConnections = new HashSet<int>();
        /// <summary>
        /// Seconds each bodyless participant has waited for a respawn. The entry is removed as soon
        /// as they have a body again or are respawned.
        /// </summary>
        private readonly Dictionary<MatchParticipant, float> _respawnTimers = new Dictionary<MatchParticipant, float>();
        /// <summary>
        /// The host's settings, filled from the host preset in Awake and read throughout the match.
        /// </summary>
        private readonly SettingsStore _settings = UcaSettings.CreateDefaultStore();
        private List<MonsterDefinition> _monsterPool = new List<MonsterDefinition>();
        private List<EliteDefinition> _elitePool = new List<EliteDefinition>();
        /// <summary>
        /// Participant id values that toggled ready. The set is emptied on every lobby entry and
        /// only holds humans, because ToggleReady looks up humans by connection.
        /// </summary>
        private readonly HashSet<int> _readyParticipants = new HashSet<int>();
        /// <summary>
        /// Unscaled time at which Update destroys the run; a negative value means nothing is
        /// scheduled.
        /// </summary>
        private float _endRunAt = -1f;
        /// <summary>
        /// Factor applied to damage dealt by bots and their minions, set by ApplyBotStrength. At
        /// exactly 1 ScaleBotDamage leaves the hit alone.
        /// </summary>
        private double _botDamageMultiplier = 1d;

        internal TrainingDummy Dummy { get; } = new TrainingDummy();
        /// <summary>
        /// The last eight blocked hits as text, with the oldest dropped first, for inspection.
        /// </summary>
        public List<string> LastBlockedHits { get; } = new List<string>();
        /// <summary>
        /// Consolations paid at the end of the last farming phase. PayFarmConsolations replaces it
        /// with a new dictionary each time.
        /// </summary>
        public IReadOnlyDictionary<ParticipantId, long> LastConsolations { get; private set; } = new Dictionary<ParticipantId, long>();

        /// <summary>
        /// When set, bots count like humans for the ceremony via IsCeremonyPlayer.
        /// </summary>
        public static bool DevBotsCountAsPlayers { get; set; }
        public MatchStatsCollector Stats => _stats;
        public CeremonyOutcome Ceremony { get; private set; }
        public bool CeremonyFailed => _ceremonyFailed;
        /// <summary>
        /// Running count of successful dungeon placements. It is never reset, so it adds up across
        /// ceremonies.
        /// </summary>
        public int CeremonyBodiesMoved { get; private set; }

        /// <summary>
        /// True while no ceremony failure is recorded, the ceremony setting is on, and at least one
        /// participant counts as a ceremony player. It is false before the registry exists.
        /// </summary>
        public bool CeremonyPlanned =>
            !_ceremonyFailed && _settings.Get(UcaSettings.Ceremony.Enabled)
            && Registry != null && Registry.All.Any(IsCeremonyPlayer);

        public static bool IsCeremonyPlayer(MatchParticipant p) => p.IsHuman || (DevBotsCountAsPlayers && p.IsBot);

        /// <summary>
        /// Starts fresh statistics for a match: disposes any previous collector, clears the
        /// snapshot and every ceremony result and failure, and hooks the shop's chest events. The
        /// hooks go through _stats?., so after DisposeCeremony sets it to null they do nothing.
        /// InitializeMatch calls this after creating Shop so that the new shop is hooked.
        /// </summary>
        private void CreateStatistics()
        {
            _stats?.Dispose();
            _stats = new MatchStatsCollector(this, Registry, _settings, _matchSeed);
            _snapshot = null;
            Ceremony = null;
            _ceremonyFailed = false;
            _ceremonyFailure = null;
            if (Shop != null)
            {
                Shop.Opened += (p, offer, weights) => _stats?.OnChestOpened(p, offer, weights);
                Shop.Granted += (p, offer, option) => _stats?.OnItemGranted(p, offer, option);
            }
        }

        /// <summary>
        /// Runs every server tick after the other match work. The statistics tick first, with a
        /// flag saying whether the phase is a playing one. A pending failure is handled before any
        /// phase-specific step, so nobody is moved or held on a spot once the ceremony has failed.
        /// </summary>
        private void TickCeremony(float dt)
        {
            _stats?.Tick(dt, IsPlayingPhase(Phase), Runner);
            if (_ceremonyFailure != null)
            {
                var reason = _ceremonyFailure;
                _ceremonyFailure = null;
                FailCeremony(reason);
                return;
            }
            switch (Phase)
            {
                case MatchPhase.CeremonyTransition:
                    MovePlayersIntoDungeon(dt);
                    break;
                case MatchPhase.CeremonyIntroduction:
                case MatchPhase.ChampionReveal:
                case MatchPhase.PodiumPresentation:
                case MatchPhase.FinalRanking:
                case MatchPhase.AwardsPresentation:
                    KeepPlayersOnSpots(dt);
                    break;
                case MatchPhase.Celebration:
                    // With free movement off, everyone is held on their spot through Celebration.
                    // With it on, only the caged prisoner is held, and only while the cage is
                    // still closed.
                    _celebrationTime += dt;
                    if (!_settings.Get(UcaSettings.Ceremony.FreeMovement))
                        KeepPlayersOnSpots(dt);
                    else if (Ceremony?.Cage == CageDecision.Cage && !_cageOpen
                        && Ceremony.Prisoner is CeremonyEntrant prisoner)
                        KeepPlayersOnSpots(dt, p => p.Id == prisoner.Id);
                    // Automatic release: for example, with PrisonSeconds 30 the cage opens on the
                    // first tick where the celebration time reaches 30. _cageOpen then stops any
                    // repeat.
                    if (!_cageOpen && Ceremony?.Cage == CageDecision.Cage
                        && _settings.Get(UcaSettings.Ceremony.PrisonAutoRelease)
                        && _celebrationTime >= _settings.Get(UcaSettings.Ceremony.PrisonSeconds))
                        OpenCage("time served");
                    break;
            }
        }

        /// <summary>
        /// Playing means the match has started and is neither finished nor ending. Idle,
        /// StartingMatch, every finished phase and Ending report false to the statistics tick.
        /// </summary>
        private static bool IsPlayingPhase(MatchPhase phase) =>
            phase != MatchPhase.Lobby && phase != MatchPhase.MatchInitialization
            && !PhaseRules.IsMatchFinished(phase) && phase != MatchPhase.Cleanup;

        /// <summary>
        /// Handles the phases after the match is finished; OnPhaseChanged routes here for every
        /// phase PhaseRules.IsMatchFinished reports.
        /// </summary>
        private void OnCeremonyPhase(PhaseChangedEventArgs e)
        {
            switch (e.To)
            {
                case MatchPhase.MatchEnding:
                    // The monsters and duel state are cleared before the statistics are frozen,
                    // and the gold ledger is passed in when the reward service exists.
                    Runner?.Cleanup();
                    Duels?.ClearState();
                    _snapshot = _stats?.Freeze(Rewards?.Ledger);
                    MatchAnnouncer.MatchComplete();
                    BroadcastStandings();
                    break;
                case MatchPhase.StatisticsFinalization:
                    FinalizeCeremony();
                    break;
                case MatchPhase.CeremonyTransition:
                    BeginTransition();
                    break;
                case MatchPhase.CeremonyIntroduction:
                    LockPlayersOnPlatforms();
                    break;
                case MatchPhase.PodiumPresentation:
                    MoveToPodium();
                    break;
                case MatchPhase.Celebration:
                    // Coming back from the leaderboard keeps the celebration time running.
                    if (e.From != MatchPhase.FinalResults) _celebrationTime = 0f;
                    MatchAnnouncer.Celebration(_settings.Get(UcaSettings.Ceremony.CelebrationMode));
                    break;
                case MatchPhase.FinalResults:
                    // Enum order decides this: only a move into Leaderboard from a phase before
                    // Celebration whose reason starts with "ceremony failed" announces the match
                    // winner here.
                    if ((int)e.From < (int)MatchPhase.Celebration
                        && e.Reason.StartsWith("ceremony failed", StringComparison.Ordinal))
                        MatchAnnouncer.Winner(Duels.Match, Registry);
                    break;
                case MatchPhase.ReturnToLobby:
                    MatchAnnouncer.CeremonyEnd();
                    break;
            }
        }

        /// <summary>
        /// Computes the ceremony from the final statistics (host, inside the work phase).
        /// An exception never stops the match: the machine receives the failure on the next
        /// tick and shows the plain results view instead.
        /// </summary>
        private void FinalizeCeremony()
        {
            try
            {
                // Missing services are turned into an exception so they take the same failure path
                // as any other error below.
                if (_stats == null || Registry == null || Duels == null)
                    throw new InvalidOperationException("the match has no statistics");
                // Normally set on entering VictoryLap; this covers the case where that phase did
                // not freeze the statistics.
                if (_snapshot == null) _snapshot = _stats.Freeze(Rewards?.Ledger);
                var standings = EndgameStandings();
                // The serial is raised before building, so every attempt, even a failed one, has
                // its own number and older client replies no longer match.
                _ceremonySerial++;
                Ceremony = CeremonyBuilder.Build(_ceremonySerial, standings, _snapshot, _stats.Trophies,
                    _stats.Plan, AwardRules.From(_settings), RankingRules.From(_settings),
                    CageRules.From(_settings), null);
                // A ceremony without entrants counts as a failure and leads to the plain results.
                if (Ceremony.Entrants.Count == 0)
                    throw new InvalidOperationException("no real players");
                // The ceremony timings are written into the machine's timings before
                // CompleteWorkPhase, so the phases that follow run with the durations for this
                // ceremony.
                CeremonyTimeline.ApplyFor(_machine.Timings, CeremonySettings.From(_settings), Ceremony);
                LogCeremony(Ceremony);
                _machine.CompleteWorkPhase();
            }
            catch (Exception ex)
            {
                Log.Error(
                    $"The ceremony could not be computed ({ex.Message}); showing the plain results.");
                // Only recorded here; TickCeremony turns it into FailCeremony on the next tick,
                // with the "statistics: " prefix naming the stage that failed.
                _ceremonyFailure = "statistics: " + ex.Message;
            }
        }

        /// <summary>
        /// Builds the endgame order: first the duel standings in their order, skipping ids the
        /// registry no longer knows, then every registry participant not yet listed. For example,
        /// standings [2, 1] and a registry of 1, 2, 3 give 2, 1, 3.
        /// </summary>
        private List<EndgameParticipant> EndgameStandings()
        {
            var standings = new List<EndgameParticipant>();
            foreach (var s in Duels.Match.Standings)
            {
                var p = Registry.Get(s.Id);
                if (p != null) standings.Add(MatchStatsCollector.ToEndgame(p));
            }
            // Participants missing from the duel standings are taken from the registry.
            foreach (var p in Registry.All.Where(p => standings.All(e => e.Id != p.Id)))
                standings.Add(MatchStatsCollector.ToEndgame(p));
            return standings;
        }

        /// <summary>
        /// Writes the whole ceremony outcome to the log: a summary line, one line per entrant with
        /// points, survival rank and awards, and one line per award, either with its winners and
        /// value or with the reason it was skipped.
        /// </summary>
        private void LogCeremony(CeremonyOutcome o)
        {
            Log.Info($"Ceremony {o.Serial}: rule {o.Rule}, {o.Entrants.Count} real players, " +
                     $"cage {o.Cage}, solo {o.Solo}; match winner {o.MatchWinnerName}" +
                     (o.MatchWinnerIsBot ? " (bot: no place, no trophy)" : string.Empty) + ".");
            foreach (var e in o.Entrants)
                Log.Info($"  #{e.Place} {e.Name}: main {e.Main}, bonus {e.Bonus}, joke {e.Joke}, " +
                         $"total {e.Total}, survival #{e.SurvivalRank}, " +
                         $"awards [{string.Join(", ", e.Awards)}]" + (e.Connected ? string.Empty : ", disconnected"));
            foreach (var ap in o.Awards)
                Log.Info(ap.Given
                    ? $"  award {ap.AwardId}: {string.Join(", ", ap.Winners.Select(w => o.Of(w)?.Name ?? w.ToString()))}" +
                      $" ({ap.Value?.ToString("0.##", CultureInfo.InvariantCulture)}) +{ap.TrophiesEach} {ap.Kind}"
                    : $"  award {ap.AwardId}: not given ({ap.Skipped})");
        }

        /// <summary>
        /// Host side of the transition: builds the dungeon, sends the ceremony to every
        /// client and prepares the entrants' platform spots.
        /// </summary>
        private void BeginTransition()
        {
            // Runs on entering DungeonTransition. It fills the ceremony message, resets the
            // per-ceremony sets and timers, builds the dungeon on the host, and only after a
            // successful build sends the message to all clients and assigns platform spots. If the
            // build fails it returns with no spots, so MovePlayersIntoDungeon has nobody to move
            // until the recorded failure is handled.
            var o = Ceremony;
            var dungeonOrigin = DungeonWorld.OriginFor(ArenaBuilder.ToUnity(ArenaWorld.GridOrigin));
            _ceremonyMessage = new CeremonyMessage
            {
                Serial = o.Serial,
                Plan = AwardSelection.Encode(_stats.Plan),
                OriginX = dungeonOrigin.x,
                OriginY = dungeonOrigin.y,
                OriginZ = dungeonOrigin.z,
                Parts = CeremonyCodec.Encode(o),
                // The clients find each entrant's master by its netId.
                Masters = o.Entrants
                    .Select(e => (id: e.Id, master: Registry?.Get(e.Id)?.Master))
                    .Where(x => x.master != null && x.master && x.master.netId.Value != 0)
                    .Select(x => new KeyValuePair<int, uint>(x.id.Value, x.master.netId.Value))
                    .ToList()
            };
            // Clearing all ceremony state here keeps confirmations, placements and spots from an
            // earlier ceremony out of this one.
            _ceremonyReady.Clear();
            _ceremonyNoDungeon.Clear();
            _inDungeon.Clear();
            _ceremonySpots.Clear();
            _ceremonyWait = 0f;
            _cageOpen = false;
            try
            {
                DungeonWorld.Build(o, dungeonOrigin, _settings);
            }
            catch (Exception ex)
            {
                // No dungeon, no ceremony: the machine falls back to the plain results.
                Log.Error($"The dungeon could not be built on the host: {ex}");
                _ceremonyFailure = "dungeon: " + ex.Message;
                return;
            }
            NetworkServer.SendToAll(CeremonyMsgType, _ceremonyMessage);

            // Platform slot of an entrant is its position in the layout's order. For example, with
            // the order 3, 1, 2, the entrant with id 1 gets platform index 1 of 3. Entrants the
            // registry no longer knows get no spot.
            var platformOrder = DungeonLayout.PlatformOrder(o.Entrants.Select(e => e.Id));
            foreach (var entrant in o.Entrants)
            {
                var p = Registry?.Get(entrant.Id);
                if (p == null) continue;
                _ceremonySpots[p] = DungeonLayout.Platform(
                    platformOrder.ToList().IndexOf(entrant.Id), platformOrder.Count);
            }
            Log.Info($"Ceremony {o.Serial} sent ({_ceremonyMessage.Parts.Count} parts); " +
                     $"dungeon at {dungeonOrigin}; waiting for the clients.");
        }

        /// <summary>
        /// Server only, once per tick during the transition: every entrant whose client
        /// confirmed the dungeon (or after the ready timeout) is moved to their platform.
        /// A client that could not build the dungeon keeps its player where they are.
        /// The machine moves on when everyone arrived or a few seconds after the timeout.
        /// </summary>
        private void MovePlayersIntoDungeon(float dt)
        {
            // Called every tick of DungeonTransition. Participants already placed, without a live
            // master, or departed humans are skipped. For the others, a negative ConnectionId
            // skips both client checks, so such a participant is placed on the first tick. A
            // client that reported no dungeon is skipped for good. An unconfirmed client waits
            // until the ready timeout. With everyone skipped or placed, allArrived stays true and
            // the phase ends at once.
            if (Ceremony == null || Registry == null) return;
            _ceremonyWait += dt;
            // For example, at 0.02 s per tick the timeout is reached after 600 ticks, and the
            // forced end at 16 s after 800.
            bool timedOut = _ceremonyWait >= CeremonyReadyTimeout;
            bool allArrived = true;
            foreach (var item in _ceremonySpots)
            {
                MatchParticipant p = item.Key;
                if (_inDungeon.Contains(p) || p.Master == null || !p.Master) continue;
                if (!p.Core.IsConnected && p.IsHuman) continue; // departed: their master is going away
                int conn = p.ConnectionId;
                if (conn >= 0 && _ceremonyNoDungeon.Contains(conn)) continue; // never built the world
                if (conn >= 0 && !_ceremonyReady.Contains(conn) && !timedOut)
                    allArrived = false; // client's dungeon not confirmed yet
                else if (!PlaceInDungeon(p, item.Value)) allArrived = false; // no body yet
            }
            // Either everyone reachable is in place, or four seconds past the ready timeout the
            // ceremony continues without the missing players.
            if (allArrived || _ceremonyWait >= CeremonyReadyTimeout + 4f)
            {
                if (!allArrived)
                    Log.Warning($"Not every real player reached the dungeon within {CeremonyReadyTimeout + 4f:0} s; the ceremony starts anyway.");
                _machine.CompleteWorkPhase();
            }
        }

        /// <summary>
        /// Places one participant on their platform. Items and equipment of the player and of all
        /// their minions are removed first. A dead or missing body is respawned on the spot, while
        /// a living one is moved and fully healed. Minions follow only when the ceremony minions
        /// setting is on. Returns false only if the respawn yielded no body; in that case the
        /// player is not counted as in the dungeon and the call is repeated later, when the
        /// stripping finds nothing left.
        /// </summary>
        private bool PlaceInDungeon(MatchParticipant p, DungeonSpot spot)
        {
            // The spot is raised 0.6 units so the body does not start inside the platform; the yaw
            // turns the player the way the layout says.
            var position = DungeonWorld.ToWorld(spot.Position) + Vector3.up * 0.6f;
            var rotation = Quaternion.Euler(0f, (float)spot.Yaw, 0f);
            // Gear does not follow into the dungeon: whatever the matches gave stays at the gate.
            int dropped = StripItems(p.Master.inventory);
            foreach (var minion in OwnershipService.MinionsOf(p.Master).ToList())
                dropped += StripItems(minion.inventory);
            if (dropped > 0)
                Log.Info($"{p.Core.DisplayName}: {dropped} items and equipment left at the dungeon's gate.");

            var body = p.Body;
            if (body == null || !body || body.healthComponent == null || !body.healthComponent.alive)
            {
                body = p.Master.Respawn(position, rotation, false);
                if (body == null || !body) return false;
                Log.Info(p.Core.DisplayName + " restored for the ceremony.");
            }
            else
            {
                BodyMover.Move(body, position, rotation, DungeonWorld.Contains, "the dungeon");
                if (body.healthComponent) body.healthComponent.HealFraction(1f, default);
            }
            if (_settings.Get(UcaSettings.Ceremony.Minions))
                OwnershipService.MoveMinionsTo(p.Master, position);
            _inDungeon.Add(p);
            CeremonyBodiesMoved++;
            Log.Info($"{p.Core.DisplayName} moved to platform at {spot} in the dungeon.");
            return true;
        }

        /// <summary>
        /// Removes every visible item (permanent and temporary) and the equipment worn.
        /// Service items stay. Returns how many were removed.
        /// </summary>
        private static int StripItems(Inventory inventory)
        {
            if (inventory == null || !inventory) return 0;
            int removed = 0;
            // The acquisition order is copied first, so resetting items cannot change the sequence
            // being looped over.
            foreach (var index in inventory.itemAcquisitionOrder.ToList())
            {
                var def = ItemCatalog.GetItemDef(index);
                if (def == null || def.hidden) continue;
                if (ServiceItemDisplay.IsServiceItem(index)) continue;
                int permanent = inventory.GetItemCountPermanent(index);
                int temp = inventory.GetItemCountTemp(index);
                if (permanent > 0)
                {
                    inventory.ResetItemPermanent(index);
                    removed += permanent;
                }
                if (temp > 0)
                {
                    inventory.ResetItemTemp(index);
                    removed += temp;
                }
            }
            // Equipment is removed one slot at a time, counting one per removal and stopping when
            // none is left or after four passes.
            for (int safety = 0; safety < 4 && inventory.currentEquipmentIndex != EquipmentIndex.None; safety++)
            {
                inventory.RemoveEquipment(inventory.currentEquipmentIndex);
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// Zeroing the throttle makes the first KeepPlayersOnSpots call of the gathering act at
        /// once.
        /// </summary>
        private void LockPlayersOnPlatforms() => _keepOnSpot = 0f;

        /// <summary>
        /// Throttled: once per 0.5 s brings anyone who wandered off back to their spot.
        /// </summary>
        private void KeepPlayersOnSpots(float dt, Func<MatchParticipant, bool> only = null)
        {
            _keepOnSpot -= dt;
            if (_keepOnSpot > 0f) return;
            _keepOnSpot = KeepOnSpotInterval;
            foreach (var item in _ceremonySpots)
            {
                var body = item.Key.Body;
                if (body == null || !body || !_inDungeon.Contains(item.Key)) continue;
                if (only != null && !only(item.Key)) continue;
                var target = DungeonWorld.ToWorld(item.Value.Position);
                var offset = body.footPosition - target;
                offset.y = 0f;
                if (offset.magnitude > KeepOnSpotDistance || body.footPosition.y < target.y - 3f)
                    BodyMover.Move(body, target + Vector3.up * 0.6f,
                        Quaternion.Euler(0f, (float)item.Value.Yaw, 0f), DungeonWorld.Contains, "the ceremony spot");
            }
        }

        /// <summary>
        /// Every entrant to their podium spot, the prisoner into the cage.
        /// </summary>
        private void MoveToPodium()
        {
            if (Ceremony == null || Registry == null) return;
            bool throwIn = _settings.Get(UcaSettings.Ceremony.PrisonStyle) == PrisonStyle.Hanging;
            CeremonyEntrant prisoner = Ceremony.Cage == CageDecision.Cage ? Ceremony.Prisoner : null;
            foreach (var entrant in Ceremony.Entrants)
            {
                var p = Registry.Get(entrant.Id);
                if (p == null) continue;
                var spot = prisoner != null && prisoner.Id == entrant.Id
                    ? DungeonLayout.CageSpot(false) : DungeonLayout.PodiumSpot(entrant.Place);
                _ceremonySpots[p] = spot;
                var body = p.Body;
                if (body != null && body && _inDungeon.Contains(p))
                    BodyMover.Move(body, DungeonWorld.ToWorld(spot.Position) + Vector3.up * 0.6f,
                        Quaternion.Euler(0f, (float)spot.Yaw, 0f), DungeonWorld.Contains, "the podium");
            }
            // The next spot check comes 1.5 s later (3 × 0.5), giving the podium moves time to
            // settle before anyone is corrected.
            _keepOnSpot = KeepOnSpotInterval * 3f;
            if (prisoner != null && throwIn)
                Log.Info($"{prisoner.Name} goes into the hanging cage.");
        }

        /// <summary>
        /// Opens the cage for every client (automatic release or the host's request).
        /// </summary>
        private void OpenCage(string reason)
        {
            _cageOpen = true;
            NetworkServer.SendToAll(CeremonyEventMsgType, new CeremonyEventMessage
            {
                Serial = _ceremonySerial,
                Kind = CeremonyEventRelease
            });
            MatchAnnouncer.CageOpened(Ceremony?.Prisoner?.Name ?? string.Empty);
            Log.Info("The cage opens (" + reason + ").");
        }

        /// <summary>
        /// Falls back to the plain results view: the clients drop the ceremony and the
        /// machine leaves it.
        /// </summary>
        private void FailCeremony(string reason)
        {
            _ceremonyFailed = true;
            NetworkServer.SendToAll(CeremonyEventMsgType, new CeremonyEventMessage
            {
                Serial = _ceremonySerial,
                Kind = CeremonyEventFailed
            });
            if (_machine != null && _machine.FailCeremony(reason))
                Log.Warning("Ceremony failed (" + reason + "): showing the plain results.");
        }

        /// <summary>
        /// Ceremony version of respawning. Only placed participants with a live master and no body,
        /// who are not disconnected humans, build up time. After RespawnDelay they return on their
        /// current spot, and anyone else loses their timer. For example, with 0.02 s ticks a dead
        /// entrant comes back after 200 ticks.
        /// </summary>
        private void HandleCeremonyRespawns(float dt)
        {
            foreach (var item in _ceremonySpots)
            {
                MatchParticipant p = item.Key;
                if (p.Master == null || !p.Master || p.Master.GetBody() != null
                    || !_inDungeon.Contains(p) || (p.IsHuman && !p.Core.IsConnected))
                {
                    _respawnTimers.Remove(p);
                    continue;
                }
                _respawnTimers.TryGetValue(p, out float elapsed);
                elapsed += dt;
                if (elapsed < RespawnDelay) { _respawnTimers[p] = elapsed; continue; }
                _respawnTimers.Remove(p);
                var spot = item.Value;
                p.Master.Respawn(DungeonWorld.ToWorld(spot.Position) + Vector3.up * 0.6f,
                    Quaternion.Euler(0f, (float)spot.Yaw, 0f), false);
                Log.Info($"{p.Core.DisplayName} respawned in the dungeon.");
            }
        }

        /// <summary>
        /// Ceremony damage rule, decided by CelebrationRules: a winning hit becomes non-lethal,
        /// other allowed hits pass, the rest is blocked. A minion counts as its root owner.
        /// </summary>
        private bool FilterCeremonyDamage(DamageInfo damageInfo, HealthComponent victim)
        {
            if (!PhaseRules.IsMatchFinished(Phase)) return true;
            var victimBody = victim.body;
            var victimP = victimBody != null && victimBody.master
                ? Registry?.ByMaster(victimBody.master) : null;
            CharacterMaster attackerMaster = null;
            if (damageInfo.attacker)
            {
                var attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                attackerMaster = attackerBody ? attackerBody.master : null;
            }
            // When the attacker master is its own root owner, the hit is direct; otherwise it
            // comes from a minion and counts for its owner.
            var attackerRoot = attackerMaster != null && attackerMaster
                ? OwnershipService.RootOwner(attackerMaster) : null;
            var attackerP = attackerRoot != null ? Registry?.ByMaster(attackerRoot) : null;
            bool victimInDungeon = victimP != null && _inDungeon.Contains(victimP);
            bool attackerInDungeon = attackerP != null && _inDungeon.Contains(attackerP);

            var decision = CelebrationRules.Decide(Phase, CelebrationSettings.From(_settings),
                attackerInDungeon && attackerRoot == attackerMaster,
                attackerInDungeon && attackerRoot != attackerMaster,
                victimInDungeon);
            switch (decision)
            {
                case DungeonDamage.NonLethal:
                    damageInfo.damageType.damageType |= DamageType.NonLethal;
                    damageInfo.damageType.damageType &= ~WinStrippedDamageTypes;
                    return true;
                case DungeonDamage.Full:
                    return true;
                default: // Block
                    BlockedHits++;
                    return false;
            }
        }

        /// <summary>
        /// Ceremony requests from clients. A CeremonyReady payload is "serial", or "serial:flag".
        /// For example, with the current serial 5, "5" or "5:1" confirms the dungeon, "5:0" reports
        /// that it could not be built, and "4", an empty or unparsable payload are refused as
        /// stale.
        /// </summary>
        private RequestReplyMessage HandleCeremonyRequest(NetworkConnection conn, ClientRequestMessage request)
        {
            switch ((ClientRequestType)request.Type)
            {
                case ClientRequestType.CeremonyReady:
                {
                    var parts = (request.Payload ?? string.Empty).Split(':');
                    if (int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int serial)
                        && serial == _ceremonySerial)
                    {
                        bool noDungeon = parts.Length > 1 && parts[1] == "0";
                        (noDungeon ? _ceremonyNoDungeon : _ceremonyReady).Add(conn.connectionId);
                        if (noDungeon) Log.Warning(
                            $"Connection {conn.connectionId} could not build the dungeon: that player stays where they are.");
                        return new RequestReplyMessage { Accepted = true, Info = noDungeon ? "no dungeon" : "dungeon confirmed" };
                    }
                    return new RequestReplyMessage { Accepted = false, Info = "stale ceremony" };
                }

                case ClientRequestType.CeremonyHostAction:
                    return HostAction(conn, request.Payload ?? string.Empty);

                default:
                    return new RequestReplyMessage { Accepted = false, Info = "unknown ceremony request" };
            }
        }

        /// <summary>
        /// CeremonyHostAction requests, host only: "continue" keeps the celebration going,
        /// "results" ends it, "return" goes back to the lobby, "release" opens the cage.
        /// </summary>
        private RequestReplyMessage HostAction(NetworkConnection conn, string action)
        {
            bool asHost = conn.connectionId == 0 || (Registry?.Humans
                .Where(p => p.ConnectionId == conn.connectionId)
                .Select(p => p.Master?.playerCharacterMasterController?.networkUser?.isLocalPlayer)
                .FirstOrDefault() ?? false);
            if (!asHost)
                return new RequestReplyMessage { Accepted = false, Info = "only the host decides" };
            bool done = action switch
            {
                "continue" => _machine.ContinueCelebration(),
                "results" => _machine.EndCelebration(),
                "return" => _machine.ReturnToLobbyNow("host"),
                "release" => !_cageOpen && Ceremony?.Cage == CageDecision.Cage
                             && (int)Phase >= (int)MatchPhase.Celebration && ReleaseCage(),
                _ => false
            };
            return new RequestReplyMessage
            {
                Accepted = done,
                Info = done ? action : "not possible now"
            };
        }

        private bool ReleaseCage()
        {
            OpenCage("host");
            return true;
        }

        /// <summary>
        /// Part of the catch-up for new connections: the stored ceremony message is sent only
        /// during ceremony phases, followed by the release event if the cage is already open.
        /// </summary>
        private void SendCeremonyTo(int connectionId)
        {
            if (_ceremonyMessage != null && PhaseRules.IsCeremony(Phase))
            {
                NetworkServer.SendToClient(connectionId, CeremonyMsgType, _ceremonyMessage);
                if (_cageOpen)
                    NetworkServer.SendToClient(connectionId, CeremonyEventMsgType,
                        new CeremonyEventMessage { Serial = _ceremonySerial, Kind = CeremonyEventRelease });
            }
        }

        /// <summary>
        /// Ends the ceremony state for good: disposes the statistics, forgets spots and placements,
        /// and clears the dungeon world. Called from OnDestroy.
        /// </summary>
        private void DisposeCeremony()
        {
            _stats?.Dispose();
            _stats = null;
            _ceremonySpots.Clear();
            _inDungeon.Clear();
            DungeonWorld.Clear();
        }

        public int LateBodiesPlaced { get; private set; }

        /// <summary>
        /// Passed to ParticipantRegistry.BuildFromRun when the match initializes.
        /// </summary>
        public static int PhantomParticipants { get; set; }
        public static UcaMatchController Instance { get; private set; }

        /// <summary>
        /// Idle until StartMatch creates the machine, so every phase check works before the match
        /// starts.
        /// </summary>
        public MatchPhase Phase => _machine?.Phase ?? MatchPhase.Lobby;
        public int Round => _machine?.Round ?? 0;
        public int PhaseSerial => _machine?.PhaseSerial ?? 0;

        public ParticipantRegistry Registry { get; private set; }
        public ArenaWaveRunner Runner { get; private set; }
        public RewardService Rewards { get; private set; }
        public ChestShopService Shop { get; private set; }
        public DuelService Duels { get; private set; }
        public CharacterBanService Bans { get; private set; }

        public bool HasPendingDuel => Duels?.Match.HasPendingDuel ?? false;

        public bool IsMatchOver => Duels?.Match.IsMatchOver ?? false;

        /// <summary>
        /// False when there are no humans; bots never need to be ready.
        /// </summary>
        public bool AllReady => Registry != null && Registry.Humans.Any()
                                && Registry.Humans.All(p => _readyParticipants.Contains(p.Id.Value));

        public bool AllWavesCleared => Runner?.AllWavesCleared ?? false;

        /// <summary>Bots farm only when bots.farm is on.</summary>
        public bool Farms(MatchParticipant p) => !p.IsBot || _settings.Get(UcaSettings.Bots.Farm);

        /// <summary>
        /// True for participants who died while farming this round; the entry holds the lives they
        /// lost.
        /// </summary>
        public bool IsOutOfFarming(MatchParticipant p) => _farmOut.ContainsKey(p);

        public int BlockedHits { get; private set; }

        /// <summary>
        /// Order of checks: once the match is finished the ceremony rule decides alone. A training
        /// dummy hit is always allowed and recorded. Otherwise the relation rules decide, and only
        /// an allowed hit is scaled for bots.
        /// </summary>
        public bool FilterDamage(DamageInfo damageInfo, HealthComponent victim)
        {
            if (_machine != null && victim != null && victim && PhaseRules.IsMatchFinished(Phase))
                return FilterCeremonyDamage(damageInfo, victim);
            if (TrainingDummy.Is(victim))
            {
                Dummy.OnHit(damageInfo);
                return true;
            }
            if (!MayDamage(damageInfo.attacker, victim)) return false;
            ScaleBotDamage(damageInfo);
            return true;
        }

        /// <summary>
        /// Allows everything before the machine exists or when the victim has no body. Otherwise
        /// both sides are classified and RelationRules decides for the current phase and running
        /// duel. A refusal raises BlockedHits and records a line, keeping at most eight lines with
        /// the oldest dropped first.
        /// </summary>
        public bool MayDamage(GameObject attacker, HealthComponent victim)
        {
            if (_machine == null || victim == null || !victim || !victim.body) return true;
            var attackerInfo = OwnershipService.Classify(attacker, this);
            var victimInfo = OwnershipService.Classify(victim.body, this);
            bool allowed = RelationRules.MayDamage(attackerInfo, victimInfo, Phase, Duels?.Match.Current);
            if (!allowed)
            {
                BlockedHits++;
                if (LastBlockedHits.Count >= 8) LastBlockedHits.RemoveAt(0);
                string attackerName = attacker != null && attacker ? attacker.name : "none";
                LastBlockedHits.Add($"{attackerName} ({attackerInfo}) -> {victim.body.name} ({victimInfo}) in {Phase}");
            }
            return allowed;
        }

        /// <summary>
        /// Sets up the instance, the request handler, a fresh match seed, the host preset and the
        /// body-start hook. OnDestroy undoes each of these.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            UcaServerRequests.Handler = HandleRequest;
            _matchSeed = NewSecretSeed();
            HostPresetFile.LoadInto(_settings);
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            BodyMover.Clear();
        }

        /// <summary>
        /// Unhooks the body event, releases the instance only if it is still this one, disposes the
        /// services and the ceremony, and resets the request handler.
        /// </summary>
        private void OnDestroy()
        {
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            BodyMover.Clear();
            if (Instance == this) Instance = null;
            Dummy.Despawn();
            DisposeCeremony();
            Duels?.Dispose();
            Shop?.Dispose();
            Rewards?.Dispose();
            UcaServerRequests.Handler = null;
            UcaServerRequests.Reset();
        }

        /// <summary>
        /// Server tick. Until the match starts it only tries to start it. It then closes the
        /// arena-layout wait when every ready client confirmed or 15 s passed. Farming, duel team
        /// checks and duel broadcasts run for their phases. The per-tick work follows: late bodies,
        /// body moves, respawns, live board, dummy, money reconciliation and ceremony. The machine
        /// ticks after all of that, the duel countdown is held after the machine tick, new
        /// connections are caught up, and the state heartbeat goes out once per second.
        /// </summary>
        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            float dt = Time.fixedDeltaTime;
            if (!_started)
            {
                TryStartMatch(dt);
                return;
            }
            if (_waitingForArenas)
            {
                _arenaWait += dt;
                bool allReady = AllClientsHaveArenas();
                if (allReady || _arenaWait >= ArenaReadyTimeout)
                {
                    _waitingForArenas = false;
                    if (!allReady)
                        Log.Warning($"Not every client confirmed the arena layout within {ArenaReadyTimeout} s; continuing.");
                    _machine.CompleteWorkPhase();
                }
            }
            if (Phase == MatchPhase.Farming)
            {
                Runner?.Tick(dt);
                SendFinishedFarmersHome(dt);
                _farmBroadcast -= dt;
                if (_farmBroadcast <= 0f)
                {
                    _farmBroadcast = 0.5f;
                    SendFarmStatus();
                }
            }
            if (Duels != null
                && (Phase == MatchPhase.DuelSetup || Phase == MatchPhase.DuelCountdown || Phase == MatchPhase.DuelActive))
            {
                _duelTeamCheck -= dt;
                if (_duelTeamCheck <= 0f)
                {
                    _duelTeamCheck = 0.25f;
                    Duels.EnforceTeams();
                }
            }
            // Duels.Tick returning true ends the fight, and the machine then moves to the duel
            // results.
            if (Phase == MatchPhase.DuelActive && Duels != null && Duels.Tick())
                _machine.FinishDuel();
            if (Phase == MatchPhase.DuelCountdown || Phase == MatchPhase.DuelActive)
            {
                _duelBroadcast -= dt;
                if (_duelBroadcast <= 0f)
                {
                    _duelBroadcast = 0.25f;
                    BroadcastDuel();
                }
            }
            PlaceLateBodies();
            BodyMover.Tick();
            HandleRespawns(dt);
            TickLiveBoard(dt);
            Dummy.Tick(dt, ArenaWorld.Hub != null && !PhaseRules.IsMatchFinished(Phase));
            Rewards?.ReconcileExternalMoney();
            TickCeremony(dt);
            _machine.Tick(dt);
            if (Phase == MatchPhase.DuelCountdown)
                Duels?.HoldCountdown();
            SendStateToNewConnections();
            _heartbeat -= dt;
            if (_heartbeat <= 0f)
            {
                _heartbeat = HeartbeatInterval;
                BroadcastState();
            }
        }

        /// <summary>
        /// Counts connected players with a master, and how many of them have a body. If none count
        /// as connected but some player master already has a body, the gate sees one of one. Once
        /// the gate opens the match starts. Until then, after 1.5 s with at least one body, a
        /// single waiting announcement is made.
        /// </summary>
        private void TryStartMatch(float dt)
        {
            if (!Stage.instance) return;
            int players = 0;
            int embodied = 0;
            foreach (var pc in PlayerCharacterMasterController.instances)
            {
                if (pc && pc.master && pc.isConnected)
                {
                    players++;
                    if (pc.master.GetBody()) embodied++;
                }
            }
            if (players == 0
                && PlayerCharacterMasterController.instances.Any(p => p && p.master && p.master.GetBody()))
                players = embodied = 1;
            if (_startGate.Tick(dt, players, embodied))
            {
                Log.Info(_startGate.TimedOut
                    ? $"Starting the match after {_startGate.Waited:0.0} s: {embodied} of {players} players have a body; the others are placed when their body arrives."
                    : $"Starting the match: {embodied} of {players} players have a body (waited {_startGate.Waited:0.0} s).");
                StartMatch();
                return;
            }
            if (embodied > 0 && !_waitingAnnounced && _startGate.Waited >= 1.5)
            {
                _waitingAnnounced = true;
                MatchAnnouncer.WaitingForPlayers(embodied, players, (int)PlayerLoadTimeout);
                Log.Info($"Waiting for players to load: {embodied} of {players} have a body.");
            }
        }

        /// <summary>
        /// Marks the match as started so FixedUpdate stops calling TryStartMatch. The machine takes
        /// its phase durations from the timer settings and a 30 s watchdog for work phases.
        /// Handlers are attached and the settings broadcast before _machine.StartMatch, so the
        /// first phase change is seen and clients already know the settings.
        /// </summary>
        private void StartMatch()
        {
            _started = true;
            _machine = new MatchStateMachine(this, new PhaseTimings
            {
                Farming = _settings.Get(UcaSettings.Timers.FarmingSeconds),
                Preparation = _settings.Get(UcaSettings.Timers.PreparationSeconds),
                OpeningLobby = _settings.Get(UcaSettings.Timers.OpeningLobbySeconds),
                Countdown = _settings.Get(UcaSettings.Timers.CountdownSeconds),
                Duel = _settings.Get(UcaSettings.Timers.DuelSeconds),
                DuelResults = _settings.Get(UcaSettings.Timers.DuelResultsSeconds),
                RoundResults = _settings.Get(UcaSettings.Timers.RoundResultsSeconds),
                MatchResults = _settings.Get(UcaSettings.Timers.MatchResultsSeconds),
                EndPhasesEarly = _settings.Get(UcaSettings.Timers.EndPhasesEarly),
                WorkPhaseWatchdog = 30d
            });
            _machine.PhaseChanged += OnPhaseChanged;
            _machine.WatchdogTriggered += phase =>
                Log.Error($"Phase {phase} did not finish in time; aborting the match.");
            BroadcastSettings();
            _machine.StartMatch();
        }

        /// <summary>
        /// Reacts to every phase change. Open chest offers are picked automatically first. An
        /// exception in any branch aborts the match with "phase error". The match state is
        /// broadcast afterwards in every case, and the duel state as well for the duel and round
        /// result phases.
        /// </summary>
        private void OnPhaseChanged(object sender, PhaseChangedEventArgs e)
        {
            Log.Info($"[Server] Phase {e.From} -> {e.To} ({e.Reason}), round {_machine.Round}.");
            try
            {
                Shop?.AutoPickOpenOffers();
                switch (e.To)
                {
                    case MatchPhase.MatchInitialization:
                        InitializeMatch();
                        break;
                    case MatchPhase.RoundInitialization:
                        InitializeRound();
                        // At the round start the used-up items of active embodied participants are
                        // restored, with the round-start flag set.
                        RestoreConsumedItems(Registry.Embodied.Where(p => p.Core.IsActive), true);
                        _stats?.OnRoundStarted(_machine.Round, Farms);
                        _machine.CompleteWorkPhase();
                        break;
                    case MatchPhase.Farming:
                        MatchAnnouncer.Phase(e.To, _machine.Round);
                        break;
                    // Remaining monsters are removed without reward. Skipped-farming credit and
                    // consolations are paid only when the lobby follows Farming, not for the
                    // opening lobby.
                    case MatchPhase.Preparation:
                        if (Runner != null)
                        {
                            Log.Info($"Farming ended; {Runner.Cleanup()} remaining monsters removed without reward.");
                            if (e.From == MatchPhase.Farming)
                            {
                                CreditSkippedFarming(Runner.Plan);
                                PayFarmConsolations(Runner);
                            }
                        }
                        EnterLobby();
                        break;
                    case MatchPhase.DuelSetup:
                        Duels.Setup();
                        MatchAnnouncer.Duel(Duels.A, Duels.B);
                        // Duel setup restores the two duelists' used-up items with the round-start
                        // flag off.
                        RestoreConsumedItems(new[] { Duels.A.Participant, Duels.B.Participant }, false);
                        _machine.CompleteWorkPhase();
                        break;
                    case MatchPhase.DuelCountdown:
                        Duels.SetStage(DuelStage.Countdown);
                        break;
                    case MatchPhase.DuelActive:
                        Duels.Fight();
                        break;
                    case MatchPhase.DuelResults:
                    {
                        // The duelists are read before Finish is called; the statistics record is
                        // skipped if either is null.
                        Duelist a = Duels.A;
                        Duelist b = Duels.B;
                        var settlement = Duels.Finish();
                        if (a != null && b != null)
                            _stats?.OnDuelFinished(a, b, settlement.Outcome, _machine.Round);
                        MatchAnnouncer.DuelResult(settlement, Registry);
                        AfterDuel(settlement);
                        BroadcastStandings();
                        break;
                    }
                    case MatchPhase.RoundResults:
                        Duels.ClearState();
                        _stats?.OnStandings(_machine.Round, Duels.Match.Standings.Select(s => s.Id));
                        MatchAnnouncer.Standings(Duels.Match, Registry);
                        BroadcastStandings();
                        break;
                    case MatchPhase.MatchResults:
                        MatchAnnouncer.Winner(Duels.Match, Registry);
                        BroadcastStandings();
                        break;
                    // The run end is scheduled only after MatchResults or FinalLeaderboard, two
                    // unscaled seconds later; other routes into Ending just clean up.
                    case MatchPhase.Cleanup:
                        Runner?.Cleanup();
                        if (e.From == MatchPhase.MatchResults || e.From == MatchPhase.ReturnToLobby)
                        {
                            MatchAnnouncer.MatchEnd();
                            _endRunAt = Time.unscaledTime + 2f;
                        }
                        _machine.CompleteWorkPhase();
                        break;
                    default:
                        if (PhaseRules.IsMatchFinished(e.To))
                            OnCeremonyPhase(e);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Phase {e.To} failed: {ex}");
                _machine.Abort("phase error");
            }
            BroadcastState();
            if (e.To == MatchPhase.DuelSetup || e.To == MatchPhase.DuelCountdown || e.To == MatchPhase.DuelActive
                || e.To == MatchPhase.DuelResults || e.To == MatchPhase.RoundResults)
                BroadcastDuel();
        }

        /// <summary>
        /// Sends each connected human their farm status. The state is chosen in priority order:
        /// died on the farm, out of the match, back in the hub, arena finished, still farming. For
        /// example, a player whose arena finished and who was sent home gets 4, not 1. Bonus is
        /// shown only to first-clear winners, compensation values are capped at int.MaxValue, and
        /// BeforeFirstWave is true while no wave has started on their arena.
        /// </summary>
        private void SendFarmStatus()
        {
            if (Runner == null || Registry == null) return;
            int firstClearBonus = _settings.Get(UcaSettings.Economy.FirstClearBonus);
            foreach (var p in Registry.Humans)
            {
                int conn = p.ConnectionId;
                if (conn < 0) continue;
                // 0 farming, 1 arena finished, 2 died on the farm, 3 out of the match, 4 back in the hub
                byte state = _farmOut.ContainsKey(p) ? (byte)2
                    : !p.Core.IsActive ? (byte)3
                    : _farmDone.Contains(p) ? (byte)4
                    : Runner.IsFinished(p.Arena) ? (byte)1 : (byte)0;
                int wave = Runner.StartedWavesOn(p.Arena);
                NetworkServer.SendToClient(conn, FarmStatusMsgType, new FarmStatusMessage
                {
                    Wave = wave,
                    Waves = Runner.Plan.Waves.Count,
                    Alive = Runner.AliveOn(p.Arena).Count(),
                    Remaining = Runner.RemainingOn(p.Arena),
                    NextWaveIn = (float)Runner.SecondsUntilNextWaveOn(p.Arena),
                    State = state,
                    Bonus = Runner.WonFirstClear(p.Id) ? firstClearBonus : 0,
                    LivesLost = _farmOut.TryGetValue(p, out int livesLost) ? livesLost : 0,
                    CompensationGold = _farmCompensationGold.TryGetValue(p, out long gold)
                        ? (int)Math.Min(int.MaxValue, gold) : 0,
                    CompensationXp = _farmCompensation.TryGetValue(p, out var compensation)
                        ? (int)Math.Min(int.MaxValue, compensation.Xp) : 0,
                    PerArena = Runner.PerArena,
                    BeforeFirstWave = wave == 0
                });
            }
        }

        /// <summary>
        /// Ends the run once the scheduled time passes. Unscaled time keeps a changed time scale
        /// from delaying it, and the schedule is reset first so it happens once.
        /// </summary>
        private void Update()
        {
            if (_endRunAt > 0f && Time.unscaledTime >= _endRunAt && NetworkServer.active && Run.instance)
            {
                _endRunAt = -1f;
                Log.Info("Match finished: ending the run, back to the lobby.");
                Destroy(Run.instance.gameObject);
            }
        }

        /// <summary>
        /// Without a duel service the clients get a state with stage 0.
        /// </summary>
        private void BroadcastDuel()
        {
            var state = Duels?.State ?? new DuelStateMessage { Stage = 0 };
            NetworkServer.SendToAll(DuelStateMsgType, state);
        }

        private void BroadcastStandings()
        {
            if (Duels != null)
                NetworkServer.SendToAll(StandingsMsgType, Duels.BuildStandings());
        }

        /// <summary>
        /// Pauses the run stopwatch and sets it to zero when the freeze setting is on; otherwise
        /// the stopwatch is unpaused. It does nothing without a run or off the server.
        /// </summary>
        private void FreezeRunTimer()
        {
            var run = Run.instance;
            if (!run || !NetworkServer.active) return;
            bool freeze = _settings.Get(UcaSettings.Timers.FreezeRunTimer);
            run.SetForcePauseRunStopwatch(freeze);
            if (freeze) run.SetRunStopwatch(0f);
            Log.Info(freeze
                ? "Run timer frozen at 0:00 for the match (timers.freezeRunTimer)."
                : "Run timer runs as in a normal run (timers.freezeRunTimer off).");
        }

        /// <summary>
        /// Builds the match on entering StartingMatch. Bans are enforced before the registry is
        /// built. Bots spawn near the first player body found, or at the world origin if there is
        /// none. Rewards must exist before ApplyBotStrength, which returns without them, and before
        /// Shop and Duels, which take it. Statistics come after Shop so its events are hooked. Then
        /// the arena layout is sent, the wait for confirmations begins, and the starting gold goes
        /// out last.
        /// </summary>
        private void InitializeMatch()
        {
            FreezeRunTimer();
            CharacterBanService.ResetCounters();
            Bans = new CharacterBanService(_settings, _matchSeed);
            Bans.EnforceAll();
            int humans = PlayerCharacterMasterController.instances.Count(p => p && p.master);
            var firstBody = PlayerCharacterMasterController.instances
                .Select(p => p && p.master ? p.master.GetBody() : null)
                .FirstOrDefault(b => b);
            var bots = BotRoster.Spawn(_settings, _matchSeed, humans,
                firstBody != null ? firstBody.footPosition : Vector3.zero);
            Registry = ParticipantRegistry.BuildFromRun(PhantomParticipants,
                _settings.Get(UcaSettings.General.StartingLives), bots);
            _seenAtStart.Clear();
            foreach (var pc in PlayerCharacterMasterController.instances)
                if (pc && pc.master && pc.master.GetBody())
                    _seenAtStart.Add(pc.master);
            Log.Info($"Players with a body at the match start: {_seenAtStart.Count} of {Registry.Humans.Count()}.");
            BotRoster.AttachBrains(Registry.Bots, _settings, _matchSeed);
            ParticipantRegistry.MinionsFollow = _settings.Get(UcaSettings.PvP.MinionsFollowOwner);
            Rewards?.Dispose();
            Rewards = new RewardService(Registry, new EconomyLedger(_settings.Get(UcaSettings.Economy.GoldCap)), () => Runner);
            foreach (var p in Registry.Embodied)
                p.Master.preventGameOver = true;
            ApplyBotStrength();
            if (TeamManager.instance)
                TeamManager.instance.SetTeamLevel(TeamIndex.Player, 1u);
            _monsterPool = GameMonsterPool.Build();
            _elitePool = GameElitePool.Build();
            _arenaSerial++;
            int arenaSize = _settings.Get(UcaSettings.FarmingArena.Size);
            // Uses the fresh serial that ArenaReady replies must echo, and the registry's
            // participant count.
            ArenaWorld.Build(_arenaSerial, "farming.standard", arenaSize, Registry.Count,
                _settings.Get(UcaSettings.PvPArena.Kind));
            Shop?.Dispose();
            Shop = new ChestShopService(_settings, Registry, Rewards, _matchSeed, () => Phase, () => Math.Max(1, Round));
            Shop.GrantStartTokens();
            Duels?.Dispose();
            Duels = new DuelService(_settings, Registry, Rewards, _matchSeed);
            Duels.BetsChanged += () => NetworkServer.SendToAll(BetsMsgType, Duels.BuildBetsMessage());
            CreateStatistics();
            BroadcastStandings();
            ArenaWorld.BuildNavigationServer();
            _arenaReadyConnections.Clear();
            NetworkServer.SendToAll(ArenaSetupMsgType, BuildArenaMessage());
            _waitingForArenas = true;
            _arenaWait = 0f;
            Rewards.GiveStartingGold(_settings.Get(UcaSettings.Economy.StartingGold));
        }

        /// <summary>
        /// Prepares one round on entering StartingRound. The wave plan comes from the match seed,
        /// the round number, the generation settings, the monster and elite pools and the arena
        /// spawn layout. All per-round farm state is cleared before the new runner exists, then the
        /// runner's events are wired to announcements, rewards and statistics. Active participants
        /// who farm are teleported to their arenas, and Count with the teleport as predicate counts
        /// only the successful moves.
        /// </summary>
        private void InitializeRound()
        {
            if (Registry == null)
                throw new InvalidOperationException("Round started without participants.");
            var generation = WaveGenerationSettings.FromSettings(_settings);
            var plan = WavePlanGenerator.Generate(_matchSeed, _machine.Round, generation,
                _monsterPool, _elitePool, ArenaWorld.Template.SpawnLayout);
            _farmOut.Clear();
            ClearFarmDone();
            ClearFarmCompensations();
            _farmAlive.Clear();
            Runner = new ArenaWaveRunner(plan,
                _settings.Get(UcaSettings.Waves.SyncMode),
                _settings.Get(UcaSettings.Waves.MaxWaitSeconds),
                _settings.Get(UcaSettings.Waves.IntervalSeconds),
                _settings.Get(UcaSettings.Waves.FirstWaveDelaySeconds),
                _settings.Get(UcaSettings.Waves.MaxAlivePerArena),
                _settings.Get(UcaSettings.Waves.GlobalMaxAlive),
                Registry, Farms);
            Runner.WaveStarted += MatchAnnouncer.Wave;
            Runner.FirstClear += OnFirstClear;
            Runner.WaveCleared += OnWaveCleared;
            Runner.FirstClear += winners => _stats?.OnFirstClear(winners, plan.Round);
            Runner.WaveCleared += (p, wave) => _stats?.OnWaveCleared(p, wave, plan.Round);
            Rewards?.BeginRound();
            if (TeamManager.instance)
                TeamManager.instance.SetTeamLevel(TeamIndex.Monster, 1u);
            int moved = Registry.Embodied.Where(p => p.Core.IsActive && Farms(p)).Count(ParticipantRegistry.TeleportToArena);
            Log.Info($"Round {plan.Round}: plan {plan.Waves.Count} waves, {plan.TotalSpawns} monsters, {plan.TotalElites} elites, " +
                     $"checksum {plan.Checksum():X16}; {moved} participants moved to their arenas.");
        }

        /// <summary>
        /// Empties the ready set on every lobby entry. Only the lobbies after a round plan the next
        /// duels, send the bets and choose the outsider; the opening lobby before round 1 only
        /// moves everyone to the hub.
        /// </summary>
        private void EnterLobby()
        {
            _readyParticipants.Clear();
            if (!_machine.IsOpeningLobby && Duels != null)
            {
                MatchAnnouncer.NextDuels(Duels.PlanRound(_machine.Round), Registry);
                NetworkServer.SendToAll(BetsMsgType, Duels.BuildBetsMessage());
            }
            if (!_machine.IsOpeningLobby)
                ChooseOutsider();
            int moved = Registry?.Embodied.Count(Registry.TeleportToHub) ?? 0;
            MatchAnnouncer.Lobby(_machine.Round, (int)_machine.RemainingTime.GetValueOrDefault());
            Log.Info($"Lobby ({(_machine.IsOpeningLobby ? "before round 1" : "after round " + _machine.Round)}): " +
                     $"{moved} participants moved to the hub.");
        }

        /// <summary>
        /// Active bots that do not farm get the round credited as a full clear, with the plan's
        /// gold at the wave-clear percent and its total xp. The key string names the round and the
        /// participant for each credit.
        /// </summary>
        private void CreditSkippedFarming(WavePlan plan)
        {
            if (Registry == null || Rewards == null) return;
            long gold = FarmRewards.FullClearGold(plan, _settings.Get(UcaSettings.Economy.WaveClearPercent));
            foreach (var p in Registry.Bots.Where(p => p.Core.IsActive && !Farms(p)))
            {
                long credited = Rewards.CreditFarmRound(p, gold, plan.TotalXp, $"autofarm:{plan.Round}:{p.Id.Value}");
                Log.Info($"{p.Core.DisplayName} skipped farming (bots.farm off): round {plan.Round} credited as a full clear, " +
                         $"+{credited} gold, +{plan.TotalXp} xp.");
            }
        }

        /// <summary>
        /// Restores used-up items for the given participants when ConsumedItems.RestoresFor allows
        /// it for this kind of restore. Successful counts are collected as "name xN", announced
        /// together and logged under the round start or the duel setup.
        /// </summary>
        private void RestoreConsumedItems(IEnumerable<MatchParticipant> participants, bool roundStart)
        {
            bool enabled = _settings.Get(UcaSettings.General.RestoreConsumedItems);
            var restored = new List<string>();
            foreach (var p in participants)
            {
                if (!ConsumedItems.RestoresFor(enabled, roundStart, !roundStart)) return;
                int count = ConsumedItemRestorer.Restore(p.Master);
                if (count > 0)
                    restored.Add(p.Core.DisplayName + " x" + count.ToString(CultureInfo.InvariantCulture));
            }
            if (restored.Count > 0)
            {
                MatchAnnouncer.ItemsRestored(string.Join(", ", restored));
                Log.Info((roundStart ? "Round " + Round + " start" : "Duel setup") +
                         ": used-up items restored: " + string.Join(", ", restored) + ".");
            }
        }

        /// <summary>
        /// Each first-clear winner is credited the bonus under a per-round key and has their money
        /// synced; the announcement and log run even when the bonus is 0.
        /// </summary>
        private void OnFirstClear(IReadOnlyList<MatchParticipant> winners)
        {
            int bonus = _settings.Get(UcaSettings.Economy.FirstClearBonus);
            foreach (var p in winners)
            {
                if (bonus > 0 && Rewards != null)
                {
                    Rewards.Ledger.Credit(p.Id, bonus, GoldReason.FarmFirstClear, $"firstclear:{Round}:{p.Id.Value}");
                    Rewards.SyncMoney(p);
                }
                MatchAnnouncer.FirstClear(p, bonus);
                Log.Info($"{p.Core.DisplayName} cleared every wave of round {Round} first: +{bonus} gold.");
            }
        }

        /// <summary>
        /// Applies a farming death: the configured lives are taken through the duel match, which
        /// reports elimination. The participant is marked out so LeftFarming is true and the death
        /// is not counted again. Their arena's monsters are retired, and compensation is paid
        /// unless they were eliminated. Standings and state are broadcast at once so clients see
        /// the lost lives.
        /// </summary>
        private void OnFarmingDeath(MatchParticipant p)
        {
            int livesLost = _settings.Get(UcaSettings.General.FarmingLivesLost);
            bool eliminated = Duels != null && Duels.Match.ApplyFarmingDeath(p.Id, Round, livesLost);
            _farmOut[p] = livesLost;
            int removed = Runner?.Retire(p.Arena) ?? 0;
            var compensation = PayFarmDeathCompensation(p, eliminated, out long credited);
            MatchAnnouncer.FarmDeath(p, livesLost, eliminated);
            if (!compensation.IsEmpty)
                MatchAnnouncer.FarmDeathCompensation(p, credited, compensation.Xp,
                    _settings.Get(UcaSettings.General.FarmingDeathGoldPercent));
            Log.Info($"{p.Core.DisplayName} died while farming: out of round {Round}, -{livesLost} lives " +
                     $"({p.Core.Lives} left{(eliminated ? ", eliminated" : string.Empty)}); " +
                     $"{removed} monsters of {p.Arena} removed.");
            BroadcastStandings();
            BroadcastState();
        }

        /// <summary>
        /// Queues new bodies of player-controlled masters on the server once the registry exists;
        /// PlaceLateBodies handles them on the next tick.
        /// </summary>
        private void OnBodyStart(CharacterBody body)
        {
            var master = body ? body.master : null;
            if (!NetworkServer.active || Registry == null || master == null || !master
                || !master.playerCharacterMasterController) return;
            _newBodies[master] = new NewBody(body);
        }

        /// <summary>
        /// Server only: player bodies that appeared outside every arena are moved to where
        /// the phase wants them; newcomers without a participant become spectators in the hub.
        /// </summary>
        private void PlaceLateBodies()
        {
            if (Registry == null || ArenaWorld.Hub == null || _newBodies.Count == 0) return;
            foreach (var item in _newBodies.ToList())
            {
                var master = item.Key;
                var body = item.Value.Body;
                if (!master || !body || master.GetBody() != body || !body.healthComponent || !body.healthComponent.alive)
                {
                    _newBodies.Remove(master);
                    continue;
                }
                if (Bans != null && Bans.Enforce(master))
                {
                    _newBodies.Remove(master);
                    continue;
                }
                if (ArenaWorld.IsInHub(body.footPosition) || ArenaWorld.IsInPvp(body.footPosition)
                    || ArenaWorld.FindContaining(body.footPosition) != null || DungeonWorld.Contains(body.footPosition))
                {
                    _newBodies.Remove(master);
                    continue;
                }
                var controller = master.playerCharacterMasterController;
                var user = controller ? controller.networkUser : null;
                int conn = user && user.connectionToClient != null ? user.connectionToClient.connectionId : -1;
                if (conn >= 0 && !_arenaReadyConnections.Contains(conn)) continue; // arena layout not confirmed yet

                var p = Registry.ByMaster(master);
                bool duelist = p != null && Duels != null && Duels.IsDuelist(p);
                var spot = BodyPlacement.Decide(Phase, p != null, p != null && p.Core.IsActive,
                    p != null && Farms(p), p != null && LeftFarming(p), duelist);
                bool moved;
                switch (spot)
                {
                    case BodySpot.OwnArena:
                        moved = ParticipantRegistry.TeleportToArena(p);
                        break;
                    case BodySpot.DuelStart:
                        moved = Duels.PlaceDuelist(p);
                        break;
                    default:
                        // Participants go to their hub spot; a master that is not a participant
                        // becomes a spectator.
                        moved = p != null ? Registry.TeleportToHub(p) : TeleportSpectator(body);
                        break;
                }
                if (!moved) continue;
                _newBodies.Remove(master);
                LateBodiesPlaced++;
                string name = p?.Core.DisplayName ?? Util.GetBestMasterName(master);
                Log.Info($"{name}: body appeared outside the arenas at {body.footPosition} in phase {Phase}; moved to {spot}" +
                         (p == null ? " (joined during the match: spectator)." : "."));
                // Announced once per master: non-participants as spectators, participants without
                // a body at the match start as late joiners.
                if (_announcedArrivals.Add(master))
                {
                    if (p == null) MatchAnnouncer.Spectator(name);
                    else if (!_seenAtStart.Contains(master)) MatchAnnouncer.LateJoin(name);
                }
            }
        }

        /// <summary>
        /// Puts a spectator in the hub at a slot past all participants. The index is the
        /// participant count plus every other unregistered player master. For example, with 4
        /// participants and 2 other spectators the slot is 6. The body faces the hub origin,
        /// flattened to the ground, or keeps the identity rotation when it stands on the origin.
        /// </summary>
        private bool TeleportSpectator(CharacterBody body)
        {
            var spawn = ArenaWorld.HubSpawn(Registry.Count + PlayerCharacterMasterController.instances.Count(pc =>
                pc && pc.master && Registry.ByMaster(pc.master) == null && pc.master.GetBody() != body));
            var look = ArenaWorld.Hub.Origin - spawn;
            look.y = 0f;
            BodyMover.Move(body, spawn + Vector3.up * 0.5f,
                look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look) : Quaternion.identity,
                ArenaWorld.IsInHub, "the hub (spectator)");
            return true;
        }

        /// <summary>
        /// Runs each tick. Timers are cleared and nothing happens during Idle, StartingMatch and
        /// StartingRound, and ceremony phases other than the transition use the ceremony respawns.
        /// During farming, a participant seen alive this round and now dead is handed to
        /// OnFarmingDeath when the out-of-round rule applies. Requiring an earlier living body
        /// keeps someone without a body since the round start from counting as a death. Duelists
        /// fighting are never respawned here.
        /// </summary>
        private void HandleRespawns(float dt)
        {
            if (Registry == null || Phase == MatchPhase.Lobby || Phase == MatchPhase.MatchInitialization
                || Phase == MatchPhase.RoundInitialization)
            {
                _respawnTimers.Clear();
                return;
            }
            if (PhaseRules.IsCeremony(Phase) && Phase != MatchPhase.CeremonyTransition)
            {
                HandleCeremonyRespawns(dt);
                return;
            }
            bool dueling = Phase == MatchPhase.DuelCountdown || Phase == MatchPhase.DuelActive;
            foreach (var p in Registry.Embodied)
            {
                bool duelist = dueling && (ReferenceEquals(Duels?.A?.Participant, p) || ReferenceEquals(Duels?.B?.Participant, p));
                var body = p.Master != null && p.Master ? p.Master.GetBody() : null;
                bool alive = body != null && body && body.healthComponent && body.healthComponent.alive;
                if (alive && Phase == MatchPhase.Farming && Farms(p))
                    _farmAlive.Add(p);
                if (!alive && Phase == MatchPhase.Farming && p.Core.IsActive && !LeftFarming(p) && _farmAlive.Contains(p)
                    && _settings.Get(UcaSettings.General.FarmingDeathRule) == FarmingDeathRule.ReturnToLobby)
                    OnFarmingDeath(p);
                if (p.Master == null || !p.Master || p.Master.GetBody() || duelist)
                {
                    _respawnTimers.Remove(p);
                    continue;
                }
                // For example, at 0.02 s per tick a bodyless participant waits 200 ticks before
                // the respawn below.
                _respawnTimers.TryGetValue(p, out float elapsed);
                elapsed += dt;
                if (elapsed < RespawnDelay) { _respawnTimers[p] = elapsed; continue; }
                _respawnTimers.Remove(p);
                var arena = ArenaWorld.Get(p.Arena);
                // Anyone not still farming this round respawns at their hub slot, with minions
                // following when that setting is on; active farmers return to their arena's spawn
                // point.
                if ((Phase != MatchPhase.Farming || !p.Core.IsActive || LeftFarming(p) || !Farms(p))
                    && ArenaWorld.Hub != null)
                {
                    p.Master.Respawn(ArenaWorld.HubSpawn(Registry.IndexOf(p)) + Vector3.up * 0.5f, Quaternion.identity, false);
                    if (ParticipantRegistry.MinionsFollow)
                        OwnershipService.MoveMinionsTo(p.Master, ArenaWorld.HubSpawn(Registry.IndexOf(p)));
                    Log.Info(p.Core.DisplayName + " respawned in the hub.");
                    continue;
                }
                if (arena != null)
                {
                    p.Master.Respawn(arena.ToWorld(ArenaWorld.Template.ParticipantSpawn) + Vector3.up * 0.5f,
                        Quaternion.identity, false);
                    Log.Info($"{p.Core.DisplayName} respawned on {p.Arena}.");
                }
            }
        }

        /// <summary>
        /// Only connections that are ready count: it is true when every one of them confirmed the
        /// current arena serial, and also when none exists.
        /// </summary>
        private bool AllClientsHaveArenas()
        {
            foreach (var conn in NetworkServer.connections)
                if (conn != null && conn.isReady && !_arenaReadyConnections.Contains(conn.connectionId))
                    return false;
            return true;
        }

        private ArenaSetupMessage BuildArenaMessage() => new ArenaSetupMessage
        {
            Serial = _arenaSerial,
            TemplateKey = ArenaWorld.Template.Key,
            Size = (float)ArenaWorld.Template.SizeX,
            Count = ArenaWorld.All.Count,
            PvpKind = (byte)_settings.Get(UcaSettings.PvPArena.Kind)
        };

        /// <summary>
        /// Heartbeat and change message. Remaining is -1 when the phase has no timer, and the ready
        /// count sits beside the number of humans for the lobby display.
        /// </summary>
        private void BroadcastState()
        {
            if (_machine == null) return;
            var remaining = _machine.RemainingTime;
            NetworkServer.SendToAll(MatchStateMsgType, new MatchStateMessage
            {
                PhaseSerial = _machine.PhaseSerial,
                Phase = (byte)_machine.Phase,
                Round = _machine.Round,
                Remaining = remaining.HasValue ? (float)remaining.Value : -1f,
                SettingsRevision = _settings.Revision,
                ReadyCount = _readyParticipants.Count,
                ParticipantCount = Registry?.Humans.Count() ?? 0
            });
        }

        /// <summary>
        /// Sends the settings to everyone and marks every current connection as known, so
        /// SendStateToNewConnections later leaves them out.
        /// </summary>
        private void BroadcastSettings()
        {
            NetworkServer.SendToAll(SettingsMsgType, BuildSettingsMessage());
            foreach (var conn in NetworkServer.connections)
                if (conn != null) _knownConnections.Add(conn.connectionId);
        }

        /// <summary>
        /// Catches up each connection the first time it is seen ready. It sends the settings, the
        /// arena layout if one was built, the wallets, any running ceremony, the standings and the
        /// bets. The Add on _knownConnections both tests and records, so each connection is handled
        /// once.
        /// </summary>
        private void SendStateToNewConnections()
        {
            var connections = NetworkServer.connections;
            for (int i = 0; i < connections.Count; i++)
            {
                var conn = connections[i];
                if (conn == null || !conn.isReady)
                {
                    // A slot that is empty or not ready forgets its id, so a later connection
                    // reusing the id is caught up and must confirm the arena layout and the
                    // dungeon again.
                    int id = conn != null ? conn.connectionId : i;
                    _knownConnections.Remove(id);
                    _arenaReadyConnections.Remove(id);
                    _ceremonyReady.Remove(id);
                    _ceremonyNoDungeon.Remove(id);
                    continue;
                }
                if (!_knownConnections.Add(conn.connectionId)) continue;
                NetworkServer.SendToClient(conn.connectionId, SettingsMsgType, BuildSettingsMessage());
                if (ArenaWorld.Serial > 0)
                    NetworkServer.SendToClient(conn.connectionId, ArenaSetupMsgType, BuildArenaMessage());
                Shop?.SendWallets();
                SendCeremonyTo(conn.connectionId);
                if (Duels != null)
                {
                    NetworkServer.SendToClient(conn.connectionId, StandingsMsgType, Duels.BuildStandings());
                    NetworkServer.SendToClient(conn.connectionId, BetsMsgType, Duels.BuildBetsMessage());
                }
                Log.Info($"Sent host settings and arena layout to new connection {conn.connectionId}.");
            }
        }

        private SettingsSnapshotMessage BuildSettingsMessage() => new SettingsSnapshotMessage
        {
            Revision = _settings.Revision,
            Values = _settings.ExportValues(false).ToList()
        };

        /// <summary>
        /// Entry point for client requests, set in Awake. Shop and bet requests are handed to their
        /// services, and a missing service gets a refusal. Ceremony requests go to
        /// HandleCeremonyRequest, and unknown types are refused by name.
        /// </summary>
        private RequestReplyMessage HandleRequest(NetworkConnection conn, ClientRequestMessage request)
        {
            switch ((ClientRequestType)request.Type)
            {
                case ClientRequestType.Ping:
                    return new RequestReplyMessage
                    {
                        Accepted = true,
                        Info = $"pong: phase {Phase}, serial {_machine?.PhaseSerial ?? -1}"
                    };
                case ClientRequestType.ArenaReady:
                    // The payload must be the current arena serial as an invariant integer;
                    // anything else is refused as stale.
                    if (int.TryParse(request.Payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out int serial)
                        && serial == _arenaSerial)
                    {
                        _arenaReadyConnections.Add(conn.connectionId);
                        return new RequestReplyMessage { Accepted = true, Info = "arena layout confirmed" };
                    }
                    return new RequestReplyMessage { Accepted = false, Info = "stale arena layout" };
                case ClientRequestType.BuyChest:
                    return Shop?.OnBuyRequest(conn, request)
                           ?? new RequestReplyMessage { Accepted = false, Info = "the shop is not open" };
                case ClientRequestType.RerollChest:
                    return Shop?.OnRerollRequest(conn, request)
                           ?? new RequestReplyMessage { Accepted = false, Info = "the shop is not open" };
                case ClientRequestType.PickChestItem:
                    return Shop?.OnPickRequest(conn, request)
                           ?? new RequestReplyMessage { Accepted = false, Info = "the shop is not open" };
                case ClientRequestType.ToggleReady:
                    return ToggleReady(conn);
                case ClientRequestType.PlaceBet:
                    return Duels?.OnPlaceBet(conn, request)
                           ?? new RequestReplyMessage { Accepted = false, Info = "no duels" };
                case ClientRequestType.Roster:
                    return SendRoster(conn);
                case ClientRequestType.CeremonyReady:
                case ClientRequestType.CeremonyHostAction:
                    return HandleCeremonyRequest(conn, request);
                default:
                    return new RequestReplyMessage
                    {
                        Accepted = false,
                        Info = $"{(ClientRequestType)request.Type} is not implemented yet."
                    };
            }
        }

        /// <summary>
        /// Toggles a human's ready mark, only during Lobby. If Add succeeds the player became
        /// ready. Otherwise the mark already existed, Remove runs, and its negation makes ready
        /// false. The new count is broadcast at once.
        /// </summary>
        private RequestReplyMessage ToggleReady(NetworkConnection conn)
        {
            var p = Registry?.Humans.FirstOrDefault(h => h.ConnectionId == conn.connectionId);
            if (p == null || Phase != MatchPhase.Preparation)
                return new RequestReplyMessage { Accepted = false, Info = "ready is only possible in the lobby" };
            bool ready = _readyParticipants.Add(p.Id.Value) || !_readyParticipants.Remove(p.Id.Value);
            Log.Info($"{p.Core.DisplayName} is {(ready ? "ready" : "not ready")} " +
                     $"({_readyParticipants.Count}/{Registry.Humans.Count()}).");
            BroadcastState();
            return new RequestReplyMessage { Accepted = true, Info = ready ? "ready" : "not ready" };
        }

        /// <summary>
        /// Eight bytes from the system's cryptographic random generator, read as one unsigned
        /// 64-bit seed.
        /// </summary>
        private static ulong NewSecretSeed()
        {
            var bytes = new byte[8];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return BitConverter.ToUInt64(bytes, 0);
        }

        public SettingsStore Settings => _settings;

        public OutsiderDecision LastOutsider { get; private set; }
        public int OutsiderRound { get; private set; }
        public MatchParticipant Outsider { get; private set; }

        /// <summary>
        /// The wave number is zero-based (logged as wave + 1). The pay uses a key naming round,
        /// wave and participant, and nothing is announced unless some gold was actually credited.
        /// </summary>
        private void OnWaveCleared(MatchParticipant p, int wave)
        {
            if (Runner == null || Rewards == null) return;
            long gold = FarmRewards.WaveClearReward(Runner.Plan, wave,
                _settings.Get(UcaSettings.Economy.WaveClearPercent));
            long credited = Rewards.Pay(p, gold, GoldReason.FarmWaveClear,
                $"waveclear:{Runner.Plan.Round}:{wave}:{p.Id.Value}");
            if (credited > 0)
            {
                MatchAnnouncer.WaveClear(p, wave, Runner.Plan.Waves.Count, credited);
                Log.Info($"{p.Core.DisplayName} cleared wave {wave + 1} of round " +
                         $"{Runner.Plan.Round}: +{credited} gold.");
            }
        }

        /// <summary>
        /// Server only, when farming ends: consolation gold for the farmers who lost the
        /// race to the first clear, by their share of the round's monster value.
        /// </summary>
        private void PayFarmConsolations(ArenaWaveRunner runner)
        {
            var paid = new Dictionary<ParticipantId, long>();
            LastConsolations = paid;
            if (Registry == null || Rewards == null) return;
            var results = Registry.All
                .Where(p => !p.IsPhantom && p.Core.IsActive && Farms(p))
                .Select(p => new FarmResult(p.Id, Rewards.RoundKillValue(p)))
                .ToList();
            var firstClears = results.Where(f => runner.WonFirstClear(f.Id)).Select(f => f.Id).ToList();
            long totalValue = runner.Plan.TotalValue;
            var consolations = FarmRewards.Consolations(results, firstClears, totalValue,
                _settings.Get(UcaSettings.Economy.FirstClearBonus),
                _settings.Get(UcaSettings.Economy.FarmConsolationPercent));
            foreach (var item in consolations.OrderBy(e => e.Key.Value))
            {
                var p = Registry.Get(item.Key);
                if (p == null) continue;
                long credited = Rewards.Pay(p, item.Value, GoldReason.FarmConsolation,
                    $"consolation:{runner.Plan.Round}:{p.Id.Value}");
                if (credited <= 0) continue;
                paid[p.Id] = credited;
                double progress = FarmRewards.Progress(Rewards.RoundKillValue(p), totalValue);
                MatchAnnouncer.FarmConsolation(p, credited, progress);
                Log.Info($"{p.Core.DisplayName} lost the farm race of round {runner.Plan.Round} with {progress:P0} progress " +
                         $"({Rewards.RoundKillValue(p)} of {totalValue} value): consolation +{credited}.");
            }
        }

        /// <summary>
        /// Server only, in the lobby after a round: finds the outsider (the weakest active
        /// participant by wealth and lives) and pays the support.
        /// </summary>
        private void ChooseOutsider()
        {
            Outsider = null;
            OutsiderRound = Round;
            LastOutsider = null;
            if (Registry == null || Rewards == null) return;
            var rules = OutsiderRules.FromSettings(_settings);
            var decision = OutsiderRule.Find(
                Registry.All
                    .Where(p => p.Core.IsActive)
                    .Select(p => new OutsiderCandidate(p.Id, OutsiderRule.Wealth(Rewards.Ledger, p.Id), p.Core.Lives))
                    .ToList(),
                Runner?.Plan.TotalValue ?? 0L, rules);
            LastOutsider = decision;
            if (!rules.Enabled) return;
            Log.Info($"Outsider check after round {Round}: " +
                     string.Join(", ", decision.Ranking.Select(r =>
                         $"{NameOf(r.Key)} {r.Value:0.00} ({OutsiderRule.Wealth(Rewards.Ledger, r.Key)}g)")) +
                     $"; average strength {decision.AverageStrength:0.00}, threshold {rules.ThresholdPercent}% -> " +
                     (decision.Outsider.HasValue
                         ? $"{NameOf(decision.Outsider.Value)}, support {decision.Support}"
                         : "nobody"));
            var outsider = decision.Outsider.HasValue ? Registry.Get(decision.Outsider.Value) : null;
            if (outsider == null) return;
            long credited = Rewards.Pay(outsider, decision.Support, GoldReason.OutsiderSupport,
                $"outsider:{Round}:{outsider.Id.Value}");
            Outsider = outsider;
            bool duels = Duels?.Match.Pairing?.Pairs.Any(pair => pair.Contains(outsider.Id)) ?? false;
            MatchAnnouncer.Outsider(outsider, credited, OutsiderRule.Comeback(decision.Support, rules), duels);
        }

        /// <summary>
        /// After each duel a legendary bet win is announced when the duel service recorded one. The
        /// outsider comeback is paid only when the outsider chosen this round won outright, and not
        /// by forfeit.
        /// </summary>
        private void AfterDuel(DuelSettlement settlement)
        {
            var book = Duels?.LastLegendary;
            if (book != null && book.LegendaryWinner.HasValue)
            {
                var winner = book.LegendaryWinner.Value;
                MatchAnnouncer.LegendaryWin(NameOf(winner), book.TotalOn(winner),
                    book.TotalOn(book.Pair.Opponent(winner)), book.LegendaryBonus);
            }
            var outcome = settlement.Outcome;
            if (Outsider == null || LastOutsider == null || Rewards == null || OutsiderRound != Round
                || outcome.Kind != DuelResultKind.Win || outcome.Winner != Outsider.Id
                || outcome.Reason == DuelEndReason.Disconnect)
                return;
            long comeback = OutsiderRule.Comeback(LastOutsider.Support, OutsiderRules.FromSettings(_settings));
            long credited = Rewards.Pay(Outsider, comeback, GoldReason.OutsiderComeback, $"comeback:{Round}:{Outsider.Id.Value}");
            if (credited > 0)
            {
                MatchAnnouncer.Comeback(Outsider, credited);
                Log.Info($"The outsider {Outsider.Core.DisplayName} won the duel of round {Round}: comeback +{credited} gold.");
            }
        }

        private string NameOf(ParticipantId id) => Registry?.Get(id)?.Core.DisplayName ?? id.ToString();

        /// <summary>
        /// Died on the farm this round, mapped to the lives lost; cleared in InitializeRound.
        /// </summary>
        private readonly Dictionary<MatchParticipant, int> _farmOut = new Dictionary<MatchParticipant, int>();
        /// <summary>
        /// Seen alive on the farm this round; a death counts only for members of this set.
        /// </summary>
        private readonly HashSet<MatchParticipant> _farmAlive = new HashSet<MatchParticipant>();

        /// <summary>
        /// Cleared their arena and sent to the hub this round.
        /// </summary>
        private readonly HashSet<MatchParticipant> _farmDone = new HashSet<MatchParticipant>();
        /// <summary>
        /// Countdown per participant whose arena finished, before they are sent to the hub.
        /// </summary>
        private readonly Dictionary<MatchParticipant, float> _farmDoneWait = new Dictionary<MatchParticipant, float>();

        /// <summary>
        /// Participants who cleared every wave of the round and were sent back to the hub
        /// to watch the others farm.
        /// </summary>
        public bool IsDoneFarming(MatchParticipant p) => _farmDone.Contains(p);

        /// <summary>True when the participant is out of this round's farming, either way.</summary>
        public bool LeftFarming(MatchParticipant p) => _farmOut.ContainsKey(p) || _farmDone.Contains(p);
        
        /// <summary>Cleared participants sent back to the lobby so far (debug counter).</summary>
        public int FarmersSentHome { get; private set; }

        public int LiveBoardsSent { get; private set; }

        
        private void ClearFarmDone()
        {
            _farmDone.Clear();
            _farmDoneWait.Clear();
        }
        
        /// <summary>
        /// Server only: participants whose arena is finished go back to the hub after
        /// FarmDoneDelay seconds while the others keep farming.
        /// </summary>
        private void SendFinishedFarmersHome(float dt)
        {
            if (Runner == null || Registry == null) return;
            foreach (var p in Registry.Embodied)
                if (p.Core.IsActive && Farms(p) && !LeftFarming(p)
                    && !_farmDoneWait.ContainsKey(p) && Runner.IsFinished(p.Arena))
                    _farmDoneWait[p] = FarmDoneDelay;
            foreach (var p in _farmDoneWait.Keys.ToList())
            {
                float waiting = _farmDoneWait[p] - dt;
                if (waiting > 0f) { _farmDoneWait[p] = waiting; continue; }
                _farmDoneWait.Remove(p);
                // Left farming or dropped out while waiting: no move.
                if (LeftFarming(p) || !p.Core.IsActive) continue;
                _farmDone.Add(p);
                // The participant counts as done even if the teleport fails; the log then says
                // they will respawn in the hub.
                bool moved = Registry.TeleportToHub(p);
                FarmersSentHome++;
                MatchAnnouncer.FarmDone(p);
                Log.Info($"{p.Core.DisplayName} cleared every wave of round {Round}: back to the lobby"
                         + (moved ? string.Empty : " (no body right now: respawns there)") + ", may watch the others farm.");
            }
        }
        
        /// <summary>Server only: the live board sent to every client.</summary>
        public LiveBoardMessage BuildLiveBoard()
        {
            var b = new LiveBoardMessage { Round = Round, Phase = (byte)Phase, Dummy = Dummy.NetId };
            if (Registry == null) return b;
            if (Duels != null)
            {
                var m = Duels.Match;
                b.DuelRound = m.Round;
                b.DuelsStarted = m.StartedInRound;
                b.DuelRunning = m.Current.HasValue;
                foreach (var pair in m.Pairing?.Pairs ?? Array.Empty<DuelPair>())
                {
                    b.PairA.Add(pair.A.Value);
                    b.PairB.Add(pair.B.Value);
                }
            }
            bool farming = Phase == MatchPhase.Farming;
            int totalWaves = Runner?.Plan.Waves.Count ?? 0;
            foreach (var p in Registry.Embodied)
            {
                var body = p.Body;
                var health = body != null && body ? body.healthComponent : null;
                bool alive = health != null && health && health.alive;
                bool farmDone = farming && Runner != null && Runner.IsFinished(p.Arena);
                var activity = LiveActivityRules.Decide(Phase, p.Core.IsActive, Farms(p),
                    _farmOut.ContainsKey(p), farmDone || _farmDone.Contains(p),
                    Duels != null && Duels.IsDuelist(p));
                // Body id and health are filled only for a living body; otherwise they are 0.
                var netIdentity = alive ? body.GetComponent<NetworkIdentity>() : null;
                b.Entries.Add(new LiveEntry
                {
                    Id = p.Id.Value,
                    Name = p.Core.DisplayName,
                    IsBot = p.IsBot,
                    Body = netIdentity != null && netIdentity ? netIdentity.netId.Value : 0u,
                    Health = alive ? Mathf.CeilToInt(health.combinedHealth) : 0,
                    MaxHealth = alive ? Mathf.CeilToInt(health.fullCombinedHealth) : 0,
                    Lives = p.Core.Lives,
                    Activity = (byte)activity,
                    Wave = Runner != null ? Runner.StartedWavesOn(p.Arena) : 0,
                    Waves = totalWaves
                });
            }
            return b;
        }

        /// <summary>
        /// Server only: sends the live board every LiveBoardInterval seconds.
        /// </summary>
        private void TickLiveBoard(float dt)
        {
            _liveBroadcast -= dt;
            if (_liveBroadcast > 0f) return;
            _liveBroadcast = LiveBoardInterval;
            BroadcastLiveBoard();
        }

        private void BroadcastLiveBoard()
        {
            if (Registry == null) return;
            NetworkServer.SendToAll(LiveBoardMsgType, BuildLiveBoard());
            LiveBoardsSent++;
        }

        public int RostersSent { get; private set; }

        /// <summary>
        /// Sends the roster only to the requesting connection; it is refused before the registry
        /// exists.
        /// </summary>
        private RequestReplyMessage SendRoster(NetworkConnection conn)
        {
            if (Registry == null) return new RequestReplyMessage { Accepted = false, Info = "no participants yet" };
            NetworkServer.SendToClient(conn.connectionId, RosterMsgType, BuildRoster());
            RostersSent++;
            return new RequestReplyMessage { Accepted = true, Info = "roster" };
        }

        /// <summary>
        /// Server only: the roster message for a requesting client.
        /// </summary>
        public RosterMessage BuildRoster()
        {
            var msg = new RosterMessage { Round = Round, Phase = (int)Phase };
            if (Registry == null) return msg;
            foreach (var p in Registry.All)
            {
                var master = p.Master;
                var entry = new RosterEntry
                {
                    Id = p.Id.Value,
                    Name = p.Core.DisplayName,
                    Body = master != null && master && master.bodyPrefab
                        ? master.bodyPrefab.name : string.Empty,
                    IsBot = p.IsBot,
                    Eliminated = p.Core.IsEliminated,
                    Lives = p.Core.Lives,
                    Gold = Rewards?.Ledger.GetBalance(p.Id) ?? 0,
                    RerollTokens = Shop?.Purchases.Tokens.Get(p.Id) ?? 0,
                    Level = RewardService.LevelForExperience(p.Experience)
                };
                if (Duels != null && Duels.Match.Standings.Any(s => s.Id == p.Id))
                {
                    var record = Duels.Match.RecordOf(p.Id);
                    entry.Wins = record.Wins;
                    entry.Losses = record.Losses;
                    entry.Draws = record.Draws;
                }
                var inventory = master != null && master ? master.inventory : null;
                if (inventory != null && inventory)
                {
                    entry.Equipment = (int)inventory.currentEquipmentIndex;
                    foreach (var index in inventory.itemAcquisitionOrder)
                    {
                        var def = ItemCatalog.GetItemDef(index);
                        int count = inventory.GetItemCountEffective(index);
                        if (def != null && !def.hidden && count > 0 && !ServiceItemDisplay.IsServiceItem(index))
                            entry.Items.Add(new RosterItem { Index = (int)index, Count = count });
                    }
                }
                msg.Entries.Add(entry);
            }
            return msg;
        }

        public BotHealthItems BotHealthItems { get; private set; }
        public int ScaledBotHits { get; private set; }

        /// <summary>Debug logging of scaled bot hits.</summary>
        public float LastBotHitBefore { get; private set; }
        /// <summary>Debug logging of scaled bot hits.</summary>
        public float LastBotHitAfter { get; private set; }

        /// <summary>
        /// Server only: the farm death compensation of a participant this round and the gold
        /// actually credited. False when none was paid.
        /// </summary>
        public bool TryGetFarmCompensation(MatchParticipant p, out FarmDeathCompensation compensation, out long gold)
        {
            _farmCompensationGold.TryGetValue(p, out gold);
            return _farmCompensation.TryGetValue(p, out compensation);
        }

        private readonly Dictionary<MatchParticipant, FarmDeathCompensation> _farmCompensation = new Dictionary<MatchParticipant, FarmDeathCompensation>();
        private readonly Dictionary<MatchParticipant, long> _farmCompensationGold = new Dictionary<MatchParticipant, long>();

        /// <summary>
        /// Server only, once the bots are spawned: health items, damage multiplier and gold
        /// income for every bot.
        /// </summary>
        private void ApplyBotStrength()
        {
            if (Registry == null || Rewards == null) return;
            int healthPercent = _settings.Get(UcaSettings.Bots.HealthPercent);
            int damagePercent = _settings.Get(UcaSettings.Bots.DamagePercent);
            int goldPercent = _settings.Get(UcaSettings.Bots.GoldPercent);
            _botDamageMultiplier = BotStrength.DamageMultiplier(damagePercent);
            ScaledBotHits = 0;
            BotHealthItems = BotStrength.HealthItems(healthPercent, 0);

            int bots = 0;
            foreach (var p in Registry.Bots)
            {
                bots++;
                Rewards.Ledger.SetIncomePercent(p.Id, goldPercent);
                var inventory = p.Master != null && p.Master ? p.Master.inventory : null;
                if (inventory == null || !inventory) continue;
                if (BotHealthItems.BoostHp > 0) inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, BotHealthItems.BoostHp);
                if (BotHealthItems.CutHp > 0) inventory.GiveItemPermanent(RoR2Content.Items.CutHp, BotHealthItems.CutHp);
            }
            if (bots > 0)
                Log.Info($"Bot strength: health {healthPercent}% ({BotHealthItems}, " +
                         $"{BotStrength.ResultPercent(BotHealthItems, 0):0.#}%), damage {damagePercent}%, " +
                         $"gold {goldPercent}% for {bots} bots.");
        }

        /// <summary>
        /// Server only: scales the damage dealt by bots and their minions.
        /// </summary>
        private void ScaleBotDamage(DamageInfo damageInfo)
        {
            if (_botDamageMultiplier == 1d || Registry == null || damageInfo.attacker == null || !damageInfo.attacker) return;
            var attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
            var attackerMaster = attackerBody ? attackerBody.master : null;
            if (attackerMaster == null || !attackerMaster) return;
            var owner = Registry.ByMaster(OwnershipService.RootOwner(attackerMaster));
            if (owner == null || !owner.IsBot) return;
            LastBotHitBefore = damageInfo.damage;
            damageInfo.damage *= (float)_botDamageMultiplier;
            LastBotHitAfter = damageInfo.damage;
            ScaledBotHits++;
        }
        /// <summary>
        /// Server only: part of what the participant could still have farmed this round,
        /// credited as gold and xp. Skipped for eliminations.
        /// </summary>
        private FarmDeathCompensation PayFarmDeathCompensation(MatchParticipant p, bool eliminated, out long credited)
        {
            credited = 0;
            if (eliminated || Runner == null || Rewards == null)
                return default;
            var compensation = FarmRewards.DeathCompensation(Runner.Plan,
                _settings.Get(UcaSettings.Economy.WaveClearPercent),
                Rewards.RoundFarmedGold(p), Rewards.RoundFarmedXp(p),
                _settings.Get(UcaSettings.General.FarmingDeathGoldPercent),
                _settings.Get(UcaSettings.General.FarmingDeathXpPercent));
            credited = Rewards.PayFarmDeath(p, compensation, $"farmdeath:{Runner.Plan.Round}:{p.Id.Value}");
            _farmCompensation[p] = compensation;
            _farmCompensationGold[p] = credited;
            Log.Info($"{p.Core.DisplayName} died on the farm: {compensation.MissedGold} gold and " +
                     $"{compensation.MissedXp} xp were left; compensation +{credited} gold " +
                     $"(planned {compensation.Gold}), +{compensation.Xp} xp.");
            return compensation;
        }

        private void ClearFarmCompensations()
        {
            _farmCompensation.Clear();
            _farmCompensationGold.Clear();
        }

        /// <summary>
        /// Queue entry holding the body seen at start; PlaceLateBodies compares it with the
        /// master's current body to drop stale entries.
        /// </summary>
        private sealed class NewBody
        {
            public NewBody(CharacterBody body)
            {
                Body = body;
            }

            public CharacterBody Body { get; }
        }
    }
}
