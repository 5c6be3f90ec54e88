/*
 * Exposes the piece catalog's prefab names as a static array.
 */
namespace BelviNex {

  internal static class BuildPieceList {

    public static readonly string[] buildPieces = PieceCatalog.GetPrefabNames();
  }
}
