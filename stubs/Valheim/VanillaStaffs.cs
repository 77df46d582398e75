// Stand-in for the game's staffs and what they shoot: the staff items (icon, attack projectile), their projectile
// prefabs (speedless until Setup gives them a velocity; gravity, hit radius, status effect) with the visual
// children the game's prefabs carry, and the effect prefabs those visuals also come in.
using System;
using UnityEngine;

/// <summary>
/// Registers five staff items and their projectile prefabs with the scene and item database, plus
/// two more effect prefabs that go into the scene only. Effect builds each non-persistent networked
/// prefab with mesh or particle children, and adds a light when any children are named; Icon paints
/// a flat 32-by-32 sprite in the staff's colour.
/// </summary>
public static class VanillaStaffs {
    internal static void Fill(ZNetScene scene, ObjectDB db) {
        foreach ((string staff, string projectile, float gravity, float radius, string effect, Color color, string[] parts) in new[] {
            ("StaffFireball", "Imp_fireball_projectile", 0f, 0.2f, "Burning", new Color(1f, 0.5f, 0.1f), new[] { "Sphere", "flames", "flames_world" }),
            ("StaffIceShards", "staff_iceshard_projectile", 0f, 0.1f, "Frost", new Color(0.5f, 0.8f, 1f), new string[0]),
            ("StaffLightning", "staff_lightning_projectile", 0f, 0.3f, "", new Color(0.9f, 0.3f, 0.2f), new string[0]),
            ("StaffGreenRoots", "staff_greenroots_projectile", 6f, 0.3f, "Poison", new Color(0.4f, 0.9f, 0.2f), new[] { "Sphere", "flames", "Spores_World" }),
            ("StaffSkeleton", "staff_skeleton_projectile", 0f, 0.2f, "Spirit", new Color(0.8f, 0.3f, 1f), new[] { "fi_vil_combs_props_bone_skull", "fi_vil_combs_props_bone_skull (1)", "flames" }) }) {
            GameObject shot = Effect(projectile, parts, typeof(Projectile));
            Projectile p = shot.GetComponent<Projectile>();
            p.m_gravity = gravity; p.m_rayRadius = radius; p.m_statusEffect = effect;
            scene.m_prefabs.Add(shot);
            GameObject item = VanillaPrefabs.Item(staff, "$item_" + staff.ToLowerInvariant(), 1);
            ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_icons = new[] { Icon(color) };
            shared.m_attack.m_attackProjectile = shot;
            db.m_items.Add(item); scene.m_prefabs.Add(item);
        }
        scene.m_prefabs.Add(Effect("hatchling_cold_projectile", new[] { "Sphere", "flames", "sparcs_world" }, typeof(Projectile)));
        scene.m_prefabs.Add(Effect("fx_Lightning_red", new[] { "Sparcs" }));
    }

    /// <summary>A networked prefab whose children are the named visuals: "Sphere" and skulls a mesh, the rest looping particles.</summary>
    private static GameObject Effect(string name, string[] parts, params Type[] components) {
        var all = new Type[components.Length + 1];
        all[0] = typeof(ZNetView); Array.Copy(components, 0, all, 1, components.Length);
        GameObject go = VanillaPrefabs.Prefab(name, all);
        go.GetComponent<ZNetView>().m_persistent = false;
        foreach (string part in parts) {
            bool mesh = part == "Sphere" || part.StartsWith("fi_vil");
            var child = mesh ? new GameObject(part, typeof(MeshFilter), typeof(MeshRenderer)) : new GameObject(part, typeof(ParticleSystem), typeof(ParticleSystemRenderer));
            child.transform.SetParent(go.transform, false);
            if (mesh) child.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Creature")) { name = part };
        }
        if (parts.Length > 0) new GameObject("Point light", typeof(Light)).transform.SetParent(go.transform, false);
        return go;
    }

    private static Sprite Icon(Color color) {
        var tex = new Texture2D(32, 32);
        var pixels = new Color[32 * 32];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
        tex.SetPixels(pixels); tex.Apply();
        return Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
    }
}
