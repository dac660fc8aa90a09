/*
 * Describes catalog items and the weighted candidates a chest can drop, grouped by category so
 * callers can count, list or search them. A missing category behaves as an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UltimateCombatArena.Core.Chests;

/// <summary>
/// Key, category and the DLC and mod flags are fixed at construction; MaxStack and NeverDrop stay
/// settable.
/// </summary>
public sealed class DropCatalogEntry
{
    public DropCatalogEntry(string key, DropCategory category, bool isDlc = false, bool isModded = false)
    {
        Key = key;
        Category = category;
        IsDlc = isDlc;
        IsModded = isModded;
    }

    public string Key { get; }
    public DropCategory Category { get; }
    public bool IsDlc { get; }
    public bool IsModded { get; }
    public int MaxStack { get; set; }
    public bool NeverDrop { get; set; }

    public override string ToString() => $"{Key} ({Category})";
}

/// <summary>
/// Pairs a catalog entry with its drop weight; Key forwards to the entry.
/// </summary>
public sealed class DropCandidate
{
    public DropCandidate(DropCatalogEntry entry, double weight)
    {
        Entry = entry;
        Weight = weight;
    }

    public DropCatalogEntry Entry { get; }
    public double Weight { get; }
    public string Key => Entry.Key;
}

public sealed class DropPool
{
    private readonly Dictionary<DropCategory, List<DropCandidate>> _byCategory;

    /// <summary>
    /// Stores the given dictionary itself as the pool's contents.
    /// </summary>
    internal DropPool(Dictionary<DropCategory, List<DropCandidate>> byCategory)
    {
        _byCategory = byCategory;
    }

    public IReadOnlyList<DropCandidate> GetCandidates(DropCategory category)
        => _byCategory.TryGetValue(category, out var list) ? list : Array.Empty<DropCandidate>();

    public int CountIn(DropCategory category) => GetCandidates(category).Count;

    /// <summary>
    /// Scans every category and ignores letter case.
    /// </summary>
    public bool Contains(string key) => _byCategory.Values.Any(
        l => l.Any(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase)));
}
