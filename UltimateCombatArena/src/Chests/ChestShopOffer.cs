/*
 * Bundles one chest type's rules and pool at a given round into a read-only shop view. Price and
 * effective chances are computed once in the constructor, and availability and the coloured odds
 * line are derived from them without drawing anything.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UltimateCombatArena.Core.Chests;

namespace UltimateCombatArena.Chests
{
    /// <summary>The shop's offer of a chest at the current round: the fitted rules, the
    /// built pool, the price and the effective chances (empty categories are
    /// redistributed). This is the local view -- nothing is rolled here.</summary>
    internal sealed class ChestShopOffer
    {
        /// <summary>
        /// Every value is fixed at construction, so a new round needs a new instance to change the
        /// price or availability.
        /// </summary>
        public ChestShopOffer(ChestRules rules, DropPool pool, int round)
        {
            Rules = rules;
            Pool = pool;
            Price = ChestPricing.GetPrice(rules, round);
            Chances = ChestRulesValidator.EffectiveChances(rules, pool);
            Round = round;
        }

        public ChestRules Rules { get; }
        public DropPool Pool { get; }
        public int Price { get; }
        public int Round { get; }
        public IReadOnlyDictionary<DropCategory, double> Chances { get; }

        /// <summary>Enabled, round-restricted and with anything to offer.</summary>
        public bool Available => Rules.Enabled && Round >= Rules.MinRound && Chances.Values.Any(c => c > 0);

        /// <summary>"55% · 25% · 15% · 5%" -- the banner's odds line, each chance in its rarity colour.</summary>
        public string ChancesText
        {
            get
            {
                var builder = new StringBuilder();
                // Categories with a zero chance are skipped, so they get neither an entry nor a
                // separator.
                foreach (var chance in Chances.Where(c => c.Value > 0))
                {
                    // The grey dot is appended only before the second and later entries, so the
                    // line never starts with a separator.
                    if (builder.Length > 0) builder.Append(" <color=#7d7d7d>·</color> ");
                    // A chance under 10 with a fraction keeps one decimal, so 2.5 prints as "2.5";
                    // any other chance is rounded to a whole number, so 33.3 prints as "33".
                    builder.Append("<color=#").Append(RarityColors.Hex(chance.Key)).Append('>')
                        .Append(chance.Value.ToString(chance.Value < 10 && chance.Value % 1 != 0 ? "0.#" : "0",
                            System.Globalization.CultureInfo.InvariantCulture)).Append("%</color>");
                }
                return builder.ToString();
            }
        }
    }
}
