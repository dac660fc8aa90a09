/*
 * The round's farmed gold that the farm-death compensation and the bots' income check rest
 * on: kill gold and wave-clear gold paid now both count, each key once, so a farmer who cleared a
 * wave and then died is owed only the rest of the round.
 */
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Waves;
using UltimateCombatArena.Match;
using Xunit;

namespace UltimateCombatArena.Tests.Plugin;

[Collection("Game")]
public sealed class FarmGoldTests
{
    [Fact]
    public void WaveClearsCountAsFarmedGoldOnceAndAreNotCompensatedAgain()
    {
        ParticipantRegistry registry = ParticipantRegistry.BuildFromRun(1, 3);
        MatchParticipant farmer = registry.All.Last();
        using var rewards = new RewardService(registry, new EconomyLedger(100_000), () => null);
        var plan = new WavePlan(1, WaveSpawnMode.ArenaWeights, new[]
        {
            new WaveDefinition(0, 0, new[] { new WaveSpawn { MonsterKey = "Beetle", GoldReward = 10, Value = 40, XpReward = 8 } }),
            new WaveDefinition(1, 30, new[] { new WaveSpawn { MonsterKey = "Golem", GoldReward = 30, Value = 60, XpReward = 20 } }),
        });
        long waveClear = FarmRewards.WaveClearReward(plan, 0, 25);

        rewards.Pay(farmer, 10, GoldReason.MonsterKill, "kill:test:1");
        Assert.Equal(waveClear, rewards.Pay(farmer, waveClear, GoldReason.FarmWaveClear, "waveclear:test:0"));
        Assert.Equal(0, rewards.Pay(farmer, waveClear, GoldReason.FarmWaveClear, "waveclear:test:0"));
        rewards.Pay(farmer, 99, GoldReason.OutsiderSupport, "outsider:test");

        Assert.Equal(10 + waveClear, rewards.RoundFarmedGold(farmer));
        FarmDeathCompensation owed = FarmRewards.DeathCompensation(plan, 25, rewards.RoundFarmedGold(farmer), 8, 100, 100);
        Assert.Equal(FarmRewards.FullClearGold(plan, 25) - 10 - waveClear, owed.Gold);
    }
}
