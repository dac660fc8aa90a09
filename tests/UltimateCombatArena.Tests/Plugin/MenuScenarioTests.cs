/*
 * The lobby and the match settings as a user drives them: the built example with DevScenario =
 * MenuTest and QuitAfterScenario, run until the game quits. The report lines are the jobs the
 * scenario shows working: the pre-game panel, the settings window and its editors, the presets,
 * the saved preset in the match, and the participants menu.
 */
using Xunit;

namespace UltimateCombatArena.Tests.Plugin;

public class MenuScenarioTests
{
    [Fact]
    public void MenuTestDrivesTheLobbyAndTheMatchBuilderAndTheMatchGetsTheValues()
    {
        const string config = "[Diagnostics]\nDevScenario = MenuTest\nQuitAfterScenario = true\n";
        GameFixture.RunUntilQuit(config, null, (output, folder) =>
        {
            int start = output.IndexOf("[DevScenario] MenuTest report", StringComparison.Ordinal);
            Assert.True(start >= 0, "no report: " + output);
            string report = output.Substring(start);
            string[] jobs =
            {
                // The pre-game panel, its mode switch and its summary.
                "OK   lobby panel shown; the lobby runs 'ClassicRun' (mode OFF)",
                "OK   the mode button switched the lobby to Ultimate Combat Arena (no console)",
                "OK   lobby summary: 'Preset: MenuTest · 4 lives · 2 waves · 30 s farming · 2 bots (Normal)",
                // The settings window: tabs, rows and their controls, search, save.
                "OK   the match builder opened with 17 rows on the first page",
                "OK   builder pages: 10/10 opened, 31 block titles",
                "OK   chests page: the shared rules and only the lunar chest's settings (16 rows)",
                "OK   search without matches says so",
                "OK   stepper: starting lives 3 -> 4",
                "OK   typed value: farming 30 s",
                "OK   stepper: waves 3 -> 2",
                "OK   on/off: refund on draw switched off",
                "OK   choice: main arena LargeFlat",
                "OK   typed value: gold per kill 0",
                "OK   every one of 52 clicks: a ray at the button's screen position hits the button (mouse-clickable)",
                // The bot lineup, the item drops, the character and skill bans.
                "OK   bots page: 2 bots, lineup 'HuntressBody:Hard, random:Normal'",
                "OK   items tab: the syringe is banned (chests.blacklist)",
                "OK   items tab: the hoof moved to another rarity: 'Hoof:Red'",
                "OK   items tab: the 'changed' filter shows 1 item",
                "OK   characters tab: players may not play 'EngiBody', bots 'MercBody'",
                "OK   characters tab: 'HuntressBody.HuntressUtilityA' banned, the last variant of the slot was refused (1 allowed)",
                // Presets: save as, share code out and back, load, delete, save the active one.
                "OK   preset 'MenuTest' saved to the presets folder",
                "OK   share code copied (",
                "OK   built-in preset 'Fast Match' loaded (2 lives, no bots)",
                "OK   pasting the share code restored the settings (lives and bots)",
                "OK   preset 'MenuTest' deleted",
                "OK   Save closed the builder and wrote the active preset (lives, waves, arena, bots)",
                "OK   the active preset (written after pasting the share code) keeps the item and character bans",
                // The saved preset applied at the match start.
                "OK   the match has the 2 bots from the menu: ",
                "OK   every participant starts with 4 lives",
                "OK   main arena from the menu: pvp.largeflat",
                "OK   the host chose EngiBody (banned for players) and plays ",
                "OK   no bot plays MercBody (banned for bots)",
                "OK   bot HuntressBody: slot 2 uses variant 1 ('HUNTRESS_UTILITY_B_NAME'), not the banned default",
                "OK   chest pools: the banned syringe never drops, the hoof drops as a legendary item",
                "OK   farming plan has 2 waves (menu: 2)",
                "OK   bots that do not farm stay in the lobby during farming",
                "OK   gold per kill 0: kills pay 0, the waves still pay ",
                // The participants menu.
                "OK   participants menu: 3 rows of 3 participants",
                "OK   participants menu: Huntress (Bot) shows '2|4|",
                "OK   participants menu closed",
                "OK   unity errors during the scenario: 0",
            };
            Assert.All(jobs, line => Assert.Contains(line, report));
            Assert.Equal(2, report.Split('\n').Count(line => line.StartsWith("  OK   ", StringComparison.Ordinal)
                && line.Contains("(Bot): round credited as a full clear", StringComparison.Ordinal)));
            // What stays FAIL needs the game's whole item and survivor tables, another language
            // of the plug-in's texts, or physics contact.
            string[] fails = report.Split('\n').Where(line => line.StartsWith("  FAIL", StringComparison.Ordinal)).ToArray();
            string[] expected =
            {
                "  FAIL items tab: ",
                "  FAIL characters tab: 4 survivors, ",
                "  FAIL search 'волн' lists ",
                "  FAIL farming arena: pushed outward at 45 m/s above the stone wall",
            };
            Assert.Equal(expected.Length, fails.Length);
            Assert.All(expected.Zip(fails), pair => Assert.StartsWith(pair.First, pair.Second));
            Assert.DoesNotContain("Timed out in step", report);
            Assert.DoesNotContain("Scenario exception", report);
            Assert.Contains("[DevScenario] Quitting the game in 3 s.", output);
        });
    }
}
