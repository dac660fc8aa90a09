/*
 * Tracks each player's reroll tokens under an optional cap, with string keys that make every grant
 * and spend happen only once. Grant and TrySpend share a single key set, so a key used for one
 * also blocks the other. Changed fires with the new count whenever a balance moves.
 */
using System;
using System.Collections.Generic;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Economy;

/// <summary>
/// Per-player stock of band-reroll tokens. Grants are idempotent (a finale rewards once per key, like <see cref="EconomyLedger"/>'s credits);
/// spending debits exactly one and refuses at zero, so the loot system never has to re-check the balance.
/// </summary>
public sealed class RerollTokenBank
{
    private readonly Dictionary<ParticipantId, int> _balances = new();
    private readonly HashSet<string> _processed = new(StringComparer.Ordinal);

    /// <summary><paramref name="cap"/> is <c>reroll.token.cap</c> in practice; 0 → unlimited.</summary>
    public RerollTokenBank(int cap = 0) => Cap = Math.Max(0, cap);

    public int Cap { get; }

    public event Action<ParticipantId, int>? Changed;

    public int Get(ParticipantId participant) => _balances.TryGetValue(participant, out var value) ? value : 0;

    /// <summary>Adds tokens, clamped to the cap. Returns the amount actually added — 0 for a duplicate key or when already capped out.</summary>
    public int Grant(ParticipantId participant, int amount, string transactionKey)
    {
        if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
        // The key is recorded before capping, so it stays used even when the cap leaves nothing to
        // add.
        if (!_processed.Add(transactionKey)) return 0;
        var current = Get(participant);
        // Example: with a cap of 3 and a balance of 2, a grant of 5 adds only 1.
        var toAdd = Cap > 0 ? Math.Max(0, Math.Min(amount, Cap - current)) : amount;
        if (toAdd > 0)
        {
            _balances[participant] = current + toAdd;
            Changed?.Invoke(participant, current + toAdd);
        }
        return toAdd;
    }

    /// <summary>Removes exactly one token. False, changing nothing, at zero balance or on a duplicate key — callers must treat false as "nothing happened".</summary>
    public bool TrySpend(ParticipantId participant, string transactionKey)
    {
        var current = Get(participant);
        // The key is recorded only after both checks pass, so a spend refused at zero can be
        // retried with the same key after a later grant.
        if (current <= 0 || _processed.Contains(transactionKey)) return false;
        _processed.Add(transactionKey);
        _balances[participant] = current - 1;
        Changed?.Invoke(participant, current - 1);
        return true;
    }
}
