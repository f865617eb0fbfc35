// Stand-in for the game's math helpers: arcs, obstacle boxes, rectangles, A* estimate, armour matrix index, random points.
using System;
using Components;
using Unity.Mathematics;
using Random = Unity.Mathematics.Random;
using Unity.Transforms;
using static Utility.EnumsStorage;

namespace Utility;

public static class UtilityMethods
{
    /// Gravity (negative) and launch vy of an arc from startY over peakY to endY in `time` seconds.
    public static void CalculateGravityAndYVelocity(ref float gravity, ref float yVelocity, float startY, float endY, float peakY, float time)
    {
        float up = MathF.Sqrt(2f * MathF.Max(0f, peakY - startY)), down = MathF.Sqrt(2f * MathF.Max(0f, peakY - endY));
        float s = (up + down) / time;
        gravity = -s * s;
        yVelocity = up * s;
    }

    public static bool IntersectFrustum(ProjectileObstacleBase obstacle, LocalToWorld localToWorld, float3 from, float3 to, ref float3 hitPoint, out float3 hitNormal)
    {
        hitNormal = default;
        return IntersectFrustum(obstacle, localToWorld, from, to, ref hitPoint, ref hitNormal, false, 1f);
    }

    /// Segment from→to against the obstacle's box: local [-0.5,0.5]³ times boxScale under LocalToWorld.
    /// On a hit writes the entry point and face normal (world); with ignoreStartInside a segment
    /// starting inside the box does not count.
    public static bool IntersectFrustum(ProjectileObstacleBase obstacle, LocalToWorld localToWorld, float3 from, float3 to,
        ref float3 hitPoint, ref float3 hitNormal, bool ignoreStartInside, float boxScale)
    {
        if (!obstacle.enabled) return false;
        float4x4 inv = math.inverse(localToWorld.Value);
        float3 la = math.mul(inv, new float4(from, 1f)).xyz, lb = math.mul(inv, new float4(to, 1f)).xyz;
        float[] a = { la.x, la.y, la.z }, d = { lb.x - la.x, lb.y - la.y, lb.z - la.z };
        float h = 0.5f * boxScale, tMin = 0f, tMax = 1f, sign = 0f;
        int axis = -1;
        for (int i = 0; i < 3; i++)
        {
            if (!float.IsFinite(a[i]) || !float.IsFinite(d[i])) return false;
            if (MathF.Abs(d[i]) < 1e-9f)
            {
                if (a[i] < -h || a[i] > h) return false;
                continue;
            }
            float t1 = (-h - a[i]) / d[i], t2 = (h - a[i]) / d[i], s = -1f;
            if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
            if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
            tMax = MathF.Min(tMax, t2);
            if (tMin > tMax) return false;
        }
        if (axis < 0)
        {
            if (ignoreStartInside) return false;
            hitPoint = from;
            hitNormal = -math.normalizesafe(to - from);
            return true;
        }
        hitPoint = math.lerp(from, to, tMin);
        var n = new float4(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f, 0f);
        hitNormal = math.normalizesafe(math.mul(localToWorld.Value, n).xyz);
        return true;
    }

    /// A* estimate between two grid points: 10 per unit of straight distance (one hop costs 10).
    public static float HeuristicValue(int2 a, int2 b)
    {
        float dx = a.x - b.x, dy = a.y - b.y;
        return 10f * MathF.Sqrt(dx * dx + dy * dy);
    }

    /// rect = (minX, minZ, maxX, maxZ).
    public static float2 ClosestPointOnRect(float4 rect, float2 point) =>
        new(MathF.Max(rect.x, MathF.Min(rect.z, point.x)), MathF.Max(rect.y, MathF.Min(rect.w, point.y)));

    public static bool CircleIntersectRect(float4 rect, float2 circle, float circleRadius) =>
        math.distancesq(circle, ClosestPointOnRect(rect, circle)) <= circleRadius * circleRadius;

    /// Row-major armour × weapon: armour * (number of weapon types) + weapon.
    public static int GetArmorWeaponMatrixIndex<TWeapon>(ArmorType armor, TWeapon weapon) where TWeapon : struct, Enum =>
        (int)armor * Enum.GetValues<TWeapon>().Length + Convert.ToInt32(weapon);

    /// Uniform point in a disc of the given radius around the origin.
    public static float2 GetRandomInCircle(ref Random random, float radius)
    {
        float angle = random.NextFloat(0f, 2f * MathF.PI), r = radius * MathF.Sqrt(random.NextFloat());
        return new(MathF.Cos(angle) * r, MathF.Sin(angle) * r);
    }

    public static bool IsAllBitSet(GlobalMapCellFlags value, GlobalMapCellFlags flags) => (value & flags) == flags;
}

public static class Extensions
{
    public static float3 ToF3(this float2 v) => new(v.x, 0f, v.y);
}
