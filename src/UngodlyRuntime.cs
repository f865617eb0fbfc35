/*
 * Keeps seven of the plug-in's systems installed in the current default world and decides every
 * frame which of them run. Step, called once a frame by WatchLoop, lets Watch install into a new
 * world or release one that went away, runs HealthCheck every half second to latch a fault when an
 * error counter grows too fast, then lets Apply derive the public Active flags from config, faults
 * and installs and switch the systems to match. Installed follows the order of SystemTypes, which
 * the index constants rely on. ClearFaults undoes faults and reopens failed installs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Systems;
using Systems.ComponentSystemGroups;
using Unity.Entities;
using UnityEngine;

namespace UngodlyDNO
{
    /// <summary>
    /// Installs the seven [DisableAutoCreation] systems into the game's world, switches them (and
    /// the vanilla skips in UngodlyPatches) on and off every frame, and takes a system out of play
    /// when it keeps failing.
    /// </summary>
    public static class UngodlyRuntime
    {
        /// <summary>
        /// Recomputed by Apply on every step; other code reads them to see whether a replacement
        /// system is in charge this frame.
        /// </summary>
        public static bool AiActive;
        public static bool PathActive;
        public static bool BallisticsActive;
        public static bool GuardActive;
        public static bool MecActive;

        /// <summary>
        /// Set by HealthCheck and latched: Check never clears them, only ClearFaults does.
        /// </summary>
        public static bool AiFaulted;
        public static bool PathFaulted;
        public static bool BallisticsFaulted;
        public static bool GuardFaulted;

        /// <summary>
        /// Read by the guard systems to find the snapshot taken before the system they guard.
        /// </summary>
        public static TeleportSnapshotSystemBase SnapCollision;
        /// <summary>
        /// Same as SnapCollision for the movement snapshot; both are null until installed and again
        /// after Release.
        /// </summary>
        public static TeleportSnapshotSystemBase SnapMove;

        /// <summary>
        /// Slots in SystemTypes and Installed; the four guard systems fill 3 to 6 as snapshot,
        /// guard, snapshot, guard.
        /// </summary>
        private const int Ai = 0, Path = 1, Ballistics = 2, FirstGuard = 3;

        private static readonly Type[] SystemTypes =
        {
            typeof(UngodlyAttackSearchSystem),
            typeof(UngodlyPathFindingSystem),
            typeof(UngodlyBallisticsSystem),
            typeof(TeleportSnapshotCollisionSystem),
            typeof(TeleportGuardCollisionSystem),
            typeof(TeleportSnapshotMoveSystem),
            typeof(TeleportGuardMoveSystem)
        };

        /// <summary>
        /// A slot stays null until its system is installed in the current world, and Release
        /// empties all slots.
        /// </summary>
        private static readonly ComponentSystemBase[] Installed = new ComponentSystemBase[SystemTypes.Length];
        private static World _world;
        private static int _installedCount;
        private static float _nextInstallTry;
        private static float _nextHealthCheck;
        /// <summary>
        /// Each error counter's value at the previous health check, so Check sees only the growth
        /// since then.
        /// </summary>
        private static long _seenAi, _seenPath, _seenBal, _seenTp;
        private static string _status = "waiting for the game world";
        private static bool _installErrorReported;
        /// <summary>
        /// After the first error is logged, later step errors are swallowed without a log line.
        /// </summary>
        private static bool _stepErrorReported;

        public static string WorldStatus => _status;

        // ---------------------------------------------------------------- the watcher

        // Runs on MEC's RealtimeUpdate segment, which steps before the ECS simulation each frame,
        // so a flag changed in the menu takes effect in the very next world update. It never ends:
        // the front-end watchdog restarts it if it does.
        public static IEnumerator<float> WatchLoop()
        {
            while (true)
            {
                Step();
                // float.NegativeInfinity is MEC's one-frame wait, so Step runs once per
                // RealtimeUpdate segment.
                yield return float.NegativeInfinity;
            }
        }

        // C# allows no yield inside a try with a catch, so the body lives here.
        private static void Step()
        {
            try
            {
                // Watch comes before Apply so a system installed in this step is switched on in
                // the same step.
                Watch();
                float now = Time.realtimeSinceStartup;
                if (now >= _nextHealthCheck)
                {
                    // Realtime based: a check at 10.2 s sets the next for 10.7 s, whatever the
                    // frame rate.
                    _nextHealthCheck = now + 0.5f;
                    HealthCheck();
                }
                Apply();
            }
            catch (Exception e)
            {
                // Catching here keeps an exception from leaving the iterator, which would end the
                // loop; only the first error is logged.
                if (!_stepErrorReported)
                {
                    _stepErrorReported = true;
                    UngodlyPlugin.Log.LogError("[Runtime] World watcher error: " + e);
                }
            }
        }

        private static void Watch()
        {
            World world = World.DefaultGameObjectInjectionWorld;
            // A world that was replaced or destroyed is released first; a null default world also
            // counts as replaced, since it differs from _world.
            if (_world != null && (world != _world || !_world.IsCreated))
            {
                Release();
            }
            if (world == null || !world.IsCreated)
            {
                _status = "waiting for the game world";
                return;
            }
            if (_world == null)
            {
                _world = world;
                // A newly adopted world gets an immediate install try and a fresh install-error
                // report.
                _nextInstallTry = 0f;
                _installErrorReported = false;
            }
            // Once all seven are in, Watch does nothing more until the world changes.
            if (_installedCount == SystemTypes.Length)
            {
                return;
            }
            // A failed install is retried once a second rather than every frame.
            float now = Time.realtimeSinceStartup;
            if (now < _nextInstallTry)
            {
                return;
            }
            // The next try time is set before Install runs, so a missing group or a failing system
            // waits a full second.
            _nextInstallTry = now + 1f;
            Install(world);
        }

        private static void Install(World world)
        {
            ComponentSystemGroup[] groups =
            {
                world.GetExistingSystem<FightGroup>(),
                world.GetExistingSystem<PathFindingGroup>(),
                world.GetExistingSystem<PhysicsSystemsGroup>()
            };
            for (int g = 0; g < groups.Length; g++)
            {
                // All three groups must exist before any system is added; returning here leaves
                // Installed untouched.
                if (groups[g] == null)
                {
                    _status = "'" + world.Name + "' - waiting for the game's system groups";
                    return;
                }
            }

            bool[] changed = new bool[groups.Length];
            for (int i = 0; i < SystemTypes.Length; i++)
            {
                // Systems already installed are skipped, so a retry only tries the ones that
                // failed.
                if (Installed[i] != null)
                {
                    continue;
                }
                try
                {
                    // GroupIndex throws for a type whose group is not among the three; the catch
                    // leaves its slot null, so it is tried again a second later.
                    int g = GroupIndex(SystemTypes[i], groups);
                    // GetOrCreate and the membership check make a restarted watcher, or a world
                    // that comes back, reuse systems created earlier instead of adding twins.
                    ComponentSystemBase system = world.GetOrCreateSystem(SystemTypes[i]);
                    if (!Contains(groups[g].Systems, system))
                    {
                        groups[g].AddSystemToUpdateList(system);
                        changed[g] = true;
                    }
                    // Apply switches it on in the same step if its flag allows.
                    system.Enabled = false;
                    Installed[i] = system;
                }
                catch (Exception e)
                {
                    // Logged once per world or per ClearFaults, not on every retry.
                    if (!_installErrorReported)
                    {
                        _installErrorReported = true;
                        UngodlyPlugin.Log.LogError("[Runtime] Could not install " + SystemTypes[i].Name + "; the original game system keeps running: " + e);
                    }
                }
            }
            for (int g = 0; g < groups.Length; g++)
            {
                if (changed[g])
                {
                    // Only groups that gained a member are re-sorted, which puts the new system
                    // where its ordering attributes ask.
                    groups[g].SortSystems();
                }
            }

            // as yields null for a slot not yet installed, so the guard systems find no snapshot
            // until it is.
            SnapCollision = Installed[FirstGuard] as TeleportSnapshotCollisionSystem;
            SnapMove = Installed[FirstGuard + 2] as TeleportSnapshotMoveSystem;
            int count = 0;
            for (int i = 0; i < Installed.Length; i++)
            {
                if (Installed[i] != null)
                {
                    count++;
                }
            }
            // A log line only when this pass installed more than before, not on every retry that
            // adds nothing.
            bool grew = count > _installedCount;
            _installedCount = count;
            _status = "'" + world.Name + "' - " + count + " of " + SystemTypes.Length + " Ungodly systems installed";
            if (grew)
            {
                UngodlyPlugin.Log.LogInfo("[Runtime] " + count + " of " + SystemTypes.Length + " Ungodly systems installed in world '" + world.Name + "'.");
            }
        }

        private static int GroupIndex(Type system, ComponentSystemGroup[] groups)
        {
            // With no UpdateInGroup attribute nothing matches and the method throws.
            UpdateInGroupAttribute attribute = system.GetCustomAttribute<UpdateInGroupAttribute>();
            for (int g = 0; g < groups.Length; g++)
            {
                if (attribute != null && groups[g].GetType() == attribute.GroupType)
                {
                    return g;
                }
            }
            throw new InvalidOperationException(system.Name + " names no group of the game's world.");
        }

        private static bool Contains(IReadOnlyList<ComponentSystemBase> list, ComponentSystemBase system)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == system)
                {
                    return true;
                }
            }
            return false;
        }

        // The world went away or was replaced. Systems left in a replaced world that still lives
        // are switched off, so they never run beside the vanilla ones there.
        private static void Release()
        {
            // The name is read while the world may still exist; a destroyed world gets a fixed
            // description.
            string name = _world.IsCreated ? _world.Name : "the old world";
            for (int i = 0; i < Installed.Length; i++)
            {
                try
                {
                    // Enabled is only touched in a world that still exists, and a failure there is
                    // ignored so every slot is still cleared.
                    if (Installed[i] != null && _world.IsCreated)
                    {
                        Installed[i].Enabled = false;
                    }
                }
                catch (Exception)
                {
                }
                Installed[i] = null;
            }
            SnapCollision = null;
            SnapMove = null;
            _world = null;
            // Zero makes the next world's Watch install all seven again.
            _installedCount = 0;
            UngodlyPlugin.Log.LogInfo("[Runtime] Let go of the Ungodly systems in " + name + "; they are installed again in the next game world.");
        }

        // ---------------------------------------------------------------- flags

        private static void Apply()
        {
            // Mod Enabled off makes every flag false, whatever the single settings say.
            bool mod = UngodlyConfig.ModEnabled.Value;
            AiActive = mod && UngodlyConfig.AiEnabled.Value && !AiFaulted && Installed[Ai] != null;
            PathActive = mod && UngodlyConfig.PathEnabled.Value && !PathFaulted && Installed[Path] != null;
            BallisticsActive = mod && UngodlyConfig.BallisticsEnabled.Value && !BallisticsFaulted && Installed[Ballistics] != null;
            // The guards count as installed only when all four slots are filled.
            bool guards = true;
            for (int i = FirstGuard; i < Installed.Length; i++)
            {
                guards &= Installed[i] != null;
            }
            GuardActive = mod && UngodlyConfig.NoTeleportEnabled.Value && !GuardFaulted && guards;
            // MEC redirection needs no installed system, only the two settings.
            MecActive = mod && UngodlyConfig.MecRedirect.Value;

            SetEnabled(Ai, AiActive);
            SetEnabled(Path, PathActive);
            SetEnabled(Ballistics, BallisticsActive);
            // The four teleport systems only make sense together.
            for (int i = FirstGuard; i < Installed.Length; i++)
            {
                SetEnabled(i, GuardActive);
            }
        }

        private static void SetEnabled(int index, bool on)
        {
            ComponentSystemBase system = Installed[index];
            // Enabled is written only when it differs from the wanted state.
            if (system != null && system.Enabled != on)
            {
                system.Enabled = on;
            }
        }

        // ---------------------------------------------------------------- health check

        private static void HealthCheck()
        {
            // A threshold setting of 0 or below is raised to 1, so one new error is enough then.
            int threshold = Math.Max(1, UngodlyConfig.ErrorFallbackThreshold.Value);
            // The counters are 64-bit, so Interlocked.Read gives a whole value even when another
            // thread writes them.
            AiFaulted = Check("Combat AI", Interlocked.Read(ref UngodlyStats.AiErrors), ref _seenAi, AiFaulted, threshold);
            PathFaulted = Check("Pathfinding", Interlocked.Read(ref UngodlyStats.PathErrors), ref _seenPath, PathFaulted, threshold);
            BallisticsFaulted = Check("Ballistics", Interlocked.Read(ref UngodlyStats.BalErrors), ref _seenBal, BallisticsFaulted, threshold);
            GuardFaulted = Check("No-Teleport guard", Interlocked.Read(ref UngodlyStats.TpErrors), ref _seenTp, GuardFaulted, threshold);
        }

        private static bool Check(string name, long count, ref long seen, bool faulted, int threshold)
        {
            // The baseline moves on every check: seen 10, count 25 and threshold 10 give growth
            // 15, so the system faults; with count 18 the growth of 8 stays below it.
            long grown = count - seen;
            seen = count;
            // A faulted system stays faulted here, and its warning is not repeated.
            if (faulted || grown < threshold)
            {
                return faulted;
            }
            UngodlyPlugin.Log.LogWarning("[Runtime] " + name + " hit " + grown + " errors in one half-second check (threshold " + threshold +
                "); it is switched off and the original game system runs until 'Clear faults and retry'. Last error: " + UngodlyStats.LastError);
            return true;
        }

        // The current counts become the new baseline, so errors from before the clear do not
        // fault the system again at the next check.
        public static void ClearFaults()
        {
            AiFaulted = PathFaulted = BallisticsFaulted = GuardFaulted = false;
            _seenAi = Interlocked.Read(ref UngodlyStats.AiErrors);
            _seenPath = Interlocked.Read(ref UngodlyStats.PathErrors);
            _seenBal = Interlocked.Read(ref UngodlyStats.BalErrors);
            _seenTp = Interlocked.Read(ref UngodlyStats.TpErrors);
            // "Retry" also covers a system that failed to install.
            _nextInstallTry = 0f;
            // The next install failure is logged again.
            _installErrorReported = false;
            UngodlyPlugin.Log.LogInfo("[Runtime] Faults cleared; the Ungodly systems take over again where their settings allow.");
        }

        // ---------------------------------------------------------------- status text

        public static string Describe(bool active, bool faulted, bool settingOn)
        {
            // A fault outranks Mod Enabled, which outranks the single setting; with all of these
            // clear, a false active flag is shown as waiting for the game world.
            if (faulted)
            {
                return "FAULTED - original game system running";
            }
            if (!UngodlyConfig.ModEnabled.Value)
            {
                return "off - Mod Enabled is OFF";
            }
            if (!settingOn)
            {
                return "off - original game system";
            }
            return active ? "ACTIVE" : "waiting for the game world";
        }
    }
}
