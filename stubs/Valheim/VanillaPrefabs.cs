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
        var go = new GameObject(name, components);
        go.transform.SetParent(s_holder.transform, false);
        return go;
    }

    internal static void Fill(ZNetScene scene, ObjectDB db) {
        GameObject resin = Item("Resin", "$item_resin", 50);
        db.m_items.Add(resin); scene.m_prefabs.Add(resin);
        scene.m_prefabs.Add(Creature("Greydwarf", "$enemy_greydwarf", 40f, resin));
        VanillaRocks.Fill(scene, db);
    }

    public static GameObject Item(string name, string sharedName, int maxStack) {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(ItemDrop));
        ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = sharedName; shared.m_maxStackSize = maxStack;
        return go;
    }

    private static GameObject Creature(string name, string hoverName, float health, GameObject drop) {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Character), typeof(CharacterDrop));
        Character c = go.GetComponent<Character>();
        c.m_name = hoverName; c.m_health = health;
        go.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = drop, m_amountMin = 1, m_amountMax = 1 });
        var looks = new GameObject("Visual", typeof(LevelEffects));
        looks.transform.SetParent(go.transform, false);
        looks.GetComponent<LevelEffects>().m_levelSetups.AddRange(new[] { new LevelEffects.LevelSetup { m_scale = 1.1f }, new LevelEffects.LevelSetup { m_scale = 1.2f } });
        return go;
    }
}
