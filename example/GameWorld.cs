using UnityEngine;
using UnityEngine.Audio;

namespace BelviNex.Example
{
    /// <summary>
    /// A small game in the stand-ins: the start-up objects are built inactive with their fields
    /// filled, so each wakes (Awake, Start) when the game's start-up reaches it.
    /// </summary>
    public sealed class GameWorld
    {
        /// <summary>
        /// Field initializers run in declaration order before the constructor body, so every
        /// component already exists, still inactive, when the constructor wires them up.
        /// </summary>
        public readonly FejdStartup FejdStartup = Create<FejdStartup>("FejdStartup");
        public readonly ObjectDB ObjectDB = Create<ObjectDB>("ObjectDB");
        public readonly ZNetScene ZNetScene = Create<ZNetScene>("ZNetScene");
        public readonly DungeonDB DungeonDB = Create<DungeonDB>("DungeonDB");
        public readonly AudioMan AudioMan = Create<AudioMan>("AudioMan");
        public readonly Hud Hud = Create<Hud>("Hud");
        public readonly ZNet ZNet = Create<ZNet>("ZNet");
        public readonly PieceTable HammerTable;
        public readonly Shader PieceShader = new Shader("Custom/Piece");

        public GameWorld()
        {
            // ZNet is the only object activated here, so it is awake before the plug-in loads and
            // before StartUp wakes the others.
            ZNet.gameObject.SetActive(true);
            AudioMan.m_masterMixer = new AudioMixer { outputAudioMixerGroup = new AudioMixerGroup { name = "Master" } };

            GameObject hammer = CreateTool("Hammer");
            // The Hammer's build pieces live on a separate inactive GameObject, also named Hammer,
            // made by CreateTool; HammerTable is that table, not the tool.
            HammerTable = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // Program prints the tabs in this table order.
            HammerTable.m_categories.AddRange(new[] {
                Piece.PieceCategory.Misc, Piece.PieceCategory.Crafting, Piece.PieceCategory.BuildingWorkbench,
                Piece.PieceCategory.BuildingStonecutter, Piece.PieceCategory.Furniture });
            ObjectDB.m_items.Add(hammer);
            ObjectDB.m_items.Add(CreateTool("HammerIron"));
            foreach (string item in new[] { "Stone", "FineWood", "BronzeNails", "Bronze", "Coins" })
            {
                // AddComponent returns the ItemDrop, so .gameObject is needed to add the prefab
                // itself to the list.
                ObjectDB.m_items.Add(CreatePrefab(item).AddComponent<ItemDrop>().gameObject);
            }

            // The stations go only into ZNetScene, not ObjectDB.
            GameObject workbench = CreatePrefab("piece_workbench");
            workbench.AddComponent<CraftingStation>();
            GameObject guidePoint = new GameObject("GuidePoint");
            guidePoint.transform.SetParent(workbench.transform);
            guidePoint.AddComponent<GuidePoint>().m_ravenPrefab = CreatePrefab("Ravens");
            GameObject stonecutter = CreatePrefab("piece_stonecutter");
            stonecutter.AddComponent<CraftingStation>();

            // ZNetScene ends with nine prefabs: the seven ObjectDB items, followed by the two
            // stations.
            ZNetScene.m_prefabs.AddRange(ObjectDB.m_items);
            ZNetScene.m_prefabs.AddRange(new[] { workbench, stonecutter });
        }

        /// <summary>
        /// BepInEx adds the plug-in to its manager object, which wakes it at once.
        /// </summary>
        public static Launch LoadPlugin()
        {
            return new GameObject("BepInEx_Manager").AddComponent<Launch>();
        }

        /// <summary>
        /// The game's start-up in order, then the build menu opening on the Hammer.
        /// </summary>
        public void StartUp()
        {
            // Order matters here: each object wakes as it is switched on, so when one wakes, those
            // before it in this list are awake and those after it are not.
            foreach (Component part in new Component[] { FejdStartup, ObjectDB, ZNetScene, DungeonDB, AudioMan, Hud })
            {
                part.gameObject.SetActive(true);
            }

            // Runs after the HUD is awake and stands in for the build menu opening on the Hammer.
            HammerTable.UpdateAvailable();
        }

        public static GameObject CreatePrefab(string name)
        {
            GameObject prefab = new GameObject(name);
            // Deactivating at once keeps components added afterwards from waking until the object
            // is switched on.
            prefab.SetActive(false);
            return prefab;
        }

        private static GameObject CreateTool(string name)
        {
            GameObject tool = CreatePrefab(name);
            tool.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = CreatePrefab(name).AddComponent<PieceTable>();
            return tool;
        }

        private static T Create<T>(string name) where T : Component
        {
            return CreatePrefab(name).AddComponent<T>();
        }
    }
}
