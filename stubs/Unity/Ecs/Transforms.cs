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
    public float3 Forward => math.normalize(Value.c2.xyz);
}
