// Stand-in for Unity.Transforms: position, rotation, parent and the local-to-world matrix components.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms;

public struct Translation : IComponentData { public float3 Value; }
public struct Rotation : IComponentData { public quaternion Value; }
public struct Parent : IComponentData { public Entity Value; }
public struct LocalToWorld : IComponentData
{
    public float4x4 Value;
    public float3 Position => Value.c3.xyz;
    public float3 Forward => math.normalize(Value.c2.xyz);
    public float3 Right => math.normalize(Value.c0.xyz);
    public float3 Up => math.normalize(Value.c1.xyz);
}
