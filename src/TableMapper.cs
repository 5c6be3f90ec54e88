/*
 * Resolves the workbench and stonecutter CraftingStation components from a prefab list through a
 * lookup cache. SetupTables must run before Workbench or Stonecutter is read; until then both are
 * null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelviNex
{
    internal static class TableMapper
    {
        private static readonly PrefabLookupCache PrefabCache = new PrefabLookupCache();
        /// <summary>
        /// Kept so FindStation can pass the same list to the cache that SetupTables used to rebuild
        /// it.
        /// </summary>
        private static List<GameObject> _prefabs;

        public static CraftingStation Workbench
        {
            get;
            private set;
        }

        public static CraftingStation Stonecutter
        {
            get;
            private set;
        }

        /// <summary>
        /// The cache is rebuilt before either lookup. Workbench is resolved first because it serves
        /// as the stonecutter's fallback. If the workbench is missing, both properties end up null
        /// and two errors are logged.
        /// </summary>
        public static void SetupTables(List<GameObject> prefabs)
        {
            _prefabs = prefabs;
            PrefabCache.Rebuild(prefabs);
            Workbench = FindStation("piece_workbench");
            Stonecutter = FindStation("piece_stonecutter", Workbench);
        }

        /// <summary>
        /// Checks the prefab's root object first, then its children including inactive ones. When
        /// neither has a station, the fallback is returned with a warning, or null is returned with
        /// an error if there is no fallback.
        /// </summary>
        private static CraftingStation FindStation(string prefabName, CraftingStation fallback = null)
        {
            GameObject prefab = PrefabCache.Find(prefabName, _prefabs);
            if (prefab != null)
            {
                CraftingStation station = prefab.GetComponent<CraftingStation>();
                if (station == null)
                {
                    station = prefab.GetComponentInChildren<CraftingStation>(true);
                }

                if (station != null)
                {
                    return station;
                }
            }

            if (fallback != null)
            {
                if (Launch.Log != null)
                {
                    Launch.Log.LogWarning("Crafting station '" + prefabName + "' not found. Falling back to '" + fallback.gameObject.name + "'.");
                }

                return fallback;
            }

            if (Launch.Log != null)
            {
                Launch.Log.LogError("Crafting station not found: " + prefabName);
            }

            return null;
        }
    }
}
