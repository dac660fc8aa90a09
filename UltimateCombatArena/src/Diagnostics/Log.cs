/*
 * The plug-in's logging facade. UcaPlugin.Awake hands it the loader's log source first thing;
 * every other class logs through these four calls.
 */
using BepInEx.Logging;

namespace UltimateCombatArena.Diagnostics
{
    /// <summary>
    /// Writes to the plug-in's log source. Before <see cref="Init"/> the lines go nowhere.
    /// </summary>
    internal static class Log
    {
        private static ManualLogSource _logger;

        public static void Init(ManualLogSource logger)
        {
            _logger = logger;
        }

        public static void Info(string message) => _logger?.LogInfo(message);

        public static void Warning(string message) => _logger?.LogWarning(message);

        public static void Error(string message) => _logger?.LogError(message);

        public static void Debug(string message) => _logger?.LogDebug(message);
    }
}
