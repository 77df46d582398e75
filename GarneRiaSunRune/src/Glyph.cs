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
        /// Halfway between pixels 255 and 256, so the glyph is symmetric on the even 512 grid.
        /// </summary>
        private const float Centre = 255.5f;
        private const float HalfLine = 2.4f;

        internal static Texture2D Build()
        {
            var segments = new System.Collections.Generic.List<float[]>();
            var discs = new System.Collections.Generic.List<float[]>();

            float coreRadius = 34f;
            float starInner = 78f;
            float starOuter = 196f;
            float rectOuter = 150f;
            float rectThickness = 12f;

            discs.Add(new[] { 0f, 0f, coreRadius });
            discs.Add(new[] { 0f, 0f, starInner });

            int l;
            for (l = 0; l < 16; l++)
            {
                float angle = l * Mathf.PI / 8f;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                bool star = l % 2 == 0;
                float length = star ? starOuter : rectOuter;
                // Spokes start 10 px outside the inner star ring. Long ones stop 12 px short, at
                // the inner edge of their cap ring.
                segments.Add(new[]
                {
                    cos * (starInner + 10f), sin * (starInner + 10f),
                    cos * (length - (star ? rectThickness : 0f)),
                    sin * (length - (star ? rectThickness : 0f))
                });
                if (star)
                {
                    discs.Add(new[] { cos * length, sin * length, rectThickness });
                }
            }

            int i;
            // Odd multiples of 45° only, giving the four diagonal links.
            for (i = 1; i < 8; i += 2)
            {
                float angle = i * Mathf.PI / 4f;
                segments.Add(new[]
                {
                    Mathf.Cos(angle) * coreRadius, Mathf.Sin(angle) * coreRadius,
                    Mathf.Cos(angle) * starInner, Mathf.Sin(angle) * starInner
                });
            }

            var pixels = new Color32[Size * Size];
            // 196 + 12 + 2.4 + 2 = 212.4 px reaches past the outermost cap ring's stroke. It must
            // stay below 255.5, or the glyph would clip at the texture edge.
            float bound = starOuter + rectThickness + HalfLine + 2f;
            int y;
            for (y = 0; y < Size; y++)
            {
                float dy = y - Centre;
                int x;
                for (x = 0; x < Size; x++)
                {
                    float dx = x - Centre;
                    byte alpha = 0;
                    if (!(Mathf.Abs(dx) > bound || Mathf.Abs(dy) > bound))
                    {
                        float best = float.MaxValue;
                        int k;
                        int j;

                        for (j = 0; j < segments.Count; j++)
                        {
                            float d = DistanceToSegment(dx, dy, segments[j]);
                            if (d < best)
                            {
                                best = d;
                            }
                        }
                        for (k = 0; k < discs.Count; k++)
                        {
                            float ddx = dx - discs[k][0];
                            float ddy = dy - discs[k][1];
                            // Rings are outlines, not filled discs, so the distance is to the
                            // circle itself, whichever side the pixel lies on.
                            float d = Mathf.Abs(Mathf.Sqrt(ddx * ddx + ddy * ddy) - discs[k][2]);
                            if (d < best)
                            {
                                best = d;
                            }
                        }
                        // Antialiased edge: full alpha up to 1.9 px from the nearest stroke,
                        // fading to zero at 2.9 px. For example, a distance of 2.4 gives coverage
                        // 0.5, about half alpha.
                        float coverage = Mathf.Clamp01(HalfLine + 0.5f - best);
                        alpha = (byte)Mathf.RoundToInt(coverage * 255f);
                    }
                    pixels[y * Size + x] = new Color32(255, 255, 255, alpha);
                }
            }

            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true);
            texture.name = "SunRuneGlyph";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.SetPixels32(pixels);
            // Rebuilds the mipmaps that trilinear filtering samples.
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
            float t = length > 0f ? Mathf.Clamp01((vx * sx + vy * sy) / length) : 0f;
            float dx = vx - t * sx;
            float dy = vy - t * sy;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }
    }
}
