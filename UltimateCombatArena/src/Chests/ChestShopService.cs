/*
 * Runs the server side of the arena chest shop. A buy, reroll or pick request arrives from a
 * client connection, is matched to a human participant and parsed, and is then handed to the
 * shared ChestPurchaseService, which holds offers, gold charges and reroll tokens. Every outcome
 * goes back to the buyer's own connection as a chest offer message. A successful pick or auto-pick
 * becomes an inventory grant, and the gold is refunded if the grant fails. Token changes raised by
 * the token bank push a new wallet message to their owner, and Dispose settles open offers before
 * it unhooks that event and clears the static Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UltimateCombatArena.Core.Bots;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Economy;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Items;
using UltimateCombatArena.Match;
using UltimateCombatArena.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace UltimateCombatArena.Chests
{
    /// <summary>Buying chests in the arena: prices, odds, per-round chest limits, tokens,
    /// rerolls and the pick.</summary>
    /// <remarks>
    /// Server side only -- <see cref="Purchases"/> holds the secret draws. A buyer's open offer is
    /// sent to that buyer's client only.
    /// </remarks>
    internal sealed class ChestShopService : IDisposable
    {
        /// <summary>
        /// The two ids under which wallet and offer messages are sent with
        /// NetworkServer.SendToClient; a client reads them only through handlers registered under
        /// the same ids.
        /// </summary>
        private const short WalletMessageId = UcaMsg.Wallet;
        private const short ChestOfferMessageId = UcaMsg.ChestOffer;

        private readonly ParticipantRegistry _registry;
        private readonly RewardService _rewards;
        /// <summary>
        /// Phase and round are delegates read on every call, so each purchase context sees the live
        /// match state rather than values captured at construction.
        /// </summary>
        private readonly Func<MatchPhase> _phase;
        private readonly Func<int> _round;
        private readonly SettingsStore _settings;

        public ChestShopService(SettingsStore settings, ParticipantRegistry registry, RewardService rewards, ulong secretSeed,
            Func<MatchPhase> phase, Func<int> round)
        {
            _settings = settings; _registry = registry; _rewards = rewards; _phase = phase; _round = round;
            // The rarity setting is parsed and applied to the game's drop catalog before any pool
            // is built, so every chest's pool is drawn from the same rarity-adjusted catalog.
            var categories = ItemRarity.Parse(settings.Get(UcaSettings.Chests.ItemRarity));
            var catalog = ItemRarity.Apply(GameDropCatalog.Build(), categories);
            var rules = ChestRulesFactory.AllFromSettings(settings).ToDictionary(kv => kv.Key, kv => kv.Value);
            var pools = new Dictionary<ChestType, DropPool>();
            // Each chest type gets its own pool. An Error issue disables only that chest's rules,
            // so the shop still starts with the others, while any other severity is only logged.
            foreach (var kv in rules)
            {
                pools[kv.Key] = DropPoolBuilder.Build(kv.Value, catalog);
                foreach (var issue in ChestRulesValidator.Validate(kv.Value, pools[kv.Key]))
                    if (issue.Severity == IssueSeverity.Error) { kv.Value.Enabled = false; Log.Error($"Chest disabled: {issue}"); }
                    else Log.Warning(issue.ToString());
            }
            // The token bank is capped by RerollTokensMax, and its Changed event is hooked before
            // the purchase service receives the bank, so every later token change reaches
            // OnTokensChanged.
            var tokens = new RerollTokenBank(settings.Get(UcaSettings.Chests.RerollTokensMax));
            tokens.Changed += OnTokensChanged;
            // The seed passed on is secretSeed XORed with a fixed constant, so the purchase
            // service's draws are not seeded with the raw value.
            Purchases = new ChestPurchaseService(rules, pools, rewards.Ledger, secretSeed ^ 0xC4E57C4E57ul,
                settings.Get(UcaSettings.Chests.AvailableDuringFarming), ChestOfferRules.FromSettings(settings), tokens);
            // Instance is set only after the purchase service exists, and Dispose clears it only
            // while it still points to this object.
            Instance = this;
            // Prices in this startup line are computed for round 1, and disabled chests are listed
            // as disabled instead of with a price.
            Log.Info($"Chest shop ready: {string.Join(", ", rules.Select(kv => $"{kv.Key} {(kv.Value.Enabled ? ChestPricing.GetPrice(kv.Value, 1) + "g" : "disabled")}"))}; {Purchases.OfferRules.OptionsPerChest} options per chest, reroll tokens: {settings.Get(UcaSettings.Chests.RerollTokensStart)} at match start (no other source yet), cap {tokens.Cap}.");
        }

        public static ChestShopService Instance { get; private set; }
        public ChestPurchaseService Purchases { get; }

        /// <summary>Something was granted to its buyer (auto-pick included).</summary>
        public event Action<MatchParticipant, ChestOffer, DropOption> Granted;

        /// <summary>A chest was opened; carries the chest's category weights.</summary>
        public event Action<MatchParticipant, ChestOffer, IReadOnlyDictionary<DropCategory, double>> Opened;

        /// <summary>Gives every participant the reroll tokens for the start of the match.</summary>
        public void GrantStartTokens()
        {
            // Every registered participant, bots included, receives the same start amount; each
            // grant is tagged with a key built from that participant's id.
            var start = _settings.Get(UcaSettings.Chests.RerollTokensStart);
            foreach (var participant in _registry.All)
                Purchases.Tokens.Grant(participant.Id, start, $"tokens:start:{participant.Id.Value}");
        }

        /// <summary>Sends each human participant their token wallet.</summary>
        public void SendWallets() { foreach (var participant in _registry.Humans) SendWallet(participant); }

        /// <summary>
        /// Enum.TryParse accepts any integer text, so IsDefined is also needed: a payload of "42"
        /// parses to (ChestType)42 and is refused as an unknown chest type unless 42 is a defined
        /// member. Name matching ignores case.
        /// </summary>
        public RequestReplyMessage OnBuyRequest(NetworkConnection connection, ClientRequestMessage request)
        {
            var buyer = FindBuyer(connection);
            if (buyer == null) return Refuse("not a participant");
            if (!Enum.TryParse(request.Payload, true, out ChestType type) || !Enum.IsDefined(typeof(ChestType), type)) return Refuse("unknown chest type");
            var result = Buy(buyer, type, request.RequestId);
            return !result.Success
                ? new RequestReplyMessage { Accepted = false, Info = result.Failure.ToString() }
                : new RequestReplyMessage { Accepted = true, Info = $"offer {result.Offer.Id}" };
        }

        /// <summary>A purchase is a transaction. The offer stays on the buyer's id until rerolled,
        /// picked or auto-picked; the same request id asks again.</summary>
        public ChestPurchaseResult Buy(MatchParticipant buyer, ChestType chest, long requestId)
        {
            // The context is built from the live phase and the buyer's current inventory, and the
            // request id travels with the request so that a repeated request id is recognised as
            // the same purchase.
            var result = Purchases.TryPurchase(new ChestPurchaseRequest(buyer.Id, requestId, chest, buyer.Arena),
                Context(buyer));
            // A reply is sent whether or not the purchase succeeds; Kind 0 marks a buy, against 1
            // for reroll and 2 for pick in this class. Chest is set here so that a refused buy,
            // which has no offer, still names the chest.
            Send(buyer, new ChestOfferMessage { RequestId = requestId, Kind = (byte)ChestOfferKind.Purchase, Chest = (byte)chest, Success = result.Success, Failure = (byte)result.Failure }, result.Offer);
            if (!result.Success)
            {
                Log.Info($"{buyer.Core.DisplayName}: {chest} chest refused ({result.Failure}).");
                return result;
            }
            // Money is synced only after a successful purchase, since a refusal charges nothing.
            _rewards.SyncMoney(buyer);
            Log.Info($"{buyer.Core.DisplayName} opened {chest} for {result.Price}g (round {result.Round}): {string.Join(", ", result.Offer.Options)}.");
            Opened?.Invoke(buyer, result.Offer, Purchases.GetRules(chest).CategoryWeights);
            return result;
        }

        /// <summary>Chest prices, whether each chest can be bought now and the category weights -- what the bots see.</summary>
        public IReadOnlyList<ChestView> ViewFor(MatchParticipant buyer)
        {
            // A chest counts as buyable when there is no refusal or when the only refusal is an
            // open offer; every other failure marks it unbuyable. The context clamps the round to
            // at least 1, so a round of 0 is priced as round 1.
            var context = Context(buyer);
            var views = new List<ChestView>();
            foreach (ChestType type in Enum.GetValues(typeof(ChestType)))
            {
                var rules = Purchases.GetRules(type);
                var refusal = Purchases.CheckAvailability(buyer.Id, type, context, buyer.Arena);
                var buyable = refusal == PurchaseFailure.None || refusal == PurchaseFailure.ChoicePending;
                views.Add(new ChestView(type, Purchases.GetPrice(type, context.Round), buyable, rules.CategoryWeights));
            }
            return views;
        }

        /// <summary>The live phase, the round and ownership.</summary>
        private ChestPurchaseContext Context(MatchParticipant buyer) => new ChestPurchaseContext
        {
            Phase = _phase(), Round = Math.Max(1, _round()),
            BuyerArena = buyer.Arena, BuyerActive = buyer.Core.IsActive,
            OwnedCount = key => CountOwned(buyer, key),
        };

        /// <summary>Re-rolls the open offer: new options, -1 token, same chest gold.</summary>
        public OfferActionResult Reroll(MatchParticipant buyer, long offerId, long requestId)
        {
            // Owned counts are passed as a function so that the purchase service reads the buyer's
            // inventory at the moment of the reroll.
            var result = Purchases.TryReroll(buyer.Id, offerId, requestId, key => CountOwned(buyer, key));
            // Chest is left unset here; when the result carries an offer, Send fills it in from
            // that offer.
            Send(buyer, new ChestOfferMessage { RequestId = requestId, Kind = (byte)ChestOfferKind.Reroll, Success = result.Success, Failure = (byte)result.Failure }, result.Offer);
            Log.Info($"{buyer.Core.DisplayName}: reroll of offer {offerId} " +
                     $"{(result.Success ? $"-> {string.Join(", ", result.Offer.Options)}" : $"refused ({result.Failure})")}; tokens {Purchases.Tokens.Get(buyer.Id)}.");
            return result;
        }

        /// <summary>The purchase <i>becomes</i> the item or equipment at this moment.</summary>
        public OfferActionResult Pick(MatchParticipant buyer, long offerId, int index, long requestId)
        {
            // Exactly one reply goes out per call: on success Deliver sends the Kind 2 message
            // itself, so only the failure branch sends here.
            var result = Purchases.TryPick(buyer.Id, offerId, index, requestId);
            if (result.Success) Deliver(buyer, result, automatic: false, requestId);
            else Send(buyer, new ChestOfferMessage { RequestId = requestId, Kind = (byte)ChestOfferKind.Picked, Success = false, Failure = (byte)result.Failure }, result.Offer);
            return result;
        }

        /// <summary>
        /// The payload must be the offer id as plain integer text in invariant culture; an unknown
        /// buyer and an unparsable id get the same refusal.
        /// </summary>
        public RequestReplyMessage OnRerollRequest(NetworkConnection connection, ClientRequestMessage request)
        {
            var buyer = FindBuyer(connection);
            if (buyer == null || !long.TryParse(request.Payload, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var offerId)) return Refuse("bad reroll request");
            var result = Reroll(buyer, offerId, request.RequestId);
            return new RequestReplyMessage { Accepted = result.Success, Info = result.Success ? "rerolled" : result.Failure.ToString() };
        }

        public RequestReplyMessage OnPickRequest(NetworkConnection connection, ClientRequestMessage request)
        {
            var buyer = FindBuyer(connection);
            // A null payload becomes an empty string, which splits into one part and fails the
            // count check. A payload of "57:2" gives offer 57 and index 2, and the index is passed
            // on unchecked here.
            var parts = (request.Payload ?? string.Empty).Split(':');
            if (buyer == null || parts.Length != 2
                || !long.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var offerId)
                || !int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var index)) return Refuse("bad pick request");
            var result = Pick(buyer, offerId, index, request.RequestId);
            return new RequestReplyMessage { Accepted = result.Success, Info = result.Success ? "picked" : result.Failure.ToString() };
        }

        /// <summary>Open offers that were not picked in time are decided automatically and delivered.</summary>
        public void AutoPickOpenOffers()
        {
            // Results whose buyer is no longer in the registry are skipped and not delivered.
            // Delivered results use request id 0, since no client request started them.
            foreach (var result in Purchases.AutoPickOpenOffers())
            {
                var buyer = _registry.Get(result.Offer.Buyer);
                if (buyer != null) Deliver(buyer, result, automatic: true, requestId: 0);
            }
        }

        public void Dispose()
        {
            // Open offers are auto-picked and delivered before the token handler is removed, so
            // wallet updates caused by that last settlement still reach clients.
            AutoPickOpenOffers();
            Purchases.Tokens.Changed -= OnTokensChanged;
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        /// <summary>
        /// Steps run in a fixed order: grant, then either the Granted event and a log entry or a
        /// refund with a money sync, and finally a Kind 2 message in every case. If Refund returns
        /// false, money is not synced and nothing is logged, but the message still reports
        /// GrantFailed.
        /// </summary>
        private void Deliver(MatchParticipant buyer, OfferActionResult result, bool automatic, long requestId)
        {
            var offer = result.Offer;
            var option = result.Picked;
            var granted = Grant(buyer, option);
            if (granted)
            {
                Granted?.Invoke(buyer, offer, option);
                // PickedIndex is zero-based, so index 0 of three options is logged as option 1/3.
                Log.Info($"{buyer.Core.DisplayName} {(automatic ? "got (not chosen in time)" : "chose")} {option} from {offer.Chest} " +
                         $"(option {offer.PickedIndex + 1}/{offer.Options.Count}, rerolls {offer.Rerolls}).");
            }
            else if (Purchases.Refund(offer.TransactionKey))
            {
                _rewards.SyncMoney(buyer);
                Log.Warning($"Could not give {option.ItemKey} to {buyer.Core.DisplayName}; {offer.Price}g refunded.");
            }
            Send(buyer, new ChestOfferMessage { RequestId = requestId, Kind = (byte)ChestOfferKind.Picked, Success = granted, Failure = (byte)(granted ? OfferActionFailure.None : OfferActionFailure.InventoryFull) }, offer);
        }

        /// <summary>
        /// Only participants in Humans are searched, so a connection that belongs to no human
        /// yields null and the request is refused.
        /// </summary>
        private MatchParticipant FindBuyer(NetworkConnection connection) => _registry.Humans.FirstOrDefault(p => p.ConnectionId == connection.connectionId);
        private static RequestReplyMessage Refuse(string info) => new RequestReplyMessage { Accepted = false, Info = info };

        /// <summary>
        /// A token change for an id that is not in the registry sends nothing.
        /// </summary>
        private void OnTokensChanged(ParticipantId id, int tokens)
        {
            var participant = _registry.Get(id);
            if (participant != null) SendWallet(participant);
        }

        /// <summary>To the participant's client only: counts, not a secret.</summary>
        private void SendWallet(MatchParticipant participant)
        {
            var connection = participant.ConnectionId;
            // A negative connection id means there is no client to send to, so the method returns
            // without sending.
            if (connection < 0) return;
            NetworkServer.SendToClient(connection, WalletMessageId, new WalletMessage
            { Tokens = Purchases.Tokens.Get(participant.Id), ParticipantId = participant.Id.Value });
        }

        /// <summary>To the buyer's client only. Tokens are filled in last and always -- the token count is no secret,
        /// and a refused purchase has no offer.</summary>
        private void Send(MatchParticipant buyer, ChestOfferMessage message, ChestOffer offer)
        {
            var connection = buyer.ConnectionId;
            if (connection < 0) return;
            // A refused purchase has no offer, so only the fields set by the caller and the token
            // count are sent.
            if (offer != null)
            {
                message.OfferId = offer.Id; message.Chest = (byte)offer.Chest; message.Price = offer.Price;
                message.Rerolls = offer.Rerolls; message.PickedIndex = offer.PickedIndex;
                // Each option goes out as its item key paired with its category cast to a byte.
                message.Options = offer.Options.Select(o => new KeyValuePair<string, byte>(o.ItemKey, (byte)o.Category)).ToList();
            }
            // Tokens are read after the operation, so the count already includes any token spent
            // by a reroll.
            message.Tokens = Purchases.Tokens.Get(buyer.Id);
            NetworkServer.SendToClient(connection, ChestOfferMessageId, message);
        }

        /// <summary>Catalog item -> inventory; catalog equipment -> active slot. The gold is already gone at this point.</summary>
        private static bool Grant(MatchParticipant buyer, DropOption option)
        {
            var master = buyer.Master;
            // The plain null test catches a missing reference, and Unity's bool conversion also
            // catches a destroyed master; either one, or a missing inventory, makes the grant
            // fail.
            if (master == null || !master || master.inventory == null) return false;
            // Only the two equipment categories go to the equipment slot; every other category is
            // looked up as an item.
            if (option.Category == DropCategory.Equipment || option.Category == DropCategory.LunarEquipment)
            {
                var equipment = EquipmentCatalog.FindEquipmentIndex(option.ItemKey);
                if (equipment == EquipmentIndex.None) return false;
                var inventory = master.inventory;
                var current = inventory.currentEquipmentIndex;
                // Equipment already in the slot is spawned as a pickup droplet rather than
                // overwritten and lost.
                if (current != EquipmentIndex.None)
                {
                    // The trade does not delete what it replaces -- it drops where it stood (the game's physical pickup rule).
                    var body = master.GetBody();
                    // The droplet starts 1.5 units above the body's core, or at the master's
                    // position when there is no body, and is launched 6 units forward and 10 units
                    // up.
                    var from = body ? body.corePosition + Vector3.up * 1.5f : master.transform.position;
                    var launchVelocity = (body ? body.transform.forward : Vector3.forward) * 6f + Vector3.up * 10f;
                    PickupDropletController.CreatePickupDroplet(
                        new GenericPickupController.CreatePickupInfo { position = from, rotation = Quaternion.identity, pickup = new UniquePickup(PickupCatalog.FindPickupIndex(current)) },
                        from, launchVelocity);
                }
                var location = inventory.activeEquipmentLocation;
                // The new equipment is written to the inventory's active equipment location,
                // replacing whatever was there.
                inventory.SetEquipmentIndex(equipment, ref location);
                // Pickup notifications are pushed only for masters that have a player character
                // controller.
                if (master.playerCharacterMasterController) CharacterMasterNotificationQueue.PushEquipmentNotification(master, equipment, default);
                return true;
            }
            var item = ItemCatalog.FindItemIndex(option.ItemKey);
            if (item == ItemIndex.None) return false;
            // A successful item grant always adds exactly one permanent stack.
            master.inventory.GiveItemPermanent(item, 1);
            if (master.playerCharacterMasterController) CharacterMasterNotificationQueue.PushItemNotification(new CharacterMasterNotificationQueue.PushItemNotificationArgs { characterMaster = master, itemIndex = item });
            return true;
        }

        /// <summary>
        /// Only item keys are counted: an equipment key, an unknown key or a missing or destroyed
        /// master gives 0.
        /// </summary>
        private static int CountOwned(MatchParticipant buyer, string key)
        {
            if (buyer.Master == null || !buyer.Master) return 0;
            var item = ItemCatalog.FindItemIndex(key);
            return item != ItemIndex.None ? buyer.Master.inventory.GetItemCountPermanent(item) : 0;
        }
    }
}
