/*
 * Gathers the knobs the round planner reads: wave timing and sizes, credit budgets, monster level
 * and stat scaling, boss and elite odds, reward rates, and which monsters and elites may appear.
 * An instance built directly carries the defaults below, while FromSettings fills every property
 * from a SettingsStore in a single object initializer.
 */
using System.Collections.Generic;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Configuration;

namespace UltimateCombatArena.Core.Waves;

/// <summary>
/// Tunables for the round planner.
/// </summary>
public sealed class WaveGenerationSettings
{
    /// <summary>Standard mode gold per unit of monster cost.</summary>
    public const double StandardGoldPerCost = 0.5;

    /// <summary>
    /// Defaults apply only to directly constructed instances; FromSettings overwrites each one with
    /// the stored value and does no clamping or validation of its own.
    /// </summary>
    public WaveSpawnMode Mode { get; set; } = WaveSpawnMode.ArenaWeights;
    public int WaveCount { get; set; } = 3;
    public double IntervalSeconds { get; set; } = 30;
    public int MonstersPerWave { get; set; } = 6;
    public int MonstersPerWaveGrowthPerRound { get; set; } = 2;
    public int CreditsPerWave { get; set; } = 90;
    public double CreditsGrowthPerRound { get; set; } = 0.35;
    public int MaxMonstersPerWave { get; set; } = 40;
    public int MonsterLevelBase { get; set; } = 1;
    public double MonsterLevelPerRound { get; set; } = 2;
    public double HealthMultiplier { get; set; } = 1;
    public double DamageMultiplier { get; set; } = 1;
    public int BossMinRound { get; set; } = 3;
    public double BossChance { get; set; } = 0.50;
    /// <summary>
    /// The default is tied to StandardGoldPerCost so the Standard-mode rate lives in one constant.
    /// </summary>
    public double GoldPerCost { get; set; } = StandardGoldPerCost;
    public double XpPerCost { get; set; } = 1;
    public double BossRewardMultiplier { get; set; } = 2;
    public bool ElitesEnabled { get; set; } = true;
    public int EliteMinRound { get; set; } = 1;
    public int EliteTier2MinRound { get; set; } = 5;
    public double EliteBaseChance { get; set; } = 0.10;
    public double EliteChanceGrowthPerRound { get; set; } = 0.05;
    public double EliteMaxFraction { get; set; } = 0.50;
    public int EliteMinGuaranteedPerRound { get; set; } = 1;
    public double EliteHealthMultiplier { get; set; } = 1;
    public double EliteDamageMultiplier { get; set; } = 1;
    public double EliteRewardMultiplier { get; set; } = 3;
    public bool AllowEliteBosses { get; set; } = true;
    public bool AllowDlcElites { get; set; } = true;
    public bool AllowModdedElites { get; set; } = true;
    /// <summary>
    /// Key sets and the weight map start empty rather than null, so a directly built instance can
    /// be read without null checks.
    /// </summary>
    public ISet<string> EliteBlacklist { get; set; } = new HashSet<string>();
    /// <summary>
    /// Typed as a read-only dictionary, so code holding the settings cannot add overrides through
    /// this property.
    /// </summary>
    public IReadOnlyDictionary<string, double> EliteWeightOverrides { get; set; } = new Dictionary<string, double>();
    public bool AllowDlcMonsters { get; set; } = true;
    public bool AllowModdedMonsters { get; set; } = true;
    public ISet<string> MonsterWhitelist { get; set; } = new HashSet<string>();
    public ISet<string> MonsterBlacklist { get; set; } = new HashSet<string>();

    /// <summary>
    /// Most properties mirror the Waves or Elites setting of the same name. The exceptions are
    /// gold, XP and boss reward, which come from the Economy group, plus
    /// MonstersPerWaveGrowthPerRound (read from MonstersPerWaveGrowth) and BossChance (read from
    /// BossChancePerRound). The four key lists and the weight overrides are stored as setting
    /// values and turned into a set or a key-to-weight map by KeyListParser. Each call builds a new
    /// instance, so later setting changes reach the planner only through another call.
    /// </summary>
    public static WaveGenerationSettings FromSettings(SettingsStore s) => new()
    {
        Mode = s.Get(UcaSettings.Waves.SpawnMode),
        WaveCount = s.Get(UcaSettings.Waves.WaveCount),
        IntervalSeconds = s.Get(UcaSettings.Waves.IntervalSeconds),
        MonstersPerWave = s.Get(UcaSettings.Waves.MonstersPerWave),
        MonstersPerWaveGrowthPerRound = s.Get(UcaSettings.Waves.MonstersPerWaveGrowth),
        CreditsPerWave = s.Get(UcaSettings.Waves.CreditsPerWave),
        CreditsGrowthPerRound = s.Get(UcaSettings.Waves.CreditsGrowthPerRound),
        MaxMonstersPerWave = s.Get(UcaSettings.Waves.MaxMonstersPerWave),
        MonsterLevelBase = s.Get(UcaSettings.Waves.MonsterLevelBase),
        MonsterLevelPerRound = s.Get(UcaSettings.Waves.MonsterLevelPerRound),
        HealthMultiplier = s.Get(UcaSettings.Waves.HealthMultiplier),
        DamageMultiplier = s.Get(UcaSettings.Waves.DamageMultiplier),
        BossMinRound = s.Get(UcaSettings.Waves.BossMinRound),
        BossChance = s.Get(UcaSettings.Waves.BossChancePerRound),
        GoldPerCost = s.Get(UcaSettings.Economy.MonsterGoldPerCost),
        XpPerCost = s.Get(UcaSettings.Economy.MonsterXpPerCost),
        BossRewardMultiplier = s.Get(UcaSettings.Economy.BossRewardMultiplier),
        ElitesEnabled = s.Get(UcaSettings.Elites.Enabled),
        EliteMinRound = s.Get(UcaSettings.Elites.MinRound),
        EliteTier2MinRound = s.Get(UcaSettings.Elites.Tier2MinRound),
        EliteBaseChance = s.Get(UcaSettings.Elites.BaseChance),
        EliteChanceGrowthPerRound = s.Get(UcaSettings.Elites.ChanceGrowthPerRound),
        EliteMaxFraction = s.Get(UcaSettings.Elites.MaxFraction),
        EliteMinGuaranteedPerRound = s.Get(UcaSettings.Elites.MinGuaranteedPerRound),
        EliteHealthMultiplier = s.Get(UcaSettings.Elites.HealthMultiplier),
        EliteDamageMultiplier = s.Get(UcaSettings.Elites.DamageMultiplier),
        EliteRewardMultiplier = s.Get(UcaSettings.Elites.RewardMultiplier),
        AllowEliteBosses = s.Get(UcaSettings.Elites.AllowEliteBosses),
        AllowDlcElites = s.Get(UcaSettings.Elites.AllowDlcElites),
        AllowModdedElites = s.Get(UcaSettings.Elites.AllowModdedElites),
        EliteBlacklist = KeyListParser.ParseKeys(s.Get(UcaSettings.Elites.Blacklist)),
        EliteWeightOverrides = KeyListParser.ParseWeights(s.Get(UcaSettings.Elites.WeightOverrides)),
        AllowDlcMonsters = s.Get(UcaSettings.Waves.AllowDlcMonsters),
        AllowModdedMonsters = s.Get(UcaSettings.Waves.AllowModdedMonsters),
        MonsterWhitelist = KeyListParser.ParseKeys(s.Get(UcaSettings.Waves.MonsterWhitelist)),
        MonsterBlacklist = KeyListParser.ParseKeys(s.Get(UcaSettings.Waves.MonsterBlacklist)),
    };
}
