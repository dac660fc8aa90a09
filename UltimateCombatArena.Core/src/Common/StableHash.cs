/*
 * A hash that is the same on every machine and runtime (string.GetHashCode is randomised per
 * process), used for plan checksums and seed labels.
 */
using System.Text;

namespace UltimateCombatArena.Core.Common;

/// <summary>Stable, non-cryptographic hashes.</summary>
public static class StableHash
{
    /// <summary>64-bit FNV-1a over the UTF-8 bytes of the text.</summary>
    public static ulong Fnv1a64(string text)
    {
        ulong hash = 0xCBF29CE484222325UL;
        foreach (byte b in Encoding.UTF8.GetBytes(text ?? string.Empty))
        {
            hash ^= b;
            hash *= 0x100000001B3UL;
        }

        return hash;
    }
}
