using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GalleBex;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// ---------------------------------------------------------------------------
// Stone Fortress


namespace LanvaLio
{
    /// <summary>
    /// Generates the rock: solid polygon-cell partition of the grammar's
    /// closed boxes.  Every cell face is either shared with a neighbouring
    /// cell — then both sides emit the same triangulation, the face dedupes
    /// away and no hole is possible — or lies on the grammar's surface.
    /// So adjacency is derived, not declared, and rock/air membership is a
    /// single point-in-solid test.
    /// </summary>
    internal static class Geo
    {
        internal static bool DebugNoDeform;

        // Wall extent in metres.
        internal const float Thickness = 2f;
        internal const float Height = 10f;
        internal const float Footing = 4f;
        internal const float RoofThickness = 1.6f;    // grammar 11.6

        /// <summary>
        /// Keep GateHalf equal to GateRadius: the arch ends at x = ±GateRadius must land on the
        /// jambs at ±GateHalf for the prisms, seams and InGateway to agree.
        /// </summary>
        internal const float GateHalf = 2f;
        internal const float Spring = 3f;
        internal const float GateRadius = 2f;

        // Facets per quarter of the gateway arch.
        internal const int ArcSegments = 8;

        // Outer edges and top are rolled to this radius.
        internal const float RoundRadius = 1.2f;

        internal const float Dome = 1f;               // the roof's crown offset

        // Stonework is laid 10 m to the repeat.
        internal const float UvMetres = 10f;

        private const float NoiseAmp1 = 0.45f;
        private const float NoiseScale1 = 3.2f;
        private const float NoiseAmp2 = 0.13f;
        private const float NoiseScale2 = 1.3f;

        internal static uint Checksum(Blueprint[] plans)
        {
            // FNV-1a over block counts, vertex counts and every seventh vertex rounded to the
            // millimetre.
            uint h = 2166136261u;
            foreach (Blueprint bp in plans)
            {
                h = (h ^ (uint)bp.Blocks.Count) * 16777619u;
                foreach (BlockDef block in bp.Blocks)
                {
                    h = (h ^ (uint)block.Data.Verts.Count) * 16777619u;
                    for (int i = 0; i < block.Data.Verts.Count; i += 7)
                    {
                        // Negative millimetre values wrap when cast to uint; the hash stays
                        // deterministic.
                        h = (h ^ (uint)Mathf.RoundToInt(block.Data.Verts[i].x * 1000f)) * 16777619u;
                        h = (h ^ (uint)Mathf.RoundToInt(block.Data.Verts[i].y * 1000f)) * 16777619u;
                        h = (h ^ (uint)Mathf.RoundToInt(block.Data.Verts[i].z * 1000f)) * 16777619u;
                    }
                }
            }
            return h;
        }

        internal static Blueprint Build(FortressPlugin.ArchSide side, bool roof)
        {
            Blueprint bp = Layout(side, roof);
            MeshData all = new MeshData();
            // E.g. long axis with roof gives "FortressRock_LR_007".
            string stem = (side == FortressPlugin.ArchSide.Long ? "L" : "S") + (roof ? "R" : "");
            for (int i = 0; i < bp.Blocks.Count; i++)
            {
                BlockDef b = bp.Blocks[i];
                b.Mesh = b.Data.ToMesh("FortressRock_" + stem + "_" + i.ToString("D3"));
                all.Append(b.Data);
            }
            bp.GhostMesh = all.ToMesh("FortressGhost_" + stem);
            return bp;
        }

        /// <summary>
        /// Lays out the variant's blocks: every grammar piece is clipped to
        /// the Voronoi cell of each nearby seed, the cells become blocks, and
        /// the ground, ward and dust samples are placed around the footprint.
        /// </summary>
        internal static Blueprint Layout(FortressPlugin.ArchSide side, bool roof)
        {
            Blueprint bp = new Blueprint();
            bp.Side = side;
            bp.Roof = roof;
            // The long-axis variant has a 12 × 8 m inner court; the short one swaps the axes.
            bp.HalfX = side == FortressPlugin.ArchSide.Long ? 6f : 4f;
            bp.HalfZ = side == FortressPlugin.ArchSide.Long ? 4f : 6f;
            bp.Top = roof ? Height + RoofThickness : Height;

            List<Poly> pieces = Pieces(bp);
            // Each of the four variants has its own fixed random seed, so its layout and checksum
            // repeat on every build.
            List<Vector3> seeds = Seeds(bp, (side == FortressPlugin.ArchSide.Long ? 1301 : 1733) + (roof ? 57 : 0));
            float reach = Reach(bp, seeds);

            List<List<PolyFace>> solids = new List<List<PolyFace>>();
            for (int s = 0; s < seeds.Count; s++)
            {
                Vector3 site = seeds[s];

                // Nearby sites, nearest first, for the Voronoi clips.
                List<int> near = new List<int>();
                List<float> distances = new List<float>();
                for (int o = 0; o < seeds.Count; o++)
                {
                    float d = (seeds[o] - site).magnitude;
                    // Every solid point lies within reach of its nearest seed, so the bisector
                    // with a seed farther than 2 × reach sits beyond reach of this site and cannot
                    // trim its cell; 0.2 m is slack.
                    if (o != s && d <= 2f * reach + 0.2f) { near.Add(o); distances.Add(d); }
                }
                int[] order = near.ToArray();
                // Reorders the neighbour indices by distance; near planes cut most, so an emptied
                // cell ends the clip loop early.
                Array.Sort(distances.ToArray(), order);

                List<PolyFace> faces = new List<PolyFace>();
                for (int p = 0; p < pieces.Count; p++)
                {
                    // No point of this site's cell lies farther than reach from it, so a piece
                    // beyond reach plus 0.1 m cannot contribute.
                    if (DistanceToBox(pieces[p].Box, site) > reach + 0.1f) continue;
                    Poly cell = pieces[p].Clone();
                    bool inside = true;
                    for (int i = 0; i < order.Length && inside; i++)
                    {
                        Vector3 o = seeds[order[i]];
                        Vector3 n = (o - site).normalized;
                        // Cut faces get the neighbour's index as tag (0 or more); a false result
                        // ends the loop and drops this piece.
                        inside = cell.Clip(n, Vector3.Dot(n, (o + site) * 0.5f), order[i]);
                    }
                    if (inside) faces.AddRange(cell.Faces);
                }
                faces.RemoveAll(face => face.Tag == PolyFace.Seam);
                // Empty cells are dropped, so a block's index is not its seed's index.
                if (faces.Count > 0) solids.Add(faces);
            }

            // Weld each solid's faces so adjacent cells share their cut
            // vertices.
            Welder welder = new Welder(0.002f);
            // One welder serves every solid, so points of neighbouring cells within 2 mm snap to
            // one position.
            for (int k = 0; k < solids.Count; k++)
            {
                MeshData data = new MeshData();
                List<PolyFace> faces = solids[k];
                for (int f = 0; f < faces.Count; f++)
                {
                    List<Vector3> pts = welder.WeldPolygon(faces[f].Pts);
                    // Welding can merge points; with fewer than three nothing is left to emit.
                    if (pts.Count < 3) continue;
                    // Seams (-2) are gone and cut faces carry seed indices, so Tag -1 is left only
                    // for faces of the grammar's surface.
                    data.AddPolygon(pts, faces[f].N, faces[f].Tag == PolyFace.Surface, bp);
                }
                if (data.Outer.Count + data.Inner.Count == 0) continue;
                BlockDef block = new BlockDef();
                block.Data = data;
                bp.Blocks.Add(block);
            }

            SmoothSurface(bp);

            // With no blocks MinY stays above MaxY.
            bp.MinY = float.MaxValue; bp.MaxY = float.MinValue;
            foreach (BlockDef b in bp.Blocks)
                foreach (Vector3 v in b.Data.Verts)
                {
                    bp.MinY = Mathf.Min(bp.MinY, v.y);
                    bp.MaxY = Mathf.Max(bp.MaxY, v.y);
                }

            float ox = bp.OuterHalfX, oz = bp.OuterHalfZ;
            for (float x = -ox; x <= ox + 0.01f; x += 2f)
                for (float z = -oz; z <= oz + 0.01f; z += 2f)
                {
                    // 0.01 m absorbs float drift from the 2 m steps; ring means on or outside the
                    // inner wall faces.
                    bool ring = Mathf.Abs(x) >= bp.HalfX - 0.01f || Mathf.Abs(z) >= bp.HalfZ - 0.01f;
                    if (ring) bp.GroundSamples.Add(new Vector3(x, 0f, z));
                    // With a roof the whole footprint is warded; without, only the wall ring.
                    if (ring || roof) bp.WardSamples.Add(new Vector3(x, 0f, z));
                }

            // Dust points run around the footprint, 1 m outside the inner faces.
            float dx = bp.HalfX + 1f, dz = bp.HalfZ + 1f;
            AddDustLine(bp, new Vector3(-dx, 0f, -dz), new Vector3(dx, 0f, -dz));
            AddDustLine(bp, new Vector3(dx, 0f, -dz), new Vector3(dx, 0f, dz));
            AddDustLine(bp, new Vector3(dx, 0f, dz), new Vector3(-dx, 0f, dz));
            AddDustLine(bp, new Vector3(-dx, 0f, dz), new Vector3(-dx, 0f, -dz));

            return bp;
        }

        private static void AddDustLine(Blueprint bp, Vector3 a, Vector3 b)
        {
            // Points sit at segment midpoints, so corners are never doubled. A 14 m side gives n =
            // 4, points 1.75 m and 5.25 m either side of centre; 10 m gives round(2.86) = 3.
            int n = Mathf.Max(2, Mathf.RoundToInt(Vector3.Distance(a, b) / 3.5f));
            for (int i = 0; i < n; i++)
                bp.DustPoints.Add(Vector3.Lerp(a, b, (i + 0.5f) / n));
        }

        // ---- grammar geometry ----------------------------------------------

        /// <summary>
        /// Every box of the grammar's grid: the wall ring from the footing to
        /// the wall top, the roof slab when present, and the spandrels beside
        /// the gateway arch.  The court and the gateway opening are skipped.
        /// </summary>
        private static List<Poly> Pieces(Blueprint bp)
        {
            float hx = bp.HalfX, hz = bp.HalfZ;
            float ox = bp.OuterHalfX, oz = bp.OuterHalfZ;

            // Column edges: outer and inner wall faces and the gateway jambs.
            float[] xs = { -ox, -hx, -GateHalf, 0f, GateHalf, hx, ox };
            float[] zs = { -oz, -hz, hz, oz };
            // Spring + GateRadius is the crown height; AddSpandrel fills exactly the band from
            // Spring to there.
            List<float> ys = new List<float>(new float[] { -Footing, Spring, Spring + GateRadius, Height });
            if (bp.Roof) ys.Add(bp.Top);

            List<Poly> pieces = new List<Poly>();
            for (int i = 0; i + 1 < ys.Count; i++)
                for (int j = 0; j + 1 < xs.Length; j++)
                    for (int k = 0; k + 1 < zs.Length; k++)
                    {
                        Vector3 q0 = new Vector3(xs[j], ys[i], zs[k]);
                        Vector3 q1 = new Vector3(xs[j + 1], ys[i + 1], zs[k + 1]);
                        Vector3 mid = (q0 + q1) * 0.5f;
                        // Above the wall top the slab covers the whole footprint, court and
                        // gateway included.
                        if (mid.y > Height) { pieces.Add(Poly.FromBox(q0, q1)); continue; }
                        if (Mathf.Abs(mid.x) < hx && Mathf.Abs(mid.z) < hz) continue;
                        // Only the front wall (z < -HalfZ) has the gateway, in the two columns
                        // between the jambs.
                        if (mid.z < -hz && Mathf.Abs(mid.x) < GateHalf)
                        {
                            // The lowest box starts at -Footing, so the footing under the gateway
                            // stays open too, as in InGateway's y < Spring.
                            if (q1.y <= Spring) continue;   // the opening below the springing
                            // The band from the springing to the crown holds the arch.
                            if (q0.y < Spring + GateRadius) { AddSpandrel(pieces, mid.x > 0f, q0.z, q1.z); continue; }
                        }
                        pieces.Add(Poly.FromBox(q0, q1));
                    }
            MarkSeams(pieces);
            return pieces;
        }

        /// <summary>
        /// Tags every face shared by two pieces as interior (-2) so it drops
        /// out of the cells; a face seen only once lies on the surface.
        /// </summary>
        private static void MarkSeams(List<Poly> pieces)
        {
            Dictionary<string, int> seen = new Dictionary<string, int>();
            List<string> keys = new List<string>();
            for (int p = 0; p < pieces.Count; p++)
                for (int f = 0; f < pieces[p].Faces.Count; f++)
                {
                    string key = FaceKey(pieces[p].Faces[f].Pts);
                    keys.Add(key);
                    int n;
                    seen.TryGetValue(key, out n);
                    seen[key] = n + 1;
                }
            // Keys were stored in visiting order, so this pass, walking the same order, finds each
            // face's key at index k.
            int k = 0;
            for (int p = 0; p < pieces.Count; p++)
                for (int f = 0; f < pieces[p].Faces.Count; f++, k++)
                    if (seen[keys[k]] > 1) pieces[p].Faces[f].Tag = PolyFace.Seam;
        }

        private static string FaceKey(List<Vector3> pts)
        {
            var keys = new List<string>();
            for (int i = 0; i < pts.Count; i++)
                keys.Add(Mathf.RoundToInt(pts[i].x * 1000f) + "," + Mathf.RoundToInt(pts[i].y * 1000f) + "," + Mathf.RoundToInt(pts[i].z * 1000f));
            // Sorting makes the key ignore vertex order and winding: two boxes list a shared face
            // in opposite order yet get one key.
            keys.Sort(StringComparer.Ordinal);
            return string.Join(";", keys.ToArray());
        }

        /// <summary>
        /// Fills the band beside one half of the arch with prisms from the
        /// band's upper jamb corner to each arch facet.
        /// </summary>
        private static void AddSpandrel(List<Poly> pieces, bool right, float z0, float z1)
        {
            // The fan centre is the jamb's top corner at crown height.
            Vector2 c = new Vector2(right ? GateHalf : -GateHalf, Spring + GateRadius);
            for (int k = 0; k < ArcSegments; k++)
            {
                // The right half takes facets 0 to ArcSegments (springing to crown), the left
                // ArcSegments to 2 × ArcSegments.
                Vector2 a = ArcPoint(right ? k : ArcSegments + k);
                Vector2 b = ArcPoint(right ? k + 1 : ArcSegments + k + 1);
                pieces.Add(Poly.FromPrism(c, a, b, z0, z1));
            }
        }

        private static Vector2 ArcPoint(int k)
        {
            // Exact endpoints keep springing and crown free of sine and cosine rounding, so they
            // meet the box grid and match seam keys.
            if (k == 0) return new Vector2(GateRadius, Spring);
            if (k == ArcSegments) return new Vector2(0f, Spring + GateRadius);
            if (k == 2 * ArcSegments) return new Vector2(-GateRadius, Spring);
            // Facet k sits at k × 90° / ArcSegments, 11.25° per step with 8.
            float a = Mathf.PI * k / (2 * ArcSegments);
            return new Vector2(Mathf.Cos(a) * GateRadius, Spring + Mathf.Sin(a) * GateRadius);
        }

        /// <summary>
        /// Point-in-solid test: the wall ring, the roof slab when present,
        /// minus the court and the gateway opening.
        /// </summary>
        internal static bool InSolid(Blueprint bp, Vector3 p)
        {
            if (p.y < -Footing || p.y > bp.Top || Mathf.Abs(p.x) > bp.OuterHalfX || Mathf.Abs(p.z) > bp.OuterHalfZ)
                return false;
            // At or above the wall top only the roof slab can be solid.
            if (p.y >= Height) return bp.Roof;
            if (Mathf.Abs(p.x) < bp.HalfX && Mathf.Abs(p.z) < bp.HalfZ) return false;
            if (p.z < -bp.HalfZ && InGateway(p.x, p.y)) return false;
            return true;
        }

        private static bool InGateway(float x, float y)
        {
            if (Mathf.Abs(x) >= GateHalf) return false;
            if (y < Spring) return true;
            for (int k = 0; k < 2 * ArcSegments; k++)
            {
                Vector2 a = ArcPoint(k), b = ArcPoint(k + 1);
                // The arc runs counter-clockwise from (R, Spring) to (-R, Spring), so the opening
                // lies left of every chord; a negative cross product means outside. This is the
                // faceted arch, as the prisms build it.
                if ((b.x - a.x) * (y - a.y) - (b.y - a.y) * (x - a.x) < 0f) return false;
            }
            return true;
        }

        // ---- seeds ---------------------------------------------------------

        /// <summary>
        /// Jittered seeds along the middle of each wall at six levels, plus a
        /// jittered grid in the roof slab when present.  The random generator
        /// is seeded per variant, so the layout repeats.
        /// </summary>
        private static List<Vector3> Seeds(Blueprint bp, int randomSeed)
        {
            System.Random rng = new System.Random(randomSeed);
            List<Vector3> seeds = new List<Vector3>();
            float halfWall = 1f;
            float ox = bp.OuterHalfX, oz = bp.OuterHalfZ;

            float[] lvls = { -2f, 1f, 3f, 5f, 7f, 9f };
            for (int f = 0; f < 4; f++)
            {
                // Faces 0 and 1 span the full outer width, corners included; faces 2 and 3 only
                // the inner length, so corners get no second row. With HalfZ 4, t = -3, -1, 1, 3.
                bool onX = f < 2;
                float half = onX ? ox : bp.HalfZ;
                for (float t = -half + 1f; t < half - 0.5f; t += 2f)
                    for (int l = 0; l < lvls.Length; l++)
                    {
                        // Three draws are taken per candidate whether or not it is kept, so the
                        // layout depends only on the seed; changing the number or order of draws
                        // reshuffles every variant and its checksum.
                        float j1 = Jitter(rng, 0.55f), j2 = Jitter(rng, l == 0 ? 0.6f : 0.55f), j3 = Jitter(rng, 0.30f);
                        float a = t + j1, h = lvls[l] + j2;
                        Vector3 pos;
                        // 1 m in from the inner face is half of Thickness, the wall's mid-plane.
                        if (f == 0) pos = new Vector3(a, h, -(bp.HalfZ + halfWall) + j3);
                        else if (f == 1) pos = new Vector3(a, h, bp.HalfZ + halfWall + j3);
                        else if (f == 2) pos = new Vector3(bp.HalfX + halfWall + j3, h, a);
                        else pos = new Vector3(-(bp.HalfX + halfWall) + j3, h, a);
                        TryAddSeed(bp, seeds, pos);
                    }
            }

            if (bp.Roof)
            {
                // Height + 0.8 is the middle of the 1.6 m slab.
                float y = Height + 0.8f;
                for (float x = -ox + 1.1f; x < ox - 0.5f; x += 2.2f)
                    for (float z = -oz + 1.1f; z < oz - 0.5f; z += 2.2f)
                    {
                        float jx = Jitter(rng, 0.6f), jz = Jitter(rng, 0.6f), jy = Jitter(rng, 0.2f);
                        TryAddSeed(bp, seeds, new Vector3(x + jx, y + jy, z + jz));
                    }
            }

            return seeds;
        }

        private static float Jitter(System.Random rng, float amount)
        {
            return (float)(rng.NextDouble() * 2.0 - 1.0) * amount;
        }

        /// <summary>
        /// A seed stays only if it lies in the solid and at least 0.8 m from
        /// every seed already placed.
        /// </summary>
        private static void TryAddSeed(Blueprint bp, List<Vector3> seeds, Vector3 p)
        {
            if (!InSolid(bp, p)) return;
            for (int i = 0; i < seeds.Count; i++)
                if ((seeds[i] - p).sqrMagnitude < 0.8f * 0.8f) return;
            seeds.Add(p);
        }

        /// <summary>
        /// The worst distance from any grid sample of the solid to its
        /// nearest seed, plus 40 cm of margin — it decides the clip
        /// neighbourhood's candidate set.  Throws if the seeds leave a gap.
        /// </summary>
        private static float Reach(Blueprint bp, List<Vector3> seeds)
        {
            float worst = 0f;
            float ox = bp.OuterHalfX, oz = bp.OuterHalfZ;
            for (float x = -ox + 0.25f; x < ox; x += 0.5f)
                for (float z = -oz + 0.25f; z < oz; z += 0.5f)
                    for (float y = -Footing + 0.25f; y < bp.Top; y += 0.5f)
                    {
                        Vector3 p = new Vector3(x, y, z);
                        if (!InSolid(bp, p)) continue;
                        float best = float.MaxValue;
                        for (int s = 0; s < seeds.Count; s++)
                        {
                            float d = (seeds[s] - p).sqrMagnitude;
                            if (d < best) best = d;
                        }
                        if (best > worst) worst = best;
                    }
            // The grid samples 0.5 m cell centres; 0.4 m is margin for points between them.
            float reach = Mathf.Sqrt(worst) + 0.4f;
            if (reach > MaxReach)
                throw new InvalidOperationException("Fortress seeds leave a gap (" + reach.ToString("F2") + " m)");
            return reach;
        }

        /// <summary>
        /// The largest reach the seed layout may leave.
        /// </summary>
        const float MaxReach = 3.3f;

        private static int Nearest(List<Vector3> seeds, Vector3 p)
        {
            int best = -1;
            float bestSq = float.MaxValue;
            for (int i = 0; i < seeds.Count; i++)
            {
                float d = (seeds[i] - p).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = i; }
            }
            return best;
        }

        private static Vector3 Centroid(List<Vector3> pts)
        {
            Vector3 c = Vector3.zero;
            for (int i = 0; i < pts.Count; i++) c += pts[i];
            return c / pts.Count;
        }

        private static float DistanceToBox(Bounds b, Vector3 p)
        {
            Vector3 min = b.min, max = b.max;
            Vector3 q = new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
            return (q - p).magnitude;
        }

        // ---- deformation -----------------------------------------------------

        /// <summary>
        /// Rounds the point onto the filleted hull and adds two octaves of
        /// value noise; with a roof, the crown swells upward.
        /// </summary>
        internal static Vector3 Deform(Blueprint bp, Vector3 p)
        {
            if (DebugNoDeform) return p;

            Vector3 pos = Round(bp, p);

            // Noise is sampled at the undeformed point, not the rounded one, so a vertex shared by
            // two cells moves the same way in both and welded seams stay closed. Each octave lies
            // in -1..1, so one axis moves at most 0.45 + 0.13 = 0.58 m.
            Vector3 displacement =
                new Vector3(Noise(p / NoiseScale1, 11), Noise(p / NoiseScale1, 23), Noise(p / NoiseScale1, 37)) * NoiseAmp1 +
                new Vector3(Noise(p / NoiseScale2, 41), Noise(p / NoiseScale2, 53), Noise(p / NoiseScale2, 67)) * NoiseAmp2;

            // Swell the roof towards its centre and its top.
            if (bp.Roof)
            {
                // The first factor is 1 at the centre and 0 at the outer edges, the second 0 at
                // the wall top and 1 at the roof top; the centre of the top rises by Dome, a point
                // halfway to the x edge by 0.75 m.
                float cx = p.x / bp.OuterHalfX, cz = p.z / bp.OuterHalfZ;
                float centre = Mathf.Clamp01(1f - cx * cx) * Mathf.Clamp01(1f - cz * cz);
                float zone = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((p.y - Height) / RoofThickness));
                displacement.y += Dome * centre * zone;
            }

            return pos + displacement;
        }

        /// <summary>
        /// Fillets the hull's outer edges and top with RoundRadius: a point
        /// farther than the radius from the inset core is pulled back onto
        /// the rounded surface.
        /// </summary>
        private static Vector3 Round(Blueprint bp, Vector3 p)
        {
            float hx = bp.OuterHalfX - RoundRadius;
            float hz = bp.OuterHalfZ - RoundRadius;
            float cy = bp.Top - RoundRadius;

            Vector3 core = new Vector3(
                Mathf.Clamp(p.x, -hx, hx),
                Mathf.Min(p.y, cy),
                Mathf.Clamp(p.z, -hz, hz));
            Vector3 rel = p - core;
            float len = rel.magnitude;
            // Flat faces sit exactly RoundRadius from the core and stay put; an outer vertical
            // edge has rel = (1.2, 0, 1.2), length 1.70, and is pulled in to 1.2.
            if (len <= RoundRadius || len < 1e-6f) return p;
            return core + rel * (RoundRadius / len);
        }

        private static float Noise(Vector3 p, int seed)
        {
            int ix = Mathf.FloorToInt(p.x), iy = Mathf.FloorToInt(p.y), iz = Mathf.FloorToInt(p.z);
            float fx = p.x - ix, fy = p.y - iy, fz = p.z - iz;
            // Smoothstep weights give the value noise zero slope at lattice points; FloorToInt
            // keeps negative coordinates right.
            float u = fx * fx * (3f - 2f * fx), v = fy * fy * (3f - 2f * fy), w = fz * fz * (3f - 2f * fz);
            float c000 = Hash(ix, iy, iz, seed);
            float c100 = Hash(ix + 1, iy, iz, seed);
            float c010 = Hash(ix, iy + 1, iz, seed);
            float c110 = Hash(ix + 1, iy + 1, iz, seed);
            float c001 = Hash(ix, iy, iz + 1, seed);
            float c101 = Hash(ix + 1, iy, iz + 1, seed);
            float c011 = Hash(ix, iy + 1, iz + 1, seed);
            float c111 = Hash(ix + 1, iy + 1, iz + 1, seed);
            float x00 = Mathf.Lerp(c000, c100, u), x10 = Mathf.Lerp(c010, c110, u);
            float x01 = Mathf.Lerp(c001, c101, u), x11 = Mathf.Lerp(c011, c111, u);
            return Mathf.Lerp(Mathf.Lerp(x00, x10, v), Mathf.Lerp(x01, x11, v), w);
        }

        private static float Hash(int x, int y, int z, int seed)
        {
            // Relies on int multiplication wrapping; the constants above int.MaxValue need the
            // unchecked casts.
            uint n = (uint)(x * 374761393 + y * 668265263 + z * unchecked((int)0x85EBCA77) + seed * unchecked((int)0xC2B2AE3D));
            n = (n ^ (n >> 13)) * 1274126177u;
            n ^= n >> 16;
            // The low 24 bits, 0 to 16777215, divided by 8388607.5 and less 1 span -1 to 1.
            return (float)(n & 0xFFFFFFu) / 8388607.5f - 1f;
        }

        // ---- normal smoothing ------------------------------------------------

        private struct PosKey : IEquatable<PosKey>
        {
            private readonly int _x, _y, _z;
            /// <summary>
            /// Millimetre rounding as in FaceKey and Checksum.
            /// </summary>
            internal PosKey(Vector3 p) { _x = Mathf.RoundToInt(p.x * 1000f); _y = Mathf.RoundToInt(p.y * 1000f); _z = Mathf.RoundToInt(p.z * 1000f); }
            public bool Equals(PosKey o) { return _x == o._x && _y == o._y && _z == o._z; }
            public override bool Equals(object obj) { return obj is PosKey && Equals((PosKey)obj); }
            public override int GetHashCode() { return _x * 73856093 ^ _y * 19349663 ^ _z * 83492791; }
        }

        private struct Contribution { internal Vector3 Face; internal Vector3 Weight; }

        private static void SmoothSurface(Blueprint bp)
        {
            Dictionary<PosKey, List<Contribution>> map = new Dictionary<PosKey, List<Contribution>>();
            for (int b = 0; b < bp.Blocks.Count; b++)
            {
                MeshData data = bp.Blocks[b].Data;
                for (int f = 0; f < data.Fans.Count; f++)
                {
                    MeshData.OuterFan fan = data.Fans[f];
                    for (int i = 0; i < fan.Count; i++)
                    {
                        // Keyed by position across all blocks, so coinciding vertices of
                        // neighbouring blocks share one smoothed normal.
                        PosKey key = new PosKey(data.Verts[fan.Start + i]);
                        List<Contribution> list;
                        if (!map.TryGetValue(key, out list)) { list = new List<Contribution>(); map[key] = list; }
                        Contribution c;
                        c.Face = fan.FaceNormal;
                        c.Weight = fan.Weights[i];
                        list.Add(c);
                    }
                }
            }
            for (int b = 0; b < bp.Blocks.Count; b++)
            {
                MeshData data = bp.Blocks[b].Data;
                for (int f = 0; f < data.Fans.Count; f++)
                {
                    MeshData.OuterFan fan = data.Fans[f];
                    for (int i = 0; i < fan.Count; i++)
                    {
                        List<Contribution> list = map[new PosKey(data.Verts[fan.Start + i])];
                        Vector3 sum = Vector3.zero;
                        for (int j = 0; j < list.Count; j++)
                            if (Vector3.Dot(list[j].Face, fan.FaceNormal) > 0.5f) sum += list[j].Weight;
                        data.Normals[fan.Start + i] = sum.sqrMagnitude > 1e-12f ? sum.normalized : fan.FaceNormal;
                    }
                }
            }
        }
    }
}
