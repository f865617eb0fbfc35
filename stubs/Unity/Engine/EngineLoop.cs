// Stand-in for the Unity player's frame: clocks, screen, cursor, and the frame parts the host composes (EngineLoop).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public static class Time
{
    public static int frameCount { get; internal set; }
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    public static float realtimeSinceStartup { get; internal set; }
}

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public enum CursorLockMode { None = 0, Confined = 2 }

public static class Cursor
{
    public static CursorLockMode lockState { get; set; }
    public static bool visible { get; set; } = true;
}

/// Host side: the engine's parts of one frame, in Unity's order; the host calls them and puts MEC segments and the ECS world between.
public static class EngineLoop
{
    public static float DeltaTime = 1f / 60f;

    public static void BeginFrame()
    {
        Time.frameCount++;
        Time.deltaTime = Time.unscaledDeltaTime = DeltaTime;
        Time.time += DeltaTime;
        Time.unscaledTime += DeltaTime;
        Time.realtimeSinceStartup += DeltaTime;
        Input.BeginFrame();
    }

    public static void Update() => MonoBehaviour.Broadcast("Update");

    public static void RunPlayerLoopUpdate()
    {
        foreach (var phase in LowLevel.PlayerLoop.current.subSystemList ?? Array.Empty<LowLevel.PlayerLoopSystem>())
        {
            if (phase.type != typeof(UnityEngine.PlayerLoop.Update)) continue;
            foreach (var sub in phase.subSystemList ?? Array.Empty<LowLevel.PlayerLoopSystem>())
            {
                try { sub.updateDelegate?.Invoke(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public static void StepCoroutines() => Coroutine.StepAll();

    public static void LateUpdate() => MonoBehaviour.Broadcast("LateUpdate");

    /// Layout, then each input event of this frame, then Repaint (recorded by GuiRecorder), with Event.current set.
    public static void OnGUI()
    {
        var events = new List<Event> { Input.NewEvent(EventType.Layout) };
        events.AddRange(Input.Events);
        events.Add(Input.NewEvent(EventType.Repaint));
        foreach (var e in events)
        {
            Event.current = e;
            bool repaint = e.type == EventType.Repaint;
            GuiState.BeginEvent(repaint);
            try { MonoBehaviour.Broadcast("OnGUI", GuiState.Reset); }
            finally { Event.current = null; if (repaint) GuiRecorder.Commit(); }
        }
    }

    /// Resumes WaitForEndOfFrame coroutines, destroys what Object.Destroy marked, clears per-frame input.
    public static void EndFrame()
    {
        Coroutine.StepEndOfFrame();
        Object.FlushDestroyed();
        Input.EndFrame();
    }

    public static void Quit() => MonoBehaviour.Broadcast("OnApplicationQuit");
}
