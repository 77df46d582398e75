/*
 * Builds a two-submesh triangle mesh one polygon at a time and then hands it to Unity. AddPolygon
 * appends vertices and indices to the shared lists, and for outer polygons it also records a fan
 * entry. Append merges another instance's geometry. ToMesh copies the lists into a Mesh with
 * submesh 0 for outer and submesh 1 for inner triangles.
 */
namespace GalleBex {
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Rendering;

    // Polygonal mesh with an outer and an inner submesh. Each polygon is deformed through Geo.Deform before it is
    // fanned; outer fans keep their area-weighted face normal and per-vertex weights.
    internal sealed class MeshData {
        /// <summary>
        /// Start and Count locate the fan's vertices in Verts, centroid first. Weights[j] sums the
        /// cross products of the triangles touching local vertex j.
        /// </summary>
        internal sealed class OuterFan {
            internal int Start;
            internal int Count;
            internal Vector3 FaceNormal;
            internal Vector3[] Weights;
        }

        internal readonly List<Vector3> Verts = new List<Vector3>();
        internal readonly List<Vector3> Normals = new List<Vector3>();
        internal readonly List<Vector2> Uvs = new List<Vector2>();
        internal readonly List<int> Outer = new List<int>();
        internal readonly List<int> Inner = new List<int>();
        internal readonly List<OuterFan> Fans = new List<OuterFan>();

        /// <summary>
        /// Polygons with fewer than three points are ignored. The winding of pts is not trusted; it
        /// is compared with n and reversed when it disagrees.
        /// </summary>
        internal void AddPolygon(List<Vector3> pts, Vector3 n, bool outer, Blueprint bp) {
            int k = pts.Count;
            if (k < 3) return;
            Vector3 c = Vector3.zero;
            for (int i = 0; i < k; i++) c += pts[i];
            c /= k;
            Vector3 raw = Vector3.zero;
            // Summing cross products about the centroid gives twice the area vector, whose
            // direction shows how pts wind relative to n.
            for (int i = 0; i < k; i++) raw += Vector3.Cross(pts[i] - c, pts[(i + 1) % k] - c);
            bool flip = Vector3.Dot(raw, n) < 0f;
            int baseI = Verts.Count;

            // Slot 0 holds the deformed centroid, which is the hub of the fan, and slots 1..k hold
            // the deformed corners.
            Vector3[] def = new Vector3[k + 1];
            def[0] = Geo.Deform(bp, c);
            for (int i = 0; i < k; i++) def[i + 1] = Geo.Deform(bp, pts[i]);

            for (int i = 0; i <= k; i++) {
                Verts.Add(def[i]);
                // Every vertex of the polygon shares the given normal n, so the polygon is shaded
                // flat.
                Normals.Add(n);
                Uvs.Add(Uv(def[i], n));
            }

            List<int> tri = outer ? Outer : Inner;
            Vector3[] weights = outer ? new Vector3[k + 1] : null;
            Vector3 area = Vector3.zero;
            for (int i = 0; i < k; i++) {
                int a = 1 + i, b = 1 + ((i + 1) % k);
                if (flip) { int t = a; a = b; b = t; }
                Vector3 cr = Vector3.Cross(def[a] - def[0], def[b] - def[0]);
                // Triangles that collapse after deformation are skipped. They add no indices and
                // no weight.
                if (cr.sqrMagnitude < 1e-12f) continue;
                tri.Add(baseI); tri.Add(baseI + a); tri.Add(baseI + b);
                if (outer) {
                    // Area and weights use the deformed positions, so a polygon stretched by
                    // Geo.Deform weighs more.
                    area += cr;
                    weights[0] += cr; weights[a] += cr; weights[b] += cr;
                }
            }

            if (outer) {
                Fans.Add(new OuterFan {
                    Start = baseI,
                    Count = k + 1,
                    FaceNormal = area.sqrMagnitude > 1e-12f ? area.normalized : n,
                    Weights = weights
                });
            }
        }

        /// <summary>
        /// Projects onto the plane of the dominant axis of n at 0.1 units per world unit. Ties go
        /// to y first, then x. For n=(1,0,0) and p=(3,5,7), the result is (0.7,0.5).
        /// </summary>
        static Vector2 Uv(Vector3 p, Vector3 n) {
            float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
            const float s = 0.1f;
            if (ay >= ax && ay >= az) return new Vector2(p.x * s, p.z * s);
            if (ax >= az) return new Vector2(p.z * s, p.y * s);
            return new Vector2(p.x * s, p.y * s);
        }

        internal void Append(MeshData other) {
            // Indices from the other mesh are shifted by this vertex count so they point at its
            // copied vertices.
            int off = Verts.Count;
            Verts.AddRange(other.Verts);
            Normals.AddRange(other.Normals);
            Uvs.AddRange(other.Uvs);
            for (int i = 0; i < other.Outer.Count; i++) Outer.Add(other.Outer[i] + off);
            for (int i = 0; i < other.Inner.Count; i++) Inner.Add(other.Inner[i] + off);
        }

        internal Bounds GetBounds() {
            // Starts from the first vertex, so an empty mesh yields a zero-size box at the origin.
            Bounds b = new Bounds(Verts.Count > 0 ? Verts[0] : Vector3.zero, Vector3.zero);
            for (int i = 1; i < Verts.Count; i++) b.Encapsulate(Verts[i]);
            return b;
        }

        internal Mesh ToMesh(string name) {
            Mesh m = new Mesh { name = name };
            // 16-bit indices top out at 65535, so larger meshes switch to 32-bit indices.
            if (Verts.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(Verts);
            m.SetNormals(Normals);
            m.SetUVs(0, Uvs);
            m.subMeshCount = 2;
            m.SetTriangles(Outer, 0);
            m.SetTriangles(Inner, 1);
            m.RecalculateBounds();
            m.RecalculateTangents();
            return m;
        }
    }
}
