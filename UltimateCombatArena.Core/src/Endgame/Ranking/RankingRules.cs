/*
 * Holds the champion rule, the hybrid weights, the tie-break order and whether joke awards count.
 * Values come either from the built-in defaults or all at once from settings through From.
 * ParseTiebreak turns a separated list of criterion names into an ordered list with no duplicates.
 * Survival is always included, and it is appended at the end when not named.
 */
using System;
using System.Collections.Generic;
using UltimateCombatArena.Core.Configuration;

namespace UltimateCombatArena.Core.Endgame.Ranking
{
    public sealed class RankingRules
    {
        public ChampionRule Rule { get; set; }

        /// <summary>
        /// These defaults apply only when the object is built directly; From replaces every one of
        /// them.
        /// </summary>
        public double HybridMainWeight { get; set; } = 2;

        public double HybridBonusWeight { get; set; } = 2;

        public double HybridWinWeight { get; set; } = 1;

        public double HybridLivesWeight { get; set; } = 1;

        /// <remarks>Survival rank is appended, since a round finish is always decisive.</remarks>
        public IReadOnlyList<TiebreakCriterion> Tiebreak { get; set; } = ParseTiebreak(null);

        public bool JokesCount { get; set; }

        /// <summary>
        /// Every property is read from the store; none falls back to the defaults declared above.
        /// </summary>
        public static RankingRules From(SettingsStore settings)
            => new RankingRules
            {
                Rule = settings.Get<ChampionRule>(UcaSettings.Ceremony.ChampionRule),
                HybridMainWeight = settings.Get<double>(UcaSettings.Ceremony.HybridMainWeight),
                HybridBonusWeight = settings.Get<double>(UcaSettings.Ceremony.HybridBonusWeight),
                HybridWinWeight = settings.Get<double>(UcaSettings.Ceremony.HybridWinWeight),
                HybridLivesWeight = settings.Get<double>(UcaSettings.Ceremony.HybridLivesWeight),
                Tiebreak = ParseTiebreak(settings.Get<string>(UcaSettings.Ceremony.Tiebreak)),
                JokesCount = settings.Get<bool>(UcaSettings.Awards.JokesCount)
            };

        /// <remarks>
        /// <see cref="TiebreakCriterion.Survival"/> is appended if absent,
        /// because a round is finished the moment survival rank is decided and
        /// a tie-break that stopped short would contradict that. Unknown
        /// tokens are ignored, so a stale value in
        /// <c>uca.tiebreak</c> cannot break the ranking.
        /// </remarks>
        public static IReadOnlyList<TiebreakCriterion> ParseTiebreak(string? text)
        {
            var list = new List<TiebreakCriterion>();
            // Tokens may be separated by commas, semicolons or spaces, and empty entries are
            // dropped. Null text gives no tokens.
            foreach (var raw in (text ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Enum.TryParse<TiebreakCriterion>(raw.Trim(), ignoreCase: true, out var criterion)) continue;
                // Enum.TryParse also accepts numeric strings. IsDefined drops undefined numbers,
                // and the int.TryParse check below drops defined ones too, so only criterion names
                // get through.
                if (!Enum.IsDefined(typeof(TiebreakCriterion), criterion)) continue;
                if (int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out _)) continue;
                // Only the first occurrence is kept, so a repeated name keeps its first position.
                if (!list.Contains(criterion)) list.Add(criterion);
            }

            // Example: an empty string yields Main, Wins, Gold, Survival, and "gold;wins gold"
            // yields Gold, Wins, Survival. A Survival named earlier in the text stays in its
            // place.
            if (list.Count == 0)
                list.AddRange(new[] { TiebreakCriterion.Main, TiebreakCriterion.Wins, TiebreakCriterion.Gold });

            if (!list.Contains(TiebreakCriterion.Survival))
                list.Add(TiebreakCriterion.Survival);

            return list;
        }
    }
}
