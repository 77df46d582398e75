using System;
using System.Collections.Generic;
using UnityEngine;

namespace LorleLix
{
    // Builds the one prefab that actually gets registered: a root with a ZNetView and a
    // Piece, containing three copies of the Waystone's appearance. A ZNetView holds a
    // single ZDO, so the three Waystones cannot be three network objects.
    internal static class Prefabs
    {
        /// <summary>
        /// Holds 2 m until Build measures the Waystone; afterwards it is the longest side of the
        /// measured footprint.
        /// </summary>
        internal static float Footprint = 2f;

        internal static GameObject Build(GameObject waystone, Transform container)
        {
            Footprint = MeasureFootprint(waystone);
            // Auto spacing is 1.35 times the footprint and at least 1 m. A 2 m stone gives 2.7 m;
            // a 0.5 m stone gives 1 m.
            WaystoneTrioPlugin.AutoSpacing = Mathf.Max(1f, Footprint * 1.35f);

            GameObject root = new GameObject(WaystoneTrioPlugin.RuneName);
            root.transform.SetParent(container, false);

            ZNetView zNet = root.AddComponent<ZNetView>();
            // The root is removed once the stones are raised (see WaystoneTrio.Update), so it is
            // not marked persistent.
            zNet.m_persistent = false;
            zNet.m_distant = false;
            zNet.m_type = ZDO.ObjectType.Default;
            zNet.m_syncInitialScale = false;

            Piece piece = root.AddComponent<Piece>();
            piece.m_name = "Rune of the Stonecaller: Three Waystones";
            // Enabled once the piece has been configured.
            piece.m_enabled = false;

            root.AddComponent<WaystoneTrio>();

            // This must run after AutoSpacing is set above, or a spacing of 0 would fall back to
            // the previous value.
            float spacing = Layout.SpacingValue();

            for (int i = 0; i < 3; i++)
            {
                var copy = UnityEngine.Object.Instantiate(waystone, root.transform, false);
                copy.name = "Waystone_" + i;
                Strip(copy);
                // The turn and the identity rotation below are only starting values. The ghost
                // repositions and turns every copy in LateUpdate.
                float turn;
                Vector2 offset = Layout.Offset(i, spacing, out turn);
                copy.transform.localPosition = new Vector3(offset.x, 0f, offset.y);
                copy.transform.localRotation = Quaternion.identity;
            }

            return root;
        }

        // Copies the Waystone's placement rules; the piece itself has no material cost.
        internal static void ConfigurePiece(Piece piece, Piece waystone)
        {
            piece.m_category = waystone.m_category;
            piece.m_usage = waystone.m_usage;
            piece.m_groundPiece = waystone.m_groundPiece;
            piece.m_groundOnly = waystone.m_groundOnly;
            piece.m_allowedInDeepSnow = waystone.m_allowedInDeepSnow;
            piece.m_clipEverything = waystone.m_clipEverything;
            piece.m_noInWater = waystone.m_noInWater;
            piece.m_notOnFloor = waystone.m_notOnFloor;
            piece.m_cultivatedGroundOnly = waystone.m_cultivatedGroundOnly;
            piece.m_allowedInDungeons = waystone.m_allowedInDungeons;
            piece.m_waterPiece = waystone.m_waterPiece;
            piece.m_onlyInBiome = waystone.m_onlyInBiome;
            piece.m_comfortGroup = waystone.m_comfortGroup;
            piece.m_canBeRemoved = waystone.m_canBeRemoved;
            piece.m_randomInitBuildRotation = waystone.m_randomInitBuildRotation;

            // The root gets an empty effect list rather than sharing the Waystone's.
            piece.m_placeEffect = new EffectList();

            // The cost is charged as energy instead; see Patches.EnergyCostPostfix (three
            // Waystones, or the flat override).
            piece.m_resources = new Piece.Requirement[0];
            piece.m_description = WaystoneTrioPlugin.DescriptionBody + WaystoneTrioPlugin.CostSentence();
            // The icon is composed from the shape chosen at this moment. A later shape change does
            // not redraw it here.
            piece.m_icon = Icon.Compose(waystone.m_icon, WaystoneTrioPlugin.Shape.Value);
            piece.m_enabled = true;
        }

        // The Waystone's own meshes only, hidden ones left out -- never a collider.
        private static float MeasureFootprint(GameObject prefab)
        {
            try
            {
                MeshFilter[] filters = prefab.GetComponentsInChildren<MeshFilter>(true);
                // Measuring in the prefab's own space keeps the prefab's world placement out of
                // the result.
                Matrix4x4 toPrefabLocal = prefab.transform.worldToLocalMatrix;

                float minX = float.MaxValue, maxX = float.MinValue;
                float minZ = float.MaxValue, maxZ = float.MinValue;
                bool any = false;

                foreach (MeshFilter filter in filters)
                {
                    if (filter == null || filter.sharedMesh == null || !ActiveInPrefab(filter.transform, prefab.transform))
                        continue;

                    Bounds b = filter.sharedMesh.bounds;
                    Matrix4x4 toLocal = toPrefabLocal * filter.transform.localToWorldMatrix;
                    // A mesh's bounds stop being axis-aligned once the child's transform is
                    // applied, so all eight corners are transformed. The bits of i pick min or max
                    // per axis; i = 5 is (max x, min y, max z).
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                                                     (i & 2) == 0 ? b.min.y : b.max.y,
                                                     (i & 4) == 0 ? b.min.z : b.max.z);
                        Vector3 p = toLocal.MultiplyPoint3x4(corner);
                        minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                        minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
                        any = true;
                    }
                }

                if (any)
                {
                    float width = maxX - minX;
                    float depth = maxZ - minZ;
                    float longest = Mathf.Max(width, depth);
                    // Sizes outside 0.1 to 50 m are not trusted and fall through to the 2 m
                    // fallback.
                    if (longest > 0.1f && longest < 50f)
                    {
                        // The extents of the upper half of the stone's height range.
                        float upperX, upperZ;
                        bool measured = UpperExtents(prefab, filters, out upperX, out upperZ);

                        // Which way the stones are turned to stand side by side.
                        string reason;
                        // For this prefab name the turn is fixed at 90 degrees, whatever the
                        // measurements say.
                        if (prefab.name == WaystoneTrioPlugin.WaystonePrefab)
                        {
                            Layout.AcrossTurn = 90f;
                            reason = "the Waystone's long side runs along its local Z";
                        }
                        else if (measured)
                        {
                            // The stones are turned 90 degrees when the upper half is deeper along
                            // z than wide along x.
                            Layout.AcrossTurn = upperZ > upperX ? 90f : 0f;
                            reason = "upper half of the mesh is " + upperX.ToString("F2") + " x " + upperZ.ToString("F2") + " m";
                        }
                        else
                        {
                            Layout.AcrossTurn = depth > width ? 90f : 0f;
                            reason = "footprint only";
                        }

                        WaystoneTrioPlugin.Log.LogInfo("Waystone footprint " + width.ToString("F2") + " m across by " +
                                                       depth.ToString("F2") + " m deep" +
                                                       (measured ? ", upper half " + upperX.ToString("F2") + " x " + upperZ.ToString("F2") + " m" : "") +
                                                       "; stones turned " + Layout.AcrossTurn + " degrees (" + reason + ").");
                        return longest;
                    }
                }
            }
            catch (Exception e)
            {
                WaystoneTrioPlugin.Log.LogWarning("Could not measure the Waystone: " + e.Message);
            }

            WaystoneTrioPlugin.Log.LogWarning("Could not measure the Waystone's meshes; using a 2 m footprint and no automatic " +
                                              "stone turn (set 'Stone turn' by hand if the stones stand end-on).");
            // On this path AcrossTurn is left unchanged, which is 0 unless an earlier measurement
            // set it.
            return 2f;
        }

        // How wide the stone is along its local x and z, measured over the upper half of
        // its height range only: the height range is taken from all of its vertices, then
        // the x and z extents from the vertices above that half-way line. False when the
        // upper half holds too few vertices to trust, or no mesh is readable.
        private static bool UpperExtents(GameObject prefab, MeshFilter[] filters, out float upperX, out float upperZ)
        {
            upperX = 0f; upperZ = 0f;
            try
            {
                Matrix4x4 toPrefabLocal = prefab.transform.worldToLocalMatrix;
                List<Vector3> points = new List<Vector3>();
                foreach (MeshFilter filter in filters)
                {
                    // The vertices of an unreadable mesh cannot be fetched, so such meshes are
                    // skipped here even though MeasureFootprint counted their bounds.
                    if (filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable || !ActiveInPrefab(filter.transform, prefab.transform))
                        continue;
                    Matrix4x4 toLocal = toPrefabLocal * filter.transform.localToWorldMatrix;
                    Vector3[] vertices = filter.sharedMesh.vertices;
                    for (int i = 0; i < vertices.Length; i++)
                        points.Add(toLocal.MultiplyPoint3x4(vertices[i]));
                }
                // Fewer than 8 vertices over all meshes is too little to split by height.
                if (points.Count < 8)
                    return false;
                float minY = float.MaxValue, maxY = float.MinValue;
                for (int i = 0; i < points.Count; i++)
                {
                    minY = Mathf.Min(minY, points[i].y);
                    maxY = Mathf.Max(maxY, points[i].y);
                }
                // The half-way line between the lowest and highest vertex. For y from 0 to 3 it is
                // 1.5, and vertices exactly on it count as upper.
                float half = minY + (maxY - minY) * 0.5f;
                float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                int above = 0;
                for (int i = 0; i < points.Count; i++)
                {
                    if (points[i].y < half)
                        continue;
                    minX = Mathf.Min(minX, points[i].x); maxX = Mathf.Max(maxX, points[i].x);
                    minZ = Mathf.Min(minZ, points[i].z); maxZ = Mathf.Max(maxZ, points[i].z);
                    above++;
                }
                // At least 4 upper vertices are needed before their extents are used.
                if (above < 4)
                    return false;
                upperX = maxX - minX;
                upperZ = maxZ - minZ;
                // Both extents must exceed 5 cm; a flat or line-like upper half gives no
                // direction.
                return upperX > 0.05f && upperZ > 0.05f;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // True when the object and every parent up to (not including) the prefab root are
        // active: hidden extras are not real geometry.
        private static bool ActiveInPrefab(Transform t, Transform root)
        {
            // The walk stops at the root, so the root's own active flag is not considered.
            for (Transform cur = t; cur != null && cur != root; cur = cur.parent)
            {
                if (!cur.gameObject.activeSelf)
                    return false;
            }
            return true;
        }

        // Keeps only what draws: transforms, meshes, renderers and LOD groups. Everything
        // else would run its behaviour the moment the copy is instantiated, and a collider
        // would stop players walking through the formation. Inactive children are removed
        // whole. Components are found again for each pass because removing one may remove
        // or free others.
        private static void Strip(GameObject go)
        {
            Transform[] all = go.GetComponentsInChildren<Transform>(true);
            foreach (Transform t in all)
            {
                // The copy itself is kept even when inactive; only inactive descendants are
                // destroyed.
                if (t == null || t == go.transform || t.gameObject.activeSelf)
                    continue;
                UnityEngine.Object.DestroyImmediate(t.gameObject);
            }
            // Behaviours go first, then everything else; anything that still refuses to
            // go is an error, so that no copy is registered that still collides or runs
            // behaviours.
            for (int pass = 0; pass < 8; pass++)
            {
                bool removedAny = false, any = false;
                Component[] cs = go.GetComponentsInChildren<Component>(true);
                foreach (Component c in cs)
                {
                    if (c == null || Keep(c))
                        continue;
                    // In passes 0 and 1 non-behaviours only mark that work remains, so the loop
                    // does not end before reaching them.
                    if (pass < 2 && !(c is MonoBehaviour))
                    {
                        any = true;
                        continue;
                    }
                    // A refusal is swallowed here. It shows up as the component still existing and
                    // is caught by the final check.
                    try { UnityEngine.Object.DestroyImmediate(c); } catch (Exception) { }
                    // Unity's overloaded == reports a destroyed object as null, which is how
                    // success is told apart.
                    if (c == null) removedAny = true;
                    else any = true;
                }
                if (!any)
                    return;
                // From pass 2 on, a pass that removes nothing ends the loop, since repeating it
                // would change nothing.
                if (!removedAny && pass >= 2)
                    break;
            }
            // Whatever is left after at most 8 passes, other than the kept kinds, makes the build
            // throw.
            Component[] left = go.GetComponentsInChildren<Component>(true);
            foreach (Component c in left)
                if (c != null && !Keep(c))
                    throw new InvalidOperationException("Could not strip " + c.GetType().Name + " from the Waystone visual copy");
        }

        private static bool Keep(Component c)
        {
            return c is Transform || c is MeshFilter || c is MeshRenderer || c is LODGroup;
        }
    }
}
