/*
 * Builds the player-facing text for the arena's award ceremony, with each stateless helper turning
 * one raw value into a string. Most helpers build a localization key from a fixed prefix and an
 * upper-cased id or enum name, then look it up through Language, so language-file keys must use
 * that upper-case form. Number supplies the digit grouping, Value reuses it for plain and metre
 * values, and AwardResult feeds Value into a per-award template.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UltimateCombatArena.Core.Endgame.Awards;
using UltimateCombatArena.Core.Endgame.Ceremony;
using UltimateCombatArena.Core.Players;
using RoR2;

namespace UltimateCombatArena.UI
{
    internal static class CeremonyText
    {
        /// <summary>
        /// Locale-independent integer grouping. <c>N0</c> groups by the
        /// process culture, so the invariant culture is used and its comma is
        /// replaced by a NARROW NO-BREAK SPACE, never a comma.
        /// </summary>
        public static string Number(double value)
        {
            // Math.Round defaults to banker's rounding, so 2.5 gives 2 but 3.5 gives 4. As an
            // example, 1234567.5 becomes 1234568, which formats as 1,234,568 and then has each
            // comma swapped for the narrow space.
            return System.Math.Round(value).ToString("N0", CultureInfo.InvariantCulture).Replace(",", "\u202F");
        }

        /// <summary>
        /// A null definition falls back to Integer, i.e. grouped whole numbers. Percent expects a
        /// fraction, so 0.456 becomes 46. Decimal is the only format with no unit key.
        /// </summary>
        public static string Value(AwardDefinition def, double value) => (def?.Format ?? AwardValueFormat.Integer) switch
        {
            AwardValueFormat.Seconds => Language.GetStringFormatted("UCA_UNIT_SECONDS", value.ToString("0.0", CultureInfo.InvariantCulture)),
            AwardValueFormat.Percent => Language.GetStringFormatted("UCA_UNIT_PERCENT", System.Math.Round(value * 100d).ToString(CultureInfo.InvariantCulture)),
            AwardValueFormat.Metres => Language.GetStringFormatted("UCA_UNIT_METRES", Number(value)),
            AwardValueFormat.Decimal => value.ToString("0.00", CultureInfo.InvariantCulture),
            _ => Number(value),
        };

        /// <summary>
        /// Upper-casing the id lets any casing hit the same key, but a null id throws.
        /// </summary>
        public static string AwardName(string id) => Language.GetString($"UCA_AWARD_{id.ToUpperInvariant()}_NAME");

        public static string AwardDescription(string id) => Language.GetString($"UCA_AWARD_{id.ToUpperInvariant()}_DESC");

        /// <summary>The award's result line, blank without a value.</summary>
        public static string AwardResult(AwardResult award, AwardDefinition def)
        {
            // Returning empty here avoids looking up a value template with nothing to fill it.
            if (award.Value is null)
            {
                return string.Empty;
            }
            return Language.GetStringFormatted($"UCA_AWARD_{award.AwardId.ToUpperInvariant()}_VALUE", Value(def, award.Value.Value));
        }

        public static string Category(AwardCategory category) => Language.GetString($"UCA_CER_CATEGORY_{category.ToString().ToUpperInvariant()}");

        /// <summary>
        /// The players behind a list of ids, resolved against the outcome, so
        /// names are shown rather than bare ids ("?" when unknown). Joined by
        /// the translated conjunction.
        /// </summary>
        public static string Names(CeremonyOutcome outcome, IEnumerable<ParticipantId> ids)
        {
            // The conjunction goes between every adjacent pair. Duplicate ids repeat, and empty
            // ids yield an empty string.
            return string.Join(
                Language.GetString("UCA_CER_AND"),
                ids.Select(id => outcome.Of(id)?.Name ?? "?"));
        }

        /// <summary>
        /// Match length as m:ss, rounding up to whole seconds.
        /// </summary>
        public static string Time(double seconds)
        {
            // Max clamps negative input to 0:00. For example, 125.2 rounds up to 126, which gives
            // 2:06. Minutes are not capped, so 3600 shows as 60:00.
            int whole = System.Math.Max(0, (int)System.Math.Ceiling(seconds));
            return $"{whole / 60}:{whole % 60:00}";
        }

        /// <summary>The local phrase for why a player was skipped for an award.</summary>
        public static string Skipped(AwardSkipReason reason) => Language.GetString($"UCA_RES_SKIPPED_{reason.ToString().ToUpperInvariant()}");

        /// <summary>
        /// Any enum value as its localized display word.
        /// </summary>
        public static string Enum<T>(T value) where T : struct, System.Enum
        {
            // The key pairs the enum type's own name with the member name, so the same member name
            // in different enums maps to different keys.
            return Language.GetString($"UCA_ENUM_{typeof(T).Name.ToUpperInvariant()}_{value.ToString().ToUpperInvariant()}");
        }
    }
}
