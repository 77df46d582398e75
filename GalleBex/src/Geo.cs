using System;
using System.Collections.Generic;
using UnityEngine;

namespace GalleBex
{
    // Build the bank and slice it into rock blocks.
    internal static class Geo
    {
        // Runway x in -2..2, rising along z at 30 degrees.
        internal const float HalfWidth = 2.0f;
        /// <summary>
        /// tan 30°: the top rises 0.577 m per metre of z, so a 10 m ramp needs a 17.32 m run.
        /// </summary>
        internal const float TanSlope  = 0.57735026f;
        /// <summary>
        /// Flat top past the slope, so End = Run + 4, for example 21.32 m for the 10 m ramp.
        /// </summary>
        internal const float Landing   = 4.0f;
        internal const float Footing   = 4.0f;
        internal const float RoundRadius = 0.6f;   // corner bump

        // Ramp heights in metres.
        internal static readonly int[] Heights = { 10, 15, 20 };

        // Keep the bank loose, not crisp. Noise is sampled in bank space, so shared corners move together.
        private const float NoiseAmp1    = 0.45f;
        private const float NoiseScale1  = 3.2f;
        private const float NoiseAmp2    = 0.13f;  // Fine grain is 30% of coarse.
        private const float NoiseScale2   = 1.3f;
        // Down the runway stay smooth, up the face turn boulder.
        private const float PathNoise     = 0.10f;
        private const float PathBand      = 1.5f;   // Full-noise band under the top surface.

        private const float SeedStep      = 2.4f;
        /// <summary>
        /// A measured reach above this throws, so layout fails rather than leave part of the bank
        /// uncovered.
        /// </summary>
        private const float MaxReach      = 3.3f;

        /// <summary>
        /// Pieces passes it as the slope-cut tag. Cell
        /// faces cut by another seed carry that seed's index, 0 or above, so only -1 faces count as
        /// outer.
        /// </summary>
        private const int OuterTag = -1;
        private const int SeamTag  = -2;

        internal const float UvMetres      = 10f;

        /// <summary>
        /// FNV-1a over block counts and vertices rounded to millimetres. Plan and block order
        /// matter, and any change to seeds, random draw order or deform changes the result.
        /// </summary>
        internal static uint Checksum(Blueprint[] plans)
        {
            uint h = 2166136261u;
            foreach (Blueprint plan in plans)
            {
                h = (h ^ (uint)plan.Blocks.Count) * 16777619u;
                foreach (BlockDef block in plan.Blocks)
                {
                    List<Vector3> verts = block.Data.Verts;
                    h = (h ^ (uint)verts.Count) * 16777619u;
                    // Only vertices 0, 7, 14 and so on enter the hash.
                    for (int i = 0; i < verts.Count; i += 7)
                    {
                        h = (h ^ (uint)Mathf.RoundToInt(verts[i].x * 1000)) * 16777619u;
                        h = (h ^ (uint)Mathf.RoundToInt(verts[i].y * 1000)) * 16777619u;
                        h = (h ^ (uint)Mathf.RoundToInt(verts[i].z * 1000)) * 16777619u;
                    }
                }
            }
            return h;
        }

        /// <summary>
        /// Mesh names carry the height and a three-digit block index, for example RampRock_10_007.
        /// The ghost is every block appended into one mesh.
        /// </summary>
        internal static Blueprint Build(int height)
        {
            Blueprint bp = Layout(height);
            MeshData whole = new MeshData();
            for (int b = 0; b < bp.Blocks.Count; b++)
            {
                BlockDef block = bp.Blocks[b];
                block.Mesh = block.Data.ToMesh("RampRock_" + height + "_" + b.ToString("D3"));
                whole.Append(block.Data);
            }
            bp.GhostMesh = whole.ToMesh("RampGhost_" + height);
            return bp;
        }

        // Top surface height at z.
        internal static float Top(Blueprint bp, float z)
        {
            // Negative z is held at ground height 0, and past Run the top stays flat at Height.
            return Mathf.Min(Mathf.Max(z, 0f) * TanSlope, bp.Height);
        }

        // The solid as three strips across x, each a box clipped by the slope plane.
        private static List<Poly> Pieces(Blueprint bp)
        {
            const float edge = 1.4f;
            // Strip edges give two 0.6 m side strips and a 2.8 m middle strip.
            float[] x = { -HalfWidth, -edge, edge, HalfWidth };
            // Plane through the origin along the slope. Faces made by this cut get tag -1, the
            // same value as OuterTag.
            Vector3 normal = new Vector3(0f, 1f, -TanSlope).normalized;
            List<Poly> pieces = new List<Poly>();
            for (int i = 0; i + 1 < x.Length; i++)
            {
                Poly p = Poly.FromBox(new Vector3(x[i], -Footing, 0f),
                                      new Vector3(x[i + 1], bp.Height, bp.End));
                if (!p.Clip(normal, 0f, OuterTag)) throw new InvalidOperationException("A ramp strip came out empty");
                pieces.Add(p);
            }
            MarkSeams(pieces);
            return pieces;
        }

        // Faces that two strips share are inner seams; they are tagged so the blocks drop them.
        private static void MarkSeams(List<Poly> pieces)
        {
            // Every copy of a shared face is tagged, so both strips drop it. Matching is by
            // whole-face millimetre key, so faces that overlap only in part stay untagged.
            var count = new Dictionary<string, int>();
            var keys = new List<string>();
            for (int i = 0; i < pieces.Count; i++)
            {
                for (int n = 0; n < pieces[i].Faces.Count; n++)
                {
                    string key = FaceKey(pieces[i].Faces[n].Pts);
                    keys.Add(key);
                    count.TryGetValue(key, out int seen);
                    count[key] = seen + 1;
                }
            }
            // keys was filled in the same piece and face order, so at walks it in step.
            int at = 0;
            for (int i = 0; i < pieces.Count; i++)
                for (int n = 0; n < pieces[i].Faces.Count; n++)
                    if (count[keys[at++]] > 1) pieces[i].Faces[n].Tag = SeamTag;
        }

        private static string FaceKey(List<Vector3> pts)
        {
            var parts = new List<string>();
            for (int i = 0; i < pts.Count; i++)
                parts.Add(Mathf.RoundToInt(pts[i].x * 1000) + "," + Mathf.RoundToInt(pts[i].y * 1000) + "," + Mathf.RoundToInt(pts[i].z * 1000));
            parts.Sort(StringComparer.Ordinal);   // The same face in strip order must key the same.
            return string.Join(";", parts.ToArray());
        }

        internal static Blueprint Layout(int height)
        {
            Blueprint bp = new Blueprint();
            bp.Height = height;
            // Height 10 gives Run 17.32 m and End 21.32 m.
            bp.Run = height / TanSlope;
            bp.End = bp.Run + Landing;

            List<Poly> pieces = Pieces(bp);
            // The seed depends only on height (10 gives 4071), so a tier always carves the same
            // blocks.
            List<Vector3> seeds = Seeds(bp, 4001 + height * 7);
            float reach = Reach(bp, seeds);
            // A cell stays within reach of its own seed, so a seed more than 2·reach away cannot
            // share a face with it. The extra 0.2 m is slack.
            float  cap = 2.0f * reach + 0.2f;

            var groups = new List<List<PolyFace>>();
            for (int p = 0; p < seeds.Count; p++)
            {
                Vector3 sp = seeds[p];

                // What part of the space can this seed still reach. Clip once per nearer seed using
                // midpoint plane tagged with that seed index. Drop pairs beyond the joining ball 2*reach.
                var near = new List<int>();
                var dist = new List<float>();
                for (int n = 0; n < seeds.Count; n++)
                {
                    float d = (seeds[n] - sp).magnitude;
                    if (n != p && d <= cap)
                    {
                        near.Add(n);
                        dist.Add(d);
                    }
                }
                int[] order = near.ToArray();
                // Sorts order by distance, so the nearest seeds clip first.
                Array.Sort(dist.ToArray(), order);

                var faces = new List<PolyFace>();
                foreach (Poly piece in pieces)
                {
                    // The whole strip lies beyond reach plus PathNoise, so this seed gets no cell
                    // there.
                    if (DistanceToBox(piece.Box, sp) > reach + PathNoise) continue;   // Cannot reach this piece.
                    Poly cell = piece.Clone();
                    bool alive = true;
                    for (int k = 0; k < order.Length && alive; k++)
                    {
                        Vector3 o = seeds[order[k]];
                        Vector3 direction = (o - sp).normalized;
                        // The bisector face is tagged with the other seed's index. Clip returns
                        // false once nothing is left.
                        alive = cell.Clip(direction, Vector3.Dot(direction, (o + sp) * 0.5f), order[k]);
                    }
                    if (alive) faces.AddRange(cell.Faces);
                }

                faces.RemoveAll(f => f.Tag == SeamTag);   // Two strips coincide here.
                // Seeds with no faces add no group, so a block index need not equal a seed index.
                if (faces.Count > 0) groups.Add(faces);
            }

            // Second pass welds shared verts so gaps go tight.
            Welder weld = new Welder(0.002f);
            for (int g = 0; g < groups.Count; g++)
            {
                MeshData data = new MeshData();
                List<PolyFace> faces = groups[g];
                for (int f = 0; f < faces.Count; f++)
                {
                    List<Vector3> pts = weld.WeldPolygon(faces[f].Pts);
                    // Polygons welded below three points are dropped.
                    if (pts.Count >= 3) data.AddPolygon(pts, faces[f].N, faces[f].Tag == OuterTag, bp);
                }
                if (data.Outer.Count + data.Inner.Count == 0) continue;
                BlockDef block = new BlockDef();
                block.Data = data;
                bp.Blocks.Add(block);
            }

            // Must run after all blocks exist, because it reads every block.
            SmoothSurface(bp);   // Outer normals averaged across blocks so the seams shade out.

            // Measured height bounds, then a 2 m grid of ward samples over the footprint.
            bp.MinY = float.MaxValue;
            bp.MaxY = float.MinValue;
            for (int i = 0; i < bp.Blocks.Count; i++)
            {
                List<Vector3> vs = bp.Blocks[i].Data.Verts;
                for (int v = 0; v < vs.Count; v++)
                {
                    bp.MinY = Mathf.Min(bp.MinY, vs[v].y);
                    bp.MaxY = Mathf.Max(bp.MaxY, vs[v].y);
                }
            }
            // Height 10: End 21.32 gives rows 11, so z = 0, 2 … 20 and then 21.32 after the clamp.
            // With x at -2, 0 and 2 that makes 36 samples.
            int rows = Mathf.CeilToInt(bp.End / 2f);
            for (int j = 0; j <= rows; j++)
            {
                float z = Mathf.Min(j * 2f, bp.End);
                for (int i = -1; i <= 1; i++)
                    bp.WardSamples.Add(new Vector3(i * 2f, 0f, z));
            }

            // Each 21.32 m side line gets 6 puffs, and the 4 m front line gets 2.
            float R = bp.End;   // Dust along both sides and the front edge at ground level.
            AddDustLine(bp, new Vector3(-HalfWidth, 0f, 0f), new Vector3(-HalfWidth, 0f, R));
            AddDustLine(bp, new Vector3(HalfWidth, 0f, 0f), new Vector3(HalfWidth, 0f, R));
            AddDustLine(bp, new Vector3(-HalfWidth, 0f, 0f), new Vector3(HalfWidth, 0f, 0f));

            return bp;
        }

        private static void AddDustLine(Blueprint bp, Vector3 a, Vector3 b)
        {
            // Every line gets at least two puffs. Points sit at segment middles, so line ends and
            // corners get none and no corner is repeated.
            int n = Mathf.Max(2, Mathf.RoundToInt(Vector3.Distance(a, b) / 3.5f));   // About one puff every 3.5 m.
            for (int i = 0; i < n; i++) bp.DustPoints.Add(Vector3.Lerp(a, b, (i + 0.5f) / n));
        }

        // True when p is inside the intended ramp by the undeformed plane tests. Used for seed validation.
        internal static bool InSolid(Blueprint bp, Vector3 p)
        {
            // Points on the boundary count as inside.
            return Mathf.Abs(p.x) <= HalfWidth
                && p.y >= -Footing && p.z >= 0f && p.z <= bp.End
                && p.y <= Top(bp, p.z);
        }

        // Block centres in the solid. Same seed stream every time, so preview and placed
        // piece carve the same bank.
        private static List<Vector3> Seeds(Blueprint bp, int randomSeed)
        {
            var rng = new System.Random(randomSeed);
            var seeds = new List<Vector3>();
            for (float z = 1.2f; z < bp.End; z += SeedStep)
                for (float y = -2.8f; y < bp.Height; y += SeedStep)
                    for (int side = 0; side < 2; side++)
                    {
                        float x = side == 0 ? -HalfWidth + 1f : HalfWidth - 1f;
                        // Each attempt draws Jitter three times, for x, y and z, even when the
                        // seed is rejected. Changing the number or order of draws reshuffles every
                        // block.
                        TryAddSeed(bp, seeds, new Vector3(x + Jitter(rng, 0.35f), y + Jitter(rng, 0.50f), z + Jitter(rng, 0.5f)));
                    }
            // a = 0.6, 1.8, 3.0 and 4.2. At a = 0.6 the seed sits at about y = 0.
            for (float a = RoundRadius; a < 4.8f; a += 1.2f)
                for (int side = 0; side < 2; side++)   // Extra seeds just under the top at the foot of the runway.
                    TryAddSeed(bp, seeds, new Vector3((side == 0 ? -HalfWidth + 1f : HalfWidth - 1f) + Jitter(rng, 0.2f), Top(bp, a) - 0.35f, a));
            return seeds;
        }

        // Keeps a seed only inside the solid and at least 0.8 m from every other seed.
        private static void TryAddSeed(Blueprint bp, List<Vector3> seeds, Vector3 p)
        {
            if (!InSolid(bp, p)) return;
            for (int n = 0; n < seeds.Count; n++)
                if ((seeds[n] - p).sqrMagnitude < 0.8f * 0.8f) return;   // No two stones share a centre.
            seeds.Add(p);
        }

        // The largest distance from any point of the solid to its nearest seed, plus a margin.
        private static float Reach(Blueprint bp, List<Vector3> seeds)
        {
            const float spacing = 0.5f;
            float widest = 0f;
            for (float x = -HalfWidth + 0.25f; x < HalfWidth; x += spacing)
                for (float z = 0.25f; z < bp.End; z += spacing)
                    for (float y = -Footing + 0.25f; y < bp.Height; y += spacing)
                    {
                        Vector3 p = new Vector3(x, y, z);
                        if (!InSolid(bp, p)) continue;
                        // With no seeds, near stays at MaxValue and the throw below fires.
                        float near = float.MaxValue;
                        for (int n = 0; n < seeds.Count; n++)
                        {
                            float d = (seeds[n] - p).sqrMagnitude;
                            if (d < near) near = d;
                        }
                        widest = Mathf.Max(widest, near);
                    }
            // For example, a farthest sampled gap of 2.1 m gives a reach of 2.5 m.
            float reach = Mathf.Sqrt(widest) + 0.4f;   // Past the measured gap, and clear of that point.
            if (reach > MaxReach) throw new InvalidOperationException("Ramp seeds leave a gap (" + reach.ToString("F2") + " m)");
            return reach;
        }

        internal static bool DebugNoDeform = false;   // Turn off noise deform when checking the carve.

        internal static Vector3 Deform(Blueprint bp, Vector3 p)
        {
            if (DebugNoDeform) return p;
            Vector3 r = Round(bp, p);
            // Noise reads the undeformed p, so the same input point always gets the same warp.
            Vector3 warp = new Vector3(Noise(p / NoiseScale1, 11), Noise(p / NoiseScale1, 23), Noise(p / NoiseScale1, 37)) * NoiseAmp1
                         + new Vector3(Noise(p / NoiseScale2, 41), Noise(p / NoiseScale2, 53), Noise(p / NoiseScale2, 67)) * NoiseAmp2;

            float depth = Top(bp, p.z) - p.y;   // Depth under the surface we climb on.
            // At or above the runway surface the warp is cut to 10%. It reaches full strength 1.5
            // m down, smoothstepped in between. The coarse warp on the runway is at most 0.45 ×
            // 0.1 = 0.045 m.
            float wash = Mathf.Lerp(PathNoise, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(depth / PathBand)));

            return r + warp * wash;
        }

        // Rounds the outer edges of the solid with RoundRadius.
        static Vector3 Round(Blueprint bp, Vector3 p)
        {
            float r = RoundRadius;
            float half = HalfWidth - r;
            // Only the two sides, the top and the far end are clamped. The bottom and the z = 0
            // front are never rounded. The top inset is vertical, not along the slope normal.
            Vector3 clamped = new Vector3(Mathf.Clamp(p.x, -half, half), Mathf.Min(p.y, Top(bp, p.z) - r), Mathf.Min(p.z, bp.End - r));
            Vector3 outward = p - clamped;
            float d = outward.magnitude;
            // Points within r of the clamp point stay put, and farther ones are pulled onto radius
            // r. For example, a corner 0.6 m out in x and z (d = 0.85) moves back to 0.6 m.
            if (d <= r || d < 1e-6f) return p;
            return clamped + outward * (r / d);
        }

        static float Jitter(System.Random rng, float amount)
        {
            // Uniform in [-amount, amount).
            return (float)(rng.NextDouble() * 2.0 - 1.0) * amount;
        }

        // Distance from p to the nearest part of a box.
        static float DistanceToBox(Bounds b, Vector3 p)
        {
            Vector3 v = new Vector3(Mathf.Clamp(p.x, b.min.x, b.max.x), Mathf.Clamp(p.y, b.min.y, b.max.y), Mathf.Clamp(p.z, b.min.z, b.max.z));
            return (v - p).magnitude;
        }

        // Cheap smooth lattice noise in -1..1.
        static float Noise(Vector3 p, int seed)
        {
            int xi = Mathf.FloorToInt(p.x), yi = Mathf.FloorToInt(p.y), zi = Mathf.FloorToInt(p.z);
            float xf = p.x - xi, yf = p.y - yi, zf = p.z - zi;
            // Smoothstep weights keep the value noise free of slope breaks at lattice lines.
            float u = xf * xf * (3 - 2 * xf), v = yf * yf * (3 - 2 * yf), w = zf * zf * (3 - 2 * zf);
            float c000 = Hash(xi,     yi,     zi,     seed), c100 = Hash(xi + 1, yi,     zi,     seed);
            float c010 = Hash(xi,     yi + 1, zi,     seed), c110 = Hash(xi + 1, yi + 1, zi,     seed);
            float c001 = Hash(xi,     yi,     zi + 1, seed), c101 = Hash(xi + 1, yi,     zi + 1, seed);
            float c011 = Hash(xi,     yi + 1, zi + 1, seed), c111 = Hash(xi + 1, yi + 1, zi + 1, seed);
            float a = Mathf.Lerp(Mathf.Lerp(c000, c100, u), Mathf.Lerp(c010, c110, u), v);
            float b = Mathf.Lerp(Mathf.Lerp(c001, c101, u), Mathf.Lerp(c011, c111, u), v);
            return Mathf.Lerp(a, b, w);
        }

        static float Hash(int x, int y, int z, int seed)
        {
            // Relies on int overflow wrapping; a checked build would throw here.
            uint h = (uint)(x * 374761393 + y * 668265263 + z * -2048144777 + seed * -1028477379);
            h = (h ^ (h >> 13)) * 1274126177u;
            h = h ^ (h >> 16);
            // The low 24 bits map 0 to -1 and 16777215 to 1.
            return (float)(h & 16777215u) / 8388607.5f - 1f;
        }

        // Averages the outer normals of all blocks that meet at the same position.
        private static void SmoothSurface(Blueprint bp)
        {
            // All contributions are gathered before any normal is written, so the result does not
            // depend on block order.
            var contributed = new Dictionary<PosKey, List<Contribution>>();
            for (int b = 0; b < bp.Blocks.Count; b++)
            {
                MeshData data = bp.Blocks[b].Data;
                for (int t = 0; t < data.Fans.Count; t++)
                {
                    MeshData.OuterFan fan = data.Fans[t];
                    for (int i = 0; i < fan.Count; i++)
                    {
                        PosKey key = new PosKey(data.Verts[fan.Start + i]);
                        if (!contributed.TryGetValue(key, out List<Contribution> into))
                        {
                            into = new List<Contribution>();
                            contributed[key] = into;
                        }
                        into.Add(new Contribution { Face = fan.FaceNormal, Weight = fan.Weights[i] });
                    }
                }
            }
            for (int b = 0; b < bp.Blocks.Count; b++)
            {
                MeshData data = bp.Blocks[b].Data;
                for (int t = 0; t < data.Fans.Count; t++)
                {
                    MeshData.OuterFan fan = data.Fans[t];
                    for (int i = 0; i < fan.Count; i++)
                    {
                        List<Contribution> list = contributed[new PosKey(data.Verts[fan.Start + i])];
                        Vector3 sum = Vector3.zero;
                        for (int c = 0; c < list.Count; c++)
                            if (Vector3.Dot(list[c].Face, fan.FaceNormal) > 0.5f) sum += list[c].Weight;
                        // A near-zero sum falls back to the flat face normal.
                        data.Normals[fan.Start + i] = sum.sqrMagnitude > 1e-12f ? sum.normalized : fan.FaceNormal;
                    }
                }
            }
        }

        private struct PosKey : IEquatable<PosKey>
        {
            readonly int _x, _y, _z;
            /// <summary>
            /// Vertices from different blocks merge here only when they round to the same
            /// millimetre.
            /// </summary>
            internal PosKey(Vector3 p) { _x = Mathf.RoundToInt(p.x * 1000); _y = Mathf.RoundToInt(p.y * 1000); _z = Mathf.RoundToInt(p.z * 1000); }
            public bool Equals(PosKey o) { return _x == o._x && _y == o._y && _z == o._z; }
            public override bool Equals(object obj) { return obj is PosKey && Equals((PosKey)obj); }
            public override int GetHashCode() { unchecked { return (_x * 73856093) ^ (_y * 19349663) ^ (_z * 83492791); } }
        }

        private struct Contribution { internal Vector3 Face; internal Vector3 Weight; }
    }
}
