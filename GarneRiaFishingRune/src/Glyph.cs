using UnityEngine;

namespace GarneRiaFishingRune
{
    // --- Glyph: the rune's 512x512 white-on-transparent texture ---------------------------
    // The emblem (-1 for the plain rune, 0-8 for the biomes in Variants order) would be drawn
    // on it, but its art is not in the project, so each glyph is a blank placeholder.

    internal static class Glyph
    {
        private const int Size = 512;

        internal static Texture2D Build(int emblem)
        {
            // Mipmaps are enabled so trilinear filtering has levels to blend. Apply(true, false)
            // rebuilds them and keeps the texture readable.
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true);
            tex.name = emblem < 0 ? "FishingRuneGlyph" : "FishingRuneGlyph" + emblem;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.SetPixels32(new Color32[Size * Size]);
            tex.Apply(true, false);
            return tex;
        }
    }
}
