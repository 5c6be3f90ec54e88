using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BelviNex {

  /// <summary>
  /// Hands the catalog pieces to Jotunn for the Hammer's Ravenwood tab.
  /// </summary>
  internal static class RavenwoodJotunnRegistrar {

    /// <summary>
    /// Prefabs without a Piece, outside the catalog or already known to Jotunn are skipped.
    /// </summary>
    public static void RegisterPieces(IList<GameObject> prefabs) {
      if (prefabs == null) return;

      int registered = 0;
      for (int i = 0; i < prefabs.Count; i++) {
        GameObject prefab = prefabs[i];
        if (prefab == null || prefab.GetComponent<Piece>() == null || PieceCatalog.Find(prefab.name) == null) continue;
        if (PieceManager.Instance.GetPiece(prefab.name) != null) continue;

        PieceConfig config = new PieceConfig {
          PieceTable = "Hammer",
          Category = RavenwoodBuildMenuCompat.CategoryName
        };
        PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
        registered++;
      }

      if (Launch.Log != null) Launch.Log.LogInfo("Registered " + registered + " Ravenwood build piece(s) with Jotunn.");
    }
  }
}
