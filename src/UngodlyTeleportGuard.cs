/*
 * Catches agents that move farther in one step than their speed allows, by placing a snapshot
 * system before a game system and a guard system after it. The snapshot system records each
 * agent's Translation into a hash map and stamps ArmedFrame. The guard system finds its partner
 * through UngodlyRuntime and runs only if that stamp matches the current frame; it then schedules
 * TeleportGuardJob over the same query. The job pulls any over-long horizontal move back to the
 * allowed distance, or back to the old spot if the shortened move would leave land. Two such pairs
 * exist, one around UnitCollisionSystem and one around MoveSystem.
 */
using System;
using System.Threading;
using Components;
using static Components.Navigation;
using Systems;
using Systems.ComponentSystemGroups;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.NativeContainers;
using RawComponents = Components.RawComponents;
using SharedContainerSingletons = Components.SharedContainerSingletons;
using UnitDirectControl = Systems.UnitDirectControl;

namespace UngodlyDNO
{
	public struct TeleportGuardJob : IJobEntityBatch
	{
		[ReadOnly] public EntityTypeHandle EntityType;
		public ComponentTypeHandle<Translation> TranslationH;
		[ReadOnly] public ComponentTypeHandle<AgentBase> AgentBaseH;
		[ReadOnly] public ComponentTypeHandle<Enemy> EnemyH;
		[ReadOnly] public NativeParallelHashMap<Entity, float3> Snapshot;
		[ReadOnly] public GlobalMap MapFriendly;
		[ReadOnly] public GlobalMap MapEnemy;
		public float DeltaTime;
		public float Tolerance;
		public float MinStep;

		public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
		{
			NativeArray<Entity> entities = batchInChunk.GetNativeArray(EntityType);
			NativeArray<Translation> translations = batchInChunk.GetNativeArray(TranslationH);
			NativeArray<AgentBase> agents = batchInChunk.GetNativeArray(AgentBaseH);
			// Enemy and friendly agents are tested against separate maps, and the choice is made
			// once per chunk because a whole chunk either has the Enemy component or does not.
			GlobalMap map = batchInChunk.Has<Enemy>(EnemyH) ? MapEnemy : MapFriendly;
			int count = 0;

			for (int i = 0; i < entities.Length; i++)
			{
				try
				{
					// Entities absent from the snapshot have no earlier position and are left
					// alone.
					if (!Snapshot.TryGetValue(entities[i], out float3 previous))
						continue;

					float3 current = translations[i].Value;
					float2 delta = current.xz - previous.xz;
					float dist = math.length(delta);
					// Speed falls back to 5 when the chunk yields no AgentBase data. The next line
					// floors it at 0.5, so a stationary agent still gets some allowance.
					float speed = agents.Length > 0 ? agents[i].GetData().speed : 5f;
					// Example: speed 5, Tolerance 2, DeltaTime 0.02 and MinStep 0.05 give a limit
					// of 5*2*0.02+0.05 = 0.25, so a 1-unit jump is cut to 0.25 along the same
					// direction.
					float limit = math.max(speed, 0.5f) * Tolerance * DeltaTime + MinStep;
					// A NaN distance fails the comparison and is skipped as well.
					if (!(dist > limit)) continue;

					// dist exceeds limit, and limit is at least MinStep, so this never divides by
					// zero.
					float2 safe = previous.xz + delta * (limit / dist);
					// A region id above zero counts as land. If the shortened point leaves land
					// the agent started on, the agent stays at its previous position; an agent
					// that was already off land is shortened regardless.
					bool wasOnLand = map.GetRegionIdByPosition(previous.xz) > 0;
					bool safeSolid = map.GetRegionIdByPosition(safe) > 0;
					float2 landing = (safeSolid || !wasOnLand) ? safe : previous.xz;

					// Only x and z are corrected; height keeps its current value.
					translations[i] = new Translation
					{
						Value = new float3(landing.x, current.y, landing.y)
					};
					count++;
				}
				catch (Exception ex)
				{
					// Errors are caught per entity, so one failing agent does not stop the rest of
					// the chunk.
					UngodlyStats.Fail(ref UngodlyStats.TpErrors, ex);
				}
			}

			// Chunks run in parallel, so each chunk adds its blocked count atomically, once.
			if (count > 0)
				Interlocked.Add(ref UngodlyStats.TpBlocked, count);
		}
	}

	// ------------------------------------------------------------ snapshot systems

	public abstract class TeleportSnapshotSystemBase : SystemBaseSimulation
	{
		/// <summary>
		/// The paired guard system reads Snapshot and iterates ActiveQuery, so both sides work on
		/// the same entity set.
		/// </summary>
		internal NativeParallelHashMap<Entity, float3> Snapshot;
		internal EntityQuery ActiveQuery;
		EntityQuery _unitsOnly;
		EntityQuery _allAgents;

		protected override void OnCreateSimulation()
		{
			_unitsOnly = BuildQuery(false);
			_allAgents = BuildQuery(true);
			ActiveQuery = _allAgents;
			Snapshot = new NativeParallelHashMap<Entity, float3>(1024, Allocator.Persistent);
			ArmedFrame = -1;
			RequireSingletonForUpdate<SharedContainerSingletons.GlobalMapFriendlySingleton>();
		}

		EntityQuery BuildQuery(bool includeCivilians)
		{
			// Entities carrying any of these components are never snapshotted, and so are never
			// guarded.
			ComponentType[] exclusions =
			{
				ComponentType.ReadOnly<RawComponents.UnitOnTower>(),
				ComponentType.ReadOnly<IsInside>(),
				ComponentType.ReadOnly<RawComponents.Dead>(),
				ComponentType.ReadOnly<RawComponents.DelayedDestroy>(),
				ComponentType.ReadOnly<RawComponents.InTraining>(),
				ComponentType.ReadOnly<RawComponents.ExplodedInFly>(),
				ComponentType.ReadOnly<RawComponents.WaveUnitDisabled>(),
				ComponentType.ReadOnly<RawComponents.GhostCitizen>(),
				ComponentType.ReadOnly<Parent>()
			};

			EntityQueryDesc unitsOnly = new EntityQueryDesc
			{
				All = new[] { ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<AgentBase>(), ComponentType.ReadOnly<Unit>() },
				None = exclusions
			};
			if (!includeCivilians)
				return GetEntityQuery(unitsOnly);

			return GetEntityQuery(new EntityQueryDesc
			{
				All = new[] { ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<AgentBase>() },
				Any = new[] { ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<Citizen>(), ComponentType.ReadOnly<Caravan>() },
				None = exclusions
			});
		}

		protected override void OnDestroy()
		{
			// Jobs still using Snapshot are completed before it is disposed. Resetting ArmedFrame,
			// along with the guard's IsCreated check, keeps the guard off the disposed map.
			try { Dependency.Complete(); } catch (Exception) { }
			if (Snapshot.IsCreated)
				Snapshot.Dispose();
			ArmedFrame = -1;
		}

		protected override void OnUpdateSimulation()
		{
			// The query is chosen again on every update, so a change to NoTeleportCitizens takes
			// effect on the next update; true adds citizens and caravans to units.
			ActiveQuery = UngodlyConfig.NoTeleportCitizens.Value ? _allAgents : _unitsOnly;
			// Every matching entity is counted, plus 16 spare slots with a floor of 64. For
			// example, 100 agents give 116 and 10 agents give 64.
			int capacity = math.max(64, ActiveQuery.CalculateEntityCountWithoutFiltering() + 16);

			// The prep job is chained ahead of the snapshot job through Dependency, so the map
			// reaches the parallel writer only after prep finishes.
			Dependency = new TeleportPrepJob { Snapshot = Snapshot, Capacity = capacity }.Schedule(Dependency);

			var job = new TeleportSnapshotJob
			{
				EntityType = GetEntityTypeHandle(),
				TranslationH = GetComponentTypeHandle<Translation>(true),
				Snapshot = Snapshot.AsParallelWriter()
			};
			Dependency = job.ScheduleParallel(ActiveQuery, Dependency);
			// The stamp is set at scheduling time so the guard can tell this frame's snapshot from
			// an older one.
			ArmedFrame = UnityEngine.Time.frameCount;
		}

		/// <summary>
		/// -1 never equals a frame count, so the guard stays idle until the first snapshot.
		/// </summary>
		internal int ArmedFrame = -1;
	}

	public abstract class TeleportGuardSystemBase : SystemBaseSimulation
	{
		EntityQuery _translationWriters;
		protected abstract TeleportSnapshotSystemBase SnapshotSystem { get; }

		protected override void OnCreateSimulation()
		{
			_translationWriters = GetEntityQuery(
				ComponentType.ReadWrite<Translation>(),
				ComponentType.ReadOnly<AgentBase>());
			RequireSingletonForUpdate<SharedContainerSingletons.GlobalMapFriendlySingleton>();
		}

		protected override void OnUpdateSimulation()
		{
			TeleportSnapshotSystemBase snap = SnapshotSystem;
			// Skipping an unarmed frame avoids comparing against positions from an earlier frame,
			// which would flag normal movement as jumps.
			if (snap == null || snap.ArmedFrame != UnityEngine.Time.frameCount || !snap.Snapshot.IsCreated)
				return;

			// Read dependencies are taken on both map singletons before their containers are
			// fetched, and the job handle is registered back with both after scheduling.
			Dependency = SharedNativeContainersUtility.GetReadDependency<SharedContainerSingletons.GlobalMapFriendlySingleton>(this, Dependency);
			Dependency = SharedNativeContainersUtility.GetReadDependency<SharedContainerSingletons.GlobalMapEnemySingleton>(this, Dependency);
			GlobalMap friendly = SharedNativeContainersUtility.GetContainer<GlobalMap, SharedContainerSingletons.GlobalMapFriendlySingleton>(this);
			GlobalMap enemy = SharedNativeContainersUtility.GetContainer<GlobalMap, SharedContainerSingletons.GlobalMapEnemySingleton>(this);

			var job = new TeleportGuardJob
			{
				EntityType = GetEntityTypeHandle(),
				TranslationH = GetComponentTypeHandle<Translation>(false),
				AgentBaseH = GetComponentTypeHandle<AgentBase>(true),
				EnemyH = GetComponentTypeHandle<Enemy>(true),
				Snapshot = snap.Snapshot,
				MapFriendly = friendly,
				MapEnemy = enemy,
				DeltaTime = Time.DeltaTime,
				Tolerance = math.clamp(UngodlyConfig.NoTeleportTolerance.Value, 2f, 20f),
				MinStep = math.clamp(UngodlyConfig.NoTeleportMinStep.Value, 0.05f, 3f)
			};
			Dependency = job.ScheduleParallel(snap.ActiveQuery, Dependency);
			SharedNativeContainersUtility.AddReadDependency<SharedContainerSingletons.GlobalMapFriendlySingleton>(this, Dependency);
			SharedNativeContainersUtility.AddReadDependency<SharedContainerSingletons.GlobalMapEnemySingleton>(this, Dependency);
		}
	}

	/// <summary>
	/// The world does not create these systems itself; the guards reach their snapshots through
	/// UngodlyRuntime.SnapCollision and SnapMove.
	/// </summary>
	[DisableAutoCreation]
	[UpdateInGroup(typeof(PhysicsSystemsGroup))]
	[UpdateBefore(typeof(UnitCollisionSystem))]
	public class TeleportSnapshotCollisionSystem : TeleportSnapshotSystemBase
	{
	}

	/// <summary>
	/// Runs after UnitCollisionSystem and checks movement made since the collision snapshot.
	/// </summary>
	[DisableAutoCreation]
	[UpdateInGroup(typeof(PhysicsSystemsGroup))]
	[UpdateAfter(typeof(UnitCollisionSystem))]
	[UpdateBefore(typeof(ObjectSelectionSystem))]
	public class TeleportGuardCollisionSystem : TeleportGuardSystemBase
	{
		protected override TeleportSnapshotSystemBase SnapshotSystem { get { return UngodlyRuntime.SnapCollision; } }
	}

	/// <summary>
	/// Placed after UnitControlMoveSystem so that only movement from MoveSystem onward is measured.
	/// </summary>
	[DisableAutoCreation]
	[UpdateInGroup(typeof(PathFindingGroup))]
	[UpdateAfter(typeof(UnitDirectControl.UnitControlMoveSystem))]
	[UpdateBefore(typeof(MoveSystem))]
	public class TeleportSnapshotMoveSystem : TeleportSnapshotSystemBase
	{
	}

	[DisableAutoCreation]
	[UpdateInGroup(typeof(PathFindingGroup))]
	[UpdateAfter(typeof(MoveSystem))]
	[UpdateBefore(typeof(BuildingPlacementSystem))]
	public class TeleportGuardMoveSystem : TeleportGuardSystemBase
	{
		protected override TeleportSnapshotSystemBase SnapshotSystem { get { return UngodlyRuntime.SnapMove; } }
	}
}
