/*
 * Runs the per-round assertions of a developer duel scenario against a live match controller,
 * reporting each result through Check, Fail or Line. Each check builds its expectation from the
 * match settings (bot health items, income percentages, damage scaling, farm-death compensation,
 * the shown monster level) and compares it with what the inventories, the economy ledger, the
 * bodies and the HUD hold at that moment. SeedLongMatch writes a fixed eight-round timeline of
 * duels, standings, per-entrant statistics and gold into the statistics recorder and the ledger,
 * and it needs the player plus exactly five bots. GiveUsedUpItems stores its target and counts in
 * the fields _restoreTarget, _restoreDioBefore and _eliminatedPlayer so that a later round-start
 * check can compare against them. Small helpers snapshot skill uses, diff them, take medians and
 * count items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2;
using RoR2.UI;
using UltimateCombatArena.Bots;
using UltimateCombatArena.Compatibility;
using UltimateCombatArena.Core.Bots;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Endgame;
using UltimateCombatArena.Core.Endgame.Statistics;
using UltimateCombatArena.Core.Endgame.Trophies;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Rounds;
using UltimateCombatArena.Core.Waves;
using UltimateCombatArena.Match;
using UltimateCombatArena.Networking;
using UltimateCombatArena.Endgame;
using UltimateCombatArena.Spawning;
using UltimateCombatArena.UI;
using UnityEngine;

namespace UltimateCombatArena.Diagnostics;

/// <summary>The per-round checks of the duel scenario.</summary>
internal sealed partial class DevScenario : MonoBehaviour
{
    /// <summary>Bot health comes as maximum-health items on every bot; the bots keep their income percentage and the player stays normal.</summary>
    private void CheckBotStrength(UcaMatchController c, List<MatchParticipant> bots)
    {
        int health = c.Settings.Get(UcaSettings.Bots.HealthPercent);
        int gold = c.Settings.Get(UcaSettings.Bots.GoldPercent);
        // The expected item stacks come only from the health percentage, so every bot must carry
        // the same BoostHp and CutHp counts.
        BotHealthItems expected = BotStrength.HealthItems(health);
        // Besides matching the controller's recorded items, this requires that a setting of
        // exactly 100% gives no health items at all.
        Check(
            c.BotHealthItems.BoostHp == expected.BoostHp && c.BotHealthItems.CutHp == expected.CutHp
                && (health != 100 || (expected.BoostHp == 0 && expected.CutHp == 0)),
            $"bot health {health}%: {expected} on every bot ({c.BotHealthItems})");
        foreach (MatchParticipant bot in bots)
        {
            Inventory inventory = bot.Master.inventory;
            CharacterBody? body = bot.Body;
            // Rebuilds the unboosted maximum from base health plus per-level growth, for example
            // 110 + 33 × (3 − 1) = 176 at level 3; the second body test is Unity's check for a
            // destroyed object, and a missing body gives −1, which fails the baseMax > 0
            // condition.
            float baseMax = body != null && body ? body.baseMaxHealth + body.levelMaxHealth * (body.level - 1f) : -1f;
            float current = body != null && body ? body.maxHealth : -1f;
            // The real maximum may differ from the scaled base by at most 1% of the base: with a
            // base of 200 at 150%, the target is 300 and the allowed gap is 2.
            Check(
                inventory.GetItemCountPermanent(RoR2Content.Items.BoostHp) == expected.BoostHp
                    && inventory.GetItemCountPermanent(RoR2Content.Items.CutHp) == expected.CutHp
                    && baseMax > 0f
                    && Mathf.Abs(current - baseMax * health / 100f) <= baseMax * 0.01f
                    && c.Rewards.Ledger.IncomePercent(bot.Id) == gold,
                $"{bot.Core.DisplayName}: max health {current:0} = {health}% of {baseMax:0} (level {body?.level:0}), income {c.Rewards.Ledger.IncomePercent(bot.Id)}%");
        }
        // The player is the control case, with exactly 100% income and no BoostHp stacks.
        Check(
            _player != null && c.Rewards.Ledger.IncomePercent(_player.Id) == 100 && _player.Master.inventory.GetItemCountPermanent(RoR2Content.Items.BoostHp) == 0,
            "the player keeps the normal health and income");
    }

    /// <summary>A death on the farm is paid on the spot, from what the round collected.</summary>
    private void CheckFarmDeathCompensation(
        UcaMatchController c, long farmedGold, long farmedXp, long goldBefore, ulong xpBefore)
    {
        int goldPercent = c.Settings.Get(UcaSettings.General.FarmingDeathGoldPercent);
        int xpPercent = c.Settings.Get(UcaSettings.General.FarmingDeathXpPercent);
        // The planned payment is worked out again from the wave plan, the wave-clear percentage
        // and what the round farmed, so it can be compared with what the controller paid.
        FarmDeathCompensation plannedPayment = FarmRewards.DeathCompensation(
            c.Runner.Plan, c.Settings.Get(UcaSettings.Economy.WaveClearPercent), farmedGold, farmedXp, goldPercent, xpPercent);
        bool found = c.TryGetFarmCompensation(_player, out FarmDeathCompensation paid, out long paidGold);
        // The balance must have moved by exactly the compensation, so any other gold credited or
        // debited since goldBefore was read makes the check fail.
        long ledgerDelta = c.Rewards.Ledger.GetBalance(_player.Id) - goldBefore;
        // The experience is unsigned, so this difference is only meaningful while the experience
        // has not dropped below xpBefore.
        ulong xpDelta = _player.Experience - xpBefore;
        // A zero planned gold or xp counts as a failure, so the check cannot pass when nothing was
        // owed and nothing was paid.
        bool ok = found
            && plannedPayment.Gold > 0L && plannedPayment.Xp > 0L
            && paid.Gold == plannedPayment.Gold && paid.Xp == plannedPayment.Xp
            && paidGold == plannedPayment.Gold
            && ledgerDelta == plannedPayment.Gold && xpDelta == (ulong)plannedPayment.Xp
            && c.Rewards.Ledger.GetTotal(_player.Id, GoldReason.FarmDeathCompensation) == plannedPayment.Gold;
        Check(ok,
            $"death on the farm, compensation at once: {plannedPayment.MissedGold} gold and {plannedPayment.MissedXp} xp were left (farmed {farmedGold} / {farmedXp}); "
            + $"{goldPercent}% / {xpPercent}% = +{plannedPayment.Gold} gold, +{plannedPayment.Xp} xp; the ledger +{ledgerDelta}, experience +{xpDelta}");
    }

    /// <summary>Bots keep their earnings in this mode (the percentage), and the damage filter acts on bot hits.</summary>
    private void CheckBotIncomeAndDamage(UcaMatchController c, List<MatchParticipant> bots)
    {
        int gold = c.Settings.Get(UcaSettings.Bots.GoldPercent);
        EconomyLedger ledger = c.Rewards.Ledger;
        // Only active bots still farming are checked, because the others have stopped collecting
        // round rewards.
        foreach (MatchParticipant bot in bots.Where(b => b.Core.IsActive && !c.IsOutOfFarming(b)))
        {
            long planned = c.Rewards.RoundFarmedGold(bot);
            long bounty = ledger.GetTotal(bot.Id, GoldReason.MonsterKill) + ledger.GetTotal(bot.Id, GoldReason.FarmWaveClear);
            // Integer division truncates: at 50% a plan of 251 gold expects 125, so the check
            // holds only when the ledger used the same rounding.
            Check(planned > 0 && bounty == planned * gold / 100,
                $"round 1: {bot.Core.DisplayName} earned {bounty} gold from kills and wave clears = {gold}% of the planned {planned}");
        }
        // The ratio of the last bot hit after and before scaling, for example 40 → 20 gives 0.5;
        // when no hit was recorded it is 0, which fails any setting other than 100%.
        float dropped = c.LastBotHitBefore > 0f ? c.LastBotHitAfter / c.LastBotHitBefore : 0f;
        int damage = c.Settings.Get(UcaSettings.Bots.DamagePercent);
        if (damage == 100)
        {
            // At 100% the filter must not touch any hit, so even one scaled hit fails.
            Check(c.ScaledBotHits == 0, $"bot damage 100%: the filter leaves the bots' hits alone ({c.ScaledBotHits} scaled)");
        }
        else
        {
            // The ratio must match the setting to within 0.001, and at least one hit must have
            // been scaled.
            Check(c.ScaledBotHits > 0 && Mathf.Abs(dropped - damage / 100f) < 0.001f,
                $"bot damage {damage}%: {c.ScaledBotHits} bot hits scaled, the last {c.LastBotHitBefore:0.#} -> {c.LastBotHitAfter:0.#} (x{dropped:0.###})");
        }
    }

    /// <summary>
    /// Checks what the screen now says about the monster waves: during each round, and at the
    /// lobby's countdown, next to the timer, and (during a farm) the farm monsters themselves.
    /// </summary>
    private void CheckMonsterLevelHud(UcaMatchController c, int round, bool farming)
    {
        WaveGenerationSettings settings = WaveGenerationSettings.FromSettings(c.Settings);
        int expected = WavePlanGenerator.ShownMonsterLevel(settings, c.Phase, c.Round);
        AmbientLevelDisplay[] displays = FindObjectsOfType<AmbientLevelDisplay>();
        string text = MonsterLevelHud.Text;
        // Every AmbientLevelDisplay must be disabled and show the same text as the monster-level
        // HUD, and that text must contain the expected level written in invariant digits; the
        // d.text test is Unity's check that the label still exists.
        bool shown = MonsterLevelHud.Level == expected && displays.Length > 0
            && displays.All(d => !d.enabled && d.text && d.text.text == text)
            && text.Contains(expected.ToString(CultureInfo.InvariantCulture));
        Check(
            shown,
            $"round {round} {(farming ? "farming" : "lobby")}: next to the timer '{text}' (expected level {expected}, {displays.Length} displays, game ambient level "
                + $"{(Run.instance ? Run.instance.ambientLevelFloor : -1)})");
        if (farming)
        {
            // Takes the first living farm monster with a body in any participant's arena; with no
            // runner, each arena contributes nothing.
            SpawnedMonster? monster = c.Registry.All
                .SelectMany(p => c.Runner?.AliveOn(p.Arena) ?? Enumerable.Empty<SpawnedMonster>())
                .FirstOrDefault(m => m.Master && m.Master.GetBody());
            CharacterBody? monsterBody = monster?.Master.GetBody();
            // Both the body's rounded level and the level in its spawn record must equal the level
            // the HUD shows.
            Check(monsterBody != null && Mathf.RoundToInt(monsterBody.level) == expected && monster!.Spawn.Level == expected,
                $"round {round}: a farm monster ({(monsterBody != null ? monsterBody.name : "none")}) is level {(monsterBody != null ? monsterBody.level : -1f):0}, the HUD says {expected}");
            return;
        }
        if (round >= 1)
        {
            // The difference between the shown level and the round's own monster level: a shown 12
            // against a round level of 9 gives 3, so the HUD text must contain "+3"; a difference
            // of zero or less needs no mark.
            int harder = expected - WavePlanGenerator.MonsterLevel(settings, round);
            Check(harder <= 0 || text.Contains("+" + harder.ToString(CultureInfo.InvariantCulture)),
                $"round {round} lobby: the next farm is {harder} levels higher and the HUD marks it: '{text}'");
        }
    }

    /// <summary>
    /// Copies the bot brain's per-slot use counts into a new dictionary, so a snapshot taken now
    /// does not change as the brain keeps counting; a participant without a master or a BotBrain
    /// gives an empty map.
    /// </summary>
    private static Dictionary<SkillSlotKind, int> Uses(MatchParticipant p) =>
        (p.Master ? p.Master.GetComponent<BotBrain>() : null) is { } brain
            ? new Dictionary<SkillSlotKind, int>(brain.Status.Uses)
            : new Dictionary<SkillSlotKind, int>();

    /// <summary>
    /// Returns −1 for an empty list; otherwise it sorts and takes the middle value, so [3, 1, 2]
    /// gives 2 and [4, 1, 3, 2] gives (2 + 3) / 2 = 2.5.
    /// </summary>
    private static float Median(List<float> values) =>
        values.Count == 0 ? -1f : values.OrderBy(v => v).ToList() is var sorted && sorted.Count % 2 == 1
            ? sorted[sorted.Count / 2]
            : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2f;

    /// <summary>
    /// Keys come only from now, and a slot missing from before counts as 0 there, so a slot present
    /// only in before is dropped.
    /// </summary>
    private static Dictionary<SkillSlotKind, int> Diff(Dictionary<SkillSlotKind, int> now, Dictionary<SkillSlotKind, int> before) =>
        now.ToDictionary(kv => kv.Key, kv => kv.Value - (before.TryGetValue(kv.Key, out int b) ? b : 0));

    /// <summary>
    /// Counts the white, green, red and lunar tier items plus one for held equipment; a missing or
    /// destroyed master or inventory counts as 0.
    /// </summary>
    private static int ItemCount(MatchParticipant p) =>
        p.Master is { } m && m && m.inventory
            ? m.inventory.GetTotalItemCountOfTier(ItemTier.Tier1)
                + m.inventory.GetTotalItemCountOfTier(ItemTier.Tier2)
                + m.inventory.GetTotalItemCountOfTier(ItemTier.Tier3)
                + m.inventory.GetTotalItemCountOfTier(ItemTier.Lunar)
                + (m.inventory.currentEquipmentIndex == EquipmentIndex.None ? 0 : 1)
            : 0;

    /// <summary>
    /// The long-match test's timeline: three pairings, eight rounds, one finished table.
    /// </summary>
    private void SeedLongMatch(UcaMatchController c)
    {
        var e = c.Stats;
        EconomyLedger? ledger = c.Rewards?.Ledger;
        // The player is always at index 0 and the bots follow in registry order; the tables below
        // are indexed by this order.
        var all = new[] { _player }.Concat(c.Registry.All.Where(p => p.IsBot)).ToList();
        ParticipantId Id(int index) => all[index].Id;
        // The seed needs exactly six entrants and an active statistics recorder; otherwise it
        // writes nothing and reports a failure.
        if (e is null || ledger is null || all.Count != 6 || !e.Active)
        {
            Fail($"the long match could not be written (statistics {e != null}, ledger {ledger != null}, entrants {all.Count})");
            return;
        }
        // -- Duels: round -> (first, second, survivor or -1 for a draw). ------------------------
        (int Round, int A, int B, int Winner)[] duels =
        {
            (1, 0, 1, 0), (1, 2, 3, 2), (1, 4, 5, 5),
            (2, 0, 2, 0), (2, 1, 4, 4), (2, 3, 5, 5),
            (3, 0, 3, 0), (3, 1, 5, 5), (3, 2, 4, 2),
            (4, 0, 4, 4), (4, 1, 2, 2), (4, 3, 5, 3),
            (5, 0, 5, 0), (5, 1, 3, 1), (5, 2, 4, 4),
            (6, 0, 2, 0), (6, 1, 5, 1), (6, 3, 4, 4),
            (7, 0, 3, 0), (7, 1, 4, 1), (7, 2, 5, -1),
            (8, 0, 1, 0), (8, 2, 3, 3), (8, 4, 5, 4),
        };
        // Each row is a round, the two entrant indices and the winner's index, with −1 for a draw.
        foreach ((int round, int a, int b, int winner) in duels)
        {
            bool drew = winner < 0;
            // Every duel is logged with the same lowest health fractions of 0.45 and 0.30; a draw has no
            // winner.
            e.Recorder.RecordDuel(new DuelLogEntry(round, Id(a), Id(b),
                drew ? null : Id(winner), draw: drew, minHealthA: 0.45, minHealthB: 0.30));
            if (!drew)
            {
                int loser = winner == a ? b : a;
                // The winner gets one duel trophy naming the loser; the key built from round and
                // indices is different for each row.
                e.Trophies.Grant(Id(winner), TrophyKind.Main, 1, TrophyReason.DuelWin,
                    round, all[loser].Core.DisplayName, $"longmatch:{round}:{a}:{b}");
            }
        }
        // -- Standings per round: first place rotates. -------------------------------------------
        for (int round = 1; round <= 8; round++)
        {
            // The base order is rotated left by round mod 3: round 1 gives 4, 5, 2, 1, 3, 0, and
            // rounds 3 and 6 keep the player first.
            int rotate = round % 3;
            ParticipantId[] standings = new[] { 0, 4, 5, 2, 1, 3 }.Select(Id).Skip(rotate)
                .Concat(new[] { 0, 4, 5, 2, 1, 3 }.Select(Id).Take(rotate)).ToArray();
            e.Recorder.RecordStandings(round, standings);
            foreach (int index in Enumerable.Range(0, all.Count))
            {
                // Each entrant gains one survival round per round, so all six end with 8.
                e.Recorder.Add(Id(index), StatKind.RoundsPlayed, 1, ControlSource.Self, $"longmatch-round:{round}:{index}");
            }
        }
        // -- Totals per entrant: the board has every column, winners and losers alike. ----------
        double[] damage = { 184000, 120000, 96000, 88000, 143000, 101000 };
        double[] healing = { 9000, 4000, 21000, 6000, 12000, 3000 };
        double[] damageTaken = { 28, 34, 12, 19, 22, 34 };
        double[] gold = { 380, 290, 205, 260, 412, 330 };
        double[] damageToMonsters = { 7000, 2000, 9000, 4000, 6000, 15500 };
        double[] damageToParticipants = { 8200, 9800, 5100, 6100, 7000, 4300 };
        double[] eliteKills = { 18, 9, 14, 16, 23, 11 };
        double[] distance = { 30000, 42000, 39000, 61000, 35000, 28000 };
        long[] creditedGold = { 36000, 22000, 25000, 41000, 30000, 19000 };
        // Each table is indexed by entrant in the order of all, so every table needs exactly six
        // entries.
        for (int index = 0; index < all.Count; index++)
        {
            ParticipantId id = Id(index);
            e.Recorder.Add(id, StatKind.DamageDealt, damage[index]);
            // Blocked damage is 18% of damage dealt, rounded: 184000 gives 33120.
            e.Recorder.Add(id, StatKind.DamagePrevented, Math.Round(damage[index] * 0.18));
            e.Recorder.Add(id, StatKind.Healing, healing[index]);
            e.Recorder.Add(id, StatKind.DamageTaken, damageTaken[index]);
            e.Recorder.Add(id, StatKind.GoldEarned, gold[index]);
            e.Recorder.Add(id, StatKind.DamageToMonsters, damageToMonsters[index]);
            e.Recorder.Add(id, StatKind.DamageToParticipants, damageToParticipants[index]);
            e.Recorder.Add(id, StatKind.EliteKills, eliteKills[index]);
            // Friendly fire is floored: 18 control seconds give 10 dealt and 5 taken.
            e.Recorder.Add(id, StatKind.ChestsOpened, Math.Floor(eliteKills[index] * 0.6));
            e.Recorder.Add(id, StatKind.BossKills, Math.Floor(eliteKills[index] * 0.3));
            e.Recorder.Add(id, StatKind.Distance, distance[index]);
            e.Recorder.Add(id, StatKind.EffectiveAbilityUses, 12 + index);
            // Hits grow by one and the largest hit by a fixed step per index: index 0 gives 12
            // hits and 480, index 5 gives 17 hits and 17 × 55 = 935.
            e.Recorder.Add(id, StatKind.MonsterKills, (12 + index) * (40 + 3 * index));
            // The credit is followed by a debit of 60% of that amount, so entrant 0 spends 21600
            // of 36000 and keeps 14400.
            ledger.Credit(id, creditedGold[index], GoldReason.MonsterKill, $"longmatch-gold:{index}");
            ledger.TryDebit(id, creditedGold[index] * 6 / 10, GoldReason.ChestPurchase, $"longmatch-spent:{index}");
        }
        Line($"the long match: {8} rounds, {duels.Length} duels, statistics and gold for {all.Count} entrants written before the bots die");
    }

    /// <summary>
    /// Sums permanent and temporary stacks in acquisition order, leaving out items with no
    /// definition, hidden items and service items.
    /// </summary>
    private static int VisibleItems(Inventory inventory) =>
        inventory.itemAcquisitionOrder.Where(i =>
        {
            ItemDef? d = ItemCatalog.GetItemDef(i);
            return d is not null && !d.hidden && !ServiceItemDisplay.IsServiceItem(i);
        }).Sum(i => inventory.GetItemCountPermanent(i) + inventory.GetItemCountTemp(i));

    /// <summary>
    /// Finishes when the server phase moves on, or when the client shows the same phase and the
    /// first value of the phase clock has reached the fraction; it gives up after 60 seconds.
    /// </summary>
    private static IEnumerator WaitBeat(UcaMatchController c, MatchPhase phase, double fraction) =>
        WaitFor(() => c.Phase != phase
            || (ClientMatchState.Phase == phase && CeremonyClient.PhaseClock().Item1 >= fraction), 60f);

    /// <summary>
    /// Empties a duelist's Power Elixir and checks that the duel setup turns the empty bottle
    /// back into a Power Elixir.
    /// </summary>
    private IEnumerator CheckDuelRestore(UcaMatchController c)
    {
        RoundPairing? pairing = c.Duels?.Match.Pairing;
        // The duelist is the first side of the first pairing; with no duels, no pairing or no
        // registry there is none.
        MatchParticipant? duelist = pairing != null && pairing.Pairs.Count > 0 ? c.Registry?.Get(pairing.Pairs[0].A) : null;
        Inventory? inventory = duelist?.Master != null && duelist.Master ? duelist.Master.inventory : null;
        ItemIndex consumed = ItemCatalog.FindItemIndex("HealingPotionConsumed");
        ItemIndex original = ItemCatalog.FindItemIndex("HealingPotion");
        if (inventory == null || consumed == ItemIndex.None || original == ItemIndex.None)
        {
            Fail($"restore at the duel: no duelist or no Power Elixir in the catalog (duelist {duelist?.Core.DisplayName ?? "none"})");
            yield break;
        }
        // Counts full elixirs before the empty bottle is added, so the later count must be exactly
        // one higher.
        int before = inventory.GetItemCountPermanent(original);
        inventory.GiveItemPermanent(consumed, 1);
        // Waits up to 90 seconds for the duel setup; the check below runs even if the phase never
        // arrives.
        yield return WaitFor(() => c.Phase is MatchPhase.DuelCountdown or MatchPhase.DuelActive, 90f);
        int restored = inventory.GetItemCountPermanent(original);
        int empty = inventory.GetItemCountPermanent(consumed);
        // Passes only if no empty bottle is left and exactly one elixir more is held.
        Check(empty == 0 && restored == before + 1,
            $"restore at the duel: {duelist!.Core.DisplayName}'s empty Power Elixir bottle is a Power Elixir again at the duel setup ({before} -> {restored}, empty {empty})");
    }

    /// <summary>
    /// Gives an active participant, and the eliminated player if there is one, used-up
    /// Dio's Best Friends and a used-up Tricorn for the round-start restore test.
    /// </summary>
    private void GiveUsedUpItems(UcaMatchController c)
    {
        ItemIndex extraLifeConsumed = ItemCatalog.FindItemIndex("ExtraLifeConsumed");
        EquipmentIndex bossTrinketConsumed = EquipmentCatalog.FindEquipmentIndex("BossHunterConsumed");
        // Prefers the scenario's own player while it is active; otherwise it takes the first
        // active participant whose master still exists.
        MatchParticipant? player = _player != null && _player.Core.IsActive
            ? _player
            : c.Registry?.All.FirstOrDefault(p => p.Core.IsActive && p.Master != null && p.Master);
        // Fails before giving anything when there is no live master or either used-up item is
        // missing from the catalog.
        if (player?.Master is not { } master || !master || extraLifeConsumed == ItemIndex.None || bossTrinketConsumed == EquipmentIndex.None)
        {
            Fail("restore at the round start: no active participant ("
                + (player?.Core.DisplayName ?? "none") + ") or no Dio's Best Friend / Tricorn in the catalog");
            return;
        }
        _restoreTarget = player;
        // The value returned by GiveUsedUp is kept in _restoreDioBefore together with the target,
        // so a later check can compare against it.
        _restoreDioBefore = GiveUsedUp(master.inventory, extraLifeConsumed, bossTrinketConsumed);
        // Set only when the scenario's player is eliminated but still has a live master; otherwise
        // it is null.
        _eliminatedPlayer = _player != null && _player.Core.IsEliminated && _player.Master != null && _player.Master
            ? _player : null;
        if (_eliminatedPlayer != null)
        {
            // The eliminated player gets the same items, but the value returned for them is not
            // kept.
            GiveUsedUp(_eliminatedPlayer.Master.inventory, extraLifeConsumed, bossTrinketConsumed);
        }
        Line($"     restore test: {player.Core.DisplayName} got 2 used-up Dio's Best Friend and a used-up Tricorn in round {c.Round}"
            + (_eliminatedPlayer != null ? "; so did the eliminated " + _eliminatedPlayer.Core.DisplayName : ""));
    }
}
