using System;
using Jotunn.Managers;
using UnityEngine;

namespace BelviNex {

  /// <summary>
  /// Resolves the "Ravenwood" build-menu category through Jotunn and keeps it on the Hammer's
  /// piece table and the HUD's legacy tabs.
  /// </summary>
  internal static class RavenwoodBuildMenuCompat {
    public const string CategoryName = "Ravenwood";

    private static bool _resolved;
    private static bool _providedByJotunn;
    private static Piece.PieceCategory _category;

    public static Piece.PieceCategory GetOrCreateRavenwoodCategory(Piece.PieceCategory fallback) {
      return _resolved ? _category : RefreshRavenwoodCategory(fallback);
    }

    /// <summary>
    /// Resolves the category again. If Jotunn can't provide it, the fallback is used and logged.
    /// </summary>
    public static Piece.PieceCategory RefreshRavenwoodCategory(Piece.PieceCategory fallback) {
      try {
        _category = PieceManager.Instance.AddPieceCategory(CategoryName);
        _providedByJotunn = true;
      } catch (Exception ex) {
        _category = fallback;
        _providedByJotunn = false;
        if (Launch.Log != null) Launch.Log.LogWarning("Jotunn could not provide the " + CategoryName + " category; using " + fallback + ": " + ex.Message);
      }

      _resolved = true;
      return _category;
    }

    public static bool TryGetResolvedCategory(out Piece.PieceCategory category) {
      category = _category;
      return _resolved;
    }

    public static string GetProviderDescription() {
      return _providedByJotunn ? "Jotunn" : "fallback " + _category;
    }

    /// <summary>
    /// Until the category is resolved the piece keeps the catalog's category.
    /// </summary>
    public static void AssignCategory(Piece piece, Piece.PieceCategory definitionCategory) {
      if (piece == null) return;
      piece.m_category = _resolved ? _category : definitionCategory;
    }

    public static bool IsKnownCategory(Piece.PieceCategory category) {
      return (category >= 0 && category < Piece.PieceCategory.Max) || (_resolved && category == _category);
    }

    /// <summary>
    /// Pieces in the Jotunn-provided category carry the Ext usage tag.
    /// </summary>
    public static void ApplyProviderUsageTag(Piece piece) {
      if (piece != null && _resolved && _providedByJotunn && piece.m_category == _category) {
        piece.m_usage |= Piece.UsageTagFlags.Ext;
      }
    }

    public static void EnsureCategoryOnPieceTable(PieceTable table, Piece.PieceCategory fallback) {
      if (table == null || table.m_categories == null) return;

      Piece.PieceCategory category = GetOrCreateRavenwoodCategory(fallback);
      if (!table.m_categories.Contains(category)) table.m_categories.Add(category);
    }

    /// <summary>
    /// Gives each of the table's categories a label at its id in the HUD's legacy tab names,
    /// growing the list as needed; the Ravenwood category is labelled with its name.
    /// </summary>
    public static void SyncLegacyHudTabs(PieceTable table) {
      Hud hud = Hud.instance;
      if (hud == null || hud.m_buildCategoryNames == null || table == null || table.m_categories == null) return;

      for (int i = 0; i < table.m_categories.Count; i++) {
        Piece.PieceCategory category = table.m_categories[i];
        while (hud.m_buildCategoryNames.Count <= (int)category) hud.m_buildCategoryNames.Add(string.Empty);
        if (_resolved && category == _category) {
          hud.m_buildCategoryNames[(int)category] = CategoryName;
        } else if (string.IsNullOrEmpty(hud.m_buildCategoryNames[(int)category])) {
          hud.m_buildCategoryNames[(int)category] = category.ToString();
        }
      }
    }

    /// <summary>
    /// Without a HUD or a Hammer table yet, the PieceTable.UpdateAvailable postfix does this later.
    /// </summary>
    public static void RequestCategoryUiRefresh() {
      if (Hud.instance == null) return;

      GameObject hammer = ObjectDbCompat.FindItemPrefab(ObjectDB.instance, "Hammer");
      ItemDrop item = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
      PieceTable table = item != null && item.m_itemData != null && item.m_itemData.m_shared != null ? item.m_itemData.m_shared.m_buildPieces : null;
      if (table == null) return;

      EnsureCategoryOnPieceTable(table, Piece.PieceCategory.Misc);
      SyncLegacyHudTabs(table);
    }
  }
}
