using UnityEngine;

namespace LanvaLio
{
    /// <summary>
    /// Draws the inventory picture of the Stone Fortress: a block of stone seen from a corner, with an
    /// arched doorway in its front face, coloured with rock taken from the source sprite.
    /// </summary>
    internal static class Icon
    {
        const int Size = 128;

        internal static Sprite Compose(Sprite source)
        {
            // Headless runs keep the source sprite.
            if (Application.isBatchMode)
                return source;

            try
            {
                Color[] rock = null;
                int rw = 0, rh = 0;
                Color avg = new Color(0.52f, 0.5f, 0.47f, 1f);
                if (source != null && source.texture != null)
                {
                    rock = ReadSprite(source, out rw, out rh);
                    avg = Average(rock, avg);
                }

                var shape = new Color[Size * Size];
                for (int y = 0; y < Size; y++)
                {
                    for (int x = 0; x < Size; x++)
                    {
                        float dim = Shade(x + 0.5f, y + 0.5f);
                        // Skipped pixels keep the default all-zero colour, and the outline pass
                        // treats alpha 0 as outside the block.
                        if (dim <= 0f)
                            continue;

                        Color c = Stone(rock, rw, rh, avg, x, y);
                        // The top face brightens up to 1.24, so each channel is clamped.
                        shape[y * Size + x] = new Color(
                            Mathf.Clamp01(c.r * dim),
                            Mathf.Clamp01(c.g * dim),
                            Mathf.Clamp01(c.b * dim), 1f);
                    }
                }

                // Outline the silhouette: a one pixel ring of near black around the outside, which
                // keeps it legible on the dark wood of the inventory grid.
                Color[] result = (Color[])shape.Clone();
                var outline = new Color(0.09f, 0.08f, 0.07f, 1f);
                for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // Neighbours are read from shape, not result, so the ring stays one pixel wide
                    // instead of spreading.
                    if (shape[y * Size + x].a > 0f)
                        continue;

                    bool near = false;
                    for (int oy = -1; oy <= 1 && !near; oy++)
                    for (int ox = -1; ox <= 1 && !near; ox++)
                    {
                        int nx = x + ox, ny = y + oy;
                        if (nx >= 0 && ny >= 0 && nx < Size && ny < Size && shape[ny * Size + nx].a > 0f)
                            near = true;
                    }
                    if (near)
                        result[y * Size + x] = outline;
                }

                var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                tex.name = "StoneFortressIcon";
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.SetPixels(result);
                tex.Apply(false, false);
                return Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (System.Exception e)
            {
                FortressPlugin.Log.LogWarning("Could not draw the Stone Fortress icon, using the rock's: " + e.Message);
                return source;
            }
        }

        // Brightness of the block at a point in texture space (y growing upwards): 0 outside,
        // dark in the doorway, darker on the side face and brightest on the top.
        internal static float Shade(float x, float y)
        {
            // Slight waves along the edges, so the block does not read as ruled lines
            float waveX = 1.6f * Mathf.Sin(x * 0.31f) + 1.1f * Mathf.Sin(x * 0.83f + 1.7f);
            float waveY = 1.4f * Mathf.Sin(y * 0.37f + 0.6f);

            // Front face, with the arched doorway
            if (x >= 12f + waveY * 0.6f && x <= 92f && y >= 14f && y <= 74f + waveX * 0.5f
                && !Corner(x, y, 12f, 74f, 7f, -1f))
            {
                float dx = x - 52f;
                float dy = y - 33f;
                // && binds tighter than ||, so the doorway is a 20 pixel wide shaft below y = 33
                // plus a half disc of radius 10 centred at (52, 33). It stays opaque at 0.22, so
                // the outline does not trace it.
                if (Mathf.Abs(dx) < 10f && y < 33f || dy >= 0f && dx * dx + dy * dy < 100f)
                    return 0.22f;
                return 0.95f + 0.1f * Mathf.Sin(x * 0.21f + y * 0.17f);
            }

            // Side face, receding up and to the right
            if (x > 92f && x <= 120f + waveY * 0.4f)
            {
                // At x = 120 the side face runs from y = 38 to 98, meeting the rounded corner at
                // (120, 98).
                float along = (x - 92f) / 28f;
                float bottom = 14f + 24f * along;
                float top = 74f + 24f * along + waveX * 0.5f;
                if (y >= bottom && y <= top && !Corner(x, y, 120f, 98f, 7f, 1f))
                    return 0.66f + 0.06f * Mathf.Sin(y * 0.3f);
            }

            // Top, slightly domed in the middle
            if (y > 74f + waveX * 0.5f && y <= 104f)
            {
                float depth = (y - 74f) / 24f;
                // The top shears right by 28 as it recedes, matching the side face's width. At y =
                // 86, depth is 0.5 and the top spans x = 26 to 106.
                float across = (x - 12f - 28f * depth) / 80f;
                // The bulge is 6 at across = 0.5 and falls to 0 at both edges.
                float bulge = 6f * Mathf.Clamp01(1f - (2f * across - 1f) * (2f * across - 1f));
                if (across >= 0f && across <= 1f && y <= 98f + bulge * 0.2f + waveX * 0.4f && depth <= 1f + bulge / 24f)
                    return 1.12f + 0.12f * Mathf.Clamp01(1f - Mathf.Abs(across - 0.5f) * 2f);
            }

            return 0f;
        }

        // True where a point lies beyond the rounded top corner at (cx, cy) of radius r;
        // side is -1 for a left corner and 1 for a right one.
        static bool Corner(float x, float y, float cx, float cy, float r, float side)
        {
            // The arc's centre is inset by r from the corner. For (12, 74) with r = 7, the centre
            // is (19, 67).
            float centerX = cx - side * r;
            float centerY = cy - r;
            bool beyond = side < 0f ? x < centerX : x > centerX;
            if (!beyond || y < centerY)
                return false;

            float dx = x - centerX;
            float dy = y - centerY;
            return dx * dx + dy * dy > r * r;
        }

        // Rock colour for an icon pixel, sampled from the middle of the source sprite.
        static Color Stone(Color[] src, int sw, int sh, Color avg, int x, int y)
        {
            if (src == null || sw <= 0 || sh <= 0)
                return avg;

            // Only the middle 60% of the source is used: x = 0 maps to 0.2 of the width and x =
            // 128 to 0.8.
            int sx = Mathf.Clamp(Mathf.RoundToInt(sw * (0.2f + 0.6f * x / 128f)), 0, sw - 1);
            int sy = Mathf.Clamp(Mathf.RoundToInt(sh * (0.2f + 0.6f * y / 128f)), 0, sh - 1);
            Color c = src[sy * sw + sx];
            // Sampled pixels that are mostly transparent fall back to the average.
            if (c.a < 0.5f)
                return avg;
            // Keeps 30% of the average to soften the rock's contrast.
            return Color.Lerp(avg, c, 0.7f);
        }

        static Color Average(Color[] src, Color fallback)
        {
            float r = 0f, g = 0f, b = 0f;
            int count = 0;
            for (int i = 0; i < src.Length; i++)
            {
                if (src[i].a > 0.5f)
                {
                    r += src[i].r;
                    g += src[i].g;
                    b += src[i].b;
                    count++;
                }
            }
            // A fully transparent source keeps the default grey.
            if (count <= 0)
                return fallback;
            return new Color(r / count, g / count, b / count, 1f);
        }

        // Copies the sprite's pixels through a render texture, since the game's textures are not readable.
        static Color[] ReadSprite(Sprite sprite, out int width, out int height)
        {
            Texture texture = sprite.texture;
            Rect rect = sprite.textureRect;
            width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
            height = Mathf.Max(1, Mathf.RoundToInt(rect.height));

            // The whole texture is blitted, since the sprite's rect may sit inside a larger
            // texture. Only that rect is read back.
            RenderTexture rt = RenderTexture.GetTemporary(texture.width, texture.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Texture2D copy = null;
            try
            {
                Graphics.Blit(texture, rt);
                RenderTexture.active = rt;
                copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
                copy.Apply();
                return copy.GetPixels();
            }
            finally
            {
                // Runs even on failure, so the active target is restored and the temporary texture
                // is released.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                if (copy != null)
                    Object.Destroy(copy);
            }
        }
    }
}
