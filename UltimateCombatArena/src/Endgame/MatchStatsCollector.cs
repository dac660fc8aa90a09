/*
 * Collects one match's statistics on the server. It hooks the game's global damage, death and
 * body-start events and each watched body's skill activations, and it takes direct calls from the
 * match flow for ticks, rounds, waves, duels, chests, healing and absorption. Every figure goes
 * into Recorder, keyed by participant id, and many carry a dedupe key so a repeated event counts
 * once. Construction subscribes the hooks and sets Current, Tick runs each timer tick, and Freeze
 * seals the result, after which Active is false and every hook returns early. Dispose must run to
 * detach the static event handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Endgame;
using UltimateCombatArena.Core.Endgame.Awards;
using UltimateCombatArena.Core.Endgame.Eligibility;
using UltimateCombatArena.Core.Endgame.Statistics;
using UltimateCombatArena.Core.Endgame.Trophies;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Rounds;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Match;
using UltimateCombatArena.Spawning;

namespace UltimateCombatArena.Endgame
{
    /// <summary>
    /// What one match recorded: damage, kills, deaths, healing, abilities, movement, rounds,
    /// duels, waves and chests, fed by the game's server events and by the match flow.
    /// </summary>
    /// <remarks>
    /// Bots and stand-ins are fully tracked - the statistics show everyone - but the trophy
    /// ledger and the award eligibility only look at real players through
    /// <see cref="AwardEligibility"/>.
    /// </remarks>
    internal sealed class MatchStatsCollector : IDisposable
    {
        private const float MovementSample = 0.5f;

        /// <summary>The collector of the running match; set in the constructor.</summary>
        public static MatchStatsCollector? Current { get; private set; }

        /// <summary>
        /// Holds every counter; because Active is the negation of IsFrozen, freezing the recorder
        /// is what stops all recording.
        /// </summary>
        public MatchStatsRecorder Recorder { get; } = new();
        public TrophyLedger Trophies { get; }
        /// <summary>
        /// Nominated awards are chosen once in the constructor from the settings rules and the
        /// match seed, so the same seed and settings give the same plan.
        /// </summary>
        public IReadOnlyList<PlannedAward> Plan { get; }
        public bool Active => !Recorder.IsFrozen;

        private readonly UcaMatchController _controller;
        private readonly ParticipantRegistry _registry;
        private readonly SettingsStore _settings;

        /// <summary>
        /// Filled only in the constructor from the participants embodied at that moment; any other
        /// master is resolved through OwnershipService in AttackerOf and VictimOf instead.
        /// </summary>
        private readonly Dictionary<CharacterMaster, MatchParticipant> _byMaster = new();
        /// <summary>
        /// Keeps each body with the exact closure subscribed to it, because Dispose can only detach
        /// a delegate it still holds.
        /// </summary>
        private readonly List<(CharacterBody Body, Action<GenericSkill> Handler)> _skillHandlers = new();
        /// <summary>
        /// Stores the body along with its last sampled foot position, so distance is only measured
        /// between two samples of the same body and a respawned body starts from a fresh baseline.
        /// </summary>
        private readonly Dictionary<MatchParticipant, (CharacterBody Body, Vector3 Position)> _lastPosition = new();
        /// <summary>
        /// Time.time at which each wave began, keyed by arena and wave index, and cleared at every
        /// round start because wave indices restart.
        /// </summary>
        private readonly Dictionary<(int Arena, int Wave), float> _waveStart = new();
        /// <summary>
        /// Per arena, how many wave starts have already been stamped, so each wave's start time is
        /// written only once.
        /// </summary>
        private readonly Dictionary<int, int> _startedSeen = new();
        /// <summary>
        /// Countdown in seconds to the next time-alive and movement sample.
        /// </summary>
        private float _sample;
        /// <summary>
        /// Counts non-canceled duels so the trophy key stays unique even when the same round holds
        /// several duels.
        /// </summary>
        private int _duelIndex;

        public MatchStatsCollector(UcaMatchController controller, ParticipantRegistry registry,
            SettingsStore settings, ulong matchSeed)
        {
            _controller = controller;
            _registry = registry;
            _settings = settings;

            // The real-player lookup for the trophy ledger is built from the registry as it stands
            // at construction.
            var everyone = registry.All.Select(ToEndgame).ToList();
            Trophies = new TrophyLedger(AwardEligibility.RealPlayerLookup(everyone));
            Plan = AwardSelection.Choose(AwardRules.From(settings), matchSeed);

            foreach (var p in registry.Embodied)
            {
                _byMaster[p.Master] = p;
                // The first check is a plain C# null test and the second uses Unity's overloaded
                // bool, which is false for a destroyed body.
                if (p.Body is not null && p.Body)
                    WatchSkills(p.Body);
            }

            // These are static events, so without Dispose this instance would stay subscribed and
            // keep recording into later matches.
            GlobalEventManager.onServerDamageDealt  += OnDamageDealt;
            GlobalEventManager.onCharacterDeathServer += OnDeath;
            CharacterBody.onBodyStartGlobal         += OnBodyStart;
            // A newer collector simply replaces the previous one here.
            Current = this;

            Log.Info($"Match statistics started: {registry.Humans.Count()} real players, {registry.All.Count(p => !p.IsHuman)} bots or stand-ins " +
                     "(statistics kept for all, awards only for real players); nominations " +
                     $"{AwardSelection.Encode(Plan)}.");
        }

        /// <summary>What the endgame needs to know about a match participant.</summary>
        public static EndgameParticipant ToEndgame(MatchParticipant p)
        {
            // The kind comes from IsCeremonyPlayer, not IsHuman. The body name is the live body's
            // catalog name, otherwise the master's prefab name, otherwise empty.
            var body = p.Body;
            return new EndgameParticipant(p.Id, p.Core.DisplayName,
                UcaMatchController.IsCeremonyPlayer(p) ? ParticipantKind.Human : ParticipantKind.Bot)
            {
                Lives = p.Core.Lives,
                Eliminated = p.Core.IsEliminated,
                EliminatedInRound = p.Core.EliminatedInRound,
                Connected = p.Core.IsConnected,
                Body = body != null && body ? (BodyCatalog.GetBodyName(body.bodyIndex) ?? string.Empty)
                       : p.Master is not null && p.Master && p.Master.bodyPrefab ? p.Master.bodyPrefab.name
                       : string.Empty
            };
        }

        public void Dispose()
        {
            GlobalEventManager.onServerDamageDealt    -= OnDamageDealt;
            GlobalEventManager.onCharacterDeathServer -= OnDeath;
            CharacterBody.onBodyStartGlobal           -= OnBodyStart;
            foreach (var (body, handler) in _skillHandlers)
                if (body) body.onSkillActivatedServer -= handler;
            _skillHandlers.Clear();
            // Clears Current only if it still points here, so disposing an older collector after a
            // newer one started leaves the newer one in place.
            if (ReferenceEquals(Current, this)) Current = null;
        }

        // ---------------- Ticks ----------------

        /// <summary>
        /// Once per timer tick, while the match is between rounds: time alive, areas walked, and
        /// when each participant's wave started (for the wave-clear times). Recording stops when
        /// the result is frozen.
        /// </summary>
        public void Tick(float dt, bool playing, ArenaWaveRunner? runner)
        {
            // Clearing positions while paused stops walking distance from bridging the gap; the
            // first sample after resuming only sets a baseline.
            if (!Active || !playing)
            {
                _lastPosition.Clear();
                return;
            }

            // Wave starts, from the runner's own wave counts.
            if (runner is not null)
                foreach (var p in _registry.All)
                {
                    // Several participants can share an arena. If seen is 2 and the runner reports
                    // 4 started waves, waves 2 and 3 are stamped now; the next participant on that
                    // arena then finds nothing new.
                    int started = runner.StartedWavesOn(p.Arena);
                    _startedSeen.TryGetValue(p.Arena.Value, out int seen);
                    for (int w = seen; w < started; w++)
                        _waveStart[(p.Arena.Value, w)] = Time.time;
                    // Math.Max keeps the count from dropping if the runner ever reports fewer
                    // started waves.
                    _startedSeen[p.Arena.Value] = Math.Max(seen, started);
                }

            // The overshoot is folded into elapsed: with 0.1 left and dt 0.3, _sample becomes
            // -0.2, elapsed is 0.7 and the countdown resets to 0.5.
            _sample -= dt;
            if (_sample > 0f) return;
            float elapsed = MovementSample - _sample;
            _sample = MovementSample;

            foreach (var p in _registry.Embodied)
            {
                var body = p.Body;
                // A missing or dead body drops its stored position, so the walk after a respawn is
                // not joined to the old body's path.
                if (body is null || !body || !body.healthComponent || !body.healthComponent.alive)
                {
                    _lastPosition.Remove(p);
                    continue;
                }
                var source = SourceOf(p);
                // Time alive needs an active core, but movement below is recorded either way.
                if (p.Core.IsActive)
                    Recorder.Add(p.Id, StatKind.TimeAlive, elapsed, source);

                var position = body.footPosition;
                if (_lastPosition.TryGetValue(p, out var before) && before.Body == body)
                    Recorder.RecordMovement(p.Id, Vector3.Distance(before.Position, position), elapsed, source);
                _lastPosition[p] = (body, position);
            }
        }

        // ---------------- Match flow hooks ----------------

        /// <param name="farms">True for the participants that count this round.</param>
        public void OnRoundStarted(int round, Func<MatchParticipant, bool> farms)
        {
            // Stamps from the previous round would otherwise be matched against this round's wave
            // numbers.
            _waveStart.Clear();
            _startedSeen.Clear();
            // The round-and-id key lets the recorder drop a repeated start of the same round.
            foreach (var p in _registry.All.Where(p => p.Core.IsActive && farms(p)))
                Recorder.Add(p.Id, StatKind.RoundsPlayed, 1, SourceOf(p), $"round:{round}:{p.Id.Value}");
        }

        public void OnWaveCleared(MatchParticipant p, int wave, int round)
        {
            // A wave with no stamped start records zero seconds.
            float seconds = _waveStart.TryGetValue((p.Arena.Value, wave), out float start) ? Time.time - start : 0f;
            Recorder.RecordWaveCleared(p.Id, seconds, $"wave:{round}:{wave}:{p.Id.Value}", SourceOf(p));
        }

        public void OnFirstClear(IEnumerable<MatchParticipant> winners, int round)
        {
            int amount = _settings.Get(UcaSettings.Awards.TrophiesPerFirstClear);
            foreach (var winner in winners)
            {
                // A zero or negative setting grants nothing.
                if (amount <= 0) continue;
                if (Trophies.Grant(winner.Id, TrophyKind.Main, amount, TrophyReason.FirstClear, round,
                                   detail: "firstClear", key: $"firstclear:{round}:{winner.Id.Value}"))
                    Log.Info($"{winner.Core.DisplayName}: +{amount} main trophy for the first clear of round {round}.");
            }
        }

        /// <summary>A resolved duel, win or time limit.</summary>
        public void OnDuelFinished(Duelist a, Duelist b, DuelOutcome outcome, int round)
        {
            // Canceled duels are neither logged nor counted in _duelIndex.
            if (outcome.Kind == DuelResultKind.Cancelled) return;
            _duelIndex++;
            bool timeLimit = outcome.Kind == DuelResultKind.Draw;
            // Time-limit duels are logged even when there is no winner.
            Recorder.RecordDuel(new DuelLogEntry(round, a.Participant.Id, b.Participant.Id,
                outcome.Winner, timeLimit, a.MinHealth, b.MinHealth));

            if (outcome.Winner is null) return;

            // Any winner id that is not a's counts as b.
            var winner = outcome.Winner == a.Participant.Id ? a.Participant : b.Participant;
            var loser = winner == a.Participant ? b.Participant : a.Participant;

            int amount = _settings.Get(UcaSettings.Awards.TrophiesPerDuelWin);
            // Grant returns false for a refused bot or a repeated key. The bot message is written
            // only when the winner is not human, so a refused grant to a human logs nothing.
            if (amount > 0 && Trophies.Grant(winner.Id, TrophyKind.Main, amount, TrophyReason.DuelWin, round,
                                             detail: loser.Core.DisplayName,
                                             key: $"duel:{round}:{_duelIndex}"))
                Log.Info($"{winner.Core.DisplayName}: +{amount} main trophy for beating {loser.Core.DisplayName} (round {round}).");
            else if (amount > 0 && !winner.IsHuman)
                Log.Info($"{winner.Core.DisplayName} won the duel; bots receive no trophy.");
        }

        /// <summary>Match standings at a round end.</summary>
        public void OnStandings(int round, IEnumerable<ParticipantId> bestFirst)
            => Recorder.RecordStandings(round, bestFirst);

        // ---------------- Chests ----------------

        public void OnChestOpened(MatchParticipant p, ChestOffer offer,
                                  IReadOnlyDictionary<DropCategory, double> weights)
            => Recorder.RecordChest(p.Id, offer.Chest,
                offer.Options.Select(o => o.Category).ToList(), weights, "chest:" + offer.TransactionKey);

        /// <summary>
        /// The "item:" and "chest:" prefixes keep one transaction's item key apart from its chest
        /// key.
        /// </summary>
        public void OnItemGranted(MatchParticipant p, ChestOffer offer, DropOption option)
            => Recorder.RecordItem(p.Id, option.Category, "item:" + offer.TransactionKey);

        // ---------------- End of match ----------------

        /// <summary>The sealed snapshot, taken once per match.</summary>
        public StatsSnapshot Freeze(EconomyLedger? ledger)
        {
            // Economy totals are zero without a ledger. The real-player lookup is rebuilt from the
            // registry's current state, so connection and elimination at match end are what count.
            var snapshot = Recorder.Freeze(
                _registry.All.Select(p => p.Id),
                id => ledger is null
                    ? new EconomyTotals(0, 0, 0)
                    : new EconomyTotals(ledger.TotalEarned(id), ledger.TotalSpent(id), ledger.GetBalance(id)),
                id => Trophies.Count(id, TrophyKind.Main),
                AwardEligibility.RealPlayerLookup(_registry.All.Select(ToEndgame)));

            Log.Info($"Statistics frozen: {Recorder.Duels.Count} duels, {Recorder.Duplicates} duplicate events ignored, " +
                     $"{Trophies.RefusedForBots} trophies refused for bots.");
            return snapshot;
        }

        // ---------------- RoR2 hooks ----------------

        public void OnHealed(HealthComponent target, float amount)
        {
            // Only masters in _byMaster are credited; healing on a participant reached only
            // through ownership is not counted.
            if (!Active || amount <= 0f || !target || !target.body) return;
            CharacterMaster? master = target.body.master;
            if (master && _byMaster.TryGetValue(master, out var p))
                Recorder.Add(p.Id, StatKind.Healing, amount, SourceOf(p));
        }

        /// <summary>
        /// Absorbed damage shares the DamagePrevented stat with the armor reduction recorded in
        /// OnDamageDealt.
        /// </summary>
        public void OnAbsorbed(HealthComponent target, float amount)
        {
            if (!Active || amount <= 0f || !target || !target.body) return;
            CharacterMaster? master = target.body.master;
            if (master && _byMaster.TryGetValue(master, out var p))
                Recorder.Add(p.Id, StatKind.DamagePrevented, amount, SourceOf(p));
        }

        private void OnBodyStart(CharacterBody body)
        {
            // Only the server records statistics.
            if (!NetworkServer.active || !body || !body.master) return;
            // Only bodies of known masters are watched, which lets a respawned body of a mapped
            // master gain its own handler.
            if (!_byMaster.ContainsKey(body.master)) return;
            WatchSkills(body);
        }

        private void WatchSkills(CharacterBody body)
        {
            // The constructor and the body-start hook can both reach the same body, so a second
            // subscription is skipped.
            if (_skillHandlers.Any(h => h.Body == body)) return;
            void Handler(GenericSkill skill) => OnSkill(body, skill);
            body.onSkillActivatedServer += Handler;
            _skillHandlers.Add((body, Handler));
            // Destroyed bodies are pruned here, otherwise the list would grow with every respawn.
            _skillHandlers.RemoveAll(h => !h.Body);
        }

        private void OnSkill(CharacterBody body, GenericSkill skill)
        {
            if (!Active || !body || !body.master || !body.skillLocator) return;
            if (!_byMaster.TryGetValue(body.master, out var p)) return;
            // Primaries are not counted.
            var slot = body.skillLocator.FindSkillSlot(skill);
            // Primary and unrecognised slots record nothing.
            if (slot == SkillSlot.Secondary || slot == SkillSlot.Utility || slot == SkillSlot.Special)
                Recorder.RecordAbility(p.Id, Time.time, SourceOf(p));
        }

        private void OnDamageDealt(DamageReport report)
        {
            // Training dummies are excluded completely, even as damage taken. The amount below is
            // capped by the health left: 150 damage on 40 health records 40, and a negative health
            // gives 0.
            if (!Active || report is null || !report.victim || TrainingDummy.Is(report.victim)) return;

            // Overkill never counts.
            float taken = Mathf.Min(report.damageDealt, Mathf.Max(0f, report.combinedHealthBeforeDamage));

            var (attacker, viaAuxiliary, source) = AttackerOf(report);
            MatchParticipant? victim = VictimOf(report);

            // The victim's figures are recorded even when the attacker is unknown or is the
            // victim.
            if (victim is not null)
            {
                Recorder.Add(victim.Id, StatKind.DamageTaken, taken, SourceOf(victim));
                Recorder.Add(victim.Id, StatKind.DamagePrevented, Mathf.Max(0f, report.damageReducedByArmor), SourceOf(victim));
            }

            // Self-hits and hits that removed no health give the attacker nothing.
            if (attacker is null) return;
            if (ReferenceEquals(attacker, victim)) return;
            if (taken <= 0f) return;

            // A companion hurting its own summoner is friendly fire and deals nothing.
            var victimRoot = report.victimMaster ? OwnershipService.RootOwner(report.victimMaster) : null;
            // Covers any victim whose root owner is the attacker's own master.
            if (victimRoot is not null && victimRoot == attacker.Master) return;

            Recorder.Add(attacker.Id, StatKind.DamageDealt, taken, source);
            // A participant victim counts as player damage. A non-participant outside the player
            // team counts as enemy damage, and one on the player team counts only in DamageDealt.
            if (victim is not null)
                Recorder.Add(attacker.Id, StatKind.DamageToParticipants, taken, source);
            else if (report.victimTeamIndex != TeamIndex.Player)
                Recorder.Add(attacker.Id, StatKind.DamageToMonsters, taken, source);

            // Own hits are logged only for body-controlled attackers; disconnected humans and
            // participants reached through ownership have an Ai source.
            if (viaAuxiliary)
                Recorder.Add(attacker.Id, StatKind.MinionDamage, taken, source);
            else if (source == ControlSource.Self)
                Recorder.RecordOwnHit(attacker.Id, Time.time);
        }

        private void OnDeath(DamageReport report)
        {
            if (!Active || report is null) return;
            MatchParticipant? victim = VictimOf(report);
            // The early return means killing a participant never counts as a kill.
            if (victim is not null)
            {
                Recorder.Add(victim.Id, StatKind.Deaths, 1, SourceOf(victim));
                return;
            }

            var (attacker, viaAuxiliary, source) = AttackerOf(report);
            if (attacker is null || report.victimTeamIndex == TeamIndex.Player || !report.victimMaster) return;
            // Boss or champion outranks elite, and elite outranks a plain kill, so an elite boss
            // counts only as a boss kill.
            var stat = report.victimIsBoss || report.victimIsChampion ? StatKind.BossKills
                     : report.victimIsElite ? StatKind.EliteKills : StatKind.MonsterKills;
            // Keyed by the victim master's network id, so several death reports for one master
            // credit the kill once, and minion kills follow only that first credit.
            string key = "kill:" + report.victimMaster.netId.Value;
            bool first = Recorder.Add(attacker.Id, stat, 1, source, key);
            if (first && viaAuxiliary)
                Recorder.Add(attacker.Id, StatKind.MinionKills, 1, source);
        }

        /// <summary>
        /// Who dealt a report, resolved back to the participant through ownership, and whether
        /// the hit came through an auxiliary body (minion, turret, companion or an owner-only report).
        /// </summary>
        /// <remarks>
        /// Participants found directly keep their own control source; anyone reached only through
        /// the ownership service counts as <see cref="ControlSource.Ai"/>.
        /// </remarks>
        private (MatchParticipant? Attacker, bool ViaAuxiliary, ControlSource Source) AttackerOf(DamageReport report)
        {
            // When the report names only an owner master, that owner is used and the hit counts as
            // auxiliary.
            var master = report.attackerMaster ? report.attackerMaster : report.attackerOwnerMaster;
            if (master is null || !master) return (null, false, ControlSource.Self);

            var root = OwnershipService.RootOwner(master);
            // Auxiliary means the hit came from something owned by the root, or from a report with
            // no attacker master of its own.
            bool viaAuxiliary = root != master || !report.attackerMaster;
            if (_byMaster.TryGetValue(root, out var p))
                return (p, viaAuxiliary, SourceOf(p));

            // A participant found only through the ownership service counts as Ai-controlled.
            var id = OwnershipService.ParticipantOf(root, _controller);
            return (id is null ? null : _registry.Get(id.Value), viaAuxiliary, ControlSource.Ai);
        }

        /// <summary>The participant whose master died in this report, or null when it is not one of ours.</summary>
        private MatchParticipant? VictimOf(DamageReport report)
        {
            var master = report.victimMaster;
            if (!master) return null;
            if (_byMaster.TryGetValue(master, out var p)) return p;
            var id = OwnershipService.ParticipantOf(master, _controller);
            return id is null ? null : _registry.Get(id.Value);
        }

        /// <summary>
        /// Disconnected humans count as Ai; bots and connected humans count as Self.
        /// </summary>
        private static ControlSource SourceOf(MatchParticipant p)
            => p.IsHuman && !p.Core.IsConnected ? ControlSource.Ai : ControlSource.Self;
    }
}
