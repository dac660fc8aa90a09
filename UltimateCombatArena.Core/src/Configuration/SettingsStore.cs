/*
 * Holds the current value of every schema setting for one session as boxed objects keyed by
 * setting key, seeded from defaults at construction. Every write goes through the definition's
 * coercion, and Revision increases only when a stored value actually changes or the store is
 * reset, so readers can compare it with a number they remembered. Values can be read typed or as
 * text and exported in schema order.
 */
using System.Diagnostics.CodeAnalysis;

namespace UltimateCombatArena.Core.Configuration;

/// <summary>
/// Current values for one session.
/// </summary>
public sealed class SettingsStore
{
    private readonly Dictionary<string, object?> _values = new(StringComparer.Ordinal);

    public SettingsStore(SettingsSchema schema)
    {
        Schema = schema ?? throw new ArgumentNullException(nameof(schema));
        // A new store therefore starts at Revision 1 with one entry per key registered in the
        // schema at this point.
        ResetToDefaults();
    }

    public SettingsSchema Schema { get; }

    /// <summary>Monotonically increasing, so flows can cheaply ask "did something change".</summary>
    public int Revision { get; private set; }

    /// <summary>
    /// Falls back to the default when the key has no entry or holds a value of another type,
    /// instead of throwing.
    /// </summary>
    public T Get<T>(SettingDefinition<T> definition) =>
        _values.TryGetValue(definition.Key, out var value) && value is T typed
            ? typed
            : definition.DefaultValue;

    public void Set<T>(SettingDefinition<T> definition, T value)
    {
        EnsureKnown(definition.Key);
        var coerced = definition.Coerce(value);
        // Equal values are a no-op, so setting 10 twice bumps Revision once; the comparison uses
        // Equals on the boxed values.
        if (_values.TryGetValue(definition.Key, out var existing) && Equals(existing, coerced))
            return;
        _values[definition.Key] = coerced;
        Revision++;
    }

    /// <summary>Parses then stores. On failure the value is untouched and reported.</summary>
    public bool TrySetFromString(string key, string text, out string error)
    {
        if (!Schema.TryGet(key, out var def))
        {
            error = $"Unknown setting '{key}'.";
            return false;
        }

        // TryParseBoxed has already coerced the value, so an out-of-range number is stored in its
        // clamped form.
        if (!def.TryParseBoxed(text, out var parsed))
        {
            error = $"Invalid value '{text}' for '{key}' ({def.ValueType.Name}).";
            return false;
        }

        // An unchanged value leaves Revision alone, the same as in Set.
        if (!_values.TryGetValue(key, out var existing) || !Equals(existing, parsed))
        {
            _values[key] = parsed;
            Revision++;
        }
        error = null;
        return true;
    }

    public string GetAsString(string key)
    {
        if (!Schema.TryGet(key, out var def))
            throw new KeyNotFoundException($"Setting '{key}' is not registered in the schema.");
        // Indexes the values directly, relying on every registered key having an entry, which the
        // constructor and ResetToDefaults provide.
        return def.FormatBoxed(_values[key]);
    }

    public bool IsDefault(SettingDefinition definition) =>
        Equals(_values[definition.Key], definition.DefaultValueBoxed);

    /// <summary>
    /// Raw values for serialisation. Only keys whose value differs from default
    /// are returned when <paramref name="onlyNonDefault"/> is true, keeping saved
    /// files small and easy to diff.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> ExportValues(bool onlyNonDefault = false)
    {
        var result = new List<KeyValuePair<string, string>>();
        foreach (var def in Schema.All)
        {
            var current = _values[def.Key];
            // Compared with Equals, so a value set back to its default is left out when
            // onlyNonDefault is true.
            if (onlyNonDefault && Equals(current, def.DefaultValueBoxed)) continue;
            result.Add(new KeyValuePair<string, string>(def.Key, def.FormatBoxed(current)));
        }
        return result;
    }

    public void ResetToDefaults()
    {
        _values.Clear();
        foreach (var def in Schema.All) _values[def.Key] = def.DefaultValueBoxed;
        // Bumps Revision even when every value was already at its default.
        Revision++;
    }

    /// <summary>A detached copy with the same values and the same schema.</summary>
    public SettingsStore Clone()
    {
        var copy = new SettingsStore(Schema);
        foreach (var kv in _values) copy._values[kv.Key] = kv.Value;
        // The copy's constructor left its Revision at 1; copying the source's counter keeps the
        // two aligned.
        copy.Revision = Revision;
        return copy;
    }

    private void EnsureKnown(string key)
    {
        if (!Schema.TryGet(key, out _))
            throw new KeyNotFoundException($"Setting '{key}' is not registered in the schema.");
    }
}
