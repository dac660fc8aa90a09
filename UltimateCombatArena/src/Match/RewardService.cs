/*
 * Keeps gold in the ledger as the master record and copies each balance onto the body's money
 * after every write through SyncMoney. The constructor subscribes to server-side death events and
 * Dispose removes that subscription. Kills of monsters that the wave runner spawned in an arena
 * are credited to that arena's owner, but only when the killer traces back to that owner. Every
 * credit carries a key, and HasProcessed checks on those keys stop per-round totals from being
 * counted twice. Experience builds up on the participant and is turned into LevelBonus items. The
 * per-round dictionaries are cleared by BeginRound.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UltimateCombatArena.Arenas;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Spawning;
using UnityEngine;

namespace UltimateCombatArena.Match;

/// <summary>
/// Gives every participant their own gold purse in the ledger, credits each arena's kills
/// to the arena owner, and keeps each body's money in step with its account.
/// </summary>
internal sealed class RewardService : IDisposable
{
    private readonly ParticipantRegistry _registry;
    private readonly Func<ArenaWaveRunner?> _runner;
    /// <summary>
    /// Only goes up. Its value makes each reconciliation key unique, so two equal money changes in
    /// a row never share a key.
    /// </summary>
    private long _externalSerial;
    // The money each participant's body was last set to.
    private readonly Dictionary<int, uint> _synced = new();

    public RewardService(ParticipantRegistry registry, EconomyLedger ledger, Func<ArenaWaveRunner?> runner)
    {
        _registry = registry;
        Ledger = ledger;
        _runner = runner;
        // The event is static, so this instance stays subscribed and keeps crediting kills until
        // Dispose runs.
        GlobalEventManager.onCharacterDeathServer += OnCharacterDeath;
    }

    public EconomyLedger Ledger { get; }

    /// <summary>Fired after a monster is credited.</summary>
    public event Action<MatchParticipant, SpawnedMonster, long>? MonsterRewarded;

    public void Dispose()
    {
        GlobalEventManager.onCharacterDeathServer -= OnCharacterDeath;
    }

    public void GiveStartingGold(int amount)
    {
        foreach (var participant in _registry.All)
        {
            // The key names the participant, so each account receives one keyed starting credit.
            Ledger.Credit(participant.Id, amount, GoldReason.StartingGold, $"start:{participant.Id.Value}");
            SyncMoney(participant);
        }
    }

    /// <summary>Makes a participant's own body show the same money as its ledger account.</summary>
    public void SyncMoney(MatchParticipant participant)
    {
        // Phantoms (null master) and destroyed masters are skipped, and no synced value is stored
        // for them, so reconciliation ignores them too.
        if (participant.Master is not null && participant.Master)
        {
            var balance = Ledger.GetBalance(participant.Id);
            // Clamps the long balance into uint range: a balance of -5 shows as 0, and anything
            // above uint.MaxValue shows as 4294967295.
            var money = (uint)Math.Max(0L, Math.Min(uint.MaxValue, balance));
            participant.Master.money = money;
            // The value written here is what ReconcileExternalMoney later compares with to find
            // changes made elsewhere.
            _synced[participant.Id.Value] = money;
        }
    }

    /// <summary>
    /// Reads each participant's body money and, where it moved outside the mod (a shop, an item
    /// effect, a vanilla reward), makes the ledger agree -- credit the surplus, spend the
    /// shortfall (never past zero). Returns how many accounts changed.
    /// </summary>
    public int ReconcileExternalMoney()
    {
        var changed = 0;
        foreach (var participant in _registry.Embodied)
        {
            if (participant.Master is null || !participant.Master) continue;
            if (!_synced.TryGetValue(participant.Id.Value, out var expected)) continue;    // not synced yet
            if (participant.Master.money == expected) continue;

            // Example: body shows 150, last synced 100, so a delta of +50 is credited; body shows
            // 60, so a delta of -40 is debited.
            var delta = (long)participant.Master.money - expected;
            var key = $"items:{participant.Id.Value}:{++_externalSerial}";
            if (delta > 0)
            {
                Ledger.Credit(participant.Id, delta, GoldReason.ItemEffect, key);
                ExternalGold += delta;
            }
            else
            {
                // The debit never goes past the balance: with a balance of 25 and a shortfall of
                // 40, only 25 is taken. ExternalGold still records the full -40.
                var take = Math.Min(-delta, Ledger.GetBalance(participant.Id));
                Ledger.TryDebit(participant.Id, take, GoldReason.Corrected, key);
                ExternalGold += delta;
            }
            // Writes the ledger balance back onto the body and stores it as the new expected value
            // for the next pass.
            SyncMoney(participant);
            changed++;
        }
        return changed;
    }

    /// <summary>
    /// Credits one round's farming rewards, at most once per round.
    /// </summary>
    public long CreditFarmRound(MatchParticipant participant, long gold, long xp, string key)
    {
        // A key that was already processed gives 0 and changes nothing. Negative xp is clamped to
        // 0 before the ulong cast, because a negative value would otherwise wrap to a huge number.
        if (Ledger.HasProcessed(key)) return 0;
        var given = Ledger.Credit(participant.Id, gold, GoldReason.FarmAutoClear, key);
        SyncMoney(participant);
        AddExperience(participant, (ulong)Math.Max(0L, xp));
        return given;
    }

    /// <summary>Net gold that moved outside the mod this match.</summary>
    public long ExternalGold { get; private set; }

    public void BeginRound()
    {
        // Must run at the start of each round, or the kill and farm totals carry over into the
        // next round's splits.
        _roundKillValue.Clear();
        _roundFarmGold.Clear();
        _roundFarmXp.Clear();
    }

    /// <summary>Monster value a participant killed in the current round (for the round splits).</summary>
    public long RoundKillValue(MatchParticipant participant) =>
        _roundKillValue.TryGetValue(participant.Id.Value, out var gold) ? gold : 0L;

    /// <summary>This round's gold (kills and wave clears) and xp (kills) that came from farming.</summary>
    public long RoundFarmedGold(MatchParticipant participant) =>
        _roundFarmGold.TryGetValue(participant.Id.Value, out var gold) ? gold : 0L;

    public long RoundFarmedXp(MatchParticipant participant) =>
        _roundFarmXp.TryGetValue(participant.Id.Value, out var xp) ? xp : 0L;

    /// <summary>
    /// Pays a farming-death compensation (gold and xp) once.
    /// </summary>
    public long PayFarmDeath(MatchParticipant participant, FarmDeathCompensation compensation, string key)
    {
        if (Ledger.HasProcessed(key)) return 0;
        // Compensation gold of zero or less skips the ledger, but the body is still synced and the
        // xp is still added.
        var given = compensation.Gold > 0L
            ? Ledger.Credit(participant.Id, compensation.Gold, GoldReason.FarmDeathCompensation, key) : 0L;
        SyncMoney(participant);
        AddExperience(participant, (ulong)Math.Max(0L, compensation.Xp));
        return given;
    }

    private readonly Dictionary<int, long> _roundKillValue = new();
    private readonly Dictionary<int, long> _roundFarmGold = new();
    private readonly Dictionary<int, long> _roundFarmXp = new();

    /// <summary>
    /// Pays a reward now rather than waiting for the next income. Used for point-of-death
    /// payouts and one-shot rewards.
    /// </summary>
    public long Pay(MatchParticipant participant, long gold, GoldReason reason, string key)
    {
        // Gold of zero or less returns 0 without touching the ledger or the round totals.
        if (gold <= 0) return 0;
        // Farm gold paid now still counts toward this round's farmed total.
        if (reason is GoldReason.MonsterKill or GoldReason.FarmWaveClear && !Ledger.HasProcessed(key)) Add(_roundFarmGold, participant.Id.Value, gold);
        var given = Ledger.Credit(participant.Id, gold, reason, key);
        SyncMoney(participant);
        return given;
    }

    private void OnCharacterDeath(DamageReport report)
    {
        var runner = _runner();
        // A missing runner, a missing report or a destroyed victim master ends handling without
        // any credit.
        if (runner is null || report is null || !report.victimMaster) return;

        // A null result ends handling, so only deaths that the runner returns a spawn record for
        // can earn a reward.
        var spawned = runner.OnMasterDied(report.victimMaster);
        if (spawned is null) return;

        var owner = _registry.ByArena(spawned.Arena);
        if (owner is null) return;

        // Credit goes to the arena's owner, and only when the killer's root owner is that owner's
        // master.
        if (!KilledByOwner(report, owner)) return;

        // The key comes from the victim's network id, so the same death seen twice adds to the
        // round totals only once.
        var key = $"kill:{report.victimMaster.netId.Value}";
        long credited;
        if (!Ledger.HasProcessed(key))
        {
            _roundKillValue.TryGetValue(owner.Id.Value, out var killValue);
            // A negative spawn value adds nothing to the kill total.
            _roundKillValue[owner.Id.Value] = killValue + Math.Max(0, spawned.Spawn.Value);
            Add(_roundFarmGold, owner.Id.Value, spawned.Spawn.GoldReward);
            Add(_roundFarmXp, owner.Id.Value, spawned.Spawn.XpReward);
        }
        credited = Ledger.Credit(owner.Id, spawned.Spawn.GoldReward, GoldReason.MonsterKill, key);
        SyncMoney(owner);
        AddExperience(owner, (ulong)Math.Max(0, spawned.Spawn.XpReward));
        MonsterRewarded?.Invoke(owner, spawned, credited);
    }

    /// <summary>
    /// A missing entry counts as 0, and negative amounts add nothing, so totals never go down.
    /// </summary>
    private static void Add(Dictionary<int, long> totals, int id, long amount)
    {
        totals.TryGetValue(id, out var total);
        totals[id] = total + Math.Max(0L, amount);
    }

    private static bool KilledByOwner(DamageReport report, MatchParticipant owner)
    {
        // The attacker's own master is preferred, and its owner master is used otherwise.
        // RootOwner then walks up the ownership chain, so kills made by minions count for the
        // player or bot that owns them.
        var attacker = report.attackerMaster ? report.attackerMaster : report.attackerOwnerMaster;
        if (owner.Master is null || !owner.Master || attacker is null || !attacker)
        {
            return false;
        }

        return ReferenceEquals(OwnershipService.RootOwner(attacker), owner.Master);
    }

    /// <summary>
    /// Experience is always added, but items need a live master. Example: LevelBonusGiven is 2 and
    /// the experience reaches level 5, so wanted is 4 and 2 more items are given.
    /// </summary>
    private static void AddExperience(MatchParticipant participant, ulong amount)
    {
        participant.Experience += amount;
        if (participant.Master is null || !participant.Master) return;

        // Each level above the first is one level-bonus item; give only those not yet given.
        var level = LevelForExperience(participant.Experience);
        var wanted = Math.Max(0, level - 1);
        if (wanted <= participant.LevelBonusGiven) return;

        participant.Master.inventory.GiveItemPermanent(RoR2.RoR2Content.Items.LevelBonus,
            wanted - participant.LevelBonusGiven);
        participant.LevelBonusGiven = wanted;
        Log.Info($"{participant.Core.DisplayName} reached level {level} ({participant.Experience} xp).");
    }

    /// <summary>
    /// Starts at level 1 and steps up while the next level's threshold is at or below the
    /// experience, stopping at 99.
    /// </summary>
    public static int LevelForExperience(ulong experience)
    {
        var level = 1;
        while (level < 99 && TeamManager.GetExperienceForLevel((uint)(level + 1)) <= experience) level++;
        return level;
    }
}
