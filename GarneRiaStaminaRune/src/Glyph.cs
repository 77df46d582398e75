/*
 * Builds a 512×512 white texture whose alpha channel draws a rune: a closed core path, a ring of
 * radius 165 around the centre, and four spokes, each capped by a small ring. Alpha finds, for
 * each pixel, the smallest distance to any segment or circle outline, and Stamp keeps each shape's
 * work inside its padded bounding box. That distance is then turned into soft-edged coverage,
 * which Build uploads with mipmaps.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarneRiaStaminaRune
{
    // --- Procedural glyph: a ring with four spokes around a core figure -----------------
    // White straight lines and rings, baked from a distance field into the alpha channel.

    internal static class Glyph
    {
        private const int Size = 512;
        /// <summary>
        /// Putting the origin between the two middle pixels makes the shapes symmetric about the
        /// texture centre: pixel p maps to p − 255.5.
        /// </summary>
        private const float Centre = 255.5f;

        /// <summary>Half of the stroke width, in pixels.</summary>
        private const float HalfLine = 2.4f;

        internal static Texture2D Build()
        {
            byte[] alpha = Alpha();

            // Pixels are row-major (py * Size + px), the same layout that Stamp writes into.
            Color32[] pixels = new Color32[Size * Size];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(255, 255, 255, alpha[i]);

            // Apply fills the mip levels for trilinear filtering, and the pixel data is left
            // readable.
            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true);
            tex.name = "StaminaRuneGlyph";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.SetPixels32(pixels);
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            return tex;
        }

        internal static byte[] Alpha()
        {
            // Core figure nested in the ring. Four radial spokes, each ending in a small ring.
            List<float[]> lines = new List<float[]>();
            List<float[]> rings = new List<float[]>();

            // These are x,y vertex pairs. Each neighbouring pair of points forms a segment, and
            // repeating the first point at the end closes the path, so 14 values give 6 segments.
            float[] diamond = { 38f, 128f, -48f, -2f, 2f, -2f, -32f, -128f, 54f, 18f, 6f, 18f, 38f, 128f };
            for (int i = 0; i + 3 < diamond.Length; i += 2)
                lines.Add(new[] { diamond[i], diamond[i + 1], diamond[i + 2], diamond[i + 3] });
            rings.Add(new float[] { 0f, 0f, 165f });
            for (int i = 0; i < 4; i++)
            {
                // The angles are 0°, 90°, 180° and 270°. Each spoke runs from radius 175 to 200,
                // and its cap ring (centre 209, radius 9) touches the spoke's end at 200.
                float ang = i * Mathf.PI / 2.0f;
                float c = Mathf.Cos(ang);
                float s = Mathf.Sin(ang);
                lines.Add(new[] { c * 175f, s * 175f, c * 200f, s * 200f });
                rings.Add(new float[] { c * 209f, s * 209f, 9f });
            }

            float[] best = new float[Size * Size];
            // A pixel that no shape reaches keeps MaxValue and ends with alpha 0.
            for (int i = 0; i < best.Length; i++) best[i] = float.MaxValue;

            // Alpha is non-zero only where the distance is below 2.9, so a padding of 4.4 covers
            // every pixel a shape can touch.
            float half = HalfLine + 2.0f; // + margin for the soft edge

            foreach (float[] s in lines)
            {
                Stamp(best, Mathf.Min(s[0], s[2]) - half, Mathf.Min(s[1], s[3]) - half,
                      Mathf.Max(s[0], s[2]) + half, Mathf.Max(s[1], s[3]) + half,
                      (px, py) => DistanceToSegment(px, py, s));
            }

            foreach (float[] r in rings)
            {
                Stamp(best, r[0] - r[2] - half, r[1] - r[2] - half, r[0] + r[2] + half, r[1] + r[2] + half,
                      (px, py) =>
                      {
                          float dx = px - r[0];
                          float dy = py - r[1];
                          // Distance to the outline is |distance to centre − radius|, which is
                          // positive both inside and outside the circle.
                          return Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - r[2]);
                      });
            }

            byte[] alpha = new byte[Size * Size];
            for (int i = 0; i < alpha.Length; i++)
            {
                // A distance of 1.9 or less is fully opaque, 2.4 gives half coverage, and 2.9 or
                // more is transparent.
                float t = Mathf.Clamp01(HalfLine + 0.5f - best[i]);
                alpha[i] = (byte)Mathf.RoundToInt(t * 255f);
            }

            return alpha;
        }

        private delegate float Distance(float px, float py);

        private static void Stamp(float[] best, float x0, float y0, float x1, float y1, Distance distance)
        {
            // Floor and ceiling widen the box to whole pixels, and the result is clamped to the
            // texture's bounds.
            int xa = Mathf.Max(0, Mathf.FloorToInt(x0 + Centre));
            int ya = Mathf.Max(0, Mathf.FloorToInt(y0 + Centre));
            int xb = Mathf.Min(Size - 1, Mathf.CeilToInt(x1 + Centre));
            int yb = Mathf.Min(Size - 1, Mathf.CeilToInt(y1 + Centre));

            for (int py = ya; py <= yb; py++)
            {
                float y = py - Centre;
                for (int px = xa; px <= xb; px++)
                {
                    float d = distance(px - Centre, y);
                    int i = py * Size + px;
                    // Keeping the minimum merges all the shapes into one union.
                    if (d < best[i]) best[i] = d;
                }
            }
        }

        private static float DistanceToSegment(float px, float py, float[] s)
        {
            float dx = s[2] - s[0];
            float dy = s[3] - s[1];
            float ex = px - s[0];
            float ey = py - s[1];
            float len2 = dx * dx + dy * dy;
            // The projection is clamped so the nearest point stays on the segment. For example,
            // segment (0,0)–(10,0) and point (15,3) give t = 1 and distance √34 ≈ 5.83.
            float t = len2 > 0f ? Mathf.Clamp01((ex * dx + ey * dy) / len2) : 0f;
            float rx = ex - t * dx;
            float ry = ey - t * dy;
            return Mathf.Sqrt(rx * rx + ry * ry);
        }
    }
}
