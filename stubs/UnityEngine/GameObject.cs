// Stand-in for Unity's GameObject and Component: a hierarchy of objects with components, active state,
// and the Awake/OnEnable/OnDisable/OnDestroy messages sent as Unity sends them.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class GameObject : Object {
    internal static readonly List<GameObject> s_all = new List<GameObject>();
    internal readonly List<Component> m_components = new List<Component>();
    internal bool m_activeSelf = true;
    private Transform m_transform;
    /// <summary>
    /// Any value is stored; Unity's layer setter rejects values outside 0..31 with an error.
    /// </summary>
    public int layer;
    /// <summary>
    /// Any string is kept; Unity throws when the assigned tag is not defined in the project.
    /// </summary>
    public string tag = "Untagged";

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, false, false) { Awaken(this); }
    public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0, false) {
        Awaken(this);
        foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
    }
    internal GameObject(string name, bool rect, bool shell) {
        this.name = name;
        m_transform = rect ? new RectTransform() : new Transform();
        m_transform.m_gameObject = this;
        m_components.Add(m_transform);
        s_all.Add(this);
    }

    public GameObject gameObject => this;
    public Transform transform => m_transform;
    public bool activeSelf => m_activeSelf;
    public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) {
        if (m_activeSelf == value || m_destroyed) return;
        bool was = activeInHierarchy;
        m_activeSelf = value;
        bool now = activeInHierarchy;
        if (!was && now) Awaken(this);
        else if (was && !now) Disable(this);
    }

    // Awake (once) and OnEnable for every component of an active hierarchy, parents first.
    internal static void Awaken(GameObject go) {
        if (!go.activeInHierarchy) return;
        foreach (Component c in go.m_components.ToArray()) c.Activate();
        foreach (Transform child in go.m_transform.m_children.ToArray()) if (child.gameObject.m_activeSelf) Awaken(child.gameObject);
    }
    internal static void Disable(GameObject go) {
        foreach (Component c in go.m_components.ToArray()) c.Deactivate();
        foreach (Transform child in go.m_transform.m_children.ToArray()) if (child.gameObject.m_activeSelf) Disable(child.gameObject);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType) {
        if (typeof(Transform).IsAssignableFrom(componentType)) return m_transform;
        var c = (Component)CreateInstanceOf(componentType);
        c.m_gameObject = this;
        m_components.Add(c);
        if (activeInHierarchy) c.Activate();
        return c;
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public Component GetComponent(Type type) { foreach (Component c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c; return null; }
    public Component GetComponent(string type) { foreach (Component c in m_components) if (!c.m_destroyed && c.GetType().Name == type) return c; return null; }
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
    public T[] GetComponents<T>() { var l = new List<T>(); foreach (Component c in m_components) if (!c.m_destroyed && c is T t) l.Add(t); return l.ToArray(); }
    public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) { T[] all = GetComponentsInChildren<T>(includeInactive); return all.Length > 0 ? all[0] : default; }
    public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
    public Component GetComponentInChildren(Type type, bool includeInactive) {
        var l = new List<Component>(); Collect(this, type, includeInactive, l); return l.Count > 0 ? l[0] : null;
    }
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) {
        var l = new List<Component>(); Collect(this, typeof(T), includeInactive, l);
        var r = new T[l.Count]; for (int i = 0; i < r.Length; i++) r[i] = (T)(object)l[i]; return r;
    }
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
    public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
    private static void Collect(GameObject go, Type type, bool includeInactive, List<Component> into) {
        if (!includeInactive && !go.activeInHierarchy) return;
        foreach (Component c in go.m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) into.Add(c);
        foreach (Transform child in go.m_transform.m_children) Collect(child.gameObject, type, includeInactive, into);
    }
    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) {
        for (Transform t = m_transform; t != null; t = t.m_parent)
            if (includeInactive || t.gameObject.activeInHierarchy) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
        return default;
    }
    public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
    public T[] GetComponentsInParent<T>(bool includeInactive) {
        var l = new List<T>();
        for (Transform t = m_transform; t != null; t = t.m_parent) if (includeInactive || t.gameObject.activeInHierarchy) l.AddRange(t.gameObject.GetComponents<T>());
        return l.ToArray();
    }

    /// <summary>
    /// Names are compared whole; Unity treats a name containing '/' as a path through the
    /// hierarchy.
    /// </summary>
    public static GameObject Find(string name) { foreach (GameObject go in s_all) if (go.name == name && go.activeInHierarchy) return go; return null; }

    internal override void DestroyNow() {
        if (m_destroyed) return;
        if (activeInHierarchy) Disable(this);
        foreach (Transform child in m_transform.m_children.ToArray()) child.gameObject.DestroyNow();
        foreach (Component c in m_components.ToArray()) c.Destroyed();
        if (m_transform.m_parent != null) m_transform.m_parent.m_children.Remove(m_transform);
        m_transform.m_parent = null;
        m_destroyed = true;
        s_all.Remove(this);
    }
}

public class Component : Object {
    [NonSerialized] internal GameObject m_gameObject;
    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject?.transform;
    public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
    public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }

    internal virtual void Activate() { }
    internal virtual void Deactivate() { }
    internal virtual void Destroyed() { m_destroyed = true; }
    internal override void DestroyNow() {
        if (m_destroyed || this is Transform) return;
        Deactivate();
        Destroyed();
        m_gameObject?.m_components.Remove(this);
    }

    public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
    public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
    public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>() => m_gameObject.GetComponentsInParent<T>();
}

public class Behaviour : Component {
    [NonSerialized] internal bool m_enabled = true;
    public bool enabled {
        get => m_enabled;
        set {
            if (m_enabled == value) return;
            m_enabled = value;
            if (m_gameObject == null || !m_gameObject.activeInHierarchy) return;
            if (value) OnEnabled(); else OnDisabled();
        }
    }
    public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    internal virtual void OnEnabled() { }
    internal virtual void OnDisabled() { }
}

// Scripts: Unity finds Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable and OnDestroy by name.
public class MonoBehaviour : Behaviour {
    [NonSerialized] internal bool m_awoken, m_started, m_isEnabled;

    internal override void Activate() {
        if (!m_awoken) { m_awoken = true; Engine.Register(this); Engine.Send(this, "Awake"); }
        if (m_enabled && !m_destroyed && m_gameObject.activeInHierarchy) OnEnabled();
    }
    internal override void Deactivate() { if (m_isEnabled) OnDisabled(); }
    internal override void OnEnabled() { if (m_isEnabled || !m_awoken) return; m_isEnabled = true; Engine.Send(this, "OnEnable"); }
    internal override void OnDisabled() { if (!m_isEnabled) return; m_isEnabled = false; Engine.Send(this, "OnDisable"); }
    internal override void Destroyed() {
        if (m_destroyed) return;
        bool awoken = m_awoken;
        base.Destroyed();
        m_destroyed = false; // OnDestroy still sees a live object
        if (awoken) Engine.Send(this, "OnDestroy");
        m_destroyed = true;
        CancelInvoke();
    }

    // ---- Invoke, driven once a frame ----
    public void Invoke(string methodName, float time) => Engine.Later(this, methodName, time);
    public void CancelInvoke() => Engine.CancelLater(this, null);
    public void CancelInvoke(string methodName) => Engine.CancelLater(this, methodName);
}
