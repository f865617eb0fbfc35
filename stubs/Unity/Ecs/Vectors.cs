// Stand-in for Unity.Mathematics vector types: component-wise operators, swizzles, conversions.
using System;

namespace Unity.Mathematics;

public struct float2 : IEquatable<float2>
{
    public float x, y;
    public static readonly float2 zero;
    public float2(float x, float y) { this.x = x; this.y = y; }
    public float2(float v) { x = v; y = v; }
    public static implicit operator float2(float v) => new(v);
    public static implicit operator float2(int2 v) => new(v.x, v.y);
    public static float2 operator +(float2 a, float2 b) => new(a.x + b.x, a.y + b.y);
    public static float2 operator -(float2 a, float2 b) => new(a.x - b.x, a.y - b.y);
    public static float2 operator *(float2 a, float2 b) => new(a.x * b.x, a.y * b.y);
    public static float2 operator /(float2 a, float2 b) => new(a.x / b.x, a.y / b.y);
    public static float2 operator -(float2 a) => new(-a.x, -a.y);
    public static bool2 operator ==(float2 a, float2 b) => new(a.x == b.x, a.y == b.y);
    public static bool2 operator !=(float2 a, float2 b) => new(a.x != b.x, a.y != b.y);
    /// <summary>
    /// float.Equals makes a NaN component equal to NaN here, so float2(NaN, 0) equals itself,
    /// whereas Unity.Mathematics compares components with == and reports it unequal; float3 and
    /// float4 Equals differ the same way.
    /// </summary>
    public bool Equals(float2 o) => x.Equals(o.x) && y.Equals(o.y);
    public override bool Equals(object o) => o is float2 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    /// <summary>
    /// Prints without the f suffix that Unity.Mathematics puts after each component, so this gives
    /// float2(1, 2) where Unity gives float2(1f, 2f); float3 and float4 differ the same way.
    /// </summary>
    public override string ToString() => $"float2({x}, {y})";
}
public struct float3 : IEquatable<float3>
{
    public float x, y, z;
    public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public float3(float v) { x = v; y = v; z = v; }
    public static implicit operator float3(float v) => new(v);
    public static float3 operator +(float3 a, float3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static float3 operator -(float3 a, float3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static float3 operator *(float3 a, float3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static float3 operator /(float3 a, float3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);
    public static float3 operator -(float3 a) => new(-a.x, -a.y, -a.z);
    public float2 xz { readonly get => new(x, z); set { x = value.x; z = value.y; } }
    public bool Equals(float3 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z);
    public override bool Equals(object o) => o is float3 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => $"float3({x}, {y}, {z})";
}
public struct float4 : IEquatable<float4>
{
    public float x, y, z, w;
    public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public float4(float v) { x = v; y = v; z = v; w = v; }
    public float4(float2 xy, float2 zw) : this(xy.x, xy.y, zw.x, zw.y) { }
    public float4(float3 xyz, float w) : this(xyz.x, xyz.y, xyz.z, w) { }
    public static implicit operator float4(float v) => new(v);
    public static float4 operator +(float4 a, float4 b) => new(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
    public static float4 operator *(float4 a, float4 b) => new(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);
    public static bool4 operator ==(float4 a, float4 b) => new(a.x == b.x, a.y == b.y, a.z == b.z, a.w == b.w);
    public static bool4 operator !=(float4 a, float4 b) => new(a.x != b.x, a.y != b.y, a.z != b.z, a.w != b.w);
    /// <summary>
    /// Any index other than 0, 1 or 2, including negatives and 4 and above, reads or writes w here,
    /// while Unity.Mathematics throws for an index outside 0..3 when collection checks are on.
    /// </summary>
    public float this[int i] { get => i switch { 0 => x, 1 => y, 2 => z, _ => w }; set { if (i == 0) x = value; else if (i == 1) y = value; else if (i == 2) z = value; else w = value; } }
    public float2 xy { readonly get => new(x, y); set { x = value.x; y = value.y; } }
    public float2 xz { readonly get => new(x, z); set { x = value.x; z = value.y; } }
    public float2 xw => new(x, w);
    public float2 zy => new(z, y);
    public float2 zw { readonly get => new(z, w); set { z = value.x; w = value.y; } }
    public float3 xyz { readonly get => new(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
    public bool Equals(float4 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
    public override bool Equals(object o) => o is float4 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    public override string ToString() => $"float4({x}, {y}, {z}, {w})";
}
public struct int2 : IEquatable<int2>
{
    public int x, y;
    public static readonly int2 zero;
    public int2(int x, int y) { this.x = x; this.y = y; }
    public int2(int v) { x = v; y = v; }
    public static implicit operator int2(int v) => new(v);
    public static int2 operator +(int2 a, int2 b) => new(a.x + b.x, a.y + b.y);
    public static int2 operator -(int2 a, int2 b) => new(a.x - b.x, a.y - b.y);
    public static int2 operator /(int2 a, int2 b) => new(a.x / b.x, a.y / b.y);
    public bool Equals(int2 o) => x.Equals(o.x) && y.Equals(o.y);
    public override bool Equals(object o) => o is int2 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"int2({x}, {y})";
}
public struct int4 : IEquatable<int4>
{
    public int x, y, z, w;
    public int4(int x, int y, int z, int w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public bool Equals(int4 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
    public override bool Equals(object o) => o is int4 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    public override string ToString() => $"int4({x}, {y}, {z}, {w})";
}
public struct bool2 : IEquatable<bool2>
{
    public bool x, y;
    public bool2(bool x, bool y) { this.x = x; this.y = y; }
    public bool Equals(bool2 o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is bool2 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
}
public struct bool4 : IEquatable<bool4>
{
    public bool x, y, z, w;
    public bool4(bool x, bool y, bool z, bool w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public bool Equals(bool4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
    public override bool Equals(object o) => o is bool4 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);
}
