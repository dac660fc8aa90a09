/*
 * Stand-in for the loader, holding only what the plug-in calls.
 * One configuration setting, its description and the limits on its values. Values are stored in
 * the file as text: enums by name, numbers and booleans in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Limits on the values a setting accepts.
    /// </summary>
    public abstract class AcceptableValueBase
    {
        /// <summary>The value itself when acceptable, otherwise its replacement.</summary>
        internal abstract object Accept(object value, object defaultValue);

        /// <summary>The comment line that tells the user the limits.</summary>
        internal abstract string Describe();
    }

    /// <summary>
    /// Accepts only the listed values; any other value falls back to the default.
    /// </summary>
    public class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] _acceptableValues;

        public AcceptableValueList(params T[] acceptableValues)
        {
            _acceptableValues = acceptableValues;
        }

        internal override object Accept(object value, object defaultValue)
        {
            return _acceptableValues.Contains((T)value) ? value : defaultValue;
        }

        internal override string Describe()
        {
            return "Acceptable values: " + string.Join(", ", _acceptableValues.Select(v => ConfigEntry<T>.Write(v)));
        }
    }

    /// <summary>
    /// Accepts values from minValue to maxValue; values outside are clamped.
    /// </summary>
    public class AcceptableValueRange<T> : AcceptableValueBase
    {
        private readonly T _minValue;
        private readonly T _maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        internal override object Accept(object value, object defaultValue)
        {
            Comparer<T> comparer = Comparer<T>.Default;
            if (comparer.Compare((T)value, _minValue) < 0) return _minValue!;
            if (comparer.Compare((T)value, _maxValue) > 0) return _maxValue!;
            return value;
        }

        internal override string Describe()
        {
            return "Acceptable value range: from " + ConfigEntry<T>.Write(_minValue) + " to " + ConfigEntry<T>.Write(_maxValue);
        }
    }

    /// <summary>
    /// Text and value limits of a setting.
    /// </summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase? AcceptableValues { get; }
    }

    /// <summary>
    /// A setting of any type, as the file sees it.
    /// </summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            File = file;
            Section = section;
            Key = key;
            Description = description;
        }

        internal ConfigFile File { get; }

        internal string Section { get; }

        internal string Key { get; }

        internal ConfigDescription Description { get; }

        internal abstract string CurrentText { get; }

        internal abstract string DefaultText { get; }

        /// <summary>Takes a value read from the file; text that does not parse is ignored.</summary>
        internal abstract void Load(string text);
    }

    /// <summary>
    /// A typed setting. Value holds the default until the file or the caller sets it, and every
    /// change is saved to the file.
    /// </summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T _defaultValue;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            _defaultValue = defaultValue;
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = Limit(value);
                File.Save();
            }
        }

        internal override string CurrentText => Write(_value);

        internal override string DefaultText => Write(_defaultValue);

        internal override void Load(string text)
        {
            if (TryRead(text, out T value))
            {
                _value = Limit(value);
            }
        }

        private T Limit(T value)
        {
            AcceptableValueBase? limits = Description.AcceptableValues;
            return limits == null || value == null ? value : (T)limits.Accept(value, _defaultValue!);
        }

        internal static string Write(T value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static bool TryRead(string text, out T value)
        {
            value = default!;
            try
            {
                if (typeof(T) == typeof(string))
                {
                    value = (T)(object)text;
                }
                else if (typeof(T).IsEnum)
                {
                    value = (T)Enum.Parse(typeof(T), text, true);
                }
                else
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }

                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is OverflowException)
            {
                return false;
            }
        }
    }
}
