/*
 * The match as a user starts it: the built example with DevScenario = FarmingTest and
 * QuitAfterScenario, a host preset without duels (one player alone would decide the match) and a
 * longer opening lobby, run until the game quits. The scenario's report must hold the lines of
 * each job it drives; its only FAIL is the push against the barrier, which needs physics contact.
 */
using Xunit;

namespace UltimateCombatArena.Tests.Plugin;

public class FarmingScenarioTests
{
    private const string Config = "[Diagnostics]\nDevScenario = FarmingTest\nQuitAfterScenario = true\n";
    private const string Preset = "@format=3\n@name=Farming\ngeneral.duelsEnabled=false\ntimers.openingLobbySeconds=120\n";

    [Fact]
    public void FarmingTestRunsTheMatchThroughToItsReport()
    {
        GameFixture.RunUntilQuit(Config, Preset, (output, folder) =>
        {
            Assert.Contains("Match preset 'Farming' applied: 2 values.", output);
            Assert.Contains("Game mode 'UcaRun' registered", output);
            Assert.Contains("[Chat] Round 1: farming has begun.", output);
            string[] report = GameFixture.Report(output, "FarmingTest");
            string[] fails = report.Where(l => l.StartsWith("  FAIL", StringComparison.Ordinal)).ToArray();
            Assert.StartsWith("  FAIL lobby: pushed outward at 45 m/s above the stone wall", Assert.Single(fails));
            foreach (string job in new[]
            {
                "opening lobby before round 1", "client sees the lobby: phase Preparation, ready 0/1",
                "lobby: a body the game spawned", "lobby: 4 invisible barriers", "lobby banner with the shop key",
                "shop menu open with the mouse cursor", "Small: reroll done, tokens 2 -> 1",
                "raw reroll without tokens refused by the host: NoTokens",
                "second chest while choosing refused: ChoicePending", "chests opened through the menu: 5/5",
                "every reel stopped on an item with its icon", "unchosen lunar chest closed by the host with option 1",
                "ready ended the lobby early", "the menu closed itself when the lobby ended",
                "player 'Player' is on own arena", "farming: a body the game spawned", "farm HUD: 'Round 1",
                "round 1 farming: next to the timer 'Monster Lv. 1'", "waves started: 3/3",
                "kills by the player: 6, rewarded: 6", "wave clear: waves 1", "lost farm race", "gold: start",
                "HUD money", "client state: phase Farming", "chest request during farming refused by the host: WrongPhase",
                "after farming the player is back in the hub", "ready ended the lobby after round 1 early",
                "round 2 started with a new plan", "round 2: ", "unity errors during the scenario: 0",
            })
            {
                Assert.Contains(report, l => l.StartsWith("  OK   " + job, StringComparison.Ordinal));
            }
            Assert.True(File.Exists(Path.Combine(folder, "UCA-screens", "15-farm-hud.png")));
        });
    }
}
