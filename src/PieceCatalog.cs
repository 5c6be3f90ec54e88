/*
 * Holds the fixed list of build pieces: prefab name, display text, crafting station, category and
 * default recipe for each. It also provides a lookup by prefab name. Launch.BindConfiguration
 * creates one recipe setting per entry, and GetConfiguredRecipe falls back to DefaultRecipe. A
 * recipe string is comma-separated "PrefabName:Amount" pairs, so "FineWood:5,Bronze:5" means five
 * of each.
 */
using System;
using System.Collections.Generic;

namespace BelviNex
{
    /// <summary>
    /// Immutable record, with every field set once in the constructor.
    /// </summary>
    internal sealed class PieceDefinition
    {
        public readonly string PrefabName;
        public readonly string DisplayName;
        public readonly string Description;
        public readonly StationTarget Station;
        public readonly Piece.PieceCategory Category;
        public readonly string DefaultRecipe;

        public PieceDefinition(string prefabName, string displayName, string description,
            StationTarget station, Piece.PieceCategory category, string defaultRecipe)
        {
            PrefabName = prefabName;
            DisplayName = displayName;
            Description = description;
            Station = station;
            Category = category;
            DefaultRecipe = defaultRecipe;
        }
    }

    internal static class PieceCatalog
    {
        public const string BundleResourceName = "brivovelrome";
        public const string AuthoredPiecesPath = "Assets/Custom/Comission/Rome/Pieces/";

        /// <summary>
        /// Array order sets the order in which recipe settings are bound.
        /// </summary>
        public static readonly PieceDefinition[] Pieces = new PieceDefinition[]
        {
            new PieceDefinition("RavenwoodColosseum_bal", "Ravenwood Colosseum", string.Empty, StationTarget.Stonecutter, Piece.PieceCategory.Misc, "Stone:1000,FineWood:200,BronzeNails:500,RWc_Lion:40"),
            new PieceDefinition("mainwood_gate_bal", "Main Colosseum Gate", "Main gates for the Colosseum", StationTarget.Workbench, Piece.PieceCategory.Misc, "FineWood:5,Bronze:5"),
            new PieceDefinition("bigwood_gate1_bal", "Colosseum Gate 2", "Inner gates for the Colosseum", StationTarget.Workbench, Piece.PieceCategory.Misc, "FineWood:8,Bronze:8"),
            new PieceDefinition("bigwood_gate2_bal", "Colosseum Gate 1", "Inner gates for the Colosseum", StationTarget.Workbench, Piece.PieceCategory.Misc, "FineWood:8,Bronze:8")
        };

        /// <summary>
        /// Static initializers run in textual order, so Pieces is already filled when BuildLookup
        /// runs. Moving this field above Pieces would leave the lookup without entries.
        /// </summary>
        private static readonly Dictionary<string, PieceDefinition> ByPrefab = BuildLookup();

        /// <summary>
        /// Trims the input and matches ordinally. " mainwood_gate_bal " finds its entry,
        /// "Mainwood_gate_bal" does not, and null or blank input returns null.
        /// </summary>
        public static PieceDefinition Find(string prefabName)
        {
            if (string.IsNullOrWhiteSpace(prefabName)) return null;
            PieceDefinition definition;
            return ByPrefab.TryGetValue(prefabName.Trim(), out definition) ? definition : null;
        }

        /// <summary>
        /// Returns a new array on each call, so callers may change it without affecting Pieces.
        /// </summary>
        public static string[] GetPrefabNames()
        {
            string[] names = new string[Pieces.Length];
            for (int i = 0; i < Pieces.Length; i++) names[i] = Pieces[i].PrefabName;
            return names;
        }

        /// <summary>
        /// Skips null definitions and blank names. When two entries share a prefab name, the first
        /// one is kept.
        /// </summary>
        private static Dictionary<string, PieceDefinition> BuildLookup()
        {
            Dictionary<string, PieceDefinition> lookup = new Dictionary<string, PieceDefinition>(StringComparer.Ordinal);
            for (int i = 0; i < Pieces.Length; i++)
            {
                PieceDefinition definition = Pieces[i];
                if (definition == null || string.IsNullOrWhiteSpace(definition.PrefabName))
                    continue;
                if (!lookup.ContainsKey(definition.PrefabName)) lookup.Add(definition.PrefabName, definition);
            }
            return lookup;
        }
    }
}
