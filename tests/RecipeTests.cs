/*
 * Checks how a recipe in the Recipes settings section becomes a piece's Piece.Requirement array,
 * written out by LoadedGame.Recipe as Item:Amount pairs. The tests cover a valid recipe, invalid
 * ones that fall back to the default with a warning, and a failing default that leaves the old
 * array in place. They also cover "none" for a free piece, dropping empty entries, and merging
 * repeated items. RWc_Lion is priced in Coins unless the game has that item. A changed recipe is
 * reapplied only after the scene has started.
 */
using BelviNex.Example;
using Xunit;

namespace BelviNex.Tests
{
    [Collection("Plug-in")]
    public sealed class RecipeTests
    {
        [Fact]
        public void ARecipeWrittenInTheSettingsFileBecomesThePiecesResources()
        {
            using (LoadedGame game = new LoadedGame("mainwood_gate_bal = Stone:3,FineWood:2"))
            {
                game.World.StartUp();

                Assert.Equal("Stone:3,FineWood:2", LoadedGame.Recipe("mainwood_gate_bal"));
                Piece.Requirement stone = LoadedGame.Piece("mainwood_gate_bal").m_resources[0];
                // Entries parsed from a recipe get m_amountPerLevel 0 and keep m_recover true.
                Assert.Equal(0, stone.m_amountPerLevel);
                Assert.True(stone.m_recover);
            }
        }

        /// <summary>
        /// Each string must be refused. The cases are a blank value, a missing amount, amounts of
        /// 0, -1 or x, an item named twice, and an unknown item. Resin exists here but lacks an
        /// ItemDrop. RWc_Bear is unknown. The last two overflow an int: a lion costs ten coins (as
        /// 869 shows), so 300000000 lions are 3,000,000,000 coins, and 2147483647 coins plus 10
        /// more pass int.MaxValue.
        /// </summary>
        [Theory]
        [InlineData(" ")]
        [InlineData("Stone")]
        [InlineData("Stone:0")]
        [InlineData("Stone:-1")]
        [InlineData("Stone:x")]
        [InlineData("Stone:1,Stone:2")]
        [InlineData("Nothing:1")]
        [InlineData("Resin:1")]
        [InlineData("RWc_Bear:1")]
        [InlineData("RWc_Lion:300000000")]
        [InlineData("Coins:2147483647,RWc_Lion:1")]
        public void AnInvalidRecipeFallsBackToTheDefaultWithAWarning(string recipe)
        {
            using (LoadedGame game = new LoadedGame())
            {
                // This Resin prefab has no ItemDrop, unlike the lion at 878, so it is not accepted
                // as a resource.
                game.World.ObjectDB.m_items.Add(GameWorld.CreatePrefab("Resin"));
                game.World.StartUp();
                // Emptying the resources first makes the fallback visible: the default must be
                // written back.
                LoadedGame.Piece("mainwood_gate_bal").m_resources = new Piece.Requirement[0];

                game.SetRecipe("mainwood_gate_bal", recipe);

                Assert.Equal("FineWood:5,Bronze:5", LoadedGame.Recipe("mainwood_gate_bal"));
                Assert.Contains("Invalid recipe config for 'mainwood_gate_bal'", game.Log);
            }
        }

        [Fact]
        public void WhenTheDefaultFailsTooThePieceKeepsItsResources()
        {
            using (LoadedGame game = new LoadedGame())
            {
                // Removing Bronze from both the item list and the scene makes the default
                // FineWood:5,Bronze:5 unresolvable.
                game.World.ObjectDB.m_items.RemoveAll(item => item.name == "Bronze");
                game.World.ZNetScene.m_prefabs.RemoveAll(item => item.name == "Bronze");
                game.World.StartUp();
                Piece gate = LoadedGame.Piece("mainwood_gate_bal");
                Piece.Requirement[] kept = gate.m_resources;

                game.SetRecipe("mainwood_gate_bal", "Nothing:1");

                // Assert.Same shows that the old array itself is kept, not only its contents.
                Assert.Same(kept, gate.m_resources);
                Assert.Contains("Default recipe for 'mainwood_gate_bal' could not be resolved", game.Log);
            }
        }

        [Fact]
        public void NoneInAnyCaseGivesAFreePiece()
        {
            // The value "nOnE" shows that none is matched in any letter case.
            using (LoadedGame game = new LoadedGame("mainwood_gate_bal = nOnE"))
            {
                game.World.StartUp();

                Assert.Empty(LoadedGame.Piece("mainwood_gate_bal").m_resources);
            }
        }

        [Fact]
        public void EmptyEntriesAreDroppedAndTheLionIsPaidInCoinsMergedInFirstSeenOrder()
        {
            using (LoadedGame game = new LoadedGame("mainwood_gate_bal = Coins:5,,Stone:2,RWc_Lion:3"))
            {
                game.World.StartUp();

                // RWc_Lion:3 becomes 3 × 10 = 30 Coins, which is added to the earlier Coins:5 for
                // 35 and kept in Coins' first-seen slot, ahead of Stone; the empty entry between
                // them is skipped.
                Assert.Equal("Coins:35,Stone:2", LoadedGame.Recipe("mainwood_gate_bal"));
            }
        }

        [Fact]
        public void ALionItemInTheGameIsUsedAsItIs()
        {
            using (LoadedGame game = new LoadedGame())
            {
                // Once the world has an RWc_Lion item with an ItemDrop, RWc_Lion:40 stays as
                // written instead of becoming Coins:400.
                game.World.ObjectDB.m_items.Add(GameWorld.CreatePrefab("RWc_Lion").AddComponent<ItemDrop>().gameObject);
                game.World.StartUp();

                Assert.Equal("Stone:1000,FineWood:200,BronzeNails:500,RWc_Lion:40", LoadedGame.Recipe("RavenwoodColosseum_bal"));
            }
        }

        [Fact]
        public void AChangedRecipeIsReappliedToItsPieceOnlyOnceTheSceneExists()
        {
            using (LoadedGame game = new LoadedGame())
            {
                game.SetRecipe("mainwood_gate_bal", "Stone:1");
                // Before start-up the change is not applied, and the gate still has no resources.
                Assert.Empty(LoadedGame.Piece("mainwood_gate_bal").m_resources);

                game.World.StartUp();
                Piece.Requirement[] colosseum = LoadedGame.Piece("RavenwoodColosseum_bal").m_resources;
                game.SetRecipe("mainwood_gate_bal", "Stone:4");

                Assert.Equal("Stone:4", LoadedGame.Recipe("mainwood_gate_bal"));
                // Assert.Same shows that changing one piece's recipe leaves another piece's array
                // untouched.
                Assert.Same(colosseum, LoadedGame.Piece("RavenwoodColosseum_bal").m_resources);
            }
        }
    }
}
