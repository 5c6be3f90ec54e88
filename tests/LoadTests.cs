/*
 * Checks what loading the plug-in sets up and what destroying it takes down. After a load, the
 * settings file holds the lock and the default recipes, and the log reports four prefabs loaded
 * and ten patches registered. Each piece is in the Ravenwood category and known to PieceManager.
 * ServerSync carries the lock and recipe entries at the plug-in's version. After Dispose, a fresh
 * world starts up with no pieces added and the sync refusing new entries.
 */
using System;
using System.Linq;
using System.Reflection;
using BelviNex.Example;
using Jotunn.Managers;
using ServerSync;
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
                // After loading, the file must already hold the lock entry, and each piece's
                // default recipe must appear as its own "name = recipe" line.
                Assert.Contains("LockConfiguration = true", settings);
                Assert.All(PieceCatalog.Pieces, definition => Assert.Contains(definition.PrefabName + " = " + definition.DefaultRecipe, settings));

                Assert.Contains("Asset loading finished: requested=4, loaded=4, missing=0.", game.Log);
                // BuildPrefabs keeps the catalog's order, so its names must equal GetPrefabNames
                // element by element.
                Assert.Equal(names, Launch.modResourceLoader.BuildPrefabs.Select(prefab => prefab.name));
                Assert.Contains("Valheim compatibility patches registered: 10.", game.Log);

                Piece.PieceCategory ravenwood;
                Assert.True(RavenwoodBuildMenuCompat.TryGetResolvedCategory(out ravenwood));
                // Asking for the category by name again must return the same id, so the resolved
                // category is the one registered as Ravenwood.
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

        [Fact]
        public void TheSettingsAreRegisteredWithOneConfigSyncAtThePluginsVersion()
        {
            // Loading and disposing once first means the entries checked below must come from the
            // second load alone, with nothing left over from the first.
            new LoadedGame().Dispose();
            using (LoadedGame game = new LoadedGame())
            {
                ConfigSync sync = (ConfigSync)typeof(ServerSyncBridge).GetField("_sync", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.Equal(Launch.PluginGUID, sync.Name);
                Assert.Equal(Launch.PluginName, sync.DisplayName);
                Assert.Equal(Launch.PluginVersion, sync.CurrentVersion);
                Assert.Equal(Launch.PluginVersion, sync.MinimumRequiredVersion);
                Assert.Same(Launch.LockConfiguration, sync.lockedConfig.BaseConfig);

                // Bind with the section and key already bound returns the existing entry, so these
                // are the plug-in's own recipe entries in catalog order.
                object[] recipes = PieceCatalog.GetPrefabNames().Select(name => (object)game.Plugin.Config.Bind("Recipes", name, string.Empty, string.Empty)).ToArray();
                // The order must be the lock first and then one entry per recipe, with no
                // duplicates.
                Assert.Equal(new object[] { Launch.LockConfiguration }.Concat(recipes), sync.allConfigs.Select(entry => (object)entry.BaseConfig));
                Assert.All(sync.allConfigs, entry => Assert.True(entry.SynchronizedConfig));
            }
        }

        [Fact]
        public void DestroyingThePluginRemovesItsPatchesAndResetsTheSync()
        {
            // Only a destroyed plug-in is left before the fresh world starts up.
            new LoadedGame().Dispose();

            GameWorld world = new GameWorld();
            world.StartUp();

            // With the plug-in gone, start-up must add no catalog prefab to the scene and no piece
            // to the hammer table.
            Assert.DoesNotContain(world.ZNetScene.m_prefabs, prefab => PieceCatalog.Find(prefab.name) != null);
            Assert.Empty(world.HammerTable.m_pieces);
            // Once the sync has been reset, adding a locking entry must throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => ServerSyncBridge.AddLockingConfigEntry(Launch.LockConfiguration));
        }
    }
}
