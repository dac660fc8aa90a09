/*
 * Wave planning: every peer must build the same plan from the same seed and round.
 */
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Waves;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

public class WaveTests
{
    private static readonly MonsterDefinition[] Monsters =
    {
        new("Beetle", 8),
        new("Wisp", 10, isFlying: true),
        new("Golem", 40, MonsterSize.Large),
        new("Titan", 300, MonsterSize.Large, isChampion: true),
    };

    private static readonly EliteDefinition[] Elites = { new("Fire", 1, 6), new("Ice", 1, 6) };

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
        Assert.NotEqual(first.Checksum(), Plan(42, 4).Checksum());
        Assert.NotEqual(first.Checksum(), Plan(43, 3).Checksum());
    }
}
