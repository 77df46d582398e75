// Stand-in for Valheim's rocks (MineRock5, Destructible, DropTable, TimedDestruction) and the vanilla rock prefabs
// the parts look up: a MineRock5 is one rock of many chunks, each a child collider with its own health, saved in
// the ZDO's s_health as a base64 ZPackage (the count, then one float per chunk).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

[Serializable]
public class DropTable {
    [Serializable]
    public struct DropData {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
    }
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;

    /// <summary>As the game: m_dropMin..m_dropMax weighted picks, each a stack of its item.</summary>
    public List<GameObject> GetDropList() {
        var list = new List<GameObject>();
        int amount = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        float total = 0f;
        foreach (DropData d in m_drops) total += d.m_weight;
        for (int i = 0; i < amount; i++) {
            float pick = UnityEngine.Random.Range(0f, total);
            DropData chosen = m_drops[m_drops.Count - 1];
            foreach (DropData d in m_drops) { if (pick <= d.m_weight) { chosen = d; break; } pick -= d.m_weight; }
            int stack = UnityEngine.Random.Range(chosen.m_stackMin, chosen.m_stackMax + 1);
            for (int s = 0; s < stack; s++) list.Add(chosen.m_item);
        }
        return list;
    }
}

public class MineRock5 : MonoBehaviour {
    private class HitArea { public Collider m_collider; public MeshRenderer m_meshRenderer; public float m_health; }
    public string m_name = "";
    public float m_health = 2f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    /// <summary>
    /// Nothing reads this flag here, so a chunk left without support never falls, unlike the game,
    /// where the flag turns on its support check.
    /// </summary>
    public bool m_supportCheck = true;
    public bool m_triggerPrivateArea;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public bool m_hitEffectAreaCenter = true;
    public float m_hoverOffset;
    public DropTable m_dropItems = new DropTable();
    private List<HitArea> m_hitAreas;
    private ZNetView m_nview;

    private void Awake() {
        m_nview = GetComponent<ZNetView>();
        // Every chunk starts at the rock's health, raised by the world level.
        float health = m_health + Game.m_worldLevel * m_health * (Game.instance != null ? Game.instance.m_worldLevelMineHPMultiplier : 0f);
        m_hitAreas = new List<HitArea>();
        foreach (Collider c in GetComponentsInChildren<Collider>())
            m_hitAreas.Add(new HitArea { m_collider = c, m_meshRenderer = c.GetComponent<MeshRenderer>(), m_health = health });
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData, int>("Damage", RPC_Damage);
        LoadHealth();
        UpdateMesh();
    }

    private void LoadHealth() {
        string saved = m_nview.GetZDO().GetString(ZDOVars.s_health, "");
        if (saved.Length == 0) return;
        var pkg = new ZPackage(Convert.FromBase64String(saved));
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { float h = pkg.ReadSingle(); if (i < m_hitAreas.Count) m_hitAreas[i].m_health = h; }
    }

    private void SaveHealth() {
        var pkg = new ZPackage();
        pkg.Write(m_hitAreas.Count);
        foreach (HitArea a in m_hitAreas) pkg.Write(a.m_health);
        m_nview.GetZDO().Set(ZDOVars.s_health, Convert.ToBase64String(pkg.GetArray()));
    }

    private void UpdateMesh() {
        foreach (HitArea a in m_hitAreas) {
            bool whole = a.m_health > 0f;
            if (a.m_meshRenderer != null) a.m_meshRenderer.enabled = whole;
            a.m_collider.enabled = whole;
        }
    }

    /// <summary>A hit on one of the rock's chunks (as a pickaxe swing lands): sent to the rock's owner.</summary>
    public void Damage(HitData hit) {
        if (m_nview == null || !m_nview.IsValid() || m_hitAreas == null || hit.m_hitCollider == null) return;
        int index = m_hitAreas.FindIndex(a => a.m_collider == hit.m_hitCollider);
        if (index >= 0) m_nview.InvokeRPC("Damage", hit, index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit, int hitAreaIndex) {
        if (m_nview == null || !m_nview.IsOwner()) return;
        // The owner reads the health the ZDO holds now, so a changed save counts.
        LoadHealth();
        if (hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count) return;
        HitArea area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f) return;
        hit.ApplyResistance(m_damageModifiers, out _);
        float damage = hit.GetTotalDamage();
        // A tool below m_minToolTier is ignored silently here, while the game also shows its
        // too-hard damage text.
        if (hit.m_toolTier < m_minToolTier || damage <= 0f) return;
        area.m_health -= damage;
        SaveHealth();
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        if (area.m_health > 0f) return;
        // Only the owner hides the broken chunk here. Other peers keep showing it until the rock
        // is loaded again, whereas the game sends each chunk's new health to every peer.
        UpdateMesh();
        m_destroyedEffect.Create(hit.m_point, Quaternion.identity);
        foreach (GameObject drop in m_dropItems.GetDropList()) Object.Instantiate(drop, hit.m_point - hit.m_dir * 0.2f, Quaternion.identity);
        if (m_hitAreas.TrueForAll(a => a.m_health <= 0f)) m_nview.Destroy();
    }
}

public class Destructible : MonoBehaviour, IDestructible {
    public float m_health = 1f;
    public GameObject m_spawnWhenDestroyed;
    /// <summary>
    /// This only lowers m_health, even below zero. Nothing is destroyed and m_spawnWhenDestroyed is
    /// never spawned, while the game's Destructible breaks at zero health and spawns it.
    /// </summary>
    public void Damage(HitData hit) => m_health -= hit.GetTotalDamage();
}

public class TimedDestruction : MonoBehaviour {
    public float m_timeout = 1f;
    public bool m_triggerOnAwake = true;
    private void Awake() { if (m_triggerOnAwake) Invoke("DestroyNow", m_timeout); }
    private void DestroyNow() => Destroy(gameObject);
}

/// <summary>The vanilla rocks: the Capstone (widestone) and its fractured form, the Plains heath rock pillar and the
/// Ashlands arch, each a textured mesh, with the effects and stone they use.</summary>
internal static class VanillaRocks {
    internal static void Fill(ZNetScene scene, ObjectDB db) {
        GameObject stone = VanillaPrefabs.Item("Stone", "$item_stone", 50);
        db.m_items.Add(stone); scene.m_prefabs.Add(stone);
        GameObject hit = Effect("vfx_RockHit"), destroyed = Effect("vfx_RockDestroyed");
        scene.m_prefabs.Add(hit); scene.m_prefabs.Add(destroyed);

        Material grey = Textured("rock_mountain", new Color(0.52f, 0.5f, 0.47f), 2f), moss = Textured("rock_moss", new Color(0.35f, 0.4f, 0.3f), 1f);
        GameObject frac = Rock("widestone_frac", new Vector3(8f, 4f, 5f), 4, grey, moss);
        MineRock5 rock = frac.AddComponent<MineRock5>();
        rock.m_name = "$piece_widestone"; rock.m_health = 30f; rock.m_minToolTier = 1;
        rock.m_damageModifiers = new HitData.DamageModifiers { m_chop = HitData.DamageModifier.Immune, m_fire = HitData.DamageModifier.Immune, m_frost = HitData.DamageModifier.Immune, m_lightning = HitData.DamageModifier.Immune, m_poison = HitData.DamageModifier.Immune, m_spirit = HitData.DamageModifier.Immune };
        rock.m_hitEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = hit } };
        rock.m_destroyedEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = destroyed } };
        rock.m_dropItems = new DropTable { m_dropMin = 2, m_dropMax = 3, m_drops = { new DropTable.DropData { m_item = stone, m_stackMin = 1, m_stackMax = 1, m_weight = 1f } } };
        GameObject widestone = Rock("widestone", new Vector3(8f, 4f, 5f), 1, grey, moss);
        widestone.AddComponent<Destructible>().m_spawnWhenDestroyed = frac;

        Material heath = Textured("rock_heath", new Color(0.62f, 0.55f, 0.42f), 4f), ash = Textured("rock_ashlands", new Color(0.2f, 0.17f, 0.16f), 3f);
        GameObject pillarFrac = Rock("HeathRockPillar_frac", new Vector3(3f, 9f, 3f), 3, heath);
        pillarFrac.AddComponent<MineRock5>().m_health = 50f;
        GameObject pillar = Rock("HeathRockPillar", new Vector3(3f, 9f, 3f), 1, heath);
        pillar.AddComponent<Destructible>().m_spawnWhenDestroyed = pillarFrac;
        GameObject arch = Rock("cliff_ashlands3_Arch_1", new Vector3(20f, 12f, 6f), 1, ash);
        scene.m_prefabs.AddRange(new[] { widestone, frac, pillar, pillarFrac, arch });
        // The Waystone: a standing stone, its long side along its local z.
        scene.m_prefabs.Add(Rock("MountainGraveStone01", new Vector3(0.8f, 2.6f, 1.6f), 1, grey));
    }

    private static GameObject Effect(string name) {
        GameObject go = VanillaPrefabs.Prefab(name, typeof(ParticleSystem), typeof(TimedDestruction));
        go.GetComponent<TimedDestruction>().m_timeout = 2f;
        return go;
    }

    private static Material Textured(string name, Color colour, float tiling) {
        var tex = new Texture2D(8, 8) { name = name + "_d" };
        var px = new Color[64];
        for (int i = 0; i < px.Length; i++) { float k = 0.85f + 0.3f * ((i * 37 % 11) / 10f); px[i] = new Color(colour.r * k, colour.g * k, colour.b * k); }
        tex.SetPixels(px);
        var mat = new Material(Shader.Find("Custom/Rock")) { name = name };
        mat.SetTexture("_MainTex", tex);
        mat.SetTextureScale("_MainTex", new Vector2(tiling, tiling));
        return mat;
    }

    /// <summary>A rock of one or more box-shaped chunks side by side along x, each with a mesh, renderer and collider.</summary>
    private static GameObject Rock(string name, Vector3 size, int chunks, params Material[] materials) {
        GameObject go = VanillaPrefabs.Prefab(name, typeof(ZNetView));
        for (int i = 0; i < chunks; i++) {
            var chunk = new GameObject(chunks == 1 ? "model" : "piece_" + i, typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider));
            chunk.transform.SetParent(go.transform, false);
            // Each chunk is a plain box taking an equal slice of x, standing in for the game's
            // sculpted rock models. For example, widestone_frac is 8 wide in 4 chunks, so its
            // boxes are 2 wide, running from -4..-2 up to 2..4, each 4 high and 5 deep.
            float w = size.x / chunks;
            Mesh mesh = Box(new Vector3(-size.x / 2f + w * i, 0f, -size.z / 2f), new Vector3(-size.x / 2f + w * (i + 1), size.y, size.z / 2f));
            chunk.GetComponent<MeshFilter>().sharedMesh = mesh;
            chunk.GetComponent<MeshCollider>().sharedMesh = mesh;
            chunk.GetComponent<MeshRenderer>().sharedMaterials = materials;
        }
        return go;
    }

    private static Mesh Box(Vector3 min, Vector3 max) {
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
        return new Mesh { name = "rock", vertices = v, triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 } };
    }
}
