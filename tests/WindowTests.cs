/*
 * Drives the settings window as a player would. Keys and clicks go through Harness.Run,
 * GuiRecorder locates controls by their text, and results are read from UngodlyConfig, the cursor
 * and the cfg file. Later tests check that the IMGUI key path toggles once per press and that
 * pointer and wheel input over the window stay out of the game. The last test checks that
 * UngodlyFrontEnd restores its host, PlayerLoop hook and MEC watcher after they are removed.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Example;
using MEC;
using Systems;
using Systems.InputSystems;
using UngodlyDNO;
using UnityEngine;
using UnityEngine.LowLevel;
using Xunit;

namespace Tests;

/// The settings window and the front end that keeps it alive.
public class WindowTests
{
    static string CfgPath => Path.Combine(Harness.Dir, "BepInEx", "config", UngodlyPlugin.GUID + ".cfg");
    /// <summary>
    /// Returns the text after "key = " on the first line that starts with it; First throws if the
    /// key is missing.
    /// </summary>
    static string Cfg(string key) =>
        File.ReadAllLines(CfgPath).First(l => l.StartsWith(key + " = "))[(key.Length + 3)..];

    static void Start()
    {
        Harness.World(Harness.Open(8));
        UngodlyGui.Close();
    }

    static void Key(params string[] keys) => Harness.Run("key " + string.Join(" ", keys), "frames 2");

    /// Clicks the first control showing `text` after the row (or item) whose text contains `after`.
    static void Click(string text, string after = null)
    {
        int n = GuiRecorder.Find(text, after);
        // Find gives a positive number when the control exists, and that number is what the click
        // command takes.
        Assert.True(n > 0, text + " after " + after);
        Harness.Run("click " + n, "frames 1");
    }

    [Fact]
    public void MenuKeyOpensWindowWhoseRowsChangeSettings()
    {
        Start();
        Assert.Equal(CursorLockMode.Confined, Cursor.lockState);
        Key("F8");
        Assert.True(UngodlyGui.Open);
        Assert.Single(GuiRecorder.Items, i => i.Kind == "window");
        Assert.All(UngodlyConfig.Tabs, t => Assert.True(GuiRecorder.Find(t) > 0, t));
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));

        Click("General");
        Click("ON", "Mod Enabled");
        // Two steps up and one down from 1 leave 1.05, so each step is 0.05; the threshold goes
        // from 25 to 26.
        Click("+", "GUI Scale");
        Click("+", "GUI Scale");
        Click("-", "GUI Scale");
        Click("+", "Error Fallback Threshold");
        Assert.Equal((false, 1.05f, 26), (UngodlyConfig.ModEnabled.Value, UngodlyConfig.GuiScale.Value, UngodlyConfig.ErrorFallbackThreshold.Value));

        // Escape cancels the rebind and keeps F8; the second try binds LeftControl + F8.
        Click("F8", "Menu Key");
        Key("Escape");
        Assert.Equal(new KeyboardShortcut(KeyCode.F8), UngodlyConfig.MenuKey.Value);
        Click("F8", "Menu Key");
        Key("LeftControl", "F8");
        Assert.Equal(new KeyboardShortcut(KeyCode.F8, KeyCode.LeftControl), UngodlyConfig.MenuKey.Value);
        Assert.True(UngodlyGui.Open);
        // F8 alone no longer toggles the window, but RightControl + F8 does, so either control key
        // satisfies the LeftControl modifier.
        Key("F8");
        Assert.True(UngodlyGui.Open);
        Key("RightControl", "F8");
        Assert.False(UngodlyGui.Open);
        Assert.Equal((CursorLockMode.Confined, false), (Cursor.lockState, Cursor.visible));
        Assert.Equal(("LeftControl + F8", "false", "1.05"), (Cfg("Menu Key"), Cfg("Mod Enabled"), Cfg("GUI Scale")));

        Key("LeftControl", "F8");
        // Default restores one row; Reset this tab restores the whole General tab, the menu key
        // included.
        Click("Default", "Mod Enabled");
        Assert.True(UngodlyConfig.ModEnabled.Value);
        Click("Reset this tab to defaults");
        Assert.Equal((1f, 25, new KeyboardShortcut(KeyCode.F8)), (UngodlyConfig.GuiScale.Value, UngodlyConfig.ErrorFallbackThreshold.Value, UngodlyConfig.MenuKey.Value));
        Key("F8");
        Assert.False(UngodlyGui.Open);
    }

    /// One frame whose key events reach OnGUI only, as when Unity's Input misses them.
    static void ImguiOnly(params KeyCode[] keys)
    {
        // Each key goes down and up before the frame begins, so Input shows nothing held while
        // OnGUI still receives the events.
        foreach (var k in keys) Input.SetKey(k, true);
        foreach (var k in keys.Reverse()) Input.SetKey(k, false);
        EngineLoop.BeginFrame();
        EngineLoop.OnGUI();
        EngineLoop.EndFrame();
        Harness.Host.Frames(2);
    }

    [Fact]
    public void MenuKeyByImguiEventNeedsItsModifierAndHeldKeyTogglesOnce()
    {
        Start();
        UngodlyConfig.MenuKey.Value = new KeyboardShortcut(KeyCode.F8, KeyCode.LeftControl);
        ImguiOnly(KeyCode.F8);
        Assert.False(UngodlyGui.Open);
        ImguiOnly(KeyCode.RightControl, KeyCode.F8);
        Assert.True(UngodlyGui.Open);
        Assert.Contains("via IMGUI keyboard event", UngodlyFrontEnd.LastDetection);

        // Holding the chord for five frames closes the window once and no more; after release, the
        // next press opens it again.
        Input.SetKey(KeyCode.LeftControl, true);
        Input.SetKey(KeyCode.F8, true);
        Harness.Host.Frames(5);
        Assert.False(UngodlyGui.Open);
        Input.SetKey(KeyCode.F8, false);
        Input.SetKey(KeyCode.LeftControl, false);
        Harness.Host.Frames(1);
        Key("LeftControl", "F8");
        Assert.True(UngodlyGui.Open);
        UngodlyGui.Close();
    }

    [Fact]
    public void ChangeInWindowReachesCfgFileAndReadsBack()
    {
        Start();
        Key("F8");
        Click("AI Targeting");
        Click("+", "Proximity Weight");
        Click("+", "Proximity Weight");
        Harness.Host.Frames(1);
        Assert.Equal("1.1", Cfg("Proximity Weight"));
        Click("ON", "Utility Targeting");
        Click("-", "Max Candidates Per Search");
        Key("F8");
        var copy = Path.Combine(Harness.Dir, "window-copy.cfg");
        File.Copy(CfgPath, copy, true);
        // A fresh ConfigFile reads a copy of the saved file. Its Bind defaults (1, true, 24)
        // differ from the saved values, so passing shows the values came from the file.
        var file = new ConfigFile(copy, false);
        Assert.Equal(1.1f, file.Bind("2. AI Targeting", "Proximity Weight", 1f).Value);
        Assert.False(file.Bind("2. AI Targeting", "Utility Targeting", true).Value);
        Assert.Equal(23, file.Bind("2. AI Targeting", "Max Candidates Per Search", 24).Value);
    }

    [Fact]
    public void WheelAndClicksOverWindowStayFromGame()
    {
        Start();
        PlayerInputSystem.Zoom = 20f;
        Key("F8");
        // At (500,500) the pointer is over the window, so the wheel leaves zoom at 20. At
        // (1500,500) three wheel steps zoom from 20 to 17.
        Harness.Run("mouse 500 500", "wheel 3", "frames 1");
        Assert.Equal((20f, true), (PlayerInputSystem.Zoom, ObjectSelectionSystem.PointerOverUi));
        Harness.Run("mouse 1500 500", "wheel 3", "frames 1");
        Assert.Equal((17f, false), (PlayerInputSystem.Zoom, ObjectSelectionSystem.PointerOverUi));
        // At scale 2 the window covers (1500,500), so the wheel is kept from the game; once the
        // window closes, zoom goes on to 14.
        UngodlyConfig.GuiScale.Value = 2f;
        Harness.Run("frames 1", "wheel 3", "frames 1");
        Assert.Equal((17f, true), (PlayerInputSystem.Zoom, ObjectSelectionSystem.PointerOverUi));
        Key("F8");
        Harness.Run("wheel 3", "frames 1");
        Assert.Equal((14f, false), (PlayerInputSystem.Zoom, ObjectSelectionSystem.PointerOverUi));
    }

    [Fact]
    public void HostLoopHookAndWatcherComeBackWithoutPluginObject()
    {
        Start();
        int created = UngodlyFrontEnd.HostCreations, installs = UngodlyFrontEnd.LoopInstalls;
        // With the plugin object inactive, recovery must come from UngodlyFrontEnd itself; finally
        // reactivates the object.
        Host.PluginObject.SetActive(false);
        try
        {
            foreach (var h in Resources.FindObjectsOfTypeAll<UngodlyUiHost>()) Object.Destroy(h.gameObject);
            Harness.Host.Frames(2);
            Assert.Equal(created + 1, UngodlyFrontEnd.HostCreations);
            Assert.True(UngodlyFrontEnd.HostAlive);

            // Resetting the player loop removes the hook and killing the watcher stops it; within
            // 60 frames both come back, installed exactly once.
            PlayerLoop.SetPlayerLoop(PlayerLoop.GetDefaultPlayerLoop());
            Timing.KillCoroutines(UngodlyFrontEnd.WatcherHandle);
            Harness.Host.Frames(60);
            Assert.Equal(installs + 1, UngodlyFrontEnd.LoopInstalls);
            Assert.True(Timing.IsRunning(UngodlyFrontEnd.WatcherHandle));
            Assert.Contains("Ungodly UI host: running | PlayerLoop hook: running", UngodlyFrontEnd.DriverStatus);

            Key("F8");
            Assert.True(GuiRecorder.Find("Status") > 0);
            Key("F8");
            Assert.False(UngodlyGui.Open);
        }
        finally { Host.PluginObject.SetActive(true); }
    }
}
