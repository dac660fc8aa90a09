/*
 * Converts presets to and from a line-based text form, and wraps that text as a single-line share
 * code. Serialize writes a header comment, the @ metadata lines and one key=value line per stored
 * value. Deserialize accepts the lines in any order, rejects malformed ones, checks the format
 * version and then runs the migration chain, so callers always get a preset in the current format.
 * A share code is the same text in UTF-8 and Base64 behind a fixed prefix, so both routes use one
 * parser.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace UltimateCombatArena.Core.Presets
{
    /// <summary>
    /// Line-based preset file format:
    ///
    ///   #comments and blank lines are ignored
    ///   @format=3            format version (written first; migrated on load)
    ///   @name=...            preset name
    ///   @modVersion=...      mod version that wrote the file
    ///   key=value            one line per overridden setting
    ///
    /// Values are escaped (backslash, newline, carriage return) so arbitrary text survives.
    /// Malformed input is rejected with a <see cref="FormatException"/>.
    /// </summary>
    public static class PresetSerializer
    {
        /// <summary>
        /// Compared ordinally after trimming whitespace, so a code pasted with surrounding spaces
        /// still parses.
        /// </summary>
        public const string ShareCodePrefix = "UCA1:";

        public static string Serialize(Preset preset)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("# Ultimate Combat Arena preset\n");
            builder.Append("@format=").Append(preset.FormatVersion).Append('\n');
            builder.Append("@name=").Append(Escape(preset.Name)).Append('\n');
            builder.Append("@modVersion=").Append(Escape(preset.ModVersion)).Append('\n');
            // Keys are written unescaped, and reading splits at the first '=', so a key must
            // contain neither '=' nor a line break.
            foreach (System.Collections.Generic.KeyValuePair<string, string> entry in preset.Values)
                builder.Append(entry.Key).Append('=').Append(Escape(entry.Value)).Append('\n');
            return builder.ToString();
        }

        public static Preset Deserialize(string text)
        {
            // Format 0 marks a text with no @format line so it can be rejected below; ModVersion
            // is cleared so it stays empty unless the text names one.
            Preset preset = new Preset { FormatVersion = 0, ModVersion = string.Empty };
            using (StringReader reader = new StringReader(text ?? string.Empty))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string trimmed = line.Trim();
                    // Trimming the whole line lets indented comments be skipped, and it means a
                    // value keeps no leading or trailing spaces.
                    if (trimmed.Length == 0 || trimmed[0] == '#')
                        continue;

                    int separator = trimmed.IndexOf('=');
                    // Rejects lines with no '=' and lines that start with '=', such as "=3", which
                    // would have an empty key.
                    if (separator <= 0)
                        throw new FormatException("Invalid preset line: '" + trimmed + "'.");

                    string key = trimmed.Substring(0, separator).Trim();
                    // Only the first '=' splits, so a value may itself contain '='; for example
                    // "a=b=c" stores "b=c" under "a".
                    string value = Unescape(trimmed.Substring(separator + 1));
                    switch (key)
                    {
                        case "@format":
                            // A later @format line overrides an earlier one; zero, negative and
                            // non-numeric versions are rejected.
                            if (!int.TryParse(value, out int format) || format < 1)
                                throw new FormatException("Invalid preset format version '" + value + "'.");
                            preset.FormatVersion = format;
                            break;
                        case "@name":
                            preset.Name = value;
                            break;
                        case "@modVersion":
                            preset.ModVersion = value;
                            break;
                        default:
                            if (!key.StartsWith("@", StringComparison.Ordinal))
                                preset.Values[key] = value; // unknown @-settings are ignored
                            break;
                    }
                }
            }
            // The version checks come after the whole text is read, so the @format line may appear
            // anywhere.
            if (preset.FormatVersion == 0)
                throw new FormatException("Not a preset: missing @format line.");
            if (preset.FormatVersion > Preset.CurrentFormatVersion)
                throw new FormatException("Preset format " + preset.FormatVersion + " is newer than supported (" + Preset.CurrentFormatVersion + "). Update the mod.");
            PresetMigrations.Migrate(preset);
            return preset;
        }

        /// <summary>Single-line, copy-pasteable encoding of a preset (share a preset without a file).</summary>
        public static string ToShareCode(Preset preset)
        {
            return ShareCodePrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(Serialize(preset)));
        }

        /// <summary>
        /// Parses a share code produced by <see cref="ToShareCode"/>, with the same rules as preset files.
        /// </summary>
        public static Preset FromShareCode(string code)
        {
            string trimmed = (code ?? string.Empty).Trim();
            if (!trimmed.StartsWith(ShareCodePrefix, StringComparison.Ordinal))
                throw new FormatException("Not an Ultimate Combat Arena preset code.");
            // Convert.FromBase64String throws FormatException on malformed Base64, so a bad code
            // fails with the same exception type as a bad file.
            byte[] bytes = Convert.FromBase64String(trimmed.Substring(ShareCodePrefix.Length));
            return Deserialize(Encoding.UTF8.GetString(bytes));
        }

        private static string Escape(string value)
        {
            // Backslashes are doubled first; doing it after the newline replacements would double
            // the backslash that each "\n" escape adds.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        /// <summary>Unknown escape letters decode as the letter itself ("\x" == "x"), so writers may add escapes additively.</summary>
        private static string Unescape(string value)
        {
            StringBuilder builder = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // A lone backslash at the end of the value has no letter after it and is kept as a
                // literal backslash.
                if (c == '\\' && i + 1 < value.Length)
                {
                    char next = value[++i];
                    // Example: the escaped text C:\\new decodes to C:\new, because the doubled
                    // backslash is consumed as a pair before the n is reached.
                    builder.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next);
                }
                else
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }
    }
}
