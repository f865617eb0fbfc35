// Stand-in for Unity.Jobs: jobs run at once on the calling thread; handles carry nothing.
using System.Linq;
using System.Reflection;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Jobs;

public struct JobHandle
{
    public void Complete() { }
    public static JobHandle CombineDependencies(JobHandle a, JobHandle b) => default;
    public static JobHandle CombineDependencies(JobHandle a, JobHandle b, JobHandle c) => default;
}

public interface IJob { void Execute(); }

public static class IJobExtensions
{
    /// <summary>
    /// Runs the job at once on the calling thread and ignores dependsOn, whereas Unity queues it
    /// for worker threads.
    /// </summary>
    public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob { Run(jobData); return default; }
    public static void Run<T>(this T jobData) where T : struct, IJob { JobRunner.SetThreadIndex(ref jobData); jobData.Execute(); }
}

static class JobRunner
{
    static class Fields<T> { internal static readonly FieldInfo[] F = typeof(T).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.IsDefined(typeof(NativeSetThreadIndexAttribute))).ToArray(); }
    /// Set on a boxed copy, then copied back.
    internal static void SetThreadIndex<T>(ref T job) where T : struct
    {
        if (Fields<T>.F.Length == 0) return;
        object o = job;
        foreach (var f in Fields<T>.F) f.SetValue(o, 0);
        job = (T)o;
    }
}
