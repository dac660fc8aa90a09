/*
 * Carries the data a bot's chest choice works from and the answer it gives back: what each chest
 * costs and offers, and which one to buy with the reasoning behind it.
 */
using System.Collections.Generic;
using UltimateCombatArena.Core.Chests;

namespace UltimateCombatArena.Core.Bots
{
    public sealed class ChestView
    {
        public ChestView(ChestType type, int price, bool available, IReadOnlyDictionary<DropCategory, double> chances)
        {
            Type = type;
            Price = price;
            Available = available;
            Chances = chances;
        }

        public ChestType Type { get; }
        public int Price { get; }
        public bool Available { get; }
        /// <summary>
        /// The chance of each drop category for this chest, as supplied by the caller.
        /// </summary>
        public IReadOnlyDictionary<DropCategory, double> Chances { get; }
    }

    public sealed class ChestDecision
    {
        public ChestDecision(ChestType? buy, string reason, IReadOnlyList<KeyValuePair<ChestType, double>> valuePerGold)
        {
            Buy = buy;
            Reason = reason;
            ValuePerGold = valuePerGold;
        }

        /// <summary>
        /// A null value names no chest.
        /// </summary>
        public ChestType? Buy { get; }
        public string Reason { get; }
        public IReadOnlyList<KeyValuePair<ChestType, double>> ValuePerGold { get; }
    }
}
