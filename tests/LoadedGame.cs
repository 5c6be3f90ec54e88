using System;
using System.IO;
using System.Linq;
using BelviNex.Example;
using BepInEx;
using UnityEngine;
using Xunit;

namespace BelviNex.Tests
{
    /// <summary>
    /// Launch keeps static state, so every test that loads it runs in this one collection.
    /// </summary>
    [CollectionDefinition("Plug-in", DisableParallelization = true)]
    public sealed class PluginCollection
    {
    }

    /// <summary>
    /// The example's game world with the plug-in loaded into it, its settings in a folder of its
    /// own and its log captured; disposing destroys the plug-in.
    /// </summary>
    internal sealed class LoadedGame : IDisposable
    {
        public readonly GameWorld World = new GameWorld();
        public readonly Launch Plugin;
        public readonly string ConfigFile;
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        public LoadedGame(string recipesSection = null)
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "belvinex-tests", Guid.NewGuid().ToString("N"));
            ConfigFile = Path.Combine(Paths.ConfigPath, Launch.PluginGUID + ".cfg");
            if (recipesSection != null)
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                File.WriteAllText(ConfigFile, "[Recipes]\n" + recipesSection + "\n");
            }

            Console.SetOut(_log);
            Plugin = GameWorld.LoadPlugin();
        }

        public string Log => _log.ToString();

        /// <summary>
        /// Sets a recipe while the game runs, as a synced value or a settings manager would.
        /// </summary>
        public void SetRecipe(string name, string recipe)
        {
            Plugin.Config.Bind("Recipes", name, string.Empty, string.Empty).Value = recipe;
        }

        public static GameObject Prefab(string name)
        {
            return Launch.modResourceLoader.BuildPrefabs.Find(prefab => prefab.name == name);
        }

        public static Piece Piece(string name)
        {
            return Prefab(name).GetComponent<Piece>();
        }

        /// <summary>
        /// The piece's resources as "Item:Amount,Item:Amount".
        /// </summary>
        public static string Recipe(string name)
        {
            return string.Join(",", Piece(name).m_resources.Select(requirement => requirement.m_resItem.name + ":" + requirement.m_amount));
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Plugin.gameObject);
            Console.SetOut(_console);
            Directory.Delete(Paths.ConfigPath, true);
        }
    }
}
