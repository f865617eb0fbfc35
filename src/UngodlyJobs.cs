using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;

namespace UngodlyDNO
{
    /// <summary>
    /// Clears the position snapshot before the parallel snapshot pass refills it,
    /// growing the map to hold at least Capacity entries.
    /// </summary>
    public struct TeleportPrepJob : IJob
    {
        /// <summary>
        /// Emptied on every pass, so a stale position from an earlier pass is never read.
        /// </summary>
        public NativeParallelHashMap<Entity, float3> Snapshot;
        public int Capacity;

        public void Execute()
        {
            Snapshot.Clear();
            // Capacity only grows here. The parallel writer used by the snapshot job cannot resize
            // the map, so room must be reserved before that job runs.
            if (Snapshot.Capacity < Capacity)
                Snapshot.Capacity = Capacity;
        }
    }

    /// <summary>
    /// Records the position of every entity that owns a Translation.
    /// </summary>
    public struct TeleportSnapshotJob : IJobEntityBatch
    {
        [ReadOnly] public EntityTypeHandle EntityType;
        [ReadOnly] public ComponentTypeHandle<Translation> TranslationH;
        public NativeParallelHashMap<Entity, float3>.ParallelWriter Snapshot;

        public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
        {
            NativeArray<Entity> entities = batchInChunk.GetNativeArray(EntityType);
            NativeArray<Translation> positions = batchInChunk.GetNativeArray(TranslationH);

            for (int i = 0; i < entities.Length; i++)
                Snapshot.TryAdd(entities[i], positions[i].Value);
        }
    }
}
