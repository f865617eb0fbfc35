// Stand-in for Unity.Entities batch jobs: Execute runs at once, once per non-empty chunk the query matches.
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities;

public interface IJobEntityBatch { void Execute(ArchetypeChunk batchInChunk, int batchIndex); }
public enum ScheduleGranularity { Chunk }

public static class JobEntityBatchExtensions
{
    public static JobHandle Schedule<T>(this T jobData, EntityQuery query, JobHandle dependsOn = default) where T : struct, IJobEntityBatch => Run(jobData, query);
    public static JobHandle ScheduleParallel<T>(this T jobData, EntityQuery query, JobHandle dependsOn = default) where T : struct, IJobEntityBatch => Run(jobData, query);
    /// As in Unity, the job runs on a copy: the caller's struct is not changed.
    public static JobHandle ScheduleParallelByRef<T>(this ref T jobData, EntityQuery query, ScheduleGranularity granularity, NativeArray<Entity> limitToEntityArray, JobHandle dependsOn = default)
        where T : struct, IJobEntityBatch => Run(jobData, query);
    public static JobHandle Run<T>(this T jobData, EntityQuery query) where T : struct, IJobEntityBatch
    {
        JobRunner.SetThreadIndex(ref jobData);
        var chunks = query.MatchingChunks();
        for (int i = 0; i < chunks.Count; i++) jobData.Execute(new ArchetypeChunk { C = chunks[i] }, i);
        return default;
    }
}
