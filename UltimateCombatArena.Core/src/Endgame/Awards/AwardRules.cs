/*
 * Holds a snapshot of the administrator's award settings. `From` reads every value from the
 * settings store at once, so later changes to the settings do not affect a ceremony that is
 * already under way. The property initialisers apply only to instances created directly with
 * `new`.
 */
using System.Linq;
using UltimateCombatArena.Core.Configuration;

namespace UltimateCombatArena.Core.Endgame.Awards;

/// <summary>The administrator's award rules, snapshotted once per ceremony.</summary>
public sealed class AwardRules
{
    /// <summary>Whether bonus awards are given at all.</summary>
    public bool BonusEnabled { get; set; } = true;

    /// <summary>How many bonus awards a ceremony holds (standard roll).</summary>
    public int Count { get; set; } = 3;

    public AwardSelectionMode Selection { get; set; } = AwardSelectionMode.Standard;

    /// <summary>Comma-separated award ids for the manual selection mode.</summary>
    public string Manual { get; set; } = string.Join(",", AwardCatalog.StandardIds);

    /// <summary>Random award weights as "id:weight" pairs.</summary>
    public string Weights { get; set; } = string.Empty;

    /// <summary>Trophies granted to each winner of an award (at least one).</summary>
    public int TrophiesPerAward { get; set; } = 1;

    /// <summary>
    /// Not read by the resolver, which always walks the plan in the order it is given.
    /// </summary>
    public AwardOrder Order { get; set; } = AwardOrder.AsSelected;

    /// <summary>
    /// With Shared, every tied leader wins; with NoAward, the award is skipped as a tie; with any
    /// other value, the resolver's tiebreak picks a single winner.
    /// </summary>
    public AwardTieRule TieRule { get; set; } = AwardTieRule.Shared;

    /// <summary>Whether randomly chosen awards are hidden.</summary>
    public bool HideRandom { get; set; } = true;

    /// <summary>Whether eliminated players still compete for awards.</summary>
    public bool EliminatedCompete { get; set; } = true;

    /// <summary>Whether one player may win several awards in the same ceremony.</summary>
    public bool MultipleWins { get; set; } = true;

    /// <summary>Whether joke awards are given.</summary>
    public bool Jokes { get; set; } = true;

    /// <summary>
    /// The value is copied exactly as stored, with no clamping. `TrophiesPerAward` is raised to at
    /// least one later, when results are built, and `JokesCount` is filled in here even though it
    /// is declared further down.
    /// </summary>
    public static AwardRules From(SettingsStore settings) => new AwardRules
    {
        BonusEnabled = settings.Get(UcaSettings.Awards.BonusEnabled),
        Count = settings.Get(UcaSettings.Awards.Count),
        Selection = settings.Get(UcaSettings.Awards.Selection),
        Manual = settings.Get(UcaSettings.Awards.Manual),
        Weights = settings.Get(UcaSettings.Awards.Weights),
        TrophiesPerAward = settings.Get(UcaSettings.Awards.TrophiesPerAward),
        Order = settings.Get(UcaSettings.Awards.Order),
        HideRandom = settings.Get(UcaSettings.Awards.HideRandom),
        EliminatedCompete = settings.Get(UcaSettings.Awards.EliminatedCompete),
        MultipleWins = settings.Get(UcaSettings.Awards.MultipleWins),
        TieRule = settings.Get(UcaSettings.Awards.TieRule),
        Jokes = settings.Get(UcaSettings.Awards.Jokes),
        JokesCount = settings.Get(UcaSettings.Awards.JokesCount)
    };

    /// <summary>Whether joke awards count toward the bonus-award limit.</summary>
    public bool JokesCount { get; set; }
}
