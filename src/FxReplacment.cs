/*
 * Swaps effect prefabs on a game object for same-named prefabs from a supplied list. SetInstance
 * builds a name lookup from that list, and ReplaceOnPiece then walks every effect list on the
 * object's Piece, WearNTear, Destructible, SpawnArea and CraftingStation components. Matching
 * effects are repointed in place, so the change shows on every user of those EffectData entries.
 * Effects whose prefab has no name, or that have no match, keep their current prefab.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelviNex {

  public sealed class FxReplacment {
    private readonly PrefabLookupCache _prefabsByName = new PrefabLookupCache();

    /// <summary>
    /// Call this before ReplaceOnPiece, because lookups draw only on the prefabs given here.
    /// </summary>
    public void SetInstance(List<GameObject> prefabs) {
      _prefabsByName.Rebuild(prefabs);
    }

    /// <summary>
    /// A component that is absent is skipped, so objects carrying only some of these components are
    /// handled.
    /// </summary>
    public void ReplaceOnPiece(GameObject gameObject) {
      if (gameObject == null) return;

      Piece piece = gameObject.GetComponent<Piece>();
      if (piece != null) ReplaceEffectList(piece.m_placeEffect);

      WearNTear wear = gameObject.GetComponent<WearNTear>();
      if (wear != null) {
        ReplaceEffectList(wear.m_hitEffect);
        ReplaceEffectList(wear.m_destroyedEffect);
        ReplaceEffectList(wear.m_switchEffect);
      }

      Destructible destructible = gameObject.GetComponent<Destructible>();
      if (destructible != null) {
        ReplaceEffectList(destructible.m_hitEffect);
        ReplaceEffectList(destructible.m_destroyedEffect);
      }

      SpawnArea spawnArea = gameObject.GetComponent<SpawnArea>();
      if (spawnArea != null) ReplaceEffectList(spawnArea.m_spawnEffects);

      CraftingStation craftingStation = gameObject.GetComponent<CraftingStation>();
      if (craftingStation != null) {
        ReplaceEffectList(craftingStation.m_craftItemEffects);
        ReplaceEffectList(craftingStation.m_craftItemDoneEffects);
        ReplaceEffectList(craftingStation.m_repairItemDoneEffects);
      }
    }

    private void ReplaceEffectList(EffectList effectList) {
      if (effectList == null) return;
      ReplaceEffects(effectList.m_effectPrefabs);
    }

    private void ReplaceEffects(EffectList.EffectData[] effects) {
      if (effects == null || effects.Length == 0) return;

      for (int i = 0; i < effects.Length; i++) {
        EffectList.EffectData effect = effects[i];
        // Entries with no prefab or an empty name cannot be looked up by name and are left as they
        // are.
        if (effect == null || effect.m_prefab == null || string.IsNullOrEmpty(effect.m_prefab.name)) continue;

        GameObject replacement = _prefabsByName.Find(effect.m_prefab.name, null);
        // Only a different object is assigned, so an effect that already holds the cached prefab
        // is not rewritten.
        if (replacement != null && !ReferenceEquals(replacement, effect.m_prefab)) {
          effect.m_prefab = replacement;
        }
      }
    }
  }
}
