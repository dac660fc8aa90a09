/*
 * Watches the bots while they farm monster waves in their own arenas for one match round, then
 * checks how they did. Baselines for kills, gold, skill uses and blocked hits are taken first, so
 * every later figure counts only this round. Every 0.5 s of real time it samples each bot's
 * position, target distance and tactic until the match phase ends, and it checks the monster-level
 * display once. It then checks stray hits, wave progress against the timer, the first-clear bonus,
 * and per-bot farming, skill use and role-specific fighting distance. Round 1 adds the
 * player-death, bonus, role and income checks.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HG;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Bots;
using UltimateCombatArena.Match;
using UltimateCombatArena.Core.Bots;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace UltimateCombatArena.Diagnostics
{
    internal sealed partial class DevScenario : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine and must be started during the match phase, since the sampling loop
        /// exits as soon as the phase changes.
        /// </summary>
        private IEnumerator BotFarming(global::UltimateCombatArena.Match.UcaMatchController c, int round)
        {
            // Makes the player's body, when it exists, invulnerable for the farm; the double test
            // also covers a destroyed Unity object.
            var player = _player.Body;
            if(player != null && player)
                player.healthComponent.godMode = true;

            // Only bots active when the farm starts are tracked, so a bot that becomes active
            // later is never sampled or checked.
            var bots = c.Registry.Bots.Where(b => b.Core.IsActive).ToList();
            var samples = bots.ToDictionary(b => b, _ => new FarmSample());
            var skillUses = bots.ToDictionary(b => b, Uses);
            var gold = bots.ToDictionary(b => b, b => c.Rewards.Ledger.GetBalance(b.Id));
            var kills = bots.ToDictionary(b => b, b => _botKills.TryGetValue(b, out var k) ? k : 0);
            // Snapshot of the blocked-hit counter; the stray-hit check and the printout below use
            // the difference from it.
            var blockedStart = c.BlockedHits;

            // Real time, so the wave timer and sampling still run when the game's time scale
            // changes.
            var farmStart = Time.realtimeSinceStartup;
            if(round == 1)
                StartCoroutine(PlayerDeathOnFarm(c));

            var finishedAt = new Dictionary<MatchParticipant, float>();
            var returned = new HashSet<MatchParticipant>();
            var monsterLevelSeen = false;

            // One pass every 0.5 s of real time, so a 30 s farm gives about 60 samples per bot.
            while(c.Phase == MatchPhase.Farming)
            {
                CheckSentHome(c, bots, round, finishedAt, returned);

                // The monster level next to the timer, checked once while monsters are alive.
                if(!monsterLevelSeen && Time.realtimeSinceStartup - farmStart > 7f && c.Registry.All.Any(p => p.Core.IsActive && p.Body))
                {
                    monsterLevelSeen = true;
                    CheckMonsterLevelHud(c, round, true);

                    if(round == 2)
                        StartCoroutine(Capture("41-monster-level"));
                }

                foreach(var bot in bots)
                {
                    var body = bot.Body;
                    var brain = bot.Master ? bot.Master.GetComponent<BotBrain>() : null;
                    // A bot with no live body, no brain, or one that has left farming is skipped
                    // for this tick, so its Samples count stays below the number of ticks.
                    if(body == null || !body || brain == null || c.LeftFarming(bot)) continue;

                    var sample = samples[bot];
                    sample.Samples++;
                    var own = ArenaWorld.Get(bot.Arena);
                    // Position is tested against the bot's own arena with a 1 m tolerance.
                    if(own != null && own.Contains(body.footPosition, ArenaWorld.Template, 1f))
                        sample.OnOwnArena++;
                    if(brain.CurrentTarget != null)
                    {
                        var d = Vector3.Distance(body.footPosition, brain.CurrentTarget.footPosition);
                        sample.Distances.Add(d);
                        // Only distances sampled while Fight is the tactic count as fighting
                        // distance, which the role checks use.
                        if(brain.CurrentTactic == Tactic.Fight) sample.FightDistances.Add(d);
                    }
                    // TryGetValue leaves t at 0 the first time a tactic is seen, so its count
                    // starts at 1.
                    sample.Tactics.TryGetValue(brain.CurrentTactic, out var t);
                    sample.Tactics[brain.CurrentTactic] = t + 1;
                }
                yield return new WaitForSecondsRealtime(0.5f);
            }

            var farmSeconds = Time.realtimeSinceStartup - farmStart;
            // Bots that were sent home but are not in returned are reported as finishing too late
            // to check.
            Line($"     round {round}: {returned.Count} bot(s) cleared every wave while others farmed and went back to the lobby" +
                (finishedAt.Count > returned.Count ? $" ({finishedAt.Count - returned.Count} finished too close to the end of the farm to check)" : ""));

            Check(c.BlockedHits == blockedStart, $"round {round} farming: no hit across arenas or against players ({c.BlockedHits - blockedStart} blocked)");
            if(c.BlockedHits != blockedStart)
                foreach(var hit in c.LastBlockedHits.Skip(System.Math.Max(0, c.LastBlockedHits.Count - (c.BlockedHits - blockedStart))))
                    Line($"           blocked: {hit}");

            // A match decided before ShortFarmSeconds ends the method here, skipping every check
            // below.
            if(c.IsMatchOver && farmSeconds < ShortFarmSeconds)
            {
                Line($"     round {round}: the match was decided {farmSeconds:0.0} s into the farm: wave, kill and level checks skipped");
                yield break;
            }

            // Waves expected from the timer alone: 0 before 5 s, then one more every 30 s, capped
            // at the plan's wave count. At 66 s this is 1 + (int)(61 / 30) = 3; with no runner the
            // cap is 0.
            var byTimer = farmSeconds < 5f ? 0 : System.Math.Min(c.Runner?.Plan.Waves.Count ?? 0, 1 + (int)((farmSeconds - 5f) / 30f));
            // Everyone still farming went on into the next waves:
            Check(c.Runner != null && c.Registry.All.Where(p => p.Core.IsActive && !c.IsOutOfFarming(p)).All(p => c.Runner.StartedWavesOn(p.Arena) >= byTimer),
                  $"round {round}: every participant still farming got at least the {byTimer} waves of the timer in {farmSeconds:0} s " +
                  $"({string.Join(", ", c.Registry.All.Where(p => p.Core.IsActive).Select(p => $"{p.Core.DisplayName} {c.Runner?.StartedWavesOn(p.Arena)}{(c.IsOutOfFarming(p) ? " died" : string.Empty)}"))})");

            // Only the winners of the first-clear race count as having cleared every wave first.
            var cleared = c.Registry.All.Where(p => c.Runner != null && c.Runner.WonFirstClear(p.Id)).ToList();
            Line($"     round {round}: first to clear every wave: {(cleared.Count == 0 ? "nobody" : string.Join(", ", cleared.Select(p => p.Core.DisplayName)))}");
            if(round == 1)
            {
                // If any participant cleared its arena, the bonus must have gone to the fastest of them:
                var finished = c.Registry.All.Where(p => c.Runner != null && c.Runner.IsFinished(p.Arena)).ToList();
                // Passes only if someone is recorded as clearing and every such participant also
                // finished its arena.
                if(finished.Count > 0)
                    Check(cleared.Count > 0 && cleared.All(p => finished.Contains(p)),
                          $"round 1: the first participant to clear every wave got the bonus (cleared every wave: {string.Join(", ", finished.Select(p => p.Core.DisplayName))})");
                else
                    Line($"     round 1: nobody cleared every wave in {farmSeconds:0} s: the first-clear bonus check is skipped");

                // Needs at least one bot still farming with more waves started than the timer gives
                // and not among those that went back to the lobby.
                Check(bots.Any(b => !c.IsOutOfFarming(b) && c.Runner.StartedWavesOn(b.Arena) > byTimer && !returned.Contains(b)),
                      $"round 1: a bot that cleared its arena got its next waves earlier than the timer ({byTimer} by timer)");
            }

            foreach(var bot in bots)
            {
                var sample = samples[bot];
                var brain = bot.Master.GetComponent<BotBrain>();
                // Bots that died on the farm or are no longer active get no farming checks, since
                // their counts would be partial.
                if(c.IsOutOfFarming(bot) || !bot.Core.IsActive)
                {
                    Line($"     {bot.Core.DisplayName} died on the farm this round (lives {bot.Core.Lives}{(bot.Core.IsEliminated ? ", eliminated" : "")}): farming checks skipped");
                    continue;
                }

                // A bot missing from the kill table counts as 0 kills, matching how the baseline
                // was taken.
                var newKills = (_botKills.TryGetValue(bot, out var killsNow) ? killsNow : 0) - kills[bot];
                var gained = c.Rewards.Ledger.GetBalance(bot.Id) - gold[bot];
                var newUses = Diff(Uses(bot), skillUses[bot]);

                // -1 stands for no target seen in any sample.
                var avgDist = sample.Distances.Count > 0 ? sample.Distances.Average() : -1f;
                var medFight = Median(sample.FightDistances);

                Check(newKills > 0 && gained > 0, $"round {round}: {bot.Core.DisplayName} farmed its arena: {newKills} kills, +{gained} gold");

                var onlyArena = $"round {round}: {bot.Core.DisplayName} stayed on its own arena ({sample.OnOwnArena}/{sample.Samples} samples)";
                var skillsLine = $"round {round}: {bot.Core.DisplayName} used {newUses.Count(kv => kv.Value > 0)} skill slots: {string.Join(", ", newUses.Select(kv => $"{kv.Key} {kv.Value}"))}";
                if(farmSeconds >= ShortFarmSeconds)
                {
                    // Needs at least 95% of samples on its own arena: 57 of 60 passes, 56 does
                    // not.
                    Check(sample.Samples > 0 && sample.OnOwnArena >= sample.Samples * 0.95, onlyArena);
                    // At least two different skill slots must have been used since the baseline.
                    Check(newUses.Count(kv => kv.Value > 0) >= 2, skillsLine);
                }
                else
                    Line($"     {onlyArena}; {skillsLine} (the farm ended after {farmSeconds:0} s: behaviour checks skipped)");

                var tactics = string.Join(", ", sample.Tactics.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value}"));
                Line($"     {bot.Core.DisplayName}: distance to its target {avgDist:0.0} m on average, median {medFight:0.0} m while fighting ({sample.FightDistances.Count} samples); " +
                     $"tactics: {tactics}; stuck recoveries {brain.Status.StuckRecoveries}, fall recoveries {brain.Status.FallRecoveries}, " +
                     $"game AI switched off {brain.Status.GameAiSwitchedOff}x; navigation: {brain.Status.Navigation}");

                if(round == 1)
                {
                    var bodyName = bot.Master.bodyPrefab ? bot.Master.bodyPrefab.name : "?";
                    // The role is picked from the body prefab name, and only in round 1.
                    if(bodyName == "MercBody")
                        Check(medFight >= 0f && medFight <= 6f, $"melee bot (Mercenary) fights up close: median {medFight:0.0} m while fighting (<= 6)");
                    else if(bodyName == "HuntressBody")
                        Check(medFight >= 10f, $"ranged bot (Huntress) keeps its distance: median {medFight:0.0} m while fighting (>= 10)");
                    else if(bodyName == "EngiBody")
                    {
                        // Only minions with a live body count as turrets; the check also passes if
                        // the special slot was used at all.
                        var turrets = OwnershipService.MinionsOf(bot.Master).Count(m => m && m.GetBody());
                        Check(turrets >= 1 || (newUses.TryGetValue(SkillSlotKind.Special, out var s) && s > 0), $"Engineer bot places turrets: {turrets} alive, special used {(newUses.TryGetValue(SkillSlotKind.Special, out var u) ? u : 0)} times");
                    }
                }
            }

            // Covers every tracked bot, including those skipped above for dying on the farm.
            Check(bots.All(b => b.Master.GetComponent<BotBrain>().Status.FallRecoveries == 0), $"round {round}: no bot fell out of its arena");
            Check(monsterLevelSeen, $"round {round}: the monster level next to the timer was checked while monsters were alive");

            // Income and damage are checked only after the first round's farm.
            if(round == 1)
                CheckBotIncomeAndDamage(c, bots);
        }
    }
}
