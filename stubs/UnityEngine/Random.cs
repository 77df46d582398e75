// Stand-in for Unity's UnityEngine (maths): Random, one shared xorshift128 generator, seedable with InitState.
using System;

namespace UnityEngine;

public static class Random {
    private static uint s_x, s_y, s_z, s_w;

    static Random() { InitState(Environment.TickCount); }

    // Same seed, same sequence.
    public static void InitState(int seed) {
        ulong s = (ulong)(uint)seed;
        s_x = Mix(ref s); s_y = Mix(ref s); s_z = Mix(ref s); s_w = Mix(ref s);
        if ((s_x | s_y | s_z | s_w) == 0) s_w = 1;
    }

    // 0..1, both ends included.
    public static float value => (Next() & 0x7FFFFFu) / 8388607f;

    // min..max, both ends included.
    public static float Range(float min, float max) => min + (max - min) * value;

    // min..max-1 (max excluded); min when they are equal; with max < min it gives max+1..min.
    public static int Range(int min, int max) {
        if (min == max) return min;
        if (max > min) return (int)(min + (long)(Next() % (uint)((long)max - min)));
        return (int)(min - (long)(Next() % (uint)((long)min - max)));
    }

    // Uniform over the disc of radius 1.
    public static Vector2 insideUnitCircle {
        get {
            float r = MathF.Sqrt(value), a = value * 2f * MathF.PI;
            return new Vector2(r * MathF.Cos(a), r * MathF.Sin(a));
        }
    }

    private static uint Next() {
        uint t = s_x ^ (s_x << 11);
        s_x = s_y; s_y = s_z; s_z = s_w;
        s_w = s_w ^ (s_w >> 19) ^ t ^ (t >> 8);
        return s_w;
    }

    // splitmix64 step, to spread a small seed over the four state words.
    private static uint Mix(ref ulong s) {
        ulong z = s += 0x9E3779B97F4A7C15ul;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ul;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBul;
        return (uint)((z ^ (z >> 31)) >> 16);
    }
}
