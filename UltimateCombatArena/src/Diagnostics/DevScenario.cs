/*
 * Drives a running arena match from coroutines on a MonoBehaviour and reports each observed
 * condition through Check, Fail and Line, taking screenshots with Capture. BarrierCheck moves a
 * body around one arena with MoveBody and LookAlong, reads the glow counters of ArenaBarrierGlow
 * and probes the barriers with a raycast and a forced push. BotRoutine waits for the match,
 * presses ready, then walks each round through BotFarming, BotLobby and BotDuel until the match is
 * decided, and finally waits for the run to end and the pregame lobby to return. PlayerDeathOnFarm
 * kills the player during farming and checks its lives, compensation, respawn and farm HUD. The
 * fields carry state shared between these coroutines, such as _player, which BotRoutine sets and
 * the duel and death checks read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.CharacterAI;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Bots;
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Core.Bots;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Rounds;
using UltimateCombatArena.Match;
using UltimateCombatArena.Networking;
using UltimateCombatArena.Spawning;
using UltimateCombatArena.UI;
using UnityEngine;

namespace UltimateCombatArena.Diagnostics
{
    /// <summary>
    /// Development scenarios that drive a match and check its behaviour.
    /// </summary>
    internal sealed partial class DevScenario : MonoBehaviour
    {
        /// <summary>Active seconds below which a duel skips the two-slot check.</summary>
        private const float ShortDuelSeconds = 4f;
        /// <summary>
        /// Serves as the timeout, in seconds, for the waits on match over and results after each
        /// duel and at the end of the match.
        /// </summary>
        private const float ShortFarmSeconds = 20f;
        private bool _botTest;
        private const int CeremonyBots = 5;
        private const int LongMatchRounds = 8;
        private bool _ceremonyTest;
        private MatchParticipant _restoreTarget;
        private MatchParticipant _eliminatedPlayer;
        private const float StepTimeout = 180f;
        private const float Round2ObserveSeconds = 6f;
        private const float KillAtSecond = 25f;
        private const int KillsToMake = 4;
        private const float SampleInterval = 0.5f;
        /// <summary>
        /// Serves as a 15-second timeout for the wait on PreGameController and for leaving
        /// DuelResults after a duel.
        /// </summary>
        private const float TeleportThreshold = 15f;

        private Step _step;
        private float _stepTime;
        private float _sampleTimer;
        private bool _killsDone;
        private bool _quitWhenDone;
        private MatchParticipant _player;
        private long _goldAtStart;
        private ulong _xpAtStart;
        private int _targetSamples;
        private int _monsterSamples;
        private ulong _round1Checksum;

        private ShopCheck _shopCheck;
        private bool _duelTest;
        private bool _bodyChosen;
        private int _ownDuels;
        private float _hpBeforeDuel;
        private int _watchedDuels;
        private long _betGoldBefore;
        private DuelPair? _betOn;
        private ParticipantId? _watchWinner;
        private long _legendaryExpected;
        private bool _farmingBuyTried;
        private bool _farmHudChecked;
        private bool _firstWaveChecked;
        private bool _lateBodyFarmChecked;
        private Vector3? _sceneSpawn;
        private float _nextIntroSkip;
        private bool _introSkipReported;

        private bool _menuTest;
        private int _clicks;
        private int _missedRaycasts;

        private const float MultiplayerTimeout = 540f;
        private MultiplayerRole _mpRole;
        private bool _mpBaseline;
        private float _mpBodiesTime;
        private MpStep _mpStep;
        private float _mpTime;
        private float _mpPhaseTime;
        private int _mpConnectTries;
        private bool _mpWasInRun;
        private bool _mpKilled;
        private bool _mpLobbyAnnounced;
        private float _mpBothInLobby;
        private string _mpBannedBody;
        private bool _mpBanChecked;
        private bool _mpRosterChecked;

        private const float ProbeEverySeconds = 0.5f;
        private const float ProbeFarClip = 140f;
        private const int ProbeWidth = 192;
        private const int ProbeHeight = 108;
        private bool _recording;
        private int _probes;
        private RenderTexture _probeTarget;
        private Texture2D _probeRead;
        private Camera _probeCamera;

        /// <summary>Stages of the single-player scenarios; the first is where every scenario starts.</summary>
        private enum Step
        {
            WaitTitle,
            WaitLobby,
            OpeningLobby,
            Duel,
            WaitFarming,
            Measure,
            Lobby,
            WaitRound2,
            EndRun,
            Done
        }

        /// <summary>Stages of the two-instance multiplayer scenario; the first is where it starts.</summary>
        private enum MpStep
        {
            Title,
            Lobby,
            Match
        }

        /// <summary>Which side of a two-instance multiplayer test this game is, if any.</summary>
        internal enum MultiplayerRole
        {
            None,
            Host,
            Client
        }

        #region Barriers

        /// <summary>
        /// Standing next to an arena's invisible barrier makes it glow; away from the walls it stays invisible,
        /// a shot over the stone wall passes it, and a body pushed outward above the stone wall stops at it.
        /// </summary>
        private System.Collections.IEnumerator BarrierCheck(CharacterBody body, ArenaInstance arena, ArenaTemplate template,
            string label, string screenshot)
        {
            // The barrier plane sits at origin.x + half; with SizeX 60, half is 30, and every x
            // position below is measured against that.
            float half = (float)template.SizeX / 2f;
            float wall = (float)template.WallHeight;
            // The starting foot position, so the body can be returned there once all probes are
            // done.
            Vector3 back = body.footPosition;

            // The barriers: four boxes named so, on the character-only layer, 300 m high.
            List<BoxCollider> barriers = arena.Root.GetComponentsInChildren<BoxCollider>()
                .Where(b => b.name.StartsWith("Barrier", StringComparison.Ordinal)).ToList();
            // Passes only with exactly four matching boxes whose top lies within 0.01 m of
            // origin.y + 300.
            Check(barriers.Count == 4 && barriers.All(b =>
                    b.gameObject.layer == LayerIndex.collideWithCharacterHullOnly.intVal
                    && Mathf.Abs(b.bounds.max.y - arena.Origin.y - 300f) < 0.01f),
                $"{label}: {barriers.Count} invisible barriers, 300 m high, on the character-only layer " +
                $"(stone walls {wall} m)");

            // Stand next to the barrier, at stone height when the walls are stone. Verify the glow at
            // that spot and screenshot it.
            float height = wall > 4f ? wall + 1.5f : 0.3f;
            // Puts the body's edge 1.2 m inside the barrier, at stone height plus 1.5 m when walls
            // are over 4 m, otherwise 0.3 m up; with half 30 and radius 0.5 the centre sits at x
            // 28.3 and the edge at 28.8.
            Vector3 besideBarrier = arena.Origin + new Vector3(half - body.radius - 1.2f, height, 0f);
            MoveBody(body, besideBarrier);
            // Points the camera outward along +x and upward, so the screenshot faces the glowing
            // patch.
            LookAlong(new Vector3(1f, 0.45f, 0.35f));
            float hold = Time.time + 0.8f;
            // Holds for 0.8 s of game time, ending early if the body or its motor is destroyed.
            while (Time.time < hold && body && body.characterMotor)
            {
                // Above stone walls, the velocity is zeroed every fixed step so the body hovers at
                // the barrier instead of falling; on low walls it is left as it is.
                body.characterMotor.velocity = wall > 4f ? Vector3.zero : body.characterMotor.velocity;
                yield return new WaitForFixedUpdate();
            }
            // The glow is read only after the hold, from the static values ArenaBarrierGlow last
            // recorded.
            float glow = ArenaBarrierGlow.LastAlpha;
            int patches = ArenaBarrierGlow.PatchesShown;
            // Needs at least one patch shown and an alpha above 0.3.
            Check(patches >= 1 && glow > 0.3f,
                $"{label}: next to the barrier it glows ({patches} patch, brightness {glow:0.00})");
            yield return Capture(screenshot);

            // Away from every wall nothing may glow.
            MoveBody(body, arena.Origin + new Vector3(0f, 0.3f, half * 0.4f));
            // Waits in real time, so the patch count is read 0.4 s later whatever Time.timeScale
            // is.
            yield return new WaitForSecondsRealtime(0.4f);
            Check(ArenaBarrierGlow.PatchesShown == 0, $"{label}: far from the walls the barriers are invisible " +
                $"({ArenaBarrierGlow.PatchesShown} patches)");

            // A shot over the stone wall must not stop at it: the barrier is character-layer only.
            bool hit = Physics.Raycast(arena.Origin + new Vector3(half - 3f, wall + 5f, 0f), Vector3.right, 30f,
                LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore);
            // The ray starts 3 m inside the barrier and 5 m above the wall and runs 30 m along +x
            // with the bullet mask, ignoring triggers; with half 30 it crosses the barrier at x 30
            // and must hit nothing.
            Check(!hit, label + ": a shot over the stone wall flies through the barrier");

            // Pushed outward above the stone wall, the body must stop at the barrier.
            MoveBody(body, arena.Origin + new Vector3(half - 4f, wall + 3f, 0f));
            // One fixed step lets the teleport settle before the push starts.
            yield return new WaitForFixedUpdate();
            // Starts at MinValue so the first sample always replaces it.
            float farthest = float.MinValue;
            float until = Time.time + 2f;
            while (Time.time < until && body && body.characterMotor)
            {
                // The outward and slightly upward velocity is set again every fixed step, so
                // gravity and contacts cannot end the push before the 2 s are up.
                body.characterMotor.velocity = new Vector3(45f, 6f, 0f);
                // Keeps the greatest centre x reached, relative to the arena origin.
                farthest = Mathf.Max(farthest, body.transform.position.x - arena.Origin.x);
                yield return new WaitForFixedUpdate();
            }
            // The body's outer edge may pass the barrier by at most 0.15 m, and the centre must
            // have got beyond its start at half - 4; with half 30 and radius 0.5, a farthest of
            // 29.5 passes (edge at 30.0) and 26 or less fails as no movement.
            Check(body && farthest + body.radius <= half + 0.15f && farthest > half - 4f,
                $"{label}: pushed outward at 45 m/s above the stone wall for 2 s, the body stopped " +
                $"{half - farthest:0.00} m from the barrier " +
                $"(centre at {farthest:0.00} m, barrier at {half} m, radius {body.radius:0.00})");
            // Returns the body to where it stood when the check began.
            MoveBody(body, back);
            yield return new WaitForSecondsRealtime(1f);
        }

        /// <summary>Teleports a body to a position, stopping its motor first.</summary>
        private static void MoveBody(CharacterBody body, Vector3 position)
        {
            // A body without a motor is teleported without having its velocity cleared.
            if (body.characterMotor)
            {
                body.characterMotor.velocity = Vector3.zero;
            }
            // Also pulls the body out of any vehicle before moving it.
            TeleportHelper.TeleportBody(new TeleportHelper.TeleportBodyArgs
            {
                body = body, targetPosition = position, targetRotation = Quaternion.identity, forceOutOfVehicle = true
            });
        }

        /// <summary>Aims the local camera along a direction.</summary>
        private static void LookAlong(Vector3 direction)
        {
            // Without a local user or camera rig, every later step is skipped and nothing happens.
            CameraRigController rig = LocalUserManager.GetFirstLocalUser()?.cameraRigController;
            object instance = rig != null ? rig.cameraMode?.DebugGetInstanceData(rig) : null;
            // The aiming method is found by reflection, public or not; if the camera mode's
            // instance data lacks it, the call is silently skipped.
            instance?.GetType()
                .GetMethod("SetPitchYawFromLookVector", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(instance, new object[] { direction.normalized });
        }
        #endregion

        #region Bots

        /// <summary>
        /// The bots end to end: the bots join the opening lobby with their own brains and the game AI off,
        /// the player's ready starts the match, each round plays farming, lobby and duel, and after the
        /// match results the run ends and the lobby returns with the UCA mode.
        /// </summary>
        private System.Collections.IEnumerator BotRoutine(ShopCheck state)
        {
            // Waits up to 90 s for the opening lobby of a match whose round limit reads
            // LongMatchRounds (8); the null checks below catch a match that never got going.
            yield return WaitFor(() => UcaMatchController.Instance?.Settings.Get(UcaSettings.General.MaxRounds) == LongMatchRounds
                && UcaMatchController.Instance.Phase == MatchPhase.Preparation, 90f);
            UcaMatchController controller = UcaMatchController.Instance;
            // Any missing piece fails the scenario and sets Done, so whoever waits on the shared
            // state stops waiting.
            if (controller?.Duels == null || controller.Registry == null || controller.Rewards == null)
            {
                Fail("the opening lobby never started");
                state.Done = true;
                yield break;
            }
            // The first human is the player under test; First throws if the registry has none.
            _player = controller.Registry.Humans.First();
            var bots = controller.Registry.Bots.ToList();
            // Exactly three bots are expected.
            Check(bots.Count == 3,
                "3 bots in the match: " + string.Join(", ", bots.Select(b => $"{b.Core.DisplayName} = {b.Bot}")));
            // Both name lists are sorted before comparing, so join order does not matter; a bot
            // without a body prefab counts as "?".
            Check(bots.Select(p => p.Master.bodyPrefab ? p.Master.bodyPrefab.name : "?")
                    .OrderBy(n => n).SequenceEqual(BotBodies.OrderBy(n => n)),
                "requested survivors: " + string.Join(", ", bots.Select(p => p.Body ? p.Body.name : "no body")));
            foreach (MatchParticipant bot in bots)
            {
                BotBrain brain = bot.Master.GetComponent<BotBrain>();
                // Null AI components count as switched off.
                bool gameAiOff = bot.Master.AiComponents.All(ai => ai == null || !ai.enabled);
                Check(brain != null && gameAiOff && bot.Master.teamIndex == TeamIndex.Player
                        && bot.Body && ArenaWorld.IsInHub(bot.Body.footPosition),
                    $"{bot.Core.DisplayName}: own brain {(brain != null ? "yes" : "NO")}, game AI off {(gameAiOff ? "yes" : "NO")}, team {bot.Master.teamIndex}, in the hub, arena {bot.Arena}");
            }
            CheckBotStrength(controller, bots);

            // Count monster rewards per participant.
            controller.Rewards.MonsterRewarded += (p, m, gold) =>
            {
                _botKills.TryGetValue(p, out int n);
                _botKills[p] = n + 1;
            };

            // The player readies up: the opening lobby must end on that single press (bots are ready already).
            yield return new WaitForSecondsRealtime(1.5f);
            // One press after 1.5 s; the bots are expected to be ready already.
            ShopMenu.ToggleReady();
            yield return WaitFor(() => controller.Phase != MatchPhase.Preparation, 5f);
            Check(controller.Phase != MatchPhase.Preparation,
                $"the player's ready ended the opening lobby (bots do not block it): phase {controller.Phase}");

            // Round by round: farming, the lobby, then the duel.
            int lastRound = 0;
            // Plays at most six rounds, fewer if Done is set elsewhere or a break below fires.
            for (int round = 1; round <= 6 && !state.Done; round++)
            {
                // A copy for the lambda: the for variable is shared across iterations, so a
                // closure over round would see later increments.
                int r = round;
                // Waits up to 30 s for this round's farming.
                yield return WaitFor(() => controller.Phase == MatchPhase.Farming && controller.Round == r, 30f);
                if (controller.Phase != MatchPhase.Farming)
                {
                    Fail($"round {r}: farming did not start (phase {controller.Phase})");
                    break;
                }
                // Round-restore checks run once, at the start of round 2's farming.
                if (r == 2)
                {
                    CheckRoundRestore();
                }
                yield return BotFarming(controller, r);

                // Records the last round that reached farming, for the final report.
                lastRound = r;
                // A match decided during farming skips the lobby and duel of this round.
                if (controller.IsMatchOver)
                {
                    // The match was decided on the farm: no lobby wait.
                    yield return WaitFor(() => controller.Phase == MatchPhase.MatchEnding
                            || controller.Phase == MatchPhase.MatchResults, 5f);
                    Check(controller.Phase == MatchPhase.MatchEnding || controller.Phase == MatchPhase.MatchResults,
                        $"round {r}: the match was decided on the farm — no lobby wait, phase {controller.Phase}");
                    break;
                }

                yield return BotLobby(controller, r);
                if (r == 1)
                {
                    // Runs as its own coroutine next to the rest of the loop, started only after
                    // round 1's lobby.
                    StartCoroutine(CheckDuelRestore(controller));
                }

                // Bots ready up instantly, so the lobby always waits for one human readiness signal.
                ShopMenu.ToggleReady();
                yield return BotDuel(controller, r);
                // Used-up items are handed out once, after round 1's duel and before round 2 starts.
                if (r == 1 && !controller.IsMatchOver)
                {
                    GiveUsedUpItems(controller);
                }
                // Waits up to ShortFarmSeconds for the match to end; if it goes on, the loop moves
                // to the next round's farming wait.
                yield return WaitFor(() => controller.Phase == MatchPhase.MatchEnding
                    || controller.Phase == MatchPhase.MatchResults, ShortFarmSeconds);
                if (controller.IsMatchOver)
                {
                    break;
                }
            }

            // A failed round still reaches these final checks after the break.
            yield return WaitFor(() => controller.Phase == MatchPhase.MatchResults, ShortFarmSeconds);
            Check(controller.IsMatchOver && controller.Duels.Match.Winner != null,
                $"match over, winner: {controller.Duels.Match.Winner?.DisplayName ?? "none"} after {lastRound} rounds");
            Line("bot diagnostics at the end of the match (uca_bots):");
            // The bot report is split into lines, blank ones dropped, each indented for the log.
            foreach (string diag in Reports.Bots().Split('\n')
                         .Where(l => l.Trim().Length > 0))
            {
                Line("    " + diag.TrimEnd());
            }
            yield return Capture("12-match-results");

            // After the results the run ends by itself and the lobby returns.
            yield return WaitFor(() => !Run.instance, 30f);
            yield return WaitFor(() => PreGameController.instance, TeleportThreshold);
            // The pregame lobby must report the game mode named UcaRun.
            Check(!Run.instance && PreGameController.instance
                    && GameModeCatalog.GetGameModeName(PreGameController.instance.gameModeIndex) == "UcaRun",
                "after the final screen the run ended by itself; back in the lobby with the UCA mode");
            // Done is set on both ends of the routine, failure at the start and completion here.
            state.Done = true;
        }

        /// <summary>
        /// The bot duel, observed from the server and the player's HUD: the phases seen on the way to the
        /// fight, the bot duelists' skill casts from their skill-slot counters, and the duelists' health.
        /// </summary>
        private System.Collections.IEnumerator BotDuel(UcaMatchController c, int round)
        {
            // Wait for the countdown or the fight, recording every phase seen on the way.
            float waitStart = Time.realtimeSinceStartup;
            // Starts with the current phase and appends only on change, giving a trail such as
            // Lobby > DuelCountdown for the failure message.
            var seen = new List<MatchPhase> { c.Phase };
            yield return WaitFor(() =>
            {
                if (seen[seen.Count - 1] != c.Phase)
                {
                    seen.Add(c.Phase);
                }
                return c.Phase == MatchPhase.DuelCountdown || c.Phase == MatchPhase.DuelActive;
            }, 30f);
            // Null duelists mean no duel started within the 30 s.
            Duelist a = c.Duels.A, b = c.Duels.B;
            if (a == null || b == null)
            {
                Fail($"round {round}: no duel started (phases seen: {string.Join(" > ", seen)}; " +
                    $"waited {Time.realtimeSinceStartup - waitStart:0.0} s)");
                yield break;
            }
            // Reference comparison with the participant chosen in BotRoutine.
            bool playerFights = a.Participant == _player || b.Participant == _player;
            CharacterBody playerBody = playerFights ? _player.Body : null;
            // Checks both for null and for a destroyed Unity object.
            if (playerBody != null && playerBody)
            {
                // Observation, not immortality: the player can lose its duel.
                playerBody.healthComponent.godMode = false;
            }
            // Only bot duelists are scored; their skill-use counters are snapshotted before the
            // fight so later deltas cover only this duel.
            var fighters = new[] { a, b }.Where(d => d.Participant.IsBot).ToList();
            var usesBefore = fighters.ToDictionary(d => d.Participant, d => Uses(d.Participant));
            Line($"     round {round} duel: {a.Participant.Core.DisplayName} vs {b.Participant.Core.DisplayName}" +
                (playerFights ? " (the player stays passive)" : string.Empty));
            // Waits up to 10 s for the countdown to turn into the fight.
            yield return WaitFor(() => c.Phase == MatchPhase.DuelActive, 10f);

            // Six seconds of observation with nothing pressed; a player who does not fight spectates the duel.
            if (!playerFights)
            {
                // A player outside the duel is moved to spectating it.
                DuelSpectator.Cycle();
            }
            // Health fractions at the start of the fight, for the health line logged after it.
            float healthA0 = a.HealthFraction, healthB0 = b.HealthFraction;
            float activeStart = Time.realtimeSinceStartup;
            // -1 marks that the fight has not yet been seen to end during the 6 s window.
            float activeEnd = -1f;
            float watchUntil = activeStart + 6f;
            // Polls every frame in real time for 6 s, recording the first moment the phase leaves
            // DuelActive.
            while (Time.realtimeSinceStartup < watchUntil)
            {
                if (activeEnd < 0f && c.Phase != MatchPhase.DuelActive)
                {
                    activeEnd = Time.realtimeSinceStartup;
                }
                yield return null;
            }
            // Screenshots only for rounds 1 and 2.
            if (round <= 2)
            {
                yield return Capture(round == 1 ? "17-bot-duel" : "18-bot-duel");
            }
            // Waits up to 60 s for the fight to finish.
            yield return WaitFor(() => c.Phase != MatchPhase.DuelActive, 60f);
            // A fight that ended inside the window is measured to that moment, for example 2.5 s;
            // a longer fight is measured up to now, after the 60 s wait.
            float activeSeconds = (activeEnd < 0f ? Time.realtimeSinceStartup : activeEnd) - activeStart;
            if (DuelSpectator.Watching != 0)
            {
                DuelSpectator.Cycle();
                DuelSpectator.Cycle();
            }

            // The client-side duel state supplies the final health; if it is null, -1 is logged.
            DuelStateMessage duel = ClientDuelState.Duel;
            // The last history entry is this duel's record; none means the duel was never
            // recorded.
            var last = c.Duels.Match.History.LastOrDefault();
            Check(last != null, $"round {round} duel finished: {last?.Outcome}");

            // Each bot duelist must have used at least two skill slots; a duel shorter than
            // ShortDuelSeconds only needs one bot duelist that attacked at all.
            bool decisiveDuel = activeSeconds >= ShortDuelSeconds;
            int duelistsWithUse = 0;
            foreach (Duelist d in fighters)
            {
                // Slots counts the skill slots whose counter rose during the duel.
                var delta = Diff(Uses(d.Participant), usesBefore[d.Participant]);
                int slots = delta.Count(kv => kv.Value > 0);
                duelistsWithUse += slots > 0 ? 1 : 0;
                string detail = $"round {round} duel: {d.Participant.Core.DisplayName} used {slots} skill slots in {activeSeconds:0.0} s: " +
                    $"{string.Join(", ", delta.Select(kv => $"{kv.Key} {kv.Value}"))}";
                if (decisiveDuel)
                {
                    Check(slots >= 2, detail);
                }
                else
                {
                    Line("     " + detail + " (short duel: the 2-slot check is skipped)");
                }
            }
            // The short-duel fallback runs only when at least one bot fought.
            if (!decisiveDuel && fighters.Count > 0)
            {
                Check(duelistsWithUse >= 1,
                    $"round {round} duel: the duel lasted {activeSeconds:0.0} s, a bot duelist attacked ({duelistsWithUse})");
            }

            Line($"     duel health: {a.Participant.Core.DisplayName} {healthA0:0.00} -> {(duel != null ? duel.HealthA : -1f):0.00}, " +
                $"{b.Participant.Core.DisplayName} {healthB0:0.00} -> {(duel != null ? duel.HealthB : -1f):0.00}");

            if (playerFights)
            {
                yield return new WaitForSecondsRealtime(3f);
                // Checked 3 s after the fight, while the player may have lost.
                Check(Run.instance && !Run.instance.isGameOverServer && !GameOverController.instance,
                    "the player lost its duel to a bot: no vanilla game over, the match goes on");
            }
            // Waits up to 15 s for the duel-results phase to end before the caller goes on.
            yield return WaitFor(() => c.Phase != MatchPhase.DuelResults, TeleportThreshold);
        }

        /// <summary>
        /// A death on the farm: the run stays up, the player loses a life, is compensated, respawns in the
        /// lobby and the farm HUD shows the dead state with the compensation.
        /// </summary>
        private System.Collections.IEnumerator PlayerDeathOnFarm(UcaMatchController c)
        {
            // Let the round run for a while before the lethal hit.
            yield return new WaitForSecondsRealtime(8f);
            // The body is taken after 8 s of farming, so the round has real farmed gold and xp.
            CharacterBody playerBody = _player.Body;
            // Fails when the body is null or destroyed, or the round has left farming.
            if (playerBody == null || !playerBody || c.Phase != MatchPhase.Farming)
            {
                Fail("player death on the farm: no body to test with");
                yield break;
            }
            // Lives, farmed amounts, balance and experience are snapshotted before the death so
            // the compensation can be compared against them.
            int livesBefore = _player.Core.Lives;
            long farmedGold = c.Rewards.RoundFarmedGold(_player);
            long farmedXp = c.Rewards.RoundFarmedXp(_player);
            long goldBefore = c.Rewards.Ledger.GetBalance(_player.Id);
            ulong xpBefore = _player.Experience;
            // God mode is cleared before the kill and set back on at the end of the routine.
            playerBody.healthComponent.godMode = false;
            playerBody.healthComponent.Suicide();
            // Waits up to 3 s for the player to be marked out of farming.
            yield return WaitFor(() => c.IsOutOfFarming(_player), 3f);
            CheckFarmDeathCompensation(c, farmedGold, farmedXp, goldBefore, xpBefore);
            yield return new WaitForSecondsRealtime(2.5f);
            Check(Run.instance && !Run.instance.isGameOverServer && !GameOverController.instance,
                "the only player died while farming: no vanilla game over (checked 2.5 s after the death)");
            // Lives must drop by exactly one and the player's arena be retired with no monster
            // alive on it; a null Runner fails the check.
            Check(c.IsOutOfFarming(_player) && _player.Core.Lives == livesBefore - 1
                    && c.Runner != null && c.Runner.IsRetired(_player.Arena) && !c.Runner.AliveOn(_player.Arena).Any(),
                $"death on the farm: out of this round's farming, lives {livesBefore} -> {_player.Core.Lives}, " +
                "the arena's monsters removed");

            // The player respawns in the lobby.
            yield return WaitFor(() => _player.Body && _player.Body.healthComponent.alive, 8f);
            // This body is kept for the HUD checks and for restoring god mode at the end.
            CharacterBody again = _player.Body;
            Check(again != null && again && ArenaWorld.IsInHub(again.footPosition),
                "the player came back in the lobby, not on the arena");

            // The HUD's dead-player line, synchronized through the farming status.
            yield return new WaitForSecondsRealtime(0.6f);
            // The farm status comes from the synchronized client state; the check expects state 2
            // and a visible farm HUD.
            FarmStatusMessage status = ClientDuelState.Farm;
            Check(status != null && status.State == 2
                    && FarmHud.Visible,
                $"farm HUD for the dead player: state {status?.State}, '{FarmHud.Text}'");
            // The return value is not checked; the out values are compared with the status
            // message, and the gold is looked for in the HUD subtext in invariant-culture form, so
            // 150 must appear as "150".
            c.TryGetFarmCompensation(_player, out FarmDeathCompensation deathCompensation, out long compensationGold);
            Check(status != null && status.CompensationGold == compensationGold
                    && status.CompensationXp == deathCompensation.Xp
                    && FarmHud.SubText.Contains(compensationGold.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                $"the farm HUD shows the compensation: +{status?.CompensationGold} gold, " +
                $"+{status?.CompensationXp} xp in '{FarmHud.SubText}'");
            yield return Capture("40-farm-death-compensation");

            // Watch the rest of the farming.
            yield return WatchFarm(c);
            // The respawned body may have been destroyed while the farm was watched, hence the
            // check before touching it.
            if (again != null && again)
            {
                again.healthComponent.godMode = true;
            }
        }
        #endregion
    }
}
