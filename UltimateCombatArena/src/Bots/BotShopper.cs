/*
 * Drives one bot's spending in a lobby, one action per tick. Tick waits out a random delay, then
 * answers an open chest offer through Choose, places its bets once through Bet, or asks BotEconomy
 * whether to buy another chest. Every purchase, pick, reroll and bet goes through the same shop
 * and duel services a player's screen calls, with choices made by BotEconomy from the bot's own
 * Rng, tuning and preferences. The timer and both flags reset whenever the controller's
 * PhaseSerial changes, while the counters only ever grow.
 */
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Chests;
using UltimateCombatArena.Core.Bots;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Match;

namespace UltimateCombatArena.Bots;

/// <summary>
/// Spends the bot's gold the way a player would - with the exact same economy: it buys what its profile wants,
/// picks from its offers, rerolls to fish, and checks what the chest is worth against what the roll costs. It
/// also bets on a duel when it can. Nothing here builds an item, grants a stat or forces a win.
/// </summary>
internal sealed class BotShopper
{
    private readonly BotBrain _brain;
    private readonly SettingsStore _settings;

    /// <summary>
    /// Seconds left before the next action, counted down by the frame's dt in Tick.
    /// </summary>
    private float _timer;
    private bool _doneShopping;
    private bool _betDone;
    private long _requestId;
    /// <summary>
    /// Starts at -1, so the first Tick treats the controller's PhaseSerial as a new lobby, unless
    /// that serial is itself -1.
    /// </summary>
    private int _lobbySerial = -1;

    /// <summary>Chests bought this round.</summary>
    public int Purchases { get; private set; }

    /// <summary>Items taken this round.</summary>
    public int Picks { get; private set; }

    /// <summary>Item rolls paid this round.</summary>
    public int Rerolls { get; private set; }

    /// <summary>Bets placed this round.</summary>
    public int BetsPlaced { get; private set; }

    /// <summary>True when the bot has stopped shopping and settled its bet for this lobby.</summary>
    public bool Done => _doneShopping && _betDone;

    /// <summary>The lobby the decisions were made in.</summary>
    public int LobbySerial => _lobbySerial;

    public BotShopper(BotBrain brain, SettingsStore settings)
    {
        _brain = brain;
        _settings = settings;
    }

    /// <summary>One tick of shopping. Called from the bot's tick, on the host.</summary>
    public void Tick(UcaMatchController controller, float dt)
    {
        // A new PhaseSerial starts a new lobby with a first wait of 1 to 2 seconds and both flags
        // cleared, so the bot shops and bets again.
        if (controller.PhaseSerial != _lobbySerial)
        {
            _lobbySerial = controller.PhaseSerial;
            _timer = 1.0f + (float)_brain.Rng.NextDouble() * 1.0f;
            _doneShopping = false;
            _betDone = false;
        }

        _timer -= dt;
        if (_timer > 0f)
        {
            return;
        }

        // Between actions the bot waits 0.35 to 0.70 seconds, and a purchase by a rich bot may
        // overwrite this wait further down.
        _timer = 0.35f + (float)_brain.Rng.NextDouble() * 0.35f;

        var shop = controller.Shop;
        var me = _brain.Participant;
        // The timer is already reset, so a tick skipped here is retried after the next delay.
        if (shop is null || controller.Rewards is null || !me.Core.IsActive)
        {
            return;
        }

        // A chest that came up is taken or refused through the same service the chest screen uses.
        var open = shop.Purchases.GetOpenOffer(me.Id);
        // An open offer returns before anything else, so the bot never buys another chest or bets
        // while an offer waits.
        if (open is not null)
        {
            Choose(shop, open);
            return;
        }

        // Betting comes before shopping.
        if (!_betDone)
        {
            // Set before Bet runs, so betting is tried once per lobby whether or not any book
            // takes a bet.
            _betDone = true;
            Bet(controller);
            return;
        }

        if (_doneShopping)
        {
            return;
        }

        // The ledger balance is a long, and clamping before the cast turns anything above
        // int.MaxValue into int.MaxValue rather than a wrapped value.
        var gold = (int)System.Math.Min(int.MaxValue, controller.Rewards.Ledger.GetBalance(me.Id));
        // Both the null test and the Unity bool test run, so a destroyed master or inventory
        // counts as no equipment, and an equipment index of -1 counts as none too.
        var hasEquipment = me.Master is not null
                           && me.Master && me.Master.inventory
                           && me.Master.inventory.currentEquipmentIndex != RoR2.EquipmentIndex.None;

        var views = shop.ViewFor(me);
        var decision = BotEconomy.ChooseChest(views, gold, hasEquipment,
            shop.Purchases.OfferRules.OptionsPerChest, _brain.RarityPreference, _brain.Tuning, _brain.Rng);

        if (decision.Buy is null)
        {
            // Nothing is bought any more this round: keep the gold for the next one.
            _doneShopping = true;
            _brain.Status.Shopping = $"{Summary()}; stopped: {decision.Reason}";
            Log.Info($"[Bots] {me.Core.DisplayName} stops shopping: {decision.Reason} " +
                     $"(value per gold: {string.Join(", ", decision.ValuePerGold.Select(v => $"{v.Key} {v.Value:0.000}"))}).");
            return;
        }

        var result = shop.Buy(me, decision.Buy.Value, NextRequest());
        // A refused purchase also ends shopping for this lobby instead of retrying the same chest.
        if (!result.Success)
        {
            _doneShopping = true;
            _brain.Status.Shopping = $"{Summary()}; {decision.Buy} refused: {result.Failure}";
            return;
        }

        Purchases++;
        _brain.Status.Shopping = $"{Summary()}; bought {decision.Buy} ({decision.Reason})";

        // A rich bot looks at the chest a little longer before reaching for the next one.
        var remainingGold = controller.Rewards.Ledger.GetBalance(me.Id);
        // DefaultIfEmpty keeps Min from throwing when no chest is available and yields 0.
        var cheapest = views.Where(v => v.Available).Select(v => v.Price).DefaultIfEmpty(0).Min();
        if (BotEconomy.IsRich(remainingGold, cheapest))
        {
            // The pause replaces the normal wait, and an offer opened by this purchase is answered
            // at once rather than on the next tick.
            _timer = (float)BotEconomy.ShoppingPause(remainingGold, cheapest, _brain.Rng.NextDouble());
            var refreshed = shop.Purchases.GetOpenOffer(me.Id);
            if (refreshed is not null)
            {
                Choose(shop, refreshed);
            }
        }
    }

    private void Choose(ChestShopService shop, ChestOffer offer)
    {
        var me = _brain.Participant;
        var master = me.Master;
        var hasEquipment = master is not null && master
                           && master.inventory
                           && master.inventory.currentEquipmentIndex != RoR2.EquipmentIndex.None;

        var views = offer.Options.Select(o => View(o, master)).ToList();
        var rules = shop.Purchases.OfferRules;
        // A MaxRerollsPerChest of 0 sets no limit; with a limit of 3, an offer rerolled twice may
        // roll again and one rerolled three times may not.
        var mayReroll = rules.MaxRerollsPerChest == 0 || offer.Rerolls < rules.MaxRerollsPerChest;

        var pick = BotEconomy.PickItem(views, _brain.Profile.Style, hasEquipment,
            shop.Purchases.Tokens.Get(me.Id), mayReroll, _brain.Tuning, _brain.Rng);

        // When a reroll is wanted but refused, control falls through to a pick, so the offer is
        // still settled this tick.
        if (pick.Reroll && shop.Reroll(me, offer.Id, NextRequest()).Success)
        {
            Rerolls++;
            _brain.Status.Shopping = $"{Summary()}; rerolled: {pick.Reason}";
            return;
        }

        // A negative index is clamped to 0, so -1 takes the first option; the log line uses the
        // same clamp.
        if (shop.Pick(me, offer.Id, System.Math.Max(0, pick.Index), NextRequest()).Success)
        {
            Picks++;
            _brain.Status.Shopping = $"{Summary()}; took {pick.Reason}";
            Log.Info($"[Bots] {me.Core.DisplayName} took {offer.Options[System.Math.Max(0, pick.Index)].ItemKey} " +
                     $"from {offer.Chest}: {pick.Reason}.");
        }
    }

    private static ItemOptionView View(DropOption option, RoR2.CharacterMaster? master)
    {
        var tags = new List<string>();
        var owned = 0;
        // Equipment options skip the catalog lookup and go out with no tags and an owned count of
        // 0.
        if (option.Category is not DropCategory.Equipment and not DropCategory.LunarEquipment)
        {
            var index = RoR2.ItemCatalog.FindItemIndex(option.ItemKey);
            // An unknown key gives ItemIndex.None and so no definition, and the Unity bool test on
            // def also rejects a destroyed one.
            var def = index != RoR2.ItemIndex.None ? RoR2.ItemCatalog.GetItemDef(index) : null;
            if (def && def.tags is not null)
            {
                tags.AddRange(def.tags.Select(t => t.ToString()));
            }

            if (index != RoR2.ItemIndex.None && master is not null && master && master.inventory)
            {
                owned = master.inventory.GetItemCountPermanent(index);
            }
        }

        return new ItemOptionView(option.Category, option.ItemKey, tags, owned);
    }

    private void Bet(UcaMatchController controller)
    {
        var bets = controller.Duels?.Bets;
        var me = _brain.Participant;
        // When nothing can be bet here, the flag set in Tick still marks betting as done for this
        // lobby.
        if (bets is null || !bets.Rules.Enabled
                         || !_settings.Get(UcaSettings.Bots.MayBet)
                         || controller.Registry is null)
        {
            return;
        }

        for (var i = 0; i < bets.Books.Count; i++)
        {
            var book = bets.Books[i];
            var fighting = book.Pair.A == me.Id || book.Pair.B == me.Id;
            // Skips closed books, the bot's own duel unless duelists may bet, and any book it has
            // already bet on, so it bets at most once per book.
            if (!book.IsOpen || (fighting && !bets.Rules.DuelistsMayBet)
                || book.Bets.Any(b => b.Bettor == me.Id))
            {
                continue;
            }

            // Pair.A is the champion and Pair.B the challenger, matching DuelSide below.
            var champion = controller.Registry.Get(book.Pair.A);
            var challenger = controller.Registry.Get(book.Pair.B);
            if (champion is null || challenger is null)
            {
                continue;
            }

            // Read inside the loop, so each book sees the balance as it stands after any bet
            // placed on an earlier book.
            var gold = (int)System.Math.Min(int.MaxValue, controller.Rewards.Ledger.GetBalance(me.Id));
            var decision = BotEconomy.ChooseBet(Strength(champion), Strength(challenger), gold,
                bets.Rules.MinBet, (int)System.Math.Min(int.MaxValue, bets.Rules.MaxStake(gold)),
                _brain.Tuning, _brain.Rng);

            if (decision.Side is null)
            {
                Log.Info($"[Bots] {me.Core.DisplayName} does not bet on {champion.Core.DisplayName} vs " +
                         $"{challenger.Core.DisplayName}: {decision.Reason}.");
                continue;
            }

            var backedId = decision.Side == DuelSide.A ? champion.Id : challenger.Id;
            var result = controller.Duels.PlaceBet(me, i, backedId, decision.Amount);
            // Only BetFailure.None counts as placed, and a failed bet is dropped without a log
            // line.
            if (result == Core.Betting.BetFailure.None)
            {
                BetsPlaced++;
                Log.Info($"[Bots] {me.Core.DisplayName} bets {decision.Amount}g on " +
                         $"{(decision.Side == DuelSide.A ? champion : challenger).Core.DisplayName}: {decision.Reason}.");
            }
        }
    }

    /// <summary>
    /// How strong a bot judges a duelist to be: lives, what they already carry, and their level.
    /// </summary>
    private static double Strength(MatchParticipant p)
    {
        // Worked example: 2 lives, three Tier1 items, one Tier3 item and level 5 give 3 + 0.9 + 3
        // + 2.5 = 9.4.
        var master = p.Master;
        var value = p.Core.Lives * 1.5;
        // Without a live master, only lives count.
        if (master is null || !master)
        {
            return value;
        }

        var inventory = master.inventory;
        if (inventory)
        {
            value += inventory.GetTotalItemCountOfTier(RoR2.ItemTier.Tier1) * 0.3
                     + inventory.GetTotalItemCountOfTier(RoR2.ItemTier.Tier2) * 1.0
                     + inventory.GetTotalItemCountOfTier(RoR2.ItemTier.Tier3) * 3.0
                     + inventory.GetTotalItemCountOfTier(RoR2.ItemTier.Boss) * 2.0
                     + inventory.GetTotalItemCountOfTier(RoR2.ItemTier.Lunar) * 0.5;
        }

        var body = master.GetBody();
        if (body)
        {
            value += body.level * 0.5f;
        }

        return value;
    }

    private string Summary() => $"chests {Purchases}, picks {Picks}, rerolls {Rerolls}, bets {BetsPlaced}";

    /// <summary>
    /// Request ids count up from 1,000,001 for each shopper, with a fresh one for every shop call.
    /// </summary>
    private long NextRequest() => ++_requestId + 1_000_000L;
}
