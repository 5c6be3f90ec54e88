/*
 * Runs as a BepInEx plugin that binds its settings, loads and registers its build pieces, and then
 * hooks a fixed set of Valheim methods with callbacks defined in this class. Awake binds a lock
 * flag and one recipe string per catalog piece and hands them to ServerSyncBridge. It then sets up
 * the build category, loads assets and prepares prefabs, creates the Harmony instance and
 * registers ten patches. The patch callbacks fire at the start screen, HUD, audio, ObjectDB,
 * DungeonDB, piece table and ZNetScene, and each one reasserts the category, prefab registration,
 * recipes or effects through the three shared static service objects. Each callback catches and
 * logs its own exceptions, so a failing step does not break the patched game method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;


namespace BelviNex
{
    /// <summary>
    /// Jotunn is a hard dependency with a minimum version of 2.30.1. The other three are soft: the
    /// plugin still loads without them, but when they are present BepInEx loads them first.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", "2.30.1")]
    [BepInDependency("RavenwoodCurrency.rwc", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("com.maxsch.valheim.HammerTime", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.LegacyBuildMenu", BepInDependency.DependencyFlags.SoftDependency)]

    public sealed class Launch : BaseUnityPlugin
    {
        // --- Identity ---
        public const string PluginGUID = "brivovel.beldevio.RavenwoodColosseum";
        public const string PluginName = "RavenwoodColosseum";
        public const string PluginVersion = "1.1.9";
        public static string projectName = "RavenwoodColosseum";

        // --- Shared services ---
        public static readonly ModResourceLoader modResourceLoader = new ModResourceLoader();
        /// <summary>
        /// These instances are static and are created once. Awake and every patch callback below
        /// therefore work on the same loader, builder and effect-replacement state.
        /// </summary>
        public static readonly BuildPieceBuilder buildPieceBuilder = new BuildPieceBuilder();
        public static readonly FxReplacment fxReplacment = new FxReplacment();

        // --- Private state ---
        private static readonly Type[] NoParameters = Type.EmptyTypes;
        /// <summary>
        /// This parameter list selects the ObjectDB.CopyOtherDB overload that takes one ObjectDB.
        /// NoParameters selects the parameterless Awake and Start methods.
        /// </summary>
        private static readonly Type[] OneObjectDbParameter = { typeof(ObjectDB) };
        /// <summary>
        /// Filled by BindConfiguration and read by GetConfiguredRecipe. Keys are prefab names
        /// compared ordinally, so matching is case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> RecipeConfigs = new Dictionary<string, ConfigEntry<string>>(StringComparer.Ordinal);

        /// <summary>
        /// Created once in Awake and cleared in OnDestroy. RegisterPatch uses it directly, so it
        /// must be set before RegisterHarmonyPatches runs.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// Set only after runMaterialFix succeeds. A failed repair leaves it false, so the next
        /// ZNetScene.Awake on a client tries again.
        /// </summary>
        private static bool _materialsFixed;

        // --- BepInEx logger ---
        internal static ManualLogSource Log;

        /// <summary>
        /// Bound in BindConfiguration with a default of true, then passed to ServerSyncBridge as
        /// the locking entry.
        /// </summary>
        public static ConfigEntry<bool> LockConfiguration;

        private void Awake()
        {
            // Assigned first because every helper below checks Log for null before logging.
            Log = Logger;

            // Initialize the embedded ServerSync copy and bind the configuration.
            try
            {
                // The bridge must be initialized before BindConfiguration, which registers each
                // entry with it.
                ServerSyncBridge.Initialize(PluginGUID, PluginName, PluginVersion);
                BindConfiguration();
                Log.LogInfo("Embedded ServerSync initialized (ILRepack).");
            }
            catch (Exception ex)
            {
                // The bridge is reset and the exception is rethrown, so Awake stops here and no
                // assets, pieces or patches are set up.
                ServerSyncBridge.Reset();
                Log.LogError("Configuration/ServerSync initialization failed: " + ex);
                throw;
            }

            // 1) Register the Ravenwood build-menu category at startup.
            InitializeRavenwoodCategoryAtStartup();

            // 2) Tolerant asset load; failures are logged instead of thrown.
            SafeLoadAssets();
            // Runs even if SafeLoadAssets logged a failure, so both calls receive whatever
            // modResourceLoader.BuildPrefabs holds at this point.
            buildPieceBuilder.PrepareLoadedPrefabs(modResourceLoader.BuildPrefabs);
            RavenwoodJotunnRegistrar.RegisterPieces(modResourceLoader.BuildPrefabs);

            // 3) Harmony: ONLY compatibility patches. NEVER call PatchAll().
            try
            {
                // Keeps a single Harmony instance if Awake runs more than once.
                if (_harmony == null)
                    _harmony = new Harmony(PluginGUID);

                // Failures here are only logged. A callback name that does not exist on Launch
                // throws from CreateHarmonyMethod outside RegisterPatch's try, which ends
                // registration of the remaining patches and lands in this catch.
                RegisterHarmonyPatches();
            }
            catch (Exception ex)
            {
                Log.LogError("Harmony patch registration failed: " + ex);
            }
        }

        /// <summary>
        /// UnpatchSelf removes only patches made under this plugin's Harmony ID. The finally block
        /// clears the field whether or not unpatching threw, so a second call skips this block.
        /// </summary>
        private void OnDestroy()
        {
            if (_harmony != null)
            {
                try
                {
                    _harmony.UnpatchSelf();
                }
                catch (Exception ex)
                {
                    if (Log != null) Log.LogError("Harmony unpatch failed: " + ex);
                }
                finally
                {
                    _harmony = null;
                }
            }

            // The bridge is reset even when no Harmony instance was created.
            ServerSyncBridge.Reset();
        }

        /// <summary>
        /// Binds a "Recipes" entry for each catalog piece, keyed by its prefab name and defaulting
        /// to its DefaultRecipe. Each entry is registered for server sync and stored in
        /// RecipeConfigs.
        /// </summary>
        private void BindConfiguration()
        {
            LockConfiguration = Config.Bind("Server", "LockConfiguration", true,
                "Lock synchronized RavenwoodColosseum settings to the server/host values.");
            ServerSyncBridge.AddLockingConfigEntry(LockConfiguration);

            // Clearing the dictionary stops a repeated bind from keeping entries for pieces that
            // are no longer in the catalog.
            RecipeConfigs.Clear();
            for (int i = 0; i < PieceCatalog.Pieces.Length; i++)
            {
                PieceDefinition definition = PieceCatalog.Pieces[i];
                string prefabName = definition.PrefabName;
                ConfigEntry<string> entry = Config.Bind("Recipes", prefabName,
                    definition.DefaultRecipe,
                    "Build recipe for " + prefabName + ". Format: PrefabName:Amount,PrefabName:Amount. Use 'None' for a free piece. Invalid values fall back to the default recipe.");
                ServerSyncBridge.AddConfigEntry(entry);
                RecipeConfigs[prefabName] = entry;
                // prefabName is declared inside the loop, so each handler captures its own piece's
                // name. Changing one recipe only reapplies that piece.
                entry.SettingChanged += delegate
                {
                    buildPieceBuilder.ApplyConfiguredRecipeIfReady(prefabName);
                };
            }
        }

        /// <summary>
        /// Returns null for a null definition and falls back to DefaultRecipe when no entry is
        /// stored. For example, before BindConfiguration has run, "mainwood_gate_bal" yields
        /// "FineWood:5,Bronze:5".
        /// </summary>
        internal static string GetConfiguredRecipe(PieceDefinition definition)
        {
            if (definition == null) return null;

            ConfigEntry<string> entry;
            return RecipeConfigs.TryGetValue(definition.PrefabName, out entry) && entry != null
                ? entry.Value
                : definition.DefaultRecipe;
        }

        private static void InitializeRavenwoodCategoryAtStartup()
        {
            try
            {
                // The value returned here is overwritten by TryGetResolvedCategory's out argument.
                // It is logged only when a category has actually been resolved.
                Piece.PieceCategory category = RavenwoodBuildMenuCompat.GetOrCreateRavenwoodCategory(Piece.PieceCategory.Misc);
                if (Log != null && RavenwoodBuildMenuCompat.TryGetResolvedCategory(out category))
                {
                    Log.LogInfo("Ravenwood category startup registration complete: id="
                        + ((int)category).ToString() + ", provider=" + RavenwoodBuildMenuCompat.GetProviderDescription() + ".");
                }
            }
            catch (Exception ex)
            {
                if (Log != null)
                {
                    Log.LogError("Ravenwood category startup registration failed: " + ex);
                }
            }
        }

        /// <summary>
        /// Asset loading failures are logged and not rethrown, so Awake goes on to register pieces
        /// and patches anyway.
        /// </summary>
        private static void SafeLoadAssets()
        {
            try
            {
                modResourceLoader.LoadAssets();
            }
            catch (Exception ex)
            {
                if (Log != null)
                {
                    Log.LogError("Failed to load RavenwoodColosseum assets: " + ex);
                }
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Managed patch set (replaces Harmony.PatchAll)
        // ─────────────────────────────────────────────────────────────
        private static void RegisterHarmonyPatches()
        {
            // Every RegisterPatch call that returns normally increments exactly one of these
            // counters. With all ten targets found, the log reads "registered: 10". With one
            // target missing, it reads "registered: 9; unavailable integration points: 1".
            int applied = 0;
            int missing = 0;

            // Priority.Last is Harmony's lowest priority, so this postfix runs after other mods'
            // postfixes on the same method.
            RegisterPatch(typeof(FejdStartup), "Awake",
                NoParameters, null, "FejdStartupAwakePostfix", Priority.Last,
                ref applied, ref missing);

            // RegisterPatch gives the prefix and the postfix the same priority. Here both run at
            // First, ahead of other mods' Hud.Awake patches.
            RegisterPatch(typeof(Hud), "Awake",
                NoParameters, "HudAwakePrefix", "HudAwakePostfix", Priority.First,
                ref applied, ref missing);

            RegisterPatch(typeof(AudioMan), "Awake",
                NoParameters, null, "AudioManAwakePostfix", Priority.Normal,
                ref applied, ref missing);

            RegisterPatch(typeof(ObjectDB), "CopyOtherDB",
                OneObjectDbParameter, null, "ObjectDbCopyOtherDbPostfix", Priority.Last,
                ref applied, ref missing);

            RegisterPatch(typeof(ObjectDB), "Awake",
                NoParameters, null, "ObjectDbAwakePostfix", Priority.Last,
                ref applied, ref missing);

            // DungeonDB.Start is registered twice so that its prefix can run at First and its
            // postfix at Last. One call can only give both callbacks the same priority.
            RegisterPatch(typeof(DungeonDB), "Start",
                NoParameters, "DungeonDbStartPrefix", null, Priority.First,
                ref applied, ref missing);

            RegisterPatch(typeof(DungeonDB), "Start",
                NoParameters, null, "DungeonDbStartPostfix", Priority.Last,
                ref applied, ref missing);

            // Reattach Ravenwood pieces before the piece table builds its available
            // list, then mirror the Ravenwood category to the HUD tabs afterwards.
            RegisterPatch(typeof(PieceTable), "UpdateAvailable",
                null, "PieceTableUpdateAvailablePrefix", null, Priority.First,
                ref applied, ref missing);

            // A null parameter list makes RegisterPatch look up UpdateAvailable by name alone,
            // whatever its current signature is.
            RegisterPatch(typeof(PieceTable), "UpdateAvailable",
                null, null, "PieceTableUpdateAvailablePostfix", Priority.Last,
                ref applied, ref missing);

            // Both callbacks run at Last, so this prefix runs after other mods' ZNetScene.Awake
            // prefixes.
            RegisterPatch(typeof(ZNetScene), "Awake",
                NoParameters, "ZNetSceneAwakePrefix", "ZNetSceneAwakePostfix", Priority.Last,
                ref applied, ref missing);

            if (Log != null)
            {
                if (missing == 0)
                {
                    Log.LogInfo("Valheim compatibility patches registered: " + applied + ".");
                }
                else
                {
                    Log.LogWarning("Valheim compatibility patches registered: " + applied
                        + "; unavailable integration points: " + missing + ".");
                }
            }
        }

        /// <summary>
        /// Resolves the target method, builds the prefix and postfix from callbacks on this class
        /// and applies them. A missing target or a failing Patch call increments missing and lets
        /// the remaining registrations continue.
        /// </summary>
        private static void RegisterPatch(Type targetType, string targetName,
            Type[] targetParameters, string prefixName, string postfixName, int priority,
            ref int applied, ref int missing)
        {
            // With null parameters, the lookup is by name only. With a parameter list, that exact
            // overload is required.
            MethodInfo target = targetParameters == null
                ? AccessTools.Method(targetType, targetName)
                : AccessTools.Method(targetType, targetName, targetParameters);

            if (target == null)
            {
                missing++;
                if (Log != null)
                {
                    Log.LogError("Valheim API target is missing: "
                        + FormatMethodSignature(targetType, targetName, targetParameters)
                        + ". This patch was skipped; remaining patches continue.");
                }
                return;
            }

            // A null or empty callback name yields null, so Harmony.Patch then adds only the other
            // callback.
            HarmonyMethod prefix = CreateHarmonyMethod(prefixName, priority);
            HarmonyMethod postfix = CreateHarmonyMethod(postfixName, priority);

            try
            {
                _harmony.Patch(target, prefix, postfix);
                applied++;
            }
            catch (Exception ex)
            {
                missing++;
                if (Log != null)
                {
                    Log.LogError("Failed to patch " + FormatMethodSignature(targetType, targetName, targetParameters) + ": " + ex);
                }
            }
        }

        /// <summary>
        /// Looks up the callback by name on Launch and sets its Harmony priority. AccessTools
        /// searches non-public members, so private static callbacks are found. An unknown name
        /// throws MissingMethodException.
        /// </summary>
        private static HarmonyMethod CreateHarmonyMethod(string callbackName, int priority)
        {
            if (string.IsNullOrEmpty(callbackName)) return null;
            MethodInfo callback = AccessTools.Method(typeof(Launch), callbackName);
            if (callback == null) throw new MissingMethodException(typeof(Launch).FullName, callbackName);
            return new HarmonyMethod(callback) { priority = priority };
        }

        /// <summary>
        /// Builds the text used in log messages. For example, ObjectDB, "CopyOtherDB" and
        /// [ObjectDB] give "ObjectDB.CopyOtherDB(ObjectDB)", and null parameters give
        /// "PieceTable.UpdateAvailable(current-signature)".
        /// </summary>
        private static string FormatMethodSignature(Type type, string methodName, Type[] parameters)
        {
            string text = (type != null ? type.FullName : "<null>") + "." + methodName + "(";
            if (parameters == null) return text + "current-signature)";
            for (int i = 0; i < parameters.Length; i++)
            {
                if (i > 0) text += ", ";
                text += parameters[i] != null ? parameters[i].Name : "<null>";
            }
            return text + ")";
        }

        /// <summary>
        /// Returns false when ZNet.instance is null or the check throws. Material repair therefore
        /// runs in those cases.
        /// </summary>
        private static bool IsDedicatedServer()
        {
            try
            {
                return ZNet.instance != null && ZNet.instance.IsDedicated();
            }
            catch
            {
                return false;
            }
        }

        // ─────────────────────────────────────────────────────────────
        // AudioMan.Awake postfix
        // Rewires our AudioSources onto the master mixer after AudioMan
        // boots.
        // ─────────────────────────────────────────────────────────────
        private static void AudioManAwakePostfix(AudioMan __instance)
        {
            // Without a master mixer there is no group to route to, so the prefabs are left
            // unchanged.
            if (__instance == null || __instance.m_masterMixer == null) return;

            try
            {
                foreach (GameObject prefab in modResourceLoader.EnumerateAudioPrefabs())
                {
                    // Passing true includes inactive children, so sources on disabled child
                    // objects are rerouted as well.
                    AudioSource[] sources = prefab.GetComponentsInChildren<AudioSource>(true);
                    for (int i = 0; i < sources.Length; i++)
                    {
                        AudioSource source = sources[i];
                        if (source != null)
                        {
                            // Every source gets the master mixer's own output group.
                            source.outputAudioMixerGroup = __instance.m_masterMixer.outputAudioMixerGroup;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("Audio routing failed: " + ex);
            }
        }

        // ─────────────────────────────────────────────────────────────
        // FejdStartup.Awake postfix
        // Registers and preloads the mod category on the start screen.
        // ─────────────────────────────────────────────────────────────
        private static void FejdStartupAwakePostfix()
        {
            // The start screen, the HUD prefix and the HUD postfix all call this preparation. It
            // must therefore give the same result when it is repeated.
            PrepareRavenwoodBeforeBuildUi("after FejdStartup.Awake");
        }

        // ─────────────────────────────────────────────────────────────
        // Hud.Awake prefix / postfix
        // Prepares the category and loaded prefabs again around Hud.Awake.
        // ─────────────────────────────────────────────────────────────
        private static void HudAwakePrefix()
        {
            PrepareRavenwoodBeforeBuildUi("before Hud.Awake");
        }

        private static void HudAwakePostfix()
        {
            PrepareRavenwoodBeforeBuildUi("after Hud.Awake");
            RavenwoodBuildMenuCompat.RequestCategoryUiRefresh();
        }

        /// <summary>
        /// The category and prefabs are prepared again before a UI refresh is requested. phase only
        /// labels the log line, and the category from the refresh is replaced by the resolved one
        /// before logging.
        /// </summary>
        private static void PrepareRavenwoodBeforeBuildUi(string phase)
        {
            try
            {
                Piece.PieceCategory category = RavenwoodBuildMenuCompat.RefreshRavenwoodCategory(Piece.PieceCategory.Misc);
                buildPieceBuilder.PrepareLoadedPrefabs(modResourceLoader.BuildPrefabs);
                RavenwoodBuildMenuCompat.RequestCategoryUiRefresh();

                if (Log != null && RavenwoodBuildMenuCompat.TryGetResolvedCategory(out category))
                {
                    Log.LogInfo("Ravenwood build category prepared " + phase + ": id="
                        + ((int)category).ToString() + ", provider=" + RavenwoodBuildMenuCompat.GetProviderDescription()
                        + ", loadedPieces=" + modResourceLoader.BuildPrefabs.Count + ".");
                }
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogWarning("Ravenwood pre-HUD category preparation failed " + phase + ": " + ex);
            }
        }

        private static void ObjectDbCopyOtherDbPostfix()
        {
            TrySyncObjectDbPieceTable();
        }

        private static void ObjectDbAwakePostfix()
        {
            TrySyncObjectDbPieceTable();
        }

        /// <summary>
        /// Called after both ObjectDB.Awake and ObjectDB.CopyOtherDB. The piece list is set up
        /// first, then every recipe is reapplied to it.
        /// </summary>
        private static void TrySyncObjectDbPieceTable()
        {
            try
            {
                modResourceLoader.SetupBuildPiecesListDB();
                buildPieceBuilder.ReapplyAllRecipes();
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogError("ObjectDB PieceTable synchronization failed: " + ex);
            }
        }

        // ─────────────────────────────────────────────────────────────
        // DungeonDB.Start prefix / postfix
        // Refreshes the build-menu integration around external PieceTable indexing.
        // ─────────────────────────────────────────────────────────────
        private static void DungeonDbStartPrefix()
        {
            PrepareRavenwoodBuildMenuIntegration("before external PieceTable indexing", true);
        }

        private static void DungeonDbStartPostfix()
        {
            PrepareRavenwoodBuildMenuIntegration("after external PieceTable indexing", true);
        }

        /// <summary>
        /// Both shown callers pass true, so the category is refreshed before the metadata is
        /// reapplied and the piece list is rebuilt.
        /// </summary>
        private static void PrepareRavenwoodBuildMenuIntegration(string phase, bool refreshCategory)
        {
            try
            {
                if (refreshCategory)
                {
                    RavenwoodBuildMenuCompat.RefreshRavenwoodCategory(Piece.PieceCategory.Misc);
                }

                // Reassert the category and metadata on the registered prefabs.
                buildPieceBuilder.ReapplyRuntimeCategoryAndMetadata();
                // The list is rebuilt after the metadata is reapplied, so it sees the current
                // category on each prefab.
                modResourceLoader.SetupBuildPiecesListDB();
                RavenwoodBuildMenuCompat.RequestCategoryUiRefresh();

                if (Log != null)
                {
                    Piece.PieceCategory category;
                    if (RavenwoodBuildMenuCompat.TryGetResolvedCategory(out category))
                    {
                        Log.LogInfo("Ravenwood build-menu integration " + phase + ": category="
                            + ((int)category).ToString() + ", provider=" + RavenwoodBuildMenuCompat.GetProviderDescription()
                            + ", pieces=" + modResourceLoader.RegisteredBuildPrefabs.Count + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogError("Ravenwood build-menu integration failed " + phase + ": " + ex);
            }
        }

        /// <summary>
        /// Runs immediately before the Hammer piece table builds its available list,
        /// reapplying the category and reattaching any missing Ravenwood pieces.
        /// </summary>
        private static void PieceTableUpdateAvailablePrefix(PieceTable __instance)
        {
            // Piece tables other than the Hammer's are left alone.
            if (__instance == null || !modResourceLoader.IsHammerPieceTable(__instance))
                return;

            try
            {
                buildPieceBuilder.ReapplyRuntimeCategoryAndMetadata();
                // Returns how many pieces had to be reattached. Zero means none were missing, so
                // nothing is logged.
                int repaired = modResourceLoader.EnsureRuntimeHammerPieces(__instance);
                if (repaired > 0 && Log != null)
                {
                    Log.LogInfo("Reattached " + repaired + " Ravenwood build piece(s) to Hammer before PieceTable.UpdateAvailable.");
                }
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogError("Runtime Hammer piece/category repair failed: " + ex);
            }
        }

        /// <summary>
        /// Runs at Last, after the table's available list has been built, to expose the category
        /// and sync the HUD tabs.
        /// </summary>
        private static void PieceTableUpdateAvailablePostfix(PieceTable __instance)
        {
            if (__instance == null || !modResourceLoader.IsHammerPieceTable(__instance))
                return;

            try
            {
                // Expose the category on the piece table and sync the HUD tabs.
                RavenwoodBuildMenuCompat.EnsureCategoryOnPieceTable(__instance, Piece.PieceCategory.Misc);
                RavenwoodBuildMenuCompat.SyncLegacyHudTabs(__instance);
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log.LogWarning("Late Ravenwood category exposure failed: " + ex);
            }
        }

        // ─────────────────────────────────────────────────────────────
        // ZNetScene.Awake prefix / postfix
        //
        // Prefix: register our prefabs with ZNetScene.
        // Postfix: finalize setup, rebind effects, configure build-pieces,
        //          apply shader repair on the client.
        // ─────────────────────────────────────────────────────────────
        private static void ZNetSceneAwakePrefix(ZNetScene __instance)
        {
            // Prefabs are added in the prefix, so they are already in m_prefabs when
            // ZNetScene.Awake itself runs.
            if (__instance == null || __instance.m_prefabs == null) return;

            try
            {
                RavenwoodBuildMenuCompat.GetOrCreateRavenwoodCategory(Piece.PieceCategory.Misc);
                buildPieceBuilder.PrepareLoadedPrefabs(modResourceLoader.BuildPrefabs);
                modResourceLoader.AddPrefabsToZNetScene(__instance);
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogError("ZNetScene prefab registration failed: " + ex);
            }
        }

        /// <summary>
        /// Each step has its own try block, so a failure in one is logged and the later steps still
        /// run. The category is refreshed first, then setup is finalized, effects are rebound,
        /// build pieces are configured, and materials are repaired once on clients.
        /// </summary>
        private static void ZNetSceneAwakePostfix(ZNetScene __instance)
        {
            if (__instance == null || __instance.m_prefabs == null) return;

            try
            {
                RavenwoodBuildMenuCompat.RefreshRavenwoodCategory(Piece.PieceCategory.Misc);
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("Ravenwood category refresh failed: " + ex.Message);
            }

            try
            {
                modResourceLoader.FinalizeZNetSceneSetup(__instance);
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogError("ZNetScene finalization failed: " + ex);
            }

            try
            {
                // The effect replacer gets the scene's full prefab list before each registered
                // build prefab is processed.
                fxReplacment.SetInstance(__instance.m_prefabs);
                for (int i = 0; i < modResourceLoader.RegisteredBuildPrefabs.Count; i++)
                {
                    fxReplacment.ReplaceOnPiece(modResourceLoader.RegisteredBuildPrefabs[i]);
                }
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogError("Runtime effect-reference rebinding failed: " + ex);
            }

            try
            {
                // Runs after effect rebinding and receives both the scene's prefab list and the
                // registered build prefabs.
                buildPieceBuilder.SetupBuildPieces(__instance.m_prefabs, modResourceLoader.RegisteredBuildPrefabs);
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogError("Build-piece configuration failed: " + ex);
            }

            // Skipped on dedicated servers and after the first successful repair.
            if (!_materialsFixed && !IsDedicatedServer())
            {
                try
                {
                    ShaderReplacment.runMaterialFix();
                    _materialsFixed = true;
                }
                catch (Exception ex)
                {
                    if (Log != null) Log.LogError("Shader/material repair failed: " + ex);
                }
            }
        }
    }
}
