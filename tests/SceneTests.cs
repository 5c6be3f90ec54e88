/*
 * Checks what the first scene start-up does to the loaded pieces and how it treats names that the
 * game already uses. Each catalog prefab must be added once to ZNetScene and to the hammer table,
 * and HammerIron must point at that table. Guide-point ravens, crafting stations and hit effects
 * must refer to the scene's own objects. Names, descriptions and recipes must come from the
 * catalog, and an audit line must be logged. Names that the game already has, or that clash by
 * stable hash, must not be registered.
 */
using System.Collections.Generic;
using System.Linq;
using BelviNex.Example;
using UnityEngine;
using Xunit;

namespace BelviNex.Tests
{
    [Collection("Plug-in")]
    public sealed class SceneTests
    {
        [Fact]
        public void SceneStartUpRegistersAndConfiguresThePieces()
        {
            using (LoadedGame game = new LoadedGame())
            {
                GameObject sceneHit = GameWorld.CreatePrefab("vfx_RockHit");
                game.World.ZNetScene.m_prefabs.Add(sceneHit);
                // The colosseum's hit effect is pointed at a separate object named vfx_RockHit;
                // start-up must swap it for the scene's prefab of that name, as 932 checks.
                EffectList hit = LoadedGame.Prefab("RavenwoodColosseum_bal").GetComponent<WearNTear>().m_hitEffect;
                hit.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = GameWorld.CreatePrefab("vfx_RockHit") } };

                game.World.StartUp();

                List<GameObject> scene = game.World.ZNetScene.m_prefabs;
                PieceTable table = game.World.HammerTable;
                GameObject hammerIron = scene.Find(prefab => prefab.name == "HammerIron");
                Assert.Same(table, hammerIron.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
                // The workbench's GuidePoint raven is the reference that each piece's own
                // GuidePoint must share.
                GameObject raven = scene.Find(prefab => prefab.name == "piece_workbench").transform.Find("GuidePoint").GetComponent<GuidePoint>().m_ravenPrefab;
                Assert.Same(sceneHit, hit.m_effectPrefabs[0].m_prefab);

                foreach (PieceDefinition definition in PieceCatalog.Pieces)
                {
                    GameObject prefab = LoadedGame.Prefab(definition.PrefabName);
                    Piece piece = prefab.GetComponent<Piece>();
                    Assert.Single(scene, prefab);
                    Assert.Single(table.m_pieces, prefab);
                    Assert.Same(raven, prefab.transform.Find("GuidePoint").GetComponent<GuidePoint>().m_ravenPrefab);
                    Assert.Equal(definition.DisplayName, piece.m_name);
                    Assert.Equal(definition.Description, piece.m_description);
                    // Stonecutter pieces must point at piece_stonecutter and every other piece at
                    // piece_workbench.
                    Assert.Equal(definition.Station == StationTarget.Stonecutter ? "piece_stonecutter" : "piece_workbench", piece.m_craftingStation.name);
                    // This world has no RWc_Lion item, so the default RWc_Lion:40 is priced as
                    // Coins:400, at ten coins each.
                    Assert.Equal(definition.DefaultRecipe.Replace("RWc_Lion:40", "Coins:400"), LoadedGame.Recipe(definition.PrefabName));
                }

                // The audit line must count the four catalog pieces.
                Assert.Contains("Build-piece metadata audit: total=4,", game.Log);
            }
        }

        [Fact]
        public void SceneRegistrationLetsTheGameWinRefusesHashClashesAndAddsNothingTwice()
        {
            using (LoadedGame game = new LoadedGame())
            {
                List<GameObject> scene = game.World.ZNetScene.m_prefabs;
                GameObject gamesGate = GameWorld.CreatePrefab("mainwood_gate_bal");
                // The game already has a mainwood_gate_bal, so the game's object must stay and the
                // plug-in's gate must not be registered.
                scene.Add(gamesGate);
                // "cJ" and "bi" add up to the same stable hash.
                scene.Add(GameWorld.CreatePrefab("cJgwood_gate1_bal"));

                // Under hash * 31 + c, "cJ" gives 99*31+74 = 3143 and "bi" gives 98*31+105 = 3143;
                // with the rest of the names equal, cJgwood_gate1_bal blocks bigwood_gate1_bal.
                game.World.StartUp();
                // Running the registration a second time must add nothing, which the Single checks
                // below confirm.
                Launch.modResourceLoader.AddPrefabsToZNetScene(game.World.ZNetScene);

                string[] registered = { "RavenwoodColosseum_bal", "bigwood_gate2_bal" };
                // Only the two names that neither clash nor already exist are registered, in
                // catalog order.
                Assert.Equal(registered, Launch.modResourceLoader.RegisteredBuildPrefabs.Select(prefab => prefab.name));
                Assert.Single(scene, prefab => prefab.name == "mainwood_gate_bal");
                Assert.Contains(gamesGate, scene);
                Assert.DoesNotContain(scene, prefab => prefab.name == "bigwood_gate1_bal");
                Assert.All(registered, name => Assert.Single(scene, LoadedGame.Prefab(name)));
                // The hammer table must get only the registered prefabs, in the same order.
                Assert.Equal(registered, game.World.HammerTable.m_pieces.Select(prefab => prefab.name));
            }
        }

        [Fact]
        public void WithoutAStonecutterTheColosseumIsBuiltAtTheWorkbench()
        {
            using (LoadedGame game = new LoadedGame())
            {
                // With no piece_stonecutter in the scene, the colosseum's station must fall back
                // to piece_workbench.
                game.World.ZNetScene.m_prefabs.RemoveAll(prefab => prefab.name == "piece_stonecutter");
                game.World.StartUp();

                Assert.Equal("piece_workbench", LoadedGame.Piece("RavenwoodColosseum_bal").m_craftingStation.name);
            }
        }
    }
}
