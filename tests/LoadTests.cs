using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace BelviNex.Tests
{
    [Collection("Plug-in")]
    public sealed class LoadTests
    {
        [Fact]
        public void LoadingBindsTheSettingsLoadsTheFourPiecesAndRegistersTenPatches()
        {
            using (LoadedGame game = new LoadedGame())
            {
                string[] names = PieceCatalog.GetPrefabNames();
                string settings = System.IO.File.ReadAllText(game.ConfigFile);
                Assert.Contains("LockConfiguration = true", settings);
                Assert.All(PieceCatalog.Pieces, definition => Assert.Contains(definition.PrefabName + " = " + definition.DefaultRecipe, settings));

                Assert.Contains("Asset loading finished: requested=4, loaded=4, missing=0.", game.Log);
                Assert.Equal(names, Launch.modResourceLoader.BuildPrefabs.Select(prefab => prefab.name));
                Assert.Contains("Valheim compatibility patches registered: 10.", game.Log);

                Piece.PieceCategory ravenwood;
                Assert.True(RavenwoodBuildMenuCompat.TryGetResolvedCategory(out ravenwood));
                Assert.Equal(ravenwood, PieceManager.Instance.AddPieceCategory("Ravenwood"));
                foreach (GameObject prefab in Launch.modResourceLoader.BuildPrefabs)
                {
                    Piece piece = prefab.GetComponent<Piece>();
                    Assert.Equal(ravenwood, piece.m_category);
                    Assert.True(piece.m_enabled);
                    Assert.True((piece.m_usage & Piece.UsageTagFlags.Ext) != 0);
                    Assert.NotNull(PieceManager.Instance.GetPiece(prefab.name));
                }
            }
        }
    }
}
