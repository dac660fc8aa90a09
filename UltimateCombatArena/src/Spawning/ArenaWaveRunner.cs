/*
 * Spawns each round's planned waves into every qualifying participant's arena and follows those
 * monsters until the round ends. In per-arena mode each arena's own ArenaWaveSchedule opens its
 * waves. Otherwise one shared WaveScheduler opens each wave in every non-retired arena at once.
 * Tick moves opened waves into each arena's queue, releases queued spawns up to a cap and summons
 * them, then records wave clears, finished arenas and first-clear winners, and retargets monsters
 * every half second. Each monster death must be passed to OnMasterDied, which shrinks the alive
 * list and the wave's remaining count that clears depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Waves;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Match;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using UnityEngine;

namespace UltimateCombatArena.Spawning
{
    /// <summary>
    /// Runs the round's waves in every attendee's arena: the scheduler decides
    /// when, the queue decides what, the cap limits how many, and this class
    /// owns the master-to-data mapping so the tracker can ask "which arena did
    /// this monster die in" without catalog lookups.
    /// </summary>
    internal sealed class ArenaWaveRunner
    {
        /// <summary>
        /// Tick counts _targetTimer down by the frame time and runs RefreshTargets when it reaches
        /// zero. Because the timer starts at 0, the first sweep happens on the first Tick.
        /// </summary>
        private const float TargetRefreshInterval = 0.5f;

        private readonly WavePlan _plan;
        private readonly WaveScheduler _scheduler;
        private readonly int _maxAlivePerArena;
        private readonly int _globalMaxAlive;
        private readonly ParticipantRegistry _registry;

        private readonly bool _perArena;
        /// <summary>
        /// Maps each planned spawn to its wave index, so Spawn can recover the wave from a queued
        /// WaveSpawn alone. It is filled once in the constructor.
        /// </summary>
        private readonly Dictionary<WaveSpawn, int> _waveOf = new Dictionary<WaveSpawn, int>();
        private readonly Dictionary<ArenaId, ArenaState> _arenas = new Dictionary<ArenaId, ArenaState>();
        /// <summary>
        /// Holds only monsters this runner summoned that are still tracked. Entries leave on death,
        /// Retire and Cleanup, and IsCleanupKill relies on that.
        /// </summary>
        private readonly Dictionary<CharacterMaster, SpawnedMonster> _byMaster = new Dictionary<CharacterMaster, SpawnedMonster>();
        /// <summary>
        /// UpdateFinished passes each Tick's newly finished owners to it, and WonFirstClear reads
        /// its Winners.
        /// </summary>
        private readonly FirstClearRace _race = new FirstClearRace();
        private float _targetTimer;

        public ArenaWaveRunner(WavePlan plan, WaveSyncMode syncMode, double maxWaitSeconds, double intervalSeconds, double firstWaveDelay,
            int maxAlivePerArena, int globalMaxAlive, ParticipantRegistry registry, Func<MatchParticipant, bool> farms = null)
        {
            _plan = plan;
            _registry = registry;
            _perArena = syncMode == WaveSyncMode.PerArena;
            // In per-arena mode the shared scheduler is built as AllClear and is never ticked, but
            // SecondsUntilNextWave still reads it.
            _scheduler = new WaveScheduler(plan, _perArena ? WaveSyncMode.AllClear : syncMode, maxWaitSeconds, firstWaveDelay);
            _maxAlivePerArena = maxAlivePerArena;
            _globalMaxAlive = globalMaxAlive;

            foreach (WaveDefinition wave in plan.Waves)
                foreach (WaveSpawn spawn in wave.Spawns)
                    _waveOf[spawn] = wave.Index;

            // Only active participants get an arena, and when a farms filter is given only those
            // it accepts. A participant whose arena ArenaWorld.Get cannot find is left out, so
            // lookups by its ArenaId return the empty, 0 or -1 fallbacks.
            foreach (MatchParticipant participant in registry.All.Where(p => p.Core.IsActive && (farms == null || farms(p))))
            {
                ArenaInstance arena = ArenaWorld.Get(participant.Arena);
                if (arena != null)
                    _arenas[participant.Arena] = new ArenaState(participant, arena, plan.Waves.Count, new ArenaWaveSchedule(plan.Waves.Count, firstWaveDelay, intervalSeconds));
            }
        }

        /// <summary>
        /// Carries the wave index and the wave count, and is raised only by the shared scheduler
        /// path in Tick.
        /// </summary>
        public event Action<int, int> WaveStarted;
        public event Action<IReadOnlyList<MatchParticipant>> FirstClear;

        /// <summary>Fires once per arena as each of its waves empties.</summary>
        public event Action<MatchParticipant, int> WaveCleared;

        /// <summary>Wave indexes an arena has fully cleared, for its HUD.</summary>
        public IReadOnlyList<int> ClearedWaves(ArenaId arena) =>
            _arenas.TryGetValue(arena, out ArenaState state) ? Enumerable.Range(0, state.Cleared.Length).Where(w => state.Cleared[w]).ToList() : Array.Empty<int>();

        public WavePlan Plan => _plan;
        public bool PerArena => _perArena;

        /// <summary>
        /// In per-arena mode this reports the furthest-ahead arena's count, or 0 when there are no
        /// arenas.
        /// </summary>
        public int StartedWaves => !_perArena ? _scheduler.StartedWaves
            : _arenas.Count == 0 ? 0 : _arenas.Values.Max(a => a.Schedule.StartedWaves);

        public double SecondsUntilNextWave => _scheduler.SecondsUntilNextWave();

        /// <summary>
        /// Shared mode requires every wave started and each active arena to have nothing queued or
        /// alive. Per-arena mode relies on each arena's Finished flag. Retired, phantom and
        /// inactive owners are ignored, and with no active arena this is true.
        /// </summary>
        public bool AllWavesCleared => !_perArena
            ? _scheduler.AllWavesStarted && _arenas.Values.Where(IsActive).All(a => a.Queue.Pending == 0 && a.Alive.Count == 0)
            : _arenas.Values.Where(IsActive).All(a => a.Finished);

        public int StartedWavesOn(ArenaId arena) => _arenas.TryGetValue(arena, out ArenaState state) ? (!_perArena ? _scheduler.StartedWaves : state.Schedule.StartedWaves) : 0;

        public double SecondsUntilNextWaveOn(ArenaId arena)
        {
            // -1 means either an unknown arena or that no further wave will open.
            if (!_arenas.TryGetValue(arena, out ArenaState state)) return -1;
            return _perArena ? (state.Schedule.AllStarted ? -1 : state.Schedule.SecondsUntilNextWave)
                : (_scheduler.AllWavesStarted ? -1 : _scheduler.SecondsUntilNextWave());
        }

        public bool IsFinished(ArenaId arena) => _arenas.TryGetValue(arena, out ArenaState state) && state.Finished;
        public bool IsRetired(ArenaId arena) => _arenas.TryGetValue(arena, out ArenaState state) && state.Retired;
        public bool WonFirstClear(ParticipantId id) => _race.Winners.Contains(id);

        /// <summary>Takes an arena out of the round: nothing else will spawn there and every monster still alive is removed.</summary>
        public int Retire(ArenaId id)
        {
            if (!_arenas.TryGetValue(id, out ArenaState state) || state.Retired) return 0;
            state.Retired = true;
            state.Queue.Clear();

            int killed = 0;
            foreach (SpawnedMonster monster in state.Alive.ToList())
            {
                // Untracking before TrueKill makes the resulting death read as a cleanup kill, and
                // OnMasterDied returns null for it.
                _byMaster.Remove(monster.Master);
                // Masters already destroyed are dropped without being counted.
                if (monster.Master)
                {
                    monster.Master.TrueKill();
                    killed++;
                }
            }
            state.Alive.Clear();
            return killed;
        }
        public IReadOnlyList<SpawnRecord> History(ArenaId arena) => _arenas.TryGetValue(arena, out ArenaState state) ? state.History : Array.Empty<SpawnRecord>();

        public IEnumerable<SpawnedMonster> AliveOn(ArenaId arena) => _arenas.TryGetValue(arena, out ArenaState state) ? state.Alive : Enumerable.Empty<SpawnedMonster>();
        /// <summary>
        /// Counts monsters alive plus those still waiting in the queue.
        /// </summary>
        public int RemainingOn(ArenaId arena) => _arenas.TryGetValue(arena, out ArenaState state) ? state.Alive.Count + state.Queue.Pending : 0;

        /// <summary>One frame of simulation: open any due waves, release queued monsters, sweep stale targets.</summary>
        public void Tick(float deltaTime)
        {
            if (_perArena)
            {
                foreach (ArenaState arena in _arenas.Values.Where(a => !a.Retired))
                {
                    // The schedule gets the frame time and whether this arena is empty (nothing
                    // queued, none alive). A non-null result is the index of the wave it just
                    // opened.
                    int? opened = arena.Schedule.Tick(deltaTime, arena.Queue.Pending == 0 && arena.Alive.Count == 0);
                    if (opened != null)
                    {
                        StartWave(arena, opened.Value);
                        Log.Info($"Wave {opened.Value + 1}/{_plan.Waves.Count} started on {arena.Arena.Id} ({arena.Owner.Core.DisplayName}).");
                    }
                }
            }
            else
            {
                // The shared scheduler may open several waves in one tick, and it consults
                // AllActiveCleared per wave.
                foreach (int wave in _scheduler.Tick(deltaTime, AllActiveCleared))
                {
                    foreach (ArenaState state in _arenas.Values.Where(a => !a.Retired)) StartWave(state, wave);
                    Log.Info($"Wave {wave + 1}/{_plan.Waves.Count} started on {_arenas.Count} arenas ({_plan.Waves[wave].Spawns.Count} monsters each).");
                    WaveStarted?.Invoke(wave, _plan.Waves.Count);
                }
            }

            // A single per-arena cap is derived from both limits and the number of arenas, retired
            // ones included. Release is given the arena's alive count and that cap and yields the
            // spawns to summon now.
            int cap = SpawnLimits.PerArenaCap(_maxAlivePerArena, _globalMaxAlive, _arenas.Count);
            foreach (ArenaState arena in _arenas.Values.Where(a => !a.Retired))
                foreach (WaveSpawn spawn in arena.Queue.Release(arena.Alive.Count, cap))
                    Spawn(arena, spawn);

            // Clears and finishes are checked after this tick's spawns, so they see the updated
            // queues and alive lists.
            UpdateWaveClears();
            UpdateFinished();

            _targetTimer -= deltaTime;
            if (_targetTimer <= 0f)
            {
                _targetTimer = TargetRefreshInterval;
                RefreshTargets();
            }
        }

        public SpawnedMonster OnMasterDied(CharacterMaster master)
        {
            // Returns null for masters this runner is not tracking, including ones already removed
            // by Retire or Cleanup.
            if (!master || !_byMaster.TryGetValue(master, out SpawnedMonster monster)) return null;

            _byMaster.Remove(master);
            if (_arenas.TryGetValue(monster.Arena, out ArenaState state))
            {
                state.Alive.Remove(monster);
                // The count floors at 0. WaveCleared is not raised here but on the next
                // UpdateWaveClears.
                state.Remaining[monster.Wave] = Math.Max(0, state.Remaining[monster.Wave] - 1);
            }
            return monster;
        }

        /// <summary>Removes everything still alive at round end: the field must be empty before the next round.</summary>
        public int Cleanup()
        {
            // Runs first so waves emptied since the last Tick still raise WaveCleared before the
            // field is wiped. Monsters killed below never lower Remaining, so their waves stay
            // uncleared.
            UpdateWaveClears();

            int killed = 0;
            foreach (ArenaState arena in _arenas.Values)
            {
                arena.Queue.Clear();
                foreach (SpawnedMonster monster in arena.Alive.ToList())
                {
                    _byMaster.Remove(monster.Master);
                    if (monster.Master)
                    {
                        monster.Master.TrueKill();
                        killed++;
                    }
                }
                arena.Alive.Clear();
            }
            return killed;
        }

        /// <summary>True for the monsters Cleanup kills ourselves, so the tracker can ignore them.</summary>
        public bool IsCleanupKill(CharacterMaster master) => master && !_byMaster.ContainsKey(master);

        public bool TryGetArena(CharacterMaster master, out ArenaId arena)
        {
            if (master && _byMaster.TryGetValue(master, out SpawnedMonster monster))
            {
                arena = monster.Arena;
                return true;
            }
            arena = ArenaId.None;
            return false;
        }

        /// <summary>
        /// Remaining is set to the full spawn count before anything is summoned. Spawn lowers it
        /// when a spawn is skipped, and OnMasterDied lowers it when a monster dies.
        /// </summary>
        private void StartWave(ArenaState arena, int wave)
        {
            arena.Queue.Enqueue(_plan.Waves[wave].Spawns);
            arena.Remaining[wave] = _plan.Waves[wave].Spawns.Count;
            arena.Started[wave] = true;
        }

        /// <summary>A wave clears when its last monster died.</summary>
        private void UpdateWaveClears()
        {
            // A wave is marked cleared once it has started, is not yet marked, and Remaining is 0,
            // even when every spawn in it was skipped. Each wave raises WaveCleared at most once
            // per arena, and only for active arenas.
            foreach (ArenaState arena in _arenas.Values)
            {
                if (!IsActive(arena)) continue;
                for (int wave = 0; wave < arena.Remaining.Length; wave++)
                {
                    if (!arena.Started[wave] || arena.Cleared[wave] || arena.Remaining[wave] != 0) continue;
                    arena.Cleared[wave] = true;
                    Log.Info($"{arena.Owner.Core.DisplayName} cleared wave {wave + 1}/{_plan.Waves.Count} of round {_plan.Round}.");
                    WaveCleared?.Invoke(arena.Owner, wave);
                }
            }
        }

        private void UpdateFinished()
        {
            // An arena finishes once all its waves have started (its own schedule, or the shared
            // one) and nothing is queued or alive.
            bool allStarted = !_perArena && _scheduler.AllWavesStarted;
            List<ArenaState> finished = new List<ArenaState>();
            foreach (ArenaState arena in _arenas.Values)
            {
                if (arena.Finished || arena.Retired || !IsActive(arena)) continue;
                if ((_perArena ? arena.Schedule.AllStarted : allStarted) && arena.Queue.Pending == 0 && arena.Alive.Count == 0)
                {
                    arena.Finished = true;
                    finished.Add(arena);
                    Log.Info($"{arena.Owner.Core.DisplayName} cleared every wave of round {_plan.Round}.");
                }
            }

            // All arenas finishing in this tick go to the race together. FirstClear is raised only
            // when it names winners, and receives the owners of this tick's finishers among them.
            IReadOnlyList<ParticipantId> winners = _race.Finish(finished.Select(a => a.Owner.Id));
            if (winners.Count > 0)
                FirstClear?.Invoke(finished.Where(a => winners.Contains(a.Owner.Id)).Select(a => a.Owner).ToList());
        }

        /// <summary>
        /// Unstarted waves also have Remaining 0. With no active arenas this is true.
        /// </summary>
        private bool AllActiveCleared(int wave) =>
            _arenas.Values.Where(IsActive).All(a => a.Remaining[wave] == 0);

        /// <summary>
        /// Phantom or inactive owners still receive spawns and retargeting, but they are left out
        /// of clear, finish and wave-gate checks.
        /// </summary>
        private static bool IsActive(ArenaState arena) => !arena.Owner.IsPhantom && arena.Owner.Core.IsActive && !arena.Retired;

        private void Spawn(ArenaState arena, WaveSpawn spawn)
        {
            int wave = _waveOf[spawn];
            // A missing card or a failed summon counts the monster as gone for its wave, so the
            // wave can still clear.
            if (!GameMonsterPool.Cards.TryGetValue(spawn.MonsterKey, out SpawnCard card))
            {
                Log.Warning($"No spawn card for {spawn.MonsterKey}; spawn skipped on {arena.Arena.Id}.");
                arena.Remaining[wave] = Math.Max(0, arena.Remaining[wave] - 1);
                return;
            }

            bool flying = card.nodeGraphType == MapNodeGroup.GraphType.Air;
            // The template's spawn point is converted into this arena's world space. Ground
            // monsters are lifted one unit, and flying ones appear at the exact point.
            Vector3 position = arena.Arena.ToWorld(ArenaWorld.Template.GetSpawnPoint(spawn.PointKind, spawn.PointIndex)) + (flying ? Vector3.zero : Vector3.up);

            // Random yaw, the monster team, no team member limit, and no ambient level, so the
            // monster's level comes only from MonsterStats' items.
            CharacterMaster master = new MasterSummon
            {
                masterPrefab = card.prefab,
                position = position,
                rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f),
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = false
            }.Perform();

            if (!master)
            {
                Log.Warning($"Spawning {spawn.MonsterKey} failed on {arena.Arena.Id}.");
                arena.Remaining[wave] = Math.Max(0, arena.Remaining[wave] - 1);
                return;
            }

            // An elite key that is not found in the pool yields a plain spawn without any warning.
            EliteDef elite = spawn.EliteKey != null && GameElitePool.Defs.TryGetValue(spawn.EliteKey, out EliteDef found) ? found : null;
            MonsterStats.Apply(master, spawn, elite);

            SpawnedMonster monster = new SpawnedMonster(arena.Arena.Id, wave, spawn, master);
            _byMaster[master] = monster;
            arena.Alive.Add(monster);
            // Records the elite's asset name, or null for a plain monster.
            arena.History.Add(new SpawnRecord(wave, spawn.Order, spawn.MonsterKey, elite ? elite.name : null, spawn.Level, spawn.GoldReward));
        }

        /// <summary>
        /// Monsters are retargeted toward their own arena's player.
        /// </summary>
        private void RefreshTargets()
        {
            // Arenas are skipped when the owner's body is missing, has no health component or is
            // dead. Only AIs that already have a target are redirected to the player, and AIs with
            // no current enemy are left alone.
            foreach (ArenaState state in _arenas.Values.Where(a => !a.Retired))
            {
                CharacterBody player = state.Owner.Body;
                if (player == null || !player || !player.healthComponent || !player.healthComponent.alive) continue;

                foreach (SpawnedMonster monster in state.Alive)
                {
                    if (!monster.Master) continue;
                    foreach (BaseAI ai in monster.Master.AiComponents)
                    {
                        if (ai && ai.currentEnemy != null && ai.currentEnemy.gameObject != player.gameObject)
                            ai.currentEnemy.gameObject = player.gameObject;
                    }
                }
            }
        }

        /// <summary>
        /// Per-arena state, where the Remaining, Started and Cleared arrays are indexed by wave.
        /// </summary>
        private sealed class ArenaState
        {
            public ArenaState(MatchParticipant owner, ArenaInstance arena, int waveCount, ArenaWaveSchedule schedule)
            {
                Owner = owner;
                Arena = arena;
                Remaining = new int[waveCount];
                Started = new bool[waveCount];
                Cleared = new bool[waveCount];
                Schedule = schedule;
            }

            public MatchParticipant Owner { get; }
            public ArenaInstance Arena { get; }
            public ArenaSpawnQueue Queue { get; } = new ArenaSpawnQueue();
            public List<SpawnedMonster> Alive { get; } = new List<SpawnedMonster>();
            /// <summary>
            /// Holds monsters of a wave that are neither dead nor skipped. It also reads 0 for
            /// waves not yet started, which is why Started is checked alongside it.
            /// </summary>
            public int[] Remaining { get; }
            public bool[] Started { get; }
            public bool[] Cleared { get; }
            public ArenaWaveSchedule Schedule { get; }
            public List<SpawnRecord> History { get; } = new List<SpawnRecord>();
            public bool Finished { get; set; }
            public bool Retired { get; set; }
        }
    }
}
