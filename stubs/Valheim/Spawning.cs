// Stand-in for Valheim's spawners (SpawnSystem, SpawnArea, CreatureSpawner, TriggerSpawner): each spawn
// instantiates the creature and rolls its level from its minimum, one level per won roll, up to the cap.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour {
    public static Game instance;
    /// <summary>The world's "enemyleveluprate" as a factor (1 = 100 %).</summary>
    public static float m_enemyLevelUpRate = 1f;
    public static int m_worldLevel;
    public float m_worldLevelMineHPMultiplier = 2f;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

internal static class LevelRoll {
    /// <summary>From the minimum level, one more level per roll won against the chance in percent, up to the cap.</summary>
    internal static void Apply(GameObject spawned, int minLevel, int maxLevel, Func<float> chance) {
        Character c = spawned.GetComponent<Character>();
        if (c == null) return;
        int level = Mathf.Max(1, minLevel);
        while (level < maxLevel && UnityEngine.Random.Range(0f, 100f) <= chance()) level++;
        if (level > 1) c.SetLevel(level);
    }
}

public class SpawnSystem : MonoBehaviour {
    [Serializable]
    public class SpawnData {
        public string m_name = "";
        public bool m_enabled = true;
        public bool m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnChance = 100f;
        public string m_requiredGlobalKey = "", m_requiredPersistentEvent = "";
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f;
        public float m_minOceanDepth, m_maxOceanDepth;
        public float m_minDistanceFromCenter, m_maxDistanceFromCenter;
        public int m_minLevel = 1, m_maxLevel = 1;
        public float m_levelUpMinCenterDistance;
    }
    public static List<SpawnSystem> m_instances = new List<SpawnSystem>();
    /// <summary>Set by the game's debug "nospawn" command: nothing spawns.</summary>
    public static bool m_nospawn;
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    private void Awake() => m_instances.Add(this);
    private void OnDestroy() => m_instances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner) {
        GameObject go = Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        LevelRoll.Apply(go, critter.m_minLevel, critter.m_maxLevel, () => GetLevelUpChance(spawnPoint, critter));
        return go;
    }

    /// <summary>The level-up chance in percent times the world's level-up rate.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetLevelUpChance(Vector3 centerPoint, float levelUpChance) => levelUpChance * Game.m_enemyLevelUpRate;
    /// <summary>The world spawner's 10 %, past the row's minimum distance from the world's centre.</summary>
    public static float GetLevelUpChance(Vector3 centerPoint, SpawnData critter) =>
        new Vector2(centerPoint.x, centerPoint.z).magnitude < critter.m_levelUpMinCenterDistance ? 0f : GetLevelUpChance(centerPoint, 10f);
}

public class SpawnSystemList : MonoBehaviour { public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>(); }

public class SpawnArea : MonoBehaviour {
    [Serializable]
    public class SpawnData {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_minLevel = 1, m_maxLevel = 1;
    }
    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_levelupChance = 15f;
    public float m_spawnRadius = 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnOne() {
        SpawnData data = SelectWeightedPrefab();
        if (data == null) return false;
        // The point is picked anywhere in the circle at the area's own height, with no ground,
        // space or player check. The game's SpawnOne searches for a free spot on the ground and
        // returns false when it finds none. Here a spawn happens on every call that finds an
        // entry.
        Vector2 off = UnityEngine.Random.insideUnitCircle * m_spawnRadius;
        Vector3 at = transform.position + new Vector3(off.x, 0f, off.y);
        GameObject go = Instantiate(data.m_prefab, at, Quaternion.identity);
        LevelRoll.Apply(go, data.m_minLevel, data.m_maxLevel, GetLevelUpChance);
        return true;
    }
    private SpawnData SelectWeightedPrefab() {
        float total = 0f;
        foreach (SpawnData d in m_prefabs) total += d.m_weight;
        float pick = UnityEngine.Random.Range(0f, total);
        foreach (SpawnData d in m_prefabs) { pick -= d.m_weight; if (pick <= 0f) return d; }
        return m_prefabs.Count > 0 ? m_prefabs[m_prefabs.Count - 1] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLevelUpChance() => m_levelupChance * Game.m_enemyLevelUpRate;
}

public class CreatureSpawner : MonoBehaviour {
    public GameObject m_creaturePrefab;
    public int m_minLevel = 1, m_maxLevel = 1;
    public float m_levelupChance = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn() {
        GameObject go = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        LevelRoll.Apply(go, m_minLevel, m_maxLevel, () => SpawnSystem.GetLevelUpChance(transform.position, m_levelupChance));
        return go.GetComponent<ZNetView>();
    }
}

public class TriggerSpawner : MonoBehaviour {
    public GameObject[] m_creaturePrefabs = new GameObject[0];
    public int m_minLevel = 1, m_maxLevel = 1;
    public float m_levelupChance = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn() {
        GameObject prefab = m_creaturePrefabs[UnityEngine.Random.Range(0, m_creaturePrefabs.Length)];
        GameObject go = Instantiate(prefab, transform.position, transform.rotation);
        LevelRoll.Apply(go, m_minLevel, m_maxLevel, () => m_levelupChance * Game.m_enemyLevelUpRate);
    }
}
