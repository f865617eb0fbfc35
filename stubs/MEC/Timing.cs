// Stand-in for MEC (More Effective Coroutines): float-yield coroutines per segment, stepped when the host runs that segment.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MEC;

public enum Segment { Update, FixedUpdate, RealtimeUpdate, EndOfFrame }

public readonly struct CoroutineHandle : IEquatable<CoroutineHandle>
{
    internal readonly int id;
    internal CoroutineHandle(int id) { this.id = id; }
    public bool IsValid => id != 0;
    public bool Equals(CoroutineHandle other) => id == other.id;
    public override bool Equals(object obj) => obj is CoroutineHandle h && h.id == id;
    public override int GetHashCode() => id;
    public override string ToString() => "CoroutineHandle(" + id + ")";
}

public class Timing
{
    sealed class Routine
    {
        public int id, lastFrame, lastRun;
        public IEnumerator<float> e;
        public Segment seg;
        public string tag;
        public float resumeAt = float.NegativeInfinity;
        public CoroutineHandle waitFor;
        public bool dead, running;
    }

    static readonly List<Routine> all = new();
    static readonly Dictionary<int, Routine> byId = new();
    static readonly Stack<Routine> current = new();
    static readonly int[] runs = new int[9];
    static int nextId;
    /// Below a frame: keeps float clock sums from costing a waiting routine an extra frame.
    const float Eps = 1e-4f;

    static float Clock(Segment s) => s == Segment.RealtimeUpdate ? Time.realtimeSinceStartup : Time.time;

    public static CoroutineHandle RunCoroutine(IEnumerator<float> coroutine, Segment segment) => RunCoroutine(coroutine, segment, null);

    /// Steps the routine to its first yield at once; later steps come from RunSegment(segment).
    public static CoroutineHandle RunCoroutine(IEnumerator<float> coroutine, Segment segment, string tag)
    {
        if (coroutine == null) return default;
        var r = new Routine { id = ++nextId, e = coroutine, seg = segment, tag = tag };
        all.Add(r);
        byId[r.id] = r;
        Step(r);
        return new CoroutineHandle(r.id);
    }

    /// Host side: one pass of a segment. A routine is stepped once its wait is over, at most once per pass and, except in
    /// EndOfFrame, not in the frame it was last stepped (so a yield of NegativeInfinity or 0 waits for the next frame).
    public static void RunSegment(Segment segment)
    {
        int s = (int)segment, frame = Time.frameCount, run = ++runs[s];
        foreach (var r in all.ToArray())
        {
            if (r.dead || r.seg != segment || r.lastRun == run) continue;
            if (r.lastFrame == frame && segment != Segment.EndOfFrame) continue;
            if (r.waitFor.IsValid && IsRunning(r.waitFor)) continue;
            if (Clock(segment) + Eps < r.resumeAt) continue;
            Step(r);
        }
    }

    static void Step(Routine r)
    {
        r.lastFrame = Time.frameCount;
        r.lastRun = runs[(int)r.seg];
        r.waitFor = default;
        bool more;
        current.Push(r);
        r.running = true;
        try { more = r.e.MoveNext(); }
        catch (Exception e)
        {
            Console.Error.WriteLine($"[MEC] Coroutine {(r.tag == null ? "" : "'" + r.tag + "' ")}ended by an exception: {e}");
            more = false;
        }
        finally { r.running = false; current.Pop(); }
        if (r.dead) { Dispose(r); return; }
        if (!more) { End(r); return; }
        float y = r.e.Current;
        if (float.IsNaN(y) && r.waitFor.IsValid) r.resumeAt = float.NegativeInfinity;
        else { r.waitFor = default; r.resumeAt = float.IsNaN(y) ? float.NegativeInfinity : y; }
    }

    static void End(Routine r)
    {
        r.dead = true;
        all.Remove(r);
        byId.Remove(r.id);
    }

    static void Dispose(Routine r)
    {
        try { r.e.Dispose(); } catch (Exception e) { Console.Error.WriteLine("[MEC] " + e); }
    }

    static int Kill(Routine r)
    {
        if (r.dead) return 0;
        End(r);
        if (!r.running) Dispose(r);
        return 1;
    }

    /// The time to yield for a pause of waitTime seconds on the running routine's segment clock.
    public static float WaitForSeconds(float waitTime)
    {
        if (float.IsNaN(waitTime)) waitTime = 0f;
        return Clock(current.Count > 0 ? current.Peek().seg : Segment.Update) + waitTime;
    }

    /// Yield its result: the running routine pauses until `otherCoroutine` ends (a marker NaN plus the pending handle).
    public static float WaitUntilDone(CoroutineHandle otherCoroutine)
    {
        if (current.Count == 0 || !IsRunning(otherCoroutine)) return 0f;
        current.Peek().waitFor = otherCoroutine;
        return float.NaN;
    }

    public static bool IsRunning(CoroutineHandle handle) => byId.TryGetValue(handle.id, out var r) && !r.dead;

    public static int KillCoroutines(CoroutineHandle handle) => byId.TryGetValue(handle.id, out var r) ? Kill(r) : 0;

    public static int KillCoroutines(string tag)
    {
        int n = 0;
        foreach (var r in all.ToArray()) if (r.tag == tag) n += Kill(r);
        return n;
    }
}
