/*
 * Drives part of a scripted self-test as a Unity MonoBehaviour. Its coroutines run against the
 * live match controller, wait in real time for phases and client state, and record each outcome
 * through Check, which folds every result into one pass flag and a text report. The turret test
 * hooks the global death event and the controller's reward event, then polls until the turrets
 * both target and get rewarded. The lobby and duel coroutines read the pairing planned by the
 * host, place bets through the shop UI and directly on the host, and hand each duel to OwnDuel or
 * WatchDuel. Helpers wait with timeouts, write screenshots under the BepInEx root, compare round-2
 * spawn histories across arenas, and finish with Conclude, which logs the report and may quit the
 * game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HGCSharpUtils;
using RoR2;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Content;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Betting;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Ownership;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Rounds;
using UltimateCombatArena.Match;
using UltimateCombatArena.Networking;
using UltimateCombatArena.Spawning;
using UltimateCombatArena.UI;
using UnityEngine;

namespace UltimateCombatArena.Diagnostics
{
    internal sealed partial class DevScenario : MonoBehaviour
    {
        /// <summary>
        /// The turrets the player summons fight for him: they spawn on his arena, are owned by
        /// him, classify as his minions, target monsters of his arena, and a monster killed by a
        /// turret is rewarded to him.
        /// </summary>
        private IEnumerator TurretsOnFarm(UcaMatchController c)
        {
            // Everything below is placed relative to the player's body, so without one the test
            // fails and stops before any event handler is attached.
            var playerBody = _player.Body;
            if (playerBody == null) { Fail("no player body for the turret test"); yield break; }
            // Only reported: the turrets are summoned even when the player plays another survivor.
            Check(playerBody.name.StartsWith("EngiBody", StringComparison.Ordinal),
                "the player plays Engineer (" + playerBody.name + ")");

            // Two turret kinds are summoned, one three units to the player's right and one three
            // to his left, so they do not spawn inside each other.
            foreach (var (prefab, offset) in new[]
            {
                ("RoR2/Base/Characters/Engi/EngiTurret/EngiTurretMaster.prefab", playerBody.transform.right * 3f),
                ("RoR2/Base/Characters/Engi/EngiTurret/EngiWalkerTurretMaster.prefab", -playerBody.transform.right * 3f),
            })
            {
                var masterPrefab = GameAssets.Load<GameObject>(prefab);
                // A prefab that fails to load gives a null turret, which is not recorded, so the
                // later count check reports it. The summon copies the player's inventory and
                // ignores the team member limit.
                var turret = masterPrefab == null ? null : new MasterSummon
                {
                    masterPrefab = masterPrefab,
                    position = playerBody.footPosition + offset + Vector3.up,
                    rotation = playerBody.transform.rotation,
                    summonerBodyObject = playerBody.gameObject,
                    inventoryToCopy = playerBody.inventory,
                    ignoreTeamMemberLimit = true,
                    useAmbientLevel = false
                }.Perform();
                // The second test uses Unity's overloaded bool, which also rejects a master whose
                // object is already destroyed.
                if (turret != null && turret)
                {
                    _turrets.Add(turret);
                    var body = turret.GetBody();
                    // God mode keeps the turrets alive through the farm, so the kill and reward
                    // checks have time to happen.
                    if (body != null) body.healthComponent.godMode = true;
                }
            }
            // The handlers fill _turretKills with masters killed by a turret and
            // _rewardedForPlayer with monster masters rewarded to the player. The test then looks
            // for an overlap between the two sets.
            GlobalEventManager.onCharacterDeathServer += OnDeathForTurrets;
            GlobalEventManager.onCharacterDeathServer += OnTurretDied;
            c.Rewards.MonsterRewarded += OnRewardForTurrets;

            var targeted = false;
            // Polls every quarter second until a turret has targeted an own-arena monster and some
            // turret kill was rewarded to the player, or until KillAtSecond elapses. The counter
            // adds 0.25 per poll, so a KillAtSecond of 20 allows at most 80 polls.
            for (var waited = 0f; waited < KillAtSecond && (!targeted || !_turretKills.Overlaps(_rewardedForPlayer)); waited += 0.25f)
            {
                // The Where skips turrets destroyed in the meantime.
                foreach (var turret in _turrets.Where(t => t))
                {
                    var body = turret.GetBody();
                    // God mode is applied again on every poll, so it also covers whatever body
                    // GetBody returns at that moment.
                    if (body != null) body.healthComponent.godMode = true;
                    var ai = turret.AiComponents.FirstOrDefault();
                    // The null-conditional covers only a turret without an AI component; a missing
                    // enemy object falls through to the null check below.
                    var target = ai?.currentEnemy.gameObject;
                    var targetBody = target != null ? target.GetComponent<CharacterBody>() : null;
                    // targeted latches: once any turret has aimed at a monster the runner assigns
                    // to the player's arena, it stays true for the rest of the loop.
                    targeted |= targetBody != null && c.Runner.TryGetArena(targetBody.master, out var arena)
                        && arena == _player.Arena;
                }
                yield return new WaitForSecondsRealtime(0.25f);
            }
            // OnTurretDied is not detached here, so turret deaths keep being logged after this
            // test.
            GlobalEventManager.onCharacterDeathServer -= OnDeathForTurrets;
            c.Rewards.MonsterRewarded -= OnRewardForTurrets;

            // Needs exactly two live turrets, so a failed summon fails this check. Each turret
            // must be owned by the player's master and classify as a minion whose owner is the
            // player.
            Check(_turrets.Count == 2
                && _turrets.All(t => t && t.minionOwnership.ownerMaster == _player.Master
                    && OwnershipService.Classify(t.GetBody(), c).Kind == EntityKind.Minion
                    && OwnershipService.Classify(t.GetBody(), c).Owner == _player.Id),
                $"turrets: {_turrets.Count} spawned, owned by the player, classified as the player's minions");
            Check(targeted, "a turret targets a monster of the player's own arena");
            Check(_turretKills.Overlaps(_rewardedForPlayer),
                $"monsters killed by the turrets are rewarded to the owner ({_turretKills.Count} turret kills)");
            yield return Capture("15-turrets-farm");

            // First throws when no active phantom exists, so the scenario needs at least one.
            var phantom = c.Registry.All.First(p => p.IsPhantom && p.Core.IsActive);
            // Takes the first live monster on the phantom's arena as the target of a cross-arena
            // hit.
            var alien = c.Runner.AliveOn(phantom.Arena).FirstOrDefault(m => m.Master && m.Master.GetBody());
            if (alien != null)
            {
                var body = alien.Master.GetBody();
                var before = body.healthComponent.health;
                var blockedBefore = c.BlockedHits;
                // A zero proc coefficient keeps items from triggering, so only the damage itself
                // is tested. The hit passes only if health is unchanged and BlockedHits rose by
                // exactly one.
                body.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = playerBody.gameObject, inflictor = playerBody.gameObject,
                    damage = 50f, position = body.corePosition, procCoefficient = 0f
                });
                Check(body.healthComponent.health == before && c.BlockedHits == blockedBefore + 1,
                    $"a hit on a monster of another arena is blocked ({before:0} -> {body.healthComponent.health:0})");
            }
        }

        private void OnTurretDied(DamageReport report)
        {
            // Only logs: phase, position, the arena OwnershipService maps that position to, killer
            // and damage, for a dying turret.
            if (!report.victimMaster || !_turrets.Contains(report.victimMaster)) return;
            Line($"note: turret {report.victimMaster.name} died in {UcaMatchController.Instance?.Phase} at {report.victimBody?.corePosition} "
                + $"(arena {(report.victimBody != null ? OwnershipService.ArenaOf(report.victimBody.corePosition).ToString() : "?")}), "
                + $"killer {(report.attackerBody ? report.attackerBody.name : "none")}, damage {report.damageDealt:0}");
        }

        private void OnDeathForTurrets(DamageReport report)
        {
            // The victim master is recorded whenever the attacker is one of the summoned turrets.
            if (report.attackerMaster && _turrets.Contains(report.attackerMaster) && report.victimMaster)
                _turretKills.Add(report.victimMaster);
        }

        private void OnRewardForTurrets(MatchParticipant p, SpawnedMonster m, long gold)
        {
            // Only rewards paid to the player count. The master is stored so it can be matched
            // against _turretKills.
            if (p == _player && m.Master) _rewardedForPlayer.Add(m.Master);
        }

        /// <summary>First part of a round: the pairing and the bets.</summary>
        private IEnumerator Lobby(UcaMatchController c, int round)
        {
            // The scenario expects exactly one planned duel per round.
            var pairing = c.Duels.Match.Pairing;
            Check(pairing != null && pairing.Pairs.Count == 1,
                $"round {round}: one duel planned ({(pairing == null ? "none" : string.Join(", ", pairing.Pairs))})");
            // The bets board reaches the client over the network, so the test waits up to three
            // seconds for the board of this round.
            yield return WaitFor(() => ClientDuelState.Bets != null && ClientDuelState.Bets.Round == round, 3f);
            Check(ClientDuelState.Bets != null && ClientDuelState.Bets.Duels.Count == 1
                && ClientMatchState.LocalParticipantId == _player.Id.Value,
                $"bets board for round {round}: {ClientDuelState.Bets?.Duels.Count ?? 0} duel, my participant id {ClientMatchState.LocalParticipantId}");

            // Without a pair the rest of the lobby test has nothing to bet on.
            if (pairing == null || pairing.Pairs.Count == 0) yield break;
            var pair = pairing.Pairs[0];
            var own = pair.Contains(_player.Id);
            // Full health is stored before the duel for later duel checks; a missing body stores
            // zero.
            _hpBeforeDuel = _player.Body != null ? _player.Body.healthComponent.fullHealth : 0f;

            // The outsider and its support.
            var ledger = c.Rewards.Ledger;
            var outsider = c.LastOutsider;
            var outsiderPlayer = c.Outsider;
            Line($"round {round} outsider check: " + (outsider == null ? "none"
                : string.Join(", ", outsider.Ranking.Select(x => $"{c.Registry.Get(x.Key)?.Core.DisplayName} {x.Value:0.00} ({OutsiderRule.Wealth(ledger, x.Key)}g)")))
                + $", average {outsider?.AverageStrength:0.00}");
            // Support counts as paid only when the ledger reports the key made of round and
            // outsider id as processed.
            var paid = outsiderPlayer != null && outsider != null && outsider.Outsider == outsiderPlayer.Id && outsider.Support > 0
                && ledger.HasProcessed($"outsider:{round}:{outsiderPlayer.Id.Value}");
            // Round 1 must name a phantom outsider and pay him; later rounds may name nobody, but
            // a named outsider must be paid. The player is never the outsider.
            Check(c.OutsiderRound == round && outsiderPlayer != _player
                && (round == 1 ? outsiderPlayer != null && outsiderPlayer.IsPhantom && paid : outsiderPlayer == null || paid),
                $"round {round} outsider: {outsiderPlayer?.Core.DisplayName ?? "nobody"}, support {outsider?.Support ?? 0} paid {paid}");

            // The watched pick is the outsider when he fights in this duel, otherwise the pair's
            // first participant.
            _watchWinner = outsiderPlayer != null && pair.Contains(outsiderPlayer.Id) ? outsiderPlayer.Id : pair.A;
            // Bet checks run only in the first duel the player fights himself, not in his later
            // own duels.
            if (own && _ownDuels > 0) yield break;

            // Too little gold for the minimum stake is topped up to 100.
            var rules = BetBook.RulesFromSettings(c.Settings);
            var goldBefore = c.Rewards.Ledger.GetBalance(_player.Id);
            // Only a spectator bets here. When the cap on his balance is under 50, he is credited
            // up to exactly 100, e.g. 30 gold gets 70. The round in the key keeps each top-up
            // distinct.
            if (!own && rules.MaxStake(goldBefore) < 50)
            {
                ledger.Credit(_player.Id, 100 - goldBefore, GoldReason.DevBonus, $"devscenario:betgold:{round}");
                // Pushes the credited ledger balance to the player's money.
                c.Rewards.SyncMoney(_player);
            }

            // The Bets tab with the stake slider pushed to its maximum.
            ShopMenu.Open();
            ShopMenu.ShowBetsTab(true);
            // A huge stake makes the slider clamp, so its maximum can be compared with the rule.
            ShopMenu.SetBetStake(1_000_000);
            yield return new WaitForSecondsRealtime(0.6f);
            var before = c.Rewards.Ledger.GetBalance(_player.Id);
            var limit = rules.MaxStake(before);
            // The cap must equal balance times MaxBetPercent divided by 100 in integer arithmetic,
            // e.g. 25% of 430 gold gives 107, and the slider must stop at that value.
            Check(limit == before * c.Settings.Get(UcaSettings.Betting.MaxBetPercent) / 100
                && BetsPanel.SliderMax == limit,
                $"bet limit: {c.Settings.Get(UcaSettings.Betting.MaxBetPercent)}% of {before} gold = {limit}; the stake slider stops at {BetsPanel.SliderMax}");

            // The host is authoritative about the limit as well.
            if (!own && _watchWinner != null)
            {
                // One gold over the cap, sent straight to the host for duel 0, must be refused
                // with AboveMaximum and leave the balance untouched.
                var overLimit = c.Duels.PlaceBet(_player, 0, _watchWinner.Value, (int)limit + 1);
                Check(overLimit == BetFailure.AboveMaximum
                    && c.Rewards.Ledger.GetBalance(_player.Id) == before,
                    $"a bet of {limit + 1} (one above {c.Settings.Get(UcaSettings.Betting.MaxBetPercent)}% of the gold) is refused by the host: {overLimit}");
            }

            // A bet of 50 through the shop: on the watched pick, or on the player in his own duel.
            ShopMenu.SetBetStake(50);
            yield return new WaitForSecondsRealtime(0.6f);
            // Clears the panel status so the wait below sees only the answer to this bet.
            BetsPanel.ResetStatus();
            // In his own duel the player bets on himself, which the host must refuse.
            ShopMenu.PlaceBet(0, own ? _player.Id.Value : _watchWinner.Value.Value);
            yield return WaitFor(() => BetsPanel.LastStatus.Length > 0, 3f);
            if (own)
            {
                Check(BetsPanel.LastStatus == "DuelistCannotBet", $"bet on the own duel refused: {BetsPanel.LastStatus}");

                // The legendary bonus: a phantom outside the duel bets against the player.
                var opponent = pair.Opponent(_player.Id);
                var spectator = c.Registry.All.FirstOrDefault(p => p.IsPhantom && p.Core.IsActive && !pair.Contains(p.Id));
                if (spectator != null)
                {
                    // The spectator is credited 120 first, so he has gold for the 60 stake.
                    ledger.Credit(spectator.Id, 120, GoldReason.DevBonus, $"devscenario:legendary:{round}");
                    var fail = c.Duels.PlaceBet(spectator, 0, opponent, 60);
                    // The check expects 20 from a 60 stake, so it depends on the configured
                    // LegendaryWinPercent.
                    _legendaryExpected = BetBook.LegendaryBonusFor(0, 60, c.Settings.Get(UcaSettings.Betting.LegendaryWinPercent));
                    Check(fail == BetFailure.None && _legendaryExpected == 20,
                        $"{spectator.Core.DisplayName} bets 60 against the player ({fail}); a win pays the player a legendary {_legendaryExpected}");
                }
            }
            else
            {
                // Extra wait for the client's bets board to list the new bet.
                yield return new WaitForSecondsRealtime(0.4f);
                Check(BetsPanel.LastStatus == "accepted"
                    && c.Rewards.Ledger.GetBalance(_player.Id) == before - 50
                    && ClientDuelState.Bets.Bets.Any(b => b.Bettor == _player.Id.Value && b.Pick == _watchWinner.Value.Value && b.Amount == 50),
                    $"bet of 50 (slider) on {_watchWinner} accepted: gold {before} -> {c.Rewards.Ledger.GetBalance(_player.Id)}");
                // Stored with the pair for the settlement checks after the duel.
                _betGoldBefore = before - 50;
                _betOn = pair;
                yield return Capture("13-bets-tab");
            }
            ShopMenu.Close();
        }

        /// <summary>Second part of a round: each planned duel is fought or watched.</summary>
        private IEnumerator Duels(UcaMatchController c, int round)
        {
            // The pair count is read once; after that, each countdown is taken as the next duel in
            // order.
            var pairs = c.Duels.Match.Pairing?.Pairs.Count ?? 0;
            for (var n = 0; n < pairs; n++)
            {
                // Waits up to ShortFarmSeconds for the countdown, then one fixed step so the
                // duel's A and B sides are set.
                yield return WaitFor(() => c.Phase == MatchPhase.DuelCountdown, ShortFarmSeconds);
                yield return new WaitForFixedUpdate();
                var a = c.Duels.A;
                var b = c.Duels.B;
                if (c.Phase != MatchPhase.DuelCountdown || a == null || b == null)
                {
                    Fail($"round {round} duel {n + 1}: countdown did not start (phase {c.Phase})");
                    yield break;
                }
                // OwnDuel gets the player's side first; a duel without the player is only watched.
                if (a.Participant == _player || b.Participant == _player)
                    yield return OwnDuel(c, a.Participant == _player ? a : b, a.Participant == _player ? b : a, round);
                else
                    yield return WatchDuel(c, a, b);
                // Waits for the duel results, which send the duelists back to the hub, to end
                // before the next duel's countdown is awaited.
                yield return WaitFor(() => c.Phase != MatchPhase.DuelResults, TeleportThreshold);
            }
        }

        /// <summary>
        /// The player's own duel, entered at its countdown: the player kills his opponent once the
        /// fight is on, so the duel is his. The settlement must name him the winner and pay the
        /// legendary bonus Lobby expects, and back in the hub his full health must be what Lobby
        /// stored before the duel.
        /// </summary>
        private IEnumerator OwnDuel(UcaMatchController c, Duelist mine, Duelist other, int round)
        {
            _ownDuels++;
            var ledger = c.Rewards.Ledger;
            // Read before the fight, so only the bonus of this duel is compared.
            var legendaryBefore = ledger.GetTotal(_player.Id, GoldReason.BetLegendaryWin);
            yield return WaitFor(() => c.Phase == MatchPhase.DuelActive, 10f);
            var mineBody = mine.Body;
            var otherBody = other.Body;
            // Both tests catch a missing body and one Unity has already destroyed.
            if (c.Phase != MatchPhase.DuelActive || otherBody == null || !otherBody)
            {
                Fail($"round {round}: own duel against {other.Participant.Core.DisplayName} did not start (phase {c.Phase})");
                yield break;
            }
            // The player's body as killer and inflictor credits the kill to him, as in KillSome.
            otherBody.healthComponent.godMode = false;
            if (mineBody != null && mineBody)
                otherBody.healthComponent.Suicide(mineBody.gameObject, mineBody.gameObject);
            else
                otherBody.healthComponent.Suicide();
            yield return WaitFor(() => c.Phase != MatchPhase.DuelActive, ShortFarmSeconds);
            var outcome = c.Duels.LastSettlement?.Outcome;
            Check(outcome != null && outcome.Winner == _player.Id,
                $"round {round}: own duel against {other.Participant.Core.DisplayName} won by the player: {outcome?.ToString() ?? "no result"}");
            // Only the duel whose lobby placed the bet against the player expects a bonus; it is
            // cleared after the check, so a later own duel expects none.
            if (_legendaryExpected > 0)
            {
                var legendary = ledger.GetTotal(_player.Id, GoldReason.BetLegendaryWin) - legendaryBefore;
                Check(legendary == _legendaryExpected,
                    $"round {round}: the win against the bets paid the player a legendary {legendary} (expected {_legendaryExpected})");
                _legendaryExpected = 0;
            }
            // The duel's health bonus is taken back with the duel, so one real second after the
            // return to the hub the full health must be within 1 % of the value before it.
            yield return new WaitForSecondsRealtime(1f);
            var back = _player.Body;
            var fullHealth = back != null && back ? back.healthComponent.fullHealth : -1f;
            Check(fullHealth > 0f && Mathf.Abs(fullHealth - _hpBeforeDuel) <= _hpBeforeDuel * 0.01f,
                $"round {round}: after the duel the player's full health is back to {fullHealth:0} (before the duel {_hpBeforeDuel:0})");
        }

        /// <summary>
        /// A duel without the player, entered at its countdown: the pick Lobby watched wins, the
        /// other side is killed once the fight is on. When Lobby placed the player's bet on this
        /// pair, the win must pay the player back more than the stake took from him.
        /// </summary>
        private IEnumerator WatchDuel(UcaMatchController c, Duelist a, Duelist b)
        {
            _watchedDuels++;
            var ledger = c.Rewards.Ledger;
            // The watched pick wins when he fights here; otherwise side A does.
            var pick = _watchWinner.HasValue && (a.Participant.Id == _watchWinner.Value || b.Participant.Id == _watchWinner.Value)
                ? _watchWinner.Value : a.Participant.Id;
            var loser = a.Participant.Id == pick ? b : a;
            var betHere = _betOn.HasValue && _betOn.Value.Contains(a.Participant.Id) && _betOn.Value.Contains(b.Participant.Id);
            var payoutBefore = ledger.GetTotal(_player.Id, GoldReason.BetPayout);
            yield return WaitFor(() => c.Phase == MatchPhase.DuelActive, 10f);
            var loserBody = loser.Body;
            if (c.Phase != MatchPhase.DuelActive || loserBody == null || !loserBody)
            {
                Fail($"watched duel {a.Participant.Core.DisplayName} vs {b.Participant.Core.DisplayName} did not start (phase {c.Phase})");
                yield break;
            }
            loserBody.healthComponent.godMode = false;
            loserBody.healthComponent.Suicide();
            yield return WaitFor(() => c.Phase != MatchPhase.DuelActive, ShortFarmSeconds);
            var outcome = c.Duels.LastSettlement?.Outcome;
            Check(outcome != null && outcome.Winner == pick,
                $"watched duel {a.Participant.Core.DisplayName} vs {b.Participant.Core.DisplayName}: {outcome?.ToString() ?? "no result"}");
            if (betHere)
            {
                // The balance after the stake is the base; the payout must be on top of it.
                var payout = ledger.GetTotal(_player.Id, GoldReason.BetPayout) - payoutBefore;
                var gold = ledger.GetBalance(_player.Id);
                Check(outcome != null && outcome.Winner == pick && payout > 0 && gold >= _betGoldBefore + payout,
                    $"the bet on {pick} won: +{payout} gold, gold {_betGoldBefore} -> {gold}");
                _betOn = null;
            }
        }

        /// <summary>Chest offers are logged in order; the first one of a kind after an index.</summary>
        private static ChestOfferMessage Find(int from, ChestOfferKind kind)
            => ClientChestLog.All.Skip(from).FirstOrDefault(m => m.Kind == (byte)kind);

        /// <summary>Everything in the lobby with the player as the only ready participant.</summary>
        private IEnumerator LobbyRoutine(ShopCheck state)
        {
            var c = UcaMatchController.Instance;
            // Gives the return to the hub 1.5 s to settle.
            yield return new WaitForSecondsRealtime(1.5f);
            var playerBody = _player?.Body;
            Check(c.Phase == MatchPhase.Preparation && c.Round == 1
                && playerBody != null && ArenaWorld.IsInHub(playerBody.footPosition),
                $"after farming the player is back in the hub (phase {c.Phase}, round {c.Round}, at {(playerBody != null ? playerBody.footPosition.ToString() : "no body")})");

            ShopMenu.Open();
            yield return new WaitForSecondsRealtime(0.8f);
            Check(ShopMenu.IsOpen, "shop menu opens in the lobby after round 1");
            // A nonzero count here fails the check.
            Check(ClientMatchState.RerollTokens == 0, $"no reroll tokens after round 1 (only the starting tokens exist): {ClientMatchState.RerollTokens}");
            yield return Capture("08-lobby-round1");

            // Picked-up gold raises the pool one to one and is charged from it.
            var ledgerBefore = c.Rewards.Ledger.GetBalance(_player.Id);
            // GiveMoney and a direct cut of money must both reach the ledger within a fixed step
            // and a frame. Starting at 200, the ledger must read 225 and then 215, and the money
            // must match it.
            _player.Master.GiveMoney(25);
            yield return new WaitForFixedUpdate(); yield return null;
            var afterGain = c.Rewards.Ledger.GetBalance(_player.Id);
            _player.Master.money -= 10;
            yield return new WaitForFixedUpdate(); yield return null;
            var afterSpend = c.Rewards.Ledger.GetBalance(_player.Id);
            Check(afterGain == ledgerBefore + 25 && afterSpend == ledgerBefore + 15 && _player.Master.money == (uint)afterSpend,
                $"gold from items: ledger {ledgerBefore} +25 = {afterGain}, -10 = {afterSpend} (HUD {_player.Master.money})");

            // Lobby time left, from the last remaining time received minus the real time since it
            // arrived. More than 10 s must remain for the phase change to prove that ready ended
            // the lobby early.
            var remaining = ClientMatchState.Remaining - (Time.unscaledTime - ClientMatchState.ReceivedAt);
            ShopMenu.ToggleReady();
            yield return WaitFor(() => c.Phase != MatchPhase.Preparation, 5f);
            Check(c.Phase != MatchPhase.Preparation && remaining > 10f,
                $"ready ended the lobby after round 1 early ({remaining:0} s were left): phase now {c.Phase}");
            // Tells the caller that the lobby routine has finished.
            state.Done = true;
        }

        // ---- helpers -----------------------------------------------------

        private static bool Owns(Inventory inventory, KeyValuePair<string, DropCategory> item,
            List<KeyValuePair<string, DropCategory>> all)
        {
            // Among legendary entries only the last one in the list is checked against the
            // equipment slot; earlier legendary entries always count as owned.
            if (IsLegendary(item.Value))
            {
                var last = all.Last(p => IsLegendary(p.Value));
                return item.Key != last.Key || inventory.currentEquipmentIndex == EquipmentCatalog.FindEquipmentIndex(item.Key);
            }
            var index = ItemCatalog.FindItemIndex(item.Key);
            // An unknown item name gives ItemIndex.None and counts as not owned.
            return index != ItemIndex.None && inventory.GetItemCountPermanent(index) > 0;
        }

        /// <summary>
        /// The legendary entries are the equipment kinds: Owns checks them against the one
        /// equipment slot, not the item stacks.
        /// </summary>
        private static bool IsLegendary(DropCategory category)
            => category == DropCategory.Equipment || category == DropCategory.LunarEquipment;

        /// <summary>
        /// Gives -1 when there is no local user or event system.
        /// </summary>
        private static int CursorOpeners()
            => RoR2.LocalUserManager.GetFirstLocalUser()?.eventSystem?.cursorOpenerCount ?? -1;

        /// <summary>
        /// The timeout counts unscaled time. On timeout the coroutine just ends, so callers must
        /// test the condition again.
        /// </summary>
        private static IEnumerator WaitFor(Func<bool> condition, float timeout)
        {
            var waited = 0f;
            while (!condition() && waited < timeout)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        private IEnumerator Capture(string name)
        {
            var dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "UCA-screens");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name + ".png");
            // A screenshot left over under the same name is deleted first. The three yields then
            // let the capture, which happens at the end of the frame, complete.
            if (File.Exists(path)) File.Delete(path);
            ScreenCapture.CaptureScreenshot(path);
            Line("screenshot " + name);
            yield return new WaitForEndOfFrame();
            yield return null;
            yield return null;
        }

        /// <summary>Round 2 runs a new plan that spawns identically on every arena at the expected monster level.</summary>
        private void EvaluateRound2(UcaMatchController c)
        {
            var runner = c.Runner;
            var expectedLevel = 3;
            // Each arena's history is sorted by wave and then order and turned into strings, so
            // the comparison covers whatever ToString includes.
            var histories = c.Registry.All
                .Select(p => runner.History(p.Arena).OrderBy(r => r.Wave).ThenBy(r => r.Order).Select(r => r.ToString()).ToList())
                .ToList();
            // Only the shared prefix is compared, because arenas may be at different spawn counts.
            // With 12, 10 and 11 spawns, the first 10 are compared; an arena without spawns fails
            // the check.
            var shortest = histories.Min(h => h.Count);
            var same = shortest > 0 && histories.All(h => h.Take(shortest).SequenceEqual(histories[0].Take(shortest)));
            // The monster level is checked only on the first participant's arena.
            var level = runner.History(c.Registry.All[0].Arena).All(r => r.Level == expectedLevel);
            // The new plan's checksum must differ from round 1's; both are logged as 16 hex
            // digits.
            Check(runner.Plan.Round == 2 && runner.Plan.Checksum() != _round1Checksum,
                $"round 2 started with a new plan (checksum {runner.Plan.Checksum():X16}, round 1 was {_round1Checksum:X16})");
            Check(same && level,
                $"round 2: {shortest} spawns compared on {histories.Count} arenas, identical {(same ? "yes" : "NO")}, monster level {expectedLevel}: {(level ? "yes" : "NO")}");
        }

        private void Conclude()
        {
            Check(_errors.Count == 0, $"unity errors during the scenario: {_errors.Count}");
            // Identical errors are grouped with a count, and at most 15 groups are listed.
            foreach (var g in _errors.GroupBy(e => e).Take(15)) Line($"       {g.Count()}x {g.Key}");
            _step = Step.Done;
            Log.Info("[DevScenario] " + Name + " report\n" + _report);
            Log.Info("[DevScenario] RESULT: " + (_pass ? "PASS" : "FAIL"));
            // With _quitWhenDone set, the game quits 3 s of real time after the result is logged.
            if (_quitWhenDone)
            {
                Log.Info("[DevScenario] Quitting the game in 3 s.");
                StartCoroutine(QuitLater());
            }
        }

        private static IEnumerator QuitLater()
        {
            yield return new WaitForSecondsRealtime(3f);
            Application.Quit();
        }

        private void Check(bool ok, string text)
        {
            // One failure makes the whole run fail; later passes never set the flag back.
            _pass &= ok;
            Line((ok ? "OK  " : "FAIL") + " " + text);
        }

        /// <summary>
        /// A failure is a Check that never passes, so it goes into the same report and pass flag.
        /// </summary>
        private void Fail(string text) => Check(false, text);
    }
}
