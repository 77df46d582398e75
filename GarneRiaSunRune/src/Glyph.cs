/*
 * Rasterises the sun glyph into a 512 by 512 white texture whose alpha is an antialiased stroke
 * mask. Build first lists every shape as a line segment or ring in coordinates centred on the
 * image. It then gives each pixel an alpha from its distance to the nearest shape, using
 * DistanceToSegment for the segments.
 */
using UnityEngine;

namespace GarneRiaSunRune
{
    // Procedurally draws the sun glyph: two concentric rings around the centre,
    // sixteen spokes alternating long and short (the long ones capped by small
    // rings) and four diagonal links between the inner rings.
    internal static class Glyph
    {
        private const int Size = 512;
        /// <summary>
        /// The midpoint between pixels 255 and 256, so the 512 pixel centres lie symmetrically
        /// around the origin.
        /// </summary>
        private const float Centre = 255.5f;
        /// <summary>
        /// Half the stroke width; strokes are about 4.8 px wide plus a 1 px soft edge.
        /// </summary>
        private const float HalfLine = 2.4f;

        internal static Texture2D Build()
        {
            // Each entry is {x0, y0, x1, y1} relative to the centre.
            var segments = new System.Collections.Generic.List<float[]>();
            // Each entry is {cx, cy, radius}; these are drawn as ring outlines, not filled discs.
            var discs = new System.Collections.Generic.List<float[]>();

            float coreRadius = 34f;
            float ringRadius = 78f;
            float longSpoke = 196f;
            float shortSpoke = 150f;
            float capRadius = 12f;

            discs.Add(new[] { 0f, 0f, coreRadius });
            discs.Add(new[] { 0f, 0f, ringRadius });

            for (int l = 0; l < 16; l++)
            {
                // Steps of 22.5 degrees. Even indices give the eight long spokes, odd ones the
                // eight short.
                float angle = l * Mathf.PI / 8f;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                bool isLong = l % 2 == 0;
                float length = isLong ? longSpoke : shortSpoke;
                // Spokes start 10 px outside the larger centre ring. Long ones stop 12 px short, at
                // the inner edge of their cap ring.
                segments.Add(new[]
                {
                    cos * (ringRadius + 10f), sin * (ringRadius + 10f),
                    cos * (length - (isLong ? capRadius : 0f)),
                    sin * (length - (isLong ? capRadius : 0f))
                });
                if (isLong)
                {
                    discs.Add(new[] { cos * length, sin * length, capRadius });
                }
            }

            // i = 1, 3, 5, 7 gives the diagonals at 45, 135, 225 and 315 degrees.
            for (int i = 1; i < 8; i += 2)
            {
                float angle = i * Mathf.PI / 4f;
                segments.Add(new[]
                {
                    Mathf.Cos(angle) * coreRadius, Mathf.Sin(angle) * coreRadius,
                    Mathf.Cos(angle) * ringRadius, Mathf.Sin(angle) * ringRadius
                });
            }

            var pixels = new Color32[Size * Size];
            // 196 + 12 + 2.4 + 2 = 212.4. The outermost stroke edge reaches 196 + 12 + 2.9 =
            // 210.9, so pixels beyond this square are always transparent and skip the distance
            // loops.
            float bound = longSpoke + capRadius + HalfLine + 2f;
            for (int y = 0; y < Size; y++)
            {
                float dy = y - Centre;
                for (int x = 0; x < Size; x++)
                {
                    float dx = x - Centre;
                    byte alpha = 0;
                    if (!(Mathf.Abs(dx) > bound || Mathf.Abs(dy) > bound))
                    {
                        float best = float.MaxValue;

                        for (int j = 0; j < segments.Count; j++)
                        {
                            float d = DistanceToSegment(dx, dy, segments[j]);
                            if (d < best)
                            {
                                best = d;
                            }
                        }
                        for (int k = 0; k < discs.Count; k++)
                        {
                            float ddx = dx - discs[k][0];
                            float ddy = dy - discs[k][1];
                            // Distance to the circle's outline, measured inward or outward.
                            float d = Mathf.Abs(Mathf.Sqrt(ddx * ddx + ddy * ddy) - discs[k][2]);
                            if (d < best)
                            {
                                best = d;
                            }
                        }
                        // Distances up to 1.9 give full coverage and 2.9 or more give none. For
                        // example, best = 2.4 gives about 0.5, so alpha is about 128.
                        float coverage = Mathf.Clamp01(HalfLine + 0.5f - best);
                        alpha = (byte)Mathf.RoundToInt(coverage * 255f);
                    }
                    pixels[y * Size + x] = new Color32(255, 255, 255, alpha);
                }
            }

            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true);
            texture.name = "SunRuneGlyph";
            texture.wrapMode = TextureWrapMode.Clamp;
            // Apply(true, false) regenerates the mip chain from these pixels and keeps the texture
            // readable.
            texture.filterMode = FilterMode.Trilinear;
            texture.SetPixels32(pixels);
            texture.Apply(true, false);
            return texture;
        }

        private static float DistanceToSegment(float px, float py, float[] s)
        {
            float sx = s[2] - s[0];
            float sy = s[3] - s[1];
            float vx = px - s[0];
            float vy = py - s[1];
            float length = sx * sx + sy * sy;
            // Projects the point onto the segment with t clamped to 0..1, so points past an end
            // measure to that endpoint. For segment (0,0)-(10,0) and point (15,3), t = 1 and the
            // distance is sqrt(34), about 5.83.
            float t = length > 0f ? Mathf.Clamp01((vx * sx + vy * sy) / length) : 0f;
            float dx = vx - t * sx;
            float dy = vy - t * sy;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }
    }
}
