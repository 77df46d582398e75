// Stand-in for the mod MagicRevamp (GUID blacks7ar.MagicRevamp), in the smallest form its add-ons rely on: the Wind
// Spell scroll BMR_SailingScroll (its attack casts a cloud whose Aoe gives the wind status effect, costs eitr, has an
// icon), the Spell Table BMR_SpellTable, the paper BMR_PaperHigh and the Wind Spell's recipe at the table, added to
// the item database and the scene when they awake.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MagicRevamp;

[BepInPlugin("blacks7ar.MagicRevamp", "MagicRevamp", "1.5.1")]
public class MagicRevampPlugin : BaseUnityPlugin {
    private static GameObject s_scroll, s_cloud, s_table, s_paper;
    private static SE_Stats s_wind;
    private static Recipe s_recipe;
    private Harmony m_harmony;

    private void Awake() {
        Build();
        m_harmony = new Harmony("blacks7ar.MagicRevamp");
        m_harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(MagicRevampPlugin), nameof(ObjectDBAwake)));
        m_harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(MagicRevampPlugin), nameof(ZNetSceneAwake)));
    }
    private void OnDestroy() => m_harmony?.UnpatchSelf();

    private static void Build() {
        var holder = new GameObject("MagicRevamp_Prefabs");
        holder.SetActive(false);
        GameObject Prefab(string name, params System.Type[] components) { var go = new GameObject(name, components); go.transform.SetParent(holder.transform, false); return go; }
        GameObject Item(string name, string token) { GameObject go = Prefab(name, typeof(ZNetView), typeof(ItemDrop)); go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = token; return go; }

        s_wind = ScriptableObject.CreateInstance<SE_Stats>();
        s_wind.name = "SE_BMR_SailingWind"; s_wind.m_name = "$bmr_se_sailingwind"; s_wind.m_ttl = 300f;
        s_cloud = Prefab("BMR_SailingAoe", typeof(ZNetView), typeof(Aoe));
        Aoe aoe = s_cloud.GetComponent<Aoe>();
        aoe.m_statusEffect = s_wind.name; aoe.m_radius = 4f; aoe.m_hitOwner = true; aoe.m_hitEnemy = false; aoe.m_hitInterval = 0f; aoe.m_ttl = 1f;

        s_scroll = Item("BMR_SailingScroll", "$bmr_scroll_sailing");
        ItemDrop.ItemData.SharedData shared = s_scroll.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_description = "$bmr_scroll_sailing_description";
        shared.m_maxStackSize = 100;
        shared.m_attack.m_attackProjectile = s_cloud;
        shared.m_attack.m_attackEitr = 8f;
        shared.m_icons = new[] { Icon() };
        s_paper = Item("BMR_PaperHigh", "$bmr_paperhigh");
        s_table = Prefab("BMR_SpellTable", typeof(ZNetView), typeof(Piece), typeof(CraftingStation));
        s_table.GetComponent<CraftingStation>().m_name = "$bmr_spelltable";

        s_recipe = ScriptableObject.CreateInstance<Recipe>();
        s_recipe.name = "Recipe_BMR_SailingScroll";
        s_recipe.m_item = s_scroll.GetComponent<ItemDrop>();
        s_recipe.m_craftingStation = s_table.GetComponent<CraftingStation>();
        s_recipe.m_minStationLevel = 2;
        s_recipe.m_amount = 20;
        s_recipe.m_resources = new[] { new Piece.Requirement { m_resItem = s_paper.GetComponent<ItemDrop>(), m_amount = 10 } };
    }

    // A rolled scroll: a pale blue sheet with darker ink lines on a transparent ground.
    private static Sprite Icon() {
        var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        var px = new Color[16 * 16];
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
                px[y * 16 + x] = x < 2 || x > 13 || y < 1 || y > 14 ? new Color(0f, 0f, 0f, 0f) : y % 4 == 0 && x > 3 && x < 12 ? new Color(0.15f, 0.3f, 0.55f, 1f) : new Color(0.6f, 0.8f, 0.95f, 1f);
        tex.SetPixels(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
    }

    private static void ObjectDBAwake(ObjectDB __instance) {
        if (__instance.m_items.Count == 0) return;
        foreach (GameObject item in new[] { s_scroll, s_paper }) if (!__instance.m_items.Contains(item)) __instance.m_items.Add(item);
        if (!__instance.m_StatusEffects.Contains(s_wind)) __instance.m_StatusEffects.Add(s_wind);
        if (!__instance.m_recipes.Contains(s_recipe)) __instance.m_recipes.Add(s_recipe);
        __instance.UpdateRegisters();
    }

    private static void ZNetSceneAwake(ZNetScene __instance) {
        var named = Traverse.Create(__instance).Field<Dictionary<int, GameObject>>("m_namedPrefabs").Value;
        foreach (GameObject prefab in new[] { s_scroll, s_cloud, s_table, s_paper }) {
            if (!__instance.m_prefabs.Contains(prefab)) __instance.m_prefabs.Add(prefab);
            named[prefab.name.GetStableHashCode()] = prefab;
        }
    }
}
