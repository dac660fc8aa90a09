/*
 * The plug-in's console commands typed into the game's console after the load (GameHost.Submit):
 * each command's report from the game's content, then the argument rules of uca_chest_sim (an
 * unknown chest type warns, a missing one is refused, the count is bounded, a seed pins the run).
 */
using UltimateCombatArena.Core.Configuration;
using Xunit;

namespace UltimateCombatArena.Tests.Plugin;

/// <summary>
/// The "Game" collection shares one GameFixture, so every command runs against the single game
/// loaded for the test run.
/// </summary>
[Collection("Game")]
public class ConsoleCommandTests
{
    private readonly GameFixture game;

    public ConsoleCommandTests(GameFixture game)
    {
        this.game = game;
    }

    /// <summary>
    /// The '|' character separates several fragments in the first and more columns. Only the first
    /// fragment of first must start the report, and every fragment must appear somewhere in it.
    /// </summary>
    [Theory]
    [InlineData("uca_version", "Ultimate Combat Arena 0.16.1 |Game build: 1.5.1-stand-in (tested: yes)",
        "Network entry: com.pelnorio.UltimateCombatArena;0.16.1|Survivors: 4, items: 22, equipment: 6, elites: 2")]
    [InlineData("uca_catalog", "White: 4 droppable, 6 excluded, 0 DLC, 0 modded\n   Syringe, Hoof, SharpStone, IronBand",
        "Green: 4 droppable|Red: 3 droppable|LunarItem: 4 droppable|Equipment: 4 droppable|LunarEquipment: 1 droppable, 0 excluded, 0 DLC, 0 modded\n   CursedLens")]
    [InlineData("uca_chest_sim large 2000 7", "Large chest x2000, price rounds 1-5: 150 / 165 / 180 / 195 / 210",
        "  pool Green: 4 items, configured 60%|  pool Red: 3 items, configured 40%|  failures: 0; distinct items: 7; top: ")]
    [InlineData("uca_bots", "No bots are running (bots exist only on the host during a UCA match; setting bots.count).", "")]
    public void EachCommandReportsFromTheGamesContent(string line, string first, string more)
    {
        // Line endings are made uniform so that expected fragments containing "\n" match on any
        // platform.
        string report = game.Submit(line).Replace("\r\n", "\n");
        Assert.StartsWith(first.Split('|')[0], report);
        // RemoveEmptyEntries drops the empty part that an empty more column would leave.
        foreach (string part in (first + "|" + more).Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            Assert.Contains(part, report);
        }
        Assert.DoesNotContain("[Error", report);
        // No report may name BoostDamage anywhere.
        Assert.DoesNotContain("BoostDamage", report);
    }

    [Fact]
    public void SettingsListsEverySettingOrOnlyThoseTheFilterMatches()
    {
        int all = UcaSettings.Schema.All.Count;
        string[] every = Lines(game.Submit("uca_settings"));
        // The last line is a summary of the form "N of N settings.", and every other line is one
        // setting.
        Assert.Equal($"{all} of {all} settings.", every[^1]);
        Assert.Equal(all, every.Length - 1);

        string[] chest = Lines(game.Submit("uca_settings chest"));
        Assert.Contains("chests.large.baseCost = 150   [Chests, InGame] Chest price in round 1", chest);
        // The filter must match at least two settings but not all of them.
        Assert.InRange(chest.Length - 1, 2, all - 1);
        Assert.Equal($"{chest.Length - 1} of {all} settings.", chest[^1]);
        // Every line except the summary must contain "chest", ignoring case.
        Assert.All(chest[..^1], l => Assert.Contains("chest", l, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A word or a number that is no chest type only warns, while no argument at all fails with an
    /// error. A count of 0 becomes 1 and "many" becomes 10000. The type name ignores case.
    /// </summary>
    [Theory]
    [InlineData("uca_chest_sim huge", "[Warning] Unknown chest type. Use small, medium, large, equipment or lunar.")]
    [InlineData("uca_chest_sim 7 10 1", "[Warning] Unknown chest type. Use small, medium, large, equipment or lunar.")]
    [InlineData("uca_chest_sim", "[Error] Command \"uca_chest_sim\" failed: \"uca_chest_sim\" needs 1 argument(s), 0 given.")]
    [InlineData("uca_chest_sim Small 0 1", "Small chest x1, ")]
    [InlineData("uca_chest_sim small many 1", "Small chest x10000, ")]
    public void ChestSimRefusesWhatIsNoChestTypeAndBoundsTheCount(string line, string first)
    {
        Assert.StartsWith(first, Lines(game.Submit(line))[0]);
    }

    [Fact]
    public void AGivenSeedGivesTheSameSimulationEveryTime()
    {
        // Two runs with seed 42 must print identical text, line for line.
        Assert.Equal(game.Submit("uca_chest_sim medium 500 42"), game.Submit("uca_chest_sim medium 500 42"));
    }

    /// <summary>
    /// Splitting on '\n' with TrimEntries also strips any trailing '\r' and drops blank lines.
    /// </summary>
    private static string[] Lines(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
