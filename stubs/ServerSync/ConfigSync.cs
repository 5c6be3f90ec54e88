// Replacement for the rest of ServerSync, the settings synchronisation library that the plug-in
// embeds, written from the plug-in's own calls. The game network that would carry a server's values
// is not rebuilt: this side's values are the ones in force.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
	[PublicAPI]
	internal class ConfigSync
	{
		public readonly string Name;
		public string DisplayName;
		public string CurrentVersion;
		public string MinimumRequiredVersion;

		internal readonly List<OwnConfigEntryBase> allConfigs = new List<OwnConfigEntryBase>();
		internal readonly List<CustomSyncedValueBase> allCustomValues = new List<CustomSyncedValueBase>();
		internal OwnConfigEntryBase lockedConfig;

		public ConfigSync(string name) => Name = name;

		/// <summary>
		/// The entry that locks the synchronized settings to the server's values; it is synced too.
		/// </summary>
		public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
		{
			lockedConfig = AddConfigEntry(lockingConfig);
		}

		/// <summary>
		/// Registering the same entry again returns the synced entry kept for it.
		/// </summary>
		public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
		{
			foreach (OwnConfigEntryBase kept in allConfigs)
			{
				if (ReferenceEquals(kept.BaseConfig, configEntry))
				{
					return (SyncedConfigEntry<T>)kept;
				}
			}

			SyncedConfigEntry<T> synced = new SyncedConfigEntry<T>(configEntry);
			allConfigs.Add(synced);
			return synced;
		}
	}

	[PublicAPI]
	internal abstract class CustomSyncedValueBase
	{
		public readonly string Identifier;
		public object LocalBaseValue;

		/// <summary>
		/// With no server to answer to, this side owns every value.
		/// </summary>
		protected bool localIsOwner = true;

		public object BoxedValue;

		protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
		{
			Identifier = identifier;
			configSync.allCustomValues.Add(this);
		}
	}
}
