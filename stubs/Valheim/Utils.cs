// Stand-in for Valheim's Utils: small helpers the game and the parts share.
using UnityEngine;

public static class Utils {
    /// <summary>An instance's prefab name: its name without the "(Clone)" suffix.</summary>
    public static string GetPrefabName(GameObject gameObject) => ZNetView.PrefabName(gameObject.name);
    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    public static float DistanceXZ(Vector3 v0, Vector3 v1) { float dx = v1.x - v0.x, dz = v1.z - v0.z; return Mathf.Sqrt(dx * dx + dz * dz); }
}
