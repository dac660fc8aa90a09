/*
 * Arena geometry: spawn points and navigation nodes stay inside the walls and off the obstacles,
 * the farm grid keeps its gaps, the barrier lights up only near a wall, and the hub's dummy rules.
 */
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Core.Waves;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

public class ArenaLayoutTests
{
    /// <summary>
    /// Two standard sizes, the hub at size 46 and one PvP template per PvpArenaKind value make up
    /// the pool, so a new enum member is checked by the spawn test without editing this list.
    /// </summary>
    private static IEnumerable<ArenaTemplate> All() =>
        new[] { ArenaTemplates.Standard(50), ArenaTemplates.Standard(120), ArenaTemplates.HubTemplate(46) }
            .Concat(Enum.GetValues(typeof(PvpArenaKind)).Cast<PvpArenaKind>().Select(ArenaTemplates.PvpFlat));

    /// <summary>
    /// Inside shrinks the walls by margin and grows every obstacle box by the same margin, height
    /// included. A point must then lie within the walls, at or above Y 0 and in no grown box. With
    /// SizeX 80 and margin 1 that allows |X| up to 39. A 4 wide, 3 high obstacle rejects points out
    /// to 3 units from its centre and up to Y 4.
    /// </summary>
    private static bool Inside(ArenaTemplate t, Vec3 p, double margin = 0) =>
        Math.Abs(p.X) <= t.SizeX / 2 - margin && Math.Abs(p.Z) <= t.SizeZ / 2 - margin && p.Y >= 0
        && !t.Obstacles.Any(o => Math.Abs(p.X - o.CenterX) <= o.SizeX / 2 + margin
                                 && Math.Abs(p.Z - o.CenterZ) <= o.SizeZ / 2 + margin && p.Y <= o.Height + margin);

    [Fact]
    public void EverySpawnPointLiesInsideTheWallsAndOffTheObstacles()
    {
        foreach (var t in All())
        {
            foreach (var kind in new[] { SpawnPointKind.Ground, SpawnPointKind.Air, SpawnPointKind.Large })
            {
                // Each spawn kind must have at least one point; otherwise the index loop below
                // would check nothing and pass on an empty layout.
                Assert.True(t.SpawnLayout.Count(kind) > 0, t.Key + " " + kind);
                for (var i = 0; i < t.SpawnLayout.Count(kind); i++)
                    Assert.True(Inside(t, t.GetSpawnPoint(kind, i), 1), $"{t.Key} {kind}{i}");
            }
            // Sixteen player starts are asked for, whatever count the layout holds, and every
            // lookup must still land inside with 1 unit of clearance.
            for (var i = 0; i < 16; i++)
                Assert.True(Inside(t, t.GetSpawnPoint(SpawnPointKind.PlayerStart, i), 1), $"{t.Key} start {i}");
            // ParticipantSpawn gets the same 1 unit clearance as the spawn points.
            Assert.True(Inside(t, t.ParticipantSpawn, 1), t.Key);
        }
    }

    [Fact]
    public void SpawnIndicesWrapAroundTheirKind()
    {
        var t = ArenaTemplates.Standard(80);
        var count = t.SpawnLayout.Count(SpawnPointKind.Ground);
        // Index count must give the same point as 0, and -1 the same as count - 1, so lookups wrap
        // in both directions; the points are compared through their ToString text.
        Assert.Equal(t.GetSpawnPoint(SpawnPointKind.Ground, 0).ToString(), t.GetSpawnPoint(SpawnPointKind.Ground, count).ToString());
        Assert.Equal(t.GetSpawnPoint(SpawnPointKind.Ground, count - 1).ToString(), t.GetSpawnPoint(SpawnPointKind.Ground, -1).ToString());
    }

    [Fact]
    public void DuelMarksFaceEachOtherAcrossTheCentre()
    {
        foreach (var kind in Enum.GetValues(typeof(PvpArenaKind)).Cast<PvpArenaKind>())
        {
            var t = ArenaTemplates.PvpFlat(kind);
            var a = t.GetSpawnPoint(SpawnPointKind.PlayerStart, 0);
            var b = t.GetSpawnPoint(SpawnPointKind.PlayerStart, 1);
            Assert.StartsWith("pvp.", t.Key);
            // Start 0 must stand more than 5 units from the centre and more than 10 from start 1,
            // measured horizontally, so the two duellists do not begin on top of each other.
            Assert.True(HubLayout.Horizontal(a, new Vec3(0, 0, 0)) > 5 && HubLayout.Horizontal(a, b) > 10, t.Key);
        }
    }

    [Fact]
    public void NavigationNodesKeepTheirMarginAndOrder()
    {
        var t = ArenaTemplates.Standard(80);
        // Ground nodes use spacing 5 and 1.5 clearance; air nodes use spacing 10, layers at
        // heights 6 and 14, and 2.5 clearance; each node is checked against its own clearance.
        var ground = t.GroundNodePositions(5, 1.5).ToList();
        var air = t.AirNodePositions(10, new double[] { 6, 14 }, 2.5).ToList();
        Assert.NotEmpty(ground);
        Assert.All(ground, p => Assert.True(Inside(t, p, 1.5) && p.Y == 0, p.ToString()));
        Assert.All(air, p => Assert.True(Inside(t, p, 2.5), p.ToString()));
        // Half of the air nodes sit at height 6, so both layers hold the same number of nodes.
        Assert.Equal(2 * air.Count(p => p.Y == 6), air.Count);
        // A second call must return the same nodes in the same order.
        Assert.Equal(ground.Select(p => p.ToString()), t.GroundNodePositions(5, 1.5).Select(p => p.ToString()));
    }

    [Fact]
    public void FarmArenasFillRowsWithTheGapBetweenWalls()
    {
        var t = ArenaTemplates.Standard(80);
        var origin = new Vec3(0, 1500, 0);
        // The step between arenas is 480, the size 80 plus the 400 gap, with 4 per row: index 0 is
        // the origin, index 3 ends row 0 at X 1440, and index 5 is row 1, column 1, at (480, 1500,
        // 480); Y keeps the origin height.
        Assert.Equal(origin.ToString(), ArenaGridLayout.OffsetFor(0, t, origin, 400, 4).ToString());
        Assert.Equal(new Vec3(1440, 1500, 0).ToString(), ArenaGridLayout.OffsetFor(3, t, origin, 400, 4).ToString());
        Assert.Equal(new Vec3(480, 1500, 480).ToString(), ArenaGridLayout.OffsetFor(5, t, origin, 400, 4).ToString());
    }

    [Fact]
    public void TheBarrierGlowsOnlyNearAWall()
    {
        // Proximity is 1 at -0.5, still above 0.6 at 1.2 and 0 by 17.5; PatchRadius grows with its
        // input.
        Assert.Equal(1, ArenaBarrier.Proximity(-0.5));
        Assert.True(ArenaBarrier.Proximity(1.2) > 0.6);
        Assert.Equal(0, ArenaBarrier.Proximity(17.5));
        Assert.True(ArenaBarrier.PatchRadius(1) > ArenaBarrier.PatchRadius(0.2));
        // Falloff is 1 at distance 0 and 0 at the end of its range, and a zero range yields 0.
        Assert.Equal(1, ArenaBarrier.Falloff(0, 4));
        Assert.Equal(0, ArenaBarrier.Falloff(4, 4));
        Assert.Equal(0, ArenaBarrier.Falloff(1, 0));
    }

    [Fact]
    public void TheDummyStaysOnItsSpotInTheSouthAndHelpersFollowTheirOwner()
    {
        // Size 46 puts the walls at ±23, so the dummy spot lies in the south half, below Z 0, and
        // the stand's back edge and half width stay short of the wall.
        var spot = HubLayout.DummySpot(46);
        Assert.True(spot.Z < 0 && spot.Z > -23 && HubLayout.StandBackZ(46) < 23);
        Assert.True(HubLayout.StandHalfWidth < 23);
        // Half a unit of sideways drift does not count as straying; 4 units sideways with half a
        // unit of lift does.
        Assert.False(HubLayout.DummyStrayed(spot, new Vec3(spot.X + 0.5, spot.Y, spot.Z)));
        Assert.True(HubLayout.DummyStrayed(spot, new Vec3(spot.X + 4, spot.Y + 0.5, spot.Z)));
        // HelperMayAttackDummy refuses a null first argument and 50 against 100, but allows 99
        // against 100.
        Assert.False(HubLayout.HelperMayAttackDummy(null, 100f));
        Assert.True(HubLayout.HelperMayAttackDummy(99f, 100f));
        Assert.False(HubLayout.HelperMayAttackDummy(50f, 100f));
    }
}
