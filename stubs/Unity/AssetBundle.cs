// Stand-in for UnityEngine.AssetBundle. It reads the plain text placeholder that stands where the
// art would be, one prefab a line: "<asset path>: <Type>, <Type>, ...". "Child/Type" puts the
// component on a child named Child; "MeshRenderer(<shader>)" gets one blank material that uses the
// bundle's own copy of that shader, and "Piece(<icon name>)" a blank icon sprite of that name.
// Lines starting with '#' are comments. Prefabs are inactive. As in the engine, the bundle reads an
// asset from its stream when it is first asked for, so the stream must stay open while it is loaded.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> _assets = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _assetNames = new List<string>();
        private Stream _stream;

        public static AssetBundle LoadFromStream(Stream stream)
        {
            AssetBundle bundle = new AssetBundle { _stream = stream };
            foreach (KeyValuePair<string, string> entry in bundle.ReadEntries())
            {
                // Asset names are listed in lower case, as the engine lists them.
                bundle._assetNames.Add(entry.Key.ToLowerInvariant());
            }

            return bundle;
        }

        public string[] GetAllAssetNames()
        {
            return _assetNames.ToArray();
        }

        /// <summary>
        /// By full asset path or by file name, in any letter case; the same asset each time.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            GameObject prefab = null;
            foreach (KeyValuePair<string, string> entry in ReadEntries())
            {
                if (string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileNameWithoutExtension(entry.Key), name, StringComparison.OrdinalIgnoreCase))
                {
                    if (!_assets.TryGetValue(entry.Key, out prefab))
                    {
                        prefab = _assets[entry.Key] = CreatePrefab(Path.GetFileNameWithoutExtension(entry.Key), entry.Value);
                    }

                    break;
                }
            }

            return prefab as T;
        }

        /// <summary>
        /// Keeps the loaded assets unless asked to destroy them too; the stream is the caller's to close.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (GameObject prefab in _assets.Values) Destroy(prefab);
            }

            _assets.Clear();
            _assetNames.Clear();
            _stream = null;
        }

        private IEnumerable<KeyValuePair<string, string>> ReadEntries()
        {
            if (_stream == null) throw new InvalidOperationException("The AssetBundle has been unloaded.");

            _stream.Position = 0;
            using (StreamReader reader = new StreamReader(_stream, System.Text.Encoding.UTF8, true, 1024, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int colon = line.IndexOf(':');
                    if (line.TrimStart().StartsWith("#") || colon <= 0) continue;

                    yield return new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1));
                }
            }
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
