/*
 * Holds the brain's frame-to-frame state and its movement helpers. Navigate steers toward a goal
 * through the game AI's broad navigation agent and local navigator. UpdateStuck escalates from
 * jump to sidestep to teleport, and KeepInside teleports a bot back into its area. Aim turns the
 * aim with target lead, random error and a turn-rate limit. OnNewBody and Unhook keep a single
 * skill-activation subscription on the current body, and OnSkillActivated records when each slot
 * was used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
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

namespace UltimateCombatArena.Bots
{
    internal sealed partial class BotBrain : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Seconds of accumulated stuck time before each recovery step.
        /// </summary>
        private const float StuckJumpAfter = 1f;
        private const float StuckSidestepAfter = 2.5f;
        private const float StuckTeleportAfter = 6.5f;
        private SettingsStore? _settings;
        private CharacterBody? _body;
        private RoR2.CharacterAI.BaseAI? _ai;
        private LocalNavigator? _local;
        /// <summary>
        /// Starts at 0, so the first frame of a fight decides at once.
        /// </summary>
        private float _decisionTimer;
        private float _strafeTimer;
        private CharacterBody? _target;
        private long? _targetId;
        private UnityEngine.Vector3 _lastTargetPosition;
        private Tactic _tactic;
        private SkillChoice? _choice;
        private SkillRule? _primaryRule;
        /// <summary>
        /// Set by Decide when the skill plan has a Start skill. Act clears it once that skill's
        /// sequence has begun.
        /// </summary>
        private bool _startPending;
        private PressSequence? _sequence;
        /// <summary>
        /// Jump state passed back into the game's jump helper on the next frame, so a jump in
        /// progress keeps its locked direction.
        /// </summary>
        private bool _isInJump;
        private UnityEngine.Vector3? _jumpLockedMove;
        /// <summary>
        /// Accumulates seconds while the bot pushes without moving, and drains at twice that rate
        /// otherwise.
        /// </summary>
        private float _stuck;
        private UnityEngine.Vector3? _sidestepGoal;
        private float _sidestepTimer;
        private float _dodgeTimer;
        private UnityEngine.Vector3 _dodgeDirection;
        private bool _dodgeNow;
        private double _threat;
        private bool _pressEquipment;
        /// <summary>
        /// Flips every frame while a tapped primary is used.
        /// </summary>
        private bool _tapPrimaryPhase;
        /// <summary>
        /// Time of the last skill activation, or of the last body change or watchdog press. Act's
        /// confirm watchdog reads it.
        /// </summary>
        private float _lastActivity;

        /// <summary>Steers toward the goal, through the next node of the game AI's navigation agent when
        /// it has one, and lets the local navigator decide on jumps along that path.</summary>
        private Vector3 Navigate(CharacterBody body, UnityEngine.Vector3 goal, float dt, out bool jump)
        {
            var position = body.footPosition;
            var remaining = goal - position;
            remaining.y = 0;
            jump = false;
            // Within 1.2 units, measured flat, the bot stands still rather than jittering around
            // the goal.
            if (remaining.magnitude < 1.2f)
            {
                Status.Navigation = "holding position";
                return UnityEngine.Vector3.zero;
            }

            var waypoint = goal;
            var agent = _ai
                ? _ai.broadNavigationAgent
                : RoR2.Navigation.BroadNavigationSystem.Agent.invalid;
            // Path following needs both a game AI and an agent attached to a navigation system.
            // Otherwise the goal is steered to directly.
            var pathed = _ai && agent.system != null;
            if (pathed)
            {
                agent.currentPosition = position;
                agent.goalPosition = goal;
                // The next path node when the agent has one, otherwise the goal itself.
                waypoint = agent.output.nextPosition.GetValueOrDefault(goal);
            }

            UnityEngine.Vector3 move;
            // Without a local navigator, the result is the flat unit direction to the waypoint.
            if (_local == null)
            {
                var plain = waypoint - position;
                plain.y = 0;
                return plain.normalized;
            }

            _local.targetPosition = waypoint;
            // The local navigator is told never to walk off a cliff edge.
            _local.allowWalkOffCliff = false;
            _local.Update(dt);
            move = _local.moveVector;
            Status.Navigation = (pathed
                ? "path"
                : "direct") +
                (_local.wasObstructedLastUpdate
                    ? ", obstructed"
                    : string.Empty);
            // Jumps along a path come from the game's own jump helper. While a jump is locked in,
            // its move vector replaces the navigator's.
            if (pathed && body.characterMotor)
            {
                var outputs = new RoR2.LocalNavigator.ModifyInputsForJumpIfNeccessaryArgs
                              {
                                  pathAgentOutput = agent.output, localNavigator = _local,
                                  bodyTransform = body.transform,
                                  characterMotor = body.characterMotor, characterBody = body, pressJump = false,
                                  isInJump = _isInJump, jumpLockedMoveVector = _jumpLockedMove
                              };
                RoR2.LocalNavigator.ModifyInputsForJumpIfNeccessary(ref outputs);
                jump |= outputs.pressJump;
                _isInJump = outputs.isInJump;
                _jumpLockedMove = outputs.jumpLockedMoveVector;
                if (_jumpLockedMove.HasValue)
                {
                    move = _jumpLockedMove.Value;
                }
            }

            return move;
        }

        /// <summary>
        /// Escalates while the bot pushes toward a distant goal without moving: a jump after one second,
        /// a sidestep after two and a half, and a teleport to the safe point after six and a half.
        /// </summary>
        private void UpdateStuck(CharacterBody body, UnityEngine.Vector3 move, UnityEngine.Vector3 goal, float dt,
            out bool jump, UnityEngine.Vector3 safePoint)
        {
            jump = false;
            var toGoal = goal - body.footPosition;
            toGoal.y = 0;
            var velocity = body.characterMotor != null
                ? body.characterMotor.velocity
                : UnityEngine.Vector3.zero;
            velocity.y = 0;
            // There is no stuck time when the move is weak (magnitude 0.5 or less), the goal is
            // within 2.5 units flat, or the body moves faster than 1.5 units/s. The stuck time
            // then drains at twice real time: 1.2 s stuck followed by 0.3 s moving leaves 0.6 s.
            if (move.sqrMagnitude <= 0.25f || toGoal.magnitude <= StuckSidestepAfter || velocity.magnitude > 1.5f)
            {
                _stuck = Math.Max(0, _stuck - dt * 2);
                return;
            }

            _stuck += dt;
            // From 1 s on, a jump is requested on every grounded frame.
            if (_stuck > StuckJumpAfter && body.characterMotor != null && body.characterMotor.isGrounded)
            {
                jump = true;
            }

            // Only one sidestep runs at a time. Each one flips the strafe side, aims 6 units to
            // the side of the goal direction and lasts 1.2 s.
            if (_stuck > StuckSidestepAfter && _sidestepGoal == null)
            {
                _strafeSign = -_strafeSign;
                var side = UnityEngine.Vector3.Cross(toGoal.normalized, UnityEngine.Vector3.up) * _strafeSign;
                _sidestepGoal = body.footPosition + side * 6f;
                _sidestepTimer = 1.2f;
                Status.Navigation = "stuck " + _stuck.ToString("0.0") + " s: sidestep";
            }

            // A teleport also resets the stuck time, so the escalation starts over.
            if (_stuck > StuckTeleportAfter)
            {
                Status.StuckRecoveries++;
                Log.Warning("[Bots] " + Participant.Core.DisplayName + " stuck for " + _stuck.ToString("0.0") +
                            " s at " + body.footPosition + " (goal " + goal + "); moved to a safe point.");
                Teleport(body, safePoint);
                _stuck = 0;
            }
        }

        /// <summary>
        /// Brings a bot that left its area sideways, or fell well below the safe point, back to the safe point.
        /// </summary>
        private bool KeepInside(CharacterBody body, ArenaArea area, UnityEngine.Vector3 safePoint)
        {
            var position = body.footPosition;
            // The bot is back-teleported when WallDistance drops below -6 or its feet drop more
            // than 15 below the safe point. For example, a safe point at y=10 triggers below y=-5.
            if (area.WallDistance(Flat(position)) >= -6 && position.y >= safePoint.y - 15)
            {
                return false;
            }

            Status.FallRecoveries++;
            Log.Warning("[Bots] " + Participant.Core.DisplayName + " left its area at " + position +
                        "; moved back to " + safePoint + ".");
            Teleport(body, safePoint);
            return true;
        }

        /// <summary>
        /// Lands 0.5 above the point and leaves minions where they are.
        /// </summary>
        private static void Teleport(CharacterBody body, UnityEngine.Vector3 point)
        {
            TeleportHelper.TeleportBody(new TeleportHelper.TeleportBodyArgs
                                        {
                                            body = body, targetPosition = point + UnityEngine.Vector3.up * 0.5f,
                                            targetRotation = body.transform.rotation, forceOutOfVehicle = true,
                                            teleportMinions = false
                                        });
        }

        private void Aim(CharacterBody body, float dt)
        {
            // Without a live target the aim keeps its last direction.
            if (_target == null || !_target)
            {
                return;
            }

            var feet = _sequence?.Rule.AimAtFeet == true;
            var looksAway = _sequence != null &&
                              (_sequence.Rule.Role == SkillRole.Escape ||
                               _sequence.Rule.Role == SkillRole.Mobility && _tactic == Tactic.Retreat);
            var aimOrigin = body.inputBank.aimOrigin;
            var targetPoint = feet
                ? _target.footPosition
                : _target.corePosition;
            var velocity = _target.characterMotor
                ? _target.characterMotor.velocity
                : UnityEngine.Vector3.zero;
            // Lead time is distance/80, clamped to at most 0.5 s and scaled by Prediction. At 20
            // units it is 0.25 s times Prediction; from 40 units on it is 0.5 s times Prediction.
            var lead = Mathf.Clamp(Vector3.Distance(aimOrigin, targetPoint) / 80f, 0, 0.5f) * (float)Tuning.Prediction;
            var desired = (targetPoint + velocity * lead - aimOrigin).normalized;
            // A normalized zero vector stays zero, so this returns when the aim origin is on the
            // aim point.
            if (desired.sqrMagnitude < 0.0001f)
            {
                return;
            }

            if (looksAway)
            {
                // Movement skills, and control skills while fleeing, go where the bot looks, so it looks
                // flat away from the target.
                desired = body.footPosition - _target.footPosition;
                desired.y = 0;
                desired = desired.sqrMagnitude > 0.01f
                    ? desired.normalized
                    : body.transform.forward;
            }
            else
            {
                // The random error is applied in the aim's own frame, so it tilts the aim by the
                // rolled angle around the target direction.
                desired = Quaternion.LookRotation(desired) * _aimError * UnityEngine.Vector3.forward;
            }

            // The turn rate falls with slower reactions: 1200°/s at 0 s, 750°/s at 0.3 s, and
            // 300°/s from 0.6 s on.
            var maximumDegreesPerSecond = 300f + 900f * (1 - Mathf.Clamp01((float)Tuning.ReactionSeconds / 0.6f));
            _aim = Vector3.RotateTowards(
                    _aim.sqrMagnitude > 0.01f
                        ? _aim
                        : body.transform.forward, desired, maximumDegreesPerSecond * Mathf.Deg2Rad * dt, 0)
                .normalized;
        }

        private void OnNewBody(CharacterBody body)
        {
            // The hook on the old body is removed first, so no body is ever subscribed twice and
            // no use is counted twice.
            Unhook();
            _body = body;
            _body.onSkillActivatedServer += OnSkillActivated;
            _aim = body.transform.forward;
            _sequence = null;
            _lastActivity = Time.time;
            _stuck = 0;
            _isInJump = false;
            _jumpLockedMove = null;
            _local?.SetBody(body);
            // The navigation agent is configured from the new body, so path-following works with a
            // fresh body after a respawn.
            if (_ai)
            {
                // The game AI itself stays switched off; its navigation agent keeps computing the path
                // the brain follows.
                var agent = _ai.broadNavigationAgent;
                if (agent.system != null)
                {
                    agent.ConfigureFromBody(body);
                    agent.enabled = true;
                }
            }
        }

        private void Unhook()
        {
            if (_body != null && _body)
            {
                _body.onSkillActivatedServer -= OnSkillActivated;
            }

            _body = null;
        }

        /// <summary>
        /// Runs only for the body the brain last hooked, and only on the server.
        /// </summary>
        private void OnSkillActivated(GenericSkill skill)
        {
            if (_body == null || !_body || !_body.skillLocator)
            {
                return;
            }

            var slot = _body.skillLocator.FindSkillSlot(skill);
            // Only slots 0 to 3 are counted. The cast relies on SkillSlotKind's first four values
            // matching the locator's slot order.
            if ((int)slot < 0 || (int)slot > 3)
            {
                return;
            }

            var kind = (SkillSlotKind)slot;
            _lastUse[kind] = Time.time;
            _lastActivity = Time.time;
            // Missing counts start at 0.
            Status.Uses.TryGetValue(kind, out var counted);
            Status.Uses[kind] = counted + 1;
        }

        private static GenericSkill? Slot(SkillLocator locator, SkillSlotKind slot)
        {
            // Any value past Utility maps to the special slot.
            return slot switch
            {
                SkillSlotKind.Primary => locator.primary,
                SkillSlotKind.Secondary => locator.secondary,
                SkillSlotKind.Utility => locator.utility,
                _ => locator.special
            };
        }

        private static ArenaArea Area(ArenaInstance arena, ArenaTemplate template)
        {
            // The area is centred on the arena's origin on the flat plane, with half the
            // template's X size as its extent.
            return new ArenaArea(Flat(arena.Origin), template.SizeX / 2d);
        }

        /// <summary>
        /// Drops the height; x and z become the planar coordinates.
        /// </summary>
        private static Planar Flat(UnityEngine.Vector3 point)
        {
            return new Planar(point.x, point.z);
        }
    }
}
