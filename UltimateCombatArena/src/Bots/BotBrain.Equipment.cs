/*
 * The periodic decision step. It turns the enemy list into target candidates and picks one through
 * BotTargeting, measures incoming projectiles, picks a tactic through BotTactics, picks skills
 * through BotSkills, and decides on equipment from the same state. It then rerolls the aim error
 * and the strafe timer. Every result goes into a field that Act reads on each frame until the next
 * decision. The file also holds the helpers for telling duel opponents apart, keeping the game's
 * AI switched off, and reading which enemies target this body.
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
        private void Decide(CharacterBody body, List<CharacterBody> enemies, Mode mode, ArenaArea area)
        {
            // The line of sight is tested from the aim origin against world geometry only, so
            // other bodies never block it.
            var aimOrigin = body.inputBank.aimOrigin;
            var now = Time.time;
            var candidates = new List<TargetCandidate>();
            var byId = new Dictionary<long, CharacterBody>();
            foreach (var enemy in enemies)
            {
                var id = enemy.GetInstanceID();
                byId[id] = enemy;
                var visible = !Physics.Linecast(aimOrigin, enemy.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                // Only the first sighting is recorded, and entries are never reset here. A
                // sighting therefore keeps counting even if the enemy later drops out of view.
                if (visible && !_seenSince.ContainsKey(id))
                {
                    _seenSince[id] = now;
                }

                // The index is reached only when visible is true, and by then the key was just
                // ensured. With a 0.3 s reaction, an enemy first seen at t=10.0 counts as seen
                // from decisions at t>=10.3.
                var seen = visible && now - _seenSince[id] >= Tuning.ReactionSeconds;
                // Outside a duel both flags are false. In a duel, any enemy that is not the
                // opposing duelist's body counts as a minion.
                var isParticipant = mode == Mode.Duel && Participant.Master != null &&
                                    enemy.master && IsDuelOpponent(enemy);
                candidates.Add(new TargetCandidate
                {
                    Id = id,
                    Distance = Vector3.Distance(body.corePosition, enemy.corePosition),
                    HealthFraction = enemy.healthComponent.combinedHealthFraction,
                    Visible = seen,
                    TargetsMe = mode == Mode.Duel || TargetsMe(enemy, body),
                    IsElite = enemy.isElite,
                    IsBoss = enemy.isChampion,
                    IsMinion = mode == Mode.Duel && !isParticipant,
                    IsParticipant = isParticipant,
                    HeightAbove = enemy.footPosition.y - body.footPosition.y
                });
            }

            // The previous target id is passed so the choice can take the current target into
            // account.
            var choice = BotTargeting.Choose(candidates, _targetId, Profile.Style);
            // The chosen id always comes from a candidate built in the loop above, so the byId
            // lookup finds it.
            _target = choice.Target != null
                ? byId[choice.Target.Id]
                : null;
            _targetId = choice.Target?.Id;
            Status.Target = choice.Reason;
            if (_target != null)
            {
                // Remembered so that Act can use it as the retreat goal once no target is left.
                _lastTargetPosition = _target.corePosition;
            }

            _threat = IncomingThreat(body);
            // A dodge needs at least one threatening projectile and a roll against the Dodge
            // tuning. Act then moves sideways for 0.45 s.
            _dodgeNow = _threat > 0 && Rng.Chance(Tuning.Dodge);
            if (_dodgeNow)
            {
                _dodgeTimer = 0.45f;
            }

            var distance = _target != null
                ? Vector3.Distance(body.corePosition, _target.corePosition)
                : 0f;
            // With no target, distance reads 0 and target health reads 1.
            var targetHealth = _target != null
                ? _target.healthComponent.combinedHealthFraction
                : 1d;
            var health = body.healthComponent.combinedHealthFraction;
            var skills = Skills(body, now);
            // DamageReady is the ready share of Damage and Resource skills. For example, 2 of 3
            // ready gives 0.67. No skills at all gives 1. Skills with none in those roles give 0,
            // because Max(1, ...) avoids dividing by zero.
            var situation = new CombatSituation
            {
                HasTarget = _target != null,
                TargetVisible = choice.Target?.Visible ?? false,
                OwnHealth = health,
                TargetHealth = targetHealth,
                Distance = distance,
                PreferredMin = Profile.PreferredMin,
                PreferredMax = Profile.PreferredMax,
                Style = Profile.Style,
                FleeHealth = Profile.FleeHealth,
                NearbyEnemies = enemies.Count(e => Vector3.Distance(e.corePosition, body.corePosition) < 12f),
                IncomingThreat = _threat,
                DamageReady = skills.Count == 0
                    ? 1
                    : (double)skills.Count(s => s.Ready && s.Rule.Role is SkillRole.Damage or SkillRole.Burst) /
                      Math.Max(1, skills.Count(s => s.Rule.Role is SkillRole.Damage or SkillRole.Burst)),
                EscapeReady = skills.Any(s => s.Ready && s.Rule.Role is SkillRole.Mobility or SkillRole.Escape or SkillRole.Transform),
                IsDuel = mode == Mode.Duel
            };
            var decision = BotTactics.Choose(situation, Tuning, Rng);
            _tactic = decision.Tactic;
            Status.Tactic = _tactic + " [" + decision.Explain() + "]";
            if (decision.Mistake)
            {
                Status.Mistakes++;
            }

            var context = new SkillContext
            {
                Tactic = _tactic,
                Style = Profile.Style,
                HasTarget = _target != null,
                TargetVisible = situation.TargetVisible,
                Distance = distance,
                OwnHealth = health,
                TargetHealth = targetHealth,
                DodgeNow = _dodgeNow,
                IncomingThreat = _threat
            };
            // The skill plan. _startPending tells Act to start the plan's Start skill as soon as
            // no press sequence is running.
            _choice = BotSkills.Decide(skills, context, Tuning, Rng);
            // Kept so that Act can tell whether the primary must be tapped.
            _primaryRule = skills.FirstOrDefault(s => s.Slot == SkillSlotKind.Primary)?.Rule;
            _startPending = _choice.Start != null;
            Status.Skills = string.Join(" | ",
                _choice.Reasons.OrderBy(kv => kv.Key).Select(kv => kv.Key + ": " + kv.Value));
            if (_choice.Combo)
            {
                Status.Combos++;
            }

            // The equipment: one use decision with every skill decision, judged on the same state.
            _pressEquipment = false;
            var slot = body.equipmentSlot;
            // Equipment is considered only when the slot has stock and holds equipment. Otherwise
            // _pressEquipment stays false and Status.Equipment keeps its previous text.
            if (slot && slot.stock > 0 && slot.equipmentIndex != EquipmentIndex.None)
            {
                var def = EquipmentCatalog.GetEquipmentDef(slot.equipmentIndex);
                // The role comes from the equipment's name and whether it can be randomly
                // triggered. A missing def is treated as Ignore.
                var role = def
                    ? BotEquipment.Role(def.name, def.canBeRandomlyTriggered)
                    : EquipmentRole.Ignore;
                _pressEquipment = BotEquipment.ShouldUse(role, _target != null, distance, situation.TargetVisible,
                        health, _threat) &&
                    Rng.Chance(Tuning.EquipmentUse);
                Status.Equipment = def != null
                    ? def.name + ": " + role
                    : "-";
            }

            // Taking the square root of the uniform draw spreads errors evenly over a disc instead
            // of bunching them at the centre. With a 4° maximum, a draw of 0.25 gives 2°. The
            // angle, in radians, splits the error into pitch and yaw.
            var errorAngle = Tuning.AimErrorDegrees * Math.Sqrt(Rng.NextDouble());
            var direction = Rng.NextDouble() * 360 * Math.PI / 180;
            _aimError = UnityEngine.Quaternion.Euler(
                (float)(errorAngle * Math.Cos(direction)),
                (float)(errorAngle * Math.Sin(direction)),
                0);
            // The timer drops by the nominal interval, not the jittered one actually waited. Each
            // time it runs out, the strafe side flips and a new 1.5 to 4 s timer is drawn.
            _strafeTimer -= (float)Tuning.DecisionInterval;
            if (_strafeTimer <= 0f)
            {
                _strafeTimer = 1.5f + (float)Rng.NextDouble() * 2.5f;
                _strafeSign = -_strafeSign;
            }
        }

        /// <summary>Whether the enemy is the body of the other duelist.</summary>
        private bool IsDuelOpponent(CharacterBody enemy)
        {
            // Picks A unless A is this participant, in which case it picks B. With no duels, the
            // opponent is null, and the result is false for any enemy.
            var duels = UcaMatchController.Instance?.Duels;
            var opponent = duels?.A?.Participant != Participant
                ? duels?.A
                : duels?.B;
            return opponent?.Body == enemy;
        }

        /// <summary>
        /// The game's own AI fills the same input bank the brain writes, so it is switched off on the
        /// bot's master and the inputs are the brain's alone.
        /// </summary>
        private void KeepGameAiOff()
        {
            // A missing or destroyed master is skipped.
            var master = Participant.Master;
            if (master == null || !master)
            {
                return;
            }

            foreach (var ai in master.AiComponents)
            {
                if (!ai)
                {
                    continue;
                }

                // Both the AI component and its state machine are switched off. The counter grows
                // each time either one is found enabled again, not only the first time.
                var changed = false;
                if (ai.enabled)
                {
                    ai.enabled = false;
                    changed = true;
                }

                if (ai.stateMachine && ai.stateMachine.enabled)
                {
                    ai.stateMachine.enabled = false;
                    changed = true;
                }

                if (changed)
                {
                    Status.GameAiSwitchedOff++;
                }
            }
        }

        /// <summary>
        /// True when any AI on the enemy's master has this body's object as its current enemy.
        /// Enemies without a master never count.
        /// </summary>
        private static bool TargetsMe(CharacterBody enemy, CharacterBody me)
        {
            var master = enemy.master;
            if (!master)
            {
                return false;
            }

            foreach (var ai in master.AiComponents)
            {
                if (ai && ai.currentEnemy != null && ai.currentEnemy.gameObject == me.gameObject)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>How strongly enemy projectiles are headed at the body; also picks the side to dodge to.</summary>
        private double IncomingThreat(CharacterBody body)
        {
            // Projectiles of this body's own team, and ones it owns, are ignored. A body without a
            // team component compares against TeamIndex.None.
            var team = body.teamComponent
                ? body.teamComponent.teamIndex
                : TeamIndex.None;
            var center = body.corePosition;
            var count = 0;
            foreach (var projectile in InstanceTracker.GetInstancesList<ProjectileController>())
            {
                if (!projectile || projectile.owner == body.gameObject)
                {
                    continue;
                }

                if (projectile.teamFilter && projectile.teamFilter.teamIndex == team)
                {
                    continue;
                }

                var offset = center - projectile.transform.position;
                // 625 is 25 squared, so only projectiles within 25 units are considered.
                if (offset.sqrMagnitude > 625f)
                {
                    continue;
                }

                var rigidbody = projectile.GetComponent<Rigidbody>();
                var velocity = rigidbody
                    ? rigidbody.velocity
                    : UnityEngine.Vector3.zero;
                var speedSquared = velocity.sqrMagnitude;
                // Projectiles without a rigidbody, or slower than 1 unit/s, are skipped.
                if (speedSquared < 1f)
                {
                    continue;
                }

                // The time of closest approach is t = offset·v / |v|². A projectile counts when
                // that moment falls within the next 1.2 s and it passes within 3 units. For
                // example, one 10 units away flying straight at the body at 20 units/s gives t=0.5
                // and a miss of 0, so it counts.
                var time = Vector3.Dot(offset, velocity) / speedSquared;
                if (time > 0f && time < 1.2f && (offset - velocity * time).magnitude < 3f)
                {
                    count++;
                    // The dodge direction is horizontal and at right angles to the projectile's
                    // path, with a random side. When several projectiles count, the last one sets
                    // it.
                    _dodgeDirection = Vector3.Cross(velocity.normalized, UnityEngine.Vector3.up) * (Rng.Chance(0.5) ? 1 : -1);
                }
            }

            // Each threatening projectile adds 0.35: one gives 0.35, two give 0.7, and three or
            // more are capped at 1.
            return Math.Min(1d, count * 0.35);
        }
    }
}
