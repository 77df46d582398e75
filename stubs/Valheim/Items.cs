// Stand-in for Valheim's item database (ObjectDB, ItemDrop, Recipe): item prefabs, recipes and status effects
// looked up by name hash.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour {
    [Serializable]
    public class ItemData {
        [Serializable]
        public class SharedData {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_useDurability;
            public PieceTable m_buildPieces;
            public Sprite[] m_icons = new Sprite[0];
            public Attack m_attack = new Attack();
            public StatusEffect m_attackStatusEffect;
            public Attack m_secondaryAttack = new Attack();
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        [NonSerialized] public GameObject m_dropPrefab;
        /// <summary>As the game: a copy sharing the shared data.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
    }
    public ItemData m_itemData = new ItemData();
    /// <summary>
    /// Awake only looks up the drop prefab; unlike the game's ItemDrop, it reads no stack, quality
    /// or durability back from the ZDO.
    /// </summary>
    private void Awake() => m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(ZNetView.PrefabName(name));
    public void SetQuality(int quality) {
        m_itemData.m_quality = quality;
        GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_quality, quality);
    }
}

public class ObjectDB : MonoBehaviour {
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; UpdateRegisters(); }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>As when the game loads a world: takes the items, recipes and effects of the main menu's database.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }
    public void UpdateRegisters() {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject p) ? p : null;
    public StatusEffect GetStatusEffect(int nameHash) { foreach (StatusEffect se in m_StatusEffects) if (se != null && se.NameHash() == nameHash) return se; return null; }
}

public class Recipe : ScriptableObject {
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
