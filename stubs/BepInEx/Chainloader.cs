// Stand-in for BepInEx 5's chainloader (BepInEx.Bootstrap): finds the plugins, orders them by dependency and loads them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader {
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
    private static readonly List<GameObject> pluginObjects = new List<GameObject>();

    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

    // Loads every BaseUnityPlugin with [BepInPlugin] in the assemblies, each after the plugins it depends on.
    public static void LoadPlugins(IEnumerable<Assembly> assemblies) {
        var found = new List<PluginInfo>();
        var byGuid = new Dictionary<string, PluginInfo>();
        foreach (var assembly in assemblies.Distinct())
            foreach (var type in TypesOf(assembly)) {
                if (type == null || !type.IsClass || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var info = PluginInfo.For(type);
                if (info == null) continue;
                string guid = info.Metadata.GUID;
                // The first plugin found with a given GUID is kept and later ones are skipped;
                // BepInEx 5 instead keeps the highest version among duplicates and skips the
                // others.
                if (byGuid.ContainsKey(guid) || PluginInfos.ContainsKey(guid)) {
                    Log.LogWarning("Skipping [" + info + "] because a plugin with the GUID " + guid + " is already present");
                    continue;
                }
                byGuid[guid] = info;
                found.Add(info);
            }

        foreach (var info in Order(found, byGuid)) {
            // Only whether each hard dependency is loaded is checked here; BepInEx 5 also refuses
            // a plugin whose dependency is older than the MinimumVersion it asks for, and honours
            // BepInIncompatibility and BepInProcess.
            var missing = info.Dependencies
                .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToList();
            if (missing.Count > 0) {
                Log.LogError("Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing));
                continue;
            }
            Load(info);
        }
    }

    // Destroys the loaded plugins' GameObjects and forgets them.
    public static void Reset() {
        foreach (var go in pluginObjects) if (go != null) UnityEngine.Object.DestroyImmediate(go);
        pluginObjects.Clear();
        PluginInfos.Clear();
    }

    private static void Load(PluginInfo info) {
        string guid = info.Metadata.GUID;
        Log.LogInfo("Loading [" + info + "]");
        // Each plugin gets its own GameObject named after the plugin; BepInEx 5 instead adds every
        // plugin as a component of its one shared manager object.
        var go = new GameObject(info.Metadata.Name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        PluginInfos[guid] = info; // before AddComponent, so the plugin's Awake sees itself
        try {
            var plugin = go.AddComponent(info.PluginType) as BaseUnityPlugin;
            if (plugin == null) throw new InvalidOperationException("the component was not created");
            info.Instance = plugin;
            pluginObjects.Add(go);
        } catch (Exception e) {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            PluginInfos.Remove(guid);
            info.Instance = null;
            UnityEngine.Object.DestroyImmediate(go);
            Log.LogError("Error loading [" + info + "]: " + e);
        }
    }

    // Depth-first: a plugin comes after every dependency (hard or soft) that is in the set; cycles are dropped.
    private static List<PluginInfo> Order(List<PluginInfo> found, Dictionary<string, PluginInfo> byGuid) {
        var ordered = new List<PluginInfo>();
        var state = new Dictionary<PluginInfo, int>(); // 1 = visiting, 2 = done, 3 = in a cycle
        bool Visit(PluginInfo info) {
            if (state.TryGetValue(info, out int s)) return s == 2;
            state[info] = 1;
            bool ok = true;
            foreach (var dep in info.Dependencies)
                if (byGuid.TryGetValue(dep.DependencyGUID, out var target) && !Visit(target)
                    && (dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0) ok = false;
            if (!ok) {
                state[info] = 3;
                Log.LogError("Could not load [" + info + "] because of a dependency cycle");
                return false;
            }
            state[info] = 2;
            ordered.Add(info);
            return true;
        }
        foreach (var info in found) Visit(info);
        return ordered;
    }

    private static IEnumerable<Type> TypesOf(Assembly assembly) {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
    }
}
