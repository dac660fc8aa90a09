/*
 * Declares each arena-mode option once, as a static read-only definition nested in one static
 * class per category. Each definition holds a key string, a category, a default, limits, a
 * description and a status. On first access, the Schema property registers everything reachable
 * from the UcaSettings type into one SettingsSchema. It then walks InGameSettings and sets Status
 * to InGame on every definition listed there, overriding the LogicOnly that every constructor here
 * receives. CreateDefaultStore builds a SettingsStore on that same schema, so calling it also
 * triggers the first build and the marking.
 */
using System.Collections.Generic;
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Core.Betting;
using UltimateCombatArena.Core.Bots;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Endgame;
using UltimateCombatArena.Core.Rounds;
using UltimateCombatArena.Core.Waves;

namespace UltimateCombatArena.Core.Configuration
{
    /// <summary>
    /// Typed catalog of every UCA setting, grouped by category, with its default and limits.
    /// </summary>
    public static class UcaSettings
    {
        /// <summary>
        /// Stays null until the first read of Schema and is then reused for the rest of the
        /// process. The definitions are static fields shared by every schema and store, so the
        /// Status changes made while building affect every place that reads those fields directly.
        /// </summary>
        private static SettingsSchema _schema;

        /// <summary>
        /// Every read after the first returns the same instance. Stores created at different times
        /// therefore share one schema and one set of InGame flags.
        /// </summary>
        public static SettingsSchema Schema
        {
            get
            {
                // The schema is built into a local and assigned to _schema only after registration
                // and marking have both run. A later call that finds _schema set skips both steps
                // and does not mark anything a second time.
                if (_schema == null)
                {
                    var schema = new SettingsSchema();
                    // Registration receives only the UcaSettings type. The schema is given no
                    // per-field list here, so which fields it collects is decided inside
                    // SettingsSchema.
                    schema.RegisterAllFrom(typeof(UcaSettings));
                    // Only definitions yielded by InGameSettings are flipped, including every
                    // definition of every chest group. Nothing in this class sets a Status back to
                    // LogicOnly. Removing an entry from the list therefore only has an effect for
                    // a schema built after the change, in a new process.
                    foreach (SettingDefinition definition in InGameSettings())
                    {
                        definition.Status = ImplementationStatus.InGame;
                    }
                    _schema = schema;
                }
                return _schema;
            }
        }

        /// <summary>A store with every default.</summary>
        public static SettingsStore CreateDefaultStore()
        {
            // Reading Schema here builds and marks the catalog if that has not happened yet. Each
            // call constructs a separate SettingsStore over the shared schema, seeded with the
            // constructor defaults, for example 50 for economy.startingGold.
            return new SettingsStore(Schema);
        }

        /// <summary>
        /// Settings that have an in-game effect; every other definition stays LogicOnly.
        /// </summary>
        public static IEnumerable<SettingDefinition> InGameSettings()
        {
            // This is a lazy iterator: nothing runs until a caller enumerates it, and each
            // enumeration yields the same static instances again. Order does not matter for the
            // Schema loop, which only sets a flag. Fields never yielded keep LogicOnly, among them
            // MaxParticipants, AllowDlcMonsters, AllowModdedMonsters, AllowModdedElites,
            // Bots.RandomLoadout, the Custom bot values, the trophy counts and the hybrid champion
            // weights.
            yield return Timers.FarmingSeconds;
            yield return Timers.PreparationSeconds;
            yield return Timers.OpeningLobbySeconds;
            yield return Timers.EndPhasesEarly;
            yield return Timers.FreezeRunTimer;
            yield return Economy.StartingGold;
            yield return Economy.GoldCap;
            yield return Economy.MonsterGoldPerCost;
            yield return Economy.MonsterXpPerCost;
            yield return Economy.BossRewardMultiplier;
            // The fields of both wave generation modes are listed: MonstersPerWave and its growth
            // for arena weights, CreditsPerWave and CreditsGrowthPerRound for the budget mode.
            // Both sets therefore carry the InGame status whichever SpawnMode is selected.
            yield return Waves.SpawnMode;
            yield return Waves.SyncMode;
            yield return Waves.WaveCount;
            yield return Waves.IntervalSeconds;
            yield return Waves.MaxWaitSeconds;
            yield return Waves.MonstersPerWave;
            yield return Waves.MonstersPerWaveGrowth;
            yield return Waves.CreditsPerWave;
            yield return Waves.CreditsGrowthPerRound;
            yield return Waves.MaxMonstersPerWave;
            yield return Waves.MaxAlivePerArena;
            yield return Waves.GlobalMaxAlive;
            yield return Waves.MonsterLevelBase;
            yield return Waves.MonsterLevelPerRound;
            yield return Waves.HealthMultiplier;
            yield return Waves.DamageMultiplier;
            yield return Waves.BossMinRound;
            yield return Waves.BossChancePerRound;
            // Both the monster blacklist and the whitelist are listed. The two DLC and modded
            // monster switches from the same class are not, and stay LogicOnly.
            yield return Waves.MonsterBlacklist;
            yield return Waves.MonsterWhitelist;
            yield return Elites.Enabled;
            yield return Elites.MinRound;
            yield return Elites.Tier2MinRound;
            yield return Elites.BaseChance;
            yield return Elites.ChanceGrowthPerRound;
            yield return Elites.MaxFraction;
            yield return Elites.MinGuaranteedPerRound;
            yield return Elites.HealthMultiplier;
            yield return Elites.DamageMultiplier;
            yield return Elites.RewardMultiplier;
            yield return Elites.AllowEliteBosses;
            yield return Elites.Blacklist;
            yield return Elites.WeightOverrides;
            // AllowDlcElites is listed, but its sibling AllowModdedElites is not.
            yield return Elites.AllowDlcElites;
            yield return FarmingArena.Size;
            yield return Betting.Enabled;
            yield return Betting.MinBet;
            yield return Betting.MaxBetPercent;
            yield return Betting.WindowSeconds;
            yield return Betting.PayoutMode;
            yield return Betting.FixedOddsMultiplier;
            yield return Betting.RefundOnDraw;
            yield return Betting.DuelistsMayBet;
            yield return General.DuelsEnabled;
            yield return General.StartingLives;
            yield return General.LivesLostPerDefeat;
            yield return General.MaxRounds;
            yield return General.DrawRule;
            yield return General.TimeoutRule;
            yield return General.DisconnectRule;
            yield return General.AvoidRepeatOpponents;
            yield return General.DuelsPerRound;
            yield return General.RestoreConsumedItems;
            // Duel timers are listed here, apart from the farming and lobby timers near the top.
            // The list groups entries loosely, so a new option may be appended anywhere.
            yield return Timers.CountdownSeconds;
            yield return Timers.DuelSeconds;
            yield return Timers.DuelResultsSeconds;
            yield return Timers.RoundResultsSeconds;
            yield return Timers.MatchResultsSeconds;
            yield return Economy.DuelWinReward;
            yield return Economy.DuelLoserCompensation;
            yield return PvP.HealBeforeDuel;
            yield return PvP.MinionsFollowOwner;
            yield return PvP.DuelHealthBonusPercent;
            yield return PvP.DuelHealthBonusGrowth;
            // PvPArena.Kind and FarmingArena.Size are the only fields of their classes, and both
            // are listed.
            yield return PvPArena.Kind;
            yield return Waves.FirstWaveDelaySeconds;
            yield return Economy.FirstClearBonus;
            yield return General.FarmingDeathRule;
            yield return General.FarmingLivesLost;
            // Every Bots field is listed except RandomLoadout and the eleven Custom difficulty
            // values.
            yield return Bots.Count;
            yield return Bots.Difficulty;
            yield return Bots.Lineup;
            yield return Bots.MayBet;
            yield return Bots.Farm;
            yield return Economy.WaveClearPercent;
            yield return Economy.FarmConsolationPercent;
            yield return Betting.PoolMinMultiplier;
            yield return Betting.LegendaryWinPercent;
            yield return Outsider.Enabled;
            yield return Outsider.ThresholdPercent;
            yield return Outsider.GapSharePercent;
            yield return Outsider.MinRoundSharePercent;
            yield return Outsider.ComebackPercent;
            yield return Chests.ItemRarity;
            // All three character ban lists are listed.
            yield return Characters.BannedForPlayers;
            yield return Characters.BannedForBots;
            yield return Characters.BannedSkills;
            // Only seven ceremony fields are listed. Hall, the hybrid weights, Tiebreak,
            // CelebrationSeconds, the volume, effects, fog, light, camera and display switches,
            // PrisonSeconds, PrisonAutoRelease, PrisonBarsHittable, PrisonAsPedestal,
            // CelebrationMode, FreeMovement, Abilities and Minions stay LogicOnly.
            yield return Ceremony.Enabled;
            yield return Ceremony.ChampionRule;
            yield return Ceremony.IntroSeconds;
            yield return Ceremony.AwardSeconds;
            yield return Ceremony.ChampionSeconds;
            yield return Ceremony.AutoReturn;
            yield return Ceremony.PrisonEnabled;
            yield return Ceremony.PrisonStyle;
            yield return Ceremony.PrisonMinPlayers;
            // Of the award options, only Count, Selection, Manual and TieRule are listed. The
            // trophy counts, BonusEnabled, Weights, TrophiesPerAward, Order, HideRandom,
            // EliminatedCompete, MultipleWins and both joke switches are not.
            yield return Awards.Count;
            yield return Awards.Selection;
            yield return Awards.Manual;
            yield return Awards.TieRule;
            yield return Bots.HealthPercent;
            yield return Bots.DamagePercent;
            yield return Bots.GoldPercent;
            yield return General.FarmingDeathGoldPercent;
            yield return General.FarmingDeathXpPercent;
            yield return Chests.AvailableDuringFarming;
            yield return Chests.Blacklist;
            yield return Chests.OptionsPerChest;
            yield return Chests.MaxRerollsPerChest;
            yield return Chests.RerollTokensStart;
            yield return Chests.RerollTokensMax;
            // Chest groups are reached through the enum rather than by field name, so every
            // ChestType value contributes the definitions of the group that For maps it to. The
            // cast is needed because Enum.GetValues returns a plain Array; its elements come
            // sorted by underlying value.
            foreach (ChestType type in (ChestType[])System.Enum.GetValues(typeof(ChestType)))
            {
                // For maps any value other than Small, Medium, Large and Equipment to Lunar. A
                // value with no group of its own would yield the Lunar definitions again, and
                // setting the same flag twice ends the same as setting it once.
                foreach (SettingDefinition definition in Chests.For(type).Definitions)
                {
                    yield return definition;
                }
            }
        }

        /// <summary>
        /// Holds the match-wide rules: size, lives, round limit, duel outcomes, pairing and the
        /// cost of dying on the farm. Every field here except MaxParticipants is listed in
        /// InGameSettings.
        /// </summary>
        public static class General
        {
            /// <summary>
            /// With this off, a round consists of farming and the lobby only. DuelsPerRound, the
            /// duel timers, the duel rewards and betting then concern phases that are not played.
            /// </summary>
            public static readonly BoolSetting DuelsEnabled = new BoolSetting("general.duelsEnabled",
                SettingCategory.General, true, "Duels after every farming round (off = farming and lobby only)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The range is 2 to 16. Bots.Count tops out at 15, one below this upper bound, and
            /// prison.minPlayers shares the same upper bound of 16.
            /// </summary>
            public static readonly IntSetting MaxParticipants = new IntSetting("general.maxParticipants",
                SettingCategory.General, 8, 2, 16, "Lobby / match size", ImplementationStatus.LogicOnly);
            /// <summary>
            /// With the defaults of 3 lives and 1 lost per defeat, three lost duels take all lives.
            /// Raising LivesLostPerDefeat to 3 makes a single defeat take them all.
            /// </summary>
            public static readonly IntSetting StartingLives = new IntSetting("general.startingLives",
                SettingCategory.General, 3, 1, 20, "Lives / elimination", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The minimum is 1, so a lost duel always costs at least one life. Draws are handled
            /// separately by DrawRule, whose default loses no lives.
            /// </summary>
            public static readonly IntSetting LivesLostPerDefeat = new IntSetting("general.livesLostPerDefeat",
                SettingCategory.General, 1, 1, 10, "Lives / elimination", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The minimum of 0 is the unlimited case. Any value from 1 to 100 caps the match at
            /// that many rounds even if several participants still have lives.
            /// </summary>
            public static readonly IntSetting MaxRounds = new IntSetting("general.maxRounds",
                SettingCategory.General, 0, 0, 100, "Victory conditions (0 = until one survivor)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The enum default is written with global:: because this field shares its name with
            /// its enum type. Nested classes here such as Waves, Bots, Betting and Chests also
            /// share names with the namespaces of the imported enums.
            /// </summary>
            public static readonly EnumSetting<DrawRule> DrawRule = new EnumSetting<DrawRule>("general.drawRule",
                SettingCategory.General, global::UltimateCombatArena.Core.Rounds.DrawRule.NoLivesLost, "Duel results", ImplementationStatus.LogicOnly);
            public static readonly EnumSetting<TimeoutRule> TimeoutRule = new EnumSetting<TimeoutRule>("general.timeoutRule",
                SettingCategory.General, global::UltimateCombatArena.Core.Rounds.TimeoutRule.HigherHealthFractionWins, "Duel results", ImplementationStatus.LogicOnly);
            public static readonly EnumSetting<DisconnectRule> DisconnectRule = new EnumSetting<DisconnectRule>("general.disconnectRule",
                SettingCategory.General, global::UltimateCombatArena.Core.Rounds.DisconnectRule.Forfeit, "Duel results", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting AvoidRepeatOpponents = new BoolSetting("general.avoidRepeatOpponents",
                SettingCategory.General, true, "Duel pairing", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The key uses the farming. prefix while the category is General. Key prefix and
            /// category are passed separately and do not have to agree, and the same applies to the
            /// two compensation settings below.
            /// </summary>
            public static readonly EnumSetting<FarmingDeathRule> FarmingDeathRule = new EnumSetting<FarmingDeathRule>("farming.deathRule",
                SettingCategory.General, global::UltimateCombatArena.Core.Waves.FarmingDeathRule.ReturnToLobby,
                "Death on the farm: back to the lobby and lose lives, or respawn on the arena", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Applies only under ReturnToLobby. The minimum of 0 lets a farm death send the
            /// participant back without costing a life. The default of 1 makes a farm death cost as
            /// much as a lost duel with default LivesLostPerDefeat.
            /// </summary>
            public static readonly IntSetting FarmingLivesLost = new IntSetting("farming.livesLostOnDeath",
                SettingCategory.General, 1, 0, 10, "Death on the farm (ReturnToLobby): lives lost", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Worked example: a participant who dies while 120 gold of kills and wave clears is
            /// still unclaimed receives 60 gold at once at the default 50 percent. At 100 the death
            /// costs no gold at all.
            /// </summary>
            public static readonly IntSetting FarmingDeathGoldPercent = new IntSetting("farming.deathCompensationGoldPercent",
                SettingCategory.General, 50, 0, 100, "Death on the farm (ReturnToLobby): percent of the round's gold the participant could not farm any more (kills and wave clears), paid at once (0 = off)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Worked example: if the monsters the participant did not kill are worth 200
            /// experience, the default 50 grants 100 experience immediately. At 0 nothing is
            /// granted.
            /// </summary>
            public static readonly IntSetting FarmingDeathXpPercent = new IntSetting("farming.deathCompensationXpPercent",
                SettingCategory.General, 50, 0, 100, "Death on the farm (ReturnToLobby): percent of the experience of the monsters the participant did not kill, given at once (0 = off)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Valid from 0 to 8. 0 switches to every participant fighting once per round, while 1
            /// to 8 fixes the number of duels, with everyone else watching.
            /// </summary>
            public static readonly IntSetting DuelsPerRound = new IntSetting("general.duelsPerRound",
                SettingCategory.General, 1, 0, 8, "Duels per round: everybody else watches (0 = every participant fights once)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Restoration happens at two points: for every participant when a round starts, and
            /// again for both duelists when their duel starts. Items used up during farming
            /// therefore come back before the fight.
            /// </summary>
            public static readonly BoolSetting RestoreConsumedItems = new BoolSetting("general.restoreConsumedItems",
                SettingCategory.General, true, "Broken and used-up items and equipment come back whole: every participant at the start of every round, both duelists at the start of every duel", ImplementationStatus.LogicOnly);
        }

        /// <summary>
        /// All timers are whole seconds. A minimum of 0 appears only where the description gives 0
        /// its own meaning, or where a countdown can be skipped.
        /// </summary>
        public static class Timers
        {
            /// <summary>
            /// The default of 120 seconds covers three waves at the default FirstWaveDelaySeconds
            /// of 5 and IntervalSeconds of 30, since the last wave arrives 65 seconds in. The
            /// minimum is 20.
            /// </summary>
            public static readonly IntSetting FarmingSeconds = new IntSetting("timers.farmingSeconds",
                SettingCategory.Timers, 120, 20, 900, "Farming phase", ImplementationStatus.LogicOnly);
            public static readonly IntSetting PreparationSeconds = new IntSetting("timers.preparationSeconds",
                SettingCategory.Timers, 60, 10, 600, "Preparation phase (lobby after farming)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// At 0 the first farming phase begins immediately, with no lobby before round 1.
            /// </summary>
            public static readonly IntSetting OpeningLobbySeconds = new IntSetting("timers.openingLobbySeconds",
                SettingCategory.Timers, 30, 0, 600, "Lobby before the first round (0 = start farming immediately)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The only duel timer that may be 0, which skips the countdown. The duel itself lasts
            /// at least 15 seconds.
            /// </summary>
            public static readonly IntSetting CountdownSeconds = new IntSetting("timers.countdownSeconds",
                SettingCategory.Timers, 5, 0, 30, "Duel countdown", ImplementationStatus.LogicOnly);
            /// <summary>
            /// When a duel runs out this clock, the outcome goes to TimeoutRule, whose default
            /// gives the win to the higher health fraction.
            /// </summary>
            public static readonly IntSetting DuelSeconds = new IntSetting("timers.duelSeconds",
                SettingCategory.Timers, 120, 15, 900, "Duel phase", ImplementationStatus.LogicOnly);
            public static readonly IntSetting DuelResultsSeconds = new IntSetting("timers.duelResultsSeconds",
                SettingCategory.Timers, 5, 1, 60, "Duel results screen", ImplementationStatus.LogicOnly);
            public static readonly IntSetting RoundResultsSeconds = new IntSetting("timers.roundResultsSeconds",
                SettingCategory.Timers, 8, 1, 60, "Round results screen", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The plain results screen. It is replaced by the ceremony while Ceremony.Enabled is
            /// on.
            /// </summary>
            public static readonly IntSetting MatchResultsSeconds = new IntSetting("timers.matchResultsSeconds",
                SettingCategory.Timers, 30, 5, 300, "Final screen", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Covers both early exits named in the description: the lobby once everyone is ready,
            /// and farming once all waves are cleared.
            /// </summary>
            public static readonly BoolSetting EndPhasesEarly = new BoolSetting("timers.endPhasesEarly",
                SettingCategory.Timers, true, "Early phase completion (all ready / all waves cleared)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The description ties game difficulty to the run timer. Keeping it at 0:00 holds
            /// difficulty constant, so monster strength follows only the wave settings.
            /// </summary>
            public static readonly BoolSetting FreezeRunTimer = new BoolSetting("timers.freezeRunTimer",
                SettingCategory.Timers, true, "Run timer and game difficulty (on = stopped at 0:00 for the whole match)", ImplementationStatus.LogicOnly);
        }

        /// <summary>
        /// Gold amounts are integers. The per-cost rates and multipliers are floats because they
        /// scale a monster's director cost.
        /// </summary>
        public static class Economy
        {
            public static readonly IntSetting StartingGold = new IntSetting("economy.startingGold",
                SettingCategory.Economy, 50, 0, 100000, "Economy", ImplementationStatus.LogicOnly);
            /// <summary>
            /// At 0 gold is uncapped. The upper bound of 10,000,000 is also the largest cap that
            /// can be set.
            /// </summary>
            public static readonly IntSetting GoldCap = new IntSetting("economy.goldCap",
                SettingCategory.Economy, 0, 0, 10000000, "Economy (0 = no cap)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Worked example: a monster with director cost 20 pays 20 × 0.5 = 10 gold. At the
            /// default BossRewardMultiplier of 2.0, a boss of the same cost pays 20.
            /// </summary>
            public static readonly FloatSetting MonsterGoldPerCost = new FloatSetting("economy.monsterGoldPerCost",
                SettingCategory.Economy, 0.5, 0, 20, "Gold per kill (multiplied by monster director cost)", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting MonsterXpPerCost = new FloatSetting("economy.monsterXpPerCost",
                SettingCategory.Economy, 1.0, 0, 20, "Experience per kill", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting BossRewardMultiplier = new FloatSetting("economy.bossRewardMultiplier",
                SettingCategory.Economy, 2.0, 0, 20, "Boss kill rewards", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Every duel pays both sides at the defaults: the winner 50 gold, the loser the
            /// DuelLoserCompensation of 25.
            /// </summary>
            public static readonly IntSetting DuelWinReward = new IntSetting("economy.duelWinReward",
                SettingCategory.Economy, 50, 0, 100000, "Duel rewards", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Paid to one participant per round, the first to clear all waves. Bots with Farm off
            /// never receive it.
            /// </summary>
            public static readonly IntSetting FirstClearBonus = new IntSetting("economy.firstClearBonus",
                SettingCategory.Economy, 75, 0, 1000000,
                "Gold for the first participant who clears every wave of a farming round (0 = off)", ImplementationStatus.LogicOnly);
            public static readonly IntSetting DuelLoserCompensation = new IntSetting("economy.duelLoserCompensation",
                SettingCategory.Economy, 25, 0, 100000, "Duel rewards", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The value is based on kill gold at the standard rate, so it is still paid when
            /// MonsterGoldPerCost is 0. Worked example: a wave worth 80 gold pays 20 at the default
            /// 25. The upper bound of 1000 allows ten times the wave's value.
            /// </summary>
            public static readonly IntSetting WaveClearPercent = new IntSetting("economy.waveClearPercent",
                SettingCategory.Economy, 25, 0, 1000, "Gold for clearing a farming wave on the own arena: percent of that wave's value: its kill gold at the standard rate, paid even with kill gold off (0 = off)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Worked example: at the default first-clear bonus of 75 and 50 percent, a participant
            /// who held 40 percent of the round's monster value gets 75 × 0.5 × 0.4 = 15 gold.
            /// </summary>
            public static readonly IntSetting FarmConsolationPercent = new IntSetting("economy.farmConsolationPercent",
                SettingCategory.Economy, 50, 0, 100,
                "Lost farm race: percent of the first-clear bonus, multiplied by the own share of the round's monster value (0 = off)", ImplementationStatus.LogicOnly);
        }

        /// <summary>
        /// Wave pacing, size, limits and monster strength. This class's name is why enum defaults
        /// below write global:: before the Waves namespace.
        /// </summary>
        public static class Waves
        {
            public static readonly EnumSetting<WaveSpawnMode> SpawnMode = new EnumSetting<WaveSpawnMode>("waves.spawnMode",
                SettingCategory.Waves, global::UltimateCombatArena.Core.Waves.WaveSpawnMode.ArenaWeights, "Wave generation", ImplementationStatus.LogicOnly);
            /// <summary>
            /// PerArena lets each arena advance on its own clock. IntervalSeconds is then an upper
            /// bound, and MaxWaitSeconds belongs to the all-clear mode.
            /// </summary>
            public static readonly EnumSetting<WaveSyncMode> SyncMode = new EnumSetting<WaveSyncMode>("waves.syncMode",
                SettingCategory.Waves, global::UltimateCombatArena.Core.Waves.WaveSyncMode.PerArena, "Wave timing (PerArena: own pace, next wave as soon as the arena is clear)", ImplementationStatus.LogicOnly);
            public static readonly IntSetting WaveCount = new IntSetting("waves.count",
                SettingCategory.Waves, 3, 1, 50, "Wave generation", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The range is 3 to 300. Under PerArena an arena that is already clear moves on
            /// sooner, so this is the longest wait, not a fixed wait.
            /// </summary>
            public static readonly IntSetting IntervalSeconds = new IntSetting("waves.intervalSeconds",
                SettingCategory.Waves, 30, 3, 300, "Wave timing: seconds between waves (PerArena: at the latest, earlier when the arena is clear)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Counted from the start of farming. At 0 the first wave appears immediately.
            /// </summary>
            public static readonly IntSetting FirstWaveDelaySeconds = new IntSetting("waves.firstWaveDelaySeconds",
                SettingCategory.Waves, 5, 0, 60, "Wave timing: the first wave comes this many seconds after farming starts", ImplementationStatus.LogicOnly);
            /// <summary>
            /// A limit on waiting in the all-clear mode, separate from IntervalSeconds.
            /// </summary>
            public static readonly IntSetting MaxWaitSeconds = new IntSetting("waves.maxWaitSeconds",
                SettingCategory.Waves, 40, 5, 600, "Wave timing (all-clear mode)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The base count in arena weights mode, which grows by MonstersPerWaveGrowth each
            /// round. MaxMonstersPerWave, default 40, bounds the size of any wave.
            /// </summary>
            public static readonly IntSetting MonstersPerWave = new IntSetting("waves.monstersPerWave",
                SettingCategory.Waves, 6, 1, 60, "Wave generation (arena weights mode)", ImplementationStatus.LogicOnly);
            public static readonly IntSetting MonstersPerWaveGrowth = new IntSetting("waves.monstersPerWaveGrowthPerRound",
                SettingCategory.Waves, 2, 0, 30, "Wave generation (arena weights mode)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The budget used by the vanilla mode, growing by the fraction in
            /// CreditsGrowthPerRound, default 0.35, per round.
            /// </summary>
            public static readonly IntSetting CreditsPerWave = new IntSetting("waves.creditsPerWave",
                SettingCategory.Waves, 90, 10, 5000, "Wave generation (vanilla budget mode)", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting CreditsGrowthPerRound = new FloatSetting("waves.creditsGrowthPerRound",
                SettingCategory.Waves, 0.35, 0, 5, "Wave generation (vanilla budget mode)", ImplementationStatus.LogicOnly);
            public static readonly IntSetting MaxMonstersPerWave = new IntSetting("waves.maxMonstersPerWave",
                SettingCategory.Waves, 40, 1, 200, "Wave generation", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The defaults line up: 8 participants × 30 alive per arena = 240, the default global
            /// limit. Raising MaxParticipants or MaxAlivePerArena alone lets the arenas together
            /// exceed that limit.
            /// </summary>
            public static readonly IntSetting MaxAlivePerArena = new IntSetting("waves.maxAlivePerArena",
                SettingCategory.Waves, 30, 1, 200, "Entity limit per arena", ImplementationStatus.LogicOnly);
            public static readonly IntSetting GlobalMaxAlive = new IntSetting("waves.globalMaxAlive",
                SettingCategory.Waves, 240, 10, 2000, "Entity limit for the whole match", ImplementationStatus.LogicOnly);
            public static readonly IntSetting MonsterLevelBase = new IntSetting("waves.monsterLevelBase",
                SettingCategory.Waves, 1, 1, 200, "Monster level", ImplementationStatus.LogicOnly);
            /// <summary>
            /// A float, so the per-round gain may be fractional. With the defaults, each round adds
            /// 2 levels on top of MonsterLevelBase 1.
            /// </summary>
            public static readonly FloatSetting MonsterLevelPerRound = new FloatSetting("waves.monsterLevelPerRound",
                SettingCategory.Waves, 2.0, 0, 50, "Monster level", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Both multipliers have a floor of 0.1, so monster health and damage cannot be scaled
            /// to zero.
            /// </summary>
            public static readonly FloatSetting HealthMultiplier = new FloatSetting("waves.healthMultiplier",
                SettingCategory.Waves, 1.0, 0.1, 20, "Monster health", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting DamageMultiplier = new FloatSetting("waves.damageMultiplier",
                SettingCategory.Waves, 1.0, 0.1, 20, "Monster damage", ImplementationStatus.LogicOnly);
            /// <summary>
            /// No bosses before round 3 by default. From then on BossChancePerRound, a probability
            /// between 0 and 1, decides whether the last wave contains one.
            /// </summary>
            public static readonly IntSetting BossMinRound = new IntSetting("waves.bossMinRound",
                SettingCategory.Waves, 3, 1, 100, "Bosses", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting BossChancePerRound = new FloatSetting("waves.bossChance",
                SettingCategory.Waves, 0.5, 0f, 1f, "Bosses (chance that the last wave contains a boss)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Entries are comma-separated keys, with a limit of 4000. An empty string excludes
            /// nothing.
            /// </summary>
            public static readonly TextSetting MonsterBlacklist = new TextSetting("waves.monsterBlacklist",
                SettingCategory.Waves, string.Empty, 4000, "Allowed monsters (comma separated keys)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Empty means every compatible monster may appear. A non-empty list restricts the
            /// pool, and the blacklist applies alongside it.
            /// </summary>
            public static readonly TextSetting MonsterWhitelist = new TextSetting("waves.monsterWhitelist",
                SettingCategory.Waves, string.Empty, 4000, "Allowed monsters (empty = all compatible)", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting AllowDlcMonsters = new BoolSetting("waves.allowDlcMonsters",
                SettingCategory.Waves, true, "Allowed monsters", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting AllowModdedMonsters = new BoolSetting("waves.allowModdedMonsters",
                SettingCategory.Waves, true, "Allowed monsters", ImplementationStatus.LogicOnly);
        }

        /// <summary>
        /// Elite chance, share, guarantees and strength. Chance, share and guarantee apply in arena
        /// weights mode, as the descriptions state.
        /// </summary>
        public static class Elites
        {
            public static readonly BoolSetting Enabled = new BoolSetting("elites.enabled",
                SettingCategory.Elites, true, "Elite monsters", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The earliest round with elites, while Tier2MinRound of 5 holds back the later elite
            /// types until round 5 by default.
            /// </summary>
            public static readonly IntSetting MinRound = new IntSetting("elites.minRound",
                SettingCategory.Elites, 1, 1, 100, "Elite monsters", ImplementationStatus.LogicOnly);
            public static readonly IntSetting Tier2MinRound = new IntSetting("elites.tier2MinRound",
                SettingCategory.Elites, 5, 1, 100, "Late-game elite types (tier 2+)", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting BaseChance = new FloatSetting("elites.baseChance",
                SettingCategory.Elites, 0.1, 0f, 1f, "Elite chance (arena weights mode)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Worked example: from the 0.1 base, ten rounds of 0.05 growth give 0.6. MaxFraction
            /// at its default of 0.5 still bounds the share of elites.
            /// </summary>
            public static readonly FloatSetting ChanceGrowthPerRound = new FloatSetting("elites.chanceGrowthPerRound",
                SettingCategory.Elites, 0.05, 0f, 1f, "Elite chance (arena weights mode)", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting MaxFraction = new FloatSetting("elites.maxFraction",
                SettingCategory.Elites, 0.5, 0f, 1f, "Elite share limit (arena weights mode)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// At least one elite per round from MinRound on, whatever the random rolls give. 0
            /// turns the guarantee off.
            /// </summary>
            public static readonly IntSetting MinGuaranteedPerRound = new IntSetting("elites.minGuaranteedPerRound",
                SettingCategory.Elites, 1, 0, 100, "Guaranteed elites (arena weights mode)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Both multipliers apply on top of the game's own elite boost, and their floor is 0.1.
            /// </summary>
            public static readonly FloatSetting HealthMultiplier = new FloatSetting("elites.healthMultiplier",
                SettingCategory.Elites, 1.0, 0.1, 20, "Elite health on top of vanilla elite boost", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting DamageMultiplier = new FloatSetting("elites.damageMultiplier",
                SettingCategory.Elites, 1.0, 0.1, 20, "Elite damage on top of vanilla elite boost", ImplementationStatus.LogicOnly);
            /// <summary>
            /// An elite pays three times the normal kill reward at the default. The range reaches
            /// 0, which leaves elite kills with no extra reward.
            /// </summary>
            public static readonly FloatSetting RewardMultiplier = new FloatSetting("elites.rewardMultiplier",
                SettingCategory.Elites, 3.0, 0, 50, "Elite kill rewards", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting AllowEliteBosses = new BoolSetting("elites.allowEliteBosses",
                SettingCategory.Elites, true, "Elite bosses", ImplementationStatus.LogicOnly);
            public static readonly TextSetting Blacklist = new TextSetting("elites.blacklist",
                SettingCategory.Elites, string.Empty, 2000, "Allowed elite types (comma separated keys)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Format is Key:weight pairs separated by commas. A type with no entry keeps its
            /// normal weight.
            /// </summary>
            public static readonly TextSetting WeightOverrides = new TextSetting("elites.weights",
                SettingCategory.Elites, string.Empty, 2000, "Elite type weights (Key:weight, ...)", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting AllowDlcElites = new BoolSetting("elites.allowDlcElites",
                SettingCategory.Elites, true, "Allowed elite types", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting AllowModdedElites = new BoolSetting("elites.allowModdedElites",
                SettingCategory.Elites, true, "Allowed elite types", ImplementationStatus.LogicOnly);
        }

        /// <summary>
        /// Chest availability, item pools, choices and rerolls. The five groups below each hold the
        /// definitions for one chest type.
        /// </summary>
        public static class Chests
        {
            /// <summary>
            /// A compile-time constant, so it can serve as a field default. The second literal
            /// starts with a space, so the joined string stays an even comma-space list across the
            /// split.
            /// </summary>
            public const string DefaultBlacklist =
                "TreasureCache, TreasureCacheVoid, ExtraShrineItem, TPHealingNova, FocusConvergence, LunarTrinket," +
                " MonstersOnShrineUse, FreeChest, LowerPricedChests, RegeneratingScrap, OnLevelUpFreeUnlock, Recycle, Scanner, MultiShopCard, VendingMachine";

            /// <summary>
            /// Off by default, so chests cannot be used while farming.
            /// </summary>
            public static readonly BoolSetting AvailableDuringFarming = new BoolSetting("chests.availableDuringFarming",
                SettingCategory.Chests, false, "Chest availability", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Applies to every chest together with that chest type's own blacklist. Clearing it
            /// removes only this shared part.
            /// </summary>
            public static readonly TextSetting Blacklist = new TextSetting("chests.blacklist",
                SettingCategory.Chests, DefaultBlacklist, 4000, "Items no chest ever gives (added to every chest's own blacklist)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Format is Key:Category pairs. Items take White, Green, Red or LunarItem, and
            /// equipment takes Equipment or LunarEquipment.
            /// </summary>
            public static readonly TextSetting ItemRarity = new TextSetting("chests.itemRarity",
                SettingCategory.Chests, string.Empty, 4000,
                "Item rarity in chests: Key:Category (items White/Green/Red/LunarItem, equipment Equipment/LunarEquipment)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The buyer sees 1 to 4 options and takes one. At 1 there is no choice.
            /// </summary>
            public static readonly IntSetting OptionsPerChest = new IntSetting("chests.optionsPerChest",
                SettingCategory.Chests, 3, 1, 4, "Opened chest: items to choose from (the buyer takes one)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// At 0, rerolls on a chest are limited only by the buyer's tokens. Otherwise this caps
            /// rerolls per chest even when tokens remain.
            /// </summary>
            public static readonly IntSetting MaxRerollsPerChest = new IntSetting("chests.maxRerollsPerChest",
                SettingCategory.Chests, 0, 0, 99, "Opened chest: rerolls allowed per chest (0 = only limited by tokens)", ImplementationStatus.LogicOnly);

            public static readonly IntSetting RerollTokensStart = new IntSetting("chests.rerollTokensStart",
                SettingCategory.Chests, 2, 0, 99, "Reroll tokens at match start", ImplementationStatus.LogicOnly);
            /// <summary>
            /// With the defaults, tokens start at 2 and cannot exceed 10. At 0 there is no cap.
            /// </summary>
            public static readonly IntSetting RerollTokensMax = new IntSetting("chests.rerollTokensMax",
                SettingCategory.Chests, 10, 0, 999, "Reroll token cap (0 = no cap)", ImplementationStatus.LogicOnly);

            /// <summary>
            /// The drop weights of each group add up to 100, for example 80, 18 and 2 here. Large
            /// leaves out White, so it never draws from that category.
            /// </summary>
            public static readonly ChestSettingGroup Small = new ChestSettingGroup(ChestType.Small, true, 25,
                new Dictionary<DropCategory, double> { [DropCategory.White] = 80, [DropCategory.Green] = 18, [DropCategory.Red] = 2 });
            public static readonly ChestSettingGroup Medium = new ChestSettingGroup(ChestType.Medium, true, 75,
                new Dictionary<DropCategory, double> { [DropCategory.White] = 10, [DropCategory.Green] = 75, [DropCategory.Red] = 15 });
            public static readonly ChestSettingGroup Large = new ChestSettingGroup(ChestType.Large, true, 150,
                new Dictionary<DropCategory, double> { [DropCategory.Green] = 60, [DropCategory.Red] = 40 });
            /// <summary>
            /// LunarEquipment is present with weight 0, which keeps the category in the table while
            /// it never drops. Lunar has the same entry.
            /// </summary>
            public static readonly ChestSettingGroup Equipment = new ChestSettingGroup(ChestType.Equipment, true, 50,
                new Dictionary<DropCategory, double> { [DropCategory.Equipment] = 100, [DropCategory.LunarEquipment] = 0 });
            public static readonly ChestSettingGroup Lunar = new ChestSettingGroup(ChestType.Lunar, true, 100,
                new Dictionary<DropCategory, double> { [DropCategory.LunarItem] = 100, [DropCategory.LunarEquipment] = 0 });

            /// <summary>
            /// Lookup from enum value to group. The default branch returns Lunar, so any value
            /// other than the first four is treated as Lunar.
            /// </summary>
            public static ChestSettingGroup For(ChestType type)
            {
                switch (type)
                {
                    case ChestType.Small: return Small;
                    case ChestType.Medium: return Medium;
                    case ChestType.Large: return Large;
                    case ChestType.Equipment: return Equipment;
                    default: return Lunar;
                }
            }
        }

        /// <summary>
        /// Duel preparation and helpers. All four fields are listed in InGameSettings.
        /// MinionsFollowOwner uses the summons. key prefix instead of pvp.
        /// </summary>
        public static class PvP
        {
            public static readonly BoolSetting HealBeforeDuel = new BoolSetting("pvp.healBeforeDuel",
                SettingCategory.PvP, true, "Duel start: full health and shield, cooldowns reset (helpers too)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Extra health in percent: 300 adds three times the base, giving four times the
            /// health. Growth multiplies the bonus, so round 2 gives 330 and round 3 gives 363 at
            /// the default 1.1.
            /// </summary>
            public static readonly FloatSetting DuelHealthBonusPercent = new FloatSetting("pvp.duelHealthBonusPercent",
                SettingCategory.PvP, 300, 0, 5000, "Duelists' extra maximum health in round 1 (%; 300 = four times the health)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Ranges from 1 to 3. At 1 the bonus stays the same every round, while higher values
            /// compound per round.
            /// </summary>
            public static readonly FloatSetting DuelHealthBonusGrowth = new FloatSetting("pvp.duelHealthBonusGrowth",
                SettingCategory.PvP, 1.1, 1, 3, "The duel health bonus is multiplied by this every round", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting MinionsFollowOwner = new BoolSetting("summons.followOwner",
                SettingCategory.PvP, true, "Helpers (turrets, drones, summons) move with their owner between the hub, the farming arena and the PvP arena", ImplementationStatus.LogicOnly);
        }

        public static class Bots
        {
            /// <summary>
            /// Each bot gets its own farming arena, so bots count toward the arena limits. The
            /// maximum of 15 is one below MaxParticipants' upper bound.
            /// </summary>
            public static readonly IntSetting Count = new IntSetting("bots.count",
                SettingCategory.Bots, 0, 0, 15, "Bots in the match (each gets its own farming arena)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The description limits difficulty to behaviour. Bot stats are controlled only by the
            /// three percent settings below.
            /// </summary>
            public static readonly EnumSetting<BotDifficulty> Difficulty = new EnumSetting<BotDifficulty>("bots.difficulty",
                SettingCategory.Bots, global::UltimateCombatArena.Core.Bots.BotDifficulty.Normal, "Bot difficulty: reaction, accuracy and decisions (never stats)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// One entry per bot, as Body or Body:Difficulty, separated by commas. The word random
            /// fills a slot randomly, and bots without an entry are random too.
            /// </summary>
            public static readonly TextSetting Lineup = new TextSetting("bots.lineup",
                SettingCategory.Bots, string.Empty, 2000,
                "Bot survivors and difficulties, one entry per bot: Body[:Difficulty], e.g. \"MercBody:Hard, random, EngiBody\"; the rest are random", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting RandomLoadout = new BoolSetting("bots.randomLoadout",
                SettingCategory.Bots, true, "Bots pick random alternative skills", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting MayBet = new BoolSetting("bots.mayBet",
                SettingCategory.Bots, true, "Bots bet on duels they are not in", ImplementationStatus.LogicOnly);
            /// <summary>
            /// With this off, bots stay in the lobby and receive the rewards of a full clear, but
            /// never the first-clear bonus.
            /// </summary>
            public static readonly BoolSetting Farm = new BoolSetting("bots.farm",
                SettingCategory.Bots, true, "Bots play the farming phase (off: they wait in the lobby and get the round's rewards as for a full clear, without the first-clear bonus)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Percent of a player with the same survivor and items, from 10 to 1000. Worked
            /// example: 200 doubles a bot's maximum health.
            /// </summary>
            public static readonly IntSetting HealthPercent = new IntSetting("bots.healthPercent",
                SettingCategory.Bots, 100, 10, 1000, "Bot strength: maximum health, percent of a player with the same survivor and items", ImplementationStatus.LogicOnly);
            public static readonly IntSetting DamagePercent = new IntSetting("bots.damagePercent",
                SettingCategory.Bots, 100, 10, 1000, "Bot strength: damage dealt by bots and their minions, percent of normal", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Covers kill, farm and duel gold, but not bets or starting gold. At 0 a bot earns
            /// nothing from those sources.
            /// </summary>
            public static readonly IntSetting GoldPercent = new IntSetting("bots.goldPercent",
                SettingCategory.Bots, 100, 0, 1000, "Bot strength: gold bots earn from kills, farm and duel rewards, percent of normal (not bets or starting gold)", ImplementationStatus.LogicOnly);

            // Custom difficulty values.
            public static readonly FloatSetting CustomAccuracy = new FloatSetting("bots.custom.accuracy",
                SettingCategory.Bots, 0.65, 0, 1, "Custom difficulty: aim accuracy", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The Custom values are not listed in InGameSettings. Reaction time ranges from 0.03
            /// to 2 seconds.
            /// </summary>
            public static readonly FloatSetting CustomReactionSeconds = new FloatSetting("bots.custom.reactionSeconds",
                SettingCategory.Bots, 0.4, 0.03, 2, "Custom difficulty: reaction time (s)", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting CustomAggression = new FloatSetting("bots.custom.aggression",
                SettingCategory.Bots, 0.55, 0, 1, "Custom difficulty: aggression", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting CustomDodge = new FloatSetting("bots.custom.dodge",
                SettingCategory.Bots, 0.3, 0, 1, "Custom difficulty: dodging incoming attacks", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Sets the pace of the per-decision chances. At the default of 4 decisions per second,
            /// the mistake chance of 0.12 averages about 0.48 mistakes per second.
            /// </summary>
            public static readonly FloatSetting CustomDecisionsPerSecond = new FloatSetting("bots.custom.decisionsPerSecond",
                SettingCategory.Bots, 4.0, 0.5, 20, "Custom difficulty: tactical decisions per second", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting CustomComboUse = new FloatSetting("bots.custom.comboUse",
                SettingCategory.Bots, 0.5, 0, 1, "Custom difficulty: use of skill combinations", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting CustomPrediction = new FloatSetting("bots.custom.prediction",
                SettingCategory.Bots, 0.4, 0, 1, "Custom difficulty: leading moving targets", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting CustomChestQuality = new FloatSetting("bots.custom.chestQuality",
                SettingCategory.Bots, 0.6, 0, 1, "Custom difficulty: quality of chest choices", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting CustomItemQuality = new FloatSetting("bots.custom.itemQuality",
                SettingCategory.Bots, 0.6, 0, 1, "Custom difficulty: quality of item choices", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting CustomEquipmentUse = new FloatSetting("bots.custom.equipmentUse",
                SettingCategory.Bots, 0.6, 0, 1, "Custom difficulty: use of equipment", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting CustomMistakes = new FloatSetting("bots.custom.mistakes",
                SettingCategory.Bots, 0.12, 0, 1, "Custom difficulty: chance of a tactical mistake per decision", ImplementationStatus.LogicOnly);
        }

        /// <summary>
        /// Only this field lives here. Its default is the MediumFlat arena.
        /// </summary>
        public static class PvPArena
        {
            public static readonly EnumSetting<PvpArenaKind> Kind = new EnumSetting<PvpArenaKind>("pvpArena.kind",
                SettingCategory.PvPArena, global::UltimateCombatArena.Core.Arenas.PvpArenaKind.MediumFlat, "Main PvP arena", ImplementationStatus.LogicOnly);
        }

        public static class FarmingArena
        {
            /// <summary>
            /// Measured in metres, from 50 to 120. Every participant's farming arena uses the same
            /// size.
            /// </summary>
            public static readonly IntSetting Size = new IntSetting("farmingArena.size",
                SettingCategory.FarmingArena, 80, 50, 120, "Farming arena size (m), identical for every participant", ImplementationStatus.LogicOnly);
        }

        /// <summary>
        /// Who may bet, limits, the betting window and payouts. Every field is listed.
        /// </summary>
        public static class Betting
        {
            public static readonly BoolSetting Enabled = new BoolSetting("betting.enabled",
                SettingCategory.Betting, true, "Betting", ImplementationStatus.LogicOnly);
            public static readonly IntSetting MinBet = new IntSetting("betting.minBet",
                SettingCategory.Betting, 10, 1, 100000, "Betting", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Based on the bettor's gold when the bet is placed. Worked example: with 400 gold the
            /// largest bet at the default 50 percent is 200, while MinBet keeps the smallest at 10.
            /// </summary>
            public static readonly IntSetting MaxBetPercent = new IntSetting("betting.maxBetPercent",
                SettingCategory.Betting, 50, 1, 100, "Betting: the largest bet, percent of the bettor's gold at the moment of the bet", ImplementationStatus.LogicOnly);
            /// <summary>
            /// At 0, bets close as the duel starts. A positive value keeps them open that many
            /// seconds into the fight.
            /// </summary>
            public static readonly IntSetting WindowSeconds = new IntSetting("betting.windowSeconds",
                SettingCategory.Betting, 0, 0, 120, "Betting: bets open in the lobby and close when the duel starts plus this many seconds of the fight", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Pool is the default. FixedOddsMultiplier applies only in fixed odds mode, where a 50
            /// gold stake at 2.0 returns 100.
            /// </summary>
            public static readonly EnumSetting<BetPayoutMode> PayoutMode = new EnumSetting<BetPayoutMode>("betting.payoutMode",
                SettingCategory.Betting, global::UltimateCombatArena.Core.Betting.BetPayoutMode.Pool, "Betting payouts", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting FixedOddsMultiplier = new FloatSetting("betting.fixedOddsMultiplier",
                SettingCategory.Betting, 2.0, 1, 10, "Betting payouts (fixed odds mode)", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting RefundOnDraw = new BoolSetting("betting.refundOnDraw",
                SettingCategory.Betting, true, "Betting payouts", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Off by default, so the two fighters cannot bet on their own duel.
            /// </summary>
            public static readonly BoolSetting DuelistsMayBet = new BoolSetting("betting.duelistsMayBet",
                SettingCategory.Betting, false, "Betting", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Worked example: a winning 100 gold stake pays at least 110 at the default 1.1. When
            /// the pool is too small, the match covers the difference.
            /// </summary>
            public static readonly FloatSetting PoolMinMultiplier = new FloatSetting("betting.poolMinMultiplier",
                SettingCategory.Betting, 1.1, 1, 10, "Betting payouts (pool mode): a winning bet pays at least the stake times this, the match covers a short pool", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Worked example: with 300 gold bet on the favourite and 120 on the winning underdog,
            /// the difference of 180 at 33.333 percent pays the underdog about 60. At 0 this is
            /// off.
            /// </summary>
            public static readonly FloatSetting LegendaryWinPercent = new FloatSetting("betting.legendaryWinPercent",
                SettingCategory.Betting, 33.333, 0, 100,
                "Legendary win: the duelist with less gold bet on them wins and gets this percent of the difference (0 = off)", ImplementationStatus.LogicOnly);
        }

        /// <summary>
        /// Catch-up gold for the weakest participant after each farming round. Every field is
        /// listed.
        /// </summary>
        public static class Outsider
        {
            public static readonly BoolSetting Enabled = new BoolSetting("outsider.enabled",
                SettingCategory.Outsider, true, "Outsider support after every farming round", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Worked example: with an average strength of 1000, a weakest participant below 800
            /// counts as the outsider at the default 80 percent.
            /// </summary>
            public static readonly IntSetting ThresholdPercent = new IntSetting("outsider.thresholdPercent",
                SettingCategory.Outsider, 80, 10, 100,
                "Outsider: the weakest participant counts when their strength is below this percent of the average", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Worked example: with an average wealth of 1000 and the outsider at 600, the gap of
            /// 400 yields 140 at the default 35 percent.
            /// </summary>
            public static readonly IntSetting GapSharePercent = new IntSetting("outsider.gapSharePercent",
                SettingCategory.Outsider, 35, 0, 100, "Outsider support: percent of the gap between the average wealth and the outsider's", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Sets a floor on the support. Continuing the example, a round worth 800 raises 140 to
            /// 200 at the default 25 percent.
            /// </summary>
            public static readonly IntSetting MinRoundSharePercent = new IntSetting("outsider.minRoundSharePercent",
                SettingCategory.Outsider, 25, 0, 200,
                "Outsider support at least: percent of the round's monster value (its kill gold at the standard rate)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Paid on top of the support. In the example, the outsider winning their duel that
            /// same round adds 100 more at the default 50 percent.
            /// </summary>
            public static readonly IntSetting ComebackPercent = new IntSetting("outsider.comebackPercent",
                SettingCategory.Outsider, 50, 0, 500,
                "Outsider wins their duel in the same round: extra gold, percent of the support (0 = off)", ImplementationStatus.LogicOnly);
        }

        /// <summary>
        /// Survivor and skill bans. All three fields are listed.
        /// </summary>
        public static class Characters
        {
            /// <summary>
            /// Entries are body names. A player who picks a banned survivor is given a random
            /// allowed one instead.
            /// </summary>
            public static readonly TextSetting BannedForPlayers = new TextSetting("characters.bannedForPlayers",
                SettingCategory.Characters, string.Empty, 2000, "Survivors players may not play (body names); a player on one plays a random allowed survivor", ImplementationStatus.LogicOnly);
            public static readonly TextSetting BannedForBots = new TextSetting("characters.bannedForBots",
                SettingCategory.Characters, string.Empty, 2000, "Survivors bots never play (body names)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Entries use the Body.skill format. A banned variant is replaced by the slot's
            /// default, or by the first allowed variant if the default is banned.
            /// </summary>
            public static readonly TextSetting BannedSkills = new TextSetting("characters.bannedSkills",
                SettingCategory.Characters, string.Empty, 4000, "Skill variants nobody may use (Body.skill); a banned skill is replaced by the slot's default or the first allowed variant", ImplementationStatus.LogicOnly);
        }

        /// <summary>
        /// Trophies and ceremony nominations. The main-trophy and many presentation options here
        /// are not listed in InGameSettings.
        /// </summary>
        public static class Awards
        {
            /// <summary>
            /// Only real players earn these. Trophies for a first clear default to 0, so by default
            /// only duel wins give main trophies.
            /// </summary>
            public static readonly IntSetting TrophiesPerDuelWin = new IntSetting("trophies.perDuelWin",
                SettingCategory.Awards, 1, 0, 10, "Main trophies for a won duel (real players only)", ImplementationStatus.LogicOnly);
            public static readonly IntSetting TrophiesPerFirstClear = new IntSetting("trophies.perFirstClear",
                SettingCategory.Awards, 0, 0, 10, "Main trophies for clearing every wave of a round first", ImplementationStatus.LogicOnly);

            public static readonly BoolSetting BonusEnabled = new BoolSetting("awards.bonusEnabled",
                SettingCategory.Awards, true, "Bonus trophies for nominations at the ceremony", ImplementationStatus.LogicOnly);
            /// <summary>
            /// The default of 3 matches the three ids in the default Manual list. Raising Count
            /// under manual selection needs more ids.
            /// </summary>
            public static readonly IntSetting Count = new IntSetting("awards.count",
                SettingCategory.Awards, 3, 1, 25, "How many nominations are awarded", ImplementationStatus.LogicOnly);
            public static readonly EnumSetting<AwardSelectionMode> Selection = new EnumSetting<AwardSelectionMode>("awards.selection",
                SettingCategory.Awards, global::UltimateCombatArena.Core.Endgame.AwardSelectionMode.Manual, "How the nominations are chosen", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Used when Selection is Manual, the default. Entries are comma-separated nomination
            /// ids.
            /// </summary>
            public static readonly TextSetting Manual = new TextSetting("awards.manual",
                SettingCategory.Awards, "goldCollector,damageOverlord,arenaDominator", 2000, "Nominations chosen by hand (ids, comma separated)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Format is id:weight pairs for random selection. Ids with no entry weigh 1.
            /// </summary>
            public static readonly TextSetting Weights = new TextSetting("awards.weights",
                SettingCategory.Awards, string.Empty, 2000, "Weights of the random choice (id:weight, ...; others 1)", ImplementationStatus.LogicOnly);
            public static readonly IntSetting TrophiesPerAward = new IntSetting("awards.trophiesPerAward",
                SettingCategory.Awards, 1, 1, 5, "Trophies per nomination", ImplementationStatus.LogicOnly);
            public static readonly EnumSetting<AwardOrder> Order = new EnumSetting<AwardOrder>("awards.order",
                SettingCategory.Awards, global::UltimateCombatArena.Core.Endgame.AwardOrder.AsSelected, "Order of presentation", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting HideRandom = new BoolSetting("awards.hideRandom",
                SettingCategory.Awards, true, "Random nominations stay hidden until the ceremony", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting EliminatedCompete = new BoolSetting("awards.eliminatedCompete",
                SettingCategory.Awards, true, "Eliminated real players compete for nominations", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting MultipleWins = new BoolSetting("awards.multipleWins",
                SettingCategory.Awards, true, "One player may win several nominations", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Shared is the default, so equal best results all win that nomination.
            /// </summary>
            public static readonly EnumSetting<AwardTieRule> TieRule = new EnumSetting<AwardTieRule>("awards.tieRule",
                SettingCategory.Awards, global::UltimateCombatArena.Core.Endgame.AwardTieRule.Shared, "Equal best results in a nomination", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting Jokes = new BoolSetting("awards.jokes",
                SettingCategory.Awards, true, "Joke nominations can be chosen", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Off by default, so joke trophies do not count toward the champion.
            /// </summary>
            public static readonly BoolSetting JokesCount = new BoolSetting("awards.jokesCount",
                SettingCategory.Awards, false, "Joke trophies count for the champion", ImplementationStatus.LogicOnly);
        }

        /// <summary>
        /// The closing ceremony's flow, look, sound, the cage for the last real player and the free
        /// celebration.
        /// </summary>
        public static class Ceremony
        {
            public static readonly BoolSetting Enabled = new BoolSetting("ceremony.enabled",
                SettingCategory.Ceremony, true, "Final ceremony instead of the plain results screen", ImplementationStatus.LogicOnly);
            public static readonly EnumSetting<DungeonVariant> Hall = new EnumSetting<DungeonVariant>("ceremony.hall",
                SettingCategory.Ceremony, global::UltimateCombatArena.Core.Endgame.DungeonVariant.Dungeon, "Look of the hall", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Trophy is the default rule. The four Hybrid weights below apply only to the hybrid
            /// rule.
            /// </summary>
            public static readonly EnumSetting<ChampionRule> ChampionRule = new EnumSetting<ChampionRule>("ceremony.championRule",
                SettingCategory.Ceremony, global::UltimateCombatArena.Core.Endgame.ChampionRule.Trophy, "Who becomes the champion", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Worked example: a player with 3 main trophies, 1 bonus trophy, 4 duel wins and 2
            /// lives left scores 3×2 + 1×2 + 4×1 + 2×1 = 14 points under the default weights.
            /// </summary>
            public static readonly FloatSetting HybridMainWeight = new FloatSetting("ceremony.hybridMainWeight",
                SettingCategory.Ceremony, 2.0, 0, 10, "Hybrid champion: points per main trophy", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting HybridBonusWeight = new FloatSetting("ceremony.hybridBonusWeight",
                SettingCategory.Ceremony, 2.0, 0, 10, "Hybrid champion: points per bonus trophy", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting HybridWinWeight = new FloatSetting("ceremony.hybridWinWeight",
                SettingCategory.Ceremony, 1.0, 0, 10, "Hybrid champion: points per duel win", ImplementationStatus.LogicOnly);
            public static readonly FloatSetting HybridLivesWeight = new FloatSetting("ceremony.hybridLivesWeight",
                SettingCategory.Ceremony, 1.0, 0, 10, "Hybrid champion: points per life left", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Criteria are applied in the order listed, from main, bonus, wins, gold, survival,
            /// damage and kills. The value is limited to 200.
            /// </summary>
            public static readonly TextSetting Tiebreak = new TextSetting("ceremony.tiebreak",
                SettingCategory.Ceremony, "main,wins,gold,survival", 200, "Order of the tiebreak criteria (main, bonus, wins, gold, survival, damage, kills)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// With the defaults and three nominations, intro, nominations and champion reveal add
            /// up to 16 + 3×5 + 14 = 45 seconds.
            /// </summary>
            public static readonly IntSetting IntroSeconds = new IntSetting("ceremony.introSeconds",
                SettingCategory.Ceremony, 16, 6, 40, "Length of the introduction", ImplementationStatus.LogicOnly);
            public static readonly IntSetting AwardSeconds = new IntSetting("ceremony.awardSeconds",
                SettingCategory.Ceremony, 5, 3, 12, "Length of one nomination", ImplementationStatus.LogicOnly);
            public static readonly IntSetting ChampionSeconds = new IntSetting("ceremony.championSeconds",
                SettingCategory.Ceremony, 14, 6, 30, "Length of the champion's reveal", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Unlike the other ceremony lengths, this one may be 0, which keeps the celebration
            /// going until the host returns.
            /// </summary>
            public static readonly IntSetting CelebrationSeconds = new IntSetting("ceremony.celebrationSeconds",
                SettingCategory.Ceremony, 30, 0, 600, "Length of the celebration (0 = until the host returns)", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting AutoReturn = new BoolSetting("ceremony.autoReturn",
                SettingCategory.Ceremony, true, "Back to the lobby after the results screen by itself", ImplementationStatus.LogicOnly);
            public static readonly IntSetting MusicVolume = new IntSetting("ceremony.musicVolume",
                SettingCategory.Ceremony, 100, 0, 100, "Music volume during the ceremony (% of each player's own)", ImplementationStatus.LogicOnly);
            public static readonly IntSetting EffectsVolume = new IntSetting("ceremony.effectsVolume",
                SettingCategory.Ceremony, 100, 0, 100, "Sound effects volume during the ceremony (% of each player's own)", ImplementationStatus.LogicOnly);
            public static readonly IntSetting Effects = new IntSetting("ceremony.effects",
                SettingCategory.Ceremony, 100, 0, 100, "Intensity of visual effects (particles, flashes)", ImplementationStatus.LogicOnly);
            public static readonly IntSetting Fog = new IntSetting("ceremony.fog",
                SettingCategory.Ceremony, 60, 0, 100, "Intensity of the fog", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting DynamicLights = new BoolSetting("ceremony.dynamicLights",
                SettingCategory.Ceremony, true, "Flickering torches, moving lights and shadows", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting CameraMotion = new BoolSetting("ceremony.cameraMotion",
                SettingCategory.Ceremony, true, "Camera flights (off = still shots)", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting CameraShake = new BoolSetting("ceremony.cameraShake",
                SettingCategory.Ceremony, true, "Camera shake on heavy impacts", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting ShowTrophies = new BoolSetting("ceremony.showTrophies",
                SettingCategory.Ceremony, true, "Trophies flying to the winners and over the heads", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting ShowStats = new BoolSetting("ceremony.showStats",
                SettingCategory.Ceremony, true, "Results (numbers) on the nomination cards and plates", ImplementationStatus.LogicOnly);

            /// <summary>
            /// The prison switches use the prison. key prefix under the Ceremony category. The cage
            /// needs at least PrisonMinPlayers real players, 3 by default.
            /// </summary>
            public static readonly BoolSetting PrisonEnabled = new BoolSetting("prison.enabled",
                SettingCategory.Ceremony, true, "Cage for the last real player", ImplementationStatus.LogicOnly);
            public static readonly EnumSetting<PrisonStyle> PrisonStyle = new EnumSetting<PrisonStyle>("prison.style",
                SettingCategory.Ceremony, global::UltimateCombatArena.Core.Endgame.PrisonStyle.Hanging, "Hanging or standing cage", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Ranges from 5 to 300 seconds. PrisonAutoRelease decides whether the cage then opens
            /// by itself.
            /// </summary>
            public static readonly IntSetting PrisonSeconds = new IntSetting("prison.seconds",
                SettingCategory.Ceremony, 20, 5, 300, "How long the last place stays locked in", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting PrisonAutoRelease = new BoolSetting("prison.autoRelease",
                SettingCategory.Ceremony, true, "The cage opens by itself after that time", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting PrisonBarsHittable = new BoolSetting("prison.barsHittable",
                SettingCategory.Ceremony, true, "Shots hit the bars (they never break)", ImplementationStatus.LogicOnly);
            /// <summary>
            /// Replaces the cage with a plain pedestal, and is off by default.
            /// </summary>
            public static readonly BoolSetting PrisonAsPedestal = new BoolSetting("prison.asPedestal",
                SettingCategory.Ceremony, false, "A plain pedestal instead of the cage", ImplementationStatus.LogicOnly);
            public static readonly IntSetting PrisonMinPlayers = new IntSetting("prison.minPlayers",
                SettingCategory.Ceremony, 3, 2, 16, "Real players needed for the cage", ImplementationStatus.LogicOnly);
            /// <summary>
            /// FriendlyChaos is the default. FreeMovement, Abilities and Minions further shape the
            /// celebration.
            /// </summary>
            public static readonly EnumSetting<CelebrationMode> CelebrationMode = new EnumSetting<CelebrationMode>("ceremony.celebrationMode",
                SettingCategory.Ceremony, global::UltimateCombatArena.Core.Endgame.CelebrationMode.FriendlyChaos, "Fights during the celebration", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting FreeMovement = new BoolSetting("ceremony.freeMovement",
                SettingCategory.Ceremony, true, "Free movement during the celebration", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting Abilities = new BoolSetting("ceremony.abilities",
                SettingCategory.Ceremony, true, "Abilities during the celebration", ImplementationStatus.LogicOnly);
            public static readonly BoolSetting Minions = new BoolSetting("ceremony.minions",
                SettingCategory.Ceremony, true, "Turrets, drones and summons come to the dungeon", ImplementationStatus.LogicOnly);
        }
    }
}
