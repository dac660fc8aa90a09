/*
 * The chest enums: drop categories, chest types, price growth, validation severity, the state of
 * an offer and the reasons a purchase or an offer action is refused. DropCategory and ChestType
 * names are read from settings text and their numbers travel to clients, so names and order stay
 * stable. Success results leave Failure at its default, so each failure enum starts with None.
 */
namespace UltimateCombatArena.Core.Chests;

/// <summary>The category an item is rolled from; the names are the item rarity setting's words.</summary>
public enum DropCategory
{
    White,
    Green,
    Red,
    LunarItem,
    Equipment,
    LunarEquipment,
    /// <summary>No chest rolls it; the plug-in's dev self-test names it (IsArtifactOrScrap).</summary>
    ExclusiveArtifact,
    /// <summary>No chest rolls it; the plug-in's dev self-test names it (IsArtifactOrScrap).</summary>
    Scrap
}

/// <summary>
/// The chests on sale. UcaSettings.Chests.For maps every value past Equipment to the Lunar group,
/// so this list is complete.
/// </summary>
public enum ChestType
{
    Small,
    Medium,
    Large,
    Equipment,
    Lunar
}

/// <summary>How a chest's price grows from round to round (see ChestPricing).</summary>
public enum PriceGrowthMode
{
    /// <summary>Each round after the first adds GrowthPercent of the base cost.</summary>
    LinearPercent
}

/// <summary>How serious a chest validation finding is.</summary>
public enum IssueSeverity
{
    Warning,
    /// <summary>The chest cannot work as configured.</summary>
    Error
}

/// <summary>Where an offer stands; new offers start Open.</summary>
public enum ChestOfferState
{
    /// <summary>Waiting for the buyer to pick an option.</summary>
    Open,
    Picked,
    /// <summary>Its price was paid back; it can no longer be picked.</summary>
    Refunded
}

/// <summary>Why a chest cannot be bought, in the order CheckAvailability tests; None when it can.</summary>
public enum PurchaseFailure
{
    None,
    /// <summary>Chests are not on sale in this phase.</summary>
    WrongPhase,
    BuyerInactive,
    /// <summary>The terminal is not in the buyer's own farming arena.</summary>
    NotYourArena,
    /// <summary>The buyer still has an open offer to pick from.</summary>
    ChoicePending,
    ChestDisabled,
    /// <summary>The chest's minimum round has not been reached.</summary>
    NotAvailableYet,
    RoundLimitReached,
    MatchLimitReached,
    /// <summary>Nothing could be rolled from the chest's pool.</summary>
    EmptyDropTable,
    NotEnoughGold
}

/// <summary>Why a reroll or a pick was refused; None when it succeeded.</summary>
public enum OfferActionFailure
{
    None,
    /// <summary>No offer with that id belongs to the buyer.</summary>
    NoSuchOffer,
    /// <summary>The offer is already picked or refunded.</summary>
    OfferClosed,
    RerollLimitReached,
    NoTokens,
    /// <summary>A reroll found nothing to roll.</summary>
    EmptyDropTable,
    /// <summary>The picked index is outside the offered options.</summary>
    BadOption,
    /// <summary>The picked item could not be given; its price was paid back.</summary>
    InventoryFull
}
