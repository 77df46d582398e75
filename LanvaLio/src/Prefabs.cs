using UnityEngine;

namespace LanvaLio;

// Builds the fortress and rune prefabs and the dust effect used while the stone rises.
internal static class Prefabs
{
    // The material set of the rock's renderer with the most materials.
    internal static Material[] RendererMaterials(GameObject rock)
    {
        // Returns null for a null rock, and also when no renderer has a usable material set.
        if (rock == null) return null;
        Material[] best = null;
        foreach (MeshRenderer renderer in rock.GetComponentsInChildren<MeshRenderer>(true))
        {
            Material[] shared = renderer != null ? renderer.sharedMaterials : null;
            // Renderers with no materials or a null first material never win.
            if (shared == null || shared.Length == 0 || shared[0] == null) continue;
            // Only a strictly longer set replaces the current one, so on a tie the first renderer
            // found is kept.
            if (best == null || shared.Length > best.Length) best = shared;
        }
        return best;
    }

    // One finished fortress: a root object carrying the breakable rock, the damage guard and
    // the raising script, a LOD group, and one child per block of the blueprint.
    internal static GameObject BuildFortress(string name, Blueprint plan, int variant, Material[] materials,
        MineRock5 capstone, int layer, Transform container)
    {
        GameObject root = new GameObject(name);
        root.transform.SetParent(container, false);
        root.layer = layer;

        ZNetView nview = root.AddComponent<ZNetView>();
        // Persistent, so a raised fortress is saved with the world.
        nview.m_persistent = true;
        nview.m_distant = true;
        nview.m_type = ZDO.ObjectType.Solid;
        nview.m_syncInitialScale = false;

        FortressDamageGuard guard = root.AddComponent<FortressDamageGuard>();
        // Must equal the number of child blocks; the guard compares the saved rock health's entry
        // count against it.
        guard.ChunkCount = plan.Blocks.Count;

        // The Capstone's own behaviour stands over the whole fortress: its damage model,
        // the hover offset and the destruction effect.
        MineRock5 rock = root.AddComponent<MineRock5>();
        rock.m_name = "Fortress rock";
        rock.m_damageModifiers = capstone.m_damageModifiers;
        rock.m_minToolTier = capstone.m_minToolTier;
        rock.m_supportCheck = false;
        rock.m_triggerPrivateArea = capstone.m_triggerPrivateArea;
        rock.m_destroyedEffect = capstone.m_destroyedEffect;
        rock.m_hitEffect = capstone.m_hitEffect;
        rock.m_hitEffectAreaCenter = false;
        rock.m_hoverOffset = capstone.m_hoverOffset;
        FortressPlugin.ApplyRockSettings(rock, capstone);

        FortressRiser riser = root.AddComponent<FortressRiser>();
        riser.Variant = variant;

        // Keeps the whole structure visible until it is a tiny part of the screen.
        LODGroup lod = root.AddComponent<LODGroup>();
        // Reference point at the blueprint's mid height, e.g. MinY 0 and MaxY 10 give 5.
        lod.localReferencePoint = new Vector3(0f, (plan.MinY + plan.MaxY) * 0.5f, 0f);
        lod.size = 26f;

        for (int index = 0; index < plan.Blocks.Count; index++)
        {
            BlockDef def = plan.Blocks[index];
            // Children are made in blueprint order with zero-padded names, e.g. index 7 gives
            // Rock_007.
            GameObject chunk = new GameObject("Rock_" + index.ToString("D3"));
            chunk.transform.SetParent(root.transform, false);
            chunk.layer = layer;

            MeshFilter mf = chunk.AddComponent<MeshFilter>();
            mf.sharedMesh = def.Mesh;
            MeshRenderer mr = chunk.AddComponent<MeshRenderer>();
            mr.sharedMaterials = materials;
            MeshCollider mc = chunk.AddComponent<MeshCollider>();
            mc.sharedMesh = def.Mesh;
            // A non-convex collider follows the exact mesh. Unity allows that only without a
            // rigidbody or with a kinematic one, which is why the riser adds its body as
            // kinematic.
            mc.convex = false;
            // Baked ahead of time so the collider is ready when the fortress is spawned.
            try { Physics.BakeMesh(def.Mesh.GetInstanceID(), false); } catch (System.Exception) { }
        }
        lod.SetLODs(new[] { new LOD(0.01f, root.GetComponentsInChildren<Renderer>(true)) });

        return root;
    }

    // The rune the player places: a non-persistent root with a disabled Piece, the rune
    // script, and one ghost mesh per variant as children.
    internal static GameObject BuildRune(Material[] materials, Transform container)
    {
        GameObject root = new GameObject(FortressPlugin.RuneName);
        root.transform.SetParent(container, false);
        ZNetView rootNView = root.AddComponent<ZNetView>();
        // Not persistent, so a placed engraving is never saved; it removes itself after raising
        // the fortress.
        rootNView.m_persistent = false;
        rootNView.m_distant = false;
        rootNView.m_type = ZDO.ObjectType.Default;
        rootNView.m_syncInitialScale = false;

        Piece piece = root.AddComponent<Piece>();
        piece.m_name = "Rune of the Stonecaller: Fortress";
        // Stays disabled in the prefab until ConfigurePiece enables it.
        piece.m_enabled = false;
        root.AddComponent<FortressRune>();

        // Four variants; FortressRune's four-slot arrays and FortressPlugin.Plans must cover the
        // same indices.
        for (int index = 0; index < 4; index++)
        {
            // FortressRune.Awake finds these children by this exact name, so both must change
            // together.
            GameObject ghost = new GameObject("Ghost_" + index);
            ghost.transform.SetParent(root.transform, false);
            MeshFilter filter = ghost.AddComponent<MeshFilter>();
            filter.sharedMesh = FortressPlugin.Plans[index].GhostMesh;
            MeshRenderer renderer = ghost.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials;
        }
        return root;
    }

    // The game's own dust cloud, copied without its timed destruction and network view.
    internal static GameObject BuildDust(System.Reflection.MethodInfo getPrefab, Transform container)
    {
        if (getPrefab == null) return null;
        try
        {
            // The prefab is fetched by name through reflection; a result that is not a GameObject
            // gives no dust.
            GameObject source = getPrefab.Invoke(null, new object[] { "vfx_DustCloud" }) as GameObject;
            if (source == null) return null;
            GameObject dust = Object.Instantiate(source, container, false);
            dust.name = "StoneFortress_Dust";
            foreach (TimedDestruction timed in dust.GetComponentsInChildren<TimedDestruction>(true))
                Object.DestroyImmediate(timed);
            foreach (ZNetView netView in dust.GetComponentsInChildren<ZNetView>(true))
                Object.DestroyImmediate(netView);
            return dust;
        }
        catch (System.Exception error)
        {
            // A failure inside Invoke arrives wrapped, so the inner exception's message is the one
            // logged.
            System.Exception inner = error.InnerException ?? error;
            FortressPlugin.Log.LogWarning("Dust effect unavailable: " + inner.Message);
            return null;
        }
    }

    // The menu entry. Behaviour flags are copied off the Capstone piece; the piece has no
    // resources and no placement effect of its own.
    internal static void ConfigurePiece(Piece piece, Piece capstone, Sprite icon)
    {
        piece.m_category = capstone.m_category;
        piece.m_usage = capstone.m_usage;
        piece.m_groundPiece = capstone.m_groundPiece;
        piece.m_groundOnly = capstone.m_groundOnly;
        piece.m_allowedInDeepSnow = capstone.m_allowedInDeepSnow;
        piece.m_clipEverything = capstone.m_clipEverything;
        piece.m_noInWater = capstone.m_noInWater;
        piece.m_notOnFloor = capstone.m_notOnFloor;
        piece.m_cultivatedGroundOnly = capstone.m_cultivatedGroundOnly;
        piece.m_allowedInDungeons = capstone.m_allowedInDungeons;
        piece.m_waterPiece = capstone.m_waterPiece;
        piece.m_onlyInBiome = capstone.m_onlyInBiome;
        piece.m_comfortGroup = capstone.m_comfortGroup;
        piece.m_canBeRemoved = capstone.m_canBeRemoved;
        // No random rotation, so the yaw comes only from the view and the rotation wheel.
        piece.m_randomInitBuildRotation = false;
        piece.m_placeEffect = new EffectList();
        // No resources. The cost is the energy cost set by the patch in Patches.
        piece.m_resources = new Piece.Requirement[0];
        piece.m_description = FortressPlugin.DescriptionBody + FortressPlugin.CostSentence();
        // Falls back to the Capstone's icon when none is supplied.
        piece.m_icon = icon != null ? icon : capstone.m_icon;
        piece.m_enabled = true;
    }
}
