// Stand-in for Jotunn, the Valheim modding library: its piece manager keeps the custom build
// categories and pieces that a plug-in registers; nothing of its work inside the game is rebuilt.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string PieceTable { get; set; }

        public string Category { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        internal readonly GameObject PiecePrefab;

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
        }
    }
}

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private readonly Dictionary<string, Piece.PieceCategory> _categories = new Dictionary<string, Piece.PieceCategory>();
        private readonly Dictionary<string, CustomPiece> _pieces = new Dictionary<string, CustomPiece>();

        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>
        /// A new name gets the next id above the vanilla categories; a known name keeps its id.
        /// </summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            Piece.PieceCategory category;
            if (!_categories.TryGetValue(name, out category))
            {
                category = Piece.PieceCategory.Max + _categories.Count;
                _categories.Add(name, category);
            }

            return category;
        }

        public bool AddPiece(CustomPiece customPiece)
        {
            if (_pieces.ContainsKey(customPiece.PiecePrefab.name)) return false;
            _pieces.Add(customPiece.PiecePrefab.name, customPiece);
            return true;
        }

        public CustomPiece GetPiece(string pieceName)
        {
            CustomPiece piece;
            return _pieces.TryGetValue(pieceName, out piece) ? piece : null;
        }
    }
}

namespace Jotunn.Utils
{
    // Placeholder: the plug-in imports this namespace and calls nothing in it.
    internal static class UtilsPlaceholder
    {
    }
}

namespace Jotunn.Extensions
{
    // Placeholder: the plug-in imports this namespace and calls nothing in it.
    internal static class ExtensionsPlaceholder
    {
    }
}
