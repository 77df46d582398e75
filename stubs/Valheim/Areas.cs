// Stand-in for Valheim's no-build areas (Location): a location marked no-build forbids building within its radius.
using System.Collections.Generic;
using UnityEngine;

public class Location : MonoBehaviour {
    private static readonly List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);
    public bool IsInside(Vector3 point, float radius) { Vector3 d = point - transform.position; d.y = 0f; return d.magnitude < m_exteriorRadius + radius; }
    public static bool IsInsideNoBuildLocation(Vector3 point) { foreach (Location l in s_allLocations) if (l.m_noBuild && l.IsInside(point, 0f)) return true; return false; }
}
