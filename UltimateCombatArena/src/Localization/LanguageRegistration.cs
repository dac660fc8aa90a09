/*
 * Unpacks the language files embedded in the assembly into a folder under BepInEx's config path
 * and adds that folder to the game's list of language roots, on client and server alike. Register
 * drives the whole path. Extract writes every matching resource to disk. Only after the chosen
 * folder is known to exist is Collect subscribed, so the game adds the folder each time it gathers
 * its language roots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using RoR2;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Localization
{
    /// <summary>
    /// Language files regardless of role.
    ///
    /// The localization domain is shared by client and server, so the server also translates its answers.
    ///
    /// The files therefore travel inside the DLL. They are written out to BepInEx's config folder at
    /// startup, and that folder is registered as a language root before anyone asks for a translation.
    /// If writing fails, the plugin's own folder is tried instead.
    /// </summary>
    internal static class LanguageRegistration
    {
        /// <summary>
        /// Only manifest resources starting with this exact, case-sensitive prefix are treated as
        /// language files; the rest of the name gives the folder and the file.
        /// </summary>
        private const string Prefix = "UCA.Language.";

        private static string _root;
        public static string Root => _root;
        public static int FilesWritten { get; private set; }

        public static void Register(string pluginDirectory)
        {
            try
            {
                _root = System.IO.Path.Combine(Paths.ConfigPath, "UltimateCombatArena", "Language");
                // Files are rewritten on every startup, so the copies on disk match the DLL that
                // is loaded.
                FilesWritten = Extract(_root);
            }
            catch (Exception ex)
            {
                Log.Error($"Texts could not be written to the config folder ({ex.Message}); trying the plugin folder.");
                // Nothing from the DLL is written to this fallback folder; it is used only if it
                // already exists, as checked below.
                _root = System.IO.Path.Combine(pluginDirectory, "Language");
            }

            // Both paths reach this check, so Collect is subscribed only for a folder that is on
            // disk.
            if (!Directory.Exists(_root))
            {
                Log.Warning($"Language folder not found: {_root}");
                return;
            }
            Language.collectLanguageRootFolders += Collect;
            Log.Info($"Language folder registered: {_root} ({FilesWritten} files from the DLL).");
        }

        /// <summary>
        /// Writes the embedded language files to disk. Embedded = inside the DLL, so the plugin has
        /// exactly one file and nothing can arrive half-copied.
        /// </summary>
        private static int Extract(string root)
        {
            Assembly assembly = typeof(LanguageRegistration).Assembly;
            int written = 0;
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (!name.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                // Resource layout: UCA.Language.<folder>/<file>, e.g. UCA.Language.common/english.txt.
                // The folder is one directory; everything after it is the file name (dots preserved).
                string relativePath = name.Substring(Prefix.Length).Replace('\\', '/');
                int split = relativePath.IndexOf('/');
                // A name with no slash, or with the slash in first place, has no folder part and
                // is skipped.
                if (split <= 0) continue;
                string folder = relativePath.Substring(0, split);
                string file = relativePath.Substring(split + 1);
                string directory = System.IO.Path.Combine(root, folder);
                Directory.CreateDirectory(directory);
                using (Stream stream = assembly.GetManifestResourceStream(name))
                {
                    if (stream == null) continue;
                    using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        // Written as UTF-8 without a byte order mark, replacing any file of the
                        // same name.
                        File.WriteAllText(System.IO.Path.Combine(directory, file),
                                          reader.ReadToEnd(), new System.Text.UTF8Encoding(false));
                        written++;
                    }
                }
            }
            return written;
        }

        private static void Collect(List<string> folders)
        {
            // Not role-gated: the server needs these as well.
            if (_root != null && !folders.Contains(_root))
            {
                folders.Add(_root);
            }
        }
    }
}
