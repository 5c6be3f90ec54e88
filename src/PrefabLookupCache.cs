using System.Collections.Generic;
using UnityEngine;

namespace BelviNex {

  /// <summary>
  /// Finds prefabs by exact ordinal name and remembers what it found.
  /// </summary>
  internal sealed class PrefabLookupCache {
    private readonly Dictionary<string, GameObject> _prefabsByName = new Dictionary<string, GameObject>(System.StringComparer.Ordinal);

    /// <summary>
    /// Old entries are dropped. On duplicate names the first prefab in the list wins; null or
    /// unnamed prefabs are skipped.
    /// </summary>
    public void Rebuild(List<GameObject> prefabs) {
      _prefabsByName.Clear();
      if (prefabs == null) return;

      for (int i = 0; i < prefabs.Count; i++) {
        GameObject prefab = prefabs[i];
        if (prefab == null || string.IsNullOrEmpty(prefab.name)) continue;
        if (!_prefabsByName.ContainsKey(prefab.name)) _prefabsByName.Add(prefab.name, prefab);
      }
    }

    /// <summary>
    /// The cached prefab, else the first of that name in source, which is then remembered; null
    /// when neither has it.
    /// </summary>
    public GameObject Find(string name, List<GameObject> source) {
      if (string.IsNullOrEmpty(name)) return null;

      GameObject prefab;
      if (_prefabsByName.TryGetValue(name, out prefab)) return prefab;
      if (source == null) return null;

      prefab = source.Find(delegate(GameObject x) {
        return x != null && string.Equals(x.name, name, System.StringComparison.Ordinal);
      });
      if (prefab != null) Remember(prefab);
      return prefab;
    }

    /// <summary>
    /// The prefab answers its name from now on, replacing any earlier one.
    /// </summary>
    public void Remember(GameObject prefab) {
      if (prefab == null || string.IsNullOrEmpty(prefab.name)) return;
      _prefabsByName[prefab.name] = prefab;
    }
  }
}
