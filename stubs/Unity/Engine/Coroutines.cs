// Stand-in for Unity's coroutine scheduler and yield instructions: routines stepped once at start, then once a frame per their yields.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction
{
    private float m_Seconds;
    public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    internal float Seconds => m_Seconds;
}

public sealed class WaitForEndOfFrame : YieldInstruction { }
/// <summary>
/// Ready has no case for WaitForFixedUpdate, so it falls to the default and resumes on the next
/// frame's StepAll like a null yield, whereas Unity resumes it after the next fixed update step.
/// </summary>
public sealed class WaitForFixedUpdate : YieldInstruction { }

public class AsyncOperation : YieldInstruction
{
    /// Settable by the host (the game stand-in finishes its own operations).
    public bool isDone { get; set; }
}

public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}

public sealed class Coroutine : YieldInstruction
{
    internal static readonly List<Coroutine> Running = new();
    internal readonly MonoBehaviour owner;
    internal readonly IEnumerator root;
    readonly Stack<IEnumerator> stack = new();
    object wait;
    float waitUntil;
    int lastFrame = -1;
    internal bool done;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Push(routine); }

    internal void Finish() { done = true; Running.Remove(this); }

    bool Ready() => wait switch
    {
        null => true,
        WaitForSeconds => Time.time + 1e-4f >= waitUntil,
        WaitForEndOfFrame => false,
        CustomYieldInstruction c => !c.keepWaiting,
        AsyncOperation a => a.isDone,
        Coroutine c => c.done,
        _ => true,
    };

    /// Runs the routine to its next yield; a yielded IEnumerator runs nested, and its end resumes the parent at once.
    internal void Advance()
    {
        lastFrame = Time.frameCount;
        while (!done)
        {
            var top = stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); Finish(); return; }
            if (done) return;
            if (!more)
            {
                stack.Pop();
                if (stack.Count == 0) { Finish(); return; }
                continue;
            }
            object y = top.Current;
            if (y is IEnumerator nested && y is not CustomYieldInstruction) { stack.Push(nested); continue; }
            wait = y;
            if (y is WaitForSeconds w) waitUntil = Time.time + w.Seconds;
            return;
        }
    }

    internal static void StepAll()
    {
        foreach (var c in Running.ToArray())
            if (!c.done && c.lastFrame != Time.frameCount && c.Ready()) c.Advance();
    }

    internal static void StepEndOfFrame()
    {
        foreach (var c in Running.ToArray())
            if (!c.done && c.wait is WaitForEndOfFrame) { c.wait = null; c.Advance(); }
    }
}
