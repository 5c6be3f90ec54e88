/*
 * Fills in usage tags and resource arrays on build pieces and audits a prefab list for metadata
 * problems. Apply ORs tags taken from the piece category with tags inferred from name keywords
 * into the existing m_usage, then lets RavenwoodBuildMenuCompat add its provider tag. Audit only
 * counts and logs problems and changes nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelviNex {

  internal static class PieceMetadataCompat {
    private const int MaxAuditNames = 24;

    public static void Apply(Piece piece, string prefabName) {
      if (piece == null) return;

      // A null requirements array is replaced with an empty one, so code reading m_resources gets
      // an array.
      if (piece.m_resources == null) piece.m_resources = new Piece.Requirement[0];

      piece.m_usage |= InferUsageTags(piece, prefabName);

      RavenwoodBuildMenuCompat.ApplyProviderUsageTag(piece);

      // Req is the last fallback, set only if every earlier step left the usage at None.
      if (piece.m_usage == Piece.UsageTagFlags.None) piece.m_usage = Piece.UsageTagFlags.Req;
    }

    /// <summary>
    /// Returns silently when there is no logger. One prefab can add to several counters but is
    /// named once.
    /// </summary>
    public static void Audit(IList<GameObject> prefabs) {
      if (prefabs == null || Launch.Log == null) return;

      int total = 0;
      int noPiece = 0;
      int disabled = 0;
      int zeroUsage = 0;
      int invalidCategory = 0;
      int missingIcon = 0;
      List<string> examples = new List<string>();

      for (int i = 0; i < prefabs.Count; i++) {
        GameObject prefab = prefabs[i];
        if (prefab == null) continue;
        total++;

        Piece piece = prefab.GetComponent<Piece>();
        if (piece == null) {
          noPiece++;
          // A prefab without a Piece is counted and named with a "[no Piece]" suffix, and its
          // other checks are skipped.
          RememberBadName(examples, prefab.name + "[no Piece]");
          continue;
        }

        bool bad = false;
        if (!piece.m_enabled) { disabled++; bad = true; }
        if (piece.m_usage == Piece.UsageTagFlags.None) { zeroUsage++; bad = true; }
        if (!IsValidCategory(piece.m_category)) { invalidCategory++; bad = true; }
        if (piece.m_icon == null) { missingIcon++; bad = true; }
        if (bad) RememberBadName(examples, prefab.name);
      }

      // Counters report every prefab, while the warning lists at most MaxAuditNames of them.
      Launch.Log.LogInfo("Build-piece metadata audit: total=" + total + ", noPiece=" + noPiece + ", disabled=" + disabled + ", zeroUsage=" + zeroUsage + ", invalidCategory=" + invalidCategory + ", missingIcon=" + missingIcon + ".");

      if (examples.Count > 0) {
        Launch.Log.LogWarning("Build-piece metadata requires attention: " + string.Join(", ", examples.ToArray()));
      }
    }

    private static Piece.UsageTagFlags InferUsageTags(Piece piece, string prefabName) {
      // Trans and Struct are always included. For a name such as "x_stair_wall" in category Misc
      // the result is Req | Trans | Struct | Wall | Climb.
      Piece.UsageTagFlags usage = UsageFromClassicCategory(piece.m_category) | Piece.UsageTagFlags.Trans | Piece.UsageTagFlags.Struct;
      // The explicit prefab name takes precedence over the piece's own name. Lowercasing lets the
      // lowercase keywords below match ordinally.
      string lower = (prefabName ?? piece.name ?? string.Empty).ToLowerInvariant();

      if (ContainsAny(lower, "wall", "plate_wall")) usage |= Piece.UsageTagFlags.Wall | Piece.UsageTagFlags.Trans;

      if (ContainsAny(lower, "stair", "step", "ladder", "ramp")) usage |= Piece.UsageTagFlags.Climb | Piece.UsageTagFlags.Trans;
      if (ContainsAny(lower, "catwalk", "floor", "platform")) usage |= Piece.UsageTagFlags.Floor | Piece.UsageTagFlags.Struct | Piece.UsageTagFlags.Trans;
      if (ContainsAny(lower, "truss", "column", "beam", "frame", "arch", "colosseum")) usage |= Piece.UsageTagFlags.Struct | Piece.UsageTagFlags.Trans;
      if (ContainsAny(lower, "door", "gate", "hatch")) usage |= Piece.UsageTagFlags.Door | Piece.UsageTagFlags.Struct | Piece.UsageTagFlags.Trans;
      if (ContainsAny(lower, "spawner")) usage |= Piece.UsageTagFlags.Spawn | Piece.UsageTagFlags.Req;
      if (ContainsAny(lower, "workbench", "forge", "craft", "roller", "smelter", "kiln", "oven", "windmill", "spinning")) usage |= Piece.UsageTagFlags.Ward;

      return usage;
    }

    private static Piece.UsageTagFlags UsageFromClassicCategory(Piece.PieceCategory category) {
      switch (category) {
        case Piece.PieceCategory.Crafting: return Piece.UsageTagFlags.Ward;
        case Piece.PieceCategory.BuildingWorkbench:
        case Piece.PieceCategory.BuildingStonecutter:
          return Piece.UsageTagFlags.Trans;
        case Piece.PieceCategory.Furniture: return Piece.UsageTagFlags.Ext;
        case Piece.PieceCategory.Food: return Piece.UsageTagFlags.Gap1;
        case Piece.PieceCategory.Meads: return Piece.UsageTagFlags.Piles;
        case Piece.PieceCategory.Max: return Piece.UsageTagFlags.WTrans;
        case Piece.PieceCategory.Misc: return Piece.UsageTagFlags.Req;
        // Categories without a case add no tags, and the name keywords still apply.
        default: return Piece.UsageTagFlags.None;
      }
    }

    private static bool IsValidCategory(Piece.PieceCategory category) {
      return RavenwoodBuildMenuCompat.IsKnownCategory(category);
    }

    private static bool ContainsAny(string value, params string[] needles) {
      if (string.IsNullOrEmpty(value) || needles == null) return false;
      for (int i = 0; i < needles.Length; i++) {
        string needle = needles[i];
        // Empty needles are ignored, and any one match is enough.
        if (!string.IsNullOrEmpty(needle) && value.IndexOf(needle, StringComparison.Ordinal) >= 0) return true;
      }
      return false;
    }

    private static void RememberBadName(List<string> names, string name) {
      // Names beyond the cap are dropped, and the counters still include them.
      if (names.Count >= MaxAuditNames) return;
      if (!string.IsNullOrEmpty(name)) names.Add(name);
    }
  }
}
