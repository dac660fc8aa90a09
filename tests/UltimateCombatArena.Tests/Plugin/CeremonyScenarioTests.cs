/*
 * The endgame as a user starts it: the built example with DevScenario = CeremonyTest,
 * QuitAfterScenario and CeremonyBotsAsPlayers, a host preset with five bots of one life and the
 * ten nominations of the scenario's long match, run until the game quits. The report must follow
 * the ceremony stage by stage back to the lobby, and the telemetry file must be written. The
 * dungeon's vault ribs must follow the vault down to the walls.
 */
using UltimateCombatArena.Core.Endgame.Ceremony;
using UltimateCombatArena.Endgame;
using UnityEngine;
using Xunit;

namespace UltimateCombatArena.Tests.Plugin;

public class CeremonyScenarioTests
{
    private const string Config =
        "[Diagnostics]\nDevScenario = CeremonyTest\nQuitAfterScenario = true\nCeremonyBotsAsPlayers = true\n";

    private const string Preset = "@format=3\n@name=Ceremony\nbots.count=5\ngeneral.startingLives=1\nawards.count=10\n"
        + "awards.manual=goldCollector,damageOverlord,healingMachine,eliteHunter,arenaDominator,monsterSlayer,ironWall,"
        + "speedDemon,treasureHunter,punchingBag\n";

    [Fact]
    public void CeremonyTestFollowsTheCeremonyFromTheMatchEndBackToTheLobby()
    {
        GameFixture.RunUntilQuit(Config, Preset, (output, folder) =>
        {
            string[] report = GameFixture.Report(output, "CeremonyTest");
            // The one check the stand-ins leave failing: it wants the bodies in the dungeon to have
            // no inventory, while a body reads its master's (emptied) inventory.
            Assert.StartsWith("  FAIL nobody keeps items or equipment in the dungeon (items/equipment): Player 0/None",
                Assert.Single(report, l => l.StartsWith("  FAIL", StringComparison.Ordinal)));
            foreach (string job in new[]
            {
                // Statistics and trophies, the outcome computed and sent.
                "the bots died on the farm with 1 life: the match is over", "\"Match complete\" on screen",
                "statistics frozen, the ceremony computed", "places: 1. Player", "champion (rule Trophy): Player",
                "the cage: Cage, prisoner ", "the long match: 10 nominations presented (expected 10), 6 different winners",
                // The dungeon, the client's confirmation, the players placed.
                "the ceremony reached this game and the dungeon is built (serial 1, masters 6)",
                "everybody moved into the dungeon: 6 bodies", "the player stands in the dungeon",
                // Camera, HUD texts, cage, celebration.
                "cinematic camera True, dungeon light True", "the first nomination card: \"Gold Collector\"",
                "the final ranking is on screen", "champion title: \"CHAMPION\"", "name plates over the players: 6",
                "the cage came down on the last place", "last place title: \"LAST PLACE\"",
                "celebration: the camera is the player's again", "the host released the prisoner: the cage door is open",
                // The results window with its tabs, then back to the lobby.
                "the host ended the celebration: final results on screen (FinalResults)",
                "results tab overview: 6 rows", "results tab awards: 10 rows", "results tab duels: 24 rows",
                "in the lobby the curtain lifted smoothly", "after the ceremony: back in the lobby, the dungeon removed (True)",
                "the screen went black 2 times", "unity errors during the scenario: 0",
            })
            {
                Assert.Contains(report, l => l.StartsWith("  OK   " + job, StringComparison.Ordinal));
            }
            Assert.DoesNotContain("Timed out in step", output);
            Assert.True(new FileInfo(Path.Combine(folder, "UCA-screens", "ceremony-telemetry.csv")).Length > 0);
        });
    }
}

/// <summary>The dungeon as the ceremony builds it, on the stand-ins in this process.</summary>
[Collection("Game")]
public class DungeonTests
{
    [Fact]
    public void TheDungeonsVaultRibsSlopeDownOutwardLikeTheVault()
    {
        Transform root = new GameObject("UCA_Dungeon").transform;
        DungeonBuilder.Build(root, new CeremonyOutcome(), new DungeonOptions());
        Transform[] ribs = root.GetComponentsInChildren<Transform>().Where(t => t.name == "Rib").ToArray();
        Assert.Equal(48, ribs.Length);
        // A rib's length runs outward along its forward axis, so its outer end must lie lower.
        Assert.All(ribs, rib => Assert.True(rib.forward.y < 0f, $"the rib at {rib.localPosition} rises outward"));
        UnityEngine.Object.Destroy(root.gameObject);
    }
}
