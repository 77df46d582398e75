/*
 * Represents a convex solid as a list of planar faces, built from an axis-aligned box or a
 * triangular prism. Clip cuts away one side of a plane, trims each face to the kept side, and adds
 * the cut outline as a new capping face. Clone gives independent face point lists, so one base
 * solid can be clipped many times. Box is set only by the two builders; Clip does not update it.
 */
namespace GalleBex {
    using System.Collections.Generic;
    using UnityEngine;

    // Solid volume as a set of planar faces. Clip removes a half-space and closes the cut with a new face.
    internal sealed class Poly {
        internal List<PolyFace> Faces = new List<PolyFace>();
        internal Bounds Box;
        /// <summary>
        /// Points within this distance of a clipping plane count as lying on it.
        /// </summary>
        const float Eps = 1e-5f;

        /// <summary>
        /// Point lists are copied, so clipping the copy leaves this solid's faces intact.
        /// </summary>
        internal Poly Clone() {
            Poly copy = new Poly();
            copy.Box = Box;
            for (int i = 0; i < Faces.Count; i++) {
                copy.Faces.Add(new PolyFace(new List<Vector3>(Faces[i].Pts), Faces[i].N, Faces[i].Tag));
            }
            return copy;
        }

        internal static Poly FromBox(Vector3 min, Vector3 max) {
            Poly p = new Poly();
            Vector3[] c = new Vector3[8];
            // Bit 0 of i selects x, bit 1 selects y and bit 2 selects z. For example, i=6 gives
            // (min.x, max.y, max.z).
            for (int i = 0; i < 8; i++)
                c[i] = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);

            p.Add(Vector3.left, c[0], c[2], c[6], c[4]);
            p.Add(Vector3.right, c[1], c[5], c[7], c[3]);
            p.Add(Vector3.down, c[0], c[4], c[5], c[1]);
            p.Add(Vector3.up, c[2], c[3], c[7], c[6]);
            p.Add(Vector3.back, c[0], c[1], c[3], c[2]);
            p.Add(Vector3.forward, c[4], c[6], c[7], c[5]);
            p.Box = new Bounds((min + max) * 0.5f, max - min);
            return p;
        }

        // Triangle extruded along local z.
        internal static Poly FromPrism(Vector2 a, Vector2 b, Vector2 c, float z0, float z1) {
            // The end caps are wound in opposite orders and face -z and +z. Each side face is a
            // quad from z0 to z1.
            Poly p = new Poly();
            Vector2[] tri = { a, b, c };
            Vector2 ctr = (a + b + c) / 3f;

            p.Add(Vector3.back, new Vector3(a.x, a.y, z0), new Vector3(b.x, b.y, z0), new Vector3(c.x, c.y, z0));
            p.Add(Vector3.forward, new Vector3(a.x, a.y, z1), new Vector3(c.x, c.y, z1), new Vector3(b.x, b.y, z1));
            for (int i = 0; i < 3; i++) {
                Vector2 p0 = tri[i], p1 = tri[(i + 1) % 3];
                Vector2 e = p1 - p0;
                Vector2 n = new Vector2(e.y, -e.x).normalized;
                // The edge normal is flipped when it points toward the centroid, so every side
                // face points outward.
                if (Vector2.Dot(n, (p0 + p1) * 0.5f - ctr) < 0f) n = -n;
                p.Add(new Vector3(n.x, n.y, 0f), new Vector3(p0.x, p0.y, z0), new Vector3(p1.x, p1.y, z0), new Vector3(p1.x, p1.y, z1), new Vector3(p0.x, p0.y, z1));
            }

            // These four points already span the x and y of all three corners and both z0 and z1,
            // so the box covers the whole prism.
            var bounds = new Bounds(new Vector3(a.x, a.y, z0), Vector3.zero);
            bounds.Encapsulate(new Vector3(b.x, b.y, z0));
            bounds.Encapsulate(new Vector3(c.x, c.y, z1));
            bounds.Encapsulate(new Vector3(a.x, a.y, z1));
            p.Box = bounds;
            return p;
        }

        void Add(Vector3 n, params Vector3[] pts) {
            Faces.Add(new PolyFace(new List<Vector3>(pts), n, PolyFace.Surface));
        }

        // Removes the half-space n.x > d and caps the cut with a face carrying the given tag.
        internal bool Clip(Vector3 n, float d, int tag) {
            // First pass: classify every vertex as in front of the plane, behind it, or on it.
            bool front = false, back = false;
            for (int f = 0; f < Faces.Count; f++) {
                List<Vector3> pts = Faces[f].Pts;
                for (int i = 0; i < pts.Count; i++) {
                    float o = Vector3.Dot(n, pts[i]) - d;
                    if (o > Eps) front = true; else if (o < -Eps) back = true;
                }
            }
            // If nothing is in front, the solid is unchanged and kept. If nothing is behind, the
            // whole solid is removed and the call returns false.
            if (!front) return true;
            if (!back) { Faces.Clear(); return false; }

            List<PolyFace> outFaces = new List<PolyFace>();
            List<Vector3> cut = new List<Vector3>();
            for (int f = 0; f < Faces.Count; f++) {
                List<Vector3> src = Faces[f].Pts;
                List<Vector3> pts = new List<Vector3>();
                int count = src.Count;
                for (int i = 0; i < count; i++) {
                    Vector3 a = src[i], b = src[(i + 1) % count];
                    float oa = Vector3.Dot(n, a) - d;
                    float ob = Vector3.Dot(n, b) - d;
                    // Points behind or on the plane are kept. On-plane points also feed the cap
                    // outline.
                    if (oa <= Eps) {
                        pts.Add(a);
                        if (oa >= -Eps) cut.Add(a);
                    }
                    // An edge that strictly crosses the plane is split at t = oa/(oa-ob). For
                    // oa=-1 and ob=3, t is 0.25, a quarter of the way from a to b.
                    if ((oa < -Eps && ob > Eps) || (oa > Eps && ob < -Eps)) {
                        Vector3 hit = a + (b - a) * (oa / (oa - ob));
                        pts.Add(hit);
                        cut.Add(hit);
                    }
                }
                // A corner on the plane and a crossing point can coincide, so duplicates are
                // dropped before counting the remaining corners.
                pts = Unique(pts);
                if (pts.Count >= 3) outFaces.Add(new PolyFace(pts, Faces[f].N, Faces[f].Tag));
            }

            // Cut points arrive face by face and are shared between adjacent faces. After
            // deduplication they are sorted into a loop around n.
            cut = Unique(cut);
            if (cut.Count >= 3) {
                Order(cut, n);
                outFaces.Add(new PolyFace(cut, n, tag));
            }
            Faces = outFaces;
            // A closed solid needs at least four faces, so fewer counts as failure.
            return Faces.Count >= 4;
        }

        static List<Vector3> Unique(List<Vector3> pts) {
            List<Vector3> outPts = new List<Vector3>();
            for (int i = 0; i < pts.Count; i++) {
                bool dup = false;
                for (int j = 0; j < outPts.Count; j++) {
                    // Points closer than 0.01 (the square root of 1e-8) are treated as the same
                    // point. The check is quadratic in the point count.
                    if ((outPts[j] - pts[i]).sqrMagnitude < 1e-8f) { dup = true; break; }
                }
                if (!dup) outPts.Add(pts[i]);
            }
            return outPts;
        }

        // Orders a polygon by angle about normal n via two orthogonal axes of its own plane, around its own centroid.
        static void Order(List<Vector3> pts, Vector3 n) {
            Vector3 c = Vector3.zero;
            for (int i = 0; i < pts.Count; i++) c += pts[i];
            c /= pts.Count;

            // Any helper axis that is not nearly parallel to n gives an in-plane axis. Since u × v
            // = n, increasing angle runs counterclockwise when seen from the side n points to.
            Vector3 u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 v = Vector3.Cross(n, u);
            float[] ang = new float[pts.Count];
            Vector3[] arr = pts.ToArray();
            for (int i = 0; i < arr.Length; i++) {
                Vector3 d = arr[i] - c;
                ang[i] = Mathf.Atan2(Vector3.Dot(d, v), Vector3.Dot(d, u));
            }
            // Sorts the points by their angles, using the angle array as keys.
            System.Array.Sort(ang, arr);
            pts.Clear();
            pts.AddRange(arr);
        }
    }
}
