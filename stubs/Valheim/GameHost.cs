// The host's part: what BepInEx and the game do when Valheim starts, for the example and the tests. Loads the
// named plugins through the chainloader (with the stand-in mods they hard-depend on), starts the game's objects
// as a world load does, and runs frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

public static class GameHost {
    /// <summary>Every plugin this process can load, by assembly name.</summary>
    public static Dictionary<string, Assembly> Catalogue() {
        var found = new SortedDictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll")) {
            Assembly a;
            try { a = Assembly.Load(AssemblyName.GetAssemblyName(dll)); } catch (Exception) { continue; }
            if (Array.Exists(a.GetReferencedAssemblies(), r => r.Name == "BepInEx") && Array.Exists(a.GetTypes(), t => t.GetCustomAttribute<BepInPlugin>() != null))
                found[a.GetName().Name] = a;
        }
        return new Dictionary<string, Assembly>(found, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Loads the named plugin assemblies, adding the catalogue's plugins that they hard-depend on.</summary>
    public static void LoadPlugins(params string[] names) {
        Dictionary<string, Assembly> catalogue = Catalogue();
        var byGuid = new Dictionary<string, Assembly>();
        foreach (Assembly a in catalogue.Values) foreach (Type t in a.GetTypes()) { var p = t.GetCustomAttribute<BepInPlugin>(); if (p != null) byGuid[p.GUID] = a; }
        var load = new List<Assembly>();
        void Add(Assembly a) {
            if (load.Contains(a)) return;
            load.Add(a);
            foreach (Type t in a.GetTypes())
                foreach (BepInDependency d in t.GetCustomAttributes<BepInDependency>())
                    if ((d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && byGuid.TryGetValue(d.DependencyGUID, out Assembly dep)) Add(dep);
        }
        foreach (string n in names) {
            if (!catalogue.TryGetValue(n, out Assembly a)) throw new ArgumentException("No plugin named " + n);
            Add(a);
        }
        Chainloader.LoadPlugins(load);
    }

    /// <summary>Starts the game as loading a world does. A client (server false) talks to a remote server peer.</summary>
    public static void StartGame(bool server = true) {
        ZNet.m_isServer = server;
        Localization.instance.SetupLanguage("English");
        new GameObject("Game").AddComponent<Game>();
        new GameObject("_NetScene").AddComponent<ZNet>();
        // The scene and the item database hold the vanilla prefabs before they wake, as in the game's scene.
        var sceneGo = new GameObject("_ZNetScene"); sceneGo.SetActive(false);
        ZNetScene scene = sceneGo.AddComponent<ZNetScene>();
        var dbGo = new GameObject("_GameMain"); dbGo.SetActive(false);
        ObjectDB db = dbGo.AddComponent<ObjectDB>();
        VanillaPrefabs.Fill(scene, db);
        sceneGo.SetActive(true);
        dbGo.SetActive(true);
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>().m_zoneCtrlPrefab = scene.GetPrefab("_ZoneCtrl");
        new GameObject("_GameCamera").AddComponent<GameCamera>();
        SetUpModContent();
        var envGo = new GameObject("_EnvMan"); envGo.AddComponent<EnvMan>(); envGo.AddComponent<RandEventSystem>(); envGo.AddComponent<PersistentEventSystem>();
        new GameObject("EnemyHud").AddComponent<EnemyHud>();
        new GameObject("Hud").AddComponent<Hud>();
        new GameObject("MessageHud").AddComponent<MessageHud>();
        SpawnLocalPlayer(Vector3.zero);
    }

    /// <summary>GarneRia finishes its setup once the scene and the item database exist (its BoulderSetupHandler, found on the loaded plugins).</summary>
    private static void SetUpModContent() {
        foreach (PluginInfo info in Chainloader.PluginInfos.Values) {
            Type handler = info.Instance.GetType().Assembly.GetType("ValheimMod.BoulderSetupHandler");
            if (handler != null) handler.GetMethod("SetUpCustomBoulderFeatures").Invoke(Activator.CreateInstance(handler), null);
        }
    }

    public static Player SpawnLocalPlayer(Vector3 at) {
        var go = new GameObject("Player");
        go.layer = 9; // the game's "character" layer
        go.AddComponent<ZNetView>();
        go.AddComponent<CapsuleCollider>().center = Vector3.up;
        Player p = go.AddComponent<Player>();
        go.transform.position = at;
        Player.m_localPlayer = p;
        p.OnSpawned();
        return p;
    }

    /// <summary>Loads the plugins and starts the game.</summary>
    public static void Start(bool server, params string[] plugins) { LoadPlugins(plugins); StartGame(server); }

    /// <summary>Unloads every plugin, destroys every object and puts the game's statics back.</summary>
    public static void Stop() {
        Chainloader.Reset();
        Engine.Reset();
        foreach (MethodBase m in new List<MethodBase>(Harmony.GetAllPatchedMethods())) {
            Patches info = Harmony.GetPatchInfo(m);
            foreach (string owner in info.Owners) new Harmony(owner).Unpatch(m, HarmonyPatchType.All, owner);
        }
        ZNet.m_isServer = true; ZNetView.m_forceDisableInit = false;
        Game.m_enemyLevelUpRate = 1f; Game.m_worldLevel = 0;
        UnityEngine.Random.InitState(1);
    }
}
