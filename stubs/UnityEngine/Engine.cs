// Stand-in for Unity's player loop, Time and Debug: the host's part runs frames here (FixedUpdate each fixed
// step, Start before a script's first Update, Update, LateUpdate, then end-of-frame destroys).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public static class Time {
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; } = 0.02f;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float fixedTime { get; internal set; }
    public static int frameCount { get; internal set; }
    private static readonly System.Diagnostics.Stopwatch s_realtime = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>Real (wall-clock) seconds since the program started, as Unity's.</summary>
    public static float realtimeSinceStartup => (float)s_realtime.Elapsed.TotalSeconds;
    public static bool inFixedTimeStep { get; internal set; }
}

public static class Application {
    public static bool isBatchMode => false;
    public static string version => "0.221.4";
}

public static class Debug {
    public static void Log(object message) => Console.WriteLine("[Info   : Unity Log] " + message);
    public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);
    public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);
    public static void LogException(Exception exception) { Engine.Exceptions.Add(exception); Console.WriteLine("[Error  : Unity Log] " + exception); }
}

// The frame loop itself. Not a Unity API: the host's part and the tests drive it.
public static class Engine {
    private static readonly List<MonoBehaviour> s_scripts = new List<MonoBehaviour>();
    private static readonly List<Object> s_endOfFrame = new List<Object>();
    private static readonly List<ScriptableObject> s_assets = new List<ScriptableObject>();
    private static readonly List<(Object obj, float at)> s_later = new List<(Object, float)>();
    private static readonly List<(MonoBehaviour mb, string method, float at)> s_invokes = new List<(MonoBehaviour, string, float)>();
    private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
    private static float s_fixedAccumulator;
    /// <summary>Exceptions thrown out of Unity messages in this run; Unity logs them and goes on.</summary>
    public static readonly List<Exception> Exceptions = new List<Exception>();

    internal static void Register(MonoBehaviour mb) => s_scripts.Add(mb);
    internal static void Register(ScriptableObject so) => s_assets.Add(so);

    internal static MethodInfo Message(Type type, string name) {
        if (s_messages.TryGetValue((type, name), out MethodInfo m)) return m;
        for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType) {
            m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m != null) break;
        }
        return s_messages[(type, name)] = m;
    }

    /// <summary>Sends a Unity message; an exception is logged, as Unity does, and does not stop the loop.</summary>
    internal static void Send(Object target, string name) {
        MethodInfo m = Message(target.GetType(), name);
        if (m == null) return;
        try { m.Invoke(target, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }

    /// <summary>Runs one frame: fixed steps for the elapsed time, Start, Update, LateUpdate, then the end-of-frame destroys.</summary>
    public static void Frame() {
        Time.frameCount++;
        Time.time += Time.deltaTime;
        s_fixedAccumulator += Time.deltaTime;
        while (s_fixedAccumulator >= Time.fixedDeltaTime - 1e-6f) {
            s_fixedAccumulator -= Time.fixedDeltaTime;
            Time.fixedTime += Time.fixedDeltaTime;
            Time.inFixedTimeStep = true;
            ForEach(mb => Send(mb, "FixedUpdate"));
            Time.inFixedTimeStep = false;
        }
        ForEach(mb => { if (!mb.m_started) { mb.m_started = true; Send(mb, "Start"); } });
        ForEach(mb => Send(mb, "Update"));
        RunInvokes();
        ForEach(mb => Send(mb, "LateUpdate"));
        foreach ((Object obj, float at) l in s_later.ToArray()) if (l.at <= Time.time) { s_later.Remove(l); s_endOfFrame.Add(l.obj); }
        Object[] doomed = s_endOfFrame.ToArray();
        s_endOfFrame.Clear();
        foreach (Object o in doomed) Object.DestroyImmediate(o);
        s_scripts.RemoveAll(mb => mb.m_destroyed);
    }

    /// <summary>Runs frames until the given seconds of game time have passed.</summary>
    public static void Run(float seconds) { int n = Mathf.CeilToInt(seconds / Time.deltaTime - 1e-3f); for (int i = 0; i < n; i++) Frame(); }
    public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }

    private static void ForEach(Action<MonoBehaviour> step) {
        foreach (MonoBehaviour mb in s_scripts.ToArray())
            if (!mb.m_destroyed && mb.m_isEnabled) step(mb);
    }

    internal static void DestroyAtEndOfFrame(Object o) { if (!s_endOfFrame.Contains(o)) s_endOfFrame.Add(o); }
    internal static void DestroyLater(Object o, float at) => s_later.Add((o, at));

    internal static void Later(MonoBehaviour mb, string method, float delay) => s_invokes.Add((mb, method, Time.time + delay));
    internal static void CancelLater(MonoBehaviour mb, string method) => s_invokes.RemoveAll(i => ReferenceEquals(i.mb, mb) && (method == null || i.method == method));
    private static void RunInvokes() {
        foreach (var inv in s_invokes.ToArray()) {
            if (inv.at > Time.time || !s_invokes.Contains(inv)) continue;
            s_invokes.Remove(inv);
            if (inv.mb.m_destroyed) continue;
            MethodInfo m = inv.mb.GetType().GetMethod(inv.method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { m?.Invoke(inv.mb, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    /// <summary>Destroys every object and puts the clock back, so a new run starts from nothing.</summary>
    public static void Reset() {
        foreach (GameObject go in GameObject.s_all.ToArray()) if (go.transform.m_parent == null) Object.DestroyImmediate(go);
        foreach (ScriptableObject so in s_assets) Object.DestroyImmediate(so);
        s_assets.Clear();
        s_scripts.Clear(); s_endOfFrame.Clear(); s_later.Clear(); s_invokes.Clear(); Exceptions.Clear();
        Time.time = 0f; Time.fixedTime = 0f; Time.frameCount = 0; s_fixedAccumulator = 0f;
    }
}
