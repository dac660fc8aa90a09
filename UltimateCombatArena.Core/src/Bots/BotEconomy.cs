/*
 * Turns chest odds, offered items and duel strengths into bot decisions, and draws all randomness
 * from the DeterministicRandom passed in. ExpectedValue builds on CategoryValue to value a chest.
 * ChooseChest divides that value by price, adds noise scaled by quality, and then chooses between
 * the equipment chest, saving up and the best affordable value. PickItem scores each option with
 * ScoreItem plus noise and may ask for a reroll, while ChooseBet maps a noisy strength gap to a
 * win chance and a stake. Because rng is drawn in a fixed order, the same seed and inputs give the
 * same decisions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Common;

namespace UltimateCombatArena.Core.Bots;

/// <summary>
/// Shopping, chest, equipment and PvP bet decisions of a bot. Every method is a pure
/// function of its arguments and the random stream, so the quality factor can be
/// tested in isolation.
/// </summary>
public static class BotEconomy
{
    /// <summary>
    /// A player counts as rich when he can buy this many of the cheapest chests.
    /// </summary>
    public const int RichChests = 10;

    /// <summary>Whether the gold buys at least <see cref="RichChests"/> of the cheapest chests.</summary>
    public static bool IsRich(long gold, int cheapestPrice)
    {
        // The price check avoids dividing by zero. Integer division rounds down, so 95 gold at
        // price 10 gives 9 chests and is not rich, while 100 gold gives 10.
        return cheapestPrice > 0 && gold / cheapestPrice >= RichChests;
    }

    /// <summary>
    /// Seconds a bot waits before touching the chest it decided on. With plenty of
    /// gold the pause is shorter.
    /// </summary>
    public static double ShoppingPause(long gold, int cheapestPrice, double roll)
    {
        // The roll is clamped to [0, 1], so a rich bot waits 0.1 to 0.2 seconds and any other bot
        // waits 0.35 to 0.7.
        double r = Math.Max(0.0, Math.Min(1.0, roll));
        return IsRich(gold, cheapestPrice) ? 0.1 + 0.1 * r : 0.35 + 0.35 * r;
    }

    /// <summary>Relative value of one pick from a category, in "white drops".</summary>
    public static double CategoryValue(DropCategory category, bool hasEquipment)
    {
        // Unlisted categories are worth 0. An equipment drop falls from 4.5 to 0.8 once the bot
        // already holds equipment.
        return category switch
        {
            DropCategory.White => 1.0,
            DropCategory.Green => 3.2,
            DropCategory.Red => 11.0,
            DropCategory.Equipment => hasEquipment ? 0.8 : 4.5,
            DropCategory.LunarItem => 2.0,
            DropCategory.LunarEquipment => 0.6,
            _ => 0
        };
    }

    /// <summary>
    /// Category value weighted by the bot's rarity preference (0 = anything is fine,
    /// 1 = strongly favours rare drops). The preference only scales the attractive
    /// categories; it never turns a useless drop into a wanted one.
    /// </summary>
    public static double CategoryValue(DropCategory category, bool hasEquipment, double rarityPreference)
    {
        // The preference is clamped to [0, 1] first. With preference 1 a red pick is worth 33
        // instead of 11, and a green one 4.8 instead of 3.2.
        double preference = BotTuning.Clamp01(rarityPreference);
        double value = CategoryValue(category, hasEquipment);
        return category switch
        {
            DropCategory.Red => value * (1.0 + 2.0 * preference),
            DropCategory.Green => value * (1.0 + 0.5 * preference),
            _ => value
        };
    }

    /// <summary>
    /// Expected value of the best of `options` independent picks from a chest, with
    /// the chances normalised to their total.
    /// </summary>
    public static double ExpectedValue(ChestView chest, bool hasEquipment, int options = 1,
                                       double rarityPreference = 0.0)
    {
        // Categories with a zero or negative chance are ignored and the rest are rescaled to sum
        // to 1. A chest with no positive chance is worth 0.
        double total = chest.Chances.Values.Where(v => v > 0).Sum();
        if (total <= 0) return 0;
        var chances = chest.Chances.Where(kv => kv.Value > 0)
                            .Select(kv => (p: kv.Value / total, v: CategoryValue(kv.Key, hasEquipment, rarityPreference)))
                            .OrderByDescending(c => c.v).ToList();
        // Zero or negative options count as one pick.
        int n = Math.Max(1, options);
        double expected = 0, prefix = 0, prefixHit = 0;
        // Categories run from most to least valuable. hit is the chance that at least one of n
        // picks lands in this or a better category, so hit minus the previous hit is the chance
        // this category is the best pick. Example with green 0.2 (3.2) and white 0.8 (1.0) at n =
        // 2: green gives hit 1 - 0.8² = 0.36 and adds 1.152, white gives hit 1 and adds 0.64, for
        // a total of 1.792.
        foreach (var (p, v) in chances)
        {
            prefix += p;
            // Math.Max stops rounding that pushes prefix slightly over 1 from producing a negative
            // base.
            double hit = 1.0 - Math.Pow(Math.Max(0, 1.0 - prefix), n);
            expected += v * (hit - prefixHit);
            prefixHit = hit;
        }
        return expected;
    }

    public static ChestDecision ChooseChest(IReadOnlyList<ChestView> chests, int gold, bool hasEquipment,
                                            int optionsPerChest, double rarityPreference, BotTuning tuning,
                                            DeterministicRandom rng)
    {
        double quality = BotTuning.Clamp01(tuning.ChestQuality);
        var evaluated = new List<KeyValuePair<ChestType, double>>();
        // Only available chests with a positive price are scored, each by expected value per gold,
        // and each draws one random number in list order.
        foreach (ChestView chest in chests.Where(c => c.Available && c.Price > 0))
        {
            double estimate = ExpectedValue(chest, hasEquipment, optionsPerChest, rarityPreference)
                              / chest.Price;
            // The noise factor lies in 1 ± 0.4 × (1 - quality), so a quality 0 bot misjudges by up
            // to 40 % and a quality 1 bot not at all.
            double noise = 1 + (rng.NextDouble() - 0.5) * (1 - quality) * 0.8;
            evaluated.Add(new KeyValuePair<ChestType, double>(chest.Type, estimate * noise));
        }
        evaluated = evaluated.OrderByDescending(v => v.Value).ToList();

        // Filtering keeps the descending order, so affordable[0] is the best chest the bot can pay
        // for.
        List<KeyValuePair<ChestType, double>> affordable = evaluated
            .Where(v => Price(chests, v.Key) <= gold).ToList();
        // With nothing affordable the decision is null, and the reason separates an empty shop
        // from a lack of gold. Past this point the equipment shortcut draws from rng only when the
        // bot has no equipment and the equipment chest is affordable, and it then fires with a 50
        // % to 100 % chance by quality.
        if (affordable.Count == 0)
            return new ChestDecision(null, evaluated.Count == 0 ? "no chest available"
                                                                : $"not enough gold ({gold})", evaluated);

        // No equipment at all: standard bots go for it most of the time, the
        // stronger a bot is the more regular it is about that.
        if (!hasEquipment
            && affordable.Any(v => v.Key == ChestType.Equipment)
            && rng.Chance(0.5 + 0.5 * quality))
            return new ChestDecision(ChestType.Equipment, "no equipment yet", evaluated);

        var best = affordable[0];
        // Patient bots save up for a clearly better chest they cannot afford yet.
        var saving = evaluated.Select(v => (KeyValuePair<ChestType, double>?)v)
            .FirstOrDefault(v => Price(chests, v.Value.Key) is int p && p > gold && p <= gold * 1.8
                                 && v.Value.Value > best.Value * 1.25);
        // The search walks the whole ranking and takes the first chest priced above the gold but
        // at most 1.8 times it, whose score is over 1.25 times the best affordable one. With 100
        // gold a 150-gold chest qualifies and a 190-gold one does not. The nullable cast lets
        // FirstOrDefault return null when none qualifies; otherwise the bot saves with a 35 % to
        // 85 % chance by quality.
        if (saving is not null && rng.Chance(0.35 + 0.5 * quality))
            return new ChestDecision(null,
                $"saving {gold} gold for {saving.Value.Key} ({Price(chests, saving.Value.Key)})", evaluated);

        return new ChestDecision(best.Key, $"best value per gold ({best.Value:0.000})", evaluated);
    }

    /// <summary>How useful one offered option is to this body, in "white drops".</summary>
    public static double ScoreItem(ItemOptionView option, CombatStyle style, bool hasEquipment)
    {
        // This uses the unweighted category value, so rarity preference does not affect item
        // picks.
        double score = CategoryValue(option.Category, hasEquipment);
        bool equipment = option.Category is DropCategory.Equipment or DropCategory.LunarEquipment;
        // Each tag adds or subtracts a fixed amount. Melee bodies value healing more and utility
        // less than other styles.
        foreach (string tag in option.Tags)
        {
            score += tag switch
            {
                "Damage" => 0.6,
                "Healing" => style == CombatStyle.Melee ? 0.7 : 0.4,
                "Utility" => style == CombatStyle.Melee ? 0.2 : 0.4,
                "OnKillEffect" => 0.2,
                "EquipmentRelated" => hasEquipment ? 0.3 : -0.2,
                "SprintRelated" => -0.3,
                "InteractableRelated" => -1.0,
                "ObjectiveRelated" => -1.5,
                "HoldoutZoneRelated" => -1.5,
                "OnStageBeginEffect" => -0.5,
                _ => 0
            };
        }
        // The blacklist factor applies to the total after the tag bonuses, and the tag itself adds
        // nothing in the switch.
        if (option.Tags.Contains("AIBlacklist")) score *= 0.3;
        // Each further copy of an item is worth less; equipment is not stacked.
        if (!equipment && option.Owned > 0) score /= 1.0 + 0.15 * option.Owned;
        // Example: a green option with the Damage tag and two owned copies scores (3.2 + 0.6) /
        // 1.3 ≈ 2.92.
        return score;
    }

    public static ItemPick PickItem(IReadOnlyList<ItemOptionView> options, CombatStyle style, bool hasEquipment,
                                    int tokens, bool rerollAllowed, BotTuning tuning, DeterministicRandom rng)
    {
        // An empty list yields index -1 and no reroll.
        if (options.Count == 0) return new ItemPick(-1, false, 0, "no options");

        double quality = BotTuning.Clamp01(tuning.ItemQuality);
        int bestIndex = 0;
        double bestScore = double.NegativeInfinity, bestRawScore = 0;
        for (int i = 0; i < options.Count; i++)
        {
            double score = ScoreItem(options[i], style, hasEquipment);
            // Noise is uniform in ±1.5 × (1 - quality) and only ranks the options. bestRawScore keeps
            // the chosen option's raw score, which the reroll test and the reason use. Because the
            // comparison is strict, a tie keeps the earlier option.
            double noise = (rng.NextDouble() * 2 - 1) * (1 - quality) * 1.5;
            double baked = score + noise;
            if (baked > bestScore) { bestScore = baked; bestIndex = i; bestRawScore = score; }
        }

        // The floor is three quarters of the chosen option's own category value, so only options
        // pulled down by tag penalties, the blacklist or owned copies fall below it. For example,
        // a white option tagged InteractableRelated scores 0 against a floor of 0.75.
        double floor = 0.75 * CategoryValue(options[bestIndex].Category, hasEquipment);
        // A reroll needs permission, a token and a score under the floor, and then happens with a
        // 30 % to 90 % chance by quality. rng is drawn here only if the first three conditions
        // hold.
        if (rerollAllowed && tokens > 0 && bestRawScore < floor && rng.Chance(0.3 + 0.6 * quality))
            return new ItemPick(bestIndex, true, bestRawScore,
                $"best option scores {bestRawScore:0.00} < {floor:0.00}: reroll");
        return new ItemPick(bestIndex, false, bestRawScore, $"{options[bestIndex].Key} scores {bestRawScore:0.00}");
    }

    public static BetDecision ChooseBet(double strengthA, double strengthB, int gold, int minBet, int maxBet,
                                        BotTuning tuning, DeterministicRandom rng)
    {
        // The noise level for betting is taken from tuning.ChestQuality.
        double quality = BotTuning.Clamp01(tuning.ChestQuality);
        // One draw adds noise of up to ±2 × (1 - quality) to the strength gap, and it is consumed
        // on every call.
        double estimate = strengthA - strengthB + (rng.NextDouble() * 2 - 1) * (1 - quality) * 2.0;
        // This is a logistic curve with scale 3: an estimated gap of 3 gives about 0.73 for A, and
        // a gap of -3 about 0.27.
        double probability = 1.0 / (1.0 + Math.Exp(-estimate / 3.0)); // chance that A wins
        double edge = Math.Abs(probability - 0.5);

        // The stake is capped at maxBet and at 30 % of gold, truncated.
        int affordable = Math.Min(maxBet, (int)(gold * 0.3));
        // An edge under 0.06 means a chance between 0.44 and 0.56, roughly a gap under 0.72. This
        // test runs before the gold test, so a close duel reports that reason even when the bot is
        // short of gold.
        if (edge < 0.06)
            return new BetDecision(null, 0, $"too close to call ({probability:0.00})");
        if (affordable < minBet)
            return new BetDecision(null, 0, $"cannot afford a bet ({gold} gold)");

        // The stake grows with the edge and is clamped to [minBet, affordable], a range that is
        // non-empty after the check above. For example, 1000 gold with edge 0.2 gives 150 when
        // maxBet allows it.
        int amount = Math.Max(minBet, Math.Min(affordable, (int)Math.Round(gold * (0.05 + edge * 0.5))));
        DuelSide side = probability > 0.5 ? DuelSide.A : DuelSide.B;
        return new BetDecision(side, amount, $"{side} wins with {Math.Max(probability, 1 - probability):0.00} (estimate)");
    }

    /// <summary>
    /// Returns the price of the first listed chest of that type. ChooseChest only asks for types
    /// taken from the same list, so a match is always found.
    /// </summary>
    private static int Price(IReadOnlyList<ChestView> chests, ChestType type)
    {
        return chests.First(c => c.Type == type).Price;
    }
}

/// <summary>
/// Outcome of ChooseBet, with Reason describing the choice in words.
/// </summary>
public sealed class BetDecision
{
    public BetDecision(DuelSide? side, int amount, string reason)
    {
        Side = side;
        Amount = amount;
        Reason = reason;
    }

    /// <summary>The side to bet on, or null to skip.</summary>
    public DuelSide? Side { get; }
    /// <summary>
    /// Gold to stake; ChooseBet sets it to 0 whenever Side is null.
    /// </summary>
    public int Amount { get; }
    public string Reason { get; }
}
