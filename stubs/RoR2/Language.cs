/*
 * Stand-in for the game, holding only what the plug-in calls.
 * Language looks a token up in the text files of the language root folders gathered through
 * collectLanguageRootFolders; a token with no text answers itself. Chat writes its resolved lines
 * to the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Texts by token. Each language root folder holds one folder per language, named like
    /// <see cref="currentLanguageName"/> ("en"); every file in it has lines <c>TOKEN = text</c>
    /// (blank lines and lines starting with '#' are skipped; <c>\n</c> in a text is a line break; a text in
    /// double quotes keeps its outer spaces).
    /// The files are read again whenever the set of root folder collectors has changed.
    /// </summary>
    public class Language
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.Ordinal);
        private static Action<List<string>> loadedCollectors;
        private static bool loaded;

        public static event Action<List<string>> collectLanguageRootFolders;

        public static string currentLanguageName => "en";

        public static string GetString(string token)
        {
            if (token == null)
            {
                return string.Empty;
            }
            EnsureLoaded();
            return strings.TryGetValue(token, out string text) ? text : token;
        }

        public static string GetStringFormatted(string token, params object[] args)
        {
            string format = GetString(token);
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                return format;
            }
        }

        private static void EnsureLoaded()
        {
            if (loaded && ReferenceEquals(loadedCollectors, collectLanguageRootFolders))
            {
                return;
            }
            loaded = true;
            loadedCollectors = collectLanguageRootFolders;
            strings.Clear();
            List<string> roots = new List<string>();
            collectLanguageRootFolders?.Invoke(roots);
            foreach (string root in roots)
            {
                string folder = Path.Combine(root, currentLanguageName);
                if (!Directory.Exists(folder))
                {
                    continue;
                }
                string[] files = Directory.GetFiles(folder);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    foreach (string line in File.ReadAllLines(file))
                    {
                        string trimmed = line.Trim();
                        int split = trimmed.IndexOf('=');
                        if (trimmed.Length == 0 || trimmed[0] == '#' || split <= 0)
                        {
                            continue;
                        }
                        string text = trimmed.Substring(split + 1).Trim();
                        if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
                        {
                            text = text.Substring(1, text.Length - 2);
                        }
                        strings[trimmed.Substring(0, split).Trim()] = text.Replace("\\n", "\n");
                    }
                }
            }
        }
    }

    /// <summary>The chat; its lines are written to the log.</summary>
    public static class Chat
    {
        public static void AddMessage(string message)
        {
            Debug.Log("[Chat] " + message);
        }

        public static void SendBroadcastChat(ChatMessageBase message)
        {
            if (message != null)
            {
                AddMessage(message.ConstructChatString());
            }
        }

        /// <summary>A chat message sent to everyone.</summary>
        public abstract class ChatMessageBase : MessageBase
        {
            internal abstract string ConstructChatString();
        }

        /// <summary>A chat line made of a text token and its parameters, which are tokens too.</summary>
        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;

            internal override string ConstructChatString()
            {
                if (paramTokens == null || paramTokens.Length == 0)
                {
                    return Language.GetString(baseToken);
                }
                return Language.GetStringFormatted(baseToken, Array.ConvertAll(paramTokens, t => (object)Language.GetString(t)));
            }
        }
    }
}
