/*
 * Wraps a single ServerSync ConfigSync for the plugin's config entries. Initialize must run first;
 * the Add methods throw InvalidOperationException before that or after Reset.
 */
using System;
using BepInEx.Configuration;
using ServerSync;

namespace BelviNex {
  internal static class ServerSyncBridge {
    private static ConfigSync _sync;

    internal static void Initialize(string pluginGuid, string displayName, string version) {
      _sync = new ConfigSync(pluginGuid) {
        DisplayName = displayName,
        CurrentVersion = version,
        MinimumRequiredVersion = version
      };
    }

    internal static void AddLockingConfigEntry(ConfigEntry<bool> entry) {
      GetSync().AddLockingConfigEntry(entry);
    }

    internal static void AddConfigEntry<T>(ConfigEntry<T> entry) {
      SyncedConfigEntry<T> synced = GetSync().AddConfigEntry(entry);
      // Marks the entry as synchronized, so ServerSync can replace its value with the server's.
      synced.SynchronizedConfig = true;
    }

    internal static void Reset() {
      _sync = null;
    }

    private static ConfigSync GetSync() {
      if (_sync == null) throw new InvalidOperationException("ServerSyncBridge was used before successful initialization.");
      return _sync;
    }
  }
}
