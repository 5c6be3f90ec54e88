/*
 * Checks how the plug-in keeps its pieces in the build menu. ObjectDB's Awake and CopyOtherDB must
 * put each build prefab on the hammer table once and apply the recipes again. Opening the hammer
 * menu through UpdateAvailable must restore a removed piece, the Ravenwood tab and its label, and
 * leave another tool's table untouched. Start-up must add the Ext and Door usage tags to the flags
 * a piece already has.
 */
using BelviNex.Example;
using UnityEngine;
using Xunit;

namespace BelviNex.Tests
{
    [Collection("Plug-in")]
    public sealed class BuildMenuTests
    {
        [Fact]
        public void ObjectDbAwakeAndCopyOtherDbPutThePiecesOnItsHammerTableAndReapplyTheRecipes()
        {
            using (LoadedGame game = new LoadedGame())
            {
                game.World.StartUp();
                Piece gate = LoadedGame.Piece("mainwood_gate_bal");

                GameWorld reloaded = new GameWorld();
                // Clearing the gate's resources shows that the new ObjectDB's Awake applies the
                // default FineWood:5,Bronze:5 again; the recipe is not simply left over from the
                // first start-up.
                gate.m_resources = new Piece.Requirement[0];
                reloaded.ObjectDB.gameObject.SetActive(true);
                AssertHoldsThePieces(reloaded.HammerTable);
                Assert.Equal("FineWood:5,Bronze:5", LoadedGame.Recipe("mainwood_gate_bal"));

                GameWorld copied = new GameWorld();
                gate.m_resources = new Piece.Requirement[0];
                // The running instance copies from the fresh world's ObjectDB, and it is that
                // source world's hammer table that must end up holding the pieces.
                ObjectDB.instance.CopyOtherDB(copied.ObjectDB);
                AssertHoldsThePieces(copied.HammerTable);
                Assert.Equal("FineWood:5,Bronze:5", LoadedGame.Recipe("mainwood_gate_bal"));
            }
        }

        [Fact]
        public void OpeningTheHammerMenuReattachesRemovedPiecesAndShowsTheRavenwoodTab()
        {
            using (LoadedGame game = new LoadedGame())
            {
                game.World.StartUp();
                Piece.PieceCategory ravenwood;
                // Only the out value is used here; LoadTests checks that the category resolves at
                // all.
                RavenwoodBuildMenuCompat.TryGetResolvedCategory(out ravenwood);
                PieceTable table = game.World.HammerTable;
                GameObject gate = LoadedGame.Prefab("mainwood_gate_bal");
                table.m_pieces.Remove(gate);
                table.m_categories.Remove(ravenwood);
                // The blanked label at the category's index must be written back as Ravenwood when
                // the menu opens.
                game.World.Hud.m_buildCategoryNames[(int)ravenwood] = string.Empty;
                // A table on a prefab named Cultivator stands for another tool and must come out
                // of UpdateAvailable with no pieces or categories added.
                PieceTable cultivator = GameWorld.CreatePrefab("Cultivator").AddComponent<PieceTable>();

                table.UpdateAvailable();
                cultivator.UpdateAvailable();

                // Single, not Contains, proves the gate and the tab were each added back exactly
                // once.
                Assert.Single(table.m_pieces, gate);
                Assert.Single(table.m_categories, ravenwood);
                Assert.Equal("Ravenwood", game.World.Hud.m_buildCategoryNames[(int)ravenwood]);
                Assert.Empty(cultivator.m_pieces);
                Assert.Empty(cultivator.m_categories);
            }
        }

        [Fact]
        public void PiecesKeepTheirUsageFlagsAndGetDoorAndExtTags()
        {
            using (LoadedGame game = new LoadedGame())
            {
                foreach (GameObject prefab in Launch.modResourceLoader.BuildPrefabs)
                {
                    // Setting Piles first shows that start-up ORs its tags into the existing flags
                    // instead of replacing them.
                    prefab.GetComponent<Piece>().m_usage = Piece.UsageTagFlags.Piles;
                }

                game.World.StartUp();

                foreach (PieceDefinition definition in PieceCatalog.Pieces)
                {
                    Piece.UsageTagFlags usage = LoadedGame.Piece(definition.PrefabName).m_usage;
                    Assert.True(usage.HasFlag(Piece.UsageTagFlags.Piles | Piece.UsageTagFlags.Ext));
                    // Door must be set exactly on the pieces whose prefab name contains gate and
                    // absent on the rest.
                    Assert.Equal(definition.PrefabName.Contains("gate"), usage.HasFlag(Piece.UsageTagFlags.Door));
                }
            }
        }

        /// <summary>
        /// Each build prefab must appear once, so a repeated registration that duplicates a piece
        /// fails here.
        /// </summary>
        private static void AssertHoldsThePieces(PieceTable table)
        {
            foreach (GameObject prefab in Launch.modResourceLoader.BuildPrefabs)
            {
                Assert.Single(table.m_pieces, prefab);
            }
        }
    }
}
