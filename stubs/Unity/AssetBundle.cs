// Stand-in for UnityEngine.AssetBundle. It reads the plain text placeholder that stands where the
// art would be, one prefab a line: "<asset path>: <Type>, <Type>, ...". "Child/Type" puts the
// component on a child named Child; "MeshRenderer(<shader>)" gets one blank material that uses the
// bundle's own copy of that shader, and "Piece(<icon name>)" a blank icon sprite of that name.
// Lines starting with '#' are comments. Prefabs are inactive.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> _assets = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _assetNames = new List<string>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            AssetBundle bundle = new AssetBundle();
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int colon = line.IndexOf(':');
                    if (line.TrimStart().StartsWith("#") || colon <= 0) continue;

                    string path = line.Substring(0, colon).Trim();
                    bundle._assets[path] = CreatePrefab(Path.GetFileNameWithoutExtension(path), line.Substring(colon + 1));
                    // Asset names are listed in lower case, as the engine lists them.
                    bundle._assetNames.Add(path.ToLowerInvariant());
                }
            }

            return bundle;
        }

        public string[] GetAllAssetNames()
        {
            return _assetNames.ToArray();
        }

        /// <summary>
        /// By full asset path or by file name, in any letter case.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            GameObject prefab;
            if (!_assets.TryGetValue(name, out prefab))
            {
                foreach (KeyValuePair<string, GameObject> asset in _assets)
                {
                    if (string.Equals(Path.GetFileNameWithoutExtension(asset.Key), name, StringComparison.OrdinalIgnoreCase))
                    {
                        prefab = asset.Value;
                        break;
                    }
                }
            }

            return prefab as T;
        }

        private static GameObject CreatePrefab(string name, string componentList)
        {
            GameObject prefab = new GameObject(name);
            prefab.SetActive(false);

            foreach (string rawItem in componentList.Split(','))
            {
                string item = rawItem.Trim();
                int open = item.IndexOf('(');
                string head = open < 0 ? item : item.Substring(0, open);
                int slash = head.IndexOf('/');

                GameObject holder = prefab;
                if (slash > 0)
                {
                    string childName = head.Substring(0, slash);
                    Transform child = prefab.transform.Find(childName);
                    if (child == null)
                    {
                        child = new GameObject(childName).transform;
                        child.SetParent(prefab.transform);
                    }

                    holder = child.gameObject;
                    head = head.Substring(slash + 1);
                }

                Type type = typeof(AssetBundle).Assembly.GetType(head) ?? typeof(AssetBundle).Assembly.GetType("UnityEngine." + head);
                if (type == null) throw new InvalidDataException("Unknown component type in asset bundle: " + head);

                Component component = holder.AddComponent(type);
                Renderer renderer = component as Renderer;
                if (renderer != null && open > 0)
                {
                    string shaderName = item.Substring(open + 1).TrimEnd(')');
                    renderer.sharedMaterials = new[] { new Material(new Shader(shaderName, false)) };
                }

                Piece piece = component as Piece;
                if (piece != null && open > 0)
                {
                    piece.m_icon = new Sprite { name = item.Substring(open + 1).TrimEnd(')') };
                }
            }

            return prefab;
        }
    }
}
