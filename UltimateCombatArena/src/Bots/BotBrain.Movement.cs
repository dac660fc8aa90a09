/*
 * Runs every frame after the mode is known and turns the stored decisions into inputs. Skill
 * buttons come from the current PressSequence and the primary rule. The movement goal comes from
 * the tactic and can be overridden by a dodge and then by a sidestep. Navigation, stuck recovery
 * and aiming run next, and every input is written to the body's input bank at the end.
 */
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
        private void Act(CharacterBody body, float dt, Mode mode, ArenaArea area, UnityEngine.Vector3 safePoint)
        {
            var input = body.inputBank;
            // All buttons start released each frame and are only ever ORed on, so several sources
            // can press the same button.
            var s1 = false;
            var s2 = false;
            var s3 = false;
            var s4 = false;
            var jump = false;
            var sprint = false;
            var move = UnityEngine.Vector3.zero;
            var footPosition = body.footPosition;

            var allowAction = mode switch
            {
                Mode.Farm or Mode.Duel => true,
                _ => false
            };
            // Outside Farm and Duel, a sequence already under way is still stepped until done, so
            // its press pattern runs to its end. No new sequence starts there.
            if (!allowAction && _sequence != null)
            {
                var pressed = _sequence.Step(dt);
                Press(_sequence.Slot, pressed.Press, ref s1, ref s2, ref s3, ref s4);
                s1 |= pressed.Release;
                if (pressed.Ended)
                {
                    _sequence = null;
                }
            }

            if (mode == Mode.Farm || mode == Mode.Duel)
            {
                // A hold-until-confirmed skill with no activity for three seconds gets a primary press
                // that confirms it.
                if (_sequence == null && _target != null && Time.time - _lastActivity > 3f && HasConfirmSkill(body))
                {
                    s1 = true;
                    _lastActivity = Time.time;
                    Status.ConfirmWatchdog++;
                }

                // A decided Start skill waits until no sequence is running. Its pending flag stays
                // set until the sequence is created.
                if (_sequence == null && _startPending)
                {
                    if (_choice?.Start != null)
                    {
                        _sequence = new PressSequence(_choice.Start.Slot, _choice.Start.Rule);
                        _startPending = false;
                    }
                }

                var usePrimary = _choice != null && _choice.UsePrimary;
                if (_sequence != null)
                {
                    var pressed = _sequence.Step(dt);
                    Press(_sequence.Slot, pressed.Press, ref s1, ref s2, ref s3, ref s4);
                    s1 |= pressed.Release;
                    // The primary is not added while the sequence runs on the primary slot itself
                    // or in a hold-until mode. There, primary presses come only from the
                    // sequence's own aim output.
                    usePrimary &= _sequence.Slot != SkillSlotKind.Primary &&
                                  _sequence.Rule.Press != PressMode.HoldConfirm &&
                                  _sequence.Rule.Press != PressMode.Confirm;
                    if (pressed.Ended)
                    {
                        _sequence = null;
                    }
                }

                // A primary that must be tapped is pressed every other frame instead of held.
                if (usePrimary)
                {
                    // A tapped primary alternates pressed and released on each frame: on, off, on
                    // and so on. Any other primary is held.
                    var mash = _primaryRule?.Press == PressMode.Tap || PrimaryNeedsTaps(body);
                    _tapPrimaryPhase = !_tapPrimaryPhase;
                    s1 |= !mash || _tapPrimaryPhase;
                }

                var goal = footPosition;
                if (_target != null && _target)
                {
                    // The plan works on the flat plane. Its height is taken from the bot's own
                    // feet.
                    var plan = BotMovement.Goal(_tactic, Flat(footPosition), Flat(_target.footPosition),
                        Profile.PreferredMin, Profile.PreferredMax, _strafeSign, area, Profile.Style);
                    goal = new UnityEngine.Vector3((float)plan.X, footPosition.y, (float)plan.Z);
                    // Sprint only while chasing without firing the primary, and only beyond
                    // PreferredMax + 8. With PreferredMax 20, that means beyond 28.
                    sprint = _tactic == Tactic.Approach && !usePrimary &&
                             Vector3.Distance(footPosition, _target.footPosition) > Profile.PreferredMax + 8;
                }
                else if (_tactic == Tactic.Retreat)
                {
                    goal = _lastTargetPosition;
                }

                // The order of these checks sets priority: a sidestep overrides a dodge, and a
                // dodge overrides the tactic goal.
                if (_dodgeTimer > 0f)
                {
                    _dodgeTimer -= dt;
                    goal = footPosition + _dodgeDirection * 6f;
                }

                if (_sidestepGoal != null)
                {
                    _sidestepTimer -= dt;
                    goal = _sidestepGoal.Value;
                    if (_sidestepTimer <= 0f)
                    {
                        // Clearing the goal lets UpdateStuck start a new sidestep later.
                        _sidestepGoal = null;
                    }
                }

                move = Navigate(body, goal, dt, out var wantJump);
                jump |= wantJump;
                // Stuck checks run after navigation, because they need this frame's move vector.
                UpdateStuck(body, move, goal, dt, out var needJump, safePoint);
                jump |= needJump;
                Aim(body, dt);
            }
            else if (mode == Mode.Countdown && _target != null && _target)
            {
                // Standing on the marks, but already facing the opponent when the round starts.
                Aim(body, dt);
            }

            // Every input is written every frame. Outside a fight this releases all buttons and
            // zeroes the movement, but the aim keeps its last direction.
            input.moveVector = move;
            input.aimDirection = _aim;
            input.skill1.PushState(s1);
            input.skill2.PushState(s2);
            input.skill3.PushState(s3);
            input.skill4.PushState(s4);
            input.jump.PushState(jump);
            input.sprint.PushState(sprint);
            input.activateEquipment.PushState(_pressEquipment);
            if (_pressEquipment)
            {
                Status.EquipmentUses++;
                // The equipment key is pressed for a single frame only.
                _pressEquipment = false;
            }
        }
    }
}
