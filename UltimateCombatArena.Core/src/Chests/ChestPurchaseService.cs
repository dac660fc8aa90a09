/*
 * Sells loot chests to arena participants and turns each purchase into an offer of rolled items,
 * which the buyer later picks from, rerolls or gets refunded. TryPurchase runs CheckAvailability,
 * debits the price through the ledger and rolls options with RollOptions. It stores the resulting
 * ChestOffer under both its id and its transaction key. TryReroll and TryPick act on that stored
 * offer, and Refund finds it again by transaction key. Every result is cached by buyer and request
 * id, so a repeated request replays the first answer instead of charging or rolling again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Common;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Chests;

// Покупка сундуков: цена из правил, баланс, лимиты на раунд/матч, у каждого
// игрока свой поток случайности, повторный запрос не списывает деньги дважды.
//
// TryPurchase проверяет доступность (CheckAvailability), списывает цену,
// бросает набор предметов и создаёт предложение; если набор вышел пустым,
// деньги возвращаются. Игрок выбирает предмет из предложения сам (TryPick)
// или перегенерирует набор за жетон (TryReroll); открытые предложения можно
// закрыть автовыбором (AutoPickOpenOffers).
public sealed class ChestPurchaseService
{
    /// <summary>
    /// GetRules, GetPrice and RollOptions read this map with the indexer, so those calls expect a
    /// rules entry for every chest type they are given.
    /// </summary>
    private readonly IReadOnlyDictionary<ChestType, ChestRules> _rules;
    private readonly IReadOnlyDictionary<ChestType, DropPool> _pools;
    private readonly EconomyLedger _ledger;
    private readonly RerollTokenBank _tokens;
    private readonly ChestOfferRules _offerRules;
    private readonly ulong _secretSeed;
    private readonly bool _availableDuringFarming;
    /// <summary>
    /// Holds one random stream per participant, created on first use by GetRng and kept for the
    /// life of the service. A participant's rolls therefore continue one sequence across purchases
    /// and rerolls and never shift another participant's rolls.
    /// </summary>
    private readonly Dictionary<ParticipantId, DeterministicRandom> _rngs = new();
    /// <summary>
    /// Holds purchase results keyed by buyer and request id, failures included. A request id that
    /// once failed keeps returning that failure even after the buyer's gold or phase changes.
    /// </summary>
    private readonly Dictionary<(ParticipantId, long), ChestPurchaseResult> _byRequest = new();
    /// <summary>
    /// TryReroll and TryPick share this cache, so a buyer must not reuse a request id between a
    /// reroll and a pick. The second call would only get the first call's result.
    /// </summary>
    private readonly Dictionary<(ParticipantId, long), OfferActionResult> _actions = new();
    /// <summary>
    /// Lets Refund find an offer from its ledger transaction key. Only purchases that produced an
    /// offer are added here.
    /// </summary>
    private readonly Dictionary<string, ChestOffer> _byTransaction = new(StringComparer.Ordinal);
    private readonly Dictionary<long, ChestOffer> _offers = new();
    /// <summary>
    /// Counts purchases per buyer, chest and round. Increment and Decrement maintain it, and
    /// CheckAvailability compares it with MaxPerRound.
    /// </summary>
    private readonly Dictionary<(ParticipantId, ChestType, int), int> _perRound = new();
    private readonly Dictionary<(ParticipantId, ChestType), int> _perMatch = new();
    /// <summary>
    /// Incremented before each use, so transaction keys and offer ids start at 1 and are unique
    /// within one service instance.
    /// </summary>
    private long _transactionCounter;
    private long _offerCounter;

    public ChestPurchaseService(
        IReadOnlyDictionary<ChestType, ChestRules> rules,
        IReadOnlyDictionary<ChestType, DropPool> pools,
        EconomyLedger ledger,
        ulong secretSeed,
        bool availableDuringFarming,
        ChestOfferRules offerRules = null,
        RerollTokenBank tokens = null)
    {
        _rules = rules;
        _pools = pools;
        _ledger = ledger;
        _secretSeed = secretSeed;
        _availableDuringFarming = availableDuringFarming;
        // Null arguments fall back to new default instances, so the rest of the class never checks
        // these two fields for null.
        _offerRules = offerRules ?? new ChestOfferRules();
        _tokens = tokens ?? new RerollTokenBank(0);
    }

    // успешная покупка — по одному разу на запрос
    public event Action<ChestPurchaseResult> Purchased;

    public RerollTokenBank Tokens => _tokens;
    public ChestOfferRules OfferRules => _offerRules;

    /// <summary>
    /// Returns null for a type with no pool. GetRules and GetPrice use the indexer instead and
    /// throw KeyNotFoundException for an unknown type.
    /// </summary>
    public DropPool PoolOf(ChestType type) => _pools.TryGetValue(type, out var pool) ? pool : null;

    public ChestRules GetRules(ChestType type) => _rules[type];

    public int GetPrice(ChestType type, int round) => ChestPricing.GetPrice(_rules[type], round);

    /// <summary>
    /// With a round, it reads the counter for that exact round; without one, it reads the
    /// whole-match counter. Missing entries count as 0, so a buyer who never bought a chest type
    /// gets 0.
    /// </summary>
    public int GetPurchaseCount(ParticipantId p, ChestType type, int? round = null)
    {
        if (round.HasValue)
        {
            return _perRound.TryGetValue((p, type, round.Value), out var byRound) ? byRound : 0;
        }

        return _perMatch.TryGetValue((p, type), out var byMatch) ? byMatch : 0;
    }

    // Предложение — сохранённый бросок. Повторные запросы видят
    // один и тот же расклад, а не новые кубики.
    public ChestOffer GetOffer(long offerId) => _offers.TryGetValue(offerId, out var offer) ? offer : null;

    /// <summary>
    /// Scans every offer. CheckAvailability refuses a new purchase while this returns an offer, so
    /// purchases leave at most one open offer per buyer.
    /// </summary>
    public ChestOffer GetOpenOffer(ParticipantId buyer) =>
        _offers.Values.FirstOrDefault(o => o.Buyer == buyer && o.State == ChestOfferState.Open);

    // все открытые предложения в порядке создания
    public IReadOnlyList<ChestOffer> OpenOffers() =>
        _offers.Values.Where(o => o.State == ChestOfferState.Open).OrderBy(o => o.Id).ToList();

    /// <summary>
    /// Runs the checks in a fixed order and returns only the first failure. A buyer in the wrong
    /// phase gets WrongPhase even if they are also short of gold.
    /// </summary>
    public PurchaseFailure CheckAvailability(ParticipantId buyer, ChestType type, ChestPurchaseContext ctx, ArenaId terminalArena)
    {
        if (!PhaseRules.IsChestPurchaseAllowed(ctx.Phase, _availableDuringFarming))
        {
            return PurchaseFailure.WrongPhase;
        }

        if (!ctx.BuyerActive)
        {
            return PurchaseFailure.BuyerInactive;
        }

        // свой фарм-терминал — проверка владения, а не просто «какой-то фарм»
        if (terminalArena != ctx.BuyerArena || !terminalArena.IsFarming)
        {
            return PurchaseFailure.NotYourArena;
        }

        // пока есть неразобранный сундук, открыть следующий нельзя
        if (GetOpenOffer(buyer) != null)
        {
            return PurchaseFailure.ChoicePending;
        }

        // A type missing from the rules map is reported as ChestDisabled.
        if (!_rules.TryGetValue(type, out var rules) || !rules.Enabled)
        {
            return PurchaseFailure.ChestDisabled;
        }

        if (ctx.Round < rules.MinRound)
        {
            return PurchaseFailure.NotAvailableYet;
        }

        // A limit of 0 skips the check. Otherwise, with MaxPerRound 2 and 2 purchases already
        // counted this round, 2 >= 2 gives RoundLimitReached.
        if (rules.MaxPerRound > 0 && GetPurchaseCount(buyer, type, ctx.Round) >= rules.MaxPerRound)
        {
            return PurchaseFailure.RoundLimitReached;
        }

        if (rules.MaxPerMatch > 0 && GetPurchaseCount(buyer, type) >= rules.MaxPerMatch)
        {
            return PurchaseFailure.MatchLimitReached;
        }

        // This check also confirms that the pool exists, which RollOptions relies on when it
        // indexes _pools directly.
        if (!_pools.TryGetValue(type, out var pool) || !DropResolver.CanRoll(rules, pool, ctx.OwnedCount))
        {
            return PurchaseFailure.EmptyDropTable;
        }

        // Compares the balance with the same ChestPricing price that TryPurchase will debit.
        if (_ledger.GetBalance(buyer) < ChestPricing.GetPrice(rules, ctx.Round))
        {
            return PurchaseFailure.NotEnoughGold;
        }

        return PurchaseFailure.None;
    }

    /// <summary>
    /// Checks the cache first, then availability, then debits, rolls and stores the offer. Every
    /// exit after the cache lookup stores its result under the same key, so retries replay it.
    /// </summary>
    public ChestPurchaseResult TryPurchase(ChestPurchaseRequest request, ChestPurchaseContext ctx)
    {
        if (_byRequest.TryGetValue((request.Buyer, request.RequestId), out var cached))
        {
            return cached; // повтор не списывает деньги и не бросает дроп заново
        }

        var result = new ChestPurchaseResult
        {
            Buyer = request.Buyer,
            RequestId = request.RequestId,
            Chest = request.Chest,
            Round = ctx.Round
        };

        var failure = CheckAvailability(request.Buyer, request.Chest, ctx, request.TerminalArena);
        if (failure != PurchaseFailure.None)
        {
            result.Failure = failure;
            _byRequest[(request.Buyer, request.RequestId)] = result;
            return result;
        }

        var rules = _rules[request.Chest];
        var price = ChestPricing.GetPrice(rules, ctx.Round);
        // Combines the buyer value with the service-wide counter; the third transaction for buyer
        // 7 gives chest:7:3. The same key names the debit and, prefixed with refund:, any credit
        // back.
        var transactionKey = $"chest:{request.Buyer.Value}:{++_transactionCounter}";

        // деньги списываются до броска; если дроп здесь пуст — возвращаются
        if (!_ledger.TryDebit(request.Buyer, price, GoldReason.ChestPurchase, transactionKey))
        {
            // A refused debit is reported with the same NotEnoughGold code as the earlier balance
            // check.
            result.Failure = PurchaseFailure.NotEnoughGold;
            _byRequest[(request.Buyer, request.RequestId)] = result;
            return result;
        }

        // Сначала случайный набор — сохранённым. Сам предмет не выдаётся: игрок
        // выбирает из предложения, а выбор идёт отдельным шагом (TryPick). Так
        // он видит, что сундук содержит, и может не брать, а отправить набор в
        // перегенерацию.
        var options = RollOptions(request.Buyer, request.Chest, ctx.OwnedCount);

        // Reached when every roll failed even though CanRoll passed. The price is credited back
        // and no offer or counter is created, so Refund never finds this key.
        if (options.Count == 0)
        {
            // набор пуст — возвращаем деньги
            _ledger.Credit(request.Buyer, price, GoldReason.ChestRefund, "refund:" + transactionKey);
            result.Failure = PurchaseFailure.EmptyDropTable;
            _byRequest[(request.Buyer, request.RequestId)] = result;
            return result;
        }

        // The offer keeps the price and transaction key, so Refund can later credit exactly what
        // was charged.
        var offer = new ChestOffer(
            ++_offerCounter, request.Buyer, request.Chest, ctx.Round, price, transactionKey)
        {
            Options = options
        };
        _offers[offer.Id] = offer;
        _byTransaction[transactionKey] = offer;

        result.Success = true;
        result.Price = price;
        result.TransactionKey = transactionKey;
        result.Offer = offer;

        // Counters rise only here, after a successful debit and roll; Refund lowers the same two
        // keys.
        Increment(_perRound, (request.Buyer, request.Chest, ctx.Round));
        Increment(_perMatch, (request.Buyer, request.Chest));

        _byRequest[(request.Buyer, request.RequestId)] = result;
        // Raised after the result is cached, and only on the first successful call for a request
        // id. Replays from the cache do not raise it again.
        Purchased?.Invoke(result);
        return result;
    }

    // Перегенерация набора за жетон. Повтор запроса возвращает прошлый ответ,
    // не списывая второй жетон.
    public OfferActionResult TryReroll(
        ParticipantId buyer, long offerId, long requestId,
        Func<string, int> ownedCount = null)
    {
        if (_actions.TryGetValue((buyer, requestId), out var cached))
        {
            return cached;
        }

        var result = new OfferActionResult();
        var offer = GetOffer(offerId);
        result.Offer = offer;

        // Checks run in order: ownership, open state, reroll limit, then token balance. Only the
        // first failure is reported.
        if (offer == null || offer.Buyer != buyer)
        {
            result.Failure = OfferActionFailure.NoSuchOffer;
        }
        else if (offer.State != ChestOfferState.Open)
        {
            result.Failure = OfferActionFailure.OfferClosed;
        }
        else if (_offerRules.MaxRerollsPerChest > 0 && offer.Rerolls >= _offerRules.MaxRerollsPerChest)
        {
            // A limit of 0 means unlimited. With MaxRerollsPerChest 2, an offer already rerolled
            // twice is refused here.
            result.Failure = OfferActionFailure.RerollLimitReached;
        }
        else if (_tokens.Get(buyer) <= 0)
        {
            result.Failure = OfferActionFailure.NoTokens;
        }
        else
        {
            // набор бросается до списания жетона: если он вышел бы пустым,
            // жетон не тратится
            var options = RollOptions(buyer, offer.Chest, ownedCount);
            // ownedCount is passed through as given and may be null, whereas TryPurchase supplies
            // the context's count.
            if (options.Count == 0)
            {
                result.Failure = OfferActionFailure.EmptyDropTable;
            }
            else if (!_tokens.TrySpend(
                buyer,
                $"reroll:{offer.Id}:{offer.Rerolls + 1}"))
            {
                // The spend key names the offer and the reroll number; the first reroll of offer 4
                // uses reroll:4:1.
                result.Failure = OfferActionFailure.NoTokens;
            }
            else
            {
                // The new set replaces the old one wholesale. The offer stays open and keeps its
                // price and transaction key.
                offer.Options = options;
                offer.Rerolls++;
                result.Success = true;
            }
        }

        // Failed attempts are cached too, so retrying the same request id after earning a token
        // still returns NoTokens.
        _actions[(buyer, requestId)] = result;
        return result;
    }

    // Выбрать предмет из предложения.
    public OfferActionResult TryPick(ParticipantId buyer, long offerId, int optionIndex, long requestId)
    {
        if (_actions.TryGetValue((buyer, requestId), out var cached))
        {
            return cached;
        }

        // Pick validates and changes the offer; this wrapper only adds the request-id cache.
        var result = Pick(GetOffer(offerId), buyer, optionIndex);
        _actions[(buyer, requestId)] = result;
        return result;
    }

    // все открытые предложения закрываются первым предметом набора — так
    // бот выбирает детерминированно
    public IReadOnlyList<OfferActionResult> AutoPickOpenOffers(ParticipantId? onlyBuyer = null)
    {
        var results = new List<OfferActionResult>();
        // OpenOffers returns a snapshot list, so Pick can change offer states inside this loop
        // without disturbing the iteration.
        foreach (var offer in OpenOffers())
        {
            if (onlyBuyer == null || offer.Buyer == onlyBuyer.Value)
            {
                // Always takes index 0, the first rolled option. These picks bypass the request
                // cache.
                results.Add(Pick(offer, offer.Buyer, 0));
            }
        }

        return results;
    }

    // возврат денег за предложение по ключу транзакции
    public bool Refund(string transactionKey)
    {
        // Unknown keys and already refunded offers return false, so a key is never credited twice.
        // Both open and picked offers are refunded.
        if (!_byTransaction.TryGetValue(transactionKey, out var offer) ||
            offer.State == ChestOfferState.Refunded)
        {
            return false;
        }

        offer.State = ChestOfferState.Refunded;
        // Uses the same refund: prefix format as the empty-roll refund in TryPurchase.
        _ledger.Credit(offer.Buyer, offer.Price, GoldReason.ChestRefund, "refund:" + transactionKey);
        Decrement(_perRound, (offer.Buyer, offer.Chest, offer.Round));
        Decrement(_perMatch, (offer.Buyer, offer.Chest));
        return true;
    }

    /// <summary>
    /// Static and cache-free; it changes only the offer passed in, moving it from Open to Picked
    /// and recording the index. With three options, index 3 or -1 gives BadOption.
    /// </summary>
    private static OfferActionResult Pick(ChestOffer offer, ParticipantId buyer, int optionIndex)
    {
        var result = new OfferActionResult { Offer = offer };
        if (offer == null || offer.Buyer != buyer)
        {
            result.Failure = OfferActionFailure.NoSuchOffer;
        }
        else if (offer.State != ChestOfferState.Open)
        {
            result.Failure = OfferActionFailure.OfferClosed;
        }
        else if (optionIndex < 0 || optionIndex >= offer.Options.Count)
        {
            result.Failure = OfferActionFailure.BadOption;
        }
        else
        {
            offer.State = ChestOfferState.Picked;
            offer.PickedIndex = optionIndex;
            result.Picked = offer.Options[optionIndex];
            result.Success = true;
        }

        return result;
    }

    // набор предметов из своего потока случайности участника; предметы,
    // уже попавшие в этот набор, не повторяются
    private List<DropOption> RollOptions(ParticipantId buyer, ChestType chest, Func<string, int> ownedCount)
    {
        // Indexes both maps directly. Purchases reach here only after CheckAvailability confirmed
        // both entries, and rerolls only for offers created that way.
        var rules = _rules[chest];
        var pool = _pools[chest];
        var rng = GetRng(buyer);
        var options = new List<DropOption>();
        var taken = new HashSet<string>(StringComparer.Ordinal);

        // At least one roll is attempted. OptionsPerChest 3 gives up to three options, while 0 or
        // a negative value gives one.
        var count = Math.Max(1, _offerRules.OptionsPerChest);
        for (var i = 0; i < count; i++)
        {
            // Each call receives the keys already taken in this set. Keys from earlier sets of the
            // same offer are not included.
            var drop = DropResolver.Roll(rules, pool, rng, ownedCount, taken);
            if (!drop.Success)
            {
                // The first failed roll ends the set, so it may hold fewer options than requested.
                // Callers treat an empty list as an empty drop table.
                break;
            }

            options.Add(new DropOption(drop.Category, drop.ItemKey));
            taken.Add(drop.ItemKey);
        }

        return options;
    }

    private DeterministicRandom GetRng(ParticipantId participant)
    {
        if (!_rngs.TryGetValue(participant, out var rng))
        {
            // Created once per participant from the secret seed, a fixed label and the participant
            // value, then cached in _rngs.
            rng = SeedDeriver.Create(_secretSeed, "uca.chests", participant.Value);
            _rngs.Add(participant, rng);
        }

        return rng;
    }

    /// <summary>
    /// A missing key starts at 1.
    /// </summary>
    private static void Increment<TKey>(Dictionary<TKey, int> map, TKey key)
        => map[key] = map.TryGetValue(key, out var v) ? v + 1 : 1;

    /// <summary>
    /// Never goes below zero and never adds a missing key, so decrementing a counter that is
    /// already 0 changes nothing.
    /// </summary>
    private static void Decrement<TKey>(Dictionary<TKey, int> map, TKey key)
    {
        if (map.TryGetValue(key, out var v) && v > 0)
        {
            map[key] = v - 1;
        }
    }
}
