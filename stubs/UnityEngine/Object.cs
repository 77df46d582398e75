// Stand-in for Unity's UnityEngine.Object: destroyed objects compare equal to null, Instantiate clones a
// whole hierarchy and copies serialized fields the way Unity does, Destroy removes at the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

[Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

public class Object {
    private static int s_nextId;
    private readonly int m_instanceId = ++s_nextId;
    private string m_objName = "";
    internal bool m_destroyed;
    public HideFlags hideFlags;

    public virtual string name { get => m_objName; set => m_objName = value ?? ""; }
    public int GetInstanceID() => m_instanceId;
    public override string ToString() => name + " (" + GetType().FullName + ")";
    public override int GetHashCode() => m_instanceId;
    public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

    private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
    public static bool operator ==(Object a, Object b) {
        bool la = Alive(a), lb = Alive(b);
        if (!la || !lb) return la == lb;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => Alive(o);

    // ---- Instantiate ----
    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, (position, rotation));
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, (position, rotation));
    public static Object Instantiate(Object original) => Clone(original, null, false, null);
    public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, false, (position, rotation));

    private static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3 pos, Quaternion rot)? pose) {
        if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
        if (srcGo == null) {
            // A plain asset (material, mesh, texture, ScriptableObject): a field-by-field copy.
            Object copy = (Object)CreateInstanceOf(original.GetType());
            CopySerialized(original, copy, null);
            copy.name = original.name + "(Clone)";
            return copy;
        }
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        GameObject root = ShellCopy(srcGo, map);
        root.name = srcGo.name + "(Clone)";
        // Fields are copied once every clone exists, so references into the hierarchy find their clones.
        foreach (KeyValuePair<object, object> kv in new List<KeyValuePair<object, object>>(map))
            if (kv.Key is Component c && !(c is Transform)) CopySerialized(c, (Component)kv.Value, map);
        Transform rt = root.transform;
        if (pose.HasValue) { rt.SetParent(parent, false); rt.position = pose.Value.pos; rt.rotation = pose.Value.rot; }
        else if (parent != null && worldPositionStays) { rt.SetParent(parent, false); rt.position = srcGo.transform.position; rt.rotation = srcGo.transform.rotation; }
        else rt.SetParent(parent, false);
        GameObject.Awaken(root);
        if (original is Component oc) return (Object)map[oc];
        return root;
    }

    private static GameObject ShellCopy(GameObject src, Dictionary<object, object> map) {
        var go = new GameObject(src.name, src.transform is RectTransform, true);
        map[src] = go;
        go.m_activeSelf = src.m_activeSelf;
        go.layer = src.layer; go.tag = src.tag; go.hideFlags = src.hideFlags;
        Transform st = src.transform, t = go.transform;
        map[st] = t;
        t.m_localPosition = st.m_localPosition; t.m_localRotation = st.m_localRotation; t.m_localScale = st.m_localScale;
        if (st is RectTransform sr && t is RectTransform r) RectTransform.CopyLayout(sr, r);
        foreach (Component c in src.m_components) {
            if (c is Transform) continue;
            var copy = (Component)CreateInstanceOf(c.GetType());
            copy.m_gameObject = go;
            if (c is Behaviour b) ((Behaviour)copy).m_enabled = b.m_enabled;
            go.m_components.Add(copy);
            map[c] = copy;
        }
        foreach (Transform child in st.m_children) {
            GameObject cc = ShellCopy(child.gameObject, map);
            cc.transform.m_parent = t;
            t.m_children.Add(cc.transform);
        }
        return go;
    }

    internal static object CreateInstanceOf(Type t) => Activator.CreateInstance(t, true);

    // ---- Unity's serialization rules for the field copy ----
    private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

    private static FieldInfo[] SerializedFields(Type type) {
        if (s_fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
        var list = new List<FieldInfo>();
        for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral) continue;
                if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && !IsEngineField(f)) continue;
                if (!IsSerializable(f.FieldType)) continue;
                list.Add(f);
            }
        return s_fields[type] = list.ToArray();
    }

    // The engine's own components keep their settings in native code, which a copy carries over.
    private static bool IsEngineField(FieldInfo f) => f.DeclaringType.Assembly == typeof(Object).Assembly;

    private static bool IsSerializable(Type t) {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
        // Any struct passes here; Unity serializes a user-defined struct only when it carries
        // [Serializable], so a field of a plain struct is copied into the clone by this stub but
        // left at its default by Unity.
        if (t.IsValueType) return true;
        if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(t.GetGenericArguments()[0]);
        if (t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t)) return false;
        return t.IsSerializable && !t.IsGenericType;
    }

    internal static void CopySerialized(object src, object dst, Dictionary<object, object> map) {
        foreach (FieldInfo f in SerializedFields(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
    }

    private static object CopyValue(object v, Dictionary<object, object> map, int depth) {
        if (v == null) return null;
        Type t = v.GetType();
        if (v is Object uo) return map != null && map.TryGetValue(uo, out object clone) ? clone : uo;
        if (t.IsPrimitive || t.IsEnum || v is string) return v;
        if (depth > 10) return null;
        if (t.IsValueType) return v;
        if (v is Array arr) {
            var copy = Array.CreateInstance(t.GetElementType(), arr.Length);
            for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map, depth + 1), i);
            return copy;
        }
        if (v is IList list && t.IsGenericType) {
            var copy = (IList)Activator.CreateInstance(t);
            foreach (object item in list) copy.Add(CopyValue(item, map, depth + 1));
            return copy;
        }
        object o = CreateInstanceOf(t);
        foreach (FieldInfo f in SerializedFields(t)) f.SetValue(o, CopyValue(f.GetValue(v), map, depth + 1));
        return o;
    }

    // ---- Destroy ----
    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) {
        if (!Alive(obj)) return;
        if (t > 0f) Engine.DestroyLater(obj, Time.time + t);
        else Engine.DestroyAtEndOfFrame(obj);
    }
    public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (Alive(obj)) obj.DestroyNow(); }
    internal virtual void DestroyNow() => m_destroyed = true;

    /// <summary>
    /// Empty in this stub, which does nothing with the object; Unity marks it to survive the next
    /// scene load.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static T FindObjectOfType<T>() where T : Object { foreach (T o in FindObjectsOfType<T>()) return o; return null; }
    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
    /// <summary>
    /// sortMode is ignored, so even InstanceID gives results in the order GameObject.s_all holds
    /// them, while Unity sorts them by instance ID.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object {
        var found = new List<T>();
        foreach (GameObject go in GameObject.s_all)
            if (go.activeInHierarchy) {
                if (go is T g) found.Add(g);
                foreach (Component c in go.m_components) if (c is T tc && (!(c is Behaviour b) || b.enabled)) found.Add(tc);
            }
        return found.ToArray();
    }
}

public enum FindObjectsSortMode { None, InstanceID }

public class ScriptableObject : Object {
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type) {
        var so = (ScriptableObject)CreateInstanceOf(type);
        Engine.Register(so);
        Engine.Send(so, "Awake"); Engine.Send(so, "OnEnable");
        return so;
    }
}
