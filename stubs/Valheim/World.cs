// Stand-in for Valheim's world (Heightmap, ZoneSystem, Vector2i): biomes and 64 m zones.
using System;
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
}

public class ZoneSystem : MonoBehaviour {
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public float m_waterLevel = 30f;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>As the game: the height where a ray from high above meets the terrain.</summary>
    public bool GetGroundHeight(Vector3 p, out float height) {
        bool hit = Physics.Raycast(new Vector3(p.x, 6000f, p.z), Vector3.down, out RaycastHit info, 10000f, LayerMask.GetMask("terrain"));
        height = hit ? info.point.y : p.y;
        return hit;
    }
    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
}
