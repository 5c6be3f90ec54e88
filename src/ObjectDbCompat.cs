/*
 * Finds an item prefab in ObjectDB.m_items by exact ordinal name after trimming the query. It
 * returns null for bad input or when no item matches.
 */
using System;
using UnityEngine;

namespace BelviNex {
  internal static class ObjectDbCompat {

    public static GameObject FindItemPrefab(ObjectDB objectDb, string prefabName) {
      if (objectDb == null || objectDb.m_items == null || string.IsNullOrWhiteSpace(prefabName)) {
        return null;
      }

      string name = prefabName.Trim();
      return objectDb.m_items.Find(delegate(GameObject x) {
        return x != null && string.Equals(x.name, name, StringComparison.Ordinal);
      });
    }
  }
}
