/*
 * The statistics enums: the per-player statistics and who was in control when an event happened.
 * Every stat line is an array sized by StatKind's value count and indexed by the value, and it
 * travels positionally to clients, so StatKind's values run from 0 without gaps or aliases.
 */
namespace UltimateCombatArena.Core.Endgame.Statistics
{
    /// <summary>One per-player statistic; the value is its index in a stat line.</summary>
    public enum StatKind
    {
        // Trophies, filled in when the statistics are frozen and for the ceremony.
        MainTrophies,
        BonusTrophies,
        JokeTrophies,

        // Duels, derived from the duel log when the statistics are frozen.
        DuelsPlayed,
        DuelWins,
        DuelLosses,
        Draws,
        BestWinStreak,
        /// <summary>Wins with the winner's health never below 75 %.</summary>
        CleanWins,
        /// <summary>Wins with the winner's health down to 20 % or less at some point.</summary>
        LowHealthWins,
        /// <summary>The longest run of duel losses in a row.</summary>
        LongestLossRun,
        /// <summary>Losing streaks the player broke.</summary>
        BrokenLossStreak,

        // Rounds and survival.
        RoundsPlayed,
        Deaths,
        /// <summary>Places climbed from the worst earlier placing to the latest one.</summary>
        RankImprovement,

        // Combat.
        DamageDealt,
        DamageToParticipants,
        MinionDamage,
        DamageTaken,
        DamagePrevented,
        Healing,

        // Farming.
        MonsterKills,
        EliteKills,
        BossKills,
        WavesCleared,
        /// <summary>Seconds spent on the cleared waves, summed.</summary>
        WaveClearSeconds,

        // Money, supplied by the economy when the statistics are frozen.
        GoldEarned,
        GoldSpent,
        GoldLeft,

        // Chests and items.
        ChestsOpened,
        ChestsSmall,
        ChestsMedium,
        ChestsLarge,
        ChestsEquipment,
        ChestsLunar,
        /// <summary>The summed luck of the measured chests.</summary>
        ChestLuck,
        /// <summary>How many chests were measured for luck.</summary>
        ChestLuckSamples,
        ItemsWhite,
        ItemsGreen,
        ItemsRed,
        ItemsLunar,
        ItemsEquipment,

        // Abilities and movement.
        AbilityUses,
        /// <summary>Ability uses followed by an own hit within the hit window.</summary>
        EffectiveAbilityUses,
        /// <summary>Metres moved, teleports left out.</summary>
        Distance,

        // Recorded by the plug-in's collector and shown in its results book.
        /// <summary>Seconds alive while the participant was active.</summary>
        TimeAlive,
        /// <summary>Damage dealt to non-participants outside the player team.</summary>
        DamageToMonsters,
        /// <summary>Kills credited through a minion, turret or companion.</summary>
        MinionKills
    }

    /// <summary>Who controlled a participant when a statistic was recorded.</summary>
    public enum ControlSource
    {
        /// <summary>The player's own control; only these events reach the frozen statistics.</summary>
        Self,
        /// <summary>An AI took over the body (e.g. after a disconnect); kept in a separate table.</summary>
        Ai
    }
}
