/*
 * Turns a configured text of body names into one BotSlot per bot, then resolves those slots
 * against the bodies the game offers, giving BotPicks. Parse comes first and Resolve second.
 * Resolve draws one random number for every slot that is not matched by name. Matching ignores
 * case and accepts names with or without the Body suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Common;

namespace UltimateCombatArena.Core.Bots;

/// <summary>
/// One bot of a duel: a body name (null = let the game pick) and a difficulty.
/// </summary>
public sealed class BotSlot
{
    public BotSlot(string? body, BotDifficulty difficulty)
    {
        Body = body;
        Difficulty = difficulty;
    }

    /// <summary>Exact body name such as "MercBody", or null to choose at random.</summary>
    public string? Body { get; }
    public BotDifficulty Difficulty { get; }

    /// <summary>
    /// A null body prints as "random", as in "random:Hard".
    /// </summary>
    public override string ToString() => $"{Body ?? "random"}:{Difficulty}";
}

/// <summary>One resolved bot of a duel, ready to be applied to the lobby.</summary>
public sealed class BotPick
{
    public BotPick(string body, BotDifficulty difficulty, string reason)
    {
        Body = body;
        Difficulty = difficulty;
        Reason = reason;
    }

    public string Body { get; }
    public BotDifficulty Difficulty { get; }
    public string Reason { get; }

    public override string ToString() => $"{Body} ({Difficulty}, {Reason})";
}

/// <summary>
/// Resolves the requested lineup against the bodies this game actually offers.
///
///  - a requested body that is available keeps its name;
///  - no requested body is silently replaced by a different one (the result says why);
///  - every unmatched request, and every "random", draws a body not used yet;
///    duplicates only come back when none is left.
/// </summary>
public static class BotLineup
{
    /// <summary>
    /// Parses the configured names ("Merc, JazzBody, Toolbot") into one entry per
    /// bot. A name may carry its own difficulty: "Merc:Hard". Missing or empty
    /// entries are left to the game's random choice.
    /// </summary>
    public static IReadOnlyList<BotSlot> Parse(string? text, int count, BotDifficulty defaultDifficulty)
    {
        // Commas and semicolons both separate entries, and each entry is trimmed. An empty or null
        // text splits into one empty entry, which is cleared so every slot falls back to random.
        var names = (text ?? string.Empty).Split(new[] { ',', ';' }).Select(p => p.Trim()).ToList();
        if (names.Count == 1 && names[0].Length == 0) names.Clear();

        // A zero or negative count gives an empty list. Names beyond count are ignored, and
        // missing ones become random slots with the default difficulty. A blank entry in the
        // middle, as in "Merc,,Toolbot", also becomes random.
        var slots = new List<BotSlot>(Math.Max(0, count));
        for (int i = 0; i < count; i++)
            slots.Add(i < names.Count ? ParseEntry(names[i], defaultDifficulty) : new BotSlot(null, defaultDifficulty));
        return slots;
    }

    private static BotSlot ParseEntry(string entry, BotDifficulty defaultDifficulty)
    {
        string name = entry;
        BotDifficulty difficulty = defaultDifficulty;
        // Only the first colon splits the entry, and an unknown difficulty keeps the default.
        // IsDefined rejects numeric text such as "7" that Enum.TryParse accepts but that names no
        // value.
        int colon = entry.IndexOf(':');
        if (colon >= 0)
        {
            name = entry.Substring(0, colon).Trim();
            if (Enum.TryParse(entry.Substring(colon + 1).Trim(), true, out BotDifficulty parsed)
                && Enum.IsDefined(typeof(BotDifficulty), parsed))
                difficulty = parsed;
        }
        // An empty name, "*" or "random" in any case becomes null, the random request.
        return new BotSlot(name.Length == 0 || name == "*"
                           || name.Equals("random", StringComparison.OrdinalIgnoreCase) ? null : name, difficulty);
    }

    /// <param name="slots">One entry per remaining bot, in the order they get chosen.</param>
    /// <param name="available">Every selectable body name.</param>
    /// <param name="takenByHumans">Bodies already used by humans and bots resolved before.</param>
    /// <returns>One pick per slot, in the same order.</returns>
    public static IReadOnlyList<BotPick> Resolve(IReadOnlyList<BotSlot> slots, IReadOnlyList<string> available,
                                                 IEnumerable<string> takenByHumans, DeterministicRandom rng)
    {
        var result = new List<BotPick>(slots.Count);
        // With no bodies offered the result is empty, not one pick per slot.
        if (available.Count == 0) return result;

        // The set is seeded with the given names and ignores case, so random picks avoid them. A
        // named request is still granted even when its body is in this set, and two slots naming
        // the same body both get it.
        var used = new HashSet<string>(takenByHumans, StringComparer.OrdinalIgnoreCase);
        var pending = new List<int>();
        var picks = new BotPick?[slots.Count];

        // 1) Exact requests first, so a named body keeps its name.
        for (int i = 0; i < slots.Count; i++)
        {
            BotSlot slot = slots[i];
            if (slot.Body is null) { pending.Add(i); continue; }
            string? match = Find(available, slot.Body);
            if (match is not null) { picks[i] = new BotPick(match, slot.Difficulty, "requested"); used.Add(match); }
            else pending.Add(i);
        }

        // 2) Everything else picks at random, preferring a body not used yet;
        //    only when none is left do duplicates come back.
        foreach (int i in pending)
        {
            // The unused list is rebuilt for every slot, so each random pick sees the bodies taken
            // by the slots before it.
            List<string> unused = available.Where(b => !used.Contains(b)).ToList();
            List<string> pool = unused.Count > 0 ? unused : available.ToList();
            // Slots are handled in their original order with one NextInt draw each, so the same
            // seed and lineup give the same bodies.
            string body = pool[rng.NextInt(pool.Count)];
            used.Add(body);
            string reason = slots[i].Body is null ? "random" : $"random ('{slots[i].Body}' is not available)";
            picks[i] = new BotPick(body, slots[i].Difficulty, reason);
        }

        // Every index was filled by one of the two passes, so no entry is null here.
        result.AddRange(picks.Select(p => p!));
        return result;
    }

    private static string? Find(IReadOnlyList<string> available, string requested)
    {
        // Exact names win; otherwise "Merc" also matches "MercBody". A name that already ends in
        // Body is only tried as given.
        string withSuffix = requested.EndsWith("Body", StringComparison.OrdinalIgnoreCase) ? requested : requested + "Body";
        return available.FirstOrDefault(b => b.Equals(requested, StringComparison.OrdinalIgnoreCase))
            ?? available.FirstOrDefault(b => b.Equals(withSuffix, StringComparison.OrdinalIgnoreCase));
    }
}
