/*
 * Turns a difficulty level into the numbers the bot code reads. For builds a fresh preset for each
 * level. From does the same unless the level is Custom, in which case every value comes from the
 * settings store. Two values are derived on read: AimErrorDegrees scales the 14-degree maximum by
 * missing accuracy (0.65 gives 4.9 degrees), and DecisionInterval inverts the decision rate.
 * Clamp01 is shared with BotTactics, which clamps Aggression before scoring.
 */
using System;
using UltimateCombatArena.Core.Configuration;

namespace UltimateCombatArena.Core.Bots
{
    /// <summary>
    /// Everything a difficulty level changes, as numbers the bot actually reads.
    /// </summary>
    public sealed class BotTuning
    {
        /// <summary>Degrees of aim error the mind injects at zero accuracy.</summary>
        public const double MaxAimErrorDegrees = 14.0;

        /// <summary>0 = spins blindly, 1 = snaps onto the target. Scales the injected error.</summary>
        public double Accuracy { get; set; }

        /// <summary>Seconds before the bot reacts to a new target. Reactions are never instant.</summary>
        public double ReactionSeconds { get; set; }

        /// <summary>0 = passive, 1 = presses the attack. Biases engagement scoring.</summary>
        public double Aggression { get; set; }

        /// <summary>Reflexes: how readily dodge/escape actives fire against incoming danger.</summary>
        public double Dodge { get; set; }

        /// <summary>Intel refreshes per second. Lower = the body acts on stale information.</summary>
        public double DecisionsPerSecond { get; set; }

        /// <summary>How readily skills chain (a movement skill into a burst).</summary>
        public double ComboUse { get; set; }

        /// <summary>Intercepting a moving target instead of aiming where it is standing.</summary>
        public double Prediction { get; set; }

        /// <summary>How choosy the chest decider is, [0, 1].</summary>
        public double ChestQuality { get; set; }

        /// <summary>Item choice, [0, 1].</summary>
        public double ItemQuality { get; set; }

        /// <summary>Equipment use, [0, 1].</summary>
        public double EquipmentUse { get; set; }

        /// <summary>Deliberate mistakes, [0, 0.3].</summary>
        public double Mistakes { get; set; }

        /// <summary>Derived from Accuracy.</summary>
        public double AimErrorDegrees => (1.0 - Clamp01(Accuracy)) * MaxAimErrorDegrees;

        /// <summary>
        /// The 0.5 floor caps the interval at 2 s, including for zero or negative rates. 4
        /// decisions per second gives 0.25 s.
        /// </summary>
        public double DecisionInterval => 1.0 / Math.Max(0.5, DecisionsPerSecond);

        /// <summary>The built-in level presets. Custom uses From.</summary>
        public static BotTuning For(BotDifficulty difficulty)
        {
            // Every call returns a new instance, so changing one caller's tuning leaves the others
            // alone. Custom, and any value without its own arm, gets the middle preset from the
            // discard arm. Values rise from Easy through the default to Nightmare, except
            // ReactionSeconds and Mistakes, which fall.
            return difficulty switch
            {
                BotDifficulty.Easy => new BotTuning
                {
                    Accuracy = 0.45, ReactionSeconds = 0.60, Aggression = 0.40, Dodge = 0.10,
                    DecisionsPerSecond = 2.0, ComboUse = 0.20, Prediction = 0.0,
                    ChestQuality = 0.30, ItemQuality = 0.30, EquipmentUse = 0.30, Mistakes = 0.25,
                },
                BotDifficulty.Hard => new BotTuning
                {
                    Accuracy = 0.80, ReactionSeconds = 0.25, Aggression = 0.65, Dodge = 0.55,
                    DecisionsPerSecond = 6.0, ComboUse = 0.75, Prediction = 0.70,
                    ChestQuality = 0.80, ItemQuality = 0.80, EquipmentUse = 0.80, Mistakes = 0.06,
                },
                BotDifficulty.Expert => new BotTuning
                {
                    Accuracy = 0.90, ReactionSeconds = 0.15, Aggression = 0.70, Dodge = 0.75,
                    DecisionsPerSecond = 8.0, ComboUse = 0.90, Prediction = 0.90,
                    ChestQuality = 0.90, ItemQuality = 0.90, EquipmentUse = 0.90, Mistakes = 0.03,
                },
                BotDifficulty.Nightmare => new BotTuning
                {
                    Accuracy = 0.97, ReactionSeconds = 0.08, Aggression = 0.75, Dodge = 0.90,
                    DecisionsPerSecond = 10.0, ComboUse = 1.00, Prediction = 1.00,
                    ChestQuality = 1.00, ItemQuality = 1.00, EquipmentUse = 1.00, Mistakes = 0.0,
                },
                _ => new BotTuning
                {
                    Accuracy = 0.65, ReactionSeconds = 0.40, Aggression = 0.55, Dodge = 0.30,
                    DecisionsPerSecond = 4.0, ComboUse = 0.50, Prediction = 0.40,
                    ChestQuality = 0.60, ItemQuality = 0.60, EquipmentUse = 0.60, Mistakes = 0.12,
                },
            };
        }

        /// <summary>
        /// Settings are only read for Custom; any other level ignores the store.
        /// </summary>
        public static BotTuning From(BotDifficulty difficulty, SettingsStore settings)
        {
            if (difficulty != BotDifficulty.Custom)
            {
                return For(difficulty);
            }

            // Custom values are taken as stored, with no clamping here. AimErrorDegrees,
            // DecisionInterval and the aggression read in BotTactics bound their own values when
            // read.
            return new BotTuning
            {
                Accuracy = settings.Get(UcaSettings.Bots.CustomAccuracy),
                ReactionSeconds = settings.Get(UcaSettings.Bots.CustomReactionSeconds),
                Aggression = settings.Get(UcaSettings.Bots.CustomAggression),
                Dodge = settings.Get(UcaSettings.Bots.CustomDodge),
                DecisionsPerSecond = settings.Get(UcaSettings.Bots.CustomDecisionsPerSecond),
                ComboUse = settings.Get(UcaSettings.Bots.CustomComboUse),
                Prediction = settings.Get(UcaSettings.Bots.CustomPrediction),
                ChestQuality = settings.Get(UcaSettings.Bots.CustomChestQuality),
                ItemQuality = settings.Get(UcaSettings.Bots.CustomItemQuality),
                EquipmentUse = settings.Get(UcaSettings.Bots.CustomEquipmentUse),
                Mistakes = settings.Get(UcaSettings.Bots.CustomMistakes),
            };
        }

        /// <summary>
        /// Leaves out the chest, item and equipment values.
        /// </summary>
        public override string ToString() =>
            $"accuracy {Accuracy:0.##}, reaction {ReactionSeconds:0.##} s, aggression {Aggression:0.##}, dodge {Dodge:0.##}, "
            + $"{DecisionsPerSecond:0.#} decisions/s, combos {ComboUse:0.##}, prediction {Prediction:0.##}, mistakes {Mistakes:0.##}";

        /// <summary>
        /// Internal so BotTactics can share it. NaN passes through unchanged because both
        /// comparisons are false.
        /// </summary>
        internal static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
    }
}
