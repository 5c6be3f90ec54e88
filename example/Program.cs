using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelviNex.Example
{
    /// <summary>
    /// Starts the game in the stand-ins with the plug-in loaded and prints the Hammer's build menu.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            GameWorld world = new GameWorld();
            GameWorld.LoadPlugin();
            world.StartUp();

            List<string> labels = world.Hud.m_buildCategoryNames;
            Console.WriteLine();
            Console.WriteLine("Hammer build menu:");
            foreach (Piece.PieceCategory category in world.HammerTable.m_categories)
            {
                // Indexes the names list by category id, so a category whose id lies past the end
                // of the list throws here.
                Console.WriteLine("[" + labels[(int)category] + "]");
                foreach (GameObject prefab in world.HammerTable.m_pieces)
                {
                    Piece piece = prefab.GetComponent<Piece>();
                    if (piece == null || piece.m_category != category) continue;

                    List<string> recipe = new List<string>();
                    foreach (Piece.Requirement requirement in piece.m_resources)
                    {
                        recipe.Add(requirement.m_resItem.name + " x" + requirement.m_amount);
                    }

                    // For example "  Bench | station: piece_workbench | recipe: Stone x2"; a piece
                    // without a station prints "none", and one without requirements prints "free".
                    Console.WriteLine("  " + piece.m_name + " | station: "
                        + (piece.m_craftingStation != null ? piece.m_craftingStation.name : "none")
                        + " | recipe: " + (recipe.Count > 0 ? string.Join(", ", recipe) : "free"));
                }
            }
        }
    }
}
