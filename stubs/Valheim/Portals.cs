// Stand-in for Valheim's portals and crafting stations (TeleportWorld, CraftingStation): a portal links with
// another portal of the same name, as the server pairs them; a station knows its name and its roof rule.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TeleportWorld : MonoBehaviour {
    private static int s_pairedFrame = -1;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();
    private void Update() { if (ZNet.instance != null && ZNet.instance.IsServer()) ConnectPortals(); }

    /// <summary>As the server does: a link to a portal that is gone or renamed is dropped, then each unlinked portal
    /// links both ways with the first other unlinked portal of the same name. Once a frame.</summary>
    private static void ConnectPortals() {
        if (s_pairedFrame == Time.frameCount || ZDOMan.instance == null) return;
        s_pairedFrame = Time.frameCount;
        List<ZDO> portals = ZDOMan.instance.GetPortalList();
        foreach (ZDO zdo in portals) {
            ZDOID id = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            ZDO target = ZDOMan.instance.GetZDO(id);
            if (!id.IsNone() && (target == null || target.GetString(ZDOVars.s_tag) != zdo.GetString(ZDOVars.s_tag))) zdo.UpdateConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        }
        foreach (ZDO zdo in portals) {
            if (!zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone()) continue;
            ZDO other = portals.Find(p => p != zdo && p.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone() && p.GetString(ZDOVars.s_tag) == zdo.GetString(ZDOVars.s_tag));
            if (other == null) continue;
            zdo.UpdateConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
            other.UpdateConnection(ZDOExtraData.ConnectionType.Portal, zdo.m_uid);
        }
    }
}

public class CraftingStation : MonoBehaviour {
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public bool m_craftRequireRoof = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);
}
