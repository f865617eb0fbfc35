// The start: plays the game's, the loader's and the engine's part around the plug-in, driven by a scenario.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game;
using MEC;
using Unity.Mathematics;
using UngodlyDNO;
using UnityEngine;

namespace Example;

/// <summary>
/// Holds one battle world at a time and reads scenario commands into it; map rows are buffered
/// across calls, so a scenario must be fed line by line through Command or Run.
/// </summary>
public sealed class Host
{
    public GameWorld Game;
    /// <summary>
    /// Static, so the one plug-in object outlives any Host and any world that NewWorld replaces.
    /// </summary>
    public static GameObject PluginObject;
    readonly TextWriter _out;
    /// <summary>
    /// Non-null only between a map command and its end line; while it is set, Command treats every
    /// line as a map row.
    /// </summary>
    List<string> _mapRows;

    public Host(TextWriter output) => _out = output;

    /// The loader's part: a config folder under the working folder and the plug-in on its own object. Once per process,
    /// as the loader does.
    public static void LoadPlugin()
    {
        // Returns at once when the plug-in already has an instance, so NewWorld can call this for
        // every world.
        if (UngodlyPlugin.Instance != null) return;
        Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
        PluginObject = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(PluginObject);
        PluginObject.AddComponent<UngodlyPlugin>();
        new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
    }

    /// The game's part: a new battle world from map rows; the old one goes away.
    public void NewWorld(IEnumerable<string> rows)
    {
        // The old world is disposed before the new one is built; on the first map Game is null and
        // nothing is disposed.
        Game?.Dispose();
        Game = GameWorld.Create(rows.ToArray());
        LoadPlugin();
    }

    /// The engine's frame, in Unity's order.
    public void Frame()
    {
        EngineLoop.BeginFrame();
        // MEC's segments are stepped around the engine's own update, and RealtimeUpdate runs
        // before the world's update, so whatever the plug-in changes there reaches this frame's
        // systems.
        Timing.RunSegment(Segment.FixedUpdate);
        EngineLoop.Update();
        Timing.RunSegment(Segment.Update);
        Timing.RunSegment(Segment.RealtimeUpdate);
        EngineLoop.RunPlayerLoopUpdate();
        // Skipped before the first map and once the world has been destroyed.
        if (Game != null && Game.World.IsCreated) Game.Update();
        EngineLoop.StepCoroutines();
        EngineLoop.LateUpdate();
        EngineLoop.OnGUI();
        Timing.RunSegment(Segment.EndOfFrame);
        EngineLoop.EndFrame();
    }

    public void Frames(int n)
    {
        for (int i = 0; i < n; i++) Frame();
    }

    public void Run(TextReader scenario)
    {
        string line;
        while ((line = scenario.ReadLine()) != null) Command(line);
    }

    public void Command(string line)
    {
        if (_mapRows != null)
        {
            // Only a line that trims to end closes the map; blank and # lines inside it are kept
            // as rows.
            if (line.Trim() == "end") { NewWorld(_mapRows); _mapRows = null; }
            else _mapRows.Add(line);
            return;
        }
        // A null separator array splits on any whitespace, and empty entries are dropped, so extra
        // spaces between words do no harm.
        var a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and lines starting with # are neither echoed nor run.
        if (a.Length == 0 || a[0].StartsWith("#")) return;
        _out.WriteLine("> " + line.Trim());
        switch (a[0])
        {
            case "map": _mapRows = new List<string>(); break;
            case "unit":
                // Words after the sixth may carry hp=N and power=N, and absent ones pass -1: unit
                // a enemy x 3 4 hp=50 gives hp 50 and power -1.
                var spawned = Game.SpawnUnit(a[1], a[2] == "enemy", a[3], F(a[4]), F(a[5]), Opt(a, "hp", -1f), (int)Opt(a, "power", -1f));
                // broken and hold are matched as whole words anywhere on the line, the first six
                // included.
                if (a.Contains("broken")) Game.EntityManager.RemoveComponent<Unity.Transforms.Rotation>(spawned);
                if (a.Contains("hold")) Game.EntityManager.AddComponent<Components.RawComponents.InHold>(spawned);
                break;
            case "corpse": Game.SpawnCorpse(a[1], a[2] == "enemy", F(a[3]), F(a[4])); break;
            case "order": Game.Order(Game[a[1]], new float2(F(a[2]), F(a[3]))); break;
            case "heading": Game.SetHeading(Game[a[1]], new float2(F(a[2]), F(a[3]))); break;
            case "shoot": Game.Shoot(Game[a[1]], Game[a[2]]); break;
            case "shove": Game.Shove(Game[a[1]], new float2(F(a[2]), F(a[3]))); break;
            case "key":
                // Names parse case-insensitively and an unknown name throws; all keys go down in
                // the order given and come up in reverse, with no frame run in between.
                var keys = a.Skip(1).Select(k => Enum.Parse<KeyCode>(k, true)).ToList();
                foreach (var k in keys) Input.SetKey(k, true);
                foreach (var k in Enumerable.Reverse(keys)) Input.SetKey(k, false);
                break;
            case "mouse": Input.SetMousePosition(new Vector2(F(a[1]), F(a[2]))); break;
            case "wheel": Input.SetScroll(F(a[1])); break;
            case "click": Input.QueueClick(int.Parse(a[1])); break;
            case "frames": Frames(int.Parse(a[1])); break;
            case "set":
                // The label is every word between set and the last word, which is the value: set
                // Mod Enabled false looks up the label Mod Enabled and assigns the string false.
                // First throws when no setting has that label.
                var setting = UngodlyConfig.All.First(s => s.Label == string.Join(" ", a[1..^1]));
                // A string is assigned, so the entry has to convert it to its own type.
                setting.Entry.BoxedValue = a[^1];
                _out.WriteLine(setting.Label + " = " + setting.Entry.BoxedValue);
                break;
            // task start 2.5 outside gives verb start, arg 2.5 and outside true; task stop routine
            // gives arg routine.
            case "task": Task(a[1], a.Length > 2 ? a[2] : "", a.Contains("outside")); break;
            case "show":
                // Any word other than the named views is handed to Game.Describe.
                _out.WriteLine(a[1] switch
                {
                    "screen" => GuiRecorder.Print(),
                    "path" => Game.DescribePath(a[2]),
                    "systems" => SystemsText(),
                    "task" => $"task started at {_task.StartedAt:0.00}s, " + (_task.DoneAt < 0 ? $"not done at {Time.time:0.00}s" : $"done at {_task.DoneAt:0.00}s, {_task.DoneAt - _task.StartedAt:0.00}s later"),
                    "cursor" => $"cursor {Cursor.lockState} visible={Cursor.visible}",
                    "zoom" => $"zoom {Systems.InputSystems.PlayerInputSystem.Zoom:0.##} pointer over UI={Systems.ObjectSelectionSystem.PointerOverUi}",
                    _ => Game.Describe(a[1]),
                });
                break;
            default: _out.WriteLine("unknown command: " + a[0]); break;
        }
    }

    /// Each group's update order (switched-off systems in brackets), and which side's attack search and pathfinding ran.
    string SystemsText() =>
        string.Concat(Game.World.Systems.OfType<Unity.Entities.ComponentSystemGroup>().Select(g => g.GetType().Name + ": "
            + string.Join(", ", g.Systems.Select(s => s.Enabled ? s.GetType().Name : "(" + s.GetType().Name + ")")) + "\n"))
        + $"game AttackSearch ran {Systems.FightSystems.AttackSearchSystem.UpdateCount}x (last frame {Systems.FightSystems.AttackSearchSystem.LastFrame}), "
        + $"game PathFinding ran {Systems.PathFindingSystem.UpdateCount}x (last frame {Systems.PathFindingSystem.LastFrame}); frame {Time.frameCount}\n"
        + $"Ungodly AI unit updates {UngodlyStats.AiTicks}, AI errors {UngodlyStats.AiErrors}; AI active={UngodlyRuntime.AiActive} faulted={UngodlyRuntime.AiFaulted}, "
        + $"path active={UngodlyRuntime.PathActive}, ballistics active={UngodlyRuntime.BallisticsActive}, guard active={UngodlyRuntime.GuardActive}, MEC active={UngodlyRuntime.MecActive}";

    TimedTask _task;

    /// `task start SECONDS [outside]`: a game behaviour (or, with outside, one of the host's own) starts its timed task;
    /// `task stop routine|coroutine|deactivate`: the game stops it by StopCoroutine(routine), StopCoroutine(Coroutine) or SetActive(false).
    void Task(string verb, string arg, bool outside)
    {
        // Any verb other than start is a stop: routine and coroutine stop by handle, and every
        // other argument deactivates the object.
        if (verb == "start")
        {
            // is binds tighter than !=, so this compares whether the current task is an
            // OutsideTask with the outside flag; the object is rebuilt only when that kind
            // changes.
            if (_task == null || _task is OutsideTask != outside)
            {
                if (_task != null) UnityEngine.Object.Destroy(_task.gameObject);
                var go = new GameObject(outside ? "OutsideTask" : "TimedTask");
                _task = outside ? go.AddComponent<OutsideTask>() : go.AddComponent<TimedTask>();
            }
            // Reactivates an object that a stop by deactivation left inactive.
            _task.gameObject.SetActive(true);
            // The redirection counter is read before and after Begin: 4 before and 5 after means
            // the start went to MEC, no change means Unity's own coroutine.
            long redirected = UngodlyStats.CrRedirected;
            _task.Begin(F(arg));
            _out.WriteLine($"task started at {Time.time:0.00}s on {(UngodlyStats.CrRedirected > redirected ? "MEC" : "Unity")}");
        }
        else if (arg == "routine") _task.StopCoroutine(_task.Routine);
        else if (arg == "coroutine") _task.StopCoroutine(_task.Coroutine);
        else _task.gameObject.SetActive(false);
    }

    /// A behaviour of the host's own assembly, not the game's.
    sealed class OutsideTask : TimedTask { }

    /// <summary>
    /// Invariant culture, so 2.5 parses the same in any locale.
    /// </summary>
    static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    static float Opt(string[] a, string name, float fallback)
    {
        var p = a.FirstOrDefault(x => x.StartsWith(name + "="));
        // Takes the text after name=: for hp=50 and name hp it reads from index 3, giving 50.
        return p == null ? fallback : F(p[(name.Length + 1)..]);
    }
}
