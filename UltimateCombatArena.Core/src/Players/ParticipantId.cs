/*
 * Wraps an integer id so participants compare, hash and sort by that integer alone, which lets it
 * serve as a dictionary key such as the scheduler's bye counts.
 */
using System;

namespace UltimateCombatArena.Core.Players
{
    /// <summary>Stable identifier of a match participant.</summary>
    public readonly struct ParticipantId : IEquatable<ParticipantId>, IComparable<ParticipantId>
    {
        public ParticipantId(int value)
        {
            Value = value;
        }

        public int Value { get; }

        public bool Equals(ParticipantId other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is ParticipantId && Equals((ParticipantId)obj);
        }

        public override int GetHashCode()
        {
            // The hash is the value itself, so equal ids always hash alike.
            return Value;
        }

        public int CompareTo(ParticipantId other)
        {
            return Value.CompareTo(other.Value);
        }

        public override string ToString()
        {
            // Prints as "P" followed by the number, for example "P7".
            return "P" + Value;
        }

        public static bool operator ==(ParticipantId a, ParticipantId b)
        {
            return a.Value == b.Value;
        }

        public static bool operator !=(ParticipantId a, ParticipantId b)
        {
            return a.Value != b.Value;
        }
    }
}
