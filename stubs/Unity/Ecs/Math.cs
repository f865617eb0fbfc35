// Stand-in for Unity.Mathematics math, matrices, quaternion and Random: plain float arithmetic, xorshift random.
#pragma warning disable CS8981
using System;
using M = System.MathF;

namespace Unity.Mathematics;

public struct float2x4
{
    public float2 c0, c1, c2, c3;
    public float2x4(float2 c0, float2 c1, float2 c2, float2 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }
}

public struct float4x4
{
    public float4 c0, c1, c2, c3;
    public static readonly float4x4 identity = new(new float4(1, 0, 0, 0), new float4(0, 1, 0, 0), new float4(0, 0, 1, 0), new float4(0, 0, 0, 1));
    public float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }
    public float4x4(quaternion rotation, float3 translation) : this(rotation, translation, 1f) { }
    float4x4(quaternion q, float3 t, float3 s)
        : this(new float4(math.rotate(q, new float3(s.x, 0, 0)), 0), new float4(math.rotate(q, new float3(0, s.y, 0)), 0),
               new float4(math.rotate(q, new float3(0, 0, s.z)), 0), new float4(t, 1)) { }
    public static float4x4 TRS(float3 translation, quaternion rotation, float3 scale) => new(rotation, translation, scale);
    /// <summary>
    /// Any index other than 0, 1 or 2 yields c3, whereas Unity with safety checks on throws for
    /// indices outside 0 to 3.
    /// </summary>
    public float4 this[int i] => i switch { 0 => c0, 1 => c1, 2 => c2, _ => c3 };
}

public struct quaternion
{
    public float4 value;
    public static readonly quaternion identity = new(0, 0, 0, 1);
    public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
    public quaternion(float4 value) { this.value = value; }
    /// <summary>
    /// The axis is normalized here, so any length works and a zero axis gives NaN; Unity uses the
    /// axis as given and expects unit length.
    /// </summary>
    public static quaternion AxisAngle(float3 axis, float angle) => new(new float4(math.normalize(axis) * M.Sin(angle * 0.5f), M.Cos(angle * 0.5f)));
    /// Unity's default order ZXY: rotate around z, then x, then y (radians).
    public static quaternion Euler(float x, float y, float z) =>
        math.mul(AxisAngle(new float3(0, 1, 0), y), math.mul(AxisAngle(new float3(1, 0, 0), x), AxisAngle(new float3(0, 0, 1), z)));
}

public struct Random
{
    public uint state;
    /// Unity rejects seed 0; here it is replaced by a fixed non-zero state.
    public Random(uint seed) { state = seed == 0 ? 0x6E624EB7u : seed; NextState(); }
    uint NextState() { uint t = state; state ^= state << 13; state ^= state >> 17; state ^= state << 5; return t; }
    public bool NextBool() => (NextState() & 0x80000000u) != 0;
    public float NextFloat() => BitConverter.Int32BitsToSingle(0x3f800000 | (int)(NextState() >> 9)) - 1f;
    public float NextFloat(float min, float max) => NextFloat() * (max - min) + min;
}

public static class math
{
    public const float PI = 3.14159265f;
    public static bool all(bool4 b) => b.x && b.y && b.z && b.w;
    public static bool any(bool2 b) => b.x || b.y;
    public static bool any(bool4 b) => b.x || b.y || b.z || b.w;
    public static bool isfinite(float x) => float.IsFinite(x);
    public static float abs(float x) => M.Abs(x);
    public static float acos(float x) => M.Acos(x);
    public static float cos(float x) => M.Cos(x);
    public static float sin(float x) => M.Sin(x);
    public static float ceil(float x) => M.Ceiling(x);
    public static float floor(float x) => M.Floor(x);
    public static float degrees(float x) => x * (180f / PI);
    public static float radians(float x) => x * (PI / 180f);
    public static float log(float x) => M.Log(x);
    public static float pow(float x, float y) => M.Pow(x, y);
    public static float sqrt(float x) => M.Sqrt(x);
    public static float saturate(float x) => clamp(x, 0f, 1f);
    public static float max(float a, float b) => a > b ? a : b;
    public static float min(float a, float b) => a < b ? a : b;
    public static int max(int a, int b) => a > b ? a : b;
    public static int min(int a, int b) => a < b ? a : b;
    public static int2 max(int2 a, int2 b) => new(max(a.x, b.x), max(a.y, b.y));
    public static int2 min(int2 a, int2 b) => new(min(a.x, b.x), min(a.y, b.y));
    public static float clamp(float x, float a, float b) => max(a, min(b, x));
    public static int clamp(int x, int a, int b) => max(a, min(b, x));
    public static float3 lerp(float3 a, float3 b, float t) => a + (b - a) * t;
    public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
    public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static float3 cross(float3 a, float3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float lengthsq(float2 v) => dot(v, v);
    public static float lengthsq(float3 v) => dot(v, v);
    public static float length(float2 v) => M.Sqrt(dot(v, v));
    public static float length(float3 v) => M.Sqrt(dot(v, v));
    public static float distancesq(float2 a, float2 b) => lengthsq(b - a);
    public static float distancesq(float3 a, float3 b) => lengthsq(b - a);
    public static float distance(float2 a, float2 b) => length(b - a);
    public static float2 normalize(float2 v) => v / length(v);
    public static float3 normalize(float3 v) => v / length(v);
    public static float2 normalizesafe(float2 v, float2 defaultvalue = default) { float l = dot(v, v); return l > 1.17549435e-38f ? v / M.Sqrt(l) : defaultvalue; }
    public static float3 normalizesafe(float3 v, float3 defaultvalue = default) { float l = dot(v, v); return l > 1.17549435e-38f ? v / M.Sqrt(l) : defaultvalue; }
    public static float4 mul(float4x4 m, float4 v) => m.c0 * v.x + m.c1 * v.y + m.c2 * v.z + m.c3 * v.w;
    public static quaternion mul(quaternion a, quaternion b)
    {
        float3 u = a.value.xyz, v = b.value.xyz;
        return new(new float4(a.value.w * v + b.value.w * u + cross(u, v), a.value.w * b.value.w - dot(u, v)));
    }
    public static float3 rotate(quaternion q, float3 v) { float3 u = q.value.xyz, t = 2f * cross(u, v); return v + q.value.w * t + cross(u, t); }

    /// Gauss-Jordan with partial pivoting; a singular matrix gives NaN/inf entries, as Unity does, and never throws.
    public static float4x4 inverse(float4x4 m)
    {
        // Row reduction rounds differently from Unity's cofactor formula, so results may differ in
        // the last bits.
        var a = new float[4, 8];
        for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) a[r, c] = m[c][r]; a[r, 4 + r] = 1; }
        for (int c = 0; c < 4; c++)
        {
            int p = c;
            for (int r = c + 1; r < 4; r++) if (M.Abs(a[r, c]) > M.Abs(a[p, c])) p = r;
            for (int k = 0; k < 8; k++) (a[c, k], a[p, k]) = (a[p, k], a[c, k]);
            float d = a[c, c];
            for (int k = 0; k < 8; k++) a[c, k] /= d;
            for (int r = 0; r < 4; r++)
                if (r != c) { float f = a[r, c]; for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k]; }
        }
        float4 Col(int c) => new(a[0, 4 + c], a[1, 4 + c], a[2, 4 + c], a[3, 4 + c]);
        return new(Col(0), Col(1), Col(2), Col(3));
    }
}
