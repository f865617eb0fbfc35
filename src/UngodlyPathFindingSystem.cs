/*
 * Answers queued path requests for friendly and enemy agents by planning a route across map
 * regions and building per-region flow fields for agents to follow. Each update, CountJob splits a
 * per-frame build budget between the two queues, then RunSide schedules the friendly side and,
 * chained after it, the enemy side; each side is an optional PrepJob and GatherJob pair followed
 * by one single-threaded SideJob. SideJob reuses an existing id when the same start region and
 * target cell were already solved, and otherwise runs an A* search over linked regions and a
 * Dijkstra-style cost fill inside each region on the chain. Request ids come from one counter
 * shared by both sides, read from PathFindingSystem when it can be reached. Every CleanupInterval
 * frames, live path ids and agent positions are gathered so SideJob can drop map entries of ids no
 * agent holds and recount per-region load for congestion costs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using HarmonyLib;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.NativeContainers;

#pragma warning disable CS0618

namespace UngodlyDNO
{
    /// <summary>
    /// DisableAutoCreation means the system runs only once it is added to a world explicitly; the
    /// ordering attributes place its jobs after PathFindingSystem and before MoveSystem within the
    /// path-finding group.
    /// </summary>
    [DisableAutoCreation]
    [UpdateInGroup(typeof(Systems.ComponentSystemGroups.PathFindingGroup))]
    [UpdateAfter(typeof(Systems.PathFindingSystem))]
    [UpdateBefore(typeof(Systems.MoveSystem))]
    public class UngodlyPathFindingSystem : Systems.SystemBaseSimulation
    {
        /// <summary>
        /// Friendly agents are every entity with AgentStatus but no Enemy component; _queryEnemy
        /// takes those with Enemy, so the two queries never overlap.
        /// </summary>
        private EntityQuery _query;
        private EntityQuery _queryEnemy;
        /// <summary>
        /// Refreshed by _nav.Update each frame before it is copied by value into SideJob.
        /// </summary>
        private Components.Navigation _nav;

        /// <summary>
        /// Per-side state: the F fields serve the friendly queue and the E fields the enemy queue.
        /// The alive sets hold every PathId seen on that side's agents at the last maintenance
        /// pass.
        /// </summary>
        private NativeParallelHashSet<int> _aliveF;
        private NativeParallelHashSet<int> _aliveE;
        /// <summary>
        /// Goal flow-field keys still referenced by at least one live id, rebuilt by Cleanup on
        /// each maintenance pass.
        /// </summary>
        private NativeParallelHashSet<FlowFieldKey> _fieldsF;
        private NativeParallelHashSet<FlowFieldKey> _fieldsE;
        /// <summary>
        /// Agent x/z positions gathered on maintenance frames and read by RebuildLoads.
        /// </summary>
        private NativeList<float2> _positionsF;
        private NativeList<float2> _positionsE;
        /// <summary>
        /// Region id to agent count, used as a congestion penalty in SolveRegions; it keeps its
        /// values between maintenance passes.
        /// </summary>
        private NativeParallelHashMap<int, int> _loadF;
        private NativeParallelHashMap<int, int> _loadE;
        /// <summary>
        /// Slot 0 holds the friendly build budget and slot 1 the enemy one, written by CountJob and
        /// read by each SideJob through its CountIndex.
        /// </summary>
        private NativeArray<int> _counts;
        /// <summary>
        /// Fallback request-id counter used when PathFindingSystem's counter cannot be read; a
        /// one-element NativeArray so a job can advance it in place.
        /// </summary>
        private NativeArray<int> _ownLastId;
        /// <summary>
        /// Frames since creation; frame 0 is always a maintenance frame because 0 modulo any
        /// interval is 0.
        /// </summary>
        private int _frame;

        private Systems.PathFindingSystem _vanilla;
        /// <summary>
        /// Reflection handle on PathFindingSystem's private counter field, static so the lookup is
        /// shared by every instance once found.
        /// </summary>
        private static FieldInfo _lastIdField;

        protected override void OnCreateSimulation()
        {
            _query = base.GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<Components.Navigation.AgentStatus>() },
                None = new[] { ComponentType.ReadOnly<Components.Enemy>() },
            });
            _queryEnemy = base.GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<Components.Navigation.AgentStatus>(),
                    ComponentType.ReadOnly<Components.Enemy>() },
            });
            // The navigation helper is built once here and refreshed each update.
            _nav = Components.Navigation.Initialize(this);

            // Persistent containers live until OnDestroy; these capacities are only starting
            // sizes, since PrepJob grows the alive sets and position lists when the agent count
            // needs it.
            _aliveF = new NativeParallelHashSet<int>(1024, Allocator.Persistent);
            _aliveE = new NativeParallelHashSet<int>(1024, Allocator.Persistent);
            _fieldsF = new NativeParallelHashSet<FlowFieldKey>(256, Allocator.Persistent);
            _fieldsE = new NativeParallelHashSet<FlowFieldKey>(256, Allocator.Persistent);
            _positionsF = new NativeList<float2>(1024, Allocator.Persistent);
            _positionsE = new NativeList<float2>(1024, Allocator.Persistent);
            _loadF = new NativeParallelHashMap<int, int>(256, Allocator.Persistent);
            _loadE = new NativeParallelHashMap<int, int>(256, Allocator.Persistent);
            _counts = new NativeArray<int>(2, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            _ownLastId = new NativeArray<int>(1, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            // Starting value of the fallback counter; each new path takes the current value and
            // advances it by one.
            _ownLastId[0] = 16777216;
            _frame = 0;
            // Resolved lazily by ResolveLastId, which retries the lookup every frame while this is
            // still null.
            _vanilla = null;

            // Updates are skipped until the friendly map singleton exists; the enemy map is
            // fetched in OnUpdateSimulation without such a requirement.
            base.RequireSingletonForUpdate<Components.SharedContainerSingletons.GlobalMapFriendlySingleton>();
        }

        protected override void OnDestroy()
        {
            try
            {
                // Scheduled jobs still hold the containers below, so they must finish before
                // disposal; an exception from completion is swallowed so the disposal still runs.
                base.Dependency.Complete();
            }
            catch (Exception)
            {
            }

            // IsCreated guards keep disposal from throwing on a container that was never allocated
            // or was already released.
            if (_aliveF.IsCreated) { _aliveF.Dispose(); }
            if (_aliveE.IsCreated) { _aliveE.Dispose(); }
            if (_fieldsF.IsCreated) { _fieldsF.Dispose(); }
            if (_fieldsE.IsCreated) { _fieldsE.Dispose(); }
            if (_positionsF.IsCreated) { _positionsF.Dispose(); }
            if (_positionsE.IsCreated) { _positionsE.Dispose(); }
            if (_loadF.IsCreated) { _loadF.Dispose(); }
            if (_loadE.IsCreated) { _loadE.Dispose(); }
            if (_counts.IsCreated) { _counts.Dispose(); }
            if (_ownLastId.IsCreated) { _ownLastId.Dispose(); }
            _vanilla = null;
        }

        protected override void OnUpdateSimulation()
        {
            // Tuning values are fetched on every update, so each frame works with the current
            // settings.
            PathTuning tune = PathTuning.FromConfig();
            NativeQueue<PathRequest> queueF = default;
            // The handle returned by Get becomes Dependency, and the AddDependency calls at the
            // end give the final handle back to the same queue trackers.
            base.Dependency = SharedNativeQueue<PathRequest>.Get<Components.NativeContainerTrackers.PathRequestQueue>(base.Dependency, ref queueF);
            NativeQueue<PathRequest> queueE = default;
            base.Dependency = SharedNativeQueue<PathRequest>.Get<Components.NativeContainerTrackers.PathRequestQueueEnemy>(base.Dependency, ref queueE);
            GlobalMap mapF = SharedNativeContainersUtility.GetContainer<GlobalMap, Components.SharedContainerSingletons.GlobalMapFriendlySingleton>(this);
            GlobalMap mapE = SharedNativeContainersUtility.GetContainer<GlobalMap, Components.SharedContainerSingletons.GlobalMapEnemySingleton>(this);

            _nav.Update(this);

            // Maintenance runs on frames 0, N, 2N and so on, where N is CleanupInterval; with N =
            // 30 that is frames 0, 30, 60.
            bool maintenance = _frame % tune.CleanupInterval == 0;
            _frame++;

            // Resolved on the main thread each frame; the same array goes to both sides, which
            // advance it one after the other.
            NativeArray<int> lastId = ResolveLastId();

            // CountJob only reads the queue lengths, so it runs first and both SideJobs later in
            // the chain read its two-slot result.
            base.Dependency = new CountJob
            {
                QueueF = queueF,
                QueueE = queueE,
                Counts = _counts,
                Total = tune.RequestsPerFrame,
            }.Schedule(base.Dependency);

            // The friendly side waits for earlier writers of the friendly map, and its handle is
            // then registered as that map's latest writer.
            base.Dependency = SharedNativeContainersUtility.GetWriteDependency<Components.SharedContainerSingletons.GlobalMapFriendlySingleton>(this, base.Dependency);
            base.Dependency = RunSide(mapF, queueF, _query, _aliveF, _fieldsF, _positionsF, _loadF, 0, lastId,
                maintenance, tune, base.Dependency);
            SharedNativeContainersUtility.AddWriteDependency<Components.SharedContainerSingletons.GlobalMapFriendlySingleton>(this, base.Dependency);

            // The enemy side is chained after the friendly side through Dependency, so the two
            // SideJobs never run at once; both share _counts and lastId, and the id counter has no
            // other guard against concurrent increments.
            base.Dependency = SharedNativeContainersUtility.GetWriteDependency<Components.SharedContainerSingletons.GlobalMapEnemySingleton>(this, base.Dependency);
            base.Dependency = RunSide(mapE, queueE, _queryEnemy, _aliveE, _fieldsE, _positionsE, _loadE, 1, lastId,
                maintenance, tune, base.Dependency);
            SharedNativeContainersUtility.AddWriteDependency<Components.SharedContainerSingletons.GlobalMapEnemySingleton>(this, base.Dependency);

            // Both queue trackers get the final handle, which covers both sides, since each
            // SideJob dequeues from its own queue.
            SharedNativeQueue<PathRequest>.AddDependency<Components.NativeContainerTrackers.PathRequestQueue>(base.Dependency);
            SharedNativeQueue<PathRequest>.AddDependency<Components.NativeContainerTrackers.PathRequestQueueEnemy>(base.Dependency);
        }

        /// <summary>
        /// Schedules one side's work and returns the handle of its last job; countIndex picks the
        /// budget slot in _counts.
        /// </summary>
        private JobHandle RunSide(GlobalMap map, NativeQueue<PathRequest> queue, EntityQuery query,
            NativeParallelHashSet<int> alive, NativeParallelHashSet<FlowFieldKey> aliveFields,
            NativeList<float2> positions, NativeParallelHashMap<int, int> load, int countIndex,
            NativeArray<int> lastId, bool maintenance, PathTuning tune, JobHandle dependency)
        {
            // Alive ids and positions are only refreshed on maintenance frames; SideJob reads them
            // only in Cleanup and RebuildLoads, which also run only on maintenance frames.
            if (maintenance)
            {
                // Counted on the main thread before the jobs run. GatherJob appends positions with
                // AddNoResize, so PrepJob must size the list first; the floor of 64 and the +16
                // add headroom, e.g. 500 agents give capacity 516 and 10 agents give 64.
                int agents = query.CalculateEntityCountWithoutFiltering();
                dependency = new PrepJob
                {
                    Alive = alive,
                    Positions = positions,
                    Capacity = math.max(64, agents + 16),
                }.Schedule(dependency);

                // Runs across chunks in parallel, so only parallel writers are used; the gathered
                // positions follow no fixed order.
                dependency = new GatherJob
                {
                    StatusH = base.GetComponentTypeHandle<Components.Navigation.AgentStatus>(true),
                    TranslationH = base.GetComponentTypeHandle<Translation>(true),
                    Alive = alive.AsParallelWriter(),
                    Positions = positions.AsParallelWriter(),
                    CollectPositions = tune.Congestion > 0f,
                }.ScheduleParallel(query, dependency);
            }

            // SideJob is a single-threaded IJob because it changes the shared GlobalMap
            // containers, agent components and the id counter in place.
            return new SideJob
            {
                Requests = queue,
                Counts = _counts,
                CountIndex = countIndex,
                BudgetMs = tune.BudgetMs,
                Maintenance = maintenance,
                DistanceRouting = tune.DistanceRouting,
                Octile = tune.Octile,
                Congestion = tune.Congestion,
                MapSize = map.PlayableMapRealSize,
                MapHalf = map.PlayableMapRealSizeHalf,
                PlayableMap = map.PlayableRealMap,
                Regions = map.Regions,
                Links = map.Links,
                Fields = map.RegionFields,
                KeyToField = map.RequestKeyToFlowFieldKey,
                UniqueIdMap = map.UniqueIdMap,
                RegionToIds = map.RegionUniqueRequestId,
                IdToRegions = map.UniqueRequestIdRegion,
                LastId = lastId,
                StatusRW = base.GetComponentDataFromEntity<Components.Navigation.AgentStatus>(false),
                TargetRW = base.GetComponentDataFromEntity<Components.Navigation.AgentTarget>(false),
                CacheRW = base.GetComponentDataFromEntity<Components.Navigation.AgentCache>(false),
                DeadRO = base.GetComponentDataFromEntity<Components.RawComponents.Dead>(true),
                TranslationRO = base.GetComponentDataFromEntity<Translation>(true),
                Nav = _nav,
                AliveIds = alive,
                AliveFields = aliveFields,
                Positions = positions,
                RegionLoad = load,
            }.Schedule(dependency);
        }

        /// <summary>
        /// Uses the vanilla system's request id counter when it is available,
        /// otherwise falls back to an own counter.
        /// </summary>
        private NativeArray<int> ResolveLastId()
        {
            // Any failure in the lookup, the reflection call or the cast falls through to
            // _ownLastId, so the system keeps producing ids without PathFindingSystem.
            try
            {
                if (_vanilla == null)
                {
                    _vanilla = base.World.GetExistingSystem<Systems.PathFindingSystem>();
                }

                if (_lastIdField == null)
                {
                    // Harmony's AccessTools looks up the private field by name; a null result
                    // leaves the fallback in use.
                    _lastIdField = AccessTools.Field(typeof(Systems.PathFindingSystem), "_lastUniqueRequestId");
                }

                if (_vanilla != null && _lastIdField != null)
                {
                    NativeArray<int> value = (NativeArray<int>)_lastIdField.GetValue(_vanilla);
                    // A disposed or empty array is rejected, because SideJob reads and writes
                    // index 0.
                    if (value.IsCreated && value.Length > 0)
                    {
                        return value;
                    }
                }
            }
            catch (Exception)
            {
            }

            return _ownLastId;
        }

        /// <summary>
        /// Splits RequestsPerFrame, passed as Total, between the friendly and enemy queues by how
        /// much of the budget each queue alone would fill.
        /// </summary>
        internal struct CountJob : IJob
        {
            [ReadOnly] public NativeQueue<PathRequest> QueueF;
            [ReadOnly] public NativeQueue<PathRequest> QueueE;
            public NativeArray<int> Counts;
            public int Total;

            public void Execute()
            {
                // Reset first so a frame with both queues empty leaves both budgets at zero rather
                // than last frame's values.
                Counts[0] = 0;
                Counts[1] = 0;

                int f = QueueF.Count;
                int e = QueueE.Count;
                if (f <= 0 && e <= 0)
                {
                    return;
                }

                // Each share is a queue's length relative to Total, capped at 1.
                float sharedF = math.clamp((float)f / Total, 0f, 1f);
                float sharedE = math.clamp((float)e / Total, 0f, 1f);
                float weight = sharedF + sharedE;

                // Both queues alone would fill the budget: it is split evenly, the odd unit going
                // to the enemy side. Example: Total 101 gives 50 and 51.
                if (weight >= 2f)
                {
                    Counts[0] = Total / 2;
                    Counts[1] = Total - Total / 2;
                }
                else if (f + e <= Total)
                {
                    // Everything fits, so each side gets exactly its queue length. Example: Total
                    // 100, f 30, e 50 gives 30 and 50.
                    Counts[0] = f;
                    Counts[1] = e;
                }
                else
                {
                    // Oversubscribed with at least one side under the cap: the budget splits in
                    // proportion to the capped shares. Example: Total 100, f 80, e 60 gives shares
                    // 0.8 and 0.6, weight 1.4, counts ceil(57.1) = 58 and ceil(42.9) = 43;
                    // rounding up can make the sum one more than Total.
                    Counts[0] = (int)math.ceil(Total * sharedF / weight);
                    Counts[1] = (int)math.ceil(Total * sharedE / weight);
                }
            }
        }

        /// <summary>
        /// Resets one side's live-id set and position list before GatherJob refills them, growing
        /// capacity first because the parallel writers GatherJob uses cannot grow these containers.
        /// </summary>
        internal struct PrepJob : IJob
        {
            public NativeParallelHashSet<int> Alive;
            public NativeList<float2> Positions;
            public int Capacity;

            public void Execute()
            {
                Alive.Clear();
                if (Alive.Capacity < Capacity)
                {
                    Alive.Capacity = Capacity;
                }

                Positions.Clear();
                if (Positions.Capacity < Capacity)
                {
                    Positions.Capacity = Capacity;
                }
            }
        }

        /// <summary>
        /// Records the PathId of every agent in the batch as live, plus its x/z position when
        /// congestion is on and the chunk has Translation.
        /// </summary>
        internal struct GatherJob : IJobEntityBatch
        {
            [ReadOnly] public ComponentTypeHandle<Components.Navigation.AgentStatus> StatusH;
            [ReadOnly] public ComponentTypeHandle<Translation> TranslationH;
            public NativeParallelHashSet<int>.ParallelWriter Alive;
            public NativeList<float2>.ParallelWriter Positions;
            public bool CollectPositions;

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                NativeArray<Components.Navigation.AgentStatus> statuses = batchInChunk.GetNativeArray(StatusH);
                for (int i = 0; i < statuses.Length; i++)
                {
                    // Agents sharing a path id collapse into one set entry.
                    Alive.Add(statuses[i].PathId);
                }

                if (CollectPositions && batchInChunk.Has(TranslationH))
                {
                    NativeArray<Translation> translations = batchInChunk.GetNativeArray(TranslationH);
                    for (int i = 0; i < translations.Length; i++)
                    {
                        // xz drops the height, giving the 2D coordinates that RebuildLoads passes
                        // to GetRegionIdByPosition.
                        Positions.AddNoResize(translations[i].Value.xz);
                    }
                }
            }
        }

        /// <summary>
        /// Serves one side's request queue against that side's GlobalMap containers: cleanup and
        /// load counting on maintenance frames, then new routes within both the build budget and
        /// the time budget.
        /// </summary>
        internal struct SideJob : IJob
        {
            public NativeQueue<PathRequest> Requests;
            [ReadOnly] public NativeArray<int> Counts;
            public int CountIndex;
            public float BudgetMs;
            public bool Maintenance;
            public bool DistanceRouting;
            public bool Octile;
            public float Congestion;
            public int MapSize;
            public int MapHalf;
            [ReadOnly] public NativeArray<int> PlayableMap;
            [ReadOnly] public NativeParallelHashMap<int, Region> Regions;
            [ReadOnly] public NativeParallelHashMap<int, RegionLink> Links;

            /// <summary>
            /// Fields through LastId are the map's shared path state, changed in place: KeyToField
            /// maps (region, id) to the flow field for that region, UniqueIdMap maps (start region,
            /// target cell) to an id for reuse, and the two multimaps index KeyToField by region
            /// and by id so Cleanup can undo entries.
            /// </summary>
            public FlowField Fields;
            public NativeParallelHashMap<PathKey, FlowFieldKey> KeyToField;
            public NativeParallelHashMap<int2, int> UniqueIdMap;
            public NativeParallelMultiHashMap<int, int> RegionToIds;
            public NativeParallelMultiHashMap<int, int> IdToRegions;
            public NativeArray<int> LastId;

            /// <summary>
            /// Written per agent through Ready and Invalid; this random access relies on the job
            /// being single-threaded.
            /// </summary>
            public ComponentDataFromEntity<Components.Navigation.AgentStatus> StatusRW;
            public ComponentDataFromEntity<Components.Navigation.AgentTarget> TargetRW;
            public ComponentDataFromEntity<Components.Navigation.AgentCache> CacheRW;
            [ReadOnly] public ComponentDataFromEntity<Components.RawComponents.Dead> DeadRO;
            [ReadOnly] public ComponentDataFromEntity<Translation> TranslationRO;

            [ReadOnly] public Components.Navigation Nav;
            [ReadOnly] public NativeParallelHashSet<int> AliveIds;
            public NativeParallelHashSet<FlowFieldKey> AliveFields;
            [ReadOnly] public NativeList<float2> Positions;
            public NativeParallelHashMap<int, int> RegionLoad;

            /// <summary>
            /// An exception inside Run is caught and counted through UngodlyStats.Fail rather than
            /// leaving the job; Run's finally blocks still release the temporary containers.
            /// </summary>
            public void Execute()
            {
                try
                {
                    Run();
                }
                catch (Exception e)
                {
                    UngodlyStats.Fail(ref UngodlyStats.PathErrors, e);
                }
            }

            private void Run()
            {
                // Stopwatch ticks measure the time budget; ticksPerMs converts ticks to
                // milliseconds, e.g. a 10 MHz frequency gives 10000 ticks per ms.
                long start = System.Diagnostics.Stopwatch.GetTimestamp();
                double ticksPerMs = System.Diagnostics.Stopwatch.Frequency / 1000.0;

                // Cleanup runs before RebuildLoads and before any new request, so ids freed here
                // are already gone from UniqueIdMap when requests are looked up below.
                if (Maintenance)
                {
                    Cleanup();
                    RebuildLoads();
                }

                // This side's budget of new builds from CountJob; reused and stale requests don't
                // use it.
                int builds = Counts[CountIndex];
                // regionPaths caches each solved (from, to) region pair of this run as (offset,
                // length) into regionScratch, so repeated pairs skip SolveRegions; a failed search
                // is cached too, as length 0.
                var regionPaths = new NativeParallelHashMap<int2, int2>(64, Allocator.Temp);
                var regionScratch = new NativeList<int>(256, Allocator.Temp);

                int done = 0;
                int reused = 0;
                int invalid = 0;
                int fieldsMade = 0;

                try
                {
                    while (done < builds && Requests.Count > 0)
                    {
                        // Time is checked only once done > 0, so each run settles at least one
                        // counted request even with a tiny budget; whatever stays queued waits for
                        // the next frame.
                        if (done > 0 && (System.Diagnostics.Stopwatch.GetTimestamp() - start) / ticksPerMs > BudgetMs)
                        {
                            break;
                        }

                        PathRequest request = Requests.Dequeue();

                        // A request is stale when its agent lost AgentStatus or asked again since,
                        // so its RequestFrame moved on; it is dropped without touching the budget.
                        if (!StatusRW.HasComponent(request.agent) || request.requestFrame != StatusRW[request.agent].RequestFrame)
                        {
                            continue;
                        }

                        // cell is the target's flat index in the playable map, so reuse is keyed
                        // by start region plus exact target cell, not by target region.
                        int fromRegion = GlobalMap.GetRegionIdByPosition(request.from, MapHalf, MapSize, PlayableMap);
                        int toRegion = GlobalMap.GetRegionIdByPosition(request.to, MapHalf, MapSize, PlayableMap);
                        int cell = GlobalMap.GetPlayableMapCellIndexFromWorldPos(request.to, MapHalf, MapSize);
                        var pairKey = new int2(fromRegion, cell);

                        // A route from this start region to this cell already has an id: reuse it
                        // and its fields without building anything.
                        if (UniqueIdMap.TryGetValue(pairKey, out int existing))
                        {
                            Ready(request, existing);
                            reused++;
                            continue;
                        }

                        // Counted before validation, so invalid requests also use build budget.
                        done++;

                        // A region id of 0 or below means no region, and regions in different
                        // areas have no chain between them, so both cases are rejected before any
                        // search.
                        if (fromRegion <= 0 || toRegion <= 0 ||
                            !Regions.TryGetValue(fromRegion, out Region startRegion) ||
                            !Regions.TryGetValue(toRegion, out Region goal) ||
                            startRegion.areaId != goal.areaId)
                        {
                            Invalid(request);
                            invalid++;
                            continue;
                        }

                        var regionKey = new int2(fromRegion, toRegion);
                        if (!regionPaths.TryGetValue(regionKey, out int2 span))
                        {
                            // SolveRegions appends the chain to regionScratch and returns where it
                            // sits; the scratch list only grows during the run, so earlier cached
                            // spans stay valid.
                            span = SolveRegions(fromRegion, toRegion, ref regionScratch);
                            regionPaths.TryAdd(regionKey, span);
                        }

                        // Length 0 means A* found no chain within the area.
                        if (span.y <= 0)
                        {
                            Invalid(request);
                            invalid++;
                            continue;
                        }

                        // The counter advances only after validation, so rejected requests consume
                        // no id.
                        int id = LastId[0];
                        LastId[0] = id + 1;
                        UniqueIdMap.TryAdd(pairKey, id);

                        // Goal field key is (target region, target cell, goal); every id aimed at
                        // the same cell shares it, which is why Cleanup checks AliveFields before
                        // removing one.
                        var goalKey = new FlowFieldKey(toRegion, cell, true);
                        if (EnsureField(goalKey, goal, cell, true))
                        {
                            fieldsMade++;
                        }
                        // The id is mapped to the goal field whether EnsureField built it now or
                        // found it already present.
                        MapKey(id, toRegion, goalKey);

                        // Each hop but the last gets a link field in the current region toward the
                        // next. Example: chain 5, 8, 3 gives link fields (5→8) in region 5 and
                        // (8→3) in region 8, plus the goal field in region 3.
                        for (int i = 0; i < span.y - 1; i++)
                        {
                            int current = regionScratch[span.x + i];
                            int next = regionScratch[span.x + i + 1];
                            var linkKey = new FlowFieldKey(current, next, false);
                            // If the region lookup fails no field is built, but the key is still
                            // mapped.
                            if (Regions.TryGetValue(current, out Region region) && EnsureField(linkKey, region, next, false))
                            {
                                fieldsMade++;
                            }
                            MapKey(id, current, linkKey);
                        }

                        // Ready comes last so the agent gets the id only after all of its fields
                        // are mapped.
                        Ready(request, id);
                    }
                }
                finally
                {
                    regionPaths.Dispose();
                    regionScratch.Dispose();
                }

                // done includes invalid requests, so they are subtracted to count only new built
                // paths.
                if (done > invalid) { System.Threading.Interlocked.Add(ref UngodlyStats.PathNew, done - invalid); }
                if (reused > 0) { System.Threading.Interlocked.Add(ref UngodlyStats.PathReused, reused); }
                if (invalid > 0) { System.Threading.Interlocked.Add(ref UngodlyStats.PathInvalid, invalid); }
                if (fieldsMade > 0) { System.Threading.Interlocked.Add(ref UngodlyStats.PathFields, fieldsMade); }

                // What remains queued waits a frame instead of stalling.
                int remaining = Requests.Count;
                if (remaining > 0) { System.Threading.Interlocked.Add(ref UngodlyStats.PathDeferred, remaining); }
            }

            /// <summary>
            /// An agent counts as alive if it has a Translation and no Dead component; Ready and
            /// Invalid leave other agents' components untouched.
            /// </summary>
            private bool Alive(Entity agent)
            {
                return !DeadRO.HasComponent(agent) && TranslationRO.HasComponent(agent);
            }

            private void Ready(PathRequest request, int id)
            {
                if (!Alive(request.agent))
                {
                    return;
                }

                // Nav.PathReady fills all three components starting from defaults, and each is
                // then written back whole, replacing what the agent held.
                Components.Navigation.AgentTarget target = default;
                Components.Navigation.AgentStatus status = default;
                Components.Navigation.AgentCache cache = default;
                Nav.PathReady(id, request.to, ref target, ref status, ref cache);
                TargetRW[request.agent] = target;
                StatusRW[request.agent] = status;
                CacheRW[request.agent] = cache;
            }

            /// <summary>
            /// Counterpart of Ready for a route that can't be built; AgentCache is left as it was.
            /// </summary>
            private void Invalid(PathRequest request)
            {
                if (!Alive(request.agent))
                {
                    return;
                }

                Components.Navigation.AgentTarget target = default;
                Components.Navigation.AgentStatus status = default;
                Nav.PathInvalid(request.to, ref target, ref status);
                TargetRW[request.agent] = target;
                StatusRW[request.agent] = status;
            }

            /// <summary>
            /// TryAdd fails when (region, id) is already mapped, and the two multimap indexes are
            /// updated only on success, so a repeat never adds duplicate index entries here.
            /// </summary>
            private void MapKey(int id, int region, FlowFieldKey key)
            {
                var path = new PathKey { regionId = region, uniqueRequestId = id };
                if (KeyToField.TryAdd(path, key))
                {
                    RegionToIds.Add(region, id);
                    IdToRegions.Add(id, region);
                }
            }

            private static float2 Center(Region r)
            {
                // Midpoint of the region's min and max bounds in tile units, shifted by half a
                // tile. Example: bounds (0,0) to (9,9) give (4.5, 4.5) + 0.5 = (5, 5).
                return ((float2)(r.minBounds + r.maxBounds)) * 0.5f + 0.5f;
            }

            private static float2 LinkMid(RegionLink link)
            {
                // Odd direction values mean the link runs along x, even ones along y. Example:
                // origin (10, 20), length 6, odd direction gives (13, 20.5).
                bool horizontal = ((int)link.direction & 1) != 0;
                return (float2)link.origin + (horizontal ? new float2(link.length * 0.5f, 0.5f) : new float2(0.5f, link.length * 0.5f));
            }

            /// <summary>
            /// A* search across the region graph; appends the region chain
            /// to the path and returns its offset and length.
            /// </summary>
            private int2 SolveRegions(int start, int goal, ref NativeList<int> path)
            {
                // Start equal to goal gives a one-region chain, so the caller builds no link
                // fields, only the goal field.
                if (start == goal)
                {
                    int offset = path.Length;
                    path.Add(start);
                    return new int2(offset, 1);
                }

                Region goalRegion = Regions[goal];
                float2 goalCenter = Center(goalRegion);

                // cost holds the best known g per region, origin the predecessor on that path and
                // closed the settled regions; the heap may hold several entries per region, and
                // stale ones are skipped on pop.
                var cost = new NativeParallelHashMap<int, float>(64, Allocator.Temp);
                var origin = new NativeParallelHashMap<int, int>(64, Allocator.Temp);
                var closed = new NativeParallelHashSet<int>(64, Allocator.Temp);
                var heap = new NativeList<HeapItem>(64, Allocator.Temp);
                var chain = new NativeList<int>(16, Allocator.Temp);

                try
                {
                    cost.TryAdd(start, 0f);
                    Push(ref heap, new HeapItem { F = 0f, Id = start });

                    bool found = false;
                    while (heap.Length > 0)
                    {
                        HeapItem item = Pop(ref heap);
                        if (closed.Contains(item.Id))
                        {
                            continue; // stale entry
                        }

                        // The goal is tested when popped rather than when pushed, so the search
                        // stops at its first pop from the heap.
                        if (item.Id == goal)
                        {
                            found = true;
                            break;
                        }

                        closed.Add(item.Id);
                        Region current = Regions[item.Id];
                        float g = cost[item.Id];
                        float2 currentCenter = Center(current);

                        for (int i = 0; i < current.LinksCount; i++)
                        {
                            if (!Links.TryGetValue(current.GetLink(i), out RegionLink link))
                            {
                                continue;
                            }

                            // A link joins two regions; the neighbour is whichever side isn't the
                            // current region.
                            int nxt = link.regions.x != current.regionId ? link.regions.x : link.regions.y;
                            if (nxt <= 0 || closed.Contains(nxt) || !Regions.TryGetValue(nxt, out Region next))
                            {
                                continue;
                            }

                            // Areas are never crossed, matching the areaId check Run makes before
                            // searching.
                            if (next.areaId != current.areaId)
                            {
                                continue;
                            }

                            float step;
                            // Distance mode measures centre to link midpoint to next centre;
                            // otherwise every hop costs a flat 10, so the search prefers the
                            // fewest regions.
                            if (DistanceRouting)
                            {
                                float2 mid = LinkMid(link);
                                step = math.distance(currentCenter, mid) + math.distance(mid, Center(next));
                            }
                            else
                            {
                                step = 10f;
                            }

                            // Congestion adds a penalty scaled by agents per cell. Example:
                            // Congestion 0.5, load 20, MaxCellsCount 400 gives 0.5 * 40 * 20 / 400
                            // = 1; max(1, …) keeps a region without cells from dividing by zero.
                            if (Congestion > 0f && RegionLoad.TryGetValue(nxt, out int load))
                            {
                                step += Congestion * 40f * load / math.max(1, next.MaxCellsCount);
                            }

                            float candidate = g + step;
                            // Only a strictly cheaper candidate updates cost and origin and pushes
                            // a new heap entry.
                            if (cost.TryGetValue(nxt, out float known) && known <= candidate)
                            {
                                continue;
                            }

                            cost[nxt] = candidate;
                            origin[nxt] = item.Id;

                            // The heuristic follows the step-cost choice.
                            float h = DistanceRouting ?
                                math.distance(Center(next), goalCenter) :
                                UtilityMethods.HeuristicValue(next.minBounds / 20, goalRegion.minBounds / 20);

                            // F = g + h orders the heap.
                            Push(ref heap, new HeapItem { F = candidate + h, Id = nxt });
                        }
                    }

                    if (!found)
                    {
                        return int2.zero;
                    }

                    // Unwind the chain from the goal back to the start.
                    int cursor = goal;
                    chain.Add(cursor);
                    int guard = 0;
                    // origin links lead from the goal back to the start; guard caps the walk at
                    // 100000 steps.
                    while (cursor != start && guard++ < 100000)
                    {
                        cursor = origin[cursor];
                        chain.Add(cursor);
                    }

                    // The chain is reversed as it is appended so the path reads start to goal.
                    // Example: path holds 4 entries and chain is 3, 8, 5; then 5, 8, 3 land at
                    // indices 4 to 6 and the result is (4, 3).
                    int offset = path.Length;
                    for (int i = chain.Length - 1; i >= 0; i--)
                    {
                        path.Add(chain[i]);
                    }

                    return new int2(offset, chain.Length);
                }
                finally
                {
                    // Temporaries are disposed on every exit, including the early int2.zero
                    // return.
                    cost.Dispose();
                    origin.Dispose();
                    closed.Dispose();
                    heap.Dispose();
                    chain.Dispose();
                }
            }

            /// <summary>
            /// Indices 0–3 are the four orthogonal neighbours and 4–7 the diagonals, so looping d
            /// &lt; 4 gives a 4-way grid and d &gt;= 4 marks a diagonal move.
            /// </summary>
            private static int2 Offset(int index)
            {
                switch (index)
                {
                    case 0: return new int2(1, 0);
                    case 1: return new int2(-1, 0);
                    case 2: return new int2(0, 1);
                    case 3: return new int2(0, -1);
                    case 4: return new int2(1, 1);
                    case 5: return new int2(1, -1);
                    case 6: return new int2(-1, 1);
                    default: return new int2(-1, -1);
                }
            }

            /// <summary>
            /// Builds one flow field for a region with a cost relaxation
            /// (costs 10/14) and adds it to the map's fields.
            /// </summary>
            private bool EnsureField(FlowFieldKey key, Region region, int target, bool isGoal)
            {
                // Returns true only when a new field was added; an existing key is left untouched,
                // so one field serves every id that maps to it.
                if (Fields.HasFlowField(key))
                {
                    return false;
                }

                // The field covers the region's bounding box, stored row-major as y * width + x;
                // cells of the box outside the region still get an entry.
                int width = region.RegionWidth;
                int height = region.RegionHeight;
                int capacity = width * height;
                // An empty box builds nothing and returns false, though the caller still maps the
                // key.
                if (capacity <= 0)
                {
                    return false;
                }

                var cost = new NativeArray<int>(capacity, Allocator.Temp);
                // kind marks each cell: 0 outside the region or off the map, 1 a walkable region
                // cell, 2 a seed at the goal or along the link.
                var kind = new NativeArray<byte>(capacity, Allocator.Temp, NativeArrayOptions.ClearMemory);
                var sources = new NativeArray<float2>(capacity, Allocator.Temp, NativeArrayOptions.ClearMemory);
                var heap = new NativeList<int2>(math.max(16, capacity / 4), Allocator.Temp);

                try
                {
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            int index = y * width + x;
                            // int.MaxValue marks a cell not yet reached.
                            cost[index] = int.MaxValue;
                            // planar is the cell's index in the map-wide grid with MapSize cells
                            // per row; the range check covers boxes that reach past the map.
                            int planar = (region.minBounds.y + y) * MapSize + region.minBounds.x + x;
                            kind[index] = (byte)(planar >= 0 && planar < PlayableMap.Length && PlayableMap[planar] == region.regionId ? 1 : 0);
                        }
                    }

                    if (isGoal)
                    {
                        // target is a flat map index; splitting it by MapSize and subtracting
                        // minBounds gives box coordinates. Example: MapSize 100, target 2050,
                        // minBounds (40, 15) gives (50, 20) - (40, 15) = (10, 5). A target outside
                        // the box leaves no seed, so every cell stays unreached and gets zero
                        // force.
                        int2 tile = new int2(target % MapSize, target / MapSize) - region.minBounds;
                        if (tile.x >= 0 && tile.y >= 0 && tile.x < width && tile.y < height)
                        {
                            int index = tile.y * width + tile.x;
                            cost[index] = 0;
                            kind[index] = 2;
                            PushInt(ref heap, new int2(0, index));
                        }
                    }
                    else
                    {
                        // Seeds every tile of every link joining this region to target, so several
                        // links to the same neighbour give several seed lines.
                        for (int i = 0; i < region.LinksCount; i++)
                        {
                            if (!Links.TryGetValue(region.GetLink(i), out RegionLink link) || !link.IsConnectRegions(region.regionId, target))
                            {
                                continue;
                            }

                            // Clamping pulls a link origin lying beyond the region's max edge back
                            // onto that edge, so its seeds fall inside the box.
                            int2 origin = link.origin;
                            origin.x = math.min(origin.x, region.maxBounds.x);
                            origin.y = math.min(origin.y, region.maxBounds.y);

                            bool horizontal = ((int)link.direction & 1) != 0;
                            // Seed cells carry a fixed unit push across the link: +y or +x when
                            // the link's origin lies past the region's max edge (it was clamped),
                            // otherwise -y or -x.
                            float2 seedForce = horizontal
                                ? (link.origin.y > region.maxBounds.y ? new float2(0f, 1f) : new float2(0f, -1f))
                                : (link.origin.x <= region.maxBounds.x ? new float2(-1f, 0f) : new float2(1f, 0f));

                            // Seed tiles outside the box are skipped; the rest get cost 0 and
                            // become kind 2 even where kind was 0.
                            for (int j = 0; j < link.length; j++)
                            {
                                int2 tile = origin + (horizontal ? new int2(j, 0) : new int2(0, j)) - region.minBounds;
                                if (tile.x < 0 || tile.y < 0 || tile.x >= width || tile.y >= height)
                                {
                                    continue;
                                }

                                int index = tile.y * width + tile.x;
                                cost[index] = 0;
                                kind[index] = 2;
                                sources[index] = seedForce;
                                PushInt(ref heap, new int2(0, index));
                            }
                        }
                    }

                    // Octile allows diagonal steps; otherwise only the four orthogonal ones are
                    // used.
                    int directions = Octile ? 8 : 4;

                    // Dijkstra from all seeds at once, with 10 per straight step and 14 per
                    // diagonal; an entry whose cost exceeds the recorded one is stale and skipped.
                    while (heap.Length > 0)
                    {
                        int2 entry = PopInt(ref heap);
                        int cellCost = entry.x;
                        int index = entry.y;
                        if (cellCost > cost[index])
                        {
                            continue;
                        }

                        int cellX = index % width;
                        int cellY = index / width;
                        for (int d = 0; d < directions; d++)
                        {
                            int2 offset = Offset(d);
                            int nx = cellX + offset.x;
                            int ny = cellY + offset.y;
                            if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                            {
                                continue;
                            }

                            int next = ny * width + nx;
                            if (kind[next] == 0)
                            {
                                continue;
                            }

                            bool diagonal = d >= 4;
                            // A diagonal is allowed only when both orthogonal cells it passes
                            // between are passable, so paths don't cut corners.
                            if (diagonal && (kind[cellY * width + nx] == 0 || kind[ny * width + cellX] == 0))
                            {
                                continue;
                            }

                            // Example: a cell at cost 20 gives its east neighbour 30 and its
                            // north-east neighbour 34.
                            int stepCost = cellCost + (diagonal ? 14 : 10);
                            if (stepCost < cost[next])
                            {
                                cost[next] = stepCost;
                                PushInt(ref heap, new int2(stepCost, next));
                            }
                        }
                    }

                    // Forces are derived from the finished cost grid; the field is Persistent
                    // because Fields keeps it after this job ends.
                    var field = new RegionFlowField(capacity, Allocator.Persistent);
                    for (int index = 0; index < capacity; index++)
                    {
                        int x = index % width;
                        int y = index / width;
                        float2 force = float2.zero;

                        byte type = kind[index];
                        // Seeds use their stored push: the fixed link direction, or zero for the
                        // goal cell because sources was cleared.
                        if (type == 2)
                        {
                            force = sources[index];
                        }
                        else if (type == 1)
                        {
                            int best = cost[index];
                            // An unreached cell keeps zero force.
                            if (best == int.MaxValue)
                            {
                                // No path through this cell: leave zero.
                            }
                            else
                            {
                                // Points toward the strictly cheapest allowed neighbour, the first
                                // in Offset order winning ties; normalising gives diagonals length
                                // 1, so (1, 1) becomes about (0.707, 0.707).
                                int bestCost = best;
                                int2 bestOffset = int2.zero;
                                for (int d = 0; d < directions; d++)
                                {
                                    int2 offset = Offset(d);
                                    int nx = x + offset.x;
                                    int ny = y + offset.y;
                                    if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                                    {
                                        continue;
                                    }

                                    int next = ny * width + nx;
                                    if (kind[next] == 0)
                                    {
                                        continue;
                                    }

                                    if (d >= 4 && (kind[y * width + nx] == 0 || kind[ny * width + x] == 0))
                                    {
                                        continue;
                                    }

                                    if (cost[next] < bestCost)
                                    {
                                        bestCost = cost[next];
                                        bestOffset = offset;
                                    }
                                }

                                // If no neighbour is cheaper, force stays zero.
                                if (bestCost < best)
                                {
                                    force = math.normalize((float2)bestOffset);
                                }
                            }
                        }
                        else
                        {
                            // Impassable cells steer toward the cheapest
                            // usable neighbour.
                            int bestCost = int.MaxValue;
                            int2 bestOffset = int2.zero;
                            // Cells outside the region check all eight neighbours whatever Octile
                            // says, without the corner rule, so agents standing just outside are
                            // pushed back in; never-reached neighbours don't qualify since
                            // int.MaxValue fails the comparison.
                            for (int d = 0; d < 8; d++)
                            {
                                int2 offset = Offset(d);
                                int nx = x + offset.x;
                                int ny = y + offset.y;
                                if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                                {
                                    continue;
                                }

                                int next = ny * width + nx;
                                if (kind[next] == 0 || cost[next] >= bestCost)
                                {
                                    continue;
                                }

                                bestCost = cost[next];
                                bestOffset = offset;
                            }

                            if (bestCost != int.MaxValue)
                            {
                                force = math.normalize((float2)bestOffset);
                            }
                        }

                        field.SetForce(index, force);
                    }

                    // On success Fields owns the field; if the key was taken meanwhile, this copy
                    // is disposed here and false is returned.
                    if (!Fields.TryAddField(key, field))
                    {
                        field.Dispose();
                        return false;
                    }

                    return true;
                }
                finally
                {
                    // The temporary grids and heap are freed on every exit path.
                    cost.Dispose();
                    kind.Dispose();
                    sources.Dispose();
                    heap.Dispose();
                }
            }

            /// <summary>
            /// Drops map entries for ids no live agent holds, judged by the AliveIds gathered on
            /// this maintenance frame: first it collects dead entries from copies of the maps, then
            /// removes them map by map.
            /// </summary>
            private void Cleanup()
            {
                // Rebuilt from scratch with the goal fields that some live id still references.
                AliveFields.Clear();
                var deadKeys = new NativeList<int>(64, Allocator.Temp);
                var deadPairs = new NativeList<int2>(64, Allocator.Temp);
                var deadFields = new NativeList<FlowFieldKey>(64, Allocator.Temp);
                var deadIds = new NativeList<int2>(64, Allocator.Temp);

                try
                {
                    NativeKeyValueArrays<PathKey, FlowFieldKey> fields = KeyToField.GetKeyValueArrays(Allocator.Temp);
                    for (int i = 0; i < fields.Keys.Length; i++)
                    {
                        PathKey key = fields.Keys[i];
                        FlowFieldKey field = fields.Values[i];
                        // A live id keeps its goal field. A dead id's goal field becomes a removal
                        // candidate, and its (region, id) pair and id are recorded for index
                        // cleanup; link fields are never candidates, so they stay in Fields while
                        // their keys are removed.
                        if (AliveIds.Contains(key.uniqueRequestId))
                        {
                            if (field.isGoal)
                            {
                                AliveFields.Add(field);
                            }
                        }
                        else
                        {
                            if (field.isGoal)
                            {
                                deadFields.Add(field);
                            }
                            deadPairs.Add(new int2(key.regionId, key.uniqueRequestId));
                            // An id mapped in several regions is recorded once per region; the
                            // repeats are harmless because IdToRegions.Remove(id) empties that id
                            // on its first visit.
                            deadKeys.Add(key.uniqueRequestId);
                        }
                    }
                    fields.Dispose();

                    NativeKeyValueArrays<int2, int> pairs = UniqueIdMap.GetKeyValueArrays(Allocator.Temp);
                    for (int i = 0; i < pairs.Keys.Length; i++)
                    {
                        // Reuse entries pointing at a dead id are dropped, so a later request for
                        // that start region and cell gets a fresh id.
                        if (!AliveIds.Contains(pairs.Values[i]))
                        {
                            deadIds.Add(pairs.Keys[i]);
                        }
                    }
                    pairs.Dispose();

                    // A goal key can belong to several ids, so it is removed only when no live id
                    // still references it.
                    for (int i = 0; i < deadFields.Length; i++)
                    {
                        if (!AliveFields.Contains(deadFields[i]))
                        {
                            Fields.TryRemoveField(deadFields[i]);
                        }
                    }

                    for (int i = 0; i < deadIds.Length; i++)
                    {
                        UniqueIdMap.Remove(deadIds[i]);
                    }

                    // Removes one RegionToIds entry matching the dead id for each recorded pair.
                    for (int i = 0; i < deadPairs.Length; i++)
                    {
                        int2 pair = deadPairs[i];
                        if (RegionToIds.TryGetFirstValue(pair.x, out int value, out NativeParallelMultiHashMapIterator<int> iterator))
                        {
                            do
                            {
                                if (value == pair.y)
                                {
                                    RegionToIds.Remove(iterator);
                                    break;
                                }
                            } while (RegionToIds.TryGetNextValue(out value, ref iterator));
                        }
                    }

                    // Walks IdToRegions for the dead id to remove each of its KeyToField entries,
                    // then removes the id's entire entry list.
                    for (int i = 0; i < deadKeys.Length; i++)
                    {
                        int id = deadKeys[i];
                        if (IdToRegions.TryGetFirstValue(id, out int region, out NativeParallelMultiHashMapIterator<int> iterator))
                        {
                            do
                            {
                                KeyToField.Remove(new PathKey { regionId = region, uniqueRequestId = id });
                            } while (IdToRegions.TryGetNextValue(out region, ref iterator));
                            IdToRegions.Remove(id);
                        }
                    }
                }
                finally
                {
                    deadKeys.Dispose();
                    deadPairs.Dispose();
                    deadFields.Dispose();
                    deadIds.Dispose();
                }
            }

            /// <summary>
            /// Recounts agents per region from the gathered positions; the map is cleared first in
            /// every case.
            /// </summary>
            private void RebuildLoads()
            {
                RegionLoad.Clear();
                if (Congestion <= 0f)
                {
                    return;
                }

                for (int i = 0; i < Positions.Length; i++)
                {
                    // Positions outside any region, id 0 or below, aren't counted. Example: three
                    // positions in region 7 give RegionLoad[7] = 3.
                    int region = GlobalMap.GetRegionIdByPosition(Positions[i], MapHalf, MapSize, PlayableMap);
                    if (region <= 0)
                    {
                        continue;
                    }

                    if (RegionLoad.TryGetValue(region, out int load))
                    {
                        RegionLoad[region] = load + 1;
                    }
                    else
                    {
                        RegionLoad.TryAdd(region, 1);
                    }
                }
            }

            /// <summary>
            /// Binary min-heap over F stored in a list; the new item bubbles up while it is smaller
            /// than its parent.
            /// </summary>
            private static void Push(ref NativeList<HeapItem> heap, HeapItem item)
            {
                heap.Add(item);
                int child = heap.Length - 1;
                while (child > 0)
                {
                    // Parent of index i is (i - 1) / 2, e.g. both 5 and 6 have parent 2.
                    int parent = (child - 1) >> 1;
                    if (heap[parent].F <= heap[child].F)
                    {
                        break;
                    }
                    (heap[parent], heap[child]) = (heap[child], heap[parent]);
                    child = parent;
                }
            }

            /// <summary>
            /// Takes the root, moves the last item to the top and sifts it down toward its smaller
            /// child; callers check the heap is non-empty, and a single item simply empties it.
            /// </summary>
            private static HeapItem Pop(ref NativeList<HeapItem> heap)
            {
                HeapItem result = heap[0];
                int last = heap.Length - 1;
                heap[0] = heap[last];
                // Shrinking Length drops the slot whose item was moved to the top.
                heap.Length = last;

                int parent = 0;
                while (true)
                {
                    int left = 2 * parent + 1;
                    int right = left + 1;
                    int smallest = parent;
                    if (left < heap.Length && heap[left].F < heap[smallest].F) { smallest = left; }
                    if (right < heap.Length && heap[right].F < heap[smallest].F) { smallest = right; }
                    if (smallest == parent)
                    {
                        break;
                    }
                    (heap[smallest], heap[parent]) = (heap[parent], heap[smallest]);
                    parent = smallest;
                }

                return result;
            }

            /// <summary>
            /// Same heap for (cost, cell index) pairs keyed on x, used by the flow-field fill.
            /// </summary>
            private static void PushInt(ref NativeList<int2> heap, int2 item)
            {
                heap.Add(item);
                int child = heap.Length - 1;
                while (child > 0)
                {
                    int parent = (child - 1) >> 1;
                    if (heap[parent].x <= heap[child].x)
                    {
                        break;
                    }
                    (heap[parent], heap[child]) = (heap[child], heap[parent]);
                    child = parent;
                }
            }

            /// <summary>
            /// Same sift-down as Pop, comparing x.
            /// </summary>
            private static int2 PopInt(ref NativeList<int2> heap)
            {
                int2 result = heap[0];
                int last = heap.Length - 1;
                heap[0] = heap[last];
                heap.Length = last;

                int parent = 0;
                while (true)
                {
                    int left = 2 * parent + 1;
                    int right = left + 1;
                    int smallest = parent;
                    if (left < heap.Length && heap[left].x < heap[smallest].x) { smallest = left; }
                    if (right < heap.Length && heap[right].x < heap[smallest].x) { smallest = right; }
                    if (smallest == parent)
                    {
                        break;
                    }
                    (heap[smallest], heap[parent]) = (heap[parent], heap[smallest]);
                    parent = smallest;
                }

                return result;
            }
        }

        /// <summary>
        /// Entry for the region search: F is g + h and Id the region id.
        /// </summary>
        internal struct HeapItem
        {
            public float F;
            public int Id;
        }
    }
}
