/*
 * Builds a 128-pixel square sprite by copying each source sprite's pixels back from the GPU,
 * scaling them with bilinear sampling into one shared colour buffer and alpha-blending them in
 * order: first the portal, then the bench on top. Compose drives the whole path. ReadSprite
 * supplies the pixel arrays, Stamp places and blends one array, and Sample filters a single point.
 * In batch mode, or when the portal has no texture, the portal sprite is returned and no GPU work
 * is done.
 */
using System;
using UnityEngine;

// The Waygate's build icon: the portal's icon with the bench's icon set in front of its lower
// right, combined into a fresh sprite; the pieces' own icons are never overwritten. Every failure
// falls back to the portal's icon unchanged.
namespace GarneRiaWaygate
{
    internal static class Icon
    {
        /// <summary>
        /// Edge length in pixels of the composed sprite. Every placement fraction below is
        /// multiplied by it, and Stamp clips to it.
        /// </summary>
        private const int Size = 128;

        internal static Sprite Compose(Sprite portal, Sprite bench)
        {
            if (portal == null || portal.texture == null || Application.isBatchMode) return portal;
            try
            {
                int pw, ph, bw, bh;
                Color[] src = ReadSprite(portal, out pw, out ph);
                // Starts fully transparent, because the default Color is all zeros, so pixels that
                // no stamp covers stay clear.
                Color[] dst = new Color[Size * Size];
                // The portal fits a 107.52-pixel box centred at (53.76, 71.68), measured from the
                // bottom left. A 2:1 sprite becomes 107.52 by 53.76 pixels.
                Stamp(dst, src, pw, ph, Size * 0.42f, Size * 0.56f, Size * 0.84f);
                if (bench != null && bench.texture != null)
                {
                    Color[] tool = ReadSprite(bench, out bw, out bh);
                    // The bench fits a 66.56-pixel box centred at (94.72, 34.56). It is stamped
                    // after the portal so it blends over it.
                    Stamp(dst, tool, bw, bh, Size * 0.74f, Size * 0.27f, Size * 0.52f);
                }
                Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                tex.name = "WaygateIcon";
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.SetPixels(dst);
                tex.Apply(false, false);
                // Pivot at the centre, 100 pixels per unit.
                return Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e)
            {
                WaygatePlugin.Log.LogWarning("Could not draw the Waygate icon, using the portal's: " + e.Message);
                return portal;
            }
        }

        // Reads a sprite's rectangle back through a render texture, so unreadable textures work too.
        private static Color[] ReadSprite(Sprite sprite, out int width, out int height)
        {
            Texture src = sprite.texture;
            Rect r = sprite.textureRect;
            // The rect size is rounded and kept at least 1, so the readback texture and the later
            // divisions by width and height never see zero.
            width = Mathf.Max(1, Mathf.RoundToInt(r.width));
            height = Mathf.Max(1, Mathf.RoundToInt(r.height));
            // The whole texture is blitted, because the sprite's rect is only a region of it. Only
            // that region is read back.
            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0,
                                                          RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            Texture2D tex = null;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(r.x, r.y, width, height), 0, 0);
                tex.Apply();
                return tex.GetPixels();
            }
            finally
            {
                // Restores the previously active render texture and frees the temporary one even
                // when the readback throws. The returned array is a plain managed copy, so it
                // stays usable after the texture is destroyed.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
        }

        /// <summary>
        /// Scales src (sw by sh) to fit a target-sized square centred at (cx, cy), keeping its
        /// aspect ratio, then blends it over dst with the straight-alpha over operator.
        /// </summary>
        private static void Stamp(Color[] dst, Color[] src, int sw, int sh, float cx, float cy, float target)
        {
            float aspect = (float)sw / sh;
            float w = aspect >= 1f ? target : target * aspect;
            float h = aspect >= 1f ? target / aspect : target;
            float left = cx - w / 2f, bottom = cy - h / 2f;
            // The pixel range is clamped to the canvas, so any part that falls outside 0..Size is
            // dropped.
            int x0 = Mathf.Max(0, Mathf.FloorToInt(left));
            int x1 = Mathf.Min(Size, Mathf.CeilToInt(left + w));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(bottom));
            int y1 = Mathf.Min(Size, Mathf.CeilToInt(bottom + h));
            for (int y = y0; y < y1; y++)
            {
                // u and v give the pixel centre's position inside the stamped box, from 0 to 1.
                // Centres just outside the box are skipped.
                float v = (y + 0.5f - bottom) / h;
                if (v < 0f || v >= 1f) continue;
                for (int x = x0; x < x1; x++)
                {
                    float u = (x + 0.5f - left) / w;
                    if (u < 0f || u >= 1f) continue;
                    Color s = Sample(src, sw, sh, u, v);
                    if (s.a <= 0f) continue;
                    int i = y * Size + x;
                    Color d = dst[i];
                    // With source alpha 0.5 over opaque red, outa is 1, and the colour comes out
                    // half source and half red.
                    float outa = s.a + d.a * (1f - s.a);
                    if (outa <= 0f) continue;
                    dst[i] = new Color(
                        (s.r * s.a + d.r * d.a * (1f - s.a)) / outa,
                        (s.g * s.a + d.g * d.a * (1f - s.a)) / outa,
                        (s.b * s.a + d.b * d.a * (1f - s.a)) / outa,
                        outa);
                }
            }
        }

        /// <summary>
        /// Bilinear filter: it maps u and v to texel space with a half-texel shift, clamps the
        /// corners into the image and lerps the four neighbours. At u = 0 on a 4-wide image, fx is
        /// -0.5, so x0 and x1 are 0 and 1 and tx is clamped to 0.
        /// </summary>
        private static Color Sample(Color[] src, int sw, int sh, float u, float v)
        {
            float fx = u * sw - 0.5f, fy = v * sh - 0.5f;
            int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, sw - 1);
            int y0 = Mathf.Clamp(Mathf.FloorToInt(fy), 0, sh - 1);
            int x1 = Mathf.Min(x0 + 1, sw - 1), y1 = Mathf.Min(y0 + 1, sh - 1);
            float tx = Mathf.Clamp01(fx - x0), ty = Mathf.Clamp01(fy - y0);
            Color a = Color.Lerp(src[y0 * sw + x0], src[y0 * sw + x1], tx);
            Color b = Color.Lerp(src[y1 * sw + x0], src[y1 * sw + x1], tx);
            return Color.Lerp(a, b, ty);
        }
    }
}
