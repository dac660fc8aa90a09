/*
 * Gives a client a settings store that mirrors the host's snapshot, rebuilt lazily when the store
 * is read.
 */
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Networking
{
    // A client adopts the host's settings: the store is rebuilt from the host's snapshot in
    // ClientMatchState.Settings whenever its revision changes. Entries that fail to apply keep
    // their defaults.
    internal static class ClientSettings
    {
        private static SettingsStore _store;
        private static int _revision = int.MinValue;

        public static SettingsStore Store
        {
            get
            {
                // The store is rebuilt only when none exists yet or the snapshot revision has
                // moved on. Each rebuild starts from a fresh default store, so a key missing from
                // a newer snapshot goes back to its default instead of keeping its old value.
                if (_store == null || _revision != ClientMatchState.SettingsRevision)
                {
                    var store = UcaSettings.CreateDefaultStore();
                    foreach (var kv in ClientMatchState.Settings)
                    {
                        store.TrySetFromString(kv.Key, kv.Value, out _);
                    }
                    // The field is swapped only once the new store is fully populated, so a caller
                    // still holding the previous store keeps an unchanged copy.
                    _store = store;
                    _revision = ClientMatchState.SettingsRevision;
                }
                return _store;
            }
        }
    }
}
