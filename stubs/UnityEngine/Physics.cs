// Stand-in for Unity's colliders and physics queries. There is no physics engine: queries test rays and boxes
// against the colliders' world bounds (rays against a box collider's own turned box).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public struct Ray {
    public Vector3 origin, direction;
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
}

public struct RaycastHit {
    public Vector3 point, normal;
    public float distance;
    public Collider collider { get; internal set; }
    public Transform transform => collider != null ? collider.transform : null;
}

public class Collider : Component {
    public bool enabled = true;
    public bool isTrigger;
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    protected virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one);
    public Bounds bounds => Mesh.WorldBounds(LocalBounds, transform);
    public Vector3 ClosestPoint(Vector3 position) { Bounds b = bounds; return Vector3.Max(b.min, Vector3.Min(b.max, position)); }
}

public class BoxCollider : Collider {
    public Vector3 center, size = Vector3.one;
    protected override Bounds LocalBounds => new Bounds(center, size);
}
public class CapsuleCollider : Collider {
    public Vector3 center; public float radius = 0.5f, height = 2f;
    protected override Bounds LocalBounds => new Bounds(center, new Vector3(radius * 2f, height, radius * 2f));
}
public class MeshCollider : Collider {
    public Mesh sharedMesh;
    public bool convex;
    protected override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds();
}

public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

public class Rigidbody : Component {
    public bool isKinematic, useGravity = true;
    public RigidbodyInterpolation interpolation;
    /// <summary>
    /// A plain field: nothing moves the body by it or applies gravity, while Unity's Rigidbody
    /// integrates its velocity every physics step.
    /// </summary>
    public Vector3 velocity;
    public Vector3 position { get => transform.position; set => transform.position = value; }
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

/// <summary>Layers by name, numbered as in Valheim's project.</summary>
public struct LayerMask {
    private static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke" };
    public int value;
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
    public static int GetMask(params string[] layerNames) { int m = 0; foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
}

public static class Physics {
    public const int DefaultRaycastLayers = ~0;
    public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

    /// <summary>
    /// Triggers are included only for Collide and skipped for both Ignore and UseGlobal; in Unity,
    /// UseGlobal follows Physics.queriesHitTriggers, which is true by default, so Unity's queries
    /// hit triggers unless told otherwise.
    /// </summary>
    private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers = QueryTriggerInteraction.Ignore) {
        foreach (Collider c in Object.FindObjectsOfType<Collider>())
            if (c.enabled && (!c.isTrigger || triggers == QueryTriggerInteraction.Collide) && (layerMask & (1 << c.gameObject.layer)) != 0) yield return c;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Raycast(origin, direction, out _, maxDistance, layerMask);
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
        hitInfo = default;
        float best = float.PositiveInfinity;
        foreach (RaycastHit h in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction)) if (h.distance < best) { best = h.distance; hitInfo = h; }
        return hitInfo.collider != null;
    }
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);

    public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask);
    /// <summary>
    /// A ray whose origin lies inside a collider's box hits it at distance 0 here, because the slab
    /// test starts at t = 0; Unity's raycasts do not report colliders that contain the ray's
    /// origin.
    /// </summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
        var hits = new List<RaycastHit>();
        Vector3 dir = direction.normalized;
        foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            if ((c is BoxCollider box ? IntersectBox(box, origin, dir, out float dist, out Vector3 normal) : Intersect(c.bounds, origin, dir, out dist, out normal)) && dist <= maxDistance)
                hits.Add(new RaycastHit { point = origin + dir * dist, normal = normal, distance = dist, collider = c });
        return hits.ToArray();
    }

    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
        var found = new List<Collider>();
        Bounds box = Mesh.WorldBounds(new Bounds(Vector3.zero, halfExtents * 2f), Matrix(center, orientation));
        foreach (Collider c in Colliders(layerMask, queryTriggerInteraction)) if (c.bounds.Intersects(box)) found.Add(c);
        return found.ToArray();
    }
    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
        Collider[] all = OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction);
        int n = Math.Min(all.Length, results.Length);
        Array.Copy(all, results, n);
        return n;
    }
    /// <summary>
    /// This overload has no trigger argument and always passes Ignore, so trigger colliders are
    /// never returned; Unity's OverlapSphere takes a QueryTriggerInteraction that defaults to
    /// UseGlobal.
    /// </summary>
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers) {
        var found = new List<Collider>();
        foreach (Collider c in Colliders(layerMask)) if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) found.Add(c);
        return found.ToArray();
    }

    /// <summary>Prepares a mesh for a MeshCollider; without a physics engine there is nothing to bake.</summary>
    public static void BakeMesh(int meshID, bool convex) { }

    private static Transform s_scratch;
    private static Transform Matrix(Vector3 center, Quaternion orientation) {
        if (s_scratch == null) { var go = new GameObject("_overlap"); go.SetActive(false); s_scratch = go.transform; }
        s_scratch.SetPositionAndRotation(center, orientation);
        return s_scratch;
    }

    // A box collider is met in its own frame, so a tilted box answers with its tilted face's normal.
    private static bool IntersectBox(BoxCollider box, Vector3 o, Vector3 d, out float dist, out Vector3 normal) {
        Matrix4x4 toLocal = box.transform.worldToLocalMatrix;
        bool hit = Intersect(new Bounds(box.center, box.size), toLocal.MultiplyPoint3x4(o), toLocal.MultiplyVector(d), out dist, out normal);
        normal = (box.transform.rotation * normal).normalized;
        return hit;
    }

    // Slab test of a ray against a box.
    private static bool Intersect(Bounds b, Vector3 o, Vector3 d, out float dist, out Vector3 normal) {
        float tmin = 0f, tmax = float.PositiveInfinity; normal = Vector3.zero; dist = 0f;
        Vector3 n = Vector3.zero;
        for (int axis = 0; axis < 3; axis++) {
            float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z, da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
            float mn = axis == 0 ? b.min.x : axis == 1 ? b.min.y : b.min.z, mx = axis == 0 ? b.max.x : axis == 1 ? b.max.y : b.max.z;
            if (Mathf.Abs(da) < 1e-8f) { if (oa < mn || oa > mx) return false; continue; }
            float t1 = (mn - oa) / da, t2 = (mx - oa) / da;
            float sign = -1f;
            if (t1 > t2) { float t = t1; t1 = t2; t2 = t; sign = 1f; }
            if (t1 > tmin) { tmin = t1; n = axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign); }
            tmax = Mathf.Min(tmax, t2);
            if (tmin > tmax) return false;
        }
        dist = tmin; normal = n;
        return true;
    }
}
