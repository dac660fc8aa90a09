/*
 * Wave planning: every peer must build the same plan from the same seed and round. Wave timing:
 * when waves open, how many queued spawns may appear under the caps, and who cleared first.
 */
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Waves;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

public class WaveTests
{
    /// <summary>
    /// The monster and elite catalogs are fixed, so a plan can differ only by its seed and round.
    /// </summary>
    private static readonly MonsterDefinition[] Monsters =
    {
        new("Beetle", 8),
        new("Wisp", 10, isFlying: true),
        new("Golem", 40, MonsterSize.Large),
        new("Titan", 300, MonsterSize.Large, isChampion: true),
    };

    private static readonly EliteDefinition[] Elites = { new("Fire", 1, 6), new("Ice", 1, 6) };

    /// <summary>
    /// Every call builds a fresh default store with the same catalog and layout, so equal arguments
    /// must give equal plans.
    /// </summary>
    private static WavePlan Plan(ulong seed, int round) => WavePlanGenerator.Generate(seed, round,
        WaveGenerationSettings.FromSettings(UcaSettings.CreateDefaultStore()), Monsters, Elites,
        new ArenaSpawnLayout(6, 3, 2));

    [Fact]
    public void SameSeedAndRoundGiveTheSamePlanAndAnotherRoundAnother()
    {
        var first = Plan(42, 3);
        Assert.NotEmpty(first.Waves);
        Assert.Equal(first.Checksum(), Plan(42, 3).Checksum());
        Assert.Equal(first.ToCanonicalString(), Plan(42, 3).ToCanonicalString());
        // Changing only the round, or only the seed, must change the checksum.
        Assert.NotEqual(first.Checksum(), Plan(42, 4).Checksum());
        Assert.NotEqual(first.Checksum(), Plan(43, 3).Checksum());
    }

    [Fact]
    public void WavesOpenOnTimeAndQueuedSpawnsAppearUnderTheCaps()
    {
        var store = UcaSettings.CreateDefaultStore();
        store.Set(UcaSettings.Waves.GlobalMaxAlive, 12);
        var plan = Plan(42, 3);
        // In this trace nothing opens after 4.5 s and wave 0 opens at 5 s. The callback says for
        // each wave index whether it is cleared, and wave 0 reported cleared opens wave 1 in a
        // zero-length tick. With nothing cleared, wave 2 opens 40 s after wave 1.
        var shared = new WaveScheduler(plan, WaveSyncMode.AllClear, store.Get(UcaSettings.Waves.MaxWaitSeconds),
            store.Get(UcaSettings.Waves.FirstWaveDelaySeconds));
        Assert.Empty(shared.Tick(4.5, _ => true));
        Assert.Equal(new[] { 0 }, shared.Tick(0.5, _ => true));
        Assert.Equal(new[] { 1 }, shared.Tick(0, wave => wave == 0));
        Assert.Empty(shared.Tick(39, _ => false));
        Assert.Equal(1, shared.SecondsUntilNextWave(), 9);
        Assert.Equal(new[] { 2 }, shared.Tick(1, _ => false));
        Assert.True(shared.AllWavesStarted);
        // In Interval mode with no delay, one 60 s tick opens all three waves, so a single Tick
        // can return several indices.
        Assert.Equal(new[] { 0, 1, 2 }, new WaveScheduler(plan, WaveSyncMode.Interval, 0).Tick(60, _ => false));

        // Wave 0 opens at 5 s whether or not the arena is cleared. A cleared arena gets wave 1 one
        // second later. Without a clear, wave 2 follows 30 s after that.
        var arena = new ArenaWaveSchedule(plan.Waves.Count, 5, store.Get(UcaSettings.Waves.IntervalSeconds));
        Assert.Null(arena.Tick(4.9, true));
        Assert.Equal(0, arena.Tick(0.1, false));
        Assert.Equal(1, arena.Tick(1, true));
        Assert.Null(arena.Tick(29, false));
        Assert.Equal(2, arena.Tick(1, false));

        var cap = SpawnLimits.PerArenaCap(store.Get(UcaSettings.Waves.MaxAlivePerArena), store.Get(UcaSettings.Waves.GlobalMaxAlive), 3);
        var queue = new ArenaSpawnQueue();
        queue.Enqueue(plan.Waves[0].Spawns);
        // Release hands out spawns in queue order; here it gives the first three and keeps the
        // rest pending.
        Assert.Equal(plan.Waves[0].Spawns.Take(3), queue.Release(1, cap));
        Assert.Equal(plan.Waves[0].Spawns.Count - 3, queue.Pending);

        var race = new FirstClearRace();
        // The repeated 7 is dropped and the ids come back as 3 before 7 even though 7 came first.
        Assert.Equal(new[] { new ParticipantId(3), new ParticipantId(7) }, race.Finish(new[] { new ParticipantId(7), new ParticipantId(3), new ParticipantId(7) }));
        // Once the race has finishers, a later finisher gets an empty result but is still recorded
        // as finished.
        Assert.Empty(race.Finish(new[] { new ParticipantId(5) }));
        Assert.True(race.HasFinished(new ParticipantId(5)));
    }
}
