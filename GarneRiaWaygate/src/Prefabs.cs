using System;
using UnityEngine;

namespace GarneRiaWaygate
{
    /// <summary>
    /// Builds the Waygate's placeable holder: a piece that carries stripped visual copies of the
    /// vanilla portal and workbench, so the placement ghost shows both.
    /// </summary>
    internal static class Prefabs
    {
        /// <summary>
        /// Measures first, so the bench offset below and Layout use the real sizes; a failed
        /// measure keeps the previous value.
        /// </summary>
        internal static GameObject Build(GameObject portal, GameObject bench, Transform container)
        {
            PortalBounds = MeasureBounds(portal, PortalBounds);
            BenchBounds = MeasureBounds(bench, BenchBounds);
            WaygatePlugin.Log.LogInfo("Portal " + Metres(PortalBounds.size) +
                ", workbench " + Metres(BenchBounds.size) + " (width x height x depth).");

            // The holder; its name is the prefab's name.
            GameObject root = new GameObject(WaygatePlugin.RuneName);
            // The false argument keeps the holder's local pose instead of its world pose.
            root.transform.SetParent(container, false);
            {
                ZNetView nview = root.AddComponent<ZNetView>();
                // A rune is never saved with the world; a placed one removes itself within
                // seconds.
                nview.m_persistent = false;
                nview.m_distant = false;
                nview.m_type = ZDO.ObjectType.Default;
                nview.m_syncInitialScale = false;
            }
            Piece rootPiece = root.AddComponent<Piece>();
            rootPiece.m_name = "Rune of the Wayfarer: Waygate";
            // Left disabled here; ConfigurePiece enables it only after the template is filled in.
            rootPiece.m_enabled = false;

            root.AddComponent<WaygateRune>();

            GameObject portalGo = UnityEngine.Object.Instantiate(portal, root.transform, false);
            portalGo.name = "Portal";
            Strip(portalGo);
            portalGo.transform.localPosition = Vector3.zero;
            // The half turn matches the portal rotation Layout.Poses gives, so the ghost starts
            // out as it will be raised.
            portalGo.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            GameObject benchGo = UnityEngine.Object.Instantiate(bench, root.transform, false);
            benchGo.name = "Bench";
            Strip(benchGo);
            // Portal half width, a 1 m gap, then the bench half width; with the default bounds 2.1
            // + 1 + 1.5 = 4.6 m. While the rune is a placement ghost, LateUpdate moves both copies
            // to Layout's poses.
            benchGo.transform.localPosition = new Vector3(
                PortalBounds.size.x * 0.5f + 1f + BenchBounds.size.x * 0.5f, 0f, 0f);
            benchGo.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            return root;
        }

        private static string Metres(Vector3 v)
        {
            return v.x.ToString("F2") + " x " + v.y.ToString("F2") + " x " + v.z.ToString("F2") + " m";
        }

        /// <summary>
        /// The Piece template. The placement rules are taken from the portal's Piece;
        /// costs and effects are replaced, never inherited.
        /// </summary>
        internal static void ConfigurePiece(Piece piece, Piece portal, Piece bench, PieceTable table)
        {
            piece.m_category = (table.m_categoryLabels != null && table.m_categoryLabels.Count > 3)
                ? Piece.PieceCategory.BuildingStonecutter : Piece.PieceCategory.Misc;
            piece.m_groundPiece = false;
            piece.m_clipGround = false;
            piece.m_clipEverything = true;
            piece.m_noClipping = false;

            piece.m_groundOnly = portal.m_groundOnly;
            piece.m_cultivatedGroundOnly = portal.m_cultivatedGroundOnly;
            piece.m_waterPiece = portal.m_waterPiece;
            piece.m_noInWater = portal.m_noInWater;
            piece.m_notOnWood = portal.m_notOnWood;
            piece.m_notOnTiltingSurface = portal.m_notOnTiltingSurface;
            piece.m_inCeilingOnly = portal.m_inCeilingOnly;
            piece.m_notOnFloor = portal.m_notOnFloor;
            piece.m_onlyInTeleportArea = portal.m_onlyInTeleportArea;
            piece.m_allowedInDungeons = portal.m_allowedInDungeons;
            piece.m_vegetationGroundOnly = portal.m_vegetationGroundOnly;
            piece.m_onlyInBiome = portal.m_onlyInBiome;
            piece.m_allowRotatedOverlap = portal.m_allowRotatedOverlap;
            piece.m_randomInitBuildRotation = false;

            // A Waygate is free (no station to reach, nothing to spend), and the raise makes
            // its own sound instead of leaving that to the place list.
            piece.m_craftingStation = null;
            // An empty array rather than null: nothing to pay for.
            piece.m_resources = new Piece.Requirement[0];
            // Empty so that placing the rune plays nothing; Finish plays the raised pieces' own
            // place effects.
            piece.m_placeEffect = new EffectList();
            piece.m_comfort = 0;

            piece.m_description = WaygatePlugin.Description();
            piece.m_icon = Icon.Compose(portal.m_icon, bench.m_icon);

            piece.m_enabled = true;
        }

        // ----- bounds and the visual copy -----

        // Default bounds, used until the meshes have been measured.
        internal static Bounds PortalBounds = new Bounds(new Vector3(0f, 1.65f, 0f), new Vector3(4.2f, 3.3f, 1.2f));
        internal static Bounds BenchBounds = new Bounds(new Vector3(0f, 0.6f, 0f), new Vector3(3f, 1.2f, 1.3f));

        /// <summary>
        /// Bounds of the prefab's active meshes in the prefab's own space. Falls back to the
        /// given bounds when nothing sensible can be read.
        /// </summary>
        private static Bounds MeasureBounds(GameObject prefab, Bounds fallback)
        {
            try
            {
                MeshFilter[] filters = prefab.GetComponentsInChildren<MeshFilter>(true);
                // With the mesh's local-to-world matrix, this maps each mesh into the prefab
                // root's space, whatever the prefab's own world pose.
                Matrix4x4 toRoot = prefab.transform.worldToLocalMatrix;
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                bool any = false;

                foreach (MeshFilter f in filters)
                {
                    if (f == null || f.sharedMesh == null) continue;
                    // A disabled branch never renders, so it is not part of the appearance.
                    if (!ActiveInPrefab(f.transform, prefab.transform)) continue;
                    Bounds mb = f.sharedMesh.bounds;
                    Matrix4x4 m = toRoot * f.transform.localToWorldMatrix;
                    // Each of the eight corners is transformed on its own.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 p = new Vector3(
                            (i & 1) == 0 ? mb.min.x : mb.max.x,
                            (i & 2) == 0 ? mb.min.y : mb.max.y,
                            (i & 4) == 0 ? mb.min.z : mb.max.z);
                        Vector3 w = m.MultiplyPoint3x4(p);
                        min = Vector3.Min(min, w);
                        max = Vector3.Max(max, w);
                        any = true;
                    }
                }

                if (any)
                {
                    Vector3 size = max - min;
                    // Reject empty or absurd sizes.
                    if (size.x > 0.1f && size.z > 0.05f && size.y > 0.1f &&
                        size.x < 20f && size.z < 20f && size.y < 20f)
                    {
                        Bounds bounds = new Bounds();
                        bounds.SetMinMax(min, max);
                        return bounds;
                    }
                }
            }
            catch (Exception ex)
            {
                // Execution falls through, so a failure here logs both warnings.
                WaygatePlugin.Log.LogWarning("Could not measure " + prefab.name + ": " + ex.Message);
            }
            WaygatePlugin.Log.LogWarning("Could not measure " + prefab.name + "'s meshes; assuming " +
                Metres(fallback.size) + ".");
            return fallback;
        }

        // True when nothing between t and root is inactive.
        private static bool ActiveInPrefab(Transform t, Transform root)
        {
            // Stops at the root: the root's own active state is not checked.
            for (Transform c = t; c != null && c != root; c = c.parent)
            {
                if (!c.gameObject.activeSelf) return false;
            }
            return true;
        }

        /// <summary>
        /// Reduce a visual copy to transforms, meshes, mesh renderers and LOD groups. Inactive
        /// children are removed first; then behaviours go before the components they may depend on.
        /// </summary>
        private static void Strip(GameObject go)
        {
            Transform[] transforms = go.GetComponentsInChildren<Transform>(true);
            foreach (Transform t in transforms)
            {
                // Destroying an inactive child also destroys its descendants, whose entries then
                // compare as null.
                if (t != null && t != go.transform && !t.gameObject.activeSelf)
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
            }

            for (int pass = 0; pass < 8; pass++)
            {
                bool removedAny = false;
                bool anyLeft = false;
                Component[] components = go.GetComponentsInChildren<Component>(true);
                foreach (Component c in components)
                {
                    if (c == null || Keep(c)) continue;
                    // In the first two passes only MonoBehaviours are removed, so that behaviours
                    // go before the components they may require.
                    if (pass < 2 && !(c is MonoBehaviour))
                    {
                        anyLeft = true;
                        continue;
                    }
                    try { UnityEngine.Object.DestroyImmediate(c); }
                    catch (Exception) { /* reported after cleanup */ }
                    // Unity's == treats a destroyed object as null, so null means this removal
                    // went through; a survivor marks the pass unfinished.
                    if (c == null) removedAny = true; else anyLeft = true;
                }
                // Nothing left to remove.
                if (!anyLeft) return;
                // After the first two passes, a pass that removes nothing ends the loop; at most
                // eight passes run.
                if (!removedAny && pass >= 2) break;
            }

            // Anything that survived the passes makes the build fail here instead of leaving live
            // behaviour on the copy.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
                if (c != null && !Keep(c))
                    throw new InvalidOperationException(
                        "Could not strip " + c.GetType().Name + " from the " + go.name + " visual copy");
        }

        private static bool Keep(Component c)
        {
            return c is Transform || c is MeshFilter || c is MeshRenderer || c is LODGroup;
        }
    }
}
