/*
 * The two match scenarios with duels, as a user starts them: the built example with DevScenario =
 * DuelTest or BotTest and QuitAfterScenario, the host's preset file the user writes, run until
 * the game quits. Each report must hold the lines of the jobs it drives, and the only FAIL lines
 * left are those that need the game's own AI or physics contact.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace UltimateCombatArena.Tests.Plugin;

public class DuelScenarioTests
{
    /// <summary>Every job line is reported OK, and every FAIL line holds one of the allowed ones.</summary>
    private static void AssertReport(string[] report, string[] jobs, string[] allowedFails)
    {
        string[] ok = report.Where(l => l.StartsWith("  OK   ", StringComparison.Ordinal)).ToArray();
        Assert.All(jobs, job => Assert.Contains(ok, l => l.Contains(job, StringComparison.Ordinal)));
        Assert.All(report.Where(l => l.StartsWith("  FAIL", StringComparison.Ordinal)),
            fail => Assert.Contains(allowedFails, a => fail.Contains(a, StringComparison.Ordinal)));
        Assert.DoesNotContain(report, l => l.Contains("Timed out in step", StringComparison.Ordinal)
            || l.Contains("Scenario exception", StringComparison.Ordinal));
        Assert.Contains("  OK   unity errors during the scenario: 0", report.Select(l => l.TrimEnd()));
    }

    /// <summary>
    /// Two phantom arenas give the player two opponents; the round limit ends the match after the
    /// third round (the player fights two duels and watches one) with the plain results screen.
    /// The turrets' farm is shortened, as the game's turret AI would clear the arena early.
    /// </summary>
    [Fact]
    public void DuelTestPlaysTheDuelsTheBetsAndTheResultsToTheLobby()
    {
        const string config = "[Diagnostics]\nDevScenario = DuelTest\nQuitAfterScenario = true\nTestPhantomParticipants = 2\n";
        const string preset = "@format=3\n@name=Duels\ngeneral.maxRounds=3\nceremony.enabled=false\ntimers.farmingSeconds=70\n";
        GameFixture.RunUntilQuit(config, preset, (output, folder) =>
        {
            Assert.Contains("Match preset 'Duels' applied: 3 values.", output);
            AssertReport(GameFixture.Report(output, "DuelTest"), new[]
            {
                // Pairing, bets placed in the bets tab, refused above the limit, paid out.
                "the player plays Engineer (EngiBody", ": one duel planned (", "bets board for round 1: 1 duel",
                "bet limit: 50% of ", "(one above 50% of the gold) is refused by the host: AboveMaximum",
                "bet on the own duel refused: DuelistCannotBet", "a win pays the player a legendary 20",
                "won by the player: P1 vs P", "the win against the bets paid the player a legendary 20 (expected 20)",
                "accepted: gold ", "watched duel Phantom ", "won: +", "after the duel the player's full health is back to",
                "outsider: Phantom ",
                // The relation rules and the turrets as the player's minions.
                "turrets: 2 spawned, owned by the player, classified as the player's minions",
                "a hit on a monster of another arena is blocked",
                // The match decided, the standings, the run ended and the lobby back.
                "match over, winner: Player", "one duel per round: 3 rounds, the player fought 2 and watched 1",
                "final screen with the standings: Player 3 (2/0/0)",
                "after the final screen the run ended by itself; lobby with mode UcaRun",
            }, new[]
            {
                // The game's turret AI picks and shoots the turrets' targets.
                "a turret targets a monster of the player's own arena",
                "monsters killed by the turrets are rewarded to the owner",
            });
            Assert.Contains("[Chat] Duel: Player vs Phantom", output);
            Assert.Contains("[DevScenario] Quitting the game in 3 s.", output);
        });
    }

    /// <summary>
    /// Three requested bots, the round limit of eight and two lives; the player's survivor is
    /// banned for players. uca_bots is typed in while round 1 farms.
    /// </summary>
    [Fact]
    public void BotTestPlaysTheBotsThroughTheMatchAndUcaBotsReportsThem()
    {
        const string config = "[Diagnostics]\nDevScenario = BotTest\nQuitAfterScenario = true\n";
        const string preset = "@format=3\n@name=Bots\ngeneral.maxRounds=8\ngeneral.startingLives=2\nceremony.enabled=false\n"
            + "bots.count=3\nbots.lineup=Merc, Huntress, Engi\ncharacters.bannedForPlayers=HuntressBody\n";
        GameFixture.RunUntilQuit(config, preset, (output, folder) =>
        {
            Assert.Contains("Match preset 'Bots' applied: 6 values.", output);
            // The banned survivor is swapped for another at the match start.
            var ban = Regex.Match(output, @"\[Bans\] Player: HuntressBody→(\w+)\.");
            Assert.True(ban.Success && ban.Groups[1].Value != "HuntressBody", "no replacement body");
            Assert.Contains("[Chat] Player: Huntress is banned in this match, playing ", output);
            // uca_bots typed in during the match lists every running bot's status.
            string typed = output[output.IndexOf("> uca_bots", StringComparison.Ordinal)..];
            Assert.All(new[] { "Mercenary (Bot) — MercBody, Normal; mode ", "Huntress (Bot) — HuntressBody, Normal; mode ",
                    "Engineer (Bot) — EngiBody, Normal; mode " },
                bot => Assert.Contains(bot, typed));
            Assert.Contains("  target: monster ", typed);
            Assert.Contains("  skill uses: Primary ", typed);
            AssertReport(GameFixture.Report(output, "BotTest"), new[]
            {
                // Spawned with their own brain, the game's AI off, on the player team, in the hub, strength.
                "3 bots in the match: ", "requested survivors: ",
                "Mercenary (Bot): own brain yes, game AI off yes, team Player, in the hub",
                "Huntress (Bot): own brain yes, game AI off yes, team Player, in the hub",
                "Engineer (Bot): own brain yes, game AI off yes, team Player, in the hub",
                "bot health 100%", "the player keeps the normal health and income",
                // Targets, tactics, skills pressed on the body.
                "round 2: Huntress (Bot) farmed its arena: ", "ranged bot (Huntress) keeps its distance",
                "Engineer bot places turrets: ", "round 1 duel finished: ", " skill slots in ",
                // Chests bought and bets weighed in the lobbies.
                "round 1 lobby: Mercenary (Bot) finished shopping: chests ", "bots evaluated the round's duel for a bet",
                // Hub boards and the training dummy.
                "lobby stand: 2 screens", "participants board lists everybody with health and lives",
                "duel board shows the next pair and the bets on it", "training dummy: 20 hits with 5 Brittle Crowns pay no gold",
                "training dummy: its meter counted 21 hits", "training dummy: pushed 4 m away it is put back on its spot",
                "training dummy: a small golem below its screen",
                // A death on the farm, its compensation and respawn; watching the farmers.
                "death on the farm, compensation at once", "death on the farm: out of this round's farming, lives 2 -> 1",
                "the player came back in the lobby, not on the arena", "the farm HUD shows the compensation",
                "farm spectating: press 1 follows ", "the key returns to the own camera",
                // The match decided, the run ended, the lobby back with the mode.
                "match over, winner: ", "after the final screen the run ended by itself; back in the lobby with the UCA mode",
            }, new[]
            {
                // Flying monsters keep their spawn height without the game's AI (the melee bot
                // can't reach them, so round 1's farm runs on its timer), the melee bot's dash is
                // the game's own movement, and nothing stops a body at the arena's walls without
                // physics contact.
                "round 1: a bot that cleared its arena got its next waves earlier than the timer",
                "melee bot (Mercenary) fights up close", " duel: Mercenary (Bot) used ",
                ") stayed on its own arena (", ": no bot fell out of its arena",
                " farming: no hit across arenas or against players",
            });
        }, ("Wave 2/3 started on Arena(4)", "uca_bots"));
    }
}
