/*
 * Splits the intro, award, champion and podium phases into beats at fixed fractions of each
 * phase's length. Each caller passes in the phase's progress, often from Fraction, and gets back
 * the current beat and how far into that beat it is. Each array lists beat boundaries from 0 to 1,
 * so beat i covers bounds[i] to bounds[i+1]. The casts require each beat enum to list its beats in
 * array order starting at 0, with one fewer value than its array has entries.
 */
using System;
using UltimateCombatArena.Core.Endgame.Awards;

namespace UltimateCombatArena.Core.Endgame.Ceremony
{
    /// <summary>
    /// The ceremony's beats: the intro, award, champion and podium
    /// phases split at fixed fractions of their length.
    /// </summary>
    public static class CeremonyBeats
    {
        static readonly double[] Intro = { 0, 0.08, 0.25, 0.48, 0.58, 0.70, 0.86, 1.00 };
        static readonly double[] Award = { 0, 0.18, 0.40, 0.55, 0.78, 1.00 };
        static readonly double[] Champion = { 0, 0.10, 0.25, 0.42, 0.58, 0.72, 1.00 };
        static readonly double[] PodiumWithCage = { 0, 0.42, 0.55, 0.78, 1.00 };

        public static (IntroBeat Beat, double Local) IntroAt(double fraction)
        {
            var (i, local) = At(fraction, Intro);
            return ((IntroBeat)i, local);
        }

        public static (AwardBeat Beat, double Local) AwardAt(double fraction)
        {
            var (i, local) = At(fraction, Award);
            return ((AwardBeat)i, local);
        }

        public static (ChampionBeat Beat, double Local) ChampionAt(double fraction)
        {
            var (i, local) = At(fraction, Champion);
            return ((ChampionBeat)i, local);
        }

        public static (PodiumBeat Beat, double Local) PodiumAt(double fraction, bool cage)
        {
            // Without a cage verdict, the podium phase is a single beat whose local progress is
            // the phase fraction itself.
            if (!cage) return (PodiumBeat.Podium, Clamp01(fraction));
            var (i, local) = At(fraction, PodiumWithCage);
            return ((PodiumBeat)i, local);
        }

        /// <summary>The phase's progress from its remaining time: 0 at the
        /// first frame, 1 at the expiry.</summary>
        public static double Fraction(double duration, double remaining)
        {
            // For example, with a duration of 8 and 6 remaining, the result is 0.25. A phase with
            // no length counts as finished.
            return duration <= 0 ? 1 : Clamp01((duration - Math.Max(0, remaining)) / duration);
        }

        /// <summary>
        /// Returns the phase fraction at which the beat begins.
        /// </summary>
        public static double StartOf(IntroBeat beat) { return Intro[(int)beat]; }
        public static double StartOf(AwardBeat beat) { return Award[(int)beat]; }
        public static double StartOf(ChampionBeat beat) { return Champion[(int)beat]; }

        static (int Index, double Local) At(double fraction, double[] bounds)
        {
            double f = Clamp01(fraction);
            // The last beat's index. It also catches f == 1, which is not below any upper bound.
            int last = bounds.Length - 2;
            for (int i = 0; i <= last; i++)
            {
                // For example, 0.5 in the award bounds falls in [0.40, 0.55), so the beat is 2
                // with local (0.5 − 0.40) / 0.15 ≈ 0.67.
                if (f < bounds[i + 1] || i == last)
                {
                    double len = bounds[i + 1] - bounds[i];
                    return (i, len <= 0 ? 1 : Clamp01((f - bounds[i]) / len));
                }
            }
            return (last, 1);
        }

        static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
    }
}
