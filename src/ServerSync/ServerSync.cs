/*
 * Wraps BepInEx config entries and custom values so ServerSync can synchronize them. Each wrapper
 * routes a local assignment either into the live value or into a stored local base value.
 */
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync
{
	[PublicAPI]
	internal abstract class OwnConfigEntryBase
	{
		public abstract BepInEx.Configuration.ConfigEntryBase BaseConfig { get; }

		/// <summary>
		/// When non-null, local assignments on a SyncedConfigEntry go here instead of into the
		/// config entry.
		/// </summary>
		public object LocalBaseValue;

		public bool SynchronizedConfig = true;
	}

	[PublicAPI]
	internal class SyncedConfigEntry<T> : OwnConfigEntryBase
	{
		public readonly ConfigEntry<T> SourceConfig;

		public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

		public override BepInEx.Configuration.ConfigEntryBase BaseConfig => SourceConfig;

		public T Value
		{
			get => SourceConfig.Value;
			set => SourceConfig.Value = value;
		}

		/// <summary>
		/// With no stored local value the entry itself is written; otherwise only the stored local
		/// value changes.
		/// </summary>
		public void AssignLocalValue(T value)
		{
			if (LocalBaseValue == null)
			{
				Value = value;
			}
			else
			{
				LocalBaseValue = value;
			}
		}
	}

	[PublicAPI]
	internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
	{
		public T Value
		{
			get => (T)BoxedValue;
			set => BoxedValue = value;
		}

		public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) : base(configSync, identifier, typeof(T), priority)
		{
			Value = value;
		}

		/// <summary>
		/// localIsOwner, from the base class, decides whether the live value or LocalBaseValue
		/// receives the assignment.
		/// </summary>
		public void AssignLocalValue(T value)
		{
			if (localIsOwner)
			{
				Value = value;
			}
			else
			{
				LocalBaseValue = value;
			}
		}
	}

	internal class ConfigurationManagerAttributes
	{
		[UsedImplicitly] public bool? ReadOnly = false;
	}
}
