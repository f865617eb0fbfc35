/*
 * Re-aims freshly fired projectiles toward their source's current fight target by rewriting each
 * projectile's velocity and gravity. Each update reads the tuning from config, rebuilds the shared
 * obstacle spatial map when it is needed and clearance checks are on, advances a seed, and
 * schedules SolveJob over all live projectiles. Per projectile, Solve filters out shots it cannot
 * handle, picks a landing point (lead, kept multishot offset or random dispersion), fits an arc to
 * that point, then raises the arc while Blocked reports an obstacle. The obstacle map persists
 * across frames, and the job's counters are added to UngodlyStats once per batch.
 */
using System;
using Components;
using Components.DirectUnitControl;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using Systems;
using Systems.ComponentSystemGroups;
using Systems.FightSystems;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.NativeContainers;

namespace UngodlyDNO
{
    // Re-aims projectiles right after they are fired and before
    // ProjectileTrackSystem moves them: leads moving targets, scatters
    // shots by range and raises the arc until it clears obstacles.
    [DisableAutoCreation, UpdateInGroup(typeof(FightGroup))]
    [UpdateAfter(typeof(DealRangeAttackSystem)), UpdateBefore(typeof(ProjectileTrackSystem))]
    public class UngodlyBallisticsSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Frame length used only by the half-step vertical velocity correction in Solve.
        /// </summary>
        private const float StepDt = 1f / 60f;
        // Straight segments used to sample the arc against obstacles.
        private const int ArcSegments = 8;

        /// <summary>
        /// Projectiles with fly data and a position, minus those pending destruction; the job
        /// rewrites ProjectileFlyData in place.
        /// </summary>
        private EntityQuery _projectiles;
        private EntityQuery _obstacles;
        /// <summary>
        /// Kept across frames; repopulated only on dirty updates while clearance checks are
        /// enabled.
        /// </summary>
        private SpatialSearchMap _obstacleMap;
        private SpatialMapUtilityData _obstacleUtility;

        /// <summary>
        /// True once the map has been populated; it gates ObstaclesReady so the job never walks a
        /// map that was never filled.
        /// </summary>
        private bool _obstaclesBuilt;
        /// <summary>
        /// Counts updates; frames 0, 300, 600 and so on force a rebuild.
        /// </summary>
        private int _frame;
        /// <summary>
        /// Advanced once per update that has projectiles; every batch of that update starts from it
        /// and mixes in its own batch index.
        /// </summary>
        private uint _seed = 0x6C8E9CF5u;

        protected override void OnCreateSimulation()
        {
            _projectiles = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadWrite<ProjectileFlyData>(),
                    ComponentType.ReadOnly<Translation>()
                },
                None = new ComponentType[] { ComponentType.ReadOnly<DelayedDestroy>() }
            });

            // Parented obstacle parts with a world transform; Blocked uses Parent to ignore the
            // target's own parts.
            _obstacles = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<LocalToWorld>(),
                    ComponentType.ReadOnly<ProjectileObstacleBase>(),
                    ComponentType.ReadOnly<Parent>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>()
                }
            });

            _obstacleUtility = SpatialMapUtilityData.Initialize(_obstacles);
            _obstaclesBuilt = false;
            _frame = 0;

            // The friendly global map singleton is read every update for its HasUpdates flag.
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<GlobalMapFriendlySingleton>();
        }

        protected override void OnDestroy()
        {
            // Waits for scheduled work so the map is not disposed while a job reads it; exceptions
            // are swallowed so disposal still runs.
            try { Dependency.Complete(); }
            catch (Exception) { }
            _obstacleMap.SafeDispose();
            _obstacleUtility.SafeDispose();
            _obstaclesBuilt = false;
        }

        protected override void OnUpdateSimulation()
        {
            // Ensures the obstacle map exists before it is populated or handed to the job.
            _obstacleMap.LazyInitialize(this, 10, true, false);

            // Tuning is read again every update, so config changes apply from the next frame.
            BallisticsTuning tune = BallisticsTuning.FromConfig();

            // The read dependency on the friendly map is chained in here, and this system's work
            // is registered as a reader at the end of the update.
            Dependency = SharedNativeContainersUtility.GetReadDependency<GlobalMapFriendlySingleton>(this, Dependency);
            GlobalMap friendly = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this);

            // Rebuild the obstacle map on first use, when the map changed, and every 300 frames.
            bool dirty = (!_obstaclesBuilt || friendly.HasUpdates || (_frame % 300) == 0);
            // Incremented after the test, so the very first update also counts as a scheduled
            // rebuild.
            _frame++;

            if (tune.Clearance && dirty)
            {
                // Population is chained into Dependency, so the job scheduled below runs after it.
                Dependency = _obstacleMap.PopulateSpatialMapBounds(this, Dependency, LastSystemVersion, _obstacleUtility, true);
                _obstaclesBuilt = true;
            }

            if (!_projectiles.IsEmptyIgnoreFilter)
            {
                // Linear congruential step, giving each update a different dispersion pattern.
                _seed = _seed * 1664525u + 1013904223u;

                // Shots from the direct-control singleton entity are left untouched.
                Entity direct = Entity.Null;
                if (HasSingleton<UnitDirectControlState>())
                {
                    direct = GetSingletonEntity<UnitDirectControlState>();
                }

                // Only FlyH is writable; every lookup is read-only, so parallel batches never
                // write shared components.
                SolveJob job = new SolveJob
                {
                    FlyH = GetComponentTypeHandle<ProjectileFlyData>(false),
                    TranslationH = GetComponentTypeHandle<Translation>(true),

                    TranslationRO = GetComponentDataFromEntity<Translation>(true),
                    CooldownRO = GetComponentDataFromEntity<AttackCooldown>(true),
                    FightTargetRO = GetComponentDataFromEntity<FightTarget>(true),
                    SizeRO = GetComponentDataFromEntity<UnitSizeBase>(true),
                    BuildingRO = GetComponentDataFromEntity<BuildingBase>(true),
                    DeadRO = GetComponentDataFromEntity<Dead>(true),
                    InFightRO = GetComponentDataFromEntity<InFight>(true),
                    MoveHeadingRO = GetComponentDataFromEntity<MoveHeading>(true),
                    OnTowerRO = GetComponentDataFromEntity<UnitOnTower>(true),
                    DirectControlRO = GetComponentDataFromEntity<UnitDirectControlState>(true),
                    UnitBaseRO = GetComponentDataFromEntity<UnitBase>(true),
                    ObstacleRO = GetComponentDataFromEntity<ProjectileObstacleBase>(true),
                    LocalToWorldRO = GetComponentDataFromEntity<LocalToWorld>(true),
                    ParentRO = GetComponentDataFromEntity<Parent>(true),

                    ProjectileAffect = ResearchAffectUtility<ResearchProjectileAffectData, ProjectileDataBase, ProjectileData>.Get(this),
                    UnitAffect = ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData>.Get(this),

                    Obstacles = _obstacleMap,
                    Tune = tune,
                    ObstaclesReady = _obstaclesBuilt && tune.Clearance,
                    DirectControlled = direct,
                    Seed = _seed
                };

                // Runs in parallel over chunks of the projectile query.
                Dependency = job.ScheduleParallel(_projectiles, Dependency);
            }

            SharedNativeContainersUtility.AddReadDependency<GlobalMapFriendlySingleton>(this, Dependency);
        }


        /// <summary>
        /// Handles one batch of projectiles with its own random stream, tallying counters locally
        /// before adding them to the shared stats.
        /// </summary>
        internal struct SolveJob : IJobEntityBatch
        {
            public ComponentTypeHandle<ProjectileFlyData> FlyH;
            [ReadOnly] public ComponentTypeHandle<Translation> TranslationH;

            [ReadOnly] public ComponentDataFromEntity<Translation> TranslationRO;
            [ReadOnly] public ComponentDataFromEntity<AttackCooldown> CooldownRO;
            [ReadOnly] public ComponentDataFromEntity<FightTarget> FightTargetRO;
            [ReadOnly] public ComponentDataFromEntity<UnitSizeBase> SizeRO;
            [ReadOnly] public ComponentDataFromEntity<BuildingBase> BuildingRO;
            [ReadOnly] public ComponentDataFromEntity<Dead> DeadRO;
            [ReadOnly] public ComponentDataFromEntity<InFight> InFightRO;
            [ReadOnly] public ComponentDataFromEntity<MoveHeading> MoveHeadingRO;
            [ReadOnly] public ComponentDataFromEntity<UnitOnTower> OnTowerRO;
            [ReadOnly] public ComponentDataFromEntity<UnitDirectControlState> DirectControlRO;
            [ReadOnly] public ComponentDataFromEntity<UnitBase> UnitBaseRO;
            [ReadOnly] public ComponentDataFromEntity<ProjectileObstacleBase> ObstacleRO;
            [ReadOnly] public ComponentDataFromEntity<LocalToWorld> LocalToWorldRO;
            [ReadOnly] public ComponentDataFromEntity<Parent> ParentRO;

            [ReadOnly] public ResearchAffectUtility<ResearchProjectileAffectData, ProjectileDataBase, ProjectileData> ProjectileAffect;
            [ReadOnly] public ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData> UnitAffect;

            [ReadOnly] public SpatialSearchMap Obstacles;
            /// <summary>
            /// Set per worker thread and passed to the spatial map's parallel traversal calls.
            /// </summary>
            [NativeSetThreadIndex] public int ThreadIndex;
            public BallisticsTuning Tune;
            public bool ObstaclesReady;
            public Entity DirectControlled;
            public uint Seed;

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                NativeArray<ProjectileFlyData> flies = batchInChunk.GetNativeArray(FlyH);
                NativeArray<Translation> translations = batchInChunk.GetNativeArray(TranslationH);

                // XOR with the scaled batch index gives each batch a distinct stream; OR with 1
                // keeps the seed nonzero, which Unity's Random requires.
                Unity.Mathematics.Random r = new Unity.Mathematics.Random(Seed ^ (uint)(batchIndex * -1640531535) | 1u);

                int solved = 0;
                int lead = 0;
                int raised = 0;
                int kept = 0;

                int count = flies.Length;
                for (int i = 0; i < count; i++)
                {
                    // A throwing projectile is counted as an error and left unchanged, while the
                    // rest of the batch continues.
                    try
                    {
                        ProjectileFlyData fly = flies[i];

                        if (Solve(ref fly, translations[i].Value, ref r, ref lead, ref raised, ref kept))
                        {
                            // Written back only when Solve succeeds, so skipped projectiles keep
                            // their original flight.
                            flies[i] = fly;
                            solved++;
                        }
                    }
                    catch (Exception ex)
                    {
                        UngodlyStats.Fail(ref UngodlyStats.BalErrors, ex);
                    }
                }

                // Interlocked because batches run concurrently; zero tallies skip the atomic add.
                if (solved > 0) System.Threading.Interlocked.Add(ref UngodlyStats.BalSolved, solved);
                if (lead > 0) System.Threading.Interlocked.Add(ref UngodlyStats.BalLead, lead);
                if (raised > 0) System.Threading.Interlocked.Add(ref UngodlyStats.BalArcsRaised, raised);
                if (kept > 0) System.Threading.Interlocked.Add(ref UngodlyStats.BalMultishotKept, kept);
            }

            /// <summary>
            /// Returns true once velocity and gravity have been recomputed; lead, raised and kept
            /// are incremented through ref.
            /// </summary>
            private bool Solve(ref ProjectileFlyData fly, float3 position, ref Unity.Mathematics.Random rnd, ref int lead, ref int raised, ref int kept)
            {
                // Projectiles with this skill type are never re-aimed.
                if ((int)fly.unitSkillType == 0x100000)
                {
                    return false;
                }

                // Only projectiles still at their spawn position are re-aimed.
                if (math.distancesq(position, fly.spawnPosition) > 1e-6f)
                {
                    return false;
                }

                Entity source = fly.sourceEntity;
                // Directly controlled sources are caught both by the singleton entity and by the
                // component.
                if (source == Entity.Null || source == DirectControlled || DirectControlRO.HasComponent(source))
                {
                    return false;
                }

                // Every component read below from the source must exist, and the source must not
                // be dead.
                if (!TranslationRO.HasComponent(source) || DeadRO.HasComponent(source)
                    || !CooldownRO.HasComponent(source) || !FightTargetRO.HasComponent(source)
                    || !ProjectileAffect.HasBaseComponent(source))
                {
                    return false;
                }

                Entity target = FightTargetRO[source].Target;
                // Only living, non-building targets that have size data are handled.
                if (target == Entity.Null || !TranslationRO.HasComponent(target) || !SizeRO.HasComponent(target)
                    || BuildingRO.HasComponent(target) || DeadRO.HasComponent(target))
                {
                    return false;
                }

                float2 horizontalVelocity = fly.velocity.xz;
                float speed = math.length(horizontalVelocity);
                // Horizontal speed is kept as is; only direction and vertical motion change.
                // Nearly vertical shots are skipped.
                if (speed < 0.01f)
                {
                    return false;
                }

                AttackCooldown cooldown = CooldownRO[source];
                float3 aim = cooldown.fixedShootTargetPoint;
                // Floored so the flight length division never divides by zero.
                float projectileSpeed = math.max(cooldown.fixedProjectileSpeed, 0.01f);
                ProjectileData basePayload = ProjectileAffect.GetData(source);

                // Explosive payloads and this skill type aim at the target's base instead of its
                // mid-height.
                bool lowPath = basePayload.explosive || (int)fly.unitSkillType == 0x10000;

                float3 muzzle = fly.spawnPosition;
                float3 targetPos = TranslationRO[target].Value;
                UnitSizeBaseData size = SizeRO[target].value.Value;

                float2 heading = float2.zero;
                // The heading serves as target velocity only while the target moves and is not in
                // a fight.
                if (MoveHeadingRO.HasComponent(target) && !InFightRO.HasComponent(target))
                {
                    heading = MoveHeadingRO[target].lastHeading;
                }

                // Skip shots whose aim point is not near the current target.
                float flightLen = math.distance(aim.xz, muzzle.xz) / projectileSpeed;
                // Example: radius 1, heading length 2, flightLen 3, spread 2 gives 1 + 1.5 + 2 × 4
                // + 3 = 13.5, so an aim point over 13.5 from the target is skipped.
                float reach = size.radius + 1.5f + math.length(heading) * (flightLen + 1f) + basePayload.spread * 1.5f;
                if (math.distancesq(aim.xz, targetPos.xz) > reach * reach)
                {
                    return false;
                }

                float aimHeight = lowPath ? targetPos.y : targetPos.y + size.height * 0.5f;

                // With lead off the lead velocity is zero, so InterceptTime returns the
                // straight-line time and hit stays on the target position.
                float2 leadVelocity = Tune.Lead ? heading * Tune.LeadStrength : float2.zero;
                float interceptTime = InterceptTime(targetPos.xz - muzzle.xz, leadVelocity, speed);
                float2 hit = targetPos.xz + leadVelocity * interceptTime;
                if (math.lengthsq(leadVelocity) > 1e-4f)
                {
                    lead++;
                }

                // Offset of this shot from the aim point, kept for spread-out multishots.
                float2 fireLine = muzzle.xz + horizontalVelocity * flightLen - aim.xz;
                // Example: spread 1 gives a window of 1.4643; a shot landing farther than that
                // from the aim point keeps its offset and gets no random dispersion.
                float window = basePayload.spread * 1.4143f + 0.05f;
                if (Tune.KeepMultishot && math.length(fireLine) > window)
                {
                    hit = hit + fireLine;
                    kept++;
                }
                else
                {
                    // Dispersion grows from the minimum to the maximum attack range.
                    float scale = 1f;
                    if (UnitBaseRO.HasComponent(source))
                    {
                        UnitBaseData unit = UnitAffect.GetData(source);
                        float band = unit.maxAttackRange - unit.minAttackRange;
                        // Band times the sum equals max squared minus min squared.
                        float bandSq = band * (unit.maxAttackRange + unit.minAttackRange);
                        if (bandSq > 1e-4f)
                        {
                            // Interpolates on squared distances. Example: min 5, max 15, distance
                            // 10 gives (100 - 25) / (225 - 25) = 0.375. Scale stays 1 without UnitBase
                            // data or with an empty band.
                            scale = math.clamp(math.distancesq(hit, muzzle.xz) - unit.minAttackRange * unit.minAttackRange, 0f, bandSq) / bandSq;
                        }
                    }

                    // Example: spread 2, scale 0.375, dispersion 1 gives sigma 0.375 and a cap of
                    // 0.9375.
                    float sigma = basePayload.spread * 0.5f * scale * Tune.Dispersion;
                    float2 dev = float2.zero;
                    if (sigma > 1e-4f)
                    {
                        // Box-Muller, capped at 2.5 sigma.
                        float u1 = math.max(rnd.NextFloat(), 1e-6f);
                        float u2 = rnd.NextFloat();
                        float magnitude = math.min(sigma * math.sqrt(-2f * math.log(u1)), 2.5f * sigma);
                        float angle = (2f * math.PI) * u2;
                        dev = new float2(math.cos(angle), math.sin(angle)) * magnitude;
                    }

                    hit = hit + dev;
                }

                float2 arrivalLine = hit - muzzle.xz;
                float arrivalLength = math.length(arrivalLine);
                // A landing point this close to the muzzle gives no usable direction, so the shot
                // is left alone.
                if (arrivalLength < 0.05f)
                {
                    return false;
                }

                float2 forward = arrivalLine / arrivalLength;
                // Uses the kept horizontal speed, so far landing points mean longer flights.
                float flightTime = arrivalLength / speed;

                // Keep the original apex when the projectile was fired upwards.
                float apex;
                if (fly.gravity < 0f && fly.velocity.y > 0f)
                {
                    // Peak of the original upward shot: vy 10 and gravity -20 give 100 / 40 = 2.5
                    // above the muzzle.
                    apex = muzzle.y + fly.velocity.y * fly.velocity.y / (-2f * fly.gravity);
                }
                else
                {
                    apex = math.max(muzzle.y, aimHeight) + 1f;
                }

                float baseHeight = math.max(muzzle.y, aimHeight);
                // The peak is at least 0.25 above the higher of muzzle and aim height.
                float clearance = math.max(0.25f, apex - baseHeight);

                float arrivalGravity = default;
                float arrivalVy = default;
                // Given start height, aim height, peak height and flight time; its two outputs
                // replace the projectile's own gravity and vertical speed.
                UtilityMethods.CalculateGravityAndYVelocity(ref arrivalGravity, ref arrivalVy, muzzle.y, aimHeight, baseHeight + clearance, flightTime);

                // Skipped for units on towers, with clearance off, or before the map was ever
                // built.
                if (Tune.Clearance && ObstaclesReady && !OnTowerRO.HasComponent(source))
                {
                    // Each blocked test raises the peak: clearance 1 becomes 1.8, then 2.84. After
                    // Tune.Attempts tries the last arc is used even if still blocked.
                    for (int attempt = 0; attempt < Tune.Attempts && Blocked(muzzle, forward * speed, arrivalVy, arrivalGravity, flightTime, target); attempt++)
                    {
                        clearance = clearance * 1.3f + 0.5f;
                        UtilityMethods.CalculateGravityAndYVelocity(ref arrivalGravity, ref arrivalVy, muzzle.y, aimHeight, baseHeight + clearance, flightTime);
                        raised++;
                    }
                }

                // A non-finite arc leaves the projectile unchanged.
                if (!math.isfinite(arrivalGravity) || !math.isfinite(arrivalVy))
                {
                    return false;
                }

                // Half-step correction for the discrete integrator.
                if (Tune.Integrator)
                {
                    // Example: gravity -20 adds 0.5 × -20 / 60 ≈ -0.167 to the vertical speed.
                    arrivalVy += 0.5f * arrivalGravity * StepDt;
                }

                fly.velocity = new float3(forward.x * speed, arrivalVy, forward.y * speed);
                fly.gravity = arrivalGravity;
                return true;
            }

            // Smallest positive time at which a projectile of the given speed
            // meets a target at offset d moving with velocity v; falls back to
            // the straight-line time and is capped at ten seconds.
            private static float InterceptTime(float2 d, float2 v, float speed)
            {
                // Expands |d + v·t|² = speed²·t² into a·t² + b·t + c = 0. Example: d (10,0), v 0,
                // speed 5 gives a = -25, b = 0, c = 100, roots ±2, so t = 2.
                float a = math.dot(v, v) - speed * speed;
                float b = 2f * math.dot(d, v);
                float c = math.dot(d, d);

                float t = -1f;
                if (math.abs(a) < 1e-5f)
                {
                    // Target as fast as the projectile: linear case.
                    if (math.abs(b) > 1e-5f) t = -c / b;
                }
                else
                {
                    float disc = b * b - 4f * a * c;
                    if (disc >= 0f)
                    {
                        float s = math.sqrt(disc);
                        float t1 = (-b - s) / (2f * a);
                        float t2 = (-b + s) / (2f * a);
                        float lo = math.min(t1, t2);
                        float hi = math.max(t1, t2);
                        // Prefers the earliest positive root, otherwise the later one, which may
                        // still be negative.
                        t = lo > 0f ? lo : hi;
                    }
                }

                // Also catches NaN, because the comparison is false for it.
                if (!(t > 0f) || !math.isfinite(t))
                {
                    t = math.length(d) / speed;
                }

                return math.min(t, 10f);
            }

            // Samples the arc in straight segments against the obstacles along
            // its horizontal path, ignoring obstacles parented to the target.
            private bool Blocked(float3 origin, float2 horizontalVelocity, float vy, float gravity, float time, Entity target)
            {
                // Traverses the map along the horizontal path from the muzzle to the landing
                // point.
                float2 end = origin.xz + horizontalVelocity * time;
                Obstacles.BeginTraversLineParallel(origin.xz, end, ThreadIndex);

                bool loop = false;
                float3 entryPos = default;
                float3 entryNormal = default;
                while (Obstacles.TraversLineParallel(ref loop, ThreadIndex))
                {
                    Entity entity = Obstacles.GetCurrentEntityTraversParallel(ThreadIndex);

                    // Looping entries, null entities and entities without obstacle data or a
                    // transform are skipped.
                    if (loop || entity == Entity.Null || !ObstacleRO.HasComponent(entity) || !LocalToWorldRO.HasComponent(entity))
                    {
                        continue;
                    }

                    ProjectileObstacleBase obstacle = ObstacleRO[entity];
                    if (!obstacle.enabled)
                    {
                        continue;
                    }

                    // Parts parented to the target are ignored, so the target's own parts never
                    // block the shot.
                    if (ParentRO.HasComponent(entity) && ParentRO[entity].Value == target)
                    {
                        continue;
                    }

                    LocalToWorld l2w = LocalToWorldRO[entity];
                    float3 previous = origin;

                    for (int seg = 1; seg <= ArcSegments; seg++)
                    {
                        // Example: time 2 samples at 0.25 s, 0.5 s and so on up to 2 s, using
                        // constant horizontal velocity and gravity on the vertical.
                        float f = time * seg / ArcSegments;
                        float3 current = new float3(
                            origin.x + horizontalVelocity.x * f,
                            origin.y + vy * f + 0.5f * gravity * f * f,
                            origin.z + horizontalVelocity.y * f);

                        // The first segment that hits any obstacle ends the search with true.
                        if (UtilityMethods.IntersectFrustum(obstacle, l2w, previous, current, ref entryPos, ref entryNormal, false, 1f))
                        {
                            return true;
                        }

                        previous = current;
                    }
                }

                return false;
            }
        }
    }
}
