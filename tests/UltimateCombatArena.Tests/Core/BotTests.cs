/*
 * Bots: combat decisions and the bot economy, lineup and strength, with tuning,
 * lineup and strength read from settings as the plug-in's bot code reads them.
 */
using UltimateCombatArena.Core.Bots;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Common;
using UltimateCombatArena.Core.Configuration;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

public class BotTests
{
    [Fact]
    public void ABotTargetsTheBestVisibleEnemyAndRetreatsWhenLow()
    {
        // Normal tuning read from the default settings store feeds the tactic choice below.
        var tuning = BotTuning.From(BotDifficulty.Normal, UcaSettings.CreateDefaultStore());
        // Candidate 3 is far but a participant aiming at this bot, candidate 1 is close and weak
        // but hidden, and candidate 2 is a plain enemy at 10 units.
        var candidates = new[]
        {
            new TargetCandidate { Id = 3, Distance = 30, HealthFraction = 0.5, TargetsMe = true, IsParticipant = true },
            new TargetCandidate { Id = 1, Distance = 2, HealthFraction = 0.1, Visible = false },
            new TargetCandidate { Id = 2, Distance = 10 },
        };
        var choice = BotTargeting.Choose(candidates, null, CombatStyle.Ranged);
        // Under ranged style candidate 3 wins with a score of 1.4.
        Assert.Equal(3, choice.Target!.Id);
        Assert.Equal(1.4, choice.Score, 9);
        var hidden = new[] { candidates[1] };
        // A hidden enemy is kept only when it is the current target passed as the second argument;
        // otherwise no target is chosen and the reason says so.
        Assert.Equal(1, BotTargeting.Choose(hidden, 1, CombatStyle.Ranged).Target!.Id);
        Assert.Equal("no enemy in sight", BotTargeting.Choose(hidden, null, CombatStyle.Ranged).Reason);

        // At 15 percent health under a 0.5 threat with an escape ready, Retreat is chosen and its
        // score of 1.1075 comes first in Scores.
        var low = new CombatSituation { HasTarget = true, Distance = 15, OwnHealth = 0.15, IncomingThreat = 0.5, EscapeReady = true, TargetHealth = 0.8 };
        var decision = BotTactics.Choose(low, tuning);
        Assert.Equal(Tactic.Retreat, decision.Tactic);
        Assert.Equal(1.1075, decision.Scores[0].Value, 9);
        // With Aggression 0.55 and Mistakes 1, the seeded random makes the same situation end in
        // Fight.
        Assert.Equal(Tactic.Fight, BotTactics.Choose(low, new BotTuning { Aggression = 0.55, Mistakes = 1 }, new DeterministicRandom(1)).Tactic);
    }

    [Fact]
    public void TheLineupResolvesNamedAndRandomBotsAndStrengthIsClamped()
    {
        var store = UcaSettings.CreateDefaultStore();
        store.TrySetFromString("bots.lineup", "Merc:Hard, random, Huntress:Godlike, *:easy", out _);
        store.Set(UcaSettings.Bots.Count, 5);
        store.Set(UcaSettings.Bots.HealthPercent, 5);
        // The lineup parses to five slots. The unknown difficulty Godlike falls back to Normal,
        // '*:easy' becomes random at Easy, and a plain 'random' takes the default difficulty. The
        // count is filled up with random slots at Normal.
        var slots = BotLineup.Parse(store.Get(UcaSettings.Bots.Lineup), store.Get(UcaSettings.Bots.Count), store.Get(UcaSettings.Bots.Difficulty));
        Assert.Equal(new[] { "Merc:Hard", "random:Normal", "Huntress:Normal", "random:Easy", "random:Normal" }, slots.Select(s => s.ToString()));

        var available = new[] { "MercBody", "MageBody", "ToolbotBody", "CaptainBody" };
        // Resolve matches the banned 'magebody' without regard to case, turns 'Merc' into
        // MercBody, and gives the unavailable Huntress a random body with a reason naming it.
        var picks = BotLineup.Resolve(slots, available, new[] { "magebody" }, new DeterministicRandom(9));
        Assert.Equal("MercBody", picks[0].Body);
        Assert.Equal("random ('Huntress' is not available)", picks[2].Reason);
        // The random picks in slots 1 and 2 are CaptainBody and ToolbotBody in either order, so
        // neither repeats MercBody nor takes the banned MageBody.
        Assert.Equal(new[] { "CaptainBody", "ToolbotBody" }, picks.Skip(1).Take(2).Select(p => p.Body).OrderBy(b => b));
        Assert.DoesNotContain("MageBody", picks.Take(3).Select(p => p.Body));

        // A 5 percent health setting comes out at 10 percent, and DamageMultiplier(5000) is held
        // at 10.0.
        var items = BotStrength.HealthItems(store.Get(UcaSettings.Bots.HealthPercent));
        Assert.Equal(10, BotStrength.ResultPercent(items), 9);
        Assert.Equal(10.0, BotStrength.DamageMultiplier(5000));
    }

    [Theory]
    [InlineData(40, 0, 2, 2, 40)]
    [InlineData(50, 0, 0, 1, 50)]
    [InlineData(250, 5, 23, 0, 253.33333333333334)]
    [InlineData(50, 10, 0, 1, 50)]
    public void HealthItemsBringABotToItsStrength(int percent, int otherBoost, int boost, int cut, double result)
    {
        // Each row gives the boost and cut items for a requested percentage on top of another
        // boost, and the strength they reach, which need not equal the request: 250 with 5 other
        // boost takes 23 boost items and ends at 253.33, while 40 takes 2 of each kind.
        var items = BotStrength.HealthItems(percent, otherBoost);
        Assert.Equal((boost, cut), (items.BoostHp, items.CutHp));
        Assert.Equal(result, BotStrength.ResultPercent(items, otherBoost), 9);
    }

    [Fact]
    public void ABotPicksTheBestItemRerollsAPoorOneAndBetsOnlyWithAnEdge()
    {
        var sharp = new BotTuning { ItemQuality = 1, ChestQuality = 1 };
        var options = new[]
        {
            new ItemOptionView(DropCategory.White, "Map", new[] { "InteractableRelated" }, 0),
            new ItemOptionView(DropCategory.White, "Key", new[] { "ObjectiveRelated" }, 0),
        };
        // With 1 as the fourth argument the bot keeps index 0 but asks for a reroll; with 0 it
        // asks for none.
        var pick = BotEconomy.PickItem(options, CombatStyle.Ranged, false, 1, true, sharp, new DeterministicRandom(1));
        Assert.Equal((0, true), (pick.Index, pick.Reroll));
        Assert.False(BotEconomy.PickItem(options, CombatStyle.Ranged, false, 0, true, sharp, new DeterministicRandom(1)).Reroll);
        var green = new ItemOptionView(DropCategory.Green, "Axe", new[] { "Damage" }, 2);
        Assert.Equal(3.8 / 1.3, BotEconomy.ScoreItem(green, CombatStyle.Ranged, false), 9);

        // For the odds pair 1 and 0.5 no side is picked; for 0 and 3 the bot backs B with 166 of
        // its 1000 gold, and with only 20 gold it declines with a reason naming the balance.
        Assert.Null(BotEconomy.ChooseBet(1, 0.5, 1000, 10, 500, sharp, new DeterministicRandom(1)).Side);
        var bet = BotEconomy.ChooseBet(0, 3, 1000, 10, 500, sharp, new DeterministicRandom(1));
        Assert.Equal(DuelSide.B, bet.Side);
        Assert.Equal(166, bet.Amount);
        Assert.Equal("cannot afford a bet (20 gold)", BotEconomy.ChooseBet(0, 3, 20, 10, 500, sharp, new DeterministicRandom(1)).Reason);
    }
}
