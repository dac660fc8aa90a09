/*
 * The data that a chest purchase hands around: the request and its context, the offer of rolled
 * options the buyer picks from, and the results of a purchase and of an action on an offer.
 * ChestPurchaseService creates and caches them; the plug-in sends them to clients.
 */
using System;
using System.Collections.Generic;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Match;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Chests;

/// <summary>One item a chest offers.</summary>
public sealed class DropOption
{
    public DropOption(DropCategory category, string itemKey)
    {
        Category = category;
        ItemKey = itemKey;
    }

    public DropCategory Category { get; }
    public string ItemKey { get; }

    public override string ToString() => ItemKey + " (" + Category + ")";
}

/// <summary>
/// A bought chest's rolled options. The service changes it in place when the buyer rerolls,
/// picks or is refunded; it starts Open with no pick.
/// </summary>
public sealed class ChestOffer
{
    public ChestOffer(long id, ParticipantId buyer, ChestType chest, int round, int price, string transactionKey)
    {
        Id = id;
        Buyer = buyer;
        Chest = chest;
        Round = round;
        Price = price;
        TransactionKey = transactionKey;
    }

    public long Id { get; }
    public ParticipantId Buyer { get; }
    public ChestType Chest { get; }
    public int Round { get; }
    public int Price { get; }
    /// <summary>The ledger key of the purchase debit; a refund credits it back.</summary>
    public string TransactionKey { get; }
    public List<DropOption> Options { get; set; } = new List<DropOption>();
    public ChestOfferState State { get; set; } = ChestOfferState.Open;
    public int Rerolls { get; set; }
    /// <summary>-1 until an option is picked.</summary>
    public int PickedIndex { get; set; } = -1;
}

/// <summary>How an opened chest offers its items.</summary>
public sealed class ChestOfferRules
{
    public int OptionsPerChest { get; set; } = 3;
    /// <summary>0 = rerolls limited only by tokens.</summary>
    public int MaxRerollsPerChest { get; set; }

    public static ChestOfferRules FromSettings(SettingsStore store) => new ChestOfferRules
    {
        OptionsPerChest = store.Get<int>(UcaSettings.Chests.OptionsPerChest),
        MaxRerollsPerChest = store.Get<int>(UcaSettings.Chests.MaxRerollsPerChest)
    };
}

/// <summary>A buyer's request to buy one chest at a terminal.</summary>
public sealed class ChestPurchaseRequest
{
    public ChestPurchaseRequest(ParticipantId buyer, long requestId, ChestType chest, ArenaId terminalArena)
    {
        Buyer = buyer;
        RequestId = requestId;
        Chest = chest;
        TerminalArena = terminalArena;
    }

    public ParticipantId Buyer { get; }
    /// <summary>Chosen by the buyer; a repeated id replays the first answer.</summary>
    public long RequestId { get; }
    public ChestType Chest { get; }
    /// <summary>The arena of the terminal the request came from.</summary>
    public ArenaId TerminalArena { get; }
}

/// <summary>The match facts a purchase is checked against.</summary>
public sealed class ChestPurchaseContext
{
    public MatchPhase Phase { get; set; }
    public bool BuyerActive { get; set; }
    public ArenaId BuyerArena { get; set; }
    public int Round { get; set; }
    /// <summary>How many of an item the buyer holds; may be null.</summary>
    public Func<string, int> OwnedCount { get; set; }
}

/// <summary>The answer to a purchase request; Failure stays None on success.</summary>
public sealed class ChestPurchaseResult
{
    public ParticipantId Buyer { get; set; }
    public long RequestId { get; set; }
    public ChestType Chest { get; set; }
    public int Round { get; set; }
    public PurchaseFailure Failure { get; set; }
    public bool Success { get; set; }
    public int Price { get; set; }
    public string TransactionKey { get; set; }
    public ChestOffer Offer { get; set; }
}

/// <summary>The answer to a reroll or pick; Failure stays None on success.</summary>
public sealed class OfferActionResult
{
    public ChestOffer Offer { get; set; }
    public OfferActionFailure Failure { get; set; }
    public bool Success { get; set; }
    public DropOption Picked { get; set; }
}
