/*
 * Builds a round's wave plan in four passes: it filters the monster and elite pools, fills each
 * wave by count or by credit budget, optionally adds a boss to the final wave, and then trims or
 * tops up elites across the whole round. Only after that does it assign order, spawn points,
 * level, multipliers and rewards. A single seeded random stream drives every choice in a fixed
 * call order. The spawn point cursors share that stream, so adding, removing or reordering any
 * draw changes every pick that follows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Common;

namespace UltimateCombatArena.Core.Waves;

/// <summary>
/// Plans every wave of a match from a seed. The plan depends on (matchSeed, round) and the
/// generation settings only, so peers get identical plans; any peer can also regenerate the same
/// spawn for a round without the others present (deterministic wave generation). Spawn points are
/// cycled from a seeded start so consecutive waves look different.
/// </summary>
public static class WavePlanGenerator
{
    /// <summary>
    /// Rejects rounds below 1. Monster keys stored in spawns must exist in monsterPool, because the
    /// final pass looks each definition up there.
    /// </summary>
    public static WavePlan Generate(ulong matchSeed, int round, WaveGenerationSettings settings,
        IReadOnlyList<MonsterDefinition> monsterPool, IReadOnlyList<EliteDefinition> elitePool,
        ArenaSpawnLayout layout)
    {
        if (round < 1) throw new ArgumentOutOfRangeException(nameof(round));

        // Every later random draw, including the spawn point cursor starts, comes from this one
        // stream in a fixed order.
        var rng = SeedDeriver.Create(matchSeed, "uca.waves", round);
        var regular = FilterMonsters(monsterPool, settings, round, champions: false);
        var champions = FilterMonsters(monsterPool, settings, round, champions: true);
        var elites = FilterElites(elitePool, settings, round);
        // Elites need the setting switched on, the minimum round reached and at least one elite
        // left after filtering. Otherwise both fill methods receive null and roll no elites.
        bool elitesActive = settings.ElitesEnabled && round >= settings.EliteMinRound && elites.Count > 0;

        // Built before the wave loop, so the cursor start draws come before any monster draws.
        var cursors = new SpawnPointCursors(layout, rng);
        var waves = new List<WaveDefinition>(settings.WaveCount);
        var all = new List<WaveSpawn>();

        for (int waveIndex = 0; waveIndex < settings.WaveCount; waveIndex++)
        {
            var spawns = new List<WaveSpawn>();
            if (regular.Count > 0)
            {
                if (settings.Mode == WaveSpawnMode.VanillaBudget)
                    FillByBudget(spawns, rng, settings, round, regular, elitesActive ? elites : null);
                else
                    FillByCount(spawns, rng, settings, round, regular, elitesActive ? elites : null);
            }

            // Only the last wave can get a boss. The chance roll happens only when the earlier
            // conditions hold, so a round with no champions draws nothing here.
            if (waveIndex == settings.WaveCount - 1 && champions.Count > 0 && round >= settings.BossMinRound
                && rng.Chance(settings.BossChance))
            {
                var boss = PickMonster(rng, champions);
                EliteDefinition? bossElite = null;
                if (elitesActive && settings.AllowEliteBosses && boss.CanBeElite && rng.Chance(EliteChance(settings, round)))
                    bossElite = PickElite(rng, elites, settings);
                spawns.Add(CreateSpawn(settings, round, boss, bossElite, isBoss: true));
            }

            // Start times are wave index times the interval, so an interval of 20 gives waves at
            // 0, 20 and 40 seconds.
            waves.Add(new WaveDefinition(waveIndex, waveIndex * settings.IntervalSeconds, spawns));
            all.AddRange(spawns);
        }

        // Elite limits are applied across all waves of the round, and only in ArenaWeights mode.
        if (settings.Mode == WaveSpawnMode.ArenaWeights && elitesActive)
            EnforceEliteLimits(all, rng, settings, elites);

        // assign spawn points and stats last, after the elite limits above are enforced
        foreach (var wave in waves)
        {
            for (int i = 0; i < wave.Spawns.Count; i++)
            {
                var s = wave.Spawns[i];
                s.Order = i;
                // Keys come from the filtered pool, which is a subset of monsterPool. If
                // monsterPool holds duplicate keys, the first match wins.
                var def = monsterPool.First(m => m.Key == s.MonsterKey);
                s.PointKind = KindFor(def, layout);
                s.PointIndex = cursors.Next(s.PointKind);
                ApplyStatsAndRewards(s, settings, round, def);
            }
        }

        return new WavePlan(round, settings.Mode, waves);
    }

    /// <summary>
    /// Grows linearly per round and is clamped to [0, 1]. For example, a base of 0.1 with growth
    /// 0.05 gives 0.1 + 0.05 × 4 = 0.3 in round 5.
    /// </summary>
    public static double EliteChance(WaveGenerationSettings s, int round)
        => Math.Clamp(s.EliteBaseChance + s.EliteChanceGrowthPerRound * (round - 1), 0, 1);

    private static void FillByCount(List<WaveSpawn> spawns, DeterministicRandom rng, WaveGenerationSettings s,
        int round, List<MonsterDefinition> regular, List<EliteDefinition>? elites)
    {
        // For example, 4 per wave with growth 2 gives 4 + 2 × 2 = 8 in round 3, capped at
        // MaxMonstersPerWave.
        int count = Math.Min(s.MaxMonstersPerWave, s.MonstersPerWave + s.MonstersPerWaveGrowthPerRound * (round - 1));
        double eliteChance = elites != null ? EliteChance(s, round) : 0;
        for (int i = 0; i < count; i++)
        {
            var m = PickMonster(rng, regular);
            EliteDefinition? elite = null;
            if (elites != null && m.CanBeElite && rng.Chance(eliteChance))
                elite = PickElite(rng, elites, s);
            spawns.Add(CreateSpawn(s, round, m, elite, isBoss: false));
        }
    }

    private static void FillByBudget(List<WaveSpawn> spawns, DeterministicRandom rng, WaveGenerationSettings s,
        int round, List<MonsterDefinition> regular, List<EliteDefinition>? elites)
    {
        // For example, 100 credits with growth 0.1 gives 100 × (1 + 0.1 × 2) = 120 in round 3.
        double credits = s.CreditsPerWave * (1 + s.CreditsGrowthPerRound * (round - 1));
        // elite tiers, ordered by their cheapest cost multiplier ascending
        var tierOptions = elites?.GroupBy(e => e.Tier)
            .OrderBy(g => g.Min(e => e.CostMultiplier)).ToList() ?? new List<IGrouping<int, EliteDefinition>>();

        // Stops at the monster cap or when no regular monster fits the remaining credits.
        while (spawns.Count < s.MaxMonstersPerWave)
        {
            var affordable = regular.Where(m => m.BaseCost <= credits).ToList();
            if (affordable.Count == 0) break;
            var m = PickMonster(rng, affordable);
            // A spawn always costs at least 1 credit, so zero-cost monsters still drain the
            // budget.
            double totalCost = Math.Max(1, m.BaseCost);
            List<EliteDefinition>? pickFrom = null;
            if (m.CanBeElite)
            {
                // Tiers are visited in ascending cheapest cost, so the last affordable tier wins.
                // The elite is then picked by weight from that whole tier, while the charge uses
                // the tier's cheapest multiplier.
                foreach (var tier in tierOptions)
                {
                    double eliteCost = m.BaseCost * tier.Min(e => e.CostMultiplier);
                    if (eliteCost <= credits)
                    {
                        pickFrom = tier.ToList();
                        totalCost = Math.Max(totalCost, eliteCost);
                    }
                }
            }
            var elite = pickFrom != null ? PickElite(rng, pickFrom, s) : null;
            spawns.Add(CreateSpawn(s, round, m, elite, isBoss: false));
            credits -= totalCost;
        }
    }

    private static void EnforceEliteLimits(List<WaveSpawn> all, DeterministicRandom rng,
        WaveGenerationSettings s, List<EliteDefinition> elites)
    {
        int regularTotal = all.Where(x => !x.IsBoss).Count();
        // For example, a fraction of 0.25 with 10 regular spawns allows floor(2.5) = 2. The 1e-9
        // keeps a product like 0.3 × 10, which lands slightly below 3, at 3.
        int maxElites = (int)Math.Floor(s.EliteMaxFraction * regularTotal + 1e-9);
        var elited = all.Where(x => x.IsElite && !x.IsBoss).ToList();
        if (elited.Count > maxElites)
        {
            // keep a random subset of the allowed size
            rng.Shuffle(elited);
            // After shuffling, the first excess entries lose their elite, leaving a random subset
            // of size maxElites.
            for (int i = 0; i < elited.Count - maxElites; i++) elited[i].EliteKey = null;
        }

        // guarantee a minimum once elites unlock
        int needed = Math.Min(s.EliteMinGuaranteedPerRound, maxElites) - all.Count(x => x.IsElite && !x.IsBoss);
        // The guarantee is capped by maxElites. For example, a guarantee of 2, a cap of 1 and no
        // elites give needed = 1.
        if (needed > 0)
        {
            // Only non-boss spawns with a key whose monster allows elites qualify. With fewer
            // candidates than needed, the guarantee is only partly met.
            var candidates = all.Where(x => !x.IsElite && !x.IsBoss && x.MonsterKey.Length > 0 && x.CanBeEliteHint).ToList();
            rng.Shuffle(candidates);
            for (int i = 0; i < needed && i < candidates.Count; i++)
                candidates[i].EliteKey = PickElite(rng, elites, s).Key;
        }
    }

    /// <summary>
    /// Produces a bare spawn. Order, point, level, multipliers and rewards are filled in by the
    /// final pass of Generate.
    /// </summary>
    private static WaveSpawn CreateSpawn(WaveGenerationSettings s, int round, MonsterDefinition m,
        EliteDefinition? elite, bool isBoss)
        => new()
        {
            MonsterKey = m.Key,
            EliteKey = elite?.Key,
            IsBoss = isBoss,
            CanBeEliteHint = m.CanBeElite,
        };

    /// <summary>
    /// Rounds below 1 count as round 1, and the result is at least 1. For example, base 1 with 0.5
    /// per round gives 2.5 in round 4, which rounds away from zero to 3.
    /// </summary>
    public static int MonsterLevel(WaveGenerationSettings s, int round)
        => Math.Max(1, (int)Math.Round(s.MonsterLevelBase + s.MonsterLevelPerRound * (Math.Max(1, round) - 1), MidpointRounding.AwayFromZero));

    /// <summary>
    /// Monster level shown to a player depending on the match phase. During a round's setup and
    /// farming the level of the current round is shown; in every other phase the level of the
    /// following round (round + 1). Formula unchanged — only the round fed into it.
    /// </summary>
    public static int ShownMonsterLevel(WaveGenerationSettings s, Match.MatchPhase phase, int round)
        => phase is Match.MatchPhase.RoundInitialization or Match.MatchPhase.Farming
            ? MonsterLevel(s, Math.Max(1, round))
            : MonsterLevel(s, Math.Max(0, round) + 1);

    private static void ApplyStatsAndRewards(WaveSpawn spawn, WaveGenerationSettings s, int round, MonsterDefinition def)
    {
        spawn.Level = MonsterLevel(s, round);
        spawn.HealthMultiplier = s.HealthMultiplier * (spawn.IsElite ? s.EliteHealthMultiplier : 1.0);
        spawn.DamageMultiplier = s.DamageMultiplier * (spawn.IsElite ? s.EliteDamageMultiplier : 1.0);
        // Elite and boss multipliers stack. With elite 2 and boss 3, a cost of 20 at 0.5 gold per
        // cost gives 20 × 0.5 × 6 = 60 gold.
        double rewardMul = (spawn.IsElite ? s.EliteRewardMultiplier : 1.0) * (spawn.IsBoss ? s.BossRewardMultiplier : 1.0);
        spawn.GoldReward = Math.Max(0, (int)Math.Round(def.BaseCost * s.GoldPerCost * rewardMul, MidpointRounding.AwayFromZero));
        spawn.XpReward = Math.Max(0, (int)Math.Round(def.BaseCost * s.XpPerCost * rewardMul, MidpointRounding.AwayFromZero));
        spawn.Value = Math.Max(0, (int)Math.Round(def.BaseCost * WaveGenerationSettings.StandardGoldPerCost * rewardMul, MidpointRounding.AwayFromZero));
    }

    private static MonsterDefinition PickMonster(DeterministicRandom rng, IReadOnlyList<MonsterDefinition> list)
    {
        // A negative index from the weighted pick falls back to the first entry.
        int i = rng.PickWeightedIndex(list.Select(m => m.Weight).ToArray());
        return list[i < 0 ? 0 : i];
    }

    private static EliteDefinition PickElite(DeterministicRandom rng, IReadOnlyList<EliteDefinition> list, WaveGenerationSettings s)
    {
        // An override weight replaces the definition's weight, matching the filter in
        // FilterElites.
        var weights = list.Select(e => s.EliteWeightOverrides.TryGetValue(e.Key, out var w) ? w : e.Weight).ToArray();
        int i = rng.PickWeightedIndex(weights);
        return list[i < 0 ? 0 : i];
    }

    /// <summary>
    /// Results are sorted by ordinal key, so the list order and therefore the weighted picks match
    /// on every peer whatever order the pool arrives in.
    /// </summary>
    private static List<MonsterDefinition> FilterMonsters(IReadOnlyList<MonsterDefinition> pool, WaveGenerationSettings s,
        int round, bool champions)
        => pool.Where(m => m.IsChampion == champions && m.MinRound <= round && m.Weight > 0 && m.BaseCost >= 0)
            .Where(m => s.AllowDlcMonsters || !m.IsDlc)
            .Where(m => s.AllowModdedMonsters || !m.IsModded)
            .Where(m => !s.MonsterBlacklist.Contains(m.Key))
            .Where(m => s.MonsterWhitelist.Count == 0 || s.MonsterWhitelist.Contains(m.Key))
            .OrderBy(m => m.Key, StringComparer.Ordinal)
            .ToList();

    private static List<EliteDefinition> FilterElites(IReadOnlyList<EliteDefinition> pool, WaveGenerationSettings s, int round)
        => pool.Where(e => Math.Max(e.MinRound, e.Tier >= 2 ? s.EliteTier2MinRound : 1) <= round)
            .Where(e => (s.EliteWeightOverrides.TryGetValue(e.Key, out var w) ? w : e.Weight) > 0)
            .Where(e => s.AllowDlcElites || !e.IsDlc)
            .Where(e => s.AllowModdedElites || !e.IsModded)
            .Where(e => !s.EliteBlacklist.Contains(e.Key))
            .OrderBy(e => e.Key, StringComparer.Ordinal)
            .ToList();

    private static SpawnPointKind KindFor(MonsterDefinition m, ArenaSpawnLayout layout)
    {
        // champions and every monster above the default size stand on the large point
        var kind = m.IsChampion || m.Size != default ? SpawnPointKind.Large
            : m.IsFlying ? SpawnPointKind.Air : SpawnPointKind.Ground;
        // A layout with no points of the chosen kind falls back to Ground. If Ground is also
        // empty, Next returns index 0.
        if (layout.Count(kind) == 0) kind = SpawnPointKind.Ground;
        return kind;
    }

    private sealed class SpawnPointCursors
    {
        private readonly ArenaSpawnLayout _layout;
        /// <summary>
        /// One cursor per spawn point kind, indexed by the enum value cast to int, covering values
        /// 0 to 2.
        /// </summary>
        private readonly int[] _next = new int[3];

        public SpawnPointCursors(ArenaSpawnLayout layout, DeterministicRandom rng)
        {
            _layout = layout;
            for (int i = 0; i < 3; i++)
            {
                int count = layout.Count((SpawnPointKind)i);
                _next[i] = count > 0 ? rng.NextInt(count) : 0;
            }
        }

        public int Next(SpawnPointKind kind)
        {
            int count = _layout.Count(kind);
            if (count <= 0) return 0;
            int idx = (int)kind;
            // The modulo wraps the cursor. With 4 points and a start of 2, successive calls give
            // 2, 3, 0, 1.
            int value = _next[idx] % count;
            _next[idx] = value + 1;
            return value;
        }
    }
}
