// Stand-in for the game's path-request pass: agents that asked for a path this frame get a PathRequest on their side's queue.
using Components;
using Components.NativeContainerTrackers;
using Components.RawComponents;
using Systems;
using Systems.ComponentSystemGroups;
using Systems.UnitDirectControl;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using Utility.NativeContainers;
using static Components.Navigation;

namespace Game;

[UpdateInGroup(typeof(PathFindingGroup))]
[UpdateAfter(typeof(UnitControlMoveSystem))]
[UpdateBefore(typeof(PathFindingSystem))]
public class NavigationRequestSystem : SystemBaseSimulation
{
    EntityQuery _agents;

    protected override void OnCreateSimulation() =>
        _agents = GetEntityQuery(new EntityQueryDesc
        {
            All = new[] { ComponentType.ReadOnly<AgentStatus>(), ComponentType.ReadOnly<AgentTarget>(), ComponentType.ReadOnly<Translation>() },
            None = new[] { ComponentType.ReadOnly<Dead>() }
        });

    /// Requests made earlier in this frame (the fight systems run before this group) are queued;
    /// host orders stamp the previous frame and queue themselves.
    protected override void OnUpdateSimulation()
    {
        var em = EntityManager;
        int frame = UnityEngine.Time.frameCount;
        NativeQueue<PathRequest> friendly = default, enemy = default;
        SharedNativeQueue<PathRequest>.Get<PathRequestQueue>(default, ref friendly);
        SharedNativeQueue<PathRequest>.Get<PathRequestQueueEnemy>(default, ref enemy);
        using var entities = _agents.ToEntityArray(Allocator.Temp);
        foreach (var e in entities)
        {
            var status = em.GetComponentData<AgentStatus>(e);
            if (!status.RequestInProgress || status.RequestFrame != frame) continue;
            var queue = em.HasComponent<Enemy>(e) ? enemy : friendly;
            if (!queue.IsCreated) continue;
            queue.Enqueue(new PathRequest
            {
                agent = e, from = em.GetComponentData<Translation>(e).Value.xz,
                to = em.GetComponentData<AgentTarget>(e).RequestPosition, requestFrame = frame
            });
        }
    }
}
