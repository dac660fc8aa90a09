/*
 * The end-of-match enums shared by the awards, the ranking and the ceremony: how the awards are
 * chosen, ordered and shared, the hall's look, the champion rule, the cage style, the celebration
 * mode and the kinds of trophy. All but TrophyKind back settings and are stored by name;
 * ChampionRule and TrophyKind also travel as numbers in the ceremony's wire lines.
 */
namespace UltimateCombatArena.Core.Endgame
{
    /// <summary>How the ceremony's awards are chosen (AwardSelection.Choose).</summary>
    public enum AwardSelectionMode
    {
        /// <summary>The manual list, or the standard classics when it is empty.</summary>
        Standard,
        /// <summary>The manual list first, the remaining slots drawn at random.</summary>
        Manual,
        /// <summary>Every slot drawn at random by weight.</summary>
        Random
    }

    /// <summary>The order in which the chosen awards are presented.</summary>
    public enum AwardOrder
    {
        /// <summary>The order in which they were chosen.</summary>
        AsSelected,
        /// <summary>Shuffled with the match seed.</summary>
        Random
    }

    /// <summary>What happens when several players share the best result of an award.</summary>
    public enum AwardTieRule
    {
        /// <summary>Every tied leader wins the award.</summary>
        Shared,
        /// <summary>The award is skipped as a tie.</summary>
        NoAward
    }

    /// <summary>The look of the ceremony hall.</summary>
    public enum DungeonVariant
    {
        Dungeon,
        /// <summary>A violet core colour instead of the blue one.</summary>
        Catacomb,
        /// <summary>A darker, bluer ambient light and fog.</summary>
        Dark,
        /// <summary>Moon stone floor and walls.</summary>
        Lunar,
        /// <summary>Blue-white flames in every torch and brazier.</summary>
        Sanctum
    }

    /// <summary>How the champion is decided (FinalRanking).</summary>
    public enum ChampionRule
    {
        /// <summary>Most trophies; the default.</summary>
        Trophy,
        /// <summary>The last survivor, by survival rank.</summary>
        Classic,
        /// <summary>A weighted sum of trophies, duel wins and lives left.</summary>
        Hybrid
    }

    /// <summary>The cage the last real player is shown in.</summary>
    public enum PrisonStyle
    {
        Hanging
    }

    /// <summary>What players may do to each other during the celebration (CelebrationRules.Decide).</summary>
    public enum CelebrationMode
    {
        /// <summary>No player may hurt another.</summary>
        Peaceful,
        /// <summary>Players may be hurt but never killed; the default.</summary>
        FriendlyChaos,
        /// <summary>Real damage kills.</summary>
        Deathmatch
    }

    /// <summary>The kinds of trophy a player holds.</summary>
    public enum TrophyKind
    {
        /// <summary>Earned in the match itself, e.g. for won duels.</summary>
        Main,
        /// <summary>Won through a non-joke award at the ceremony.</summary>
        Bonus,
        /// <summary>Won through a joke award; counts only when the rules say so.</summary>
        Joke,
        /// <summary>The champion's title; never granted through the trophy ledger.</summary>
        Champion
    }
}
