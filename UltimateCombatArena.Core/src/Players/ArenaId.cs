/*
 * Names an arena by an integer: 0 is the main PvP arena, positive numbers are farming slots, and
 * -1, -2 and -3 stand for none, the hub and the dungeon. Equality and hashing use only the
 * integer.
 */
using System;

namespace UltimateCombatArena.Core.Players
{
    /// <summary>Identifier of a match arena: the main PvP arena 0, or a farming arena slot.</summary>
    public readonly struct ArenaId : IEquatable<ArenaId>
    {
        /// <summary>The main PvP arena.</summary>
        public static readonly ArenaId MainPvP = new ArenaId(0);

        /// <summary>The hub lobby.</summary>
        public static readonly ArenaId Hub = new ArenaId(-2);

        /// <summary>The dungeon.</summary>
        public static readonly ArenaId Dungeon = new ArenaId(-3);
        public static readonly ArenaId None = new ArenaId(-1);

        /// <summary>
        /// Accepts any integer; ForFarming is the checked path that rejects slots below 1.
        /// default(ArenaId) has value 0 and so equals MainPvP.
        /// </summary>
        public ArenaId(int value)
        {
            Value = value;
        }

        public int Value { get; }

        /// <summary>True for any farming arena slot.</summary>
        public bool IsFarming => Value > 0;

        public static ArenaId ForFarming(int slot)
        {
            if (slot < 1)
                throw new ArgumentOutOfRangeException("slot", "Farming arena slots start at 1.");
            return new ArenaId(slot);
        }

        public bool Equals(ArenaId other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is ArenaId && Equals((ArenaId)obj);
        }

        public override int GetHashCode()
        {
            return Value;
        }

        public override string ToString()
        {
            switch (Value)
            {
                case 0:
                    return "Arena(PvP)";
                case -2:
                    return "Arena(Hub)";
                case -3:
                    return "Arena(Dungeon)";
                default:
                    // Negative values other than -2 and -3 print as Arena(None), though only -1
                    // equals None.
                    return Value >= 0 ? "Arena(" + Value + ")" : "Arena(None)";
            }
        }

        public static bool operator ==(ArenaId a, ArenaId b)
        {
            return a.Value == b.Value;
        }

        public static bool operator !=(ArenaId a, ArenaId b)
        {
            return a.Value != b.Value;
        }
    }
}
