/*
 * Stand-in for the game, holding only what the plug-in calls.
 * The console: it finds every [ConCommand] static method in the loaded assemblies that are marked
 * [assembly: HG.Reflection.SearchableAttribute.OptIn], keeps them by lower-case name, and runs a
 * typed line. A command that rejects its arguments is reported as an error line. The game's own
 * commands the plug-in submits (gamemode, host, run_end, connect) live in GameCommands below; the
 * one console variable it reads is intro_skip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

[assembly: HG.Reflection.SearchableAttribute.OptIn]

namespace RoR2
{
    /// <summary>Flags of a console command or variable.</summary>
    [Flags]
    public enum ConVarFlags
    {
        None = 0
    }

    /// <summary>Marks a static method taking <see cref="ConCommandArgs"/> as a console command.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText;
    }

    /// <summary>The arguments of one typed command.</summary>
    public struct ConCommandArgs
    {
        internal List<string> userArgs;
        internal string commandName;
        internal NetworkUser sender;

        public int Count => userArgs == null ? 0 : userArgs.Count;

        public string GetArgString(int index)
        {
            CheckArgumentCount(index + 1);
            return userArgs[index];
        }

        public int? TryGetArgInt(int index)
        {
            if (index < Count && int.TryParse(userArgs[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                return value;
            }
            return null;
        }

        public ulong GetArgULong(int index)
        {
            string text = GetArgString(index);
            if (!ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong value))
            {
                throw new ConCommandException($"Argument {index} (\"{text}\") is not an unsigned whole number.");
            }
            return value;
        }

        public void CheckArgumentCount(int count)
        {
            if (Count < count)
            {
                throw new ConCommandException($"\"{commandName}\" needs {count} argument(s), {Count} given.");
            }
        }
    }

    /// <summary>A command's complaint about its arguments; the console writes it as an error line.</summary>
    internal sealed class ConCommandException : Exception
    {
        public ConCommandException(string message)
            : base(message)
        {
        }
    }

    /// <summary>A console variable.</summary>
    public abstract class BaseConVar
    {
        internal readonly string name;

        protected BaseConVar(string name)
        {
            this.name = name;
        }

        public virtual string GetString() => string.Empty;

        internal abstract void SetString(string newValue);
    }

    /// <summary>A console variable holding a string.</summary>
    internal sealed class StringConVar : BaseConVar
    {
        private string value;

        public StringConVar(string name, string defaultValue)
            : base(name)
        {
            value = defaultValue;
        }

        public override string GetString() => value;

        internal override void SetString(string newValue)
        {
            value = newValue;
        }
    }

    /// <summary>The game console. Whoever starts the game adds it to an object; it then scans for commands.</summary>
    public class Console : MonoBehaviour
    {
        private readonly Dictionary<string, ConCommand> concommandCatalog = new Dictionary<string, ConCommand>();
        private readonly Dictionary<string, BaseConVar> allConVars = new Dictionary<string, BaseConVar>();

        public static Console instance { get; private set; }

        private void Awake()
        {
            instance = this;
            // Only intro_skip is registered as a console variable in this stub, whereas the game's
            // console knows many variables; any other variable name that reaches Execute is
            // reported as not found.
            allConVars["intro_skip"] = new StringConVar("intro_skip", "0");
            foreach (MethodInfo method in SearchableMethods())
            {
                ConCommandAttribute attribute = method.GetCustomAttribute<ConCommandAttribute>();
                if (attribute == null || string.IsNullOrEmpty(attribute.commandName))
                {
                    continue;
                }
                concommandCatalog[attribute.commandName.ToLowerInvariant()] = new ConCommand
                {
                    flags = attribute.flags,
                    helpText = attribute.helpText,
                    action = (ConCommandDelegate)Delegate.CreateDelegate(typeof(ConCommandDelegate), method)
                };
            }
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>Every static method of the assemblies marked for the game's reflection scan.</summary>
        internal static IEnumerable<MethodInfo> SearchableMethods()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!assembly.IsDefined(typeof(HG.Reflection.SearchableAttribute.OptInAttribute), false))
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = Array.FindAll(ex.Types, t => t != null);
                }
                foreach (Type type in types)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        yield return method;
                    }
                }
            }
        }

        public BaseConVar FindConVar(string name)
            => name != null && allConVars.TryGetValue(name.ToLowerInvariant(), out BaseConVar conVar) ? conVar : null;

        /// <summary>Runs a typed line: commands separated by ';', arguments by spaces, quotes group words.</summary>
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            if (cmd == null)
            {
                return;
            }
            foreach (string command in cmd.Split(';'))
            {
                List<string> words = Split(command);
                if (words.Count == 0)
                {
                    continue;
                }
                string name = words[0].ToLowerInvariant();
                words.RemoveAt(0);
                Execute(sender, name, words);
            }
        }

        private void Execute(NetworkUser sender, string name, List<string> args)
        {
            if (concommandCatalog.TryGetValue(name, out ConCommand command))
            {
                try
                {
                    command.action(new ConCommandArgs { userArgs = args, commandName = name, sender = sender });
                }
                catch (ConCommandException ex)
                {
                    Debug.LogError("Command \"" + name + "\" failed: " + ex.Message);
                }
                catch (Exception ex)
                {
                    Debug.LogError("Command \"" + name + "\" failed: " + ex);
                }
                return;
            }
            if (allConVars.TryGetValue(name, out BaseConVar conVar))
            {
                if (args.Count > 0)
                {
                    conVar.SetString(args[0]);
                }
                else
                {
                    Debug.Log(name + " = \"" + conVar.GetString() + "\"");
                }
                return;
            }
            Debug.LogError("Command \"" + name + "\" not found.");
        }

        private static List<string> Split(string line)
        {
            List<string> words = new List<string>();
            StringBuilder word = new StringBuilder();
            bool quoted = false;
            bool any = false;
            foreach (char c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any)
                    {
                        words.Add(word.ToString());
                        word.Clear();
                        any = false;
                    }
                }
                else
                {
                    word.Append(c);
                    any = true;
                }
            }
            if (any)
            {
                words.Add(word.ToString());
            }
            return words;
        }

        /// <summary>What a console command runs.</summary>
        public delegate void ConCommandDelegate(ConCommandArgs args);

        /// <summary>A registered console command.</summary>
        public class ConCommand
        {
            public ConVarFlags flags;
            public string helpText;
            public ConCommandDelegate action;
        }
    }

    /// <summary>The game's own console commands that the plug-in submits.</summary>
    internal static class GameCommands
    {
        /// <summary>The mode a lobby opened later starts with.</summary>
        internal static GameModeIndex chosenGameMode = GameModeIndex.Invalid;

        [ConCommand(commandName = "gamemode", flags = ConVarFlags.None, helpText = "Sets the game mode of the lobby. Usage: gamemode <name>")]
        private static void CCGameMode(ConCommandArgs args)
        {
            string name = args.GetArgString(0);
            GameModeIndex index = GameModeCatalog.FindGameModeIndex(name);
            if (index == GameModeIndex.Invalid)
            {
                throw new ConCommandException("No game mode named \"" + name + "\".");
            }
            chosenGameMode = index;
            if (PreGameController.instance)
            {
                PreGameController.instance.gameModeIndex = index;
            }
        }

        [ConCommand(commandName = "host", flags = ConVarFlags.None, helpText = "Opens a lobby on this machine. Usage: host <0|1>")]
        private static void CCHost(ConCommandArgs args)
        {
            args.CheckArgumentCount(1);
            if (PreGameController.instance || Run.instance)
            {
                throw new ConCommandException("A lobby or run is already open.");
            }
            // The server starts, the host's own client connects and starts, its player is seated.
            NetworkServer.Listen(7777);
            NetworkClient client = ClientScene.ConnectLocalServer();
            NetworkManagerSystem.StartClient(client);
            LocalUserManager.AddUser(NetworkUser.Create(NetworkServer.connections[client.connection.connectionId]));
            PreGameController.Open();
        }

        [ConCommand(commandName = "run_end", flags = ConVarFlags.None, helpText = "Ends the current run.")]
        private static void CCRunEnd(ConCommandArgs args)
        {
            if (!Run.instance)
            {
                throw new ConCommandException("No run is active.");
            }
            UnityEngine.Object.Destroy(Run.instance.gameObject);
        }

        [ConCommand(commandName = "connect", flags = ConVarFlags.None, helpText = "Joins a game. Usage: connect <address>")]
        private static void CCConnect(ConCommandArgs args)
        {
            // This stub only logs the address and opens no connection, unlike the game's connect
            // command, which joins the server at that address.
            Debug.Log("Connecting to " + args.GetArgString(0) + " is not rebuilt in this stand-in.");
        }
    }
}

namespace HG.Reflection
{
    /// <summary>Marks what the game's reflection scan looks at.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public class SearchableAttribute : Attribute
    {
        /// <summary>Marks an assembly whose methods the game's reflection scan reads.</summary>
        [AttributeUsage(AttributeTargets.Assembly)]
        public class OptInAttribute : Attribute
        {
        }
    }
}
