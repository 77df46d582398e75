// Stand-in for Valheim's world (Heightmap, ZoneSystem, Vector2i, Plant, Pickable): biomes and 64 m zones. Zones load
// around the local player, each with its terrain (a flat tile at the height of its root, 0 as loaded: 30 m under the
// water level) and its zone control.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public struct Vector2i : IEquatable<Vector2i> {
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => x + "," + y;
}

public class Heightmap : MonoBehaviour {
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
    [Flags]
    public enum BiomeArea { None = 0, Edge = 1, Median = 2, Everything = 3 }
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) { foreach (Heightmap h in s_heightmaps) if (h.IsPointInside(point)) return h; return null; }
    public bool IsPointInside(Vector3 point, float radius = 0f) {
        float half = m_width * m_scale * 0.5f;
        Vector3 p = transform.position;
        return point.x + radius >= p.x - half && point.x - radius <= p.x + half && point.z + radius >= p.z - half && point.z - radius <= p.z + half;
    }
    public float GetHeight(Vector3 point) => transform.position.y;
    /// <summary>The world's biome there; Ocean for any ground under water when asked.</summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) =>
        waterAlwaysOcean && GetHeight(point) <= ZoneSystem.instance.m_waterLevel ? Biome.Ocean : WorldGenerator.instance.GetBiome(point);
    /// <summary>Median where the four corners share one biome, else Edge.</summary>
    public BiomeArea GetBiomeArea() {
        float half = m_width * m_scale * 0.5f;
        Vector3 p = transform.position;
        Biome b = GetBiome(p + new Vector3(-half, 0f, -half));
        return GetBiome(p + new Vector3(half, 0f, -half)) == b && GetBiome(p + new Vector3(-half, 0f, half)) == b && GetBiome(p + new Vector3(half, 0f, half)) == b ? BiomeArea.Median : BiomeArea.Edge;
    }
    /// <summary>How far the ground lies below the water level; 0 on land.</summary>
    public float GetOceanDepth(Vector3 worldPos) => Mathf.Max(0f, ZoneSystem.instance.m_waterLevel - GetHeight(worldPos));
}

public class ZoneSystem : MonoBehaviour {
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public float m_waterLevel = 30f;
    public int m_activeArea = 2;
    public GameObject m_zoneCtrlPrefab;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private readonly Dictionary<Vector2i, Heightmap> m_zones = new Dictionary<Vector2i, Heightmap>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>As the game: the height where a ray from high above meets the terrain.</summary>
    public bool GetGroundHeight(Vector3 p, out float height) {
        bool hit = Physics.Raycast(new Vector3(p.x, 6000f, p.z), Vector3.down, out RaycastHit info, 10000f, LayerMask.GetMask("terrain"));
        height = hit ? info.point.y : p.y;
        return hit;
    }
    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    /// <summary>Loads the zones within the active area around the local player: terrain and zone control.</summary>
    private void Update() {
        if (Player.m_localPlayer == null) return;
        Vector2i c = GetZone(Player.m_localPlayer.transform.position);
        for (int y = c.y - m_activeArea; y <= c.y + m_activeArea; y++)
            for (int x = c.x - m_activeArea; x <= c.x + m_activeArea; x++) {
                var id = new Vector2i(x, y);
                if (IsZoneLoaded(id)) continue;
                var root = new GameObject("Zone " + id);
                root.transform.position = GetZonePos(id);
                m_zones[id] = root.AddComponent<Heightmap>();
                if (m_zoneCtrlPrefab != null) Instantiate(m_zoneCtrlPrefab, GetZonePos(id), Quaternion.identity);
            }
    }
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2i zoneID) => m_zones.TryGetValue(zoneID, out Heightmap h) && h != null;

    /// <summary>The ground under a point of a loaded zone: its height (into p.y), normal, biome, biome area and heightmap.</summary>
    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap) {
        hmap = Heightmap.FindHeightmap(p);
        if (hmap == null) { normal = Vector3.up; biome = Heightmap.Biome.None; biomeArea = Heightmap.BiomeArea.Everything; return; }
        p.y = hmap.GetHeight(p);
        normal = Vector3.up;
        biome = hmap.GetBiome(p);
        biomeArea = hmap.GetBiomeArea();
    }
    /// <summary>As the game: a ray from high above meets something solid (not terrain) over the point.</summary>
    public bool IsBlocked(Vector3 p) => Physics.Raycast(p + Vector3.up * 2000f, Vector3.down, 10000f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece"));
    /// <summary>The stand-in world has no Ashlands lava fields: only ground of a loaded zone answers, and it is not lava.</summary>
    public bool IsLava(Vector3 p, bool defaultTrue = false) => Heightmap.FindHeightmap(p) == null && defaultTrue;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
}

public class Plant : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
