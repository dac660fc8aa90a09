/*
 * Keeps each player's gold balance, per-reason running totals and a set of used transaction keys,
 * and applies a per-player percentage to income reasons. Credit scales the amount, clamps it to
 * the cap, then updates the balance, the totals and the event in that order. TryDebit checks the
 * balance before it changes anything. Totals feed TotalEarned and TotalSpent, and a repeated call
 * with an already-used key does nothing.
 */
using System;
using System.Collections.Generic;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Economy;

public sealed class EconomyLedger
{
    // Income that flows through the per-player scale percentage. Everything else (bet payouts / refunds, chest refunds, starting gold) is
    // the player's own money or society-authored and stays 100 %.
    private static readonly HashSet<GoldReason> ScaledIncome = new()
    {
        GoldReason.MonsterKill, GoldReason.DuelWin, GoldReason.DuelCompensation,
        GoldReason.FarmFirstClear, GoldReason.FarmAutoClear, GoldReason.FarmWaveClear, GoldReason.FarmConsolation,
        GoldReason.OutsiderSupport, GoldReason.OutsiderComeback, GoldReason.FarmDeathCompensation,
    };

    /// <summary>True when a gold <paramref name="reason"/> is one the income scale applies to.</summary>
    public static bool IsScaledIncome(GoldReason reason) => ScaledIncome.Contains(reason);

    private readonly Dictionary<ParticipantId, long> _balances = new();
    /// <summary>
    /// Totals are keyed by player and reason, and they record the amount actually applied, after
    /// scaling and capping.
    /// </summary>
    private readonly Dictionary<(ParticipantId Participant, GoldReason Reason), long> _totals = new();
    /// <summary>
    /// Credit and TryDebit share one key set, so a key already used for a credit also blocks a
    /// debit with the same key.
    /// </summary>
    private readonly HashSet<string> _processed = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds only percentages other than the default; a player absent from it reads as 100.
    /// </summary>
    private readonly Dictionary<ParticipantId, int> _incomePercent = new();

    /// <summary><paramref name="goldCap"/> is <c>economy.gold.cap</c> in practice; 0 → unlimited.</summary>
    public EconomyLedger(long goldCap = 0) => GoldCap = goldCap < 0 ? 0 : goldCap;

    public long GoldCap { get; }

    public event Action<ParticipantId, long>? BalanceChanged;

    public long GetBalance(ParticipantId participant) => _balances.TryGetValue(participant, out var value) ? value : 0;

    public bool HasProcessed(string transactionKey) => _processed.Contains(transactionKey);

    /// <summary>
    /// The per-player income %. <c>100</c> is the default and is not stored. The UI is the only writer and validates 50…150; this stores exactly what
    /// it is given (floored at 0) so a missing or unknown player reads as 100 rather than as an error.
    /// </summary>
    public void SetIncomePercent(ParticipantId participant, int percent)
    {
        // Storing 100 removes the entry instead of writing it, so the dictionary never holds the
        // default. A negative value becomes 0, which reduces every scaled income to nothing.
        if (percent == 100) _incomePercent.Remove(participant);
        else _incomePercent[participant] = Math.Max(0, percent);
    }

    public int IncomePercent(ParticipantId participant) => _incomePercent.TryGetValue(participant, out var value) ? value : 100;

    /// <summary>
    /// The amount that actually lands in the wallet. Scaled income is rounded down (gold is always a whole number); everything else, and any amount
    /// of 0 or less, passes through untouched.
    /// </summary>
    public long ScaleIncome(ParticipantId participant, long amount, GoldReason reason)
    {
        var percent = IncomePercent(participant);
        if (percent == 100 || amount <= 0 || !ScaledIncome.Contains(reason)) return amount;
        // Integer division rounds down: 75 gold at 50 % gives 3750 / 100 = 37.
        return amount * percent / 100;
    }

    /// <summary>Adds gold, clamped to the cap. Returns the amount actually added (0 for a duplicate transaction or when capped out).</summary>
    public long Credit(ParticipantId participant, long amount, GoldReason reason, string? transactionKey = null)
    {
        if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount), "Use TryDebit for removing gold.");
        // The key is recorded before scaling and capping, so it stays used even when the call ends
        // up adding nothing.
        if (transactionKey is not null && !_processed.Add(transactionKey)) return 0;

        amount = ScaleIncome(participant, amount, reason);

        var current = GetBalance(participant);
        var toAdd = amount;
        // Example: with a cap of 1000 and a balance of 950, a credit of 100 adds 50. A balance
        // already above the cap makes the difference negative, and that clamps to 0.
        if (GoldCap > 0) toAdd = Math.Max(0, Math.Min(amount, GoldCap - current));

        // When nothing is added, no total is recorded and no event fires.
        if (toAdd == 0) return 0;

        _balances[participant] = current + toAdd;
        AddTotal(participant, reason, toAdd);
        // Subscribers receive the new balance, not the amount that was added.
        BalanceChanged?.Invoke(participant, current + toAdd);
        return toAdd;
    }

    /// <summary>
    /// Removes gold. Returns false, changing nothing, when balance is insufficient or the transaction key was already processed.
    /// </summary>
    public bool TryDebit(ParticipantId participant, long amount, GoldReason reason, string? transactionKey = null)
    {
        if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
        if (transactionKey is not null && _processed.Contains(transactionKey)) return false;

        var current = GetBalance(participant);
        // The key is added only after this check passes, so a debit refused for lack of gold can
        // be retried later with the same key.
        if (current < amount) return false;
        if (transactionKey is not null) _processed.Add(transactionKey);

        _balances[participant] = current - amount;
        AddTotal(participant, reason, amount);
        // A zero debit succeeds and uses up its key, but it raises no event.
        if (amount != 0) BalanceChanged?.Invoke(participant, current - amount);
        return true;
    }

    public long GetTotal(ParticipantId participant, GoldReason reason) =>
        _totals.TryGetValue((participant, reason), out var v) ? v : 0;

    /// <summary>
    /// Sums the applied amounts over the income reasons; ChestRefund and BetRefund are left out
    /// here and count as deductions in TotalSpent instead.
    /// </summary>
    public long TotalEarned(ParticipantId p) =>
        GetTotal(p, GoldReason.StartingGold) + GetTotal(p, GoldReason.MonsterKill) + GetTotal(p, GoldReason.PassiveIncome)
        + GetTotal(p, GoldReason.DuelWin) + GetTotal(p, GoldReason.DuelCompensation) + GetTotal(p, GoldReason.BetPayout)
        + GetTotal(p, GoldReason.FarmFirstClear) + GetTotal(p, GoldReason.FarmAutoClear)
        + GetTotal(p, GoldReason.FarmWaveClear) + GetTotal(p, GoldReason.FarmConsolation)
        + GetTotal(p, GoldReason.BetLegendaryWin) + GetTotal(p, GoldReason.OutsiderSupport) + GetTotal(p, GoldReason.OutsiderComeback) + GetTotal(p, GoldReason.FarmDeathCompensation);

    /// <summary>
    /// Refunds are subtracted from what was paid, so a chest bought for 100 and fully refunded
    /// counts as 0 spent.
    /// </summary>
    public long TotalSpent(ParticipantId p) =>
        GetTotal(p, GoldReason.ChestPurchase)
        - GetTotal(p, GoldReason.ChestRefund)
        + GetTotal(p, GoldReason.BetPlaced)
        - GetTotal(p, GoldReason.BetRefund);

    private void AddTotal(ParticipantId participant, GoldReason reason, long amount)
    {
        // A missing entry leaves c at 0, so the first amount starts the total.
        _totals.TryGetValue((participant, reason), out var c);
        _totals[(participant, reason)] = c + amount;
    }
}
