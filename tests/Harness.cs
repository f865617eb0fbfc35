using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Example;
using UngodlyDNO;

namespace Tests;

/// One plug-in per test process, as the loader gives one per game; each test gets a fresh battle world.
public static class Harness
{
    public static readonly StringWriter Output = new();
    public static readonly Host Host = Start();
    public static readonly string Dir = Environment.CurrentDirectory;

    static Host Start()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ungodly-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        Environment.CurrentDirectory = dir;
        return new Host(Output);
    }

    /// A new world from map rows, with every setting back at its default and the Ungodly systems installed.
    public static Host World(params string[] rows)
    {
        if (UngodlyPlugin.Instance == null) Host.NewWorld(rows);
        foreach (var s in UngodlyConfig.All) s.Entry.BoxedValue = s.Entry.DefaultValue;
        UngodlyRuntime.ClearFaults();
        UngodlyStats.Reset();
        Host.NewWorld(rows);
        Host.Frames(2);
        return Host;
    }

    public static string[] Open(int size) => Enumerable.Repeat(new string('.', size), size).ToArray();

    public static int LogCount(string text) => ManualLogSource.Lines.Count(l => l.Contains(text));

    public static void Run(params string[] commands)
    {
        foreach (var c in commands) Host.Command(c);
    }
}
