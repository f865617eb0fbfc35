// Stand-in for the game's simulation systems: vanilla path answers, movement, collision shoves, projectile flight, input and cursor; the rest are placeholders that keep the update order.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Components;
using Components.NativeContainerTrackers;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Systems.ComponentSystemGroups;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility.NativeContainers;
using static Components.Navigation;

namespace Systems
{
    /// Vanilla path answers: every queued request whose agent still waits for it gets a straight path
    /// (same area) or an invalid answer. _lastUniqueRequestId holds the next id to give.
    [UpdateInGroup(typeof(PathFindingGroup))]
    public class PathFindingSystem : SystemBaseSimulation
    {
        public static int UpdateCount, LastFrame;
        NativeArray<int> _lastUniqueRequestId;
        Navigation _nav;

        protected override void OnCreateSimulation()
        {
            _lastUniqueRequestId = new NativeArray<int>(1, Allocator.Persistent);
            _nav = Navigation.Initialize(this);
            RequireSingletonForUpdate<GlobalMapFriendlySingleton>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdateSimulation()
        {
            UpdateCount++;
            LastFrame = UnityEngine.Time.frameCount;
            var queue = default(NativeQueue<PathRequest>);
            SharedNativeQueue<PathRequest>.Get<PathRequestQueue>(default, ref queue);
            Answer(queue, SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this));
            SharedNativeQueue<PathRequest>.Get<PathRequestQueueEnemy>(default, ref queue);
            Answer(queue, SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapEnemySingleton>(this));
        }

        void Answer(NativeQueue<PathRequest> queue, GlobalMap map)
        {
            if (!queue.IsCreated) return;
            var em = EntityManager;
            while (queue.TryDequeue(out var r))
            {
                if (!em.Exists(r.agent) || !em.HasComponent<AgentStatus>(r.agent) || em.HasComponent<Dead>(r.agent)) continue;
                var status = em.GetComponentData<AgentStatus>(r.agent);
                if (status.RequestFrame != r.requestFrame) continue;
                var target = em.GetComponentData<AgentTarget>(r.agent);
                int from = map.GetRegionIdByPosition(r.from), to = map.GetRegionIdByPosition(r.to);
                if (from > 0 && to > 0 && map.GetAreaIdByRegion(from) == map.GetAreaIdByRegion(to))
                {
                    var cache = em.GetComponentData<AgentCache>(r.agent);
                    _nav.PathReady(_lastUniqueRequestId[0]++, r.to, ref target, ref status, ref cache);
                    em.SetComponentData(r.agent, cache);
                }
                else _nav.PathInvalid(r.to, ref target, ref status);
                em.SetComponentData(r.agent, target);
                em.SetComponentData(r.agent, status);
            }
        }

        protected override void OnDestroy()
        {
            if (_lastUniqueRequestId.IsCreated) _lastUniqueRequestId.Dispose();
        }
    }

    /// Walks agents with a found path to the path target at AgentBase speed, along the force of the
    /// flow field their path id keys in the region they stand in (straight where it gives none);
    /// other units keep walking by MoveHeading.lastHeading while MoveHeading.speed > 0.
    [UpdateInGroup(typeof(PathFindingGroup))]
    [UpdateAfter(typeof(PathFindingSystem))]
    public class MoveSystem : SystemBaseSimulation
    {
        EntityQuery _movers;

        protected override void OnCreateSimulation() =>
            _movers = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadWrite<Translation>(), ComponentType.ReadWrite<MoveHeading>() },
                None = new[] { ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<DelayedDestroy>() }
            });

        protected override void OnUpdateSimulation()
        {
            var em = EntityManager;
            float dt = Time.DeltaTime;
            var nav = Navigation.Initialize(this);
            using var entities = _movers.ToEntityArray(Allocator.Temp);
            foreach (var e in entities)
            {
                var pos = em.GetComponentData<Translation>(e);
                var heading = em.GetComponentData<MoveHeading>(e);
                if (em.HasComponent<AgentStatus>(e))
                {
                    var status = em.GetComponentData<AgentStatus>(e);
                    if (status.CurrentStatus == Utility.EnumsStorage.PathRequestStatus.TargetFound)
                    {
                        var target = em.GetComponentData<AgentTarget>(e);
                        float2 to = target.TargetPosition - pos.Value.xz;
                        float dist = math.length(to);
                        float speed = em.HasComponent<AgentBase>(e) ? em.GetComponentData<AgentBase>(e).GetData().speed : 0f;
                        if (dist <= speed * dt)
                        {
                            pos.Value.xz = target.TargetPosition;
                            nav.ForceStop(ref target, ref status);
                            em.SetComponentData(e, target);
                            em.SetComponentData(e, status);
                            heading.speed = 0f;
                            heading.lastHeading = float2.zero;
                        }
                        else
                        {
                            float2 force = FieldForce(em.HasComponent<Enemy>(e), status.PathId, pos.Value.xz);
                            heading.speed = speed;
                            heading.lastHeading = (force.Equals(float2.zero) ? to / dist : force) * speed;
                        }
                        em.SetComponentData(e, heading);
                    }
                }
                if (heading.speed > 0f) pos.Value.xz += heading.lastHeading * dt;
                em.SetComponentData(e, pos);
            }
        }

        float2 FieldForce(bool enemy, int pathId, float2 p)
        {
            var map = enemy ? SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapEnemySingleton>(this)
                : SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this);
            int region = map.GetRegionIdByPosition(p);
            if (!map.RequestKeyToFlowFieldKey.TryGetValue(new PathKey { regionId = region, uniqueRequestId = pathId }, out var key)
                || !map.RegionFields.TryGetField(key, out var field) || !map.Regions.TryGetValue(region, out var r)) return float2.zero;
            var c = new int2((int)math.floor(p.x / map.CellSize), (int)math.floor(p.y / map.CellSize)) + map.PlayableMapRealSizeHalf - r.minBounds;
            return field.GetForce(c.y * r.RegionWidth + c.x);
        }
    }

    /// The game's collision pass: host-queued shoves snap units this frame.
    [UpdateInGroup(typeof(PhysicsSystemsGroup))]
    public class UnitCollisionSystem : SystemBaseSimulation
    {
        static readonly List<(Entity e, float2 delta)> _shoves = new();

        public static void Shove(Entity e, float2 delta) => _shoves.Add((e, delta));

        /// Shoves left from an earlier world do not carry over.
        protected override void OnCreateSimulation() => _shoves.Clear();

        protected override void OnUpdateSimulation()
        {
            var em = EntityManager;
            foreach (var (e, delta) in _shoves)
            {
                if (!em.Exists(e) || !em.HasComponent<Translation>(e)) continue;
                var t = em.GetComponentData<Translation>(e);
                t.Value.xz += delta;
                em.SetComponentData(e, t);
            }
            _shoves.Clear();
        }
    }

    /// Map clicks: the game asks the UI event system first and ignores the map while the pointer is over UI.
    [UpdateInGroup(typeof(PhysicsSystemsGroup))]
    [UpdateAfter(typeof(UnitCollisionSystem))]
    public class ObjectSelectionSystem : SystemBaseSimulation
    {
        public static bool PointerOverUi;

        protected override void OnUpdateSimulation()
        {
            var events = UnityEngine.EventSystems.EventSystem.current;
            PointerOverUi = events != null && events.IsPointerOverGameObject();
        }
    }

    [UpdateInGroup(typeof(PathFindingGroup))]
    [UpdateAfter(typeof(MoveSystem))]
    public class BuildingPlacementSystem : SystemBaseSimulation { }

    /// Battle cursor: confined and hidden (the plug-in's prefix skips this while its window is open).
    public class GameCursorSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.Confined;
            UnityEngine.Cursor.visible = false;
        }
    }
}

namespace Systems.InputSystems
{
    /// Camera zoom from the mouse wheel.
    public class PlayerInputSystem : SystemBase
    {
        public static float Zoom = 20f;

        protected override void OnUpdate() => UpdateZoom();

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateZoom() => Zoom = math.clamp(Zoom - UnityEngine.Input.mouseScrollDelta.y, 5f, 60f);
    }
}

namespace Systems.FightSystems
{
    /// Vanilla target search; here it only records that it ran (the plug-in's prefix skips it when its AI is on).
    [UpdateInGroup(typeof(FightGroup))]
    public class AttackSearchSystem : SystemBaseSimulation
    {
        public static int UpdateCount, LastFrame;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdateSimulation()
        {
            UpdateCount++;
            LastFrame = UnityEngine.Time.frameCount;
        }
    }

    [UpdateInGroup(typeof(FightGroup))]
    [UpdateAfter(typeof(AttackSearchSystem))]
    public class DealMeleeDamageSystem : SystemBaseSimulation { }

    [UpdateInGroup(typeof(FightGroup))]
    [UpdateAfter(typeof(DealMeleeDamageSystem))]
    public class DealRangeAttackSystem : SystemBaseSimulation { }

    /// Flies projectiles a step (position first, then gravity on the velocity); one that comes down to the ground is destroyed.
    [UpdateInGroup(typeof(FightGroup))]
    [UpdateAfter(typeof(DealRangeAttackSystem))]
    public class ProjectileTrackSystem : SystemBaseSimulation
    {
        EntityQuery _flying;

        protected override void OnCreateSimulation() => _flying = GetEntityQuery(new EntityQueryDesc
        {
            All = new[] { ComponentType.ReadWrite<ProjectileFlyData>(), ComponentType.ReadWrite<Translation>() },
            None = new[] { ComponentType.ReadOnly<DelayedDestroy>() }
        });

        protected override void OnUpdateSimulation()
        {
            var em = EntityManager;
            float dt = Time.DeltaTime;
            using var entities = _flying.ToEntityArray(Allocator.Temp);
            foreach (var e in entities)
            {
                var fly = em.GetComponentData<ProjectileFlyData>(e);
                var t = em.GetComponentData<Translation>(e);
                t.Value += fly.velocity * dt;
                fly.velocity.y += fly.gravity * dt;
                em.SetComponentData(e, t);
                em.SetComponentData(e, fly);
                if (t.Value.y <= 0f) em.AddComponent<DelayedDestroy>(e);
            }
        }
    }
}

namespace Systems.UnitDirectControl
{
    [UpdateInGroup(typeof(PathFindingGroup))]
    [UpdateBefore(typeof(PathFindingSystem))]
    public class UnitControlMoveSystem : SystemBaseSimulation { }

    [UpdateInGroup(typeof(FightGroup))]
    [UpdateAfter(typeof(FightSystems.AttackSearchSystem))]
    public class UnitControlRangeAttackSystem : SystemBaseSimulation { }
}
