using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MEC;

namespace UngodlyDNO
{
    /// <summary>
    /// The object the BepInEx loader starts. Awake wires everything up; afterwards the UI host,
    /// the PlayerLoop hook and the world watcher keep themselves alive, so this object is only
    /// one of three drivers and losing it costs nothing.
    /// </summary>
    [BepInPlugin(GUID, PluginName, PluginVersion)]
    public sealed class UngodlyPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.jalvarix.ungodlydiplomacyai";
        public const string PluginName = "Ungodly Diplomacy AI";
        public const string PluginVersion = "1.0.1";

        public static UngodlyPlugin Instance;
        public static ManualLogSource Log;

        private bool _errorReported;

        private void Awake()
        {
            // Everything below logs, so the log source comes first.
            Instance = this;
            Log = Logger;
            // The patches and the UI host read config entries, so Bind must run before them.
            UngodlyConfig.Bind(Config);
            UngodlyPatches.Apply(new Harmony(GUID));
            UngodlyFrontEnd.Initialize();
            // Same call as the restart in UngodlyFrontEnd.Watchdogs; storing the handle keeps the
            // watchdog from starting a second watcher.
            UngodlyFrontEnd.WatcherHandle = Timing.RunCoroutine(
                UngodlyRuntime.WatchLoop(), Segment.RealtimeUpdate, "UngodlyWatcher");
            Log.LogInfo(PluginName + " v" + PluginVersion + " loaded. Menu key: " + UngodlyConfig.MenuKey.Value);
        }

        private void Update()
        {
            try
            {
                UngodlyFrontEnd.Watchdog();
                UngodlyFrontEnd.FrameUpdate(FrontEndSource.Plugin);
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        private void OnGUI()
        {
            try
            {
                UngodlyFrontEnd.OnGui(FrontEndSource.Plugin);
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        private void OnApplicationQuit()
        {
            UngodlyGui.SaveNow();
        }

        // No OnDestroy or OnDisable: the menu, the hook and the watcher must outlive this object.

        private void Report(Exception e)
        {
            if (_errorReported)
            {
                return;
            }
            _errorReported = true;
            Log.LogError("[FrontEnd] Plugin object error: " + e);
        }
    }
}
