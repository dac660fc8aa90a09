/*
 * Arranges the shared settings declared on UcaSettings into manager sections, each tagged with the
 * page it appears on, and builds a chest's page on demand. The shared list is built once on first
 * access and cached in a static field, while per-chest sections are new objects on every call,
 * drawn from that chest's own group. ChestOf answers the reverse question by scanning every
 * chest's definitions. A few shared settings are listed by key as living on their own page instead
 * of in a section.
 */
using UltimateCombatArena.Core.Chests;

namespace UltimateCombatArena.Core.Configuration;

/// <summary>
/// The declared arrangement of <see cref="UcaSettings"/> into manager pages and
/// sections.
/// </summary>
public static class SettingSections
{
    /// <summary>
    /// Null until All is first read; Build runs then and its list is reused afterwards.
    /// </summary>
    private static IReadOnlyList<SettingSection>? _all;

    /// <summary>
    /// The manager's sections, per page: one section per decision, never a menu
    /// group's worth of unrelated fields.
    /// </summary>
    public static IReadOnlyList<SettingSection> All => _all ??= Build();

    /// <summary>
    /// Filters the cached list without reordering, so a page's sections come back in the order
    /// Build adds them; a category with no sections yields an empty sequence.
    /// </summary>
    public static IEnumerable<SettingSection> In(SettingCategory category)
        => All.Where(s => s.Category == category);

    /// <summary>
    /// The sections one chest's page shows.
    /// </summary>
    public static IReadOnlyList<SettingSection> ForChest(ChestType type)
    {
        // The definitions placed below come from this chest's group, so they are the same
        // instances ChestOf looks for, but the section objects themselves are new on each call.
        var g = UcaSettings.Chests.For(type);

        // The rarity section takes however many category weights the group holds, cast to the base
        // type to fit the params array, so its length follows the group rather than a fixed list.
        return new[]
        {
            new SettingSection("CHEST_AVAILABILITY", SettingCategory.Chests,
                g.Enabled, g.MinRound, g.MaxPerRound, g.MaxPerMatch),

            new SettingSection("CHEST_PRICE", SettingCategory.Chests,
                g.BaseCost, g.GrowthMode, g.GrowthPercent, g.MinCost, g.MaxCost),

            new SettingSection("CHEST_RARITY", SettingCategory.Chests,
                g.CategoryWeights.Values.Cast<SettingDefinition>().ToArray()),

            new SettingSection("CHEST_CONTENTS", SettingCategory.Chests,
                g.AllowDlc, g.AllowModded, g.Whitelist, g.Blacklist, g.ItemWeights),
        };
    }

    /// <summary>Which chest a per-chest setting belongs to; null for shared ones.</summary>
    public static ChestType? ChestOf(SettingDefinition def)
    {
        foreach (ChestType type in Enum.GetValues(typeof(ChestType)))
        {
            // Chest types are checked in enum value order and the first group whose Definitions
            // contains the definition wins.
            if (UcaSettings.Chests.For(type).Definitions.Contains(def)) return type;
        }
        // Shared settings, and anything not found in any chest group, map to null.
        return null;
    }

    /// <summary>
    /// Only shared settings appear here; per-chest settings reach the manager solely through
    /// ForChest, so they are never in All or In.
    /// </summary>
    private static IReadOnlyList<SettingSection> Build()
    {
        var list = new List<SettingSection>();

        // ------------------------------------------------------------ General
        list.Add(new SettingSection("MATCH", SettingCategory.General,
            UcaSettings.General.DuelsEnabled,
            UcaSettings.General.StartingLives,
            UcaSettings.General.LivesLostPerDefeat,
            UcaSettings.General.MaxRounds,
            UcaSettings.General.RestoreConsumedItems));

        // Match-level lives and rounds sit in MATCH above, while pairing and the draw, timeout and
        // disconnect outcomes of a duel form this second General section.
        list.Add(new SettingSection("DUELS", SettingCategory.General,
            UcaSettings.General.DuelsPerRound,
            UcaSettings.General.AvoidRepeatOpponents,
            UcaSettings.General.DrawRule,
            UcaSettings.General.TimeoutRule,
            UcaSettings.General.DisconnectRule));

        // Death while farming gets its own third General section, with its rule, lives and gold
        // and XP percentages, rather than joining the duel rules.
        list.Add(new SettingSection("FARM_DEATH", SettingCategory.General,
            UcaSettings.General.FarmingDeathRule,
            UcaSettings.General.FarmingLivesLost,
            UcaSettings.General.FarmingDeathGoldPercent,
            UcaSettings.General.FarmingDeathXpPercent));

        // ------------------------------------------------------------- Timers
        list.Add(new SettingSection("RUN_TIMER", SettingCategory.Timers,
            UcaSettings.Timers.FreezeRunTimer,
            UcaSettings.Timers.EndPhasesEarly));

        // The Timers page has three sections: run-timer switches, then lobby and farming phase
        // lengths here, then the duel and results lengths below.
        list.Add(new SettingSection("LOBBY_FARM_TIMES", SettingCategory.Timers,
            UcaSettings.Timers.OpeningLobbySeconds,
            UcaSettings.Timers.FarmingSeconds,
            UcaSettings.Timers.PreparationSeconds));

        list.Add(new SettingSection("DUEL_TIMES", SettingCategory.Timers,
            UcaSettings.Timers.CountdownSeconds,
            UcaSettings.Timers.DuelSeconds,
            UcaSettings.Timers.DuelResultsSeconds,
            UcaSettings.Timers.RoundResultsSeconds,
            UcaSettings.Timers.MatchResultsSeconds));

        // ------------------------------------------------------------ Economy
        list.Add(new SettingSection("GOLD", SettingCategory.Economy,
            UcaSettings.Economy.StartingGold,
            UcaSettings.Economy.GoldCap));

        // Farming rewards are kept apart from the gold pool above and the duel rewards below,
        // giving the Economy page three sections.
        list.Add(new SettingSection("FARM_REWARDS", SettingCategory.Economy,
            UcaSettings.Economy.MonsterGoldPerCost,
            UcaSettings.Economy.MonsterXpPerCost,
            UcaSettings.Economy.BossRewardMultiplier,
            UcaSettings.Economy.WaveClearPercent,
            UcaSettings.Economy.FirstClearBonus,
            UcaSettings.Economy.FarmConsolationPercent));

        list.Add(new SettingSection("DUEL_REWARDS", SettingCategory.Economy,
            UcaSettings.Economy.DuelWinReward,
            UcaSettings.Economy.DuelLoserCompensation));

        // -------------------------------------------------------------- Waves
        list.Add(new SettingSection("WAVE_PACE", SettingCategory.Waves,
            UcaSettings.Waves.SpawnMode,
            UcaSettings.Waves.SyncMode,
            UcaSettings.Waves.WaveCount,
            UcaSettings.Waves.FirstWaveDelaySeconds,
            UcaSettings.Waves.IntervalSeconds,
            UcaSettings.Waves.MaxWaitSeconds));

        // Wave size groups the per-wave counts, their growth and the alive caps; pacing is above
        // and monster strength, bosses and monster lists follow, five Waves sections in all.
        list.Add(new SettingSection("WAVE_SIZE", SettingCategory.Waves,
            UcaSettings.Waves.MonstersPerWave,
            UcaSettings.Waves.MonstersPerWaveGrowth,
            UcaSettings.Waves.CreditsPerWave,
            UcaSettings.Waves.CreditsGrowthPerRound,
            UcaSettings.Waves.MaxMonstersPerWave,
            UcaSettings.Waves.MaxAlivePerArena,
            UcaSettings.Waves.GlobalMaxAlive));

        list.Add(new SettingSection("MONSTER_STRENGTH", SettingCategory.Waves,
            UcaSettings.Waves.MonsterLevelBase,
            UcaSettings.Waves.MonsterLevelPerRound,
            UcaSettings.Waves.HealthMultiplier,
            UcaSettings.Waves.DamageMultiplier));

        list.Add(new SettingSection("BOSSES", SettingCategory.Waves,
            UcaSettings.Waves.BossMinRound,
            UcaSettings.Waves.BossChancePerRound));

        list.Add(new SettingSection("MONSTER_LISTS", SettingCategory.Waves,
            UcaSettings.Waves.MonsterBlacklist,
            UcaSettings.Waves.MonsterWhitelist,
            UcaSettings.Waves.AllowDlcMonsters,
            UcaSettings.Waves.AllowModdedMonsters));

        // ------------------------------------------------------------- Elites
        list.Add(new SettingSection("ELITE_SPAWN", SettingCategory.Elites,
            UcaSettings.Elites.Enabled,
            UcaSettings.Elites.MinRound,
            UcaSettings.Elites.Tier2MinRound,
            UcaSettings.Elites.BaseChance,
            UcaSettings.Elites.ChanceGrowthPerRound,
            UcaSettings.Elites.MaxFraction,
            UcaSettings.Elites.MinGuaranteedPerRound));

        // Elites follow a three-section layout like Waves: spawning above, strength here, allowed
        // types below.
        list.Add(new SettingSection("ELITE_STRENGTH", SettingCategory.Elites,
            UcaSettings.Elites.HealthMultiplier,
            UcaSettings.Elites.DamageMultiplier,
            UcaSettings.Elites.RewardMultiplier,
            UcaSettings.Elites.AllowEliteBosses));

        list.Add(new SettingSection("ELITE_TYPES", SettingCategory.Elites,
            UcaSettings.Elites.Blacklist,
            UcaSettings.Elites.WeightOverrides,
            UcaSettings.Elites.AllowDlcElites,
            UcaSettings.Elites.AllowModdedElites));

        // -------------------------------------------------------------- Chests
        list.Add(new SettingSection("CHEST_SHOP", SettingCategory.Chests,
            UcaSettings.Chests.AvailableDuringFarming,
            UcaSettings.Chests.OptionsPerChest));

        // In(SettingCategory.Chests) returns only these two shop-wide sections; the per-chest
        // sections carry the same category but are never part of All.
        list.Add(new SettingSection("REROLLS", SettingCategory.Chests,
            UcaSettings.Chests.MaxRerollsPerChest,
            UcaSettings.Chests.RerollTokensStart,
            UcaSettings.Chests.RerollTokensMax));

        // ------------------------------------------------------------ Betting
        list.Add(new SettingSection("BETS", SettingCategory.Betting,
            UcaSettings.Betting.Enabled,
            UcaSettings.Betting.MinBet,
            UcaSettings.Betting.MaxBetPercent,
            UcaSettings.Betting.WindowSeconds,
            UcaSettings.Betting.DuelistsMayBet));

        // Betting splits into placing bets and paying them out, so In(SettingCategory.Betting)
        // returns BETS then PAYOUTS.
        list.Add(new SettingSection("PAYOUTS", SettingCategory.Betting,
            UcaSettings.Betting.PayoutMode,
            UcaSettings.Betting.FixedOddsMultiplier,
            UcaSettings.Betting.PoolMinMultiplier,
            UcaSettings.Betting.LegendaryWinPercent,
            UcaSettings.Betting.RefundOnDraw));

        // --------------------------------------------------------- Duelists
        list.Add(new SettingSection("DUELISTS", SettingCategory.PvP,
            UcaSettings.PvP.HealBeforeDuel,
            UcaSettings.PvP.DuelHealthBonusPercent,
            UcaSettings.PvP.DuelHealthBonusGrowth,
            UcaSettings.PvP.MinionsFollowOwner));

        // --------------------------------------------------------------- Bots
        list.Add(new SettingSection("BOT_GENERAL", SettingCategory.Bots,
            UcaSettings.Bots.Count,
            UcaSettings.Bots.Difficulty,
            UcaSettings.Bots.Farm,
            UcaSettings.Bots.MayBet));

        // Bot count, difficulty and behaviour come first in BOT_GENERAL, and the percentage
        // strength settings form this second section.
        list.Add(new SettingSection("BOT_STRENGTH", SettingCategory.Bots,
            UcaSettings.Bots.HealthPercent,
            UcaSettings.Bots.DamagePercent,
            UcaSettings.Bots.GoldPercent));

        // ----------------------------------------------------------- Arenas
        list.Add(new SettingSection("FARM_ARENA", SettingCategory.FarmingArena,
            UcaSettings.FarmingArena.Size));

        // FarmingArena and PvPArena are separate categories, so each arena page gets exactly one
        // section holding one setting.
        list.Add(new SettingSection("PVP_ARENA", SettingCategory.PvPArena,
            UcaSettings.PvPArena.Kind));

        // --------------------------------------------------------- Outsider
        list.Add(new SettingSection("OUTSIDER", SettingCategory.Outsider,
            UcaSettings.Outsider.Enabled,
            UcaSettings.Outsider.ThresholdPercent,
            UcaSettings.Outsider.GapSharePercent,
            UcaSettings.Outsider.MinRoundSharePercent,
            UcaSettings.Outsider.ComebackPercent));

        // ------------------------------------------------------------ Awards
        list.Add(new SettingSection("TROPHIES", SettingCategory.Awards,
            UcaSettings.Awards.TrophiesPerDuelWin,
            UcaSettings.Awards.TrophiesPerFirstClear));

        // The Awards page ends up with three sections in build order: TROPHIES, AWARD_CHOICE and
        // AWARD_RULES.
        list.Add(new SettingSection("AWARD_CHOICE", SettingCategory.Awards,
            UcaSettings.Awards.BonusEnabled,
            UcaSettings.Awards.Count,
            UcaSettings.Awards.Selection,
            UcaSettings.Awards.Manual,
            UcaSettings.Awards.Weights,
            UcaSettings.Awards.Order,
            UcaSettings.Awards.HideRandom,
            UcaSettings.Awards.Jokes));

        list.Add(new SettingSection("AWARD_RULES", SettingCategory.Awards,
            UcaSettings.Awards.TrophiesPerAward,
            UcaSettings.Awards.EliminatedCompete,
            UcaSettings.Awards.MultipleWins,
            UcaSettings.Awards.TieRule,
            UcaSettings.Awards.JokesCount));

        // ------------------------------------------------------------ Ceremony
        list.Add(new SettingSection("CEREMONY", SettingCategory.Ceremony,
            UcaSettings.Ceremony.Enabled,
            UcaSettings.Ceremony.Hall,
            UcaSettings.Ceremony.ChampionRule,
            UcaSettings.Ceremony.Tiebreak));

        // Ceremony has the most sections, six in build order: CEREMONY, HYBRID, CEREMONY_TIMES,
        // CEREMONY_LOOK, PRISON and CELEBRATION; the four hybrid weights sit apart from the
        // champion rule above.
        list.Add(new SettingSection("HYBRID", SettingCategory.Ceremony,
            UcaSettings.Ceremony.HybridMainWeight,
            UcaSettings.Ceremony.HybridBonusWeight,
            UcaSettings.Ceremony.HybridWinWeight,
            UcaSettings.Ceremony.HybridLivesWeight));

        list.Add(new SettingSection("CEREMONY_TIMES", SettingCategory.Ceremony,
            UcaSettings.Ceremony.IntroSeconds,
            UcaSettings.Ceremony.AwardSeconds,
            UcaSettings.Ceremony.ChampionSeconds,
            UcaSettings.Ceremony.CelebrationSeconds,
            UcaSettings.Ceremony.AutoReturn));

        // With nine settings this is the largest shared section.
        list.Add(new SettingSection("CEREMONY_LOOK", SettingCategory.Ceremony,
            UcaSettings.Ceremony.MusicVolume,
            UcaSettings.Ceremony.EffectsVolume,
            UcaSettings.Ceremony.Effects,
            UcaSettings.Ceremony.Fog,
            UcaSettings.Ceremony.DynamicLights,
            UcaSettings.Ceremony.CameraMotion,
            UcaSettings.Ceremony.CameraShake,
            UcaSettings.Ceremony.ShowTrophies,
            UcaSettings.Ceremony.ShowStats));

        // All seven prison settings, including its minimum player count, form one section rather
        // than being spread over the look and timing sections.
        list.Add(new SettingSection("PRISON", SettingCategory.Ceremony,
            UcaSettings.Ceremony.PrisonEnabled,
            UcaSettings.Ceremony.PrisonStyle,
            UcaSettings.Ceremony.PrisonSeconds,
            UcaSettings.Ceremony.PrisonAutoRelease,
            UcaSettings.Ceremony.PrisonBarsHittable,
            UcaSettings.Ceremony.PrisonAsPedestal,
            UcaSettings.Ceremony.PrisonMinPlayers));

        list.Add(new SettingSection("CELEBRATION", SettingCategory.Ceremony,
            UcaSettings.Ceremony.CelebrationMode,
            UcaSettings.Ceremony.FreeMovement,
            UcaSettings.Ceremony.Abilities,
            UcaSettings.Ceremony.Minions));

        // The list holds 36 sections, and All hands out this same instance on every read after the
        // first.
        return list;
    }

    /// <summary>
    /// Shared settings that live on their own manager page rather than inside a
    /// section.
    /// </summary>
    public static readonly IReadOnlyCollection<string> OwnPageKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        UcaSettings.Chests.Blacklist.Key,
        UcaSettings.Chests.ItemRarity.Key,
        UcaSettings.Characters.BannedForPlayers.Key,
        UcaSettings.Characters.BannedForBots.Key,
        UcaSettings.Characters.BannedSkills.Key,
        UcaSettings.Bots.Lineup.Key,
    };
}
