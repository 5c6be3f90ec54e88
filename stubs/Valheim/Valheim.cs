// Stand-in for the game Valheim: only the types, fields and start-up methods that the plug-in and
// its host touch, with none of the game behind them. Every method that the plug-in patches is kept
// out of inlining, since a call inlined into compiled code would bypass the patch.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public static class StringExtensionMethods
{
    /// <summary>
    /// The same value in every run, unlike string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        int hash = 17;
        // Valheim's own GetStableHashCode is a djb2-style hash seeded with 5381; this stub's plain
        // hash * 31 + c sum makes equal hashes easy to build from two-letter prefixes.
        foreach (char c in str) hash = unchecked(hash * 31 + c);
        return hash;
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture,
        Food,
        Meads,
        Max
    }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0,
        Req = 1,
        Trans = 2,
        Struct = 4,
        Wall = 8,
        Climb = 16,
        Floor = 32,
        Door = 64,
        Spawn = 128,
        Ward = 256,
        Ext = 512,
        Gap1 = 1024,
        Piles = 2048,
        WTrans = 4096
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    // The tabs that the build menu offers for this table.
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();

    // The game calls this when the build menu opens.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable()
    {
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        // Only the item list is copied in this stub; Valheim's CopyOtherDB also takes the other
        // database's recipes and status effects and then rebuilds its lookup tables.
        m_items = new List<GameObject>(other.m_items);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    public bool m_dedicated;

    private void Awake()
    {
        // Only records the instance here, whereas Valheim's ZNet.Awake also sets up the network
        // session.
        instance = this;
    }

    public bool IsDedicated()
    {
        return m_dedicated;
    }
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

public class CraftingStation : MonoBehaviour
{
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();
}

public class WearNTear : MonoBehaviour
{
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_switchEffect = new EffectList();
}

public class Destructible : MonoBehaviour
{
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
}

public class SpawnArea : MonoBehaviour
{
    public EffectList m_spawnEffects = new EffectList();
}

public class GuidePoint : MonoBehaviour
{
    public GameObject m_ravenPrefab;
}

public class AudioMan : MonoBehaviour
{
    public AudioMixer m_masterMixer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }

    // The legacy build menu's tab label for each category id.
    public List<string> m_buildCategoryNames = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_buildCategoryNames.Clear();
        for (Piece.PieceCategory category = 0; category < Piece.PieceCategory.Max; category++)
        {
            m_buildCategoryNames.Add(category.ToString());
        }
    }
}

public class FejdStartup : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public class DungeonDB : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}
