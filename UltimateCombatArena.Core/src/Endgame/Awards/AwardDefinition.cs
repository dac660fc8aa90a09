/*
 * Defines a single award: how it scores a player's stat line, which direction counts as better,
 * its minimum and an optional solo threshold. The constructor rejects unusable ids and a missing
 * scoring function. The comparison helpers use small tolerances, so values that differ only by
 * floating-point rounding still qualify and count as tied.
 */
using System;
using UltimateCombatArena.Core.Endgame.Statistics;

namespace UltimateCombatArena.Core.Endgame.Awards
{
    public sealed class AwardDefinition
    {
        public AwardDefinition(string id, int number, AwardCategory category,
            Func<StatLine, double?> score, bool higherIsBetter, double minimum,
            double? soloThreshold, AwardValueFormat format, string sound)
        {
            // Ids may not be blank and may not contain commas, colons or spaces.
            if (string.IsNullOrWhiteSpace(id) || id.IndexOfAny(new[] { ',', ':', ' ' }) >= 0)
                throw new ArgumentException("Invalid award id '" + id + "'.");
            Id = id;
            Number = number;
            Category = category;
            Score = score ?? throw new ArgumentNullException("score");
            HigherIsBetter = higherIsBetter;
            Minimum = minimum;
            SoloThreshold = soloThreshold;
            Format = format;
            Sound = sound;
        }

        public string Id { get; }
        public int Number { get; }
        public AwardCategory Category { get; }
        public Func<StatLine, double?> Score { get; }
        public bool HigherIsBetter { get; }
        public double Minimum { get; }
        public double? SoloThreshold { get; }
        public AwardValueFormat Format { get; }
        /// <summary>The catalogue's own sound id.</summary>
        public string Sound { get; }
        public bool IsJoke { get { return Category == AwardCategory.Joke; } }

        /// <summary>The interface's key: the upper-case id behind the
        /// UCA_AWARD_ prefix.</summary>
        public string Token { get { return "UCA_AWARD_" + Id.ToUpperInvariant(); } }

        public bool Qualifies(double value)
        {
            // A fixed tolerance of 1e-9 lets a value that misses the minimum only through rounding
            // still qualify. For example, with a minimum of 3, the value 2.9999999999 qualifies.
            return HigherIsBetter ? value >= Minimum - 1e-9 : value <= Minimum + 1e-9;
        }

        public bool ReachesSolo(double value)
        {
            // Always false when the award has no solo threshold.
            return SoloThreshold != null && (HigherIsBetter
                ? value >= SoloThreshold.Value - 1e-9
                : value <= SoloThreshold.Value + 1e-9);
        }

        public bool Better(double a, double b)
        {
            double eps = Epsilon(a, b);
            // The comparison is strict, so values within the tolerance are never "better". That
            // way ties go to Equal rather than to either side.
            return HigherIsBetter ? a > b + eps : a < b - eps;
        }

        public bool Equal(double a, double b)
        {
            return Math.Abs(a - b) <= Epsilon(a, b);
        }

        static double Epsilon(double a, double b)
        {
            // The tolerance scales with the larger magnitude. For example, at 1000 it is 1e-6, so
            // 1000 and 1000.0000001 count as equal.
            return 1e-9 * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
        }

        public override string ToString()
        {
            return Id;
        }
    }
}
