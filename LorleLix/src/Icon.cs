/*
 * Builds a 128×128 icon by drawing three scaled copies of an existing sprite onto a transparent
 * canvas, either in a triangle or in a row. Compose reads the source pixels through ReadSprite and
 * calls Stamp once per position. Stamp samples the source bilinearly through Sample and blends
 * each copy over what is already drawn, so later copies sit on top. A null sprite or texture,
 * batch mode, or any exception returns the original sprite unchanged.
 */
using UnityEngine;

namespace LorleLix
{
    internal static class Icon
    {
        private const int Size = 128;

        internal static Sprite Compose(Sprite source, WaystoneTrioPlugin.Formation formation)
        {
            if (source == null || source.texture == null || Application.isBatchMode)
                return source;

            try
            {
                Color[] sprite = ReadSprite(source, out int sw, out int sh);
                // New Color entries are all zero, i.e. fully transparent, which Stamp treats as
                // empty canvas.
                Color[] dst = new Color[Size * Size];

                // Three copies of the Waystone's icon, laid out in the chosen formation.
                float[][] triangle = { new[] { 0.50f, 0.66f }, new[] { 0.29f, 0.36f }, new[] { 0.71f, 0.36f } };
                // The middle copy of the row is listed last, so it is drawn over the two outer
                // ones where they overlap.
                float[][] line = { new[] { 0.25f, 0.50f }, new[] { 0.75f, 0.50f }, new[] { 0.50f, 0.50f } };
                float[][] spots = formation == WaystoneTrioPlugin.Formation.Triangle ? triangle : line;
                // Target is the longer side of each copy in pixels: 0.58 × 128 = 74.24 for the
                // triangle, 0.56 × 128 = 71.68 for the row.
                float target = (formation == WaystoneTrioPlugin.Formation.Triangle ? 0.58f : 0.56f) * Size;

                foreach (float[] c in spots)
                    Stamp(dst, sprite, sw, sh, c[0] * Size, c[1] * Size, target);

                Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                texture.name = "WaystoneTrioIcon";
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.SetPixels(dst);
                texture.Apply(false, false);
                return Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (System.Exception ex)
            {
                WaystoneTrioPlugin.Log.LogWarning(
                    "Could not draw the Three Waystones icon, using the Waystone's: " + ex.Message);
                return source;
            }
        }

        // A GPU readback rather than reading the texture directly, so the
        // texture does not need to be readable.
        private static Color[] ReadSprite(Sprite sprite, out int width, out int height)
        {
            Texture tex = sprite.texture;
            Rect r = sprite.textureRect;
            // Size comes from the sprite's textureRect rather than the whole texture, so a sprite
            // packed into an atlas yields only its own region, at least 1×1.
            width = Mathf.Max(1, Mathf.RoundToInt(r.width));
            height = Mathf.Max(1, Mathf.RoundToInt(r.height));

            RenderTexture rt = RenderTexture.GetTemporary(
                tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Texture2D final = null;
            try
            {
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                final = new Texture2D(width, height, TextureFormat.RGBA32, false);
                // ReadPixels reads from the active render texture, so the sprite's rect offset
                // selects its region out of the full blitted texture.
                final.ReadPixels(new Rect(r.x, r.y, width, height), 0, 0);
                final.Apply();
                return final.GetPixels();
            }
            finally
            {
                // Restoring the previous active target and releasing the temporary texture happens
                // even when reading fails.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                if (final != null)
                    Object.Destroy(final);
            }
        }

        private static void Stamp(Color[] dst, Color[] src, int sw, int sh, float cx, float cy, float target)
        {
            float aspect = (float)sw / sh;
            // The copy fits inside a target-sized square and keeps its aspect; a 64×32 sprite with
            // target 74.24 becomes 74.24 wide and 37.12 tall.
            float w = aspect >= 1f ? target : target * aspect;
            float h = aspect >= 1f ? target / aspect : target;
            float left = cx - w / 2f;
            float bottom = cy - h / 2f;

            // Bounds are rounded outward and clamped to the canvas, so copies near an edge are
            // clipped.
            int x0 = Mathf.Max(0, Mathf.FloorToInt(left));
            int x1 = Mathf.Min(Size, Mathf.CeilToInt(left + w));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(bottom));
            int y1 = Mathf.Min(Size, Mathf.CeilToInt(bottom + h));

            for (int y = y0; y < y1; y++)
            {
                // Coordinates are taken at pixel centres, and pixels that fall outside the copy
                // after the outward rounding are skipped.
                float v = (y + 0.5f - bottom) / h;
                if (v < 0f || v >= 1f)
                    continue;
                for (int x = x0; x < x1; x++)
                {
                    float u = (x + 0.5f - left) / w;
                    if (u < 0f || u >= 1f)
                        continue;

                    Color over = Sample(src, sw, sh, u, v);
                    if (over.a <= 0f)
                        continue;

                    int i = y * Size + x;
                    Color under = dst[i];
                    // Straight-alpha "over" blending: the covering copy contributes colour by its
                    // alpha, the pixel underneath by what is left, and dividing by the combined
                    // alpha keeps the colour unpremultiplied.
                    float a = over.a + under.a * (1f - over.a);
                    if (a <= 0f)
                        continue;
                    dst[i] = new Color(
                        (over.r * over.a + under.r * under.a * (1f - over.a)) / a,
                        (over.g * over.a + under.g * under.a * (1f - over.a)) / a,
                        (over.b * over.a + under.b * under.a * (1f - over.a)) / a,
                        a);
                }
            }
        }

        private static Color Sample(Color[] src, int sw, int sh, float u, float v)
        {
            // The 0.5 offset lines up with texel centres; at u = 0, fx is −0.5, x0 clamps to 0 and
            // tx to 0, so edge texels repeat rather than wrap.
            float fx = u * sw - 0.5f;
            float fy = v * sh - 0.5f;
            int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, sw - 1);
            int y0 = Mathf.Clamp(Mathf.FloorToInt(fy), 0, sh - 1);
            int x1 = Mathf.Min(x0 + 1, sw - 1);
            int y1 = Mathf.Min(y0 + 1, sh - 1);
            float tx = Mathf.Clamp01(fx - x0);
            float ty = Mathf.Clamp01(fy - y0);
            Color a = Color.Lerp(src[y0 * sw + x0], src[y0 * sw + x1], tx);
            Color b = Color.Lerp(src[y1 * sw + x0], src[y1 * sw + x1], tx);
            return Color.Lerp(a, b, ty);
        }
    }
}
