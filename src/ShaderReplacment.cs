using System.Collections.Generic;
using UnityEngine;

namespace BelviNex {

  /// <summary>
  /// A bundle carries its own copies of the game's shaders; this points the bundle's materials at
  /// the game's loaded shaders of the same name.
  /// </summary>
  internal static class ShaderReplacment {
    private static readonly List<Material> Materials = new List<Material>();

    /// <summary>
    /// Remembers the materials of every renderer on the prefab, inactive children included.
    /// </summary>
    public static void Replace(GameObject prefab) {
      if (prefab == null) return;

      Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
      for (int i = 0; i < renderers.Length; i++) {
        Material[] materials = renderers[i].sharedMaterials;
        if (materials == null) continue;

        for (int j = 0; j < materials.Length; j++) {
          if (materials[j] != null && !Materials.Contains(materials[j])) Materials.Add(materials[j]);
        }
      }
    }

    /// <summary>
    /// A material whose shader the game has not loaded keeps the one it has.
    /// </summary>
    public static void runMaterialFix() {
      for (int i = 0; i < Materials.Count; i++) {
        Material material = Materials[i];
        if (material.shader == null) continue;

        Shader shader = Shader.Find(material.shader.name);
        if (shader != null) material.shader = shader;
      }
    }
  }
}
