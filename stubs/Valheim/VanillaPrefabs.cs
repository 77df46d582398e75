// Stand-in for the game's own prefabs: the few vanilla prefabs and items the parts look up by name, built as
// plain objects under an inactive holder (as assets, they never wake) and handed to ZNetScene and ObjectDB.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public static class VanillaPrefabs {
    private static GameObject s_holder;

    /// <summary>A new prefab: an object under the inactive holder with the given components.</summary>
    public static GameObject Prefab(string name, params Type[] components) {
        if (s_holder == null) { s_holder = new GameObject("_VanillaPrefabs"); s_holder.SetActive(false); Object.DontDestroyOnLoad(s_holder); }
        // Under the holder before the components come, so none of them wakes.
        var go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    internal static void Fill(ZNetScene scene, ObjectDB db) {
        GameObject resin = Item("Resin", "$item_resin", 50);
        db.m_items.Add(resin); scene.m_prefabs.Add(resin);
        foreach (GameObject item in new[] { Item("Wood", "$item_wood", 50), Item("Feathers", "$item_feathers", 50), Item("Honey", "$item_honey", 50) }) { db.m_items.Add(item); scene.m_prefabs.Add(item); }
        scene.m_prefabs.Add(Prefab("fx_GP_Stone", typeof(ZNetView)));
        GameObject greydwarf = Creature("Greydwarf", "$enemy_greydwarf", 40f, resin);
        scene.m_prefabs.Add(greydwarf);
        var spawns = new List<SpawnSystem.SpawnData> { new SpawnSystem.SpawnData { m_name = "Greydwarf", m_prefab = greydwarf, m_biome = Heightmap.Biome.BlackForest, m_maxLevel = 3 } };
        GameObject splash = Prefab("fx_fish_jump");
        scene.m_nonNetViewPrefabs.Add(splash);
        // The fish: prefab, Tetra's depth only for the cave, the biomes whose spawn lists name them (the Tetra has none).
        foreach ((string name, Heightmap.Biome biomes, float minDepth) in new[] {
            ("Fish1", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains, 1.5f),
            ("Fish2", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains, 1.5f),
            ("Fish3", Heightmap.Biome.Ocean, 4f), ("Fish4_cave", Heightmap.Biome.None, 1.5f), ("Fish5", Heightmap.Biome.BlackForest, 1.5f),
            ("Fish6", Heightmap.Biome.Swamp, 1.5f), ("Fish7", Heightmap.Biome.Plains, 1.5f), ("Fish8", Heightmap.Biome.Ocean, 1.5f),
            ("Fish9", Heightmap.Biome.Mistlands, 1.5f), ("Fish10", Heightmap.Biome.DeepNorth, 1.5f), ("Fish11", Heightmap.Biome.AshLands, 1.5f),
            ("Fish12", Heightmap.Biome.Ocean | Heightmap.Biome.Mistlands, 1.5f) }) {
            GameObject fish = Item(name, "$animal_" + name.ToLowerInvariant(), 1);
            fish.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality = 5;
            Fish f = fish.AddComponent<Fish>();
            f.m_minDepth = minDepth; f.m_maxDepth = minDepth + 8f;
            f.m_jumpEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = splash } };
            db.m_items.Add(fish); scene.m_prefabs.Add(fish);
            // Under water at least a metre deep, two at a time, up to three stars.
            if (biomes != Heightmap.Biome.None)
                spawns.Add(new SpawnSystem.SpawnData { m_name = name, m_prefab = fish, m_biome = biomes, m_maxAltitude = -1f, m_maxSpawned = 2, m_spawnChance = 50f, m_maxLevel = 3 });
        }
        GameObject zoneCtrl = Prefab("_ZoneCtrl", typeof(ZNetView), typeof(SpawnSystemList), typeof(SpawnSystem));
        zoneCtrl.GetComponent<SpawnSystemList>().m_spawners = spawns;
        zoneCtrl.GetComponent<SpawnSystem>().m_spawnLists.Add(zoneCtrl.GetComponent<SpawnSystemList>());
        scene.m_prefabs.Add(zoneCtrl);
        VanillaRocks.Fill(scene, db);
        GameObject fineWood = Item("FineWood", "$item_finewood", 50), eye = Item("GreydwarfEye", "$item_greydwarfeye", 50),
            core = Item("SurtlingCore", "$item_surtlingcore", 50), wood = db.m_items.Find(i => i.name == "Wood");
        foreach (GameObject item in new[] { fineWood, eye, core }) { db.m_items.Add(item); scene.m_prefabs.Add(item); }
        GameObject portal = Building("portal_wood", "$piece_portal", new Vector3(3.6f, 3.3f, 1f), new Color(0.45f, 0.3f, 0.15f), (fineWood, 20), (eye, 10), (core, 2));
        portal.AddComponent<TeleportWorld>();
        GameObject bench = Building("piece_workbench", "$piece_workbench", new Vector3(2.6f, 1.2f, 1.3f), new Color(0.6f, 0.45f, 0.25f), (wood, 10));
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        scene.m_prefabs.Add(portal); scene.m_prefabs.Add(bench);
        VanillaStaffs.Fill(scene, db);
        // Wildlife that flees, and a boar that fights back and can be tamed.
        GameObject deer = Creature("Deer", "$enemy_deer", 10f, resin, typeof(AnimalAI));
        deer.GetComponent<Character>().m_faction = Character.Faction.AnimalsVeg;
        GameObject boar = Creature("Boar", "$enemy_boar", 10f, resin, typeof(MonsterAI), typeof(Tameable));
        boar.GetComponent<Character>().m_faction = Character.Faction.AnimalsVeg;
        scene.m_prefabs.Add(deer); scene.m_prefabs.Add(boar);
    }

    /// <summary>A building piece standing on its origin: a box mesh and collider of the given size, an icon, and what it costs.</summary>
    private static GameObject Building(string name, string pieceName, Vector3 size, Color iconColor, params (GameObject item, int amount)[] cost) {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(BoxCollider));
        go.layer = LayerMask.NameToLayer("piece");
        var box = go.GetComponent<BoxCollider>();
        box.center = new Vector3(0f, size.y / 2f, 0f); box.size = size;
        // The mesh gets only the box's eight corners, with no triangles and no material, so
        // nothing is drawn. The game's pieces show real models.
        var model = new GameObject("New", typeof(MeshFilter), typeof(MeshRenderer));
        model.transform.SetParent(go.transform, false);
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++) corners[i] = new Vector3(((i & 1) - 0.5f) * size.x, (i >> 1 & 1) * size.y, ((i >> 2 & 1) - 0.5f) * size.z);
        model.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = name, vertices = corners };
        var icon = new Texture2D(32, 32);
        var pixels = new Color[32 * 32];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = iconColor;
        icon.SetPixels(pixels); icon.Apply();
        Piece piece = go.GetComponent<Piece>();
        piece.m_name = pieceName;
        piece.m_icon = Sprite.Create(icon, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        piece.m_resources = Array.ConvertAll(cost, c => new Piece.Requirement { m_resItem = c.item.GetComponent<ItemDrop>(), m_amount = c.amount });
        return go;
    }

    public static GameObject Item(string name, string sharedName, int maxStack) {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(ItemDrop));
        ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = sharedName; shared.m_maxStackSize = maxStack;
        return go;
    }

    private static GameObject Creature(string name, string hoverName, float health, GameObject drop, params Type[] more) {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Character), typeof(CharacterDrop), typeof(CapsuleCollider));
        foreach (Type t in more) go.AddComponent(t);
        go.layer = 9; // the game's "character" layer
        go.GetComponent<CapsuleCollider>().center = Vector3.up;
        Character c = go.GetComponent<Character>();
        c.m_name = hoverName; c.m_health = health;
        go.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = drop, m_amountMin = 1, m_amountMax = 1 });
        var looks = new GameObject("Visual", typeof(LevelEffects));
        looks.transform.SetParent(go.transform, false);
        looks.GetComponent<LevelEffects>().m_levelSetups.AddRange(new[] { new LevelEffects.LevelSetup { m_scale = 1.1f }, new LevelEffects.LevelSetup { m_scale = 1.2f } });
        return go;
    }
}
