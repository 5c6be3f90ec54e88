/*
 * Loads build-piece prefabs from an AssetBundle embedded in the assembly and wires them into the
 * game's network scene, the hammer's piece table and ObjectDB. LoadAssets fills BuildPrefabs
 * first. AddPrefabsToZNetScene then appends those prefabs to ZNetScene.m_prefabs, records the ones
 * it really added in RegisteredBuildPrefabs and sets the registration flag. FinalizeZNetSceneSetup
 * checks that subset against the scene again, points every hammer variant at the Hammer's piece
 * table, adds the registered prefabs to it and copies the workbench guide raven.
 * SetupBuildPiecesListDB and EnsureRuntimeHammerPieces repeat the piece-table step against
 * ObjectDB and clear its build-piece field.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BelviNex {

  /// <summary>
  /// Loads the Rome AssetBundle and exposes the PieceCatalog prefabs.
  /// </summary>
  public sealed class ModResourceLoader {
    /// <summary>
    /// Process-wide flag, so the missing-field warning is logged at most once.
    /// </summary>
    private static bool _loggedMissingObjectDbBuildPiecesField;

    /// <summary>
    /// Resolved once by reflection and null when ObjectDB has no field of that name, which
    /// InvalidateObjectDbBuildPieceCache checks before use.
    /// </summary>
    private static readonly FieldInfo ObjectDbBuildPiecesField = typeof(ObjectDB).GetField(
      "m_buildPieces",
      BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// Hammer variants whose shared item data is pointed at the Hammer's piece table, so all of
    /// them offer the same pieces.
    /// </summary>
    private static readonly string[] HammerNames = new string[] {
      "Hammer",
      "HammerIron",
      "HammerDverger",
      "HammerBlackmetal"
    };

    /// <summary>
    /// Name-to-prefab lookup over ZNetScene.m_prefabs, rebuilt from the scene list at each scene
    /// step.
    /// </summary>
    private readonly PrefabLookupCache _scenePrefabCache = new PrefabLookupCache();
    /// <summary>
    /// Maps the stable hash of each scene prefab name to the first name seen with it, so
    /// RegisterPrefab can refuse a new name whose hash is already taken.
    /// </summary>
    private readonly Dictionary<int, string> _sceneHashNames = new Dictionary<int, string>();
    /// <summary>
    /// Keys are asset file names without extension, matched case-insensitively, and the first
    /// bundle path seen for a name wins.
    /// </summary>
    private readonly Dictionary<string, string> _bundlePrefabPaths = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set only by AddPrefabsToZNetScene. It keeps SetupBuildPiecesListDB from running before
    /// RegisteredBuildPrefabs has been filled.
    /// </summary>
    private bool _sceneRegistrationCompleted;
    /// <summary>
    /// Held for the bundle's lifetime and disposed on the next LoadAssets.
    /// </summary>
    private Stream _bundleStream;

    /// <summary>
    /// Every prefab loaded from the bundle, after shader replacement, in catalog order.
    /// </summary>
    public readonly List<GameObject> BuildPrefabs = new List<GameObject>();
    /// <summary>
    /// The subset of BuildPrefabs that is present in ZNetScene as this exact object. Only these go
    /// into piece tables and receive guide ravens.
    /// </summary>
    public readonly List<GameObject> RegisteredBuildPrefabs = new List<GameObject>();

    public AssetBundle AssetBundle { get; private set; }

    /// <summary>
    /// Resets all lists and the registration flag and unloads the previous bundle before loading,
    /// so calling it again reloads from scratch. If the bundle fails to load, BuildPrefabs stays
    /// empty.
    /// </summary>
    public void LoadAssets() {
      BuildPrefabs.Clear();
      RegisteredBuildPrefabs.Clear();
      _bundlePrefabPaths.Clear();
      _sceneRegistrationCompleted = false;
      // Unload(false) releases the old bundle but keeps objects already loaded from it alive.
      if (AssetBundle != null) AssetBundle.Unload(false);
      if (_bundleStream != null) _bundleStream.Dispose();
      AssetBundle = GetAssetBundleFromResources(PieceCatalog.BundleResourceName);

      if (AssetBundle == null) return;
      CacheBundlePrefabPaths();

      string[] requested = PieceCatalog.GetPrefabNames();
      // Ordinal comparison, so names that differ only in case count as different entries.
      HashSet<string> duplicateGuard = new HashSet<string>(System.StringComparer.Ordinal);
      List<string> missing = new List<string>();

      for (int i = 0; i < requested.Length; i++) {
        string prefabName = requested[i];
        if (string.IsNullOrWhiteSpace(prefabName)) continue;

        // A repeated name is logged and skipped, so each prefab is loaded and added once.
        if (!duplicateGuard.Add(prefabName)) {
          if (Launch.Log != null) {
            Launch.Log.LogWarning("Duplicate piece catalog entry ignored: " + prefabName);
          }

          continue;
        }

        GameObject prefab = LoadPiecePrefab(prefabName);

        if (prefab == null) {
          missing.Add(prefabName);
          continue;
        }

        // Shaders are replaced before the prefab joins BuildPrefabs, so every later step sees the
        // replaced materials.
        ShaderReplacment.Replace(prefab);
        BuildPrefabs.Add(prefab);
      }

      if (Launch.Log != null) {
        // requested counts blank and duplicate entries too. For example, 10 names with 1 blank, 1
        // duplicate and 1 not in the bundle log requested=10, loaded=7, missing=1.
        Launch.Log.LogInfo("Asset loading finished: requested=" + requested.Length + ", loaded=" + BuildPrefabs.Count + ", missing=" + missing.Count + ".");

        if (missing.Count > 0) {
          Launch.Log.LogWarning("AssetBundle is missing build prefab(s): " + string.Join(", ", missing.ToArray()));
        }
      }
    }

    /// <summary>
    /// Returns early without touching the flag when the scene or its prefab list is null.
    /// </summary>
    public void AddPrefabsToZNetScene(ZNetScene scene) {
      if (scene == null || scene.m_prefabs == null) return;

      RegisteredBuildPrefabs.Clear();
      _scenePrefabCache.Rebuild(scene.m_prefabs);
      // Both caches are rebuilt from the live scene list before registering, so conflicts with
      // prefabs added by other code are detected.
      RebuildSceneHashCache(scene.m_prefabs);

      for (int i = 0; i < BuildPrefabs.Count; i++) {
        GameObject prefab = BuildPrefabs[i];
        if (RegisterPrefab(prefab, scene)) RegisteredBuildPrefabs.Add(prefab);
      }

      // Set even if no prefab was registered, which still allows SetupBuildPiecesListDB to run.
      _sceneRegistrationCompleted = true;
    }

    public void FinalizeZNetSceneSetup(ZNetScene scene) {
      if (scene == null || scene.m_prefabs == null) return;

      // Rebuilt again because the scene list may have changed since AddPrefabsToZNetScene.
      _scenePrefabCache.Rebuild(scene.m_prefabs);
      // Must run before SetupBuildPiecesList, so the piece table gets only the prefabs that won
      // their name in the scene.
      RefreshRegisteredBuildPrefabs(scene.m_prefabs);
      SetupBuildPiecesList(scene);
      SetupBuildPiecesListDB();

      SetupRavenGuides(scene.m_prefabs);
    }

    /// <summary>
    /// Uses the Hammer item from ObjectDB rather than the ZNetScene prefab, and returns early until
    /// scene registration has completed.
    /// </summary>
    public void SetupBuildPiecesListDB() {
      ObjectDB db = ObjectDB.instance;
      if (!_sceneRegistrationCompleted || db == null || db.m_items == null) return;

      GameObject hammer = ObjectDbCompat.FindItemPrefab(db, "Hammer");
      PieceTable pieceTable;

      if (!TryGetPieceTable(hammer, out pieceTable)) return;

      AddBuildPrefabsToPieceTable(pieceTable, RegisteredBuildPrefabs);
      RavenwoodBuildMenuCompat.EnsureCategoryOnPieceTable(pieceTable, Piece.PieceCategory.Misc);
      InvalidateObjectDbBuildPieceCache(db);
    }


    /// <summary>
    /// Matches the Hammer's table by reference, or by a non-empty equal name when the table is a
    /// separate instance.
    /// </summary>
    public bool IsHammerPieceTable(PieceTable pieceTable) {
      if (pieceTable == null) return false;

      ObjectDB db = ObjectDB.instance;
      if (db == null) return false;

      GameObject hammer = ObjectDbCompat.FindItemPrefab(db, "Hammer");
      PieceTable hammerTable;
      if (!TryGetPieceTable(hammer, out hammerTable)) return false;

      return ReferenceEquals(pieceTable, hammerTable)
             || (!string.IsNullOrEmpty(pieceTable.name)
                 && string.Equals(pieceTable.name, hammerTable.name, System.StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns how many pieces were added. For example, a table of 40 pieces with 5 registered
    /// prefabs, 2 of them already present, grows to 43 and the method returns 3. It returns 0 for a
    /// non-hammer table or a null piece list.
    /// </summary>
    public int EnsureRuntimeHammerPieces(PieceTable pieceTable) {
      if (!IsHammerPieceTable(pieceTable) || pieceTable.m_pieces == null) return 0;

      int original = pieceTable.m_pieces.Count;
      AddBuildPrefabsToPieceTable(pieceTable, RegisteredBuildPrefabs);
      RavenwoodBuildMenuCompat.EnsureCategoryOnPieceTable(pieceTable, Piece.PieceCategory.Misc);

      if (ObjectDB.instance != null) InvalidateObjectDbBuildPieceCache(ObjectDB.instance);
      return pieceTable.m_pieces.Count - original;
    }

    private void CacheBundlePrefabPaths() {
      _bundlePrefabPaths.Clear();
      if (AssetBundle == null) return;

      string[] names;
      try {
        names = AssetBundle.GetAllAssetNames();
      } catch (System.Exception ex) {
        if (Launch.Log != null) Launch.Log.LogWarning("Could not enumerate AssetBundle paths: " + ex);
        return;
      }

      if (names == null) return;
      for (int i = 0; i < names.Length; i++) {
        string path = names[i];
        // Only .prefab entries are indexed. A path such as "assets/pieces/foo.prefab" is stored
        // under the key "foo".
        if (string.IsNullOrEmpty(path) || !path.EndsWith(".prefab", System.StringComparison.OrdinalIgnoreCase)) continue;

        string fileName = Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrEmpty(fileName)) continue;
        if (!_bundlePrefabPaths.ContainsKey(fileName)) _bundlePrefabPaths.Add(fileName, path);
      }
    }

    private GameObject LoadPiecePrefab(string prefabName) {
      if (AssetBundle == null || string.IsNullOrWhiteSpace(prefabName)) return null;

      // 1) Exact path used by this project.
      string expectedPath = PieceCatalog.AuthoredPiecesPath + prefabName + ".prefab";
      GameObject prefab = TryLoadGameObject(expectedPath);
      if (prefab != null) return prefab;

      // 2) Direct file-name lookup.
      prefab = TryLoadGameObject(prefabName);
      if (prefab != null) return prefab;

      // 3) Precomputed exact-name fallback.
      string path;
      // Keys are case-insensitive, so this last step also finds a prefab whose bundle name differs
      // only in case.
      if (_bundlePrefabPaths.TryGetValue(prefabName, out path)) return TryLoadGameObject(path);

      return null;
    }

    /// <summary>
    /// Exceptions from LoadAsset are swallowed and reported as null, so LoadPiecePrefab falls
    /// through to its next lookup.
    /// </summary>
    private GameObject TryLoadGameObject(string assetName) {
      if (AssetBundle == null || string.IsNullOrEmpty(assetName)) return null;

      try {
        return AssetBundle.LoadAsset<GameObject>(assetName);
      } catch {
        return null;
      }
    }

    private AssetBundle GetAssetBundleFromResources(string filename) {
      Assembly asm = Assembly.GetExecutingAssembly();
      string[] resourceNames = asm.GetManifestResourceNames();
      string match = null;

      for (int i = 0; i < resourceNames.Length; i++) {
        // Manifest resource names carry a prefix, so the first resource ending with the file name,
        // ignoring case, is used.
        if (resourceNames[i].EndsWith(filename, System.StringComparison.OrdinalIgnoreCase)) {
          match = resourceNames[i];
          break;
        }
      }

      if (string.IsNullOrEmpty(match)) {
        if (Launch.Log != null) {
          Launch.Log.LogError("Embedded AssetBundle resource not found: " + filename);
        }

        return null;
      }

      // The bundle reads its assets from the stream, so the stream stays open until the bundle is
      // unloaded.
      _bundleStream = asm.GetManifestResourceStream(match);
      if (_bundleStream == null) return null;

      AssetBundle bundle = AssetBundle.LoadFromStream(_bundleStream);
      if (bundle == null && Launch.Log != null) {
        Launch.Log.LogError("AssetBundle.LoadFromStream returned null for " + match + ".");
      }

      return bundle;
    }

    /// <summary>
    /// Duplicate entries with the same name are skipped silently. Two different names sharing a
    /// hash are logged, and the first name stays the owner.
    /// </summary>
    private void RebuildSceneHashCache(List<GameObject> prefabs) {
      _sceneHashNames.Clear();
      if (prefabs == null) return;

      for (int i = 0; i < prefabs.Count; i++) {
        GameObject prefab = prefabs[i];
        if (prefab == null || string.IsNullOrEmpty(prefab.name)) continue;

        int hash = BrivovelHashCompat.StableHash(prefab.name);
        string existing;

        if (_sceneHashNames.TryGetValue(hash, out existing)) {
          if (existing != prefab.name && Launch.Log != null) {
            Launch.Log.LogError("Existing ZNetScene stable-hash collision: '" + existing + "' and '" + prefab.name + "'.");
          }

          continue;
        }

        _sceneHashNames.Add(hash, prefab.name);
      }
    }

    /// <summary>
    /// Returns true when the prefab is in the scene as this exact object, whether it was just added
    /// or already there. Returns false on a null argument, a name already held by another object
    /// (the existing one wins), or a stable hash owned by another name.
    /// </summary>
    private bool RegisterPrefab(GameObject prefab, ZNetScene scene) {
      if (prefab == null || string.IsNullOrEmpty(prefab.name) || scene == null || scene.m_prefabs == null) {
        return false;
      }

      GameObject existing = _scenePrefabCache.Find(prefab.name, scene.m_prefabs);
      if (existing != null) {
        if (ReferenceEquals(existing, prefab)) return true;

        if (Launch.Log != null) {
          Launch.Log.LogWarning("Prefab name conflict for '" + prefab.name + "'. Existing game/mod prefab wins.");
        }

        return false;
      }

      int hash = BrivovelHashCompat.StableHash(prefab.name);
      string owner;
      if (_sceneHashNames.TryGetValue(hash, out owner)) {
        if (Launch.Log != null) {
          Launch.Log.LogError("Cannot register prefab '" + prefab.name + "': stable hash already belongs to '" + owner + "'.");
        }

        return false;
      }

      scene.m_prefabs.Add(prefab);
      // Both caches are updated at once, so later prefabs in the same pass see this one as taken.
      _scenePrefabCache.Remember(prefab);
      _sceneHashNames[hash] = prefab.name;

      return true;
    }

    private void RefreshRegisteredBuildPrefabs(List<GameObject> scenePrefabs) {
      RegisteredBuildPrefabs.Clear();
      if (scenePrefabs == null) return;

      for (int i = 0; i < BuildPrefabs.Count; i++) {
        GameObject prefab = BuildPrefabs[i];
        if (prefab == null || string.IsNullOrEmpty(prefab.name)) continue;

        GameObject actual = _scenePrefabCache.Find(prefab.name, scenePrefabs);
        // A same-named prefab from other code gives a different reference and is left out.
        if (ReferenceEquals(actual, prefab)) RegisteredBuildPrefabs.Add(prefab);
      }
    }

    private void SetupBuildPiecesList(ZNetScene scene) {
      GameObject hammer = _scenePrefabCache.Find("Hammer", scene.m_prefabs);
      PieceTable pieceTable;

      if (!TryGetPieceTable(hammer, out pieceTable)) {
        if (Launch.Log != null) Launch.Log.LogError("Hammer PieceTable not found in ZNetScene.");
        return;
      }

      // Missing variants, or variants without item shared data, are skipped.
      for (int i = 0; i < HammerNames.Length; i++) {
        GameObject holder = _scenePrefabCache.Find(HammerNames[i], scene.m_prefabs);
        ItemDrop item = holder != null ? holder.GetComponent<ItemDrop>() : null;
        if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) continue;

        item.m_itemData.m_shared.m_buildPieces = pieceTable;
      }

      // Pieces are added only after the variants share the table, so every variant shows them.
      AddBuildPrefabsToPieceTable(pieceTable, RegisteredBuildPrefabs);
      RavenwoodBuildMenuCompat.EnsureCategoryOnPieceTable(pieceTable, Piece.PieceCategory.Misc);
    }

    /// <summary>
    /// Does nothing when nothing is registered or when the workbench has no GuidePoint child with a
    /// raven prefab. Prefabs without their own GuidePoint child are skipped.
    /// </summary>
    private void SetupRavenGuides(List<GameObject> scenePrefabs) {
      if (scenePrefabs == null || RegisteredBuildPrefabs.Count == 0) return;

      GameObject workbench = _scenePrefabCache.Find("piece_workbench", scenePrefabs);
      Transform workbenchGuideRoot = workbench != null ? workbench.transform.Find("GuidePoint") : null;
      GuidePoint workbenchGuide = workbenchGuideRoot != null ? workbenchGuideRoot.GetComponent<GuidePoint>() : null;
      GameObject ravenPrefab = workbenchGuide != null ? workbenchGuide.m_ravenPrefab : null;
      if (ravenPrefab == null) return;

      for (int i = 0; i < RegisteredBuildPrefabs.Count; i++) {
        GameObject prefab = RegisteredBuildPrefabs[i];
        if (prefab == null) continue;

        Transform guideRoot = prefab.transform.Find("GuidePoint");
        GuidePoint guidePoint = guideRoot != null ? guideRoot.GetComponent<GuidePoint>() : null;
        if (guidePoint != null) guidePoint.m_ravenPrefab = ravenPrefab;
      }
    }

    private static bool TryGetPieceTable(GameObject tool, out PieceTable pieceTable) {
      pieceTable = null;
      ItemDrop item = tool != null ? tool.GetComponent<ItemDrop>() : null;
      if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) return false;

      pieceTable = item.m_itemData.m_shared.m_buildPieces;
      // True only when both the table and its piece list exist, so callers can add pieces without
      // further null checks.
      return pieceTable != null && pieceTable.m_pieces != null;
    }

    private static void AddBuildPrefabsToPieceTable(PieceTable table, IList<GameObject> prefabs) {
      if (table == null || table.m_pieces == null || prefabs == null) return;

      // Names are compared ordinally. Seeding from the current table and adding each new name
      // keeps duplicates out, both those already present and repeats within prefabs.
      HashSet<string> existing = new HashSet<string>(System.StringComparer.Ordinal);
      for (int i = 0; i < table.m_pieces.Count; i++) {
        GameObject existingPrefab = table.m_pieces[i];
        if (existingPrefab != null && !string.IsNullOrEmpty(existingPrefab.name)) existing.Add(existingPrefab.name);
      }

      for (int i = 0; i < prefabs.Count; i++) {
        GameObject prefab = prefabs[i];
        if (prefab == null || string.IsNullOrEmpty(prefab.name)) continue;
        // New pieces are appended after the existing ones, in the order given.
        if (existing.Add(prefab.name)) table.m_pieces.Add(prefab);
      }
    }

    private static void InvalidateObjectDbBuildPieceCache(ObjectDB objectDb) {
      if (objectDb == null) return;
      if (ObjectDbBuildPiecesField == null) {
        if (!_loggedMissingObjectDbBuildPiecesField && Launch.Log != null) {
          _loggedMissingObjectDbBuildPiecesField = true;
          Launch.Log.LogWarning("ObjectDB.m_buildPieces was not found; build-piece cache invalidation skipped.");
        }

        return;
      }

      try {
        // Sets ObjectDB.m_buildPieces to null. A failure is logged as a warning and not rethrown.
        ObjectDbBuildPiecesField.SetValue(objectDb, null);
      } catch (System.Exception ex) {
        if (Launch.Log != null) Launch.Log.LogWarning("Could not invalidate ObjectDB build-piece cache: " + ex);
      }
    }

    /// <summary>
    /// Yields lazily and reads BuildPrefabs at the moment of enumeration, skipping null entries.
    /// </summary>
    public IEnumerable<GameObject> EnumerateAudioPrefabs() {
      for (int i = 0; i < BuildPrefabs.Count; i++) {
        if (BuildPrefabs[i] != null) yield return BuildPrefabs[i];
      }
    }
  }
}
