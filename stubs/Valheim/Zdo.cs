// Stand-in for Valheim's world objects (ZDO, ZDOMan, ZDOVars, ZNetView, ZNetScene): each networked object's
// saved state lives in a ZDO keyed by stable hashes; ZNetScene knows the prefabs and the live instances.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public static class ZDOVars {
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tagauthor = "tagauthor".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_lastAttack = "lastAttack".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
}

public class ZDO {
    public enum ObjectType : byte { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid;
    public ObjectType Type;
    public bool Persistent, Distant;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    internal bool m_valid = true;
    /// <summary>
    /// One table holds every type under a hash, so a Set of another type under the same hash
    /// replaces the value, and the earlier type's getter then gives its default. The game's ZDO
    /// keeps a separate table per value type, so an int and a float with one hash live side by
    /// side.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }
    public bool IsValid() => m_valid;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetPrefab(string name) => m_prefab = name.GetStableHashCode();

    /// <summary>Counts every change to the object's data, as the game does to know when to send or reload it.</summary>
    public uint DataRevision { get; private set; }
    private void Put(int hash, object value) { m_values[hash] = value; DataRevision++; }
    private T Get<T>(int hash, T dflt) => m_values.TryGetValue(hash, out object v) && v is T t ? t : dflt;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value ?? "");
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, ZDOID value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
    public void UpdateConnection(ZDOExtraData.ConnectionType connectionType, ZDOID zid) { if (zid.IsNone()) m_connections.Remove(connectionType); else m_connections[connectionType] = zid; }
}

public static class ZDOExtraData {
    public enum ConnectionType : byte { None, Portal, SyncTransform, Spawned }
}

/// <summary>How far around a sector objects are looked for: the near area, and the distant ring beyond it.</summary>
public struct SimulationDistance {
    public int m_area, m_distantArea;
    public bool m_distantOnly;
    public SimulationDistance(int area, int distantArea, bool distantOnly) { m_area = area; m_distantArea = distantArea; m_distantOnly = distantOnly; }
}

public class ZDOMan {
    public static ZDOMan instance;
    private static long s_sessionID;
    private uint m_nextId;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) => s_sessionID = sessionID;
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) {
        var zdo = new ZDO(new ZDOID(s_sessionID, ++m_nextId), position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;
    public void DestroyZDO(ZDO zdo) { if (zdo == null) return; zdo.m_valid = false; m_objectsByID.Remove(zdo.m_uid); }
    /// <summary>Every portal's ZDO, loaded or not: the objects whose prefab has a TeleportWorld.</summary>
    public List<ZDO> GetPortalList() {
        var list = new List<ZDO>();
        foreach (ZDO z in m_objectsByID.Values) { GameObject p = ZNetScene.instance?.GetPrefab(z.GetPrefab()); if (p != null && p.GetComponent<TeleportWorld>() != null) list.Add(z); }
        return list;
    }
    /// <summary>The objects in the sectors within the area around a sector; distant ones in the ring beyond, when asked for.</summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null) {
        int far = distance.m_area + distance.m_distantArea;
        foreach (ZDO z in m_objectsByID.Values) {
            Vector2i s = z.GetSector();
            int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d <= distance.m_area) sectorObjects.Add(z);
            else if (d <= far && z.Distant && distantSectorObjects != null) distantSectorObjects.Add(z);
        }
    }
    /// <summary>All ZDOs, for the host's part and the stand-ins' searches.</summary>
}

public class ZNetView : MonoBehaviour {
    public static bool m_forceDisableInit;
    public static readonly long Everybody = 0L;
    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZNetScene.s_loadingZdo ?? ZDOMan.instance.CreateNewZDO(transform.position, PrefabName(name).GetStableHashCode());
        ZNetScene.s_loadingZdo = null;
        m_zdo.Persistent = m_persistent; m_zdo.Type = m_type; m_zdo.Distant = m_distant;
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }
    private void OnDestroy() => ZNetScene.instance?.RemoveInstance(m_zdo);
    internal static string PrefabName(string n) { int i = n.IndexOf('('); return (i >= 0 ? n.Substring(0, i) : n).Trim(); }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public string GetPrefabName() => PrefabName(name);
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);
    /// <summary>Every peer holding this object runs the handler; in-process that is this instance.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters) {
        if (!IsValid() || !m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID(); Array.Copy(parameters, 0, args, 1, parameters.Length);
        f.DynamicInvoke(args);
    }
}

public class ZNetScene : MonoBehaviour {
    public static ZNetScene instance;
    /// <summary>Set while the scene re-creates an object from a saved ZDO, so its ZNetView takes that ZDO.</summary>
    internal static ZDO s_loadingZdo;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() {
        instance = this;
        foreach (GameObject p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (GameObject p in m_nonNetViewPrefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
    internal void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;
    internal void RemoveInstance(ZDO zdo) { if (zdo != null) m_instances.Remove(zdo); }
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;
    public GameObject FindInstance(ZDOID id) { ZNetView v = FindInstance(ZDOMan.instance.GetZDO(id)); return v != null ? v.gameObject : null; }
    public List<ZNetView> GetInstances() { var l = new List<ZNetView>(); foreach (ZNetView v in m_instances.Values) if (v != null) l.Add(v); return l; }

    /// <summary>Removes a networked object for good: its ZDO goes with it.</summary>
    public void Destroy(GameObject go) {
        ZNetView nview = go.GetComponent<ZNetView>();
        // The ZDO is dropped whatever its owner. The game's ZNetScene destroys it only when this
        // peer owns it.
        if (nview != null && nview.GetZDO() != null) { ZDO zdo = nview.GetZDO(); RemoveInstance(zdo); ZDOMan.instance?.DestroyZDO(zdo); }
        Object.Destroy(go);
    }

    /// <summary>Unloads an object's instance and makes it again from its saved ZDO, as when a player comes back to an area.</summary>
    public GameObject Reload(GameObject go) {
        ZNetView nview = go.GetComponent<ZNetView>();
        ZDO zdo = nview.GetZDO();
        RemoveInstance(zdo);
        Object.DestroyImmediate(go);
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        s_loadingZdo = zdo;
        try { return Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); } finally { s_loadingZdo = null; }
    }
    /// <summary>
    /// Every point counts as inside the active area in this stub. The game tests the point's zone
    /// against the area kept active around the local reference position.
    /// </summary>
    public bool OutsideActiveArea(Vector3 point) => false;
}
