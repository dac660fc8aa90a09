/*
 * Holds the award catalogue: the built-in award definitions, built once, plus any extension awards
 * added at run time, all looked up by a case-insensitive id. `Find` is the single lookup used by
 * parsing, registration and the resolver, so an id is known only if `Find` returns a definition.
 * The two parsers turn the administrator's free-text settings into canonical ids or id-to-weight
 * maps, and silently drop anything unknown or malformed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UltimateCombatArena.Core.Endgame.Statistics;

namespace UltimateCombatArena.Core.Endgame.Awards;

/// <summary>
/// The award catalogue: combat, farming, economy, survival, extra and joke awards, scored over the
/// participants' statistics.
/// Extensions may add awards through <see cref="Register"/>, sharing the same selector, displays and
/// configuration — an award is only a definition, never special-cased code.
/// </summary>
public static class AwardCatalog
{
    /// <summary>
    /// Process-wide and shared by every caller; it only grows through `Register` and is emptied
    /// only by `ClearRegisteredForTests`.
    /// </summary>
    static readonly List<AwardDefinition> Registered = new List<AwardDefinition>();

    /// <summary>
    /// Built once when the class is first used, so the built-in awards are the same for the life of
    /// the process.
    /// </summary>
    static readonly List<AwardDefinition> BuiltIn = BuildBuiltIn();

    /// <summary>
    /// Builds a new list on every read, with the built-ins first and then the registered awards in
    /// the order they were registered.
    /// </summary>
    public static IReadOnlyList<AwardDefinition> All => BuiltIn.Concat(Registered).ToList();

    /// <summary>The standard roll's classics.</summary>
    public static readonly IReadOnlyList<string> StandardIds = new[] { "goldCollector", "damageOverlord", "arenaDominator" };

    static double? Stat(StatLine s, StatKind kind) => s[kind];

    /// <summary>
    /// Each `Add` call creates one definition, and `++n` gives each one a 1-based sequence number
    /// in the order it is declared here.
    /// </summary>
    static List<AwardDefinition> BuildBuiltIn()
    {
        var list = new List<AwardDefinition>();
        int n = 0;

        void Add(string id, AwardCategory c, Func<StatLine, double?> score, bool higher, double min, double? solo,
            AwardValueFormat f, string sound) =>
            list.Add(new AwardDefinition(id, ++n, c, score, higher, min, solo, f, sound));

        // Combat.
        Add("arenaDominator", AwardCategory.Combat, s => Stat(s, StatKind.DuelWins), true, 1, 3, AwardValueFormat.Integer, "Play_UI_achievementUnlock_enhanced"); // winner: three victories
        Add("damageOverlord", AwardCategory.Combat, s => Stat(s, StatKind.DamageDealt), true, 1, 25_000, AwardValueFormat.Integer, "Play_UI_item_land_tier3");       // damage: 25k
        Add("playerSlayer", AwardCategory.Combat, s => Stat(s, StatKind.DamageToParticipants), true, 1, 8000, AwardValueFormat.Integer, "Play_UI_item_land_tier3");  // pvp damage: 8k
        // The nullable comparison is false when `DuelsPlayed` is missing, so the score is null and
        // the player is not a candidate; at least two duels are needed before the clean-win share
        // is scored at all.
        Add("untouchable", AwardCategory.Combat, s => s[StatKind.DuelsPlayed] >= 2 ? s.CleanWinShare : null, true, 0.01, 0.5, AwardValueFormat.Percent, "Play_UI_shrineActivate"); // clean wins: at least half
        Add("winStreak", AwardCategory.Combat, s => Stat(s, StatKind.BestWinStreak), true, 2, 3, AwardValueFormat.Integer, "Play_UI_achievementUnlock_enhanced"); // win streak: three in a row

        // Farming.
        Add("monsterSlayer", AwardCategory.Farming, s => Stat(s, StatKind.MonsterKills), true, 1, 120, AwardValueFormat.Integer, "Play_UI_item_land_tier3"); // monsters killed: 120
        Add("eliteHunter", AwardCategory.Farming, s => Stat(s, StatKind.EliteKills), true, 1, 15, AwardValueFormat.Integer, "Play_UI_item_land_tier3");        // elites killed: 15
        Add("bossDestroyer", AwardCategory.Farming, s => Stat(s, StatKind.BossKills), true, 1, 2, AwardValueFormat.Integer, "Play_UI_item_land_tier3");         // bosses killed: two
        Add("waveMaster", AwardCategory.Farming, s => Stat(s, StatKind.WavesCleared), true, 1, 9, AwardValueFormat.Integer, "Play_UI_shrineActivate");            // waves completed: nine
        // Passes false for the higher flag, so a smaller average wave time is the better score
        // here. Players with fewer than three waves cleared, or no wave count, get no score.
        Add("speedFarmer", AwardCategory.Farming, s => s[StatKind.WavesCleared] >= 3 ? s.AverageWaveSeconds : null, false, 600, 25, AwardValueFormat.Seconds, "Play_UI_shrineActivate"); // average wave time: at most 600 s, solo 25 s

        // Economy.
        Add("goldCollector", AwardCategory.Economy, s => Stat(s, StatKind.GoldEarned), true, 1, 2_000, AwardValueFormat.Integer, "Play_UI_coin"); // gold ever gained: 2000
        Add("bigSpender", AwardCategory.Economy, s => Stat(s, StatKind.GoldSpent), true, 1, 1_500, AwardValueFormat.Integer, "Play_UI_coin");       // gold spent: 1500
        Add("treasureHunter", AwardCategory.Economy, s => Stat(s, StatKind.ChestsOpened), true, 1, 8, AwardValueFormat.Integer, "Play_UI_coin");      // chests opened: eight
        Add("legendaryCollector", AwardCategory.Economy, s => Stat(s, StatKind.ItemsRed), true, 1, 2, AwardValueFormat.Integer, "Play_UI_item_land_tier3");   // Red items: two
        Add("fortunesFavorite", AwardCategory.Economy, s => s[StatKind.ChestLuckSamples] >= 3 ? s.AverageLuck : null, true, 0.01, 0.25, AwardValueFormat.Decimal, "Play_UI_coin"); // chest luck: at least a quarter

        // Survival.
        Add("immortal", AwardCategory.Survival, s => s[StatKind.RoundsPlayed] + s[StatKind.DuelsPlayed] >= 3 ? s.DeathRate : null, false, 1, 0, AwardValueFormat.Decimal, "Play_UI_shrineActivate"); // death rate: 0
        Add("ironWall", AwardCategory.Survival, s => Stat(s, StatKind.DamagePrevented), true, 1, 6_000, AwardValueFormat.Integer, "Play_UI_item_land_tier3"); // damage prevented: 6k
        Add("healingMachine", AwardCategory.Survival, s => Stat(s, StatKind.Healing), true, 1, 8_000, AwardValueFormat.Integer, "Play_UI_shrineActivate");   // healing done: 8k
        Add("lastStand", AwardCategory.Survival, s => Stat(s, StatKind.LowHealthWins), true, 1, 1, AwardValueFormat.Integer, "Play_UI_achievementUnlock_enhanced"); // comebacks: one

        // Extra.
        Add("comebackKing", AwardCategory.Extra, s => s[StatKind.RankImprovement] + 0.01 * s[StatKind.BrokenLossStreak], true, 1, default, AwardValueFormat.Integer, "Play_UI_achievementUnlock_enhanced"); // rank comeback, then losing streaks broken
        Add("armyCommander", AwardCategory.Extra, s => Stat(s, StatKind.MinionDamage), true, 1, 5000, AwardValueFormat.Integer, "Play_UI_item_land_tier3");      // minion damage: 5k
        Add("abilityMaster", AwardCategory.Extra, s => Stat(s, StatKind.EffectiveAbilityUses), true, 10, 100, AwardValueFormat.Integer, "Play_UI_shrineActivate"); // ability uses: 100
        Add("speedDemon", AwardCategory.Extra, s => Stat(s, StatKind.Distance), true, 100, 5000, AwardValueFormat.Metres, "Play_UI_shrineActivate");               // distance: 5000 m

        // Jokes.
        Add("punchingBag", AwardCategory.Joke, s => Stat(s, StatKind.DamageTaken), true, 1, 20_000, AwardValueFormat.Integer, "Play_UI_insufficient_funds"); // damage taken: 20k
        Add("certifiedLoser", AwardCategory.Joke, s => Stat(s, StatKind.DuelLosses), true, 1, 3, AwardValueFormat.Integer, "Play_UI_insufficient_funds");       // duel losses: three

        return list;
    }

    /// <summary>
    /// The id is trimmed and compared ignoring case, and the first match wins. A null id matches
    /// nothing and returns null. Callers get the definition's own id casing back through `Id`.
    /// </summary>
    public static AwardDefinition Find(string id) =>
        All.FirstOrDefault(a => string.Equals(a.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Registers an extension award; shared selection, display and configuration (by id).</summary>
    public static void Register(AwardDefinition award)
    {
        // The check spans both built-in and registered awards, ignoring case, so an extension
        // cannot shadow a built-in id with a different casing.
        if (All.Any(a => string.Equals(a.Id, award.Id, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"Award '{award.Id}' is already registered.");

        Registered.Add(award);
    }

    internal static void ClearRegisteredForTests() => Registered.Clear();

    /// <summary>Parses a comma-separated id list, keeping only known awards.</summary>
    public static IReadOnlyList<string> ParseIds(string text)
    {
        var known = new List<string>();
        // Entries may be separated by commas, semicolons or newlines. Blank entries are removed,
        // and `Find` trims the surrounding spaces. The result keeps the order of first appearance,
        // uses canonical ids and has no duplicates; for example, " DamageOverlord
        // ,goldcollector;damageOverlord,foo" yields damageOverlord, goldCollector.
        foreach (string part in (text ?? string.Empty).Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var award = Find(part);
            if (award != null && !known.Contains(award.Id))
                known.Add(award.Id);
        }

        return known;
    }

    /// <summary>Award weights: "id:weight" pairs for known awards with finite, non-negative weights.</summary>
    public static IReadOnlyDictionary<string, double> ParseWeights(string text)
    {
        var weights = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (string part in (text ?? string.Empty).Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits on the first colon. A part with no colon, or one that starts with a colon,
            // has no usable id and is skipped.
            int colon = part.IndexOf(':');
            if (colon <= 0)
                continue;

            var award = Find(part.Substring(0, colon));
            // The weight is parsed with the invariant culture. NaN fails the `>= 0` test and
            // infinity is rejected, so only finite, non-negative weights are kept. A later entry
            // for the same award overwrites an earlier one. For example, "arenaDominator:2,
            // goldcollector : 0.5,bad:1,untouchable:-1" gives arenaDominator 2 and goldCollector
            // 0.5.
            if (award != null && double.TryParse(part.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double w)
                && w >= 0 && !double.IsInfinity(w))
                weights[award.Id] = w;
        }

        return weights;
    }
}
