/*
 * Typed setting definitions that turn text into values and back using the invariant culture, and
 * bring any value into its allowed range or set. The generic base implements the boxed members of
 * the non-generic base by casting to T and calling the typed TryParse, Format and Coerce, so
 * callers holding only a SettingDefinition still get typed parsing and coercion. A successful
 * parse is always followed by coercion, and a failed parse yields the default. Subclasses cover
 * whole numbers, doubles, booleans, enum names and single-line text.
 */
using System.Globalization;

namespace UltimateCombatArena.Core.Configuration;

/// <summary>
/// A declared, typed setting.
/// </summary>
public abstract class SettingDefinition<T> : SettingDefinition
{
    protected SettingDefinition(string key, SettingCategory category,
        T defaultValue, string affects, ImplementationStatus status)
        : base(key, category, affects, status)
    {
        DefaultValue = defaultValue;
    }

    public T DefaultValue { get; }

    /// <summary>Parses text using the invariant culture. Never throws.</summary>
    public abstract bool TryParse(string text, out T value);

    /// <summary>Invariant culture, round-trippable.</summary>
    public abstract string Format(T value);

    public override Type ValueType => typeof(T);

    /// <summary>
    /// Boxes the default for callers that do not know T; the store seeds every entry and compares
    /// against defaults through this.
    /// </summary>
    public override object DefaultValueBoxed => DefaultValue!;

    /// <summary>
    /// Identity unless a subclass overrides it to clamp or replace values; both TryParseBoxed and
    /// the store's Set pass every value through it.
    /// </summary>
    public virtual T Coerce(T value) => value;

    public override bool TryParseBoxed(string text, out object? value)
    {
        // Coercion runs after a successful parse, so out-of-range text is accepted but clamped: an
        // IntSetting with range 0 to 10 given "25" yields 10 and returns true.
        if (TryParse(text, out var typed))
        {
            value = Coerce(typed);
            return true;
        }

        // On failure the out value is the default, but false tells the caller not to store it;
        // SettingsStore.TrySetFromString leaves the current value in place.
        value = DefaultValue;
        return false;
    }

    /// <summary>
    /// The casts throw InvalidCastException when the object is not a T, so callers must pass values
    /// of ValueType.
    /// </summary>
    public override string FormatBoxed(object? value) => Format((T)value!);

    public override object? CoerceBoxed(object? value) => Coerce((T)value!);
}

/// <summary>
/// Whole number with mandatory bounds. Values outside the range are clamped,
/// never silently wrapped.
/// </summary>
public sealed class IntSetting : SettingDefinition<int>
{
    public IntSetting(string key, SettingCategory category, int defaultValue,
        int min, int max, string affects,
        ImplementationStatus status = ImplementationStatus.LogicOnly)
        : base(key, category, defaultValue, affects, status)
    {
        // Rejects an inverted range or a default outside it at construction, so a bad declaration
        // fails at once; for example min 1, max 5, default 0 throws.
        if (min > max || defaultValue < min || defaultValue > max)
            throw new ArgumentException($"Invalid range for {key}.");
        Min = min;
        Max = max;
    }

    public int Min { get; }
    public int Max { get; }

    /// <summary>
    /// Null text stays null after the null-conditional Trim and fails to parse. Text beyond the int
    /// range fails rather than clamping, while in-range numbers outside Min..Max are clamped later
    /// by Coerce.
    /// </summary>
    public override bool TryParse(string text, out int value) =>
        int.TryParse(text?.Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out value);

    public override string Format(int value) =>
        value.ToString(CultureInfo.InvariantCulture);

    public override int Coerce(int value) => Math.Clamp(value, Min, Max);
}

/// <summary>Floating-point setting (chances, multipliers). Invariant culture only.</summary>
public sealed class FloatSetting : SettingDefinition<double>
{
    public FloatSetting(string key, SettingCategory category, double defaultValue,
        double min, double max, string affects,
        ImplementationStatus status = ImplementationStatus.LogicOnly)
        : base(key, category, defaultValue, affects, status)
    {
        if (min > max || defaultValue < min || defaultValue > max)
            throw new ArgumentException($"Invalid range for {key}.");
        Min = min;
        Max = max;
    }

    public double Min { get; }
    public double Max { get; }

    public override bool TryParse(string text, out double value)
    {
        // NumberStyles.Float accepts a sign, a decimal point and an exponent such as "1.5e2", but
        // no thousands separators. NaN and infinity text parses under the invariant culture, so it
        // is rejected explicitly here.
        if (double.TryParse(text?.Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value))
            return true;

        value = 0;
        return false;
    }

    /// <summary>
    /// The "R" format writes enough digits that parsing the text gives back the same double.
    /// </summary>
    public override string Format(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    public override double Coerce(double value)
    {
        // Non-finite values cannot be clamped into a range, so the default is used instead.
        if (double.IsNaN(value) || double.IsInfinity(value)) return DefaultValue;
        return Math.Clamp(value, Min, Max);
    }
}

public sealed class BoolSetting : SettingDefinition<bool>
{
    public BoolSetting(string key, SettingCategory category, bool defaultValue,
        string affects, ImplementationStatus status = ImplementationStatus.LogicOnly)
        : base(key, category, defaultValue, affects, status)
    {
    }

    public override bool TryParse(string text, out bool value)
    {
        // Matches case-insensitively after trimming, so " YES " is true; null text falls to the
        // default branch and fails.
        switch (text?.Trim().ToLowerInvariant())
        {
            case "true" or "yes" or "on" or "1": value = true; return true;
            case "false" or "no" or "off" or "0": value = false; return true;
            default: value = false; return false;
        }
    }

    /// <summary>
    /// Always emits lowercase words that TryParse accepts, so formatting round-trips.
    /// </summary>
    public override string Format(bool value) => value ? "true" : "false";
}

/// <summary>
/// Enum setting. Values are stored and serialised by name, so reordering the enum
/// never changes what a save means.
/// </summary>
public sealed class EnumSetting<TEnum> : SettingDefinition<TEnum> where TEnum : struct, Enum
{
    public EnumSetting(string key, SettingCategory category, TEnum defaultValue,
        string affects, ImplementationStatus status = ImplementationStatus.LogicOnly)
        : base(key, category, defaultValue, affects, status)
    {
    }

    public override bool TryParse(string text, out TEnum value)
    {
        var trimmed = text?.Trim() ?? string.Empty;
        // Enum.TryParse accepts numeric text ("5002" parses as the numeric value),
        // so only names are accepted here.
        if (trimmed.Length > 0 && !char.IsDigit(trimmed[0]) && trimmed[0] != '-' &&
            Enum.TryParse<TEnum>(trimmed, ignoreCase: true, out value) && Enum.IsDefined(typeof(TEnum), value))
            return true;

        // Any rejected text, including a combination of names that is not itself a declared
        // member, yields the default.
        value = DefaultValue;
        return false;
    }

    /// <summary>
    /// For a declared member ToString gives its name, which TryParse accepts back.
    /// </summary>
    public override string Format(TEnum value) => value.ToString();

    /// <summary>
    /// Values outside the declared members, such as a cast from an arbitrary integer, fall back to
    /// the default.
    /// </summary>
    public override TEnum Coerce(TEnum value) =>
        Enum.IsDefined(typeof(TEnum), value) ? value : DefaultValue;
}

/// <summary>A clamped text setting.</summary>
public sealed class TextSetting : SettingDefinition<string>
{
    public TextSetting(string key, SettingCategory category, string defaultValue,
        int maxLength, string affects,
        ImplementationStatus status = ImplementationStatus.LogicOnly)
        : base(key, category, defaultValue, affects, status)
    {
        MaxLength = maxLength;
    }

    public int MaxLength { get; }

    /// <summary>
    /// Always succeeds; null becomes empty, and all cleanup is left to Coerce.
    /// </summary>
    public override bool TryParse(string text, out string value)
    {
        value = text ?? string.Empty;
        return true;
    }

    public override string Format(string value) => value;

    public override string Coerce(string value)
    {
        // Line breaks become spaces before trimming, keeping the value on one line; truncation
        // happens after the trim, so with MaxLength 3 the input "ab\r\ncd" becomes "ab  cd" and
        // then "ab ".
        var text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        return text.Length <= MaxLength ? text : text[..MaxLength];
    }
}
