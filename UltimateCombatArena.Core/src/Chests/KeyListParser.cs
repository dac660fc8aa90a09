/*
 * Parses and edits setting strings of two kinds: key lists separated by commas or semicolons, and
 * Key:Number weight lists. Keys are compared case-insensitively throughout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UltimateCombatArena.Core.Chests;

// Whitelist/blacklist ключей и override весов из строки настройки: ключи
// через запятую/точку с запятой; веса — пары "Ключ:Число".
public static class KeyListParser
{
    public static HashSet<string> ParseKeys(string text)
    {
        // Because the set ignores case, Sword; sword, Axe yields two keys, and the first spelling
        // seen is kept.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text))
        {
            return result;
        }

        foreach (var raw in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var key = raw.Trim();
            if (key.Length > 0)
            {
                result.Add(key);
            }
        }

        return result;
    }

    // Добавляет или убирает ключ в строке списка: те же разделители, что и у
    // ParseKeys, регистр не учитывается, пустые фрагменты и повторы
    // отбрасываются, порядок остальных записей сохраняется.
    public static string WithKey(string text, string key, bool present)
    {
        var kept = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every existing copy of the key is dropped, and then the key is appended once at the end
        // when present is true. For example, A, b; B with key a and present true gives b, a.
        foreach (var raw in (text ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var k = raw.Trim();
            if (k.Length == 0 || string.Equals(k, key, StringComparison.OrdinalIgnoreCase) || !seen.Add(k))
            {
                continue;
            }

            kept.Add(k);
        }

        if (present && key.Trim().Length > 0)
        {
            kept.Add(key.Trim());
        }

        // The output always uses comma-and-space separators, so semicolons in the input are
        // replaced.
        return string.Join(", ", kept);
    }

    // Веса предметов из строки пар "Ключ:Число". Неверная запись отбрасывается.
    public static Dictionary<string, double> ParseWeights(string text)
    {
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text))
        {
            return result;
        }

        foreach (var raw in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the last colon, so mod:blade:2.5 gives key mod:blade and weight 2.5. An
            // entry with no colon, or a colon at position 0, is skipped.
            var colon = raw.LastIndexOf(':');
            if (colon <= 0)
            {
                continue;
            }

            var key = raw.Substring(0, colon).Trim();
            if (key.Length == 0)
            {
                continue;
            }

            // Parsed with the invariant culture. Negative, infinite or unparsable weights are
            // skipped, and so is NaN, because it fails the >= 0 test.
            if (double.TryParse(raw.Substring(colon + 1).Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var value) && value >= 0 && !double.IsInfinity(value))
            {
                // A repeated key, in any letter case, overwrites the earlier weight.
                result[key] = value;
            }
        }

        return result;
    }
}
