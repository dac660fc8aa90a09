/*
 * Describes one configurable setting: its key, category, affected game area, status, and the boxed
 * value operations that typed subclasses supply. It also builds localization token names from the
 * key.
 */
using System;
using System.Text;

namespace UltimateCombatArena.Core.Configuration;

/// <summary>
/// One integration knob. Carries its metadata (key, category, description, and which game part it moves) and knows how to parse and coerce its own
/// values — the settings page, the balance file, and the internal callers all go through <see cref="TryParseBoxed"/> and
/// <see cref="CoerceBoxed"/>, so the text that reaches the player and the value that is applied can never drift apart.
/// </summary>
public abstract class SettingDefinition
{
    protected SettingDefinition(string key, SettingCategory category, string affects, ImplementationStatus status)
    {
        // Only the key is checked here; the other arguments are stored as given.
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Key is required.", nameof(key));
        Key = key;
        Category = category;
        Affects = affects;
        Status = status;
    }

    public string Key { get; }

    public abstract Type ValueType { get; }

    public SettingCategory Category { get; }

    /// <summary><c>settings.tooltip.affects</c> text: whether the knob moves game speed, chance, choice, money, XP, a wait, or meta progress.</summary>
    public string Affects { get; }

    /// <summary>
    /// Status can be changed after construction, but only from inside the assembly.
    /// </summary>
    public ImplementationStatus Status { get; internal set; }

    public abstract object DefaultValueBoxed { get; }

    /// <summary>
    /// For the key "outsider.thresholdPercent" this yields
    /// "UCA_SETTING_OUTSIDER_THRESHOLD_PERCENT_NAME".
    /// </summary>
    public string NameToken => "UCA_SETTING_" + TokenSuffix(Key) + "_NAME";

    public string DescriptionToken => "UCA_SETTING_" + TokenSuffix(Key) + "_DESC";

    public abstract bool TryParseBoxed(string text, out object? value);

    public abstract string FormatBoxed(object value);

    public abstract object CoerceBoxed(object value);

    public override string ToString() => Key;

    private static string TokenSuffix(string key)
    {
        // The eight extra characters of capacity leave room for inserted underscores.
        var sb = new StringBuilder(key.Length + 8);
        for (var i = 0; i < key.Length; ++i)
        {
            var c = key[i];
            if (c == '.')
            {
                sb.Append('_');
                continue;
            }

            // A capital letter gets an underscore before it unless it starts the key or follows a
            // dot, since the dot already produced one. Each capital in a run gets its own
            // underscore, so "xmlID" becomes "XML_I_D".
            if (char.IsUpper(c) && i > 0 && key[i - 1] != '.')
                sb.Append('_').Append(c);
            else
                sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }
}
