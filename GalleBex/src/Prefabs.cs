/*
 * Builds the game objects for the ramp, its rune and its dust at runtime, taking rock and
 * placement settings from a Runestone capstone passed in by the caller. RendererMaterials picks
 * the material array that BuildRamp and BuildRune then share across every block and ghost
 * renderer. BuildRamp turns one Blueprint into a networked root carrying damage, riser and LOD
 * components, with one mesh-and-collider child per block. BuildRune reads RampPlugin.Plans, so
 * those plans must already be built, and adds one ghost child per plan. BuildDust clones an effect
 * fetched through reflection, and ConfigurePiece copies placement rules onto a piece.
 */
using System.Reflection;
using UnityEngine;

namespace GalleBex
{
    // Builds the ramp, rune and dust prefabs at runtime. Rock settings are copied from the Runestone capstone.
    internal static class Prefabs
    {
        // The largest material array on the capstone whose first slot is set.
        internal static Material[] RendererMaterials(GameObject rock)
        {
            // With no rock there is nothing to search, so the caller gets null just as it would
            // when no renderer qualifies.
            if (rock == null) return null;
            Material[] longest = null;
            foreach (MeshRenderer r in rock.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Unity's bool check on the renderer skips any that were destroyed while still
                // listed.
                Material[] mats = r ? r.sharedMaterials : null;
                if (mats == null || mats.Length == 0 || mats[0] == null) continue;
                // Only a strictly longer array replaces the current pick, so on a tie the first
                // renderer found wins.
                if (longest == null || mats.Length > longest.Length) longest = mats;
            }
            return longest;
        }

        internal static GameObject BuildRamp(string name, Blueprint plan, int variant, Material[] materials, MineRock5 capstone, int layer, Transform container)
        {
            var root = new GameObject(name);
            root.transform.SetParent(container, false);
            root.layer = layer;

            // The root is saved with the world, stays loaded at a distance and is typed as Solid,
            // while the initial scale is not synced.
            var nview = root.AddComponent<ZNetView>();
            nview.m_persistent = true;
            nview.m_distant = true;
            nview.m_type = ZDO.ObjectType.Solid;
            nview.m_syncInitialScale = false;

            RampDamageGuard guard = root.AddComponent<RampDamageGuard>();
            // The guard is told how many chunks the ramp has, which equals the number of block
            // children created below.
            guard.ChunkCount = plan.Blocks.Count;

            MineRock5 rock = root.AddComponent<MineRock5>();
            rock.m_name = "Ramp rock";
            rock.m_damageModifiers = capstone.m_damageModifiers;
            rock.m_minToolTier = capstone.m_minToolTier;
            // With the support check off, the blocks do not fall away when their neighbours are
            // mined out.
            rock.m_supportCheck = false;
            rock.m_triggerPrivateArea = capstone.m_triggerPrivateArea;
            rock.m_destroyedEffect = capstone.m_destroyedEffect;
            rock.m_hitEffect = capstone.m_hitEffect;
            rock.m_hitEffectAreaCenter = false;
            rock.m_hoverOffset = capstone.m_hoverOffset;
            RampPlugin.ApplyRockSettings(rock, capstone);

            RampRiser riser = root.AddComponent<RampRiser>();
            riser.Variant = variant;

            var group = root.AddComponent<LODGroup>();
            group.SetLODs(new[] { new LOD(0.01f, new Renderer[0]) });
            // The centre sits halfway between the measured lowest and highest vertex and halfway
            // along the bank. For a 10 m ramp, End is about 17.32 + 4 = 21.32, so z is about 10.66
            // and size is about 23.32.
            group.localReferencePoint = new Vector3(0f, (plan.MinY + plan.MaxY) * 0.5f, plan.End * 0.5f);   // Middle of the bank.
            group.size = plan.End + 2f;

            // One child per block, each with its own mesh and collider.
            for (int b = 0; b < plan.Blocks.Count; b++)
            {
                BlockDef def = plan.Blocks[b];
                // D3 pads the index to three digits, giving names such as Rock_007 that match the
                // mesh names made in Build.
                var block = new GameObject("Rock_" + b.ToString("D3"));
                block.transform.SetParent(root.transform, false);
                block.layer = layer;

                MeshFilter filter = block.AddComponent<MeshFilter>();
                filter.sharedMesh = def.Mesh;
                MeshRenderer rend = block.AddComponent<MeshRenderer>();
                rend.sharedMaterials = materials;

                // The collider shares the render mesh and stays non-convex, so players walk on the
                // real carved surface.
                MeshCollider col = block.AddComponent<MeshCollider>();
                col.sharedMesh = def.Mesh;
                col.convex = false;
                // Bakes the collision data for this mesh ahead of time. Any exception is
                // swallowed, and the collider keeps its mesh either way.
                try { Physics.BakeMesh(def.Mesh.GetInstanceID(), false); } catch (System.Exception) { }
            }

            return root;
        }

        // The rune piece, with one ghost mesh per ramp tier.
        internal static GameObject BuildRune(Material[] materials, Transform container)
        {
            var rune = new GameObject(RampPlugin.RuneName);
            rune.transform.SetParent(container, false);

            var nview = rune.AddComponent<ZNetView>();
            nview.m_persistent = false;
            nview.m_distant = false;
            nview.m_type = ZDO.ObjectType.Default;
            nview.m_syncInitialScale = false;

            Piece piece = rune.AddComponent<Piece>();
            piece.m_name = "Rune of the Stonecaller: Ramp";
            piece.m_enabled = false;

            rune.AddComponent<RampRune>();
            // Ghost_t takes plan t's combined GhostMesh, so ghost order follows the order of
            // RampPlugin.Plans.
            for (int t = 0; t < RampPlugin.Plans.Length; t++)
            {
                var ghost = new GameObject("Ghost_" + t);
                ghost.transform.SetParent(rune.transform, false);
                ghost.AddComponent<MeshFilter>().sharedMesh = RampPlugin.Plans[t].GhostMesh;
                ghost.AddComponent<MeshRenderer>().sharedMaterials = materials;
            }
            return rune;
        }

        // A copy of the dust cloud effect without timed destruction or networking.
        internal static GameObject BuildDust(MethodInfo getPrefab, Transform container)
        {
            if (getPrefab == null) return null;   // Dust is optional.
            try
            {
                // The getter is invoked as a static method with the prefab name. Any result that
                // is not a GameObject becomes null and ends the build.
                var source = getPrefab.Invoke(null, new object[] { "vfx_DustCloud" }) as GameObject;
                if (source == null) return null;

                var dust = Object.Instantiate(source, container, false);
                dust.name = "StoneRamp_Dust";

                // Removing TimedDestruction stops the copy from deleting itself, so it can stay in
                // the container as a reusable template.
                foreach (TimedDestruction t in dust.GetComponentsInChildren<TimedDestruction>(true)) Object.DestroyImmediate(t);
                foreach (ZNetView z in dust.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(z);   // No phantom ZDO.
                return dust;
            }
            catch (System.Exception ex)
            {
                // Invoke wraps errors in a TargetInvocationException, so the inner message is
                // logged when there is one.
                RampPlugin.Log.LogWarning("Dust effect unavailable: " + (ex.InnerException ?? ex).Message);
                return null;
            }
        }

        internal static void ConfigurePiece(Piece piece, Piece capstone, Sprite icon)
        {
            // Placement rules come from the Runestone; no requirements, so it is free.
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
            piece.m_randomInitBuildRotation = false;

            piece.m_placeEffect = new EffectList();
            // With an empty requirement list, placing the piece costs nothing.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_description = RampPlugin.Description();
            piece.m_icon = icon != null ? icon : capstone.m_icon;
            piece.m_enabled = true;
        }
    }
}
