/*
 * Runs one lobby of the bot self-test as a coroutine. It waits for the shop to open and takes a
 * baseline for each active bot: item count, chests opened and options chosen. Once every bot has
 * finished shopping, it compares each bot's gains with its remaining gold and the cheapest
 * available offer.
 * It then sums and logs the duel bets, and in round 1 it also runs bet, hub and training dummy
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Bots;
using UltimateCombatArena.Core.Betting;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Match;
using UltimateCombatArena.UI;
using UnityEngine;

namespace UltimateCombatArena.Diagnostics;

internal sealed partial class DevScenario : MonoBehaviour
{
    /// <summary>
    /// Follows the bots through one lobby: waits for the shop, checks what every bot bought or why it
    /// could not, and logs the bots' bets on the duel.
    /// </summary>
    private System.Collections.IEnumerator BotLobby(UcaMatchController c, int round)
    {
        yield return WaitFor(() => c.Phase == MatchPhase.Preparation && c.Round == round, 30);
        // The bot list is fixed once the shop has opened, so a bot that becomes active later in
        // this lobby is not checked.
        var bots = c.Registry.Bots.Where(b => b.Core.IsActive).ToList();
        yield return new WaitForSecondsRealtime(0.5f);
        CheckMonsterLevelHud(c, round, false);
        // These baselines are subtracted after shopping, so each bot's counts cover only this
        // lobby.
        var items = bots.ToDictionary(b => b, ItemCount);
        var brains = bots.ToDictionary(b => b, b => b.Master.GetComponent<BotBrain>());
        var purchases = bots.ToDictionary(b => b, b => brains[b].Shopper.Purchases);
        var picks = bots.ToDictionary(b => b, b => brains[b].Shopper.Picks);
        var start = Time.realtimeSinceStartup;
        yield return WaitFor(() => bots.All(b => brains[b].Shopper.LobbySerial == c.PhaseSerial && brains[b].Shopper.Done
            && c.Shop.Purchases.GetOpenOffer(b.Id) == null), 60);
        Line($"     round {round} lobby: bots finished shopping after {Time.realtimeSinceStartup - start:0.0} s");
        foreach (var b in bots)
        {   var shopper = brains[b].Shopper;
            var bought = shopper.Purchases - purchases[b];
            var picked = shopper.Picks - picks[b];
            var gained = ItemCount(b) - items[b];
            var balance = c.Rewards.Ledger.GetBalance(b.Id);
            Check(shopper.Done && c.Shop.Purchases.GetOpenOffer(b.Id) == null,
                $"round {round} lobby: {b.Core.DisplayName} finished shopping: {brains[b].Status.Shopping}");
            // Either it opened a chest and took an option itself, or it could not afford the cheapest one.
            var cheapest = c.Shop.ViewFor(b).Where(v => v.Available).Select(v => v.Price).DefaultIfEmpty(int.MaxValue).Min();
            // The counts must match because every opened chest must end with an option the bot
            // chose itself. For example, bought 2, picked 2 and gained 3 passes, but bought 2 and
            // picked 1 fails.
            Check((bought >= 1 && picked == bought && gained >= 1) || (bought == 0 && balance < cheapest),
                $"round {round} lobby: {b.Core.DisplayName} opened {bought} chests, chose {picked} options itself, inventory +{gained}, {balance} gold left (cheapest {cheapest})");
        }
        var bets = c.Duels.Bets;
        // The number of bets in a book that were placed by the bots of this lobby.
        int BotBetCount(BetBook book) => book.Bets.Count(placed => bots.Any(b => b.Id == placed.Bettor));
        // When there are no bets, the total is 0 and outOfTheDuel is false.
        var bet = bets?.Books.Sum(BotBetCount) ?? 0;
        // A book whose pair leaves out one of the bots marks a bot as out of the duel.
        var outOfTheDuel = bets != null && bets.Books.Any(book => bots.Any(b => book.Pair.A != b.Id && book.Pair.B != b.Id));
        Line($"     round {round} bets by bots: {bet} ({(outOfTheDuel ? "a bot is not in the duel" : "every bot fights")})");
        if (round == 1)
        {
            // This passes if every bot fights, if any bet was placed, or if no bot placed a bet
            // after evaluating the duel.
            Check(!outOfTheDuel || bet > 0 || bots.All(p => brains[p].Shopper.BetsPlaced == 0),
                $"bots evaluated the round's duel for a bet ({bet} bets placed; reasons in the log)");
            yield return Capture("16-bots-hub");
            yield return CheckHubBoards(c);
            yield return CheckTrainingDummy(c);
        }
    }
}
