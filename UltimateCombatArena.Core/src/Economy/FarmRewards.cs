/*
 * Computes farm-round gold and XP rewards from wave plans using only integer or floored
 * arithmetic. WaveValue feeds WaveClearReward. The sum of that over every wave, plus the plan's
 * level gold, gives FullClearGold. DeathCompensation pays a share of whatever part of that full
 * clear was not yet farmed. Progress turns killed value into a fraction from 0 to 1, Consolation
 * scales the first-clear bonus by that fraction, and Consolations applies it to every farmer who
 * did not win.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Waves;

namespace UltimateCombatArena.Core.Economy;

/// <summary>
/// Pairs a participant with the value of what they killed, which Progress measures against the
/// round's value.
/// </summary>
public readonly struct FarmResult
{
    public FarmResult(ParticipantId id, long killedValue) { Id = id; KilledValue = killedValue; }

    public ParticipantId Id { get; }

    public long KilledValue { get; }
}

/// <summary>
/// What a player walks away with when a first-clear round ends without any human having fully cleared it: the gold/XP the full clear WOULD have
/// paid, minus what they already banked, times a configured share.
/// </summary>
public readonly struct FarmDeathCompensation
{
    public FarmDeathCompensation(long gold, long xp, long missedGold, long missedXp)
    { Gold = gold; Xp = xp; MissedGold = missedGold; MissedXp = missedXp; }

    /// <summary>What to pay out.</summary>
    public long Gold { get; }

    /// <summary>
    /// Paid out alongside Gold, and derived from the missed XP in the same way.
    /// </summary>
    public long Xp { get; }

    /// <summary>The uncapped totals — shown in the recap so a reduced payout is explained, not mysterious.</summary>
    public long MissedGold { get; }

    public long MissedXp { get; }

    /// <summary>
    /// A result counts as empty when neither payout is positive; the missed totals play no part in
    /// this check.
    /// </summary>
    public bool IsEmpty => Gold <= 0 && Xp <= 0;
}

/// <summary>
/// Farm-mode gold and consolation arithmetic. Pure so the formulas can be unit-tested without any world objects.
///
/// Consolation is paid ONLY for a round that ended WITHOUT any human having fully completed its wave list (the orchestrator decides that).
/// It is the FirstClearBonus scaled by the participant's progress through the round.
/// </summary>
public static class FarmRewards
{
    /// <summary>A wave's summed kill gold, counting only non-negative rewards.</summary>
    public static long WaveGold(WaveDefinition wave) => wave.Spawns.Sum(s => (long)Math.Max(0, s.GoldReward));

    /// <summary>
    /// A wave's combined clear bonus. Read from the authored values rather than from the summed payout, so a wave whose every kill reduces to
    /// nothing (rate 0, or farm kill-gold off) still gets its bonus — the whole point of setting one.
    /// </summary>
    public static long WaveValue(WaveDefinition wave) => wave.Spawns.Sum(s => (long)Math.Max(0, s.Value));

    /// <summary>A wave's clear-celebration bonus at a percentage, rounded down; 0 when either is non-positive.</summary>
    public static long WaveClearReward(long waveValue, int percent) =>
        percent > 0 && waveValue > 0 ? waveValue * percent / 100 : 0;

    /// <inheritdoc cref="WaveClearReward(long, int)"/>
    public static long WaveClearReward(WavePlan plan, int wave, int percent) =>
        wave >= 0 && wave < plan.Waves.Count ? WaveClearReward(WaveValue(plan.Waves[wave]), percent) : 0;

    /// <summary>The round's gold if a player cleared it perfectly: the level bonus plus every wave's clear bonus.</summary>
    public static long FullClearGold(WavePlan plan, int waveClearPercent) =>
        plan.TotalGold + plan.Waves.Sum(w => WaveClearReward(WaveValue(w), waveClearPercent));

    /// <summary>
    /// What a dead farmer is owed. The true upside is the value of the rest of the round: its remaining gold and XP that was never paid out.
    /// That is deliberately not a share of banked gold. An early death after clearing the easiest wave would receive nearly a full clear, while
    /// a late death after many expensive kills would receive very little, even though both farmers missed mostly the same round.
    /// </summary>
    public static FarmDeathCompensation DeathCompensation(long fullClearGold, long farmedGold, long totalXp, long farmedXp, int goldPercent, int xpPercent)
    {
        // Negative farmed amounts count as 0, and an overshoot clamps the missed amount at 0, so
        // farming more than a full clear leaves nothing owed. Example: a full clear of 1000 with
        // 300 farmed leaves 700 missed, and at 40 % the payout is 700 * 40 / 100 = 280. A
        // percentage above 100 acts as 100.
        var missedGold = Math.Max(0L, fullClearGold - Math.Max(0L, farmedGold));
        var missedXp = Math.Max(0L, totalXp - Math.Max(0L, farmedXp));
        // Percentages are clamped to their validated range here as well so negative or inflated configuration cannot produce a negative reward.
        var gold = goldPercent <= 0 ? 0L : missedGold * Math.Min(100, goldPercent) / 100;
        // XP follows the same rule as gold, with its own percentage.
        var xp = xpPercent <= 0 ? 0L : missedXp * Math.Min(100, xpPercent) / 100;
        return new FarmDeathCompensation(gold, xp, missedGold, missedXp);
    }

    /// <inheritdoc cref="DeathCompensation(long,long,long,long,int,int)"/>
    public static FarmDeathCompensation DeathCompensation(WavePlan plan, int waveClearPercent, long farmedGold, long farmedXp, int goldPercent, int xpPercent) =>
        DeathCompensation(FullClearGold(plan, waveClearPercent), farmedGold, plan.TotalXp, farmedXp, goldPercent, xpPercent);

    /// <summary>
    /// The ratio is clamped to the range 0 to 1, so killing more than the round's value still reads
    /// as full progress. A round value of 0 or less gives 0 instead of being divided by.
    /// </summary>
    public static double Progress(long killedValue, long roundValue) =>
        roundValue > 0 ? Math.Max(0.0, Math.Min(1.0, killedValue / (double)roundValue)) : 0.0;

    /// <summary>
    /// The rules are linear: no consolation at 0 % progress, ramping to the full percentage at 100 %.
    /// </summary>
    public static long Consolation(int firstClearBonus, int consolationPercent, double progress) =>
        firstClearBonus <= 0 || consolationPercent <= 0 || progress <= 0.0
            ? 0L
            : (long)Math.Floor(firstClearBonus * (consolationPercent / 100.0) * Math.Min(1.0, progress) + 1e-9);

    /// <summary>Consolation for every participant in a round nobody fully cleared, EXCEPT the recorded first-clear winners.</summary>
    public static IReadOnlyDictionary<ParticipantId, long> Consolations(
        IEnumerable<FarmResult> farmers,
        IReadOnlyCollection<ParticipantId> raceWinners,
        long roundValue,
        int firstClearBonus,
        int consolationPercent)
    {
        var result = new Dictionary<ParticipantId, long>();
        foreach (var farmer in farmers)
        {
            // Winners are skipped before any arithmetic, so they never appear in the result
            // whatever their progress.
            if (raceWinners.Contains(farmer.Id)) continue;
            // Example: a bonus of 200 at 50 % with progress 0.3 gives 200 * 0.5 * 0.3 = 30.
            // Consolation adds 1e-9 before flooring, so a product meant to be whole that comes out
            // a hair low in floating point is not rounded down to 29.
            var amount = Consolation(firstClearBonus, consolationPercent, Progress(farmer.KilledValue, roundValue));
            // Zero amounts are left out, so a missing key means nothing is owed. If a participant
            // id appears twice, the last computed amount is kept.
            if (amount > 0) result[farmer.Id] = amount;
        }
        return result;
    }
}
