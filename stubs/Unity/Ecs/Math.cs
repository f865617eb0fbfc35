// Stand-in for Unity.Mathematics math, matrices, quaternion and Random: plain float arithmetic, xorshift random.
#pragma warning disable CS8981
using System;
using M = System.MathF;

namespace Unity.Mathematics;

public struct float2x4
{
    public float2 c0, c1, c2, c3;
    public float2x4(float2 c0, float2 c1, float2 c2, float2 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }
    public float2 this[int i]
    {
        get => i switch { 0 => c0, 1 => c1, 2 => c2, _ => c3 };
        set { if (i == 0) c0 = value; else if (i == 1) c1 = value; else if (i == 2) c2 = value; else c3 = value; }
    }
}

public struct float4x4
{
    public float4 c0, c1, c2, c3;
    public static readonly float4x4 identity = new(new float4(1, 0, 0, 0), new float4(0, 1, 0, 0), new float4(0, 0, 1, 0), new float4(0, 0, 0, 1));
    public static readonly float4x4 zero;
    public float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }
    public float4x4(quaternion rotation, float3 translation) : this(rotation, translation, 1f) { }
    float4x4(quaternion q, float3 t, float3 s)
        : this(new float4(math.rotate(q, new float3(s.x, 0, 0)), 0), new float4(math.rotate(q, new float3(0, s.y, 0)), 0),
               new float4(math.rotate(q, new float3(0, 0, s.z)), 0), new float4(t, 1)) { }
    public static float4x4 TRS(float3 translation, quaternion rotation, float3 scale) => new(rotation, translation, scale);
    public float4 this[int i] => i switch { 0 => c0, 1 => c1, 2 => c2, _ => c3 };
}

public struct quaternion
{
    public float4 value;
    public static readonly quaternion identity = new(0, 0, 0, 1);
    public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
    public quaternion(float4 value) { this.value = value; }
    public static quaternion AxisAngle(float3 axis, float angle) => new(new float4(math.normalize(axis) * M.Sin(angle * 0.5f), M.Cos(angle * 0.5f)));
    public static quaternion RotateY(float angle) => AxisAngle(new float3(0, 1, 0), angle);
    /// Unity's default order ZXY: rotate around z, then x, then y (radians).
    public static quaternion Euler(float x, float y, float z) =>
        math.mul(AxisAngle(new float3(0, 1, 0), y), math.mul(AxisAngle(new float3(1, 0, 0), x), AxisAngle(new float3(0, 0, 1), z)));
    public static quaternion Euler(float3 xyz) => Euler(xyz.x, xyz.y, xyz.z);
}

public struct Random
{
    public uint state;
    /// Unity rejects seed 0; here it is replaced by a fixed non-zero state.
    public Random(uint seed) { state = seed == 0 ? 0x6E624EB7u : seed; NextState(); }
    public void InitState(uint seed = 0x6E624EB7u) => this = new Random(seed);
    uint NextState() { uint t = state; state ^= state << 13; state ^= state >> 17; state ^= state << 5; return t; }
    public uint NextUInt() => NextState() - 1u;
    public bool NextBool() => (NextState() & 0x80000000u) != 0;
    public int NextInt() => (int)NextState() ^ int.MinValue;
    public int NextInt(int max) => (int)((ulong)NextState() * (uint)max >> 32);
    public int NextInt(int min, int max) => min + (int)((ulong)NextState() * (uint)(max - min) >> 32);
    public float NextFloat() => BitConverter.Int32BitsToSingle(0x3f800000 | (int)(NextState() >> 9)) - 1f;
    public float NextFloat(float max) => NextFloat() * max;
    public float NextFloat(float min, float max) => NextFloat() * (max - min) + min;
    public float2 NextFloat2() => new(NextFloat(), NextFloat());
    public float2 NextFloat2(float2 min, float2 max) => NextFloat2() * (max - min) + min;
    public float2 NextFloat2Direction() { float a = NextFloat() * 2f * math.PI; return new(M.Cos(a), M.Sin(a)); }
    public float3 NextFloat3() => new(NextFloat(), NextFloat(), NextFloat());
}

public static class math
{
    public const float PI = 3.14159265f;
    public const float EPSILON = 1.1920929e-7f;
    public static bool all(bool2 b) => b.x && b.y;
    public static bool all(bool3 b) => b.x && b.y && b.z;
    public static bool all(bool4 b) => b.x && b.y && b.z && b.w;
    public static bool any(bool2 b) => b.x || b.y;
    public static bool any(bool3 b) => b.x || b.y || b.z;
    public static bool any(bool4 b) => b.x || b.y || b.z || b.w;
    public static bool isfinite(float x) => float.IsFinite(x);
    public static bool isnan(float x) => float.IsNaN(x);
    public static float abs(float x) => M.Abs(x);
    public static int abs(int x) => Math.Abs(x);
    public static float2 abs(float2 v) => new(M.Abs(v.x), M.Abs(v.y));
    public static float3 abs(float3 v) => new(M.Abs(v.x), M.Abs(v.y), M.Abs(v.z));
    public static float sign(float x) => M.Sign(x);
    public static float acos(float x) => M.Acos(x);
    public static float asin(float x) => M.Asin(x);
    public static float atan(float x) => M.Atan(x);
    public static float atan2(float y, float x) => M.Atan2(y, x);
    public static float cos(float x) => M.Cos(x);
    public static float sin(float x) => M.Sin(x);
    public static float tan(float x) => M.Tan(x);
    public static float ceil(float x) => M.Ceiling(x);
    public static float floor(float x) => M.Floor(x);
    public static float round(float x) => M.Round(x);
    public static float2 ceil(float2 v) => new(M.Ceiling(v.x), M.Ceiling(v.y));
    public static float2 floor(float2 v) => new(M.Floor(v.x), M.Floor(v.y));
    public static float2 round(float2 v) => new(M.Round(v.x), M.Round(v.y));
    public static float3 floor(float3 v) => new(M.Floor(v.x), M.Floor(v.y), M.Floor(v.z));
    public static float frac(float x) => x - M.Floor(x);
    public static float degrees(float x) => x * (180f / PI);
    public static float radians(float x) => x * (PI / 180f);
    public static float log(float x) => M.Log(x);
    public static float exp(float x) => M.Exp(x);
    public static float pow(float x, float y) => M.Pow(x, y);
    public static float sqrt(float x) => M.Sqrt(x);
    public static float rsqrt(float x) => 1f / M.Sqrt(x);
    public static float saturate(float x) => clamp(x, 0f, 1f);
    public static float max(float a, float b) => a > b ? a : b;
    public static float min(float a, float b) => a < b ? a : b;
    public static int max(int a, int b) => a > b ? a : b;
    public static int min(int a, int b) => a < b ? a : b;
    public static float2 max(float2 a, float2 b) => new(max(a.x, b.x), max(a.y, b.y));
    public static float2 min(float2 a, float2 b) => new(min(a.x, b.x), min(a.y, b.y));
    public static float3 max(float3 a, float3 b) => new(max(a.x, b.x), max(a.y, b.y), max(a.z, b.z));
    public static float3 min(float3 a, float3 b) => new(min(a.x, b.x), min(a.y, b.y), min(a.z, b.z));
    public static int2 max(int2 a, int2 b) => new(max(a.x, b.x), max(a.y, b.y));
    public static int2 min(int2 a, int2 b) => new(min(a.x, b.x), min(a.y, b.y));
    public static float clamp(float x, float a, float b) => max(a, min(b, x));
    public static int clamp(int x, int a, int b) => max(a, min(b, x));
    public static float2 clamp(float2 x, float2 a, float2 b) => max(a, min(b, x));
    public static int2 clamp(int2 x, int2 a, int2 b) => max(a, min(b, x));
    public static float lerp(float a, float b, float t) => a + (b - a) * t;
    public static float2 lerp(float2 a, float2 b, float t) => a + (b - a) * t;
    public static float3 lerp(float3 a, float3 b, float t) => a + (b - a) * t;
    public static float cmax(float2 v) => max(v.x, v.y);
    public static float cmin(float2 v) => min(v.x, v.y);
    public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
    public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static float dot(float4 a, float4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    public static float3 cross(float3 a, float3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float lengthsq(float2 v) => dot(v, v);
    public static float lengthsq(float3 v) => dot(v, v);
    public static float length(float2 v) => M.Sqrt(dot(v, v));
    public static float length(float3 v) => M.Sqrt(dot(v, v));
    public static float distancesq(float2 a, float2 b) => lengthsq(b - a);
    public static float distancesq(float3 a, float3 b) => lengthsq(b - a);
    public static float distance(float2 a, float2 b) => length(b - a);
    public static float distance(float3 a, float3 b) => length(b - a);
    public static float2 normalize(float2 v) => v / length(v);
    public static float3 normalize(float3 v) => v / length(v);
    public static float2 normalizesafe(float2 v, float2 defaultvalue = default) { float l = dot(v, v); return l > 1.17549435e-38f ? v / M.Sqrt(l) : defaultvalue; }
    public static float3 normalizesafe(float3 v, float3 defaultvalue = default) { float l = dot(v, v); return l > 1.17549435e-38f ? v / M.Sqrt(l) : defaultvalue; }
    public static float4 mul(float4x4 m, float4 v) => m.c0 * v.x + m.c1 * v.y + m.c2 * v.z + m.c3 * v.w;
    public static float4x4 mul(float4x4 a, float4x4 b) => new(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3));
    public static quaternion mul(quaternion a, quaternion b)
    {
        float3 u = a.value.xyz, v = b.value.xyz;
        return new(new float4(a.value.w * v + b.value.w * u + cross(u, v), a.value.w * b.value.w - dot(u, v)));
    }
    public static float3 rotate(quaternion q, float3 v) { float3 u = q.value.xyz, t = 2f * cross(u, v); return v + q.value.w * t + cross(u, t); }
    public static float3 mul(quaternion q, float3 v) => rotate(q, v);
    public static float3 forward(quaternion q) => rotate(q, new float3(0, 0, 1));

    /// Gauss-Jordan with partial pivoting; a singular matrix gives NaN/inf entries, as Unity does, and never throws.
    public static float4x4 inverse(float4x4 m)
    {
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
