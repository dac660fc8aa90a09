/*
 * Chests: rules from settings, drop pools, rolls, the validator and the purchase
 * service, built the way the plug-in's chest shop builds them; the item list and rarity edits the
 * match builder's item page makes.
 */
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Common;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Players;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

public class ChestTests
{
    private static readonly ParticipantId Buyer = new(1);
    private static readonly ArenaId Farm = ArenaId.ForFarming(1);

    /// <summary>
    /// Goggles is the only DLC item and Clover the only never-drop item; MaxStack stays 0 unless a
    /// test sets it.
    /// </summary>
    private static DropCatalogEntry Item(string key, DropCategory category = DropCategory.White, int maxStack = 0) =>
        new(key, category, isDlc: key == "Goggles") { MaxStack = maxStack, NeverDrop = key == "Clover" };

    /// <summary>
    /// The catalog spans white, green, red and equipment items, plus the DLC and never-drop cases.
    /// </summary>
    private static DropCatalogEntry[] Catalog() => new[]
    {
        Item("Dagger"), Item("Hoof"), Item("Syringe"), Item("Goggles"), Item("TreasureCache"),
        Item("Ukulele", DropCategory.Green), Item("Clover", DropCategory.Red), Item("Fuel", DropCategory.Equipment),
    };

    /// <summary>
    /// Shop builds one pool per chest type from the rules, credits the buyer and caps the token
    /// bank at RerollTokensMax. It wires all of this into one ChestPurchaseService and returns the
    /// ledger and token bank so tests can read balances and tokens afterwards.
    /// </summary>
    private static (ChestPurchaseService Shop, EconomyLedger Ledger, RerollTokenBank Tokens) Shop(
        SettingsStore store, long gold, IEnumerable<DropCatalogEntry>? catalog = null)
    {
        var rules = ChestRulesFactory.AllFromSettings(store);
        var pools = rules.ToDictionary(kv => kv.Key, kv => DropPoolBuilder.Build(kv.Value, catalog ?? Catalog()));
        var ledger = new EconomyLedger();
        ledger.Credit(Buyer, gold, GoldReason.StartingGold);
        var tokens = new RerollTokenBank(store.Get(UcaSettings.Chests.RerollTokensMax));
        return (new ChestPurchaseService(rules, pools, ledger, 7, store.Get(UcaSettings.Chests.AvailableDuringFarming),
            ChestOfferRules.FromSettings(store), tokens), ledger, tokens);
    }

    /// <summary>
    /// Every purchase is made in Preparation by an active buyer standing in farm arena 1; only the
    /// round varies.
    /// </summary>
    private static ChestPurchaseContext Ctx(int round = 1) =>
        new() { Phase = MatchPhase.Preparation, BuyerActive = true, BuyerArena = Farm, Round = round };

    /// <summary>
    /// The second value is the request id: repeating one returns the earlier result.
    /// </summary>
    private static ChestPurchaseRequest Buy(long id, ChestType chest = ChestType.Small) => new(Buyer, id, chest, Farm);

    [Fact]
    public void RulesFromSettingsBuildPoolsThatNeverDropExcludedItems()
    {
        var store = UcaSettings.CreateDefaultStore();
        // The small chest gets Dagger weight 0, a lower-case hoof blacklist entry and DLC off,
        // which removes Dagger, Hoof and Goggles.
        store.TrySetFromString("chests.small.itemWeights", "Dagger:0, Syringe:2.5", out _);
        store.TrySetFromString("chests.small.blacklist", "hoof", out _);
        store.TrySetFromString("chests.small.allowDlc", "false", out _);
        var rules = ChestRulesFactory.AllFromSettings(store);
        var small = rules[ChestType.Small];
        var pool = DropPoolBuilder.Build(small, Catalog());

        // Validating the small chest yields a single warning, chest.emptyCategory.
        var issue = Assert.Single(ChestRulesValidator.Validate(small, pool));
        Assert.Equal("chest.emptyCategory", issue.Code);
        Assert.Equal(IssueSeverity.Warning, issue.Severity);

        var rng = new DeterministicRandom(3);
        // Across 300 seeded rolls only Syringe and Ukulele appear, and none of the excluded items.
        var drops = Enumerable.Range(0, 300).Select(_ => DropResolver.Roll(small, pool, rng).ItemKey).ToHashSet();
        Assert.Equal(new[] { "Syringe", "Ukulele" }, drops.OrderBy(k => k));
    }

    [Fact]
    public void APurchaseOffersDistinctOptionsThenRerollPickAndRetryBehave()
    {
        var (shop, ledger, tokens) = Shop(UcaSettings.CreateDefaultStore(), 100);
        // One reroll token is granted before buying.
        tokens.Grant(Buyer, 1, "start");

        // The first small chest costs 25 of the 100 gold; repeating request 1 returns the very
        // same result object and charges nothing more.
        var bought = shop.TryPurchase(Buy(1), Ctx());
        Assert.True(bought.Success);
        Assert.Same(bought, shop.TryPurchase(Buy(1), Ctx()));
        Assert.Equal(75, ledger.GetBalance(Buyer));
        var offer = bought.Offer;
        // The offer holds three options with different item keys, and while it stays open a new
        // purchase fails with ChoicePending.
        Assert.Equal(3, offer.Options.Select(o => o.ItemKey).Distinct().Count());
        Assert.Equal(PurchaseFailure.ChoicePending, shop.TryPurchase(Buy(2), Ctx()).Failure);

        // A reroll spends the token and no gold; with no token left the next reroll fails with
        // NoTokens.
        Assert.True(shop.TryReroll(Buyer, offer.Id, 10).Success);
        Assert.Equal(0, tokens.Get(Buyer));
        Assert.Equal(OfferActionFailure.NoTokens, shop.TryReroll(Buyer, offer.Id, 11).Failure);

        // Picking option 1 returns that exact option; the balance stays at 75, too little for a
        // large chest.
        var pick = shop.TryPick(Buyer, offer.Id, 1, 12);
        Assert.Same(offer.Options[1], pick.Picked);
        Assert.Equal(PurchaseFailure.NotEnoughGold, shop.TryPurchase(Buy(3, ChestType.Large), Ctx()).Failure);
        Assert.Equal(75, ledger.GetBalance(Buyer));
    }

    [Fact]
    public void ChestLimitsCountPurchasesAndARefundGivesTheSlotAndGoldBack()
    {
        var store = UcaSettings.CreateDefaultStore();
        store.Set(UcaSettings.Chests.Small.MaxPerRound, 1);
        store.Set(UcaSettings.Chests.Small.MaxPerMatch, 2);
        store.Set(UcaSettings.Chests.Medium.MinRound, 2);
        store.Set(UcaSettings.Chests.Lunar.Enabled, false);
        var (shop, ledger, _) = Shop(store, 1000);

        // MinRound 2 blocks the medium chest in round 1, and the disabled lunar chest is refused
        // outright.
        Assert.Equal(PurchaseFailure.NotAvailableYet, shop.TryPurchase(Buy(1, ChestType.Medium), Ctx()).Failure);
        Assert.Equal(PurchaseFailure.ChestDisabled, shop.TryPurchase(Buy(2, ChestType.Lunar), Ctx()).Failure);
        var first = shop.TryPurchase(Buy(3), Ctx());
        // AutoPickOpenOffers closes the pending offer, so the next refusal comes from the limit of
        // 1 per round and not from ChoicePending.
        shop.AutoPickOpenOffers();
        Assert.Equal(PurchaseFailure.RoundLimitReached, shop.TryPurchase(Buy(4), Ctx()).Failure);

        // A refund returns the gold, clears the spending total and frees the round slot; refunding
        // the same transaction again returns false.
        Assert.True(shop.Refund(first.TransactionKey));
        Assert.False(shop.Refund(first.TransactionKey));
        Assert.Equal(1000, ledger.GetBalance(Buyer));
        Assert.Equal(0, ledger.TotalSpent(Buyer));
        // After the refund, request 5 fits round 1 again and request 6 fits round 2; round 3 hits
        // the match limit of 2 because the refunded purchase no longer counts.
        Assert.True(shop.TryPurchase(Buy(5), Ctx()).Success);
        shop.AutoPickOpenOffers(Buyer);
        Assert.True(shop.TryPurchase(Buy(6), Ctx(round: 2)).Success);
        shop.AutoPickOpenOffers();
        Assert.Equal(PurchaseFailure.MatchLimitReached, shop.TryPurchase(Buy(7), Ctx(round: 3)).Failure);
    }

    [Fact]
    public void StackCappedItemsAreSkippedAndAFullyCappedChestCannotBeBought()
    {
        var (shop, ledger, _) = Shop(UcaSettings.CreateDefaultStore(), 100, new[] { Item("Dagger", maxStack: 1), Item("Ukulele", DropCategory.Green) });
        var ctx = Ctx();
        // OwnedCount reports 1 of every item, so Dagger, capped at 1, is left out, while Ukulele
        // with MaxStack 0 stays; the offer then holds fewer than three options.
        ctx.OwnedCount = key => 1;
        var offer = shop.TryPurchase(Buy(1), ctx).Offer;
        Assert.Equal(new[] { "Ukulele" }, offer.Options.Select(o => o.ItemKey));

        (shop, ledger, _) = Shop(UcaSettings.CreateDefaultStore(), 100, new[] { Item("Dagger", maxStack: 1) });
        // A pool holding only the capped Dagger has nothing to offer, so the purchase fails with
        // EmptyDropTable and takes no gold.
        Assert.Equal(PurchaseFailure.EmptyDropTable, shop.TryPurchase(Buy(1), ctx).Failure);
        Assert.Equal(100, ledger.GetBalance(Buyer));
    }

    [Fact]
    public void TheValidatorReportsEveryMistakeOfOneChest()
    {
        var rules = new ChestRules
        {
            Type = ChestType.Large, BaseCost = -1, MinCost = 50, MaxCost = 10,
            CategoryWeights = new Dictionary<DropCategory, double>
            {
                [DropCategory.White] = 30, [DropCategory.Green] = -5, [DropCategory.Red] = double.NaN,
            },
        };
        var codes = ChestRulesValidator.Validate(rules).Select(i => i.Code);
        // Issues come in this order: the two cost checks, then one negativeChance each for Green
        // -5 and Red NaN, then largeWhite for a white weight in a Large chest and sumNot100 for
        // weights not totalling 100.
        Assert.Equal(new[] { "chest.negativeCost", "chest.minAboveMax", "chest.negativeChance", "chest.negativeChance",
            "chest.largeWhite", "chest.sumNot100" }, codes);
        // A disabled chest yields no issues at all.
        rules.Enabled = false;
        Assert.Empty(ChestRulesValidator.Validate(rules));
    }

    [Fact]
    public void ItemEditsTouchOnlyTheirEntryAndARarityStaysWithinItsKind()
    {
        // WithKey drops the duplicate IronBand, rewrites separators as ', ', keeps the remaining
        // order and appends Syringe; removal matches SYRINGE regardless of case.
        Assert.Equal("IronBand, hoof, Syringe", KeyListParser.WithKey("IronBand; hoof, IronBand", "Syringe", true));
        Assert.Equal("IronBand", KeyListParser.WithKey("IronBand, SYRINGE", "Syringe", false));
        // A lunar equipment item may only become equipment or lunar equipment, while a white item
        // has four choices.
        Assert.Equal(new[] { DropCategory.Equipment, DropCategory.LunarEquipment }, ItemRarity.ChoicesFor(DropCategory.LunarEquipment));
        Assert.Equal(4, ItemRarity.ChoicesFor(DropCategory.White).Count);

        // The result lists Hoof before IronBand. Setting an item back to its base rarity, to a
        // rarity outside its kind, or to null leaves no entry for it.
        Assert.Equal("Hoof:Red, IronBand:Green", ItemRarity.With("IronBand:Green", "Hoof", DropCategory.White, DropCategory.Red));
        Assert.Equal("IronBand:Green", ItemRarity.With("IronBand:Green, Hoof:Red", "hoof", DropCategory.White, DropCategory.White));
        Assert.Equal("IronBand:Green", ItemRarity.With("IronBand:Green", "Hoof", DropCategory.White, DropCategory.Equipment));
        Assert.Equal("IronBand:Green", ItemRarity.With("IronBand:Green, Hoof:Red", "Hoof", DropCategory.White, null));

        // Parse keeps Hoof and Fruit and drops the numeric value, the unknown Purple and the entry
        // without a key.
        var overrides = ItemRarity.Parse("Hoof:Red; Fruit:Red, Syringe:5, Band:Purple, :Green");
        Assert.Equal(new[] { "Fruit", "Hoof" }, overrides.Keys.OrderBy(key => key));
        // Lookup ignores case, and an override whose rarity is not a choice for the base kind is
        // ignored: Fruit:Red leaves an equipment item as Equipment.
        Assert.Equal(DropCategory.Red, ItemRarity.Effective(DropCategory.White, "HOOF", overrides));
        Assert.Equal(DropCategory.Equipment, ItemRarity.Effective(DropCategory.Equipment, "Fruit", overrides));
    }
}
