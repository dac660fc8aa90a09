/*
 * Drives one bot participant from Unity's physics tick on the server. Each frame it works out the
 * bot's match situation, teleports it back if it has left its area, re-decides its target, tactic
 * and skills on a jittered timer, and then writes that frame's inputs. Init must run first: until
 * Participant is set, FixedUpdate returns at once. Decide stores its results in fields (_target,
 * _tactic, _choice, _startPending), and Act reads them every frame until the next decision. Every
 * enabled brain also sits in a shared static list that the HUD can read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Core.Bots;
using UltimateCombatArena.Core.Common;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Match;
using MatchPhase = UltimateCombatArena.Core.Match.MatchPhase;
using MatchParticipant = UltimateCombatArena.Match.MatchParticipant;

namespace UltimateCombatArena.Bots
{
    /// <summary>
    /// Drives one bot participant: it picks targets, tactics and skills and writes the body's input bank
    /// the way a player's controller would.
    /// </summary>
    internal sealed partial class BotBrain : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Shared by every brain. OnEnable adds a brain and OnDisable removes it, so the list holds
        /// only brains that are currently enabled.
        /// </summary>
        private static readonly List<BotBrain> Brains = new List<BotBrain>();
        public static IReadOnlyList<BotBrain> All => Brains;

        public MatchParticipant? Participant { get; private set; }
        public SurvivorProfile Profile { get; private set; }
        public BotTuning Tuning { get; private set; }
        public DeterministicRandom Rng { get; private set; }
        public double RarityPreference { get; private set; }
        public BotShopper? Shopper { get; private set; }
        /// <summary>
        /// Time.time of each slot's last server-side activation, written by OnSkillActivated.
        /// Skills reads it to get the time since last use, and a slot with no entry reads as 999 s.
        /// </summary>
        private readonly Dictionary<SkillSlotKind, float> _lastUse = new Dictionary<SkillSlotKind, float>();
        /// <summary>
        /// Time each enemy, keyed by instance id, first had a clear line of sight. Decide counts an
        /// enemy as seen only once ReactionSeconds have passed since this time.
        /// </summary>
        private readonly Dictionary<long, float> _seenSince = new Dictionary<long, float>();
        /// <summary>
        /// Side to strafe on, +1 or -1. Decide flips it on the strafe timer, and UpdateStuck flips
        /// it before each sidestep.
        /// </summary>
        private int _strafeSign = 1;
        /// <summary>
        /// Random aim offset that Decide rerolls each time it runs. Aim applies it to every aim
        /// direction except a flat look away from the target.
        /// </summary>
        private UnityEngine.Quaternion _aimError = UnityEngine.Quaternion.identity;
        /// <summary>
        /// Current aim direction. Aim turns it toward the desired direction at a limited rate, so
        /// it carries over from frame to frame.
        /// </summary>
        private UnityEngine.Vector3 _aim = UnityEngine.Vector3.forward;
        public BotStatus Status { get; } = new BotStatus();

        /// <summary>The target the brain currently fights, so the HUD can show it.</summary>
        public CharacterBody? CurrentTarget => _target != null && _target ? _target : null;

        /// <summary>The tactic the brain currently commits to, so the HUD can show it.</summary>
        public Tactic CurrentTactic => _tactic;

        /// <summary>Equips the brain.</summary>
        public void Init(MatchParticipant participant, BotTuning tuning, DeterministicRandom rng, SettingsStore settings)
        {
            Participant = participant;
            Tuning = tuning;
            Rng = rng;
            _settings = settings;
            // The profile follows the body the bot pick chose, falling back to the master's body prefab.
            var key = participant.Bot?.Body ?? (participant.Master != null && participant.Master.bodyPrefab
                ? participant.Master.bodyPrefab.name
                : "?");
            // The lookup key is the bot's chosen body name, otherwise the master's body prefab
            // name, otherwise "?".
            Profile = SurvivorProfiles.Get(key);
            // Drawn once per bot from its rng, so the value stays fixed for the bot's whole life.
            RarityPreference = rng.NextDouble();
            Shopper = new BotShopper(this, settings);
            // Reuses the first live AI component on the master; KeepGameAiOff keeps it disabled.
            // Its local navigator is taken when it exists, otherwise a fresh LocalNavigator is
            // made.
            _ai = participant.Master.AiComponents.FirstOrDefault(a => a);
            _local = _ai
                ? _ai.localNavigator
                : new LocalNavigator();
            // Starting strafe side, either side with equal chance.
            _strafeSign = rng.Chance(0.5)
                ? 1
                : -1;
            Status.Profile = Profile.IsGeneric
                ? Profile.Body + " (generic)"
                : Profile.Body;
            Status.Difficulty = participant.Bot?.Difficulty.ToString() ?? "?";
            Status.Notes = Profile.Notes;
            Log.Info(
                $"[Bots] {participant.Core.DisplayName}: profile {Status.Profile}, {Profile.Style}, {Profile.PreferredMin:0}-{Profile.PreferredMax:0} m, " +
                $"difficulty {Status.Difficulty} ({tuning}), rarity preference {RarityPreference:0.00}" +
                (Profile.Notes.Length > 0 ? "; not used: " + Profile.Notes : string.Empty));
        }

        private void OnEnable()
        {
            Brains.Add(this);
        }

        private void OnDisable()
        {
            Brains.Remove(this);
            Unhook();
        }

        /// <summary>Decides and writes the body's inputs every physics frame on the server.</summary>
        private void FixedUpdate()
        {
            // Only the server drives bots, and nothing happens before Init.
            if (!NetworkServer.active || Participant == null)
            {
                return;
            }

            var controller = UcaMatchController.Instance;
            // Shopping is ticked before the body checks, so the bot can shop while it is dead or
            // has no body.
            if (controller != null && controller.Phase == MatchPhase.Preparation)
            {
                Shopper.Tick(controller, Time.fixedDeltaTime);
            }

            var body = Participant.Body;
            // Without a live body and input bank there is nothing to steer. The status still tells
            // a missing body apart from an inactive one.
            if (controller == null || body == null || !body || !body.healthComponent || !body.healthComponent.alive || !body.inputBank)
            {
                Status.Mode = body == null || !body ? "dead / no body" : "inactive";
                return;
            }

            // After a respawn the body changes: OnNewBody moves the skill hook to the new body and
            // resets per-body state.
            if (body != _body)
            {
                OnNewBody(body);
            }

            // Runs every frame because something may switch the game AI back on; it would
            // otherwise write into the same input bank.
            KeepGameAiOff();
            var dt = Time.fixedDeltaTime;
            var mode = CurrentMode(controller, out var enemies, out var area, out var safePoint);
            Status.Mode = mode.ToString();
            // The "is ... or ..." pattern binds before &&, so KeepInside runs only in Farm, Duel
            // and Lobby. A bot on the countdown marks or waiting is never teleported. When it is
            // teleported, the rest of this frame is skipped.
            if (mode is Mode.Farm or Mode.Duel or Mode.Lobby && KeepInside(body, area, safePoint))
            {
                return;
            }

            if (mode is Mode.Farm or Mode.Duel)
            {
                _decisionTimer -= dt;
                if (_decisionTimer <= 0f)
                {
                    // Jitters the interval between 0.8 and 1.2 times DecisionInterval. For
                    // example, 0.5 s gives a value between 0.4 and 0.6 s.
                    _decisionTimer = (float)(Tuning.DecisionInterval * (0.8 + 0.4 * Rng.NextDouble()));
                    Decide(body, enemies, mode, area);
                }
            }
            else
            {
                // Outside Farm and Duel all decision state is cleared, so no stale target or
                // pending skill carries into the next fight.
                _target = null;
                _targetId = null;
                _tactic = Tactic.Idle;
                _choice = null;
                _startPending = false;
                if (mode == Mode.Countdown && enemies.Count > 0)
                {
                    // In Countdown the first enemy (the opposing duelist, when alive) becomes the
                    // target, so Act can turn toward it before the round starts.
                    _target = enemies[0];
                }
            }

            Act(body, dt, mode, area, safePoint);
        }

        /// <summary>What this brain should do this frame, with the enemies it may fight, the area it must
        /// stay in and a safe point to return to.</summary>
        private Mode CurrentMode(UcaMatchController controller, out List<CharacterBody> enemies, out ArenaArea area, out UnityEngine.Vector3 safePoint)
        {
            // A new enemy list is built on every call, so callers own it.
            enemies = new List<CharacterBody>();
            var phase = controller.Phase;
            var duels = controller.Duels;
            // The duel case comes first. It applies only when this participant is side A or B, the
            // phase is Countdown or Duel, and the PvP arena exists.
            if (duels != null && (duels.A?.Participant == Participant || duels.B?.Participant == Participant) &&
                phase is MatchPhase.DuelCountdown or MatchPhase.DuelActive &&
                ArenaWorld.Pvp != null)
            {
                area = Area(ArenaWorld.Pvp, ArenaWorld.PvpTemplate);
                // Side A returns to start mark 0 and side B to mark 1.
                safePoint = ArenaWorld.PvpStart(duels.A?.Participant == Participant
                    ? 0
                    : 1);
                var theirs = duels.A?.Participant == Participant
                    ? duels.B
                    : duels.A;
                // Enemies are the other duelist's body, when alive, and every live minion of that
                // duelist's master.
                var enemyBody = theirs?.Body;
                if (enemyBody != null && enemyBody && enemyBody.healthComponent.alive)
                {
                    enemies.Add(enemyBody);
                }

                var enemyMaster = theirs?.Master;
                if (enemyMaster != null && enemyMaster)
                {
                    foreach (var minion in OwnershipService.MinionsOf(enemyMaster))
                    {
                        var minionBody = minion.GetBody();
                        if (minionBody && minionBody.healthComponent.alive)
                        {
                            enemies.Add(minionBody);
                        }
                    }
                }

                return phase == MatchPhase.DuelActive
                    ? Mode.Duel
                    : Mode.Countdown;
            }

            var arena = ArenaWorld.Get(Participant.Arena);
            // Farming needs the Fight phase, an active participant, an existing arena, and the
            // controller saying the bot still farms. Enemies are then the live monsters on the
            // bot's own arena.
            if (phase == MatchPhase.Farming && Participant.Core.IsActive && arena != null && !controller.LeftFarming(Participant) && controller.Farms(Participant))
            {
                area = Area(arena, ArenaWorld.Template);
                safePoint = arena.ToWorld(ArenaWorld.Template.ParticipantSpawn);
                foreach (var monster in controller.Runner?.AliveOn(Participant.Arena) ?? Enumerable.Empty<Spawning.SpawnedMonster>())
                {
                    var monsterBody = monster.Master
                        ? monster.Master.GetBody()
                        : null;
                    if (monsterBody && monsterBody.healthComponent.alive)
                    {
                        enemies.Add(monsterBody);
                    }
                }

                return Mode.Farm;
            }

            var hub = ArenaWorld.Hub;
            // Without a hub, the area is 1000 around the bot's own position, so KeepInside is
            // unlikely to trigger.
            area = hub != null
                ? Area(hub, ArenaWorld.HubTemplate)
                : new ArenaArea(Flat(transform.position), 1000);
            // IndexOf may return -1, and Max clamps that to spawn 0.
            safePoint = ArenaWorld.HubSpawn(Math.Max(0, controller.Registry?.IndexOf(Participant) ?? 0));
            return phase == MatchPhase.Preparation
                ? Mode.Lobby
                : Mode.Wait;
        }

        /// <summary>
        /// Farm and Duel are the only modes in which the brain decides and fights. Countdown only
        /// aims, and Lobby and Wait release all inputs.
        /// </summary>
        private enum Mode
        {
            Wait = 0,
            Lobby = 1,
            Farm = 2,
            Countdown = 3,
            Duel = 4
        }
    }
}
