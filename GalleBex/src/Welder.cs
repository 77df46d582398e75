/*
 * Snaps points to earlier points that lie within a tolerance. Every point not matched so far is
 * stored in a hashed grid of cells twice the tolerance wide. Because points are matched exactly,
 * faces welded with one instance share identical corner positions.
 */
namespace GalleBex {
    using System.Collections.Generic;
    using UnityEngine;

    // Collapses near-coincident points on a spatial grid.
    internal sealed class Welder {
        readonly float _tol;
        readonly float _cell;
        readonly Dictionary<long, List<Vector3>> _grid = new Dictionary<long, List<Vector3>>();

        /// <summary>
        /// With cells twice the tolerance, any point within tolerance lies in the same cell or a
        /// neighbouring one, so a 3×3×3 search finds it.
        /// </summary>
        internal Welder(float tolerance) { _tol = tolerance; _cell = tolerance * 2f; }

        long Key(int x, int y, int z) {
            // Different cells can hash to the same key. That only adds candidates, since each one
            // is distance-checked.
            return ((long)x * 73856093L) ^ ((long)y * 19349663L) ^ ((long)z * 83492791L);
        }

        internal Vector3 Weld(Vector3 p) {
            int cx = Mathf.FloorToInt(p.x / _cell);
            int cy = Mathf.FloorToInt(p.y / _cell);
            int cz = Mathf.FloorToInt(p.z / _cell);
            float tol2 = _tol * _tol;
            for (int x = -1; x <= 1; x++)
            for (int y = -1; y <= 1; y++)
            for (int z = -1; z <= 1; z++) {
                if (!_grid.TryGetValue(Key(cx + x, cy + y, cz + z), out List<Vector3> bucket)) continue;
                for (int i = 0; i < bucket.Count; i++) {
                    // Returns the first stored match, so points that weld together come back
                    // bit-identical.
                    if ((bucket[i] - p).sqrMagnitude <= tol2) return bucket[i];
                }
            }
            long k = Key(cx, cy, cz);
            if (!_grid.TryGetValue(k, out List<Vector3> own)) { own = new List<Vector3>(); _grid[k] = own; }
            own.Add(p);
            return p;
        }

        internal List<Vector3> WeldPolygon(List<Vector3> pts) {
            var outPts = new List<Vector3>();
            for (int i = 0; i < pts.Count; i++) {
                Vector3 w = Weld(pts[i]);
                // Neighbouring corners that welded to the same point are merged, and a closing
                // duplicate of the first point is trimmed below.
                if (outPts.Count == 0 || outPts[outPts.Count - 1] != w) outPts.Add(w);
            }
            while (outPts.Count > 1 && outPts[0] == outPts[outPts.Count - 1]) outPts.RemoveAt(outPts.Count - 1);
            return outPts;
        }
    }
}
