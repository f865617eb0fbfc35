// Stand-in for BepInEx.Logging: a log source that prints `[Level:Source] text` lines as they come and keeps them.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

public class ManualLogSource
{
    /// Every line logged by any source, in order (host side, for tests).
    public static readonly List<string> Lines = new();
    public string SourceName { get; }
    public ManualLogSource(string sourceName) { SourceName = sourceName; }

    public void Log(LogLevel level, object data)
    {
        string line = $"[{level}:{SourceName}] {data}";
        lock (Lines)
        {
            Lines.Add(line);
            Console.Out.WriteLine(line);
        }
    }

    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
}
