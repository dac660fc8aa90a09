/*
 * Plays a scripted arena match and checks the results. DuelRoutine runs the rounds: it waits for
 * each phase, readies the player, protects the player's body and adds test gold in round 1.
 * Evaluate then compares what the test recorded (monster samples, tracks, kill rewards and the
 * chest request index) with the controller's runner, ledger and client state. TryBuyDuringFarming,
 * LateBodyCheck and MoveRetryCheck each test one rule. They share fields such as _player,
 * _sceneSpawn and _farmingBuyResultIndex, so MoveRetryCheck needs LateBodyCheck to have stored a
 * scene spawn point first, and Evaluate needs TryBuyDuringFarming to have recorded its request
 * index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HG;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Waves;
using UltimateCombatArena.Match;
using UltimateCombatArena.Networking;
using UltimateCombatArena.Spawning;
using UltimateCombatArena.UI;
using RoR2;
using UnityEngine;

namespace UltimateCombatArena.Diagnostics
{
    // Acceptance test for the complete loop:
    //   pulled pre-game lobby -> Launch This Run (mode UcaRun) -> opening lobby
    //   (timer, arming HUD) -> setup -> wave farming (identical spawns per arena)
    //   -> ready -> parallel pairwise duel rounds (timer, HUD)
    //   -> elimination -> final screen -> return to pre-game.
    internal sealed partial class DevScenario : MonoBehaviour
    {
        // --- evaluation --------------------------------------------------------

        private void Evaluate()
        {
            // Evaluate reads the live controller and its runner and expects both to exist. It runs
            // once preparation has started, because it also checks that no monsters are left.
            var controller = UcaMatchController.Instance;
            var runner = controller.Runner;

            // Every arena must have received the same spawns, number for
            // number as planned.
            var spawnsByArena = controller.Registry.All
                .Select(p => (p, z: runner.History(p.Arena).OrderBy(r => r.Wave).ThenBy(r => r.Order).Select(r => r.ToString()).ToList()))
                .ToList();
            // Only waves that actually started count toward the plan. For example, if 3 of 5 waves
            // started with 4, 5 and 6 spawns, each arena must show 15 spawns.
            var plannedMonsters = runner.Plan.Waves.Take(runner.StartedWaves)
                .Sum(w => w.Spawns.Count);
            // The first registered participant's spawn list is the reference, so at least one
            // participant must be registered.
            var reference = spawnsByArena[0].z;
            // SequenceEqual also compares order, so the same monster types spawned in a different
            // order count as not identical.
            var identical = spawnsByArena.All(entry => entry.z.SequenceEqual(reference));
            Check(runner.StartedWaves >= 2,
                $"waves started: {runner.StartedWaves}/{runner.Plan.Waves.Count}");
            // Both the equality and the planned count must hold. The elite of each arena is only
            // printed, to help diagnose a failure.
            Check(identical && reference.Count == plannedMonsters,
                $"identical spawns on {spawnsByArena.Count} arenas: {(identical ? "yes" : "NO")}, {reference.Count} spawned per arena, plan says {plannedMonsters}; " +
                "elites per arena: " + string.Join("/",
                    controller.Registry.All.Select(p => runner.History(p.Arena).Count(r => r.Elite != null))));
            // On a mismatch, the first 12 types of every arena are printed so the point where they
            // diverge can be seen. Otherwise only an 8-type sample of the reference is printed.
            if (!identical)
            {
                foreach (var entry in spawnsByArena)
                {
                    Line($"   {entry.p.Arena}: {string.Join(" ", entry.z.Take(12))}");
                }
            }
            else
            {
                Line("   sample: " + string.Join(" ", reference.Take(8)));
            }

            // Most monster samples must have the player as their target.
            var targetRate = _monsterSamples == 0 ? 0d : (double) _targetSamples / _monsterSamples;
            Check(_monsterSamples > 0 && targetRate >= 0.9,
                $"monsters targeting the player: {targetRate:P0} of {_monsterSamples} samples");

            // No monster left its arena; ability jumps beyond the threshold
            // are listed.
            var jumping = _tracks.Values.Where(t => t.MaxJump > TeleportThreshold).Select(t => t.Key).ToList();
            var broken = _tracks.Values.Count(t => t.LeftArena);
            var crossed = _tracks.Values.Count(t => t.Closest < 6f);
            Check(broken == 0,
                $"monsters observed: {_tracks.Count}, left the arena {broken}, came within 6 m of the player {crossed}; " +
                $"ability jumps > {TeleportThreshold} m: {(jumping.Count == 0 ? "none" : string.Join(", ", jumping))}");

            // The test's kills were aggregated before RoR2's own kill credit:
            // no further kills must count as the player's, so that nobody
            // collects gold on deaths that the test did not guarantee.
            GlobalEventManager.onCharacterDeathServer -= OnPlayerKill;

            // Rewards only for kills the player really caused.
            var rewarded = _rewards.Where(r => _killedByTest.Contains(r.Spawn.Master)).ToList();
            // Kills the player made outside the test's own kills (the player's items) are reported
            // but do not affect the pass condition.
            var byOther = _rewards.Count(r => !_killedByTest.Contains(r.Spawn.Master) && _killedByPlayer.Contains(r.Spawn.Master));
            // A reward entry for a monster that neither the test nor the player killed means gold
            // was paid for a death the player did not cause; the check requires none.
            var ignored = _rewards.Count(r => !_killedByPlayer.Contains(r.Spawn.Master) && !_killedByTest.Contains(r.Spawn.Master));
            // earned is what was actually paid and expected is the per-monster award; the two must
            // match in the ledger check below. killedValue feeds the farm progress.
            var earned = _rewards.Sum(r => r.Reward);
            var expected = _rewards.Sum(r => r.Spawn.Spawn.GoldReward);
            var killedValue = _rewards.Sum(r => r.Spawn.Spawn.Value);
            // The whole balance, not only kill gold, is compared against the sum of all gold
            // sources.
            var ledgerBalance = controller.Rewards.Ledger.GetBalance(_player.Id);
            // Every kill the test performed must have produced exactly one rewarded entry, and
            // there must be at least one kill.
            Check(rewarded.Count == _killedByTest.Count && _killedByTest.Count > 0 && ignored == 0,
                $"kills by the player: {_killedByTest.Count}, rewarded: {rewarded.Count}; by the player's items: {byOther}; " +
                $"rewards for deaths the player did not cause (self-destruct etc.): {ignored} (must be 0)");

            var ledger = controller.Rewards.Ledger;
            var wavePercent = controller.Settings.Get(UcaSettings.Economy.WaveClearPercent);
            var cleared = runner.ClearedWaves(_player.Arena);
            // cleared holds zero-based wave indices, so the message adds 1 to each. The expected
            // wave gold is the sum of FarmRewards.WaveClearReward over the cleared waves.
            var waveGold = cleared.Sum(index => FarmRewards.WaveClearReward(runner.Plan, index, wavePercent));
            var waveLedger = ledger.GetTotal(_player.Id, GoldReason.FarmWaveClear);
            // The first wave must be among those cleared, and the FarmWaveClear ledger total must be
            // positive and equal that sum.
            Check(cleared.Contains(0) && waveLedger > 0 && waveLedger == waveGold,
                $"wave clear: waves {string.Join(", ", cleared.Select(i => i + 1))} cleared on the own arena, +{waveLedger} gold " +
                $"({wavePercent}% of the wave value {string.Join("/", cleared.Select(w => FarmRewards.WaveValue(runner.Plan.Waves[w])))}, expected {waveGold})");

            // The farm race: whoever clears the plan on their own arena first
            // takes first place, the others get a progress-proportional
            // consolation. Progress is the value of the kills measured
            // against the plan value.
            var firstClear = controller.Settings.Get(UcaSettings.Economy.FirstClearBonus);
            var consolationPercent = controller.Settings.Get(UcaSettings.Economy.FarmConsolationPercent);
            var progress = FarmRewards.Progress(killedValue, runner.Plan.TotalValue);
            // The expected consolation is zero for a first-clear winner. The check below requires
            // that the player lost the race, so a positive consolation is expected.
            var consolation = runner.WonFirstClear(_player.Id)
                ? 0
                : FarmRewards.Consolation(firstClear, consolationPercent, progress);
            var consolationLedger = ledger.GetTotal(_player.Id, GoldReason.FarmConsolation);
            // Three sources must agree: the ledger's consolation total, the controller's own round
            // kill value compared with the test's killedValue, and the consolation the controller
            // reported in LastConsolations.
            Check(!runner.WonFirstClear(_player.Id) && consolationLedger > 0 &&
                consolationLedger == consolation &&
                controller.Rewards.RoundKillValue(_player) == killedValue &&
                controller.LastConsolations.TryGetValue(_player.Id, out var reported) &&
                reported == consolationLedger,
                $"lost farm race: progress {progress:P0} ({killedValue} of {runner.Plan.TotalValue} value), consolation +{consolationLedger} " +
                $"= {firstClear} x {consolationPercent}% x progress (expected {consolation})");

            // The ledger must add up: start, kills, waves, consolation,
            // first clear and outsider support.
            long firstClearGold = ledger.GetTotal(_player.Id, GoldReason.FarmFirstClear);
            long outsiderGold = ledger.GetTotal(_player.Id, GoldReason.OutsiderSupport);
            // The balance must equal the start gold plus every ledger reason listed. For example,
            // start 15 + kills 40 + waves 30 + consolation 20 + first clear 0 + outsider 0 must
            // give a ledger of 105.
            Check(ledgerBalance == _goldAtStart + earned + waveLedger + consolationLedger + firstClearGold + outsiderGold &&
                earned == expected,
                $"gold: start {_goldAtStart} + kills {earned} (plan {expected}) + waves {waveLedger} + consolation {consolationLedger} + first clear {firstClearGold} " +
                $"+ outsider {outsiderGold} = ledger {ledgerBalance}");

            // After round 1 an outsider other than the player may be backed
            // with support gold, paid through the ledger.
            var lastOutsider = controller.LastOutsider;
            // Prints the outsider ranking with one decimal per strength, or "none" when no
            // outsider evaluation was recorded.
            Line("outsider check: " + (lastOutsider == null
                ? "none"
                : string.Join(", ", lastOutsider.Ranking.Select(e => $"{e.Key}={e.Value:0.0}")) +
                    $", average {lastOutsider.AverageStrength:0.00}"));
            // The check passes when nobody was chosen as outsider. If someone was chosen, it must
            // be the recorded outsider, not the player, with positive support paid in full through
            // the OutsiderSupport ledger entry.
            Check(lastOutsider != null && controller.OutsiderRound == 1 &&
                controller.Outsider != _player &&
                (controller.Outsider == null ||
                    (lastOutsider.Outsider == controller.Outsider.Id &&
                        lastOutsider.Support > 0 &&
                        ledger.GetTotal(controller.Outsider.Id, GoldReason.OutsiderSupport) == lastOutsider.Support)),
                $"outsider after round 1: {controller.Outsider?.Core.DisplayName ?? "nobody"}, support {lastOutsider?.Support} " +
                $"(paid {(controller.Outsider != null ? ledger.GetTotal(controller.Outsider.Id, GoldReason.OutsiderSupport) : 0)}), not the player");

            // Master.money is a uint, so the ledger balance is cast before the HUD comparison.
            Check(_player.Master != null && _player.Master.money == (uint) ledgerBalance,
                $"HUD money {_player.Master?.money} mirrors ledger {ledgerBalance}");
            Check(_player.Experience > _xpAtStart,
                $"experience {_xpAtStart} -> {_player.Experience}, level {RewardService.LevelForExperience(_player.Experience)}");

            // The sum is taken over every registered arena, not only the player's.
            var leftoversAtStart = controller.Registry.All.Sum(p => runner.RemainingOn(p.Arena));
            Check(leftoversAtStart == 0,
                $"preparation started; monsters left on all arenas: {leftoversAtStart}");

            Check(ClientMatchState.HasState && ClientMatchState.SettingsRevision >= 0,
                $"client state: phase {ClientMatchState.Phase}, settings revision {ClientMatchState.SettingsRevision}");

            // -1 means no purchase request was sent, which leaves farmingBuy null and fails the
            // check. Otherwise Find reads the chest answer logged at the index captured before the
            // request.
            var farmingBuy = _farmingBuyResultIndex >= 0
                ? Find(_farmingBuyResultIndex, ChestOfferKind.Purchase)
                : null;
            // The host must refuse the request with WrongPhase; a successful sale is reported as
            // SOLD.
            Check(farmingBuy != null && !farmingBuy.Success &&
                farmingBuy.Failure == (int) PurchaseFailure.WrongPhase,
                "chest request during farming refused by the host: " +
                (farmingBuy == null ? "no answer" : farmingBuy.Success ? "SOLD" : ((PurchaseFailure) farmingBuy.Failure).ToString()));
        }

        /// <summary>
        /// Tests two layers: the local shop menu must stay shut, and then a raw request is sent to
        /// the host anyway, whose answer Evaluate checks later.
        /// </summary>
        private void TryBuyDuringFarming()
        {
            _farmingBuyTried = true;

            // The shop menu opens only in the shopping round; during the
            // farming round it has to stay closed.
            ShopMenu.Open();
            Check(!ShopMenu.IsOpen && !ShopMenu.Buy(ChestType.Small),
                "the shop menu does not open during farming");

            // The log position is taken before sending, so the host's reply is expected at exactly
            // this index.
            _farmingBuyResultIndex = ClientChestLog.All.Count;
            UcaClient.Send(ClientRequestType.BuyChest, ChestType.Small.ToString());
        }

        // --- late bodies ---------------------------------------------------------
        //
        // A body the game places at its spawn point shortly after the match
        // started has to be moved into the match without costing a life.

        private IEnumerator LateBodyCheck(
            UcaMatchController controller, string phase, Func<CharacterBody, bool> placed)
        {
            // Both the null checks and Unity's overloaded ! are used, which also catches a
            // destroyed master.
            var master = _player?.Master;
            if (_player == null || master == null || !master || !Stage.instance)
            {
                Fail($"{phase}: no player master or stage for the late-body check");
                yield break;
            }

            // Baselines for the check: exactly one late-body move must be counted and no life may
            // be lost.
            var livesBefore = _player.Core.Lives;
            var movedBefore = controller.LateBodiesPlaced;

            // The previous body is kept so that the check can prove a new body replaced it.
            var old = master.GetBody();
            Stage.instance.RespawnCharacter(master);

            // RespawnCharacter settles the body on its own schedule; wait for
            // the replacement instead of reading its position immediately.
            var waited = 0f;
            var body = master.GetBody();
            while (waited < 8f && (!body || body == old))
            {
                yield return new WaitForFixedUpdate();
                waited += Time.fixedDeltaTime;
                body = master.GetBody();
            }
            // The position read as soon as the replacement appears is where the game itself put the
            // body. It counts as outside only if no hub, PvP arena or arena contains it.
            var spawnedAt = body ? body.footPosition : Vector3.zero;
            var outside = body && !ArenaWorld.IsInHub(spawnedAt) &&
                !ArenaWorld.IsInPvp(spawnedAt) &&
                ArenaWorld.FindContaining(spawnedAt) == null;

            // Polls once per fixed step for up to 8 seconds in total, re-reading the body each step
            // because the replacement may move later. At a 0.02 s step that is up to 400 polls.
            while (waited < 8f && (!body || !placed(body)))
            {
                yield return new WaitForFixedUpdate();
                waited += Time.fixedDeltaTime;
                body = master.GetBody();
            }

            // repositioned is judged by the caller's placed predicate, so each phase supplies its
            // own idea of where the body belongs.
            var repositioned = body && placed(body);
            Check(body && body != old && outside && repositioned &&
                controller.LateBodiesPlaced == movedBefore + 1 &&
                _player.Core.Lives == livesBefore,
                $"{phase}: a body the game spawned at the scene's spawn point {spawnedAt} (outside the arenas: {outside}) was moved into the match " +
                $"in {waited:0.00} s (now at {(body ? body.footPosition.ToString() : "no body")}, in place: {repositioned}; " +
                $"moves {controller.LateBodiesPlaced - movedBefore}, lives {livesBefore} -> {_player.Core.Lives})");

            // The player stays invulnerable from here on; a scene spawn point
            // outside the arenas is kept for the move retry check.
            if (body) body.healthComponent.godMode = true;
            // The spawn point is stored only when it was outside the match areas; without it,
            // MoveRetryCheck fails its precondition.
            if (outside) _sceneSpawn = spawnedAt;
        }

        // The host's own movement used to be accepted after one check; a body
        // that is still outside the arena must be moved again.
        private IEnumerator MoveRetryCheck(UcaMatchController controller)
        {
            // Both the null check and Unity's ! are used, which also catches a destroyed body.
            var body = _player?.Body;
            if (_player == null || body == null || !body || controller.Registry == null ||
                !_sceneSpawn.HasValue)
            {
                Fail("move retry check: no body, registry or scene spawn point");
                yield break;
            }

            // The check requires exactly one more BodyMover retry than this baseline.
            var retriesBefore = BodyMover.Retries;

            // The host's own move; then the body goes back to the scene's
            // spawn point, as if the game had placed the late body again.
            controller.Registry.TeleportToHub(_player);
            // Places the body 1 m above the stored scene spawn point, undoing the hub move that
            // was just made.
            TeleportHelper.TeleportBody(new TeleportHelper.TeleportBodyArgs
            {
                body = body,
                targetPosition = _sceneSpawn.Value + Vector3.up,
                targetRotation = Quaternion.identity,
                forceOutOfVehicle = true
            });

            yield return new WaitForFixedUpdate();
            // After one fixed step the body should be outside the hub; pulledBack records that the
            // setup took effect before the retry is awaited.
            var pulledBack = !ArenaWorld.IsInHub(body.footPosition);

            var waited = 0f;
            // The loop waits up to 6 seconds until the body is back in the hub and a new retry has
            // been counted.
            while (waited < 6f && (!ArenaWorld.IsInHub(body.footPosition) ||
                BodyMover.Retries <= retriesBefore))
            {
                yield return new WaitForFixedUpdate();
                waited += Time.fixedDeltaTime;
            }

            Check(pulledBack && ArenaWorld.IsInHub(body.footPosition) &&
                BodyMover.Retries == retriesBefore + 1,
                $"a body pulled back after the host's move (outside the hub: {pulledBack}) was moved again in {waited:0.0} s " +
                $"(retries {BodyMover.Retries - retriesBefore}, now at {body.footPosition})");
        }

        /// <summary>
        /// Drives the whole match. It sets state.Done on every exit path so that whoever waits on
        /// state can stop.
        /// </summary>
        private IEnumerator DuelRoutine(ShopCheck state)
        {
            yield return WaitFor(() => ClientMatchState.Phase == MatchPhase.Farming,
                90f);
            var controller = UcaMatchController.Instance;
            if (controller?.Duels == null || controller.Registry == null)
            {
                Fail("the opening lobby never started");
                state.Done = true;
                yield break;
            }

            // The first human in the registry becomes the player for every later check.
            _player = controller.Registry.Humans.First();

            Check(ArenaWorld.Pvp != null,
                $"PvP arena '{ArenaWorld.PvpTemplate.Key}' ({ArenaWorld.PvpTemplate.SizeX} m) built at {ArenaWorld.Pvp?.Origin}");

            yield return new WaitForSecondsRealtime(1.5f);

            // The player readies up for the opening lobby.
            ShopMenu.ToggleReady();

            // Five is only an upper bound. The loop leaves early once the match is over, and the
            // final check expects the match to end after round 3.
            const int Rounds = 5;
            for (var round = 1; round <= Rounds && !state.Done; round++)
            {
                // The loop variable is copied because the lambdas below capture a variable; the
                // copy keeps each round's value fixed for its own wait condition.
                var r = round;
                yield return WaitFor(
                    () => controller.Phase == MatchPhase.Farming && controller.Round == r,
                    ShortFarmSeconds);

                // Keep the player alive through the farming round.
                var body = _player.Body;
                if (body != null) body.healthComponent.godMode = true;

                // Counted only for the message, to show that the farming plan covers the active
                // participants.
                var active = controller.Registry.All.Count(p => p.Core.IsActive);
                Check(controller.Phase == MatchPhase.Farming && controller.Runner != null,
                    $"round {r} farming: {controller.Runner?.Plan.Waves.Count} waves for the active participants only " +
                    $"({active} active of {controller.Registry.Count})");

                // Round 1 only: 300 gold is credited with reason DevBonus for the outsider check,
                // and SyncMoney pushes the new balance to the player's money.
                if (r == 1)
                {
                    // Extra gold for the outsider check after round 1.
                    controller.Rewards.Ledger.Credit(_player.Id, 300, GoldReason.DevBonus, "devscenario:outsider");
                    controller.Rewards.SyncMoney(_player);

                    yield return TurretsOnFarm(controller);
                }
                // Shopping follows farming within the same round. Lobby runs its checks one second
                // after shopping begins.
                yield return WaitFor(() => controller.Phase == MatchPhase.Preparation && controller.Round == r, 90f);
                yield return new WaitForSecondsRealtime(1f);
                yield return Lobby(controller, r);

                // Readying up ends the shopping round, after which the round's duels are played.
                ShopMenu.ToggleReady();
                yield return Duels(controller, r);

                // After the duels the match either descends to the next round or ends.
                yield return WaitFor(() =>
                    controller.Phase == MatchPhase.RoundResults ||
                    controller.Phase == MatchPhase.MatchResults,
                    ShortFarmSeconds);

                if (controller.IsMatchOver) break;
            }

            yield return WaitFor(() => controller.Phase == MatchPhase.MatchResults, ShortFarmSeconds);

            // The player must be the match winner.
            Check(controller.Phase == MatchPhase.MatchResults && controller.IsMatchOver &&
                controller.Duels.Match.Winner?.Id == _player.Id,
                "match over, winner: " + (controller.Duels.Match.Winner?.DisplayName ?? "none"));
            // Over three rounds the player must have fought two duels and watched one.
            Check(controller.Round == 3 && _ownDuels == 2 && _watchedDuels == 1,
                $"one duel per round: {controller.Round} rounds, the player fought {_ownDuels} and watched {_watchedDuels}");

            // A short real-time wait before reading the final screen, to give the client time to
            // receive the standings.
            yield return new WaitForSecondsRealtime(0.8f);
            // Each standings entry is shown as name, lives, then wins/losses/draws.
            Check(DuelHud.StandingsVisible && ClientDuelState.Standings?.WinnerId == _player.Id.Value &&
                ClientDuelState.Standings.MatchOver,
                "final screen with the standings: " + (ClientDuelState.Standings == null ? "none" :
                    string.Join(", ", ClientDuelState.Standings.Entries.Select(e =>
                        $"{e.Name} {e.Lives} ({e.Wins}/{e.Losses}/{e.Draws})"))));
            yield return Capture("12-match-results");

            // The run must end by itself within 30 seconds.
            yield return WaitFor(() => !Run.instance, 30f);

            // Back to the pre-game lobby; the run mode survives that.
            yield return WaitFor(() => PreGameController.instance, TeleportThreshold);
            // The pre-game lobby must come back with the game mode still set to UcaRun.
            Check(!Run.instance && PreGameController.instance &&
                GameModeCatalog.GetGameModeName(PreGameController.instance.gameModeIndex) == "UcaRun",
                "after the final screen the run ended by itself; lobby with mode " +
                (PreGameController.instance ? GameModeCatalog.GetGameModeName(PreGameController.instance.gameModeIndex) : "none"));

            // Marks the test as finished on the normal exit path.
            state.Done = true;
        }
    }
}
