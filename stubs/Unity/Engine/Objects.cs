// Stand-in for UnityEngine objects: GameObject/Component/MonoBehaviour lifetime, by-name messages, Unity null semantics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public enum HideFlags { HideAndDontSave = 61 }

public class Object
{
    internal bool m_Dead, m_DestroyQueued, m_DontDestroy;
    internal static readonly List<Object> DestroyQueue = new();
    public virtual string name { get; set; }
    public HideFlags hideFlags { get; set; }

    static bool Dead(Object o) => o is null || o.m_Dead;
    public static bool operator ==(Object a, Object b) => (Dead(a) && Dead(b)) || (!Dead(a) && !Dead(b) && ReferenceEquals(a, b));
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override string ToString() => m_Dead ? "null" : $"{name} ({GetType().Name})";

    /// Marks the object; it is really removed at EngineLoop.EndFrame, as Unity does at the end of the frame.
    public static void Destroy(Object obj)
    {
        if (Dead(obj) || obj.m_DestroyQueued) return;
        obj.m_DestroyQueued = true;
        DestroyQueue.Add(obj);
    }

    public static void DontDestroyOnLoad(Object target) { if (!Dead(target)) target.m_DontDestroy = true; }

    internal virtual void Kill() => m_Dead = true;

    internal static void FlushDestroyed()
    {
        while (DestroyQueue.Count > 0)
        {
            var batch = DestroyQueue.ToArray();
            DestroyQueue.Clear();
            foreach (var o in batch) if (!o.m_Dead) o.Kill();
        }
    }
}

public class GameObject : Object
{
    internal readonly List<Component> components = new();
    bool active = true;

    /// <summary>
    /// Unity's GameObject constructor also adds a Transform; this stub starts with no components at
    /// all.
    /// </summary>
    public GameObject(string name) { this.name = name; }

    public bool activeSelf => active;
    /// <summary>
    /// This stub has no parents, so only the object's own flag counts; in Unity an inactive parent
    /// also makes a child inactive in the hierarchy.
    /// </summary>
    public bool activeInHierarchy => active && !m_Dead;

    public T AddComponent<T>() where T : Component
    {
        var c = (T)Activator.CreateInstance(typeof(T), true);
        c.m_GameObject = this;
        c.name = name;
        components.Add(c);
        if (c is MonoBehaviour mb)
        {
            MonoBehaviour.Live.Add(mb);
            if (activeInHierarchy) mb.Wake();
        }
        return c;
    }

    public void SetActive(bool value)
    {
        if (active == value || m_Dead) return;
        active = value;
        foreach (var c in components.ToArray())
        {
            if (c is not MonoBehaviour mb || mb.m_Dead) continue;
            if (value) { if (!mb.m_Awake) mb.Wake(); else if (mb.enabled) mb.Send("OnEnable"); }
            else { mb.StopAllCoroutines(); if (mb.enabled) mb.Send("OnDisable"); }
        }
    }

    internal override void Kill()
    {
        foreach (var c in components.ToArray()) if (!c.m_Dead) c.Kill();
        base.Kill();
    }
}

public class Component : Object
{
    internal GameObject m_GameObject;
    public GameObject gameObject => m_GameObject;
    internal override void Kill() { base.Kill(); m_GameObject?.components.Remove(this); }
}

public class Behaviour : Component
{
    bool m_Enabled = true;
    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled == value) return;
            m_Enabled = value;
            if (this is MonoBehaviour mb && mb.m_Awake && gameObject != null && gameObject.activeInHierarchy) mb.Send(value ? "OnEnable" : "OnDisable");
        }
    }
    public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy && !m_Dead;
}

public class MonoBehaviour : Behaviour
{
    internal static readonly List<MonoBehaviour> Live = new();
    static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
    internal bool m_Awake, m_Started;

    internal void Wake()
    {
        if (m_Awake) return;
        m_Awake = true;
        Send("Awake");
        if (enabled && !m_Dead) Send("OnEnable");
    }

    /// Calls a parameterless message method by name (private ones too, down the class chain), as Unity does.
    internal void Send(string message)
    {
        var key = (GetType(), message);
        if (!Messages.TryGetValue(key, out var m))
        {
            for (var t = GetType(); t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Messages[key] = m;
        }
        if (m == null) return;
        // The return value is dropped, so a Start declared as IEnumerator only creates its
        // iterator and none of its body runs; Unity runs such a Start as a coroutine.
        try { m.Invoke(this, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }

    internal static void Broadcast(string message, Action before = null)
    {
        foreach (var mb in Live.ToArray())
        {
            if (!mb.isActiveAndEnabled) continue;
            if (message == "Update" && !mb.m_Started) { mb.m_Started = true; mb.Send("Start"); if (!mb.isActiveAndEnabled) continue; }
            before?.Invoke();
            mb.Send(message);
        }
    }

    internal override void Kill()
    {
        StopAllCoroutines();
        // Only OnDestroy is sent here; Unity first sends OnDisable when an enabled behaviour on an
        // active object is destroyed.
        if (m_Awake) Send("OnDestroy");
        base.Kill();
        Live.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (m_Dead || gameObject == null || !gameObject.activeInHierarchy)
        {
            Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
            return null;
        }
        var c = new Coroutine(this, routine);
        Coroutine.Running.Add(c);
        c.Advance();
        return c;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopCoroutine(IEnumerator routine)
    {
        foreach (var c in Coroutine.Running.ToArray()) if (c.owner == this && c.root == routine) c.Finish();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopCoroutine(Coroutine routine)
    {
        if (routine != null && routine.owner == this) routine.Finish();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAllCoroutines()
    {
        foreach (var c in Coroutine.Running.ToArray()) if (c.owner == this) c.Finish();
    }
}

public static class Resources
{
    /// Every live behaviour of type T, inactive and hidden ones included.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => MonoBehaviour.Live.OfType<T>().ToArray();
}

public static class Debug
{
    /// Every line logged here, for tests (host side).
    public static readonly List<string> Lines = new();
    static void Write(string level, object message)
    {
        string line = $"[{level}:Unity] {message}";
        lock (Lines) Lines.Add(line);
        Console.Out.WriteLine(line);
    }
    public static void LogError(object message) => Write("Error", message);
    /// One line on the log; the full exception with its stack goes to Console.Error.
    public static void LogException(Exception exception)
    {
        Write("Error", exception?.GetType().FullName + ": " + exception?.Message);
        Console.Error.WriteLine(exception);
    }
}
