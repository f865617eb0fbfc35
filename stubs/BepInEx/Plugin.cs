// Stand-in for the BepInEx loader side: the plug-in attribute, paths, and BaseUnityPlugin with its Config and Logger.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.TryParse(Version, out var v) ? v : null;
    }
}

public static class Paths
{
    static string configPath;
    /// <working folder>/BepInEx/config unless the host sets another folder.
    public static string ConfigPath
    {
        get => configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        set => configPath = value;
    }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }

    protected BaseUnityPlugin()
    {
        var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
            ?? throw new InvalidOperationException("Plugin type " + GetType() + " has no BepInPlugin attribute");
        // The log source is only constructed here, while BepInEx makes it through
        // Logger.CreateLogSource, which also registers it with the log listeners.
        Logger = new ManualLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
    }
}
