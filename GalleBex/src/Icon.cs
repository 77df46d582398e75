/*
 * Builds a 128-pixel square sprite at run time by testing each pixel against four fixed polygons,
 * shading the hits by face, tinting them with colours sampled from a given sprite, and ringing the
 * result with a one-pixel dark border. Compose is the only entry point. It reads the source pixels
 * through ReadSprite and takes their mean with Average. For each pixel it gets a brightness from
 * Shade, which relies on Inside, and a colour from Stone, then uploads the finished pixels. Any
 * failure returns the sprite that was passed in.
 */
using System;
using UnityEngine;

namespace GalleBex
{
    /// <summary>
    /// Draws the ramp's menu icon: a wedge of four shaded faces, filled with the rock icon's
    /// colours and outlined in dark.
    /// </summary>
    internal static class Icon
    {
        private const int Size = 128;

        /// <summary>
        /// Each array lists four corners as x, y pairs in icon pixels, and Inside walks them in
        /// order. Unity's SetPixels puts row 0 at the bottom, so y grows upward in the finished
        /// icon.
        /// </summary>
        private static readonly float[] SideFace = new float[] { 6f, 20f, 94f, 20f, 94f, 62f, 78f, 62f };
        private static readonly float[] SlopeFace = new float[] { 6f, 20f, 78f, 62f, 100f, 80f, 28f, 38f };
        private static readonly float[] TopFace = new float[] { 78f, 62f, 94f, 62f, 116f, 80f, 100f, 80f };
        private static readonly float[] EndFace = new float[] { 94f, 20f, 116f, 38f, 116f, 80f, 94f, 62f };

        internal static Sprite Compose(Sprite source)
        {
            // In batch mode no texture work is attempted and the source comes back unchanged.
            if (Application.isBatchMode)
            {
                return source;
            }
            try
            {
                Color[] sourcePixels = null;
                int sourceWidth = 0;
                int sourceHeight = 0;
                // Neutral grey used when there is no source sprite, or when none of its pixels is
                // opaque enough for Average.
                Color average = new Color(0.52f, 0.5f, 0.47f, 1f);
                if (source != null && source.texture != null)
                {
                    sourcePixels = ReadSprite(source, out sourceWidth, out sourceHeight);
                    average = Average(sourcePixels, average);
                }

                Color[] shape = new Color[Size * Size];
                for (int y = 0; y < Size; y++)
                {
                    for (int x = 0; x < Size; x++)
                    {
                        float shade = Shade(x + 0.5f, y + 0.5f);
                        // Inside a face, Shade is never zero or below: the lowest base is 0.64 and
                        // the ripple peaks at 0.09, giving 0.55. So this skip leaves exactly the
                        // pixels outside the wedge at the array's default alpha of 0.
                        if (shade <= 0f)
                        {
                            continue;
                        }
                        Color stone = Stone(sourcePixels, sourceWidth, sourceHeight, average, x, y);
                        // Shade reaches up to 1.21 on the bright faces, so each channel is
                        // clamped. Alpha is forced to 1 so the outline pass can tell filled pixels
                        // by alpha.
                        shape[y * Size + x] = new Color(Mathf.Clamp01(stone.r * shade), Mathf.Clamp01(stone.g * shade), Mathf.Clamp01(stone.b * shade), 1f);
                    }
                }

                // Every empty pixel touching the shape becomes the outline.
                Color[] outlined = (Color[])shape.Clone();
                Color outline = new Color(0.09f, 0.08f, 0.07f, 1f);
                for (int y = 0; y < Size; y++)
                {
                    for (int x = 0; x < Size; x++)
                    {
                        // Neighbours are read from shape, not from outlined. Outline pixels
                        // therefore never count as filled, and the border stays one pixel thick
                        // instead of spreading.
                        if (shape[y * Size + x].a > 0f)
                        {
                            continue;
                        }
                        bool touches = false;
                        for (int dy = -1; dy <= 1 && !touches; dy++)
                        {
                            for (int dx = -1; dx <= 1 && !touches; dx++)
                            {
                                int nx = x + dx;
                                int ny = y + dy;
                                if (nx >= 0 && ny >= 0 && nx < Size && ny < Size && shape[ny * Size + nx].a > 0f)
                                {
                                    touches = true;
                                }
                            }
                        }
                        if (touches)
                        {
                            outlined[y * Size + x] = outline;
                        }
                    }
                }

                // The texture has no mipmaps and clamped wrapping. The sprite covers the whole
                // texture, with a centred pivot at 100 pixels per unit.
                Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                texture.name = "StoneRampIcon";
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.SetPixels(outlined);
                texture.Apply(false, false);
                return Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception ex)
            {
                RampPlugin.Log.LogWarning("Could not draw the Stone Ramp icon, using the rock's: " + ex.Message);
                return source;
            }
        }

        // Brightness of the face under a point, with a little ripple; 0 outside the wedge.
        internal static float Shade(float x, float y)
        {
            // The two sine terms add at most 0.09 either way, giving a faint ripple across the
            // faces.
            float ripple = 0.05f * Mathf.Sin(x * 0.29f + y * 0.21f) + 0.04f * Mathf.Sin(x * 0.71f - y * 0.53f);
            // The order settles shared edges: a point on both the slope or top and another face
            // takes the brighter value.
            if (Inside(x, y, SlopeFace) || Inside(x, y, TopFace))
            {
                return 1.12f + ripple;
            }
            if (Inside(x, y, SideFace))
            {
                return 0.92f + ripple;
            }
            if (Inside(x, y, EndFace))
            {
                return 0.64f + ripple;
            }
            return 0f;
        }

        // Whether a point lies inside a convex polygon given as x, y pairs.
        private static bool Inside(float x, float y, float[] poly)
        {
            // A point is inside when the 2D cross product of each edge with the point keeps one
            // sign, whichever way the corners wind. For (50, 30) in SideFace the four edges give
            // 880, 1848, 512 and 1128, all positive, so the point is inside.
            int corners = poly.Length / 2;
            int side = 0;
            for (int i = 0; i < corners; i++)
            {
                int next = (i + 1) % corners;
                float ax = poly[2 * i];
                float ay = poly[2 * i + 1];
                float bx = poly[2 * next];
                float by = poly[2 * next + 1];
                float cross = (bx - ax) * (y - ay) - (by - ay) * (x - ax);
                int sign = cross > 0f ? 1 : cross < 0f ? -1 : 0;
                // A point on an edge's line gives zero and that edge is ignored, so border points
                // count as inside.
                if (sign == 0)
                {
                    continue;
                }
                if (side == 0)
                {
                    side = sign;
                }
                else if (sign != side)
                {
                    return false;
                }
            }
            return true;
        }

        // The source colour under an icon pixel, taken from the middle of the source and blended toward the average.
        private static Color Stone(Color[] src, int sw, int sh, Color avg, int x, int y)
        {
            if (src == null || sw <= 0 || sh <= 0)
            {
                return avg;
            }
            // Maps icon x from 0 to 127 onto the middle 60% of the source. With a source 64 wide,
            // x = 0 gives 12.8, rounded to 13, and x = 127 gives about 50.9, rounded to 51. The
            // clamp keeps very small sources in range.
            int sx = Mathf.Clamp(Mathf.RoundToInt(sw * (0.2f + 0.6f * x / 128f)), 0, sw - 1);
            int sy = Mathf.Clamp(Mathf.RoundToInt(sh * (0.2f + 0.6f * y / 128f)), 0, sh - 1);
            Color color = src[sy * sw + sx];
            if (color.a < 0.5f)
            {
                return avg;
            }
            // Keeps 70% of the sampled colour and 30% of the average.
            return Color.Lerp(avg, color, 0.7f);
        }

        private static Color Average(Color[] src, Color fallback)
        {
            float r = 0f;
            float g = 0f;
            float b = 0f;
            int count = 0;
            for (int i = 0; i < src.Length; i++)
            {
                // Only pixels more than half opaque count toward the mean.
                if (src[i].a > 0.5f)
                {
                    r += src[i].r;
                    g += src[i].g;
                    b += src[i].b;
                    count++;
                }
            }
            if (count <= 0)
            {
                return fallback;
            }
            return new Color(r / count, g / count, b / count, 1f);
        }

        // Copies the sprite's pixels through a render texture, so unreadable textures work too.
        private static Color[] ReadSprite(Sprite sprite, out int width, out int height)
        {
            Texture texture = sprite.texture;
            Rect rect = sprite.textureRect;
            // Sizes come from the sprite's rect within its texture, at least 1 each, so a sprite
            // packed with others yields only its own region.
            width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
            height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
            // The whole texture is blitted into a temporary render texture of full size.
            // ReadPixels then copies just the sprite's rect from the active render texture into a
            // readable Texture2D. The returned array is row by row from the bottom, which is how
            // Stone indexes it.
            RenderTexture temporary = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Texture2D copy = null;
            try
            {
                Graphics.Blit(texture, temporary);
                RenderTexture.active = temporary;
                copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
                copy.Apply();
                return copy.GetPixels();
            }
            finally
            {
                // Restores the previously active render texture and frees the temporary texture
                // and the copy, even if a step threw.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
                if (copy != null)
                {
                    UnityEngine.Object.Destroy(copy);
                }
            }
        }
    }
}
