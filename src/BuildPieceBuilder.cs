/*
 * Configures the build pieces listed in PieceCatalog on their prefabs. It sets display text,
 * crafting station, build-menu category, the enabled flag and a resource recipe parsed from config
 * text. SetupBuildPieces stores the prefab lists and rebuilds both lookup caches; the recipe and
 * reapply methods return early until those lists are set. Each recipe entry resolves against the
 * full prefab list, then ObjectDB, and finally through a Ravenwood currency conversion to vanilla
 * Coins. PieceMetadataCompat.Apply runs on each piece after it is touched.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace BelviNex
{
    public sealed class BuildPieceBuilder
    {
        /// <summary>
        /// Full prefab list used to resolve recipe items; TryParseRecipe refuses to parse while it
        /// is null, so every recipe fails before SetupBuildPieces.
        /// </summary>
        private List<GameObject> _allPrefabs;
        /// <summary>
        /// List searched for the catalog's own pieces; it is the same list as _allPrefabs when
        /// SetupBuildPieces gets no separate list.
        /// </summary>
        private List<GameObject> _ownedBuildPrefabs;
        /// <summary>
        /// Lookup over _allPrefabs that also remembers prefabs found later through ObjectDB.
        /// </summary>
        private readonly PrefabLookupCache _allPrefabCache = new PrefabLookupCache();
        private readonly PrefabLookupCache _ownedPrefabCache = new PrefabLookupCache();
        /// <summary>
        /// Currency names already warned about, compared case-sensitively, so each fallback warning
        /// appears once per builder.
        /// </summary>
        private readonly HashSet<string> _reportedCurrencyFallbacks = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Enables and categorizes catalog pieces among newly loaded prefabs without touching
        /// names, stations or recipes, so it needs no prior setup. Null lists, null or unnamed
        /// prefabs, names not in the catalog and prefabs without a Piece are skipped.
        /// </summary>
        public void PrepareLoadedPrefabs(IList<GameObject> prefabs)
        {
            if (prefabs == null)
            {
                return;
            }

            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject prefab = prefabs[i];
                if (prefab == null || string.IsNullOrEmpty(prefab.name))
                {
                    continue;
                }

                PieceDefinition definition = PieceCatalog.Find(prefab.name);
                if (definition == null)
                {
                    continue;
                }

                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null)
                {
                    continue;
                }

                RavenwoodBuildMenuCompat.AssignCategory(piece, definition.Category);
                piece.m_enabled = true;
                PieceMetadataCompat.Apply(piece, prefab.name);
            }
        }

        /// <summary>
        /// A null allPrefabs leaves earlier state untouched. Catalog entries with no prefab in the
        /// owned list are counted neither as configured nor as failed.
        /// </summary>
        public void SetupBuildPieces(List<GameObject> allPrefabs, List<GameObject> ownedBuildPrefabs = null)
        {
            if (allPrefabs == null)
            {
                return;
            }

            _allPrefabs = allPrefabs;
            _ownedBuildPrefabs = ownedBuildPrefabs ?? allPrefabs;
            _allPrefabCache.Rebuild(_allPrefabs);
            _ownedPrefabCache.Rebuild(_ownedBuildPrefabs);
            // Runs before the loop so ResolveStation in ConfigurePiece reads stations taken from
            // this prefab list.
            TableMapper.SetupTables(_allPrefabs);

            int configured = 0;
            int failed = 0;

            for (int i = 0; i < PieceCatalog.Pieces.Length; i++)
            {
                PieceDefinition definition = PieceCatalog.Pieces[i];
                GameObject prefab = _ownedPrefabCache.Find(definition.PrefabName, _ownedBuildPrefabs);
                if (prefab == null)
                {
                    continue;
                }

                // An exception is logged and counted per piece, so one broken piece does not stop
                // configuration of the rest.
                try
                {
                    if (ConfigurePiece(prefab, definition))
                    {
                        configured++;
                    }
                    else
                    {
                        failed++;
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    if (Launch.Log != null)
                    {
                        Launch.Log.LogError("Build-piece setup failed for '" + definition.PrefabName + "': " + ex);
                    }
                }
                finally
                {
                    // Metadata is applied even when configuration returned false or threw.
                    PieceMetadataCompat.Apply(prefab.GetComponent<Piece>(), prefab.name);
                }
            }

            if (Launch.Log != null)
            {
                Launch.Log.LogInfo("Build-piece configuration finished: configured=" + configured + ", failed=" + failed + ".");
            }

            PieceMetadataCompat.Audit(_ownedBuildPrefabs);
        }

        /// <summary>
        /// Reapplies only the recipe and metadata of one catalog piece, leaving texts, station and
        /// category as they are. It does nothing before setup, for names not in the catalog, or
        /// when the prefab or its Piece is missing. It uses the caches as they stand, without
        /// rebuilding them.
        /// </summary>
        public void ApplyConfiguredRecipeIfReady(string prefabName)
        {
            if (_allPrefabs == null || _ownedBuildPrefabs == null)
            {
                return;
            }

            PieceDefinition definition = PieceCatalog.Find(prefabName);
            if (definition == null)
            {
                return;
            }

            GameObject prefab = _ownedPrefabCache.Find(definition.PrefabName, _ownedBuildPrefabs);
            if (prefab == null)
            {
                return;
            }

            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                return;
            }

            ApplyRecipe(piece, definition);
            PieceMetadataCompat.Apply(piece, prefab.name);
        }

        /// <summary>
        /// Rebuilds both caches from the stored lists, then reassigns category, enabled flag and
        /// recipe for every catalog piece found. A recipe that fell back to Coins resolves again
        /// here, so it picks up the currency prefab if that can now be found.
        /// </summary>
        public void ReapplyAllRecipes()
        {
            if (_allPrefabs == null || _ownedBuildPrefabs == null)
            {
                return;
            }

            _allPrefabCache.Rebuild(_allPrefabs);
            _ownedPrefabCache.Rebuild(_ownedBuildPrefabs);

            for (int i = 0; i < PieceCatalog.Pieces.Length; i++)
            {
                PieceDefinition definition = PieceCatalog.Pieces[i];
                GameObject prefab = _ownedPrefabCache.Find(definition.PrefabName, _ownedBuildPrefabs);
                if (prefab == null)
                {
                    continue;
                }

                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null)
                {
                    continue;
                }

                RavenwoodBuildMenuCompat.AssignCategory(piece, definition.Category);
                piece.m_enabled = true;
                ApplyRecipe(piece, definition);
                PieceMetadataCompat.Apply(piece, prefab.name);
            }
        }

        /// <summary>
        /// Needs only the owned list and leaves recipes alone, refreshing category, enabled flag
        /// and metadata.
        /// </summary>
        public void ReapplyRuntimeCategoryAndMetadata()
        {
            if (_ownedBuildPrefabs == null)
            {
                return;
            }

            _ownedPrefabCache.Rebuild(_ownedBuildPrefabs);
            for (int i = 0; i < PieceCatalog.Pieces.Length; i++)
            {
                PieceDefinition definition = PieceCatalog.Pieces[i];
                GameObject prefab = _ownedPrefabCache.Find(definition.PrefabName, _ownedBuildPrefabs);
                if (prefab == null)
                {
                    continue;
                }

                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null)
                {
                    continue;
                }

                RavenwoodBuildMenuCompat.AssignCategory(piece, definition.Category);
                piece.m_enabled = true;
                PieceMetadataCompat.Apply(piece, prefab.name);
            }
        }

        /// <summary>
        /// Returns false when the prefab has no Piece. Otherwise it sets texts, station, category
        /// and the enabled flag first, so these stay applied even when the recipe then fails.
        /// </summary>
        private bool ConfigurePiece(GameObject prefab, PieceDefinition definition)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                if (Launch.Log != null)
                {
                    Launch.Log.LogError("Build prefab has no Piece component: " + prefab.name);
                }

                return false;
            }

            piece.m_name = definition.DisplayName;
            piece.m_description = definition.Description;
            piece.m_craftingStation = ResolveStation(definition.Station);
            RavenwoodBuildMenuCompat.AssignCategory(piece, definition.Category);
            piece.m_enabled = true;

            return ApplyRecipe(piece, definition);
        }

        /// <summary>
        /// Tries the configured recipe text and then the definition's default. If both fail,
        /// m_resources keeps its previous value and the method returns false.
        /// </summary>
        private bool ApplyRecipe(Piece piece, PieceDefinition definition)
        {
            string configuredRecipe = Launch.GetConfiguredRecipe(definition);
            Piece.Requirement[] requirements;
            string error;

            if (!TryParseRecipe(configuredRecipe, out requirements, out error))
            {
                if (Launch.Log != null)
                {
                    Launch.Log.LogWarning("Invalid recipe config for '" + definition.PrefabName + "': " + error + " Falling back to default recipe '" + definition.DefaultRecipe + "'.");
                }

                if (!TryParseRecipe(definition.DefaultRecipe, out requirements, out error))
                {
                    if (Launch.Log != null)
                    {
                        Launch.Log.LogError("Default recipe for '" + definition.PrefabName + "' could not be resolved: " + error + " Existing Piece.m_resources was left unchanged.");
                    }

                    return false;
                }
            }

            piece.m_resources = requirements;
            if (Launch.Log != null)
            {
                Launch.Log.LogInfo("Applied build recipe for '" + definition.PrefabName + "': " + FormatRequirements(requirements));
            }

            return true;
        }

        /// <summary>
        /// Parses text such as "Wood:5, Stone:2" into two requirements in that order. "None" in any
        /// case gives an empty array for a free piece, while empty or whitespace-only text is an
        /// error. A failure returns false with error set and requirements null.
        /// </summary>
        private bool TryParseRecipe(string recipe, out Piece.Requirement[] requirements, out string error)
        {
            requirements = null;
            error = null;

            if (_allPrefabs == null)
            {
                error = "prefab database is not ready.";
                return false;
            }

            if (recipe == null)
            {
                error = "value is null.";
                return false;
            }

            string text = recipe.Trim();
            if (string.Equals(text, "None", StringComparison.OrdinalIgnoreCase))
            {
                requirements = new Piece.Requirement[0];
                return true;
            }

            if (text.Length == 0)
            {
                error = "value is empty. Use 'None' explicitly for a free piece.";
                return false;
            }

            // Empty pieces are dropped, so "Wood:1,,Stone:2" or a trailing comma parse; text made
            // only of commas leaves no entries.
            string[] entries = text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (entries.Length == 0)
            {
                error = "no recipe entries were found.";
                return false;
            }

            // Duplicates are checked on the raw names as written, case-sensitively. Amounts are
            // keyed by resolved prefab name, so two different names that resolve to the same
            // prefab, such as two currencies both converted to Coins, are summed into one
            // requirement.
            HashSet<string> seenNames = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<string, ItemDrop> itemByName = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
            Dictionary<string, int> amountByName = new Dictionary<string, int>(StringComparer.Ordinal);
            List<string> orderedNames = new List<string>();

            for (int i = 0; i < entries.Length; i++)
            {
                string entry = entries[i].Trim();
                // Splitting at the last colon keeps any earlier colons in the name. A separator at
                // 0 rejects a missing name, -1 rejects a missing colon, and "Wood:" (separator 4,
                // length 5) rejects a missing amount.
                int separator = entry.LastIndexOf(':');
                if (separator <= 0 || separator >= entry.Length - 1)
                {
                    error = "entry '" + entry + "' must use PrefabName:Amount.";
                    return false;
                }

                string rawName = entry.Substring(0, separator).Trim();
                string rawAmount = entry.Substring(separator + 1).Trim();
                if (rawName.Length == 0)
                {
                    error = "an item prefab name is empty.";
                    return false;
                }

                int requestedAmount;
                // TryParse rejects non-numbers and values beyond Int32, and zero or negative
                // amounts are refused.
                if (!int.TryParse(rawAmount, out requestedAmount) || requestedAmount <= 0)
                {
                    error = "entry '" + entry + "' has an invalid amount; expected a positive integer.";
                    return false;
                }

                if (!seenNames.Add(rawName))
                {
                    error = "duplicate item prefab '" + rawName + "'.";
                    return false;
                }

                string resolvedName;
                int resolvedAmount;
                ItemDrop itemDrop;
                if (!TryResolveRecipeItem(rawName, requestedAmount, out resolvedName, out resolvedAmount, out itemDrop, out error))
                {
                    return false;
                }

                int combinedAmount;
                if (amountByName.TryGetValue(resolvedName, out combinedAmount))
                {
                    // Summing in long catches overflow; for example, two Coins contributions of
                    // 2,000,000,000 each give 4,000,000,000, which is rejected rather than
                    // wrapping negative.
                    long total = (long)combinedAmount + resolvedAmount;
                    if (total > int.MaxValue)
                    {
                        error = "combined amount for '" + resolvedName + "' exceeds Int32.MaxValue.";
                        return false;
                    }

                    amountByName[resolvedName] = (int)total;
                }
                else
                {
                    itemByName.Add(resolvedName, itemDrop);
                    amountByName.Add(resolvedName, resolvedAmount);
                    orderedNames.Add(resolvedName);
                }
            }

            // Requirements keep the order in which each resolved item first appeared. None scale
            // with level, and all are marked recoverable.
            Piece.Requirement[] result = new Piece.Requirement[orderedNames.Count];
            for (int i = 0; i < orderedNames.Count; i++)
            {
                string itemName = orderedNames[i];
                result[i] = new Piece.Requirement
                {
                    m_resItem = itemByName[itemName],
                    m_amount = amountByName[itemName],
                    m_amountPerLevel = 0,
                    m_recover = true
                };
            }

            requirements = result;
            return true;
        }

        /// <summary>
        /// A prefab with ItemDrop found under the requested name wins, and its own name becomes the
        /// key. Otherwise the name is offered to the currency converter: a false result means "not
        /// found", while a true result with an error is still a failure. Only a clean conversion
        /// falls back to the Coins prefab, using the converted amount.
        /// </summary>
        private bool TryResolveRecipeItem(string requestedName, int requestedAmount, out string resolvedName, out int resolvedAmount, out ItemDrop itemDrop, out string error)
        {
            resolvedName = null;
            resolvedAmount = requestedAmount;
            itemDrop = null;
            error = null;

            GameObject prefab = ResolveItemPrefab(requestedName);
            if (prefab != null)
            {
                itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop == null)
                {
                    error = "prefab '" + requestedName + "' has no ItemDrop component.";
                    return false;
                }

                resolvedName = prefab.name;
                return true;
            }

            int coinAmount;
            string conversionError;
            if (!RavenwoodCurrencyCompat.TryConvertToVanillaCoins(requestedName, requestedAmount, out coinAmount, out conversionError))
            {
                error = "item prefab '" + requestedName + "' was not found.";
                return false;
            }

            if (conversionError != null)
            {
                error = conversionError;
                return false;
            }

            GameObject coinsPrefab = ResolveItemPrefab("Coins");
            if (coinsPrefab == null)
            {
                error = "Ravenwood currency '" + requestedName + "' is unavailable and vanilla fallback prefab 'Coins' was not found.";
                return false;
            }

            itemDrop = coinsPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                error = "vanilla fallback prefab 'Coins' has no ItemDrop component.";
                return false;
            }

            resolvedName = coinsPrefab.name;
            // The requested amount is replaced by the converter's coin amount, so the recipe keeps
            // the currency's value in Coins.
            resolvedAmount = coinAmount;
            LogCurrencyFallbackOnce(requestedName);
            return true;
        }

        /// <summary>
        /// The name is added to the set before the logger is checked, so a fallback that occurs
        /// while Log is null is never warned about later.
        /// </summary>
        private void LogCurrencyFallbackOnce(string requestedName)
        {
            if (!_reportedCurrencyFallbacks.Add(requestedName) || Launch.Log == null)
            {
                return;
            }

            Launch.Log.LogWarning("Ravenwood Currency prefab '" + requestedName + "' is unavailable. Recipes will temporarily use vanilla Coins with preserved value (1 " + requestedName + " = " + RavenwoodCurrencyCompat.GetCoinValue(requestedName) + " Coins). Recipes are re-resolved after ObjectDB initialization.");
        }

        /// <summary>
        /// A cached prefab without ItemDrop falls through to ObjectDB. A prefab found there is
        /// remembered in the cache so later lookups hit it directly; callers still check ItemDrop
        /// on the result.
        /// </summary>
        private GameObject ResolveItemPrefab(string itemName)
        {
            GameObject prefab = _allPrefabCache.Find(itemName, _allPrefabs);
            if (prefab != null && prefab.GetComponent<ItemDrop>() != null)
            {
                return prefab;
            }

            GameObject databasePrefab = ObjectDbCompat.FindItemPrefab(ObjectDB.instance, itemName);
            if (databasePrefab != null)
            {
                _allPrefabCache.Remember(databasePrefab);
            }

            return databasePrefab;
        }

        /// <summary>
        /// Stonecutter maps to the stonecutter station, and every other target, including any added
        /// later, maps to the workbench.
        /// </summary>
        private static CraftingStation ResolveStation(StationTarget target)
        {
            switch (target)
            {
                case StationTarget.Stonecutter:
                    return TableMapper.Stonecutter;
                default:
                    return TableMapper.Workbench;
            }
        }

        /// <summary>
        /// Builds log text like "Wood:5,Stone:2". Null entries or entries without an item are
        /// skipped, and "None" stands for no usable entries.
        /// </summary>
        private static string FormatRequirements(Piece.Requirement[] requirements)
        {
            if (requirements == null || requirements.Length == 0)
            {
                return "None";
            }

            List<string> parts = new List<string>(requirements.Length);
            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement requirement = requirements[i];
                if (requirement == null || requirement.m_resItem == null)
                {
                    continue;
                }

                // Prefers the item's GameObject name and uses the component's own name only when
                // that GameObject is null.
                string name = requirement.m_resItem.gameObject != null ? requirement.m_resItem.gameObject.name : requirement.m_resItem.name;
                parts.Add(name + ":" + requirement.m_amount);
            }

            return parts.Count > 0 ? string.Join(",", parts.ToArray()) : "None";
        }
    }
}
