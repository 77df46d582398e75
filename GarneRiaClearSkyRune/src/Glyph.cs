/*
 * Lists the rune's strokes in pixel units around the texture centre, gives each pixel its distance
 * to the nearest segment or circle outline, and turns that distance into alpha over white. The
 * texture is uploaded with mipmaps and kept readable.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarneRiaClearSkyRune;

// Procedurally builds the rune glyph texture: a 512x512 white alpha mask made of line
// segments and circle outlines with a soft anti-aliased edge.
internal static class Glyph
{
    private const int Size = 512;
    /// <summary>
    /// 255.5, so pixels 0 and 511 map to -255.5 and 255.5, keeping shapes symmetric about the
    /// middle.
    /// </summary>
    private const float Centre = (Size - 1) / 2f;
    /// <summary>
    /// Pixels within 1.9 of a stroke are fully opaque, and pixels beyond 2.9 are transparent.
    /// </summary>
    private const float HalfLine = 2.4f;

    internal static Texture2D Build()
    {
        var segments = new List<float[]>(); // {x0, y0, x1, y1}
        var circles = new List<float[]>();  // {cx, cy, radius}

        circles.Add(new[] { 0f, -95f, 42f });   // base star
        // Eight rays at 45° steps run from 56 to 84 units out from the star centre (0, -95), clear
        // of its 42-unit ring.
        for (var spoke = 0; spoke < 8; spoke++)
        {
            var angle = spoke * Mathf.PI / 4f;
            var cos = Mathf.Cos(angle);
            var sin = Mathf.Sin(angle);
            segments.Add(new[] { cos * 56f, -95f + sin * 56f, cos * 84f, -95f + sin * 84f });
        }
        segments.Add(new[] { -150f, -10f, 150f, -10f });   // sea horizon
        circles.Add(new[] { -160f, -10f, 10f });
        circles.Add(new[] { 160f, -10f, 10f });
        segments.Add(new[] { -70f, 30f, -84f, 110f });
        segments.Add(new[] { 0f, 30f, -14f, 110f });
        segments.Add(new[] { 70f, 30f, 56f, 110f });
        segments.Add(new[] { -150f, 150f, 150f, 20f });   // raincloud underside
        circles.Add(new[] { -160f, 154f, 10f });
        circles.Add(new[] { 160f, 16f, 10f });

        var pixels = new Color32[Size * Size];
        for (var y = 0; y < Size; y++)
        {
            var py = y - Centre;
            for (var x = 0; x < Size; x++)
            {
                var px = x - Centre;
                // Keeping the minimum over all shapes makes overlapping strokes merge rather than
                // add.
                var dist = float.MaxValue;
                for (var i = 0; i < segments.Count; i++)
                {
                    var d = DistanceToSegment(px, py, segments[i]);
                    if (d < dist)
                    {
                        dist = d;
                    }
                }
                for (var i = 0; i < circles.Count; i++)
                {
                    var dx = px - circles[i][0];
                    var dy = py - circles[i][1];
                    // This measures distance to the ring, not the disc, so circles draw as
                    // outlines.
                    var d = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - circles[i][2]);
                    if (d < dist)
                    {
                        dist = d;
                    }
                }
                // Linear ramp: dist 2.4 gives alpha 0.5, and 1.9 or less gives 1.
                var alpha = Mathf.Clamp01(HalfLine + 0.5f - dist);
                pixels[y * Size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }
        }

        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true);
        texture.name = "ClearSkyRuneGlyph";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Trilinear;
        texture.SetPixels32(pixels);
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        return texture;
    }

    /// <summary>
    /// Projects the point onto the segment, clamps the projection to the endpoints and measures to
    /// that closest point.
    /// </summary>
    private static float DistanceToSegment(float px, float py, float[] s)
    {
        var dx = s[2] - s[0];
        var dy = s[3] - s[1];
        var ox = px - s[0];
        var oy = py - s[1];
        var lengthSq = dx * dx + dy * dy;
        // Zero-length segments measure to the start point. Example: segment (0,0)-(10,0) and point
        // (15,3) give t=1.5, clamped to 1, remainder (5,3), distance √34 ≈ 5.83.
        var t = lengthSq > 0f ? Mathf.Clamp01((ox * dx + oy * dy) / lengthSq) : 0f;
        var ex = ox - t * dx;
        var ey = oy - t * dy;
        return Mathf.Sqrt(ex * ex + ey * ey);
    }
}
