// Stand-in for what Valheim checks where a piece goes: the camera's view (GameCamera) and the wards (PrivateArea)
// that only their creator and the players they permit may use.
using System.Collections.Generic;
using UnityEngine;

public class GameCamera : MonoBehaviour {
    public static GameCamera instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class PrivateArea : MonoBehaviour {
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); s_allAreas.Add(this); }
    private void OnDestroy() => s_allAreas.Remove(this);
    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled");
    public bool IsInside(Vector3 point, float radius) => new Vector2(point.x - transform.position.x, point.z - transform.position.z).magnitude < m_radius + radius;
    /// <summary>As the game: the ward's creator, or a player on its permitted list (count "permitted", ids "pu_id{i}").</summary>
    public bool HaveLocalAccess() {
        if (Player.m_localPlayer == null) return false;
        long id = Player.m_localPlayer.GetPlayerID();
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_creator) == id) return true;
        for (int i = 0, n = zdo.GetInt("permitted"); i < n; i++) if (zdo.GetLong("pu_id" + i) == id) return true;
        return false;
    }
    /// <summary>False when the point lies in an enabled ward the local player may not use.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) {
        foreach (PrivateArea a in s_allAreas) if (a.IsEnabled() && a.IsInside(point, radius) && !a.HaveLocalAccess()) return false;
        return true;
    }
}
