/*
 * Checks two repairs that start-up makes to the plug-in's build prefabs, read back from
 * Launch.modResourceLoader.BuildPrefabs after a LoadedGame has loaded the plug-in. The first is
 * that each prefab's AudioSource is routed to the group of the AudioMan's master mixer, but only
 * when that mixer is present. The second is that each prefab's material takes the game's piece
 * shader on a client, while a dedicated server keeps the bundle's own shader.
 */
using System.Reflection;
using BelviNex.Example;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace BelviNex.Tests
{
    [Collection("Plug-in")]
    public sealed class AudioAndShaderTests
    {
        [Fact]
        public void AudioManAwakeRoutesThePiecesAudioToTheMasterMixerWhenThereIsOne()
        {
            using (LoadedGame game = new LoadedGame())
            {
                AudioMixerGroup own = new AudioMixerGroup();
                foreach (GameObject prefab in Launch.modResourceLoader.BuildPrefabs)
                {
                    prefab.GetComponent<AudioSource>().outputAudioMixerGroup = own;
                }

                // This AudioMan's m_masterMixer is left null, so its Awake must leave every prefab
                // on the group set above; SetActive(true) makes sure that Awake has run.
                GameWorld.CreatePrefab("AudioMan").AddComponent<AudioMan>().gameObject.SetActive(true);
                Assert.All(Launch.modResourceLoader.BuildPrefabs, prefab => Assert.Same(own, prefab.GetComponent<AudioSource>().outputAudioMixerGroup));

                game.World.StartUp();
                AudioMixerGroup master = game.World.AudioMan.m_masterMixer.outputAudioMixerGroup;
                Assert.All(Launch.modResourceLoader.BuildPrefabs, prefab => Assert.Same(master, prefab.GetComponent<AudioSource>().outputAudioMixerGroup));
            }
        }

        [Fact]
        public void TheGamesShadersReplaceTheBundlesOnAClientOnly()
        {
            using (LoadedGame game = new LoadedGame())
            {
                // The repair runs once a process; this test stands for a fresh one.
                typeof(Launch).GetField("_materialsFixed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                // With m_dedicated set, start-up must leave each material on a shader named
                // Custom/Piece that is not the world's own PieceShader.
                game.World.ZNet.m_dedicated = true;
                game.World.StartUp();
                foreach (GameObject prefab in Launch.modResourceLoader.BuildPrefabs)
                {
                    Shader shader = prefab.GetComponent<MeshRenderer>().sharedMaterials[0].shader;
                    Assert.Equal("Custom/Piece", shader.name);
                    Assert.NotSame(game.World.PieceShader, shader);
                }

                // A second world that wakes as a client still gets the swap, so the dedicated
                // start-up above did not use up the once-a-process repair.
                GameWorld client = new GameWorld();
                client.ZNetScene.gameObject.SetActive(true);
                Assert.All(Launch.modResourceLoader.BuildPrefabs, prefab => Assert.Same(client.PieceShader, prefab.GetComponent<MeshRenderer>().sharedMaterials[0].shader));
            }
        }
    }
}
