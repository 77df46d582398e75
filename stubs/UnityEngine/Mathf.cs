// Stand-in for Unity's UnityEngine (maths): Mathf, float maths helpers (angles in degrees where noted).
using System;

namespace UnityEngine;

public static class Mathf {
    public const float PI = MathF.PI;
    public const float Deg2Rad = MathF.PI / 180f;
    public const float Rad2Deg = 1f / Deg2Rad;

    public static float Abs(float f) => MathF.Abs(f);
    public static int Abs(int i) => Math.Abs(i);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static float Pow(float f, float p) => MathF.Pow(f, p);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Atan(float f) => MathF.Atan(f);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);

    // Halves go to the even neighbour, as Math.Round does (2.5 -> 2, 3.5 -> 4).
    public static float Round(float f) => MathF.Round(f);
    public static int RoundToInt(float f) => (int)MathF.Round(f);
    public static int FloorToInt(float f) => (int)MathF.Floor(f);
    public static int CeilToInt(float f) => (int)MathF.Ceiling(f);

    // Equal within a millionth of the larger magnitude (or a tiny absolute floor near zero).
    public static bool Approximately(float a, float b) =>
        MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), float.Epsilon * 8f);

    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float SmoothStep(float from, float to, float t) {
        t = Clamp01(t);
        t = t * t * (3f - 2f * t);
        return from + (to - from) * t;
    }
    // Wraps t into 0..length (a saw-tooth), e.g. Repeat(370, 360) = 10, Repeat(-10, 360) = 350.
    public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
    // Like Lerp, but goes the short way round the circle (degrees).
    public static float LerpAngle(float a, float b, float t) {
        float d = Repeat(b - a, 360f);
        if (d > 180f) d -= 360f;
        return a + d * Clamp01(t);
    }

    // 2D gradient noise, roughly 0..1, smooth and repeatable: the same (x, y) always gives the same value.
    public static float PerlinNoise(float x, float y) {
        float fx = MathF.Floor(x), fy = MathF.Floor(y);
        int xi = (int)fx & 255, yi = (int)fy & 255;
        float xf = x - fx, yf = y - fy;
        float u = Fade(xf), v = Fade(yf);
        int aa = s_perm[s_perm[xi] + yi], ab = s_perm[s_perm[xi] + yi + 1];
        int ba = s_perm[s_perm[xi + 1] + yi], bb = s_perm[s_perm[xi + 1] + yi + 1];
        float x1 = Lerp(Grad(aa, xf, yf), Grad(ba, xf - 1f, yf), u);
        float x2 = Lerp(Grad(ab, xf, yf - 1f), Grad(bb, xf - 1f, yf - 1f), u);
        return Clamp01(0.5f + 0.5f * Lerp(x1, x2, v));
    }

    private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
    // Eight unit gradients around the circle.
    private static float Grad(int h, float x, float y) {
        const float d = 0.70710678f;
        switch (h & 7) {
            case 0: return x; case 1: return -x; case 2: return y; case 3: return -y;
            case 4: return (x + y) * d; case 5: return (x - y) * d; case 6: return (-x + y) * d; default: return (-x - y) * d;
        }
    }
    // A fixed shuffle of 0..255 (from a small LCG), repeated twice so lookups never wrap.
    private static readonly int[] s_perm = BuildPerm();
    private static int[] BuildPerm() {
        int[] p = new int[512];
        for (int i = 0; i < 256; i++) p[i] = i;
        uint s = 0x2545F491u;
        for (int i = 255; i > 0; i--) {
            s = s * 1664525u + 1013904223u;
            int j = (int)((s >> 8) % (uint)(i + 1));
            (p[i], p[j]) = (p[j], p[i]);
        }
        for (int i = 0; i < 256; i++) p[256 + i] = p[i];
        return p;
    }
}
