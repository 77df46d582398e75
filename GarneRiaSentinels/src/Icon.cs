/*
 * Builds a 128×128 menu sprite by scaling two sprites into a shared pixel buffer and
 * alpha-blending them, the back one first and the front one over it. Compose reads each source
 * through ReadSprite, and Stamp fits each into its box, taking smooth samples from Sample. In
 * batch mode, when the back sprite has no texture, or on any exception, Compose skips drawing and
 * returns the front sprite if there is one, else the back sprite.
 */
using System;
using System.IO;
using UnityEngine;

namespace GarneRiaSentinels
{
    // Composes a menu icon from two sprites: the back one large, the front one
    // smaller and overlapping at the lower right.
    internal static class Icon
    {
        private const int Size = 128;

        internal static Sprite Compose(Sprite back, Sprite front)
        {
            // With no front sprite this returns back itself, which may be null.
            if (back == null || back.texture == null || Application.isBatchMode) return front != null ? front : back;
            try
            {
                int bw, bh, fw, fh;
                Color[] bPx = ReadSprite(back, out bw, out bh);
                Color[] dst = new Color[Size * Size];
                // Row 0 of SetPixels is the bottom, so a larger y is higher up. The back box spans
                // 51.2 ± 53.76 in x (−2.56 to 104.96), and Stamp clips the part left of 0.
                Stamp(dst, bPx, bw, bh, 51.2f, 71.68f, 107.52f);
                if (front != null && front.texture != null)
                {
                    Color[] fPx = ReadSprite(front, out fw, out fh);
                    // Drawn second, so it blends over the back and lands lower right, centred at
                    // (92.16, 38.4).
                    Stamp(dst, fPx, fw, fh, 92.16f, 38.4f, 74.24f);
                }
                Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                tex.name = "SentinelIcon"; tex.wrapMode = TextureWrapMode.Clamp; tex.SetPixels(dst);
                // No mipmaps are built, and the texture stays readable.
                tex.Apply(false, false);
                // Pivot at the centre, 100 pixels per unit.
                return Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception ex) { SentinelsPlugin.Log.LogWarning("Could not draw a sentinel icon: " + ex.Message); return front != null ? front : back; }
        }

        // Reads a sprite's pixels through a render texture, so the source
        // texture need not be readable.
        private static Color[] ReadSprite(Sprite sprite, out int width, out int height)
        {
            // The sprite may sit inside a larger texture, so the whole texture is blitted and only
            // textureRect is read back.
            Texture src = sprite.texture;
            Rect r = sprite.textureRect;
            // Rounded and at least 1, so Stamp's aspect ratio never divides by zero.
            width = Mathf.Max(1, Mathf.RoundToInt(r.width));
            height = Mathf.Max(1, Mathf.RoundToInt(r.height));
            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // ReadPixels reads from the active render texture, so the caller's active target is
            // saved here and restored in finally.
            RenderTexture prev = RenderTexture.active;
            Texture2D copy = null;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(r.x, r.y, width, height), 0, 0);
                copy.Apply();
                // GetPixels returns a managed array in row-major order, bottom row first, so
                // destroying the copy in finally leaves the result intact.
                return copy.GetPixels();
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                if (copy != null) UnityEngine.Object.Destroy(copy);
            }
        }

        /// <summary>
        /// cx and cy are the box centre in destination pixels, and target is the longer side. For a
        /// 200×100 source with target 107.52, ar is 2, so the box is 107.52 × 53.76.
        /// </summary>
        private static void Stamp(Color[] dst, Color[] src, int sw, int sh, float cx, float cy, float target)
        {
            // Fit the source into a target-sized square box around the
            // center, preserving its aspect ratio (longer side = target)
            float ar = (float)sw / sh, w = ar >= 1 ? target : target * ar, h = ar >= 1 ? target / ar : target, ox = cx - w / 2, oy = cy - h / 2;
            // Bilinear samples blended over `dst`, row by row
            int x0 = Mathf.Max(0, Mathf.FloorToInt(ox)), x1 = Mathf.Min(Size, Mathf.CeilToInt(ox + w));
            // The loop bounds are clipped to the canvas, so only pixels inside both the box and
            // the 128×128 grid are visited.
            int y0 = Mathf.Max(0, Mathf.FloorToInt(oy)), y1 = Mathf.Min(Size, Mathf.CeilToInt(oy + h));
            for (int y = y0; y < y1; y++)
            {
                // u and v are measured at pixel centres. Rows and columns whose centres fall
                // outside the box are skipped.
                float v = (y + 0.5f - oy) / h; if (v < 0f || v >= 1f) continue;
                for (int x = x0; x < x1; x++)
                {
                    float u = (x + 0.5f - ox) / w; if (u < 0f || u >= 1f) continue;
                    Color s = Sample(src, sw, sh, u, v); if (s.a <= 0f) continue;
                    int idx = y * Size + x;
                    // Straight-alpha "over": out alpha = sa + da(1 − sa), and the colour is
                    // weighted by alpha and then divided by the result. A red sample at 0.5 alpha
                    // over opaque blue gives alpha 1 and an even mix.
                    Color d = dst[idx]; float a = s.a + d.a * (1f - s.a);
                    if (a <= 0f) continue;
                    dst[idx] = new Color(
                        (s.r * s.a + d.r * d.a * (1f - s.a)) / a,
                        (s.g * s.a + d.g * d.a * (1f - s.a)) / a,
                        (s.b * s.a + d.b * d.a * (1f - s.a)) / a, a);
                }
            }
        }

        /// <summary>
        /// Bilinear lookup. The −0.5 maps u to texel centres, and the indexes are clamped at the
        /// edges. With sw = 4 and u = 0.5, x = 1.5, so texels 1 and 2 are mixed half and half.
        /// </summary>
        private static Color Sample(Color[] src, int sw, int sh, float u, float v)
        {
            float x = u * sw - 0.5f, y = v * sh - 0.5f;
            int xi = Mathf.Clamp(Mathf.FloorToInt(x), 0, sw - 1), yi = Mathf.Clamp(Mathf.FloorToInt(y), 0, sh - 1);
            int x2 = Mathf.Min(xi + 1, sw - 1), y2 = Mathf.Min(yi + 1, sh - 1);
            float fx = Mathf.Clamp01(x - xi), fy = Mathf.Clamp01(y - yi);
            Color a = Color.Lerp(src[yi * sw + xi], src[yi * sw + x2], fx), b = Color.Lerp(src[y2 * sw + xi], src[y2 * sw + x2], fx);
            return Color.Lerp(a, b, fy);
        }
    }
}
