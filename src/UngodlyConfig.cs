// UngodlyConfig.cs - every user setting, in one place.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using BepInEx.Configuration;
using MEC;
using UnityEngine;

namespace UngodlyDNO
{
    /// <summary>
    /// Holds every user setting as a static BepInEx entry. All of them stay null until Bind runs.
    /// Each entry is created through one of the four helpers below, and that helper also records a
    /// SettingInfo in All, which is how the settings window finds labels, tabs, ranges and steps.
    /// </summary>
    public static class UngodlyConfig
    {
        /// <summary>
        /// This is the ConfigFile given to the most recent Bind call. The entries below belong to
        /// that file.
        /// </summary>
        public static ConfigFile File;

        // ----------------------------------------- General tab
        public static ConfigEntry<KeyboardShortcut> MenuKey;
        public static ConfigEntry<bool> ModEnabled;
        public static ConfigEntry<float> GuiScale;
        public static ConfigEntry<int> ErrorFallbackThreshold;

        // ----------------------------------------- AI tab
        public static ConfigEntry<bool> AiEnabled;
        public static ConfigEntry<bool> UtilityTargeting;
        /// <summary>
        /// The six target weights share one slider shape: 0 to 3 in steps of 0.05. Their defaults
        /// range from 0.5 for priority to 1.0 for proximity.
        /// </summary>
        public static ConfigEntry<float> WeightProximity;
        public static ConfigEntry<float> WeightFinishOff;
        public static ConfigEntry<float> WeightThreat;
        public static ConfigEntry<float> WeightCounter;
        public static ConfigEntry<float> WeightOverkill;
        public static ConfigEntry<float> WeightPriority;
        /// <summary>
        /// Unlike the weights, stickiness is limited to 0 to 1.
        /// </summary>
        public static ConfigEntry<float> TargetStickiness;
        /// <summary>
        /// This entry ranges from 0 to 3 rings, with 1 as the default.
        /// </summary>
        public static ConfigEntry<int> ExtraSearchRings;
        public static ConfigEntry<int> MaxCandidates;
        public static ConfigEntry<float> SearchIntervalScale;
        public static ConfigEntry<bool> HealerTriage;
        public static ConfigEntry<bool> NearestCorpse;
        public static ConfigEntry<bool> KiteEnemies;
        public static ConfigEntry<bool> KitePlayer;
        public static ConfigEntry<float> KiteMargin;

        // ----------------------------------------- Pathfinding tab
        public static ConfigEntry<bool> PathEnabled;
        public static ConfigEntry<bool> DistanceRouting;
        public static ConfigEntry<bool> OctileFields;
        public static ConfigEntry<float> CongestionWeight;
        /// <summary>
        /// The default of 250 sits inside a 25 to 1000 range.
        /// </summary>
        public static ConfigEntry<int> PathRequestsPerFrame;
        public static ConfigEntry<float> PathBudgetMs;
        public static ConfigEntry<int> PathCleanupInterval;

        // ----------------------------------------- Ballistics tab
        public static ConfigEntry<bool> BallisticsEnabled;
        public static ConfigEntry<bool> LeadTargets;
        public static ConfigEntry<float> LeadStrength;
        public static ConfigEntry<float> DispersionScale;
        public static ConfigEntry<bool> IntegratorCorrection;
        public static ConfigEntry<bool> ArcClearance;
        /// <summary>
        /// Allowed values run from 0 to 6 raises, with 3 as the default.
        /// </summary>
        public static ConfigEntry<int> ArcRaiseAttempts;
        public static ConfigEntry<bool> KeepMultishot;

        // ----------------------------------------- No-Teleport tab
        public static ConfigEntry<bool> NoTeleportEnabled;
        public static ConfigEntry<float> NoTeleportTolerance;
        public static ConfigEntry<float> NoTeleportMinStep;
        public static ConfigEntry<bool> NoTeleportCitizens;

        // ----------------------------------------- MEC tab
        public static ConfigEntry<bool> MecRedirect;
        public static ConfigEntry<bool> MecLogRedirects;

        // ----------------------------------------- UI descriptions
        // Layout of every description box: first line is always "Min / Max / Default", then the explanation.

        private static string Num(float v)
        {
            // The format "0.###" keeps at most three decimals and drops trailing zeros. Invariant
            // culture keeps the decimal point as "." on every system locale. For example, 0.05f
            // gives "0.05", 1.0f gives "1" and 2.5f gives "2.5".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Binds a toggle and registers it in All with Kind Toggle. The key doubles as the
        /// on-screen label. No acceptable-value range is attached, so the description header spells
        /// out false and true by hand.
        /// </summary>
        private static ConfigEntry<bool> B(ConfigFile c, string tab, string section, string key, bool def, string explain)
        {
            // For a default of true, the text starts "Min: false (off) | Max: true (on) | Default:
            // true" followed by a newline and the explanation.
            string desc = "Min: false (off) | Max: true (on) | Default: " + (def ? "true" : "false") + "\n" + explain;
            // BepInEx Bind returns the value already stored under this section and key. The
            // default applies only when the file has none.
            ConfigEntry<bool> entry = c.Bind(section, key, def, new ConfigDescription(desc));
            All.Add(new SettingInfo { Tab = tab, Label = key, Explain = explain, Entry = entry, Kind = SettingKind.Toggle });
            return entry;
        }

        /// <summary>
        /// Binds a float setting with an AcceptableValueRange, so BepInEx clamps stored values into
        /// min..max. The step is never given to BepInEx and exists only in the SettingInfo.
        /// </summary>
        private static ConfigEntry<float> F(ConfigFile c, string tab, string section, string key, float def,
            float min, float max, float step, string explain)
        {
            // For GUI Scale this produces "Min: 0.75 | Max: 2.5 | Default: 1" on the first line.
            string desc = "Min: " + Num(min) + " | Max: " + Num(max) + " | Default: " + Num(def) + "\n" + explain;
            ConfigEntry<float> entry = c.Bind(section, key, def, new ConfigDescription(desc, new AcceptableValueRange<float>(min, max)));
            All.Add(new SettingInfo { Tab = tab, Label = key, Explain = explain, Entry = entry, Kind = SettingKind.Slider, Min = min, Max = max, Step = step });
            return entry;
        }

        /// <summary>
        /// Works like F for integers. Min and Max are widened to float in the SettingInfo, and the
        /// step is fixed at 1 so sliders move in whole numbers.
        /// </summary>
        private static ConfigEntry<int> I(ConfigFile c, string tab, string section, string key, int def,
            int min, int max, string explain)
        {
            string desc = "Min: " + min.ToString(CultureInfo.InvariantCulture) + " | Max: " + max.ToString(CultureInfo.InvariantCulture)
                + " | Default: " + def.ToString(CultureInfo.InvariantCulture) + "\n" + explain;
            ConfigEntry<int> entry = c.Bind(section, key, def, new ConfigDescription(desc, new AcceptableValueRange<int>(min, max)));
            // The int bounds used here are small, so the conversion to float keeps them exact.
            All.Add(new SettingInfo { Tab = tab, Label = key, Explain = explain, Entry = entry, Kind = SettingKind.IntSlider, Min = min, Max = max, Step = 1f });
            return entry;
        }

        /// <summary>
        /// Binds a keyboard shortcut with no range check. The default's ToString supplies the
        /// "Default:" text.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> K(ConfigFile c, string tab, string section, string key,
            KeyboardShortcut def, string explain)
        {
            string desc = "Min: any single key | Max: any key plus modifier keys (Ctrl/Alt/Shift) | Default: " + def.ToString() + "\n" + explain;
            ConfigEntry<KeyboardShortcut> entry = c.Bind(section, key, def, new ConfigDescription(desc));
            All.Add(new SettingInfo { Tab = tab, Label = key, Explain = explain, Entry = entry, Kind = SettingKind.Key });
            return entry;
        }

        /// <summary>
        /// Filled in the order Bind creates entries, which is therefore the order of rows within
        /// each tab. It is cleared at the start of Bind, so a repeated Bind does not duplicate
        /// rows.
        /// </summary>
        public static readonly List<SettingInfo> All = new List<SettingInfo>();
        /// <summary>
        /// These are the eight tab captions. Every tab string passed by Bind matches one of them.
        /// No setting in Bind uses "Status".
        /// </summary>
        public static readonly string[] Tabs = { "General", "AI Targeting", "AI Tactics", "Pathfinding", "Ballistics", "No-Teleport", "Coroutines", "Status" };

        /// <summary>
        /// Must run before any entry's Value is read. The tab argument groups rows in the window,
        /// while the numbered section names ("1. General" to "7. Coroutines (MEC Pro)") are the
        /// headings written to the config file. One tab can span several sections or one section
        /// several tabs.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            File = cfg;
            // Without this Clear, a second Bind would append a second copy of every SettingInfo.
            All.Clear();

            // The default shortcut is the single F8 key with no modifiers.
            MenuKey = K(cfg, "General", "1. General", "Menu Key", new KeyboardShortcut(KeyCode.F8),
                "Opens and closes the Ungodly settings window. While it is open the mouse cursor is shown and unlocked, the game "
                + "ignores clicks and mouse-wheel zoom over the window, and when you close it the cursor is handed back to the game "
                + "exactly as it was (confined to the game window, or locked while you directly control a unit).");

            ModEnabled = B(cfg, "General", "1. General", "Mod Enabled", true,
                "Master switch. ON: the Ungodly systems replace the game's combat AI, pathfinding, ballistics and coroutines. "
                + "OFF: every original system takes over again instantly, even mid-battle, with no restart needed.");

            GuiScale = F(cfg, "General", "1. General", "GUI Scale", 1.0f, 0.75f, 2.5f, 0.05f,
                "Size of this settings window. It already grows with your screen resolution; raise this if the text is still too "
                + "small (for example on a 4K screen), lower it for a more compact window.");

            ErrorFallbackThreshold = I(cfg, "General", "1. General", "Error Fallback Threshold", 25, 1, 500,
                "Safety net. If one replacement system hits this many errors inside a single half-second health check, it switches "
                + "itself off and the original game system takes over, so your battle keeps running. Lower = bails out sooner; "
                + "higher = tolerates rare hiccups.");

            // ------------------------------------- AI Targeting
            AiEnabled = B(cfg, "AI Targeting", "2. AI Targeting", "Replace Vanilla Combat AI", true,
                "ON: every soldier, archer, tower crew, caster and enemy uses the Ungodly target-acquisition brain. All original "
                + "behaviours are kept: casting order, forced attacks and casts, Hold, Patrol, Defend, attack-move, towers, gates, "
                + "sieges and kamikaze units. OFF: the original AI runs.");

            // When this is off, the six weights below are still bound and shown, but the
            // description says units fall back to closest-target picking.
            UtilityTargeting = B(cfg, "AI Targeting", "2. AI Targeting", "Utility Targeting", true,
                "ON: units weigh every valid target (distance, wounded enemies, dangerous enemies, armour counters, overkill and "
                + "high-value units) and attack the smartest choice. OFF: units pick the closest valid target like the original "
                + "game, still inside the Ungodly system.");

            // Each weight below uses the same 0 to 3 range and 0.05 step, and 0 removes that
            // factor from scoring.
            WeightProximity = F(cfg, "AI Targeting", "2. AI Targeting", "Proximity Weight", 1.0f, 0f, 3f, 0.05f,
                "How much being close matters when choosing a target. Higher = units stick to nearby enemies and waste less time "
                + "walking; lower = they reach further for a better target. 0 ignores distance completely.");

            WeightFinishOff = F(cfg, "AI Targeting", "2. AI Targeting", "Finish-Off Weight", 0.8f, 0f, 3f, 0.05f,
                "How much units prefer badly wounded targets. Higher = more enemies are finished off quickly, so their numbers drop "
                + "faster; lower = damage is spread more evenly. 0 ignores target health.");

            WeightThreat = F(cfg, "AI Targeting", "2. AI Targeting", "Threat Weight", 0.7f, 0f, 3f, 0.05f,
                "How much units prefer targets that deal a lot of damage. Higher = your archers delete enemy damage-dealers and "
                + "heavy hitters first; lower = they ignore how dangerous a target is. 0 turns this off.");

            WeightCounter = F(cfg, "AI Targeting", "2. AI Targeting", "Armour Counter Weight", 0.9f, 0f, 3f, 0.05f,
                "How much units prefer targets their weapon is strong against, using the game's own armour-versus-weapon damage "
                + "table. Higher = every weapon seeks the armour it beats and avoids wasted hits; 0 ignores armour.");

            WeightOverkill = F(cfg, "AI Targeting", "2. AI Targeting", "Overkill Avoidance Weight", 0.8f, 0f, 3f, 0.05f,
                "How much units avoid piling onto a target that other attackers are already about to kill. Higher = volleys spread "
                + "across more enemies with less wasted damage; 0 lets everyone hit the same target.");

            WeightPriority = F(cfg, "AI Targeting", "2. AI Targeting", "Priority Target Weight", 0.5f, 0f, 3f, 0.05f,
                "How much units prefer high power-level units such as heroes, champions and elite troops. Higher = elites get focused "
                + "down; 0 treats every unit the same. Your 'defend priority' orders are always respected.");

            TargetStickiness = F(cfg, "AI Targeting", "2. AI Targeting", "Target Stickiness", 0.25f, 0f, 1f, 0.05f,
                "Bonus for the target a unit is already fighting, so it does not flip between targets every second. Higher = more "
                + "committed to the current fight; lower = switches as soon as something better shows up.");

            ExtraSearchRings = I(cfg, "AI Targeting", "2. AI Targeting", "Extra Search Rings", 1, 0, 3,
                "How many extra rings of the game's search grid a unit examines after the first ring that contains an enemy. 0 = "
                + "nearest ring only (fastest); higher = a wider choice of targets for a little more CPU.");

            MaxCandidates = I(cfg, "AI Targeting", "2. AI Targeting", "Max Candidates Per Search", 24, 4, 96,
                "Hard cap on how many enemies one unit scores in a single search. Higher = better choices in huge battles; lower = "
                + "lighter CPU load when thousands of units are fighting.");

            // This scales the rhythm, with 0.25 as the fastest and 3 as the slowest allowed. For
            // example, 0.5 would halve the described 0.8 to 1.2 second interval to 0.4 to 0.6
            // seconds.
            SearchIntervalScale = F(cfg, "AI Targeting", "2. AI Targeting", "Search Interval Scale", 1.0f, 0.25f, 3f, 0.05f,
                "How often idle units look for new targets. 1.0 = the original rhythm (every 0.8 to 1.2 seconds). Lower = sharper "
                + "reactions but more CPU; higher = lazier units and more FPS.");

            // ------------------------------------- AI Tactics
            HealerTriage = B(cfg, "AI Tactics", "3. AI Tactics", "Healer Triage", true,
                "ON: healers choose who to heal by how hurt they are, whether they are fighting right now, how close they are and how "
                + "valuable they are. OFF: the original 'lowest health in range' rule.");

            NearestCorpse = B(cfg, "AI Tactics", "3. AI Tactics", "Nearest Corpse Resurrection", true,
                "ON: resurrectors (yours and the enemy's) raise the nearest corpse in range. OFF: the original rule, which takes "
                + "whichever corpse the search grid returns first.");

            KiteEnemies = B(cfg, "AI Tactics", "3. AI Tactics", "Ranged Kiting (Enemies)", true,
                "ON: enemy archers and ranged casters that get rushed inside their minimum range step back to a safe distance and "
                + "keep shooting, instead of dropping their target. OFF: original behaviour.");

            KitePlayer = B(cfg, "AI Tactics", "3. AI Tactics", "Ranged Kiting (Your Units)", false,
                "Same as above for your own free-moving ranged units. Units on Hold, Defend or Patrol, and units with a forced "
                + "target, never kite, so your orders always win. OFF by default.");

            // Steps of 0.25 cells between 0.5 and 8.
            KiteMargin = F(cfg, "AI Tactics", "3. AI Tactics", "Kite Distance Margin", 2.0f, 0.5f, 8f, 0.25f,
                "Extra distance, in map cells, that a kiting unit puts between itself and a rushing enemy beyond its minimum range. "
                + "Higher = safer but more walking; lower = tighter footwork.");

            // ------------------------------------- Pathfinding
            PathEnabled = B(cfg, "Pathfinding", "4. Pathfinding", "Replace Vanilla Pathfinding", true,
                "ON: the Ungodly pathfinder builds every route and flow field for all units, citizens and enemies. OFF: the original pathfinder.");

            DistanceRouting = B(cfg, "Pathfinding", "4. Pathfinding", "Distance-Weighted Routing", true,
                "ON: routes between map regions are chosen by real walking distance. The original only counts how many regions a "
                + "route crosses, which can send armies the long way round. OFF: original hop-count routing.");

            OctileFields = B(cfg, "Pathfinding", "4. Pathfinding", "8-Direction Flow Fields", true,
                "ON: flow fields use true 8-direction shortest paths that never cut wall corners, which removes the zig-zag "
                + "'staircase' walking. OFF: the original 4-direction fields.");

            CongestionWeight = F(cfg, "Pathfinding", "4. Pathfinding", "Congestion Avoidance", 0.35f, 0f, 2f, 0.05f,
                "How strongly new routes avoid map regions already packed with units of the same side, so reinforcements flow around "
                + "traffic jams. 0 = off; higher = stronger detours around crowds.");

            // This is the only setting whose description states the original value, 250, which is
            // also its default.
            PathRequestsPerFrame = I(cfg, "Pathfinding", "4. Pathfinding", "New Paths Per Frame", 250, 25, 1000,
                "Maximum number of brand-new routes solved per frame across both sides (the original uses 250). Higher = huge orders "
                + "resolve faster; lower = smoother FPS when thousands of units are ordered at once.");

            // Half-millisecond steps from 0.5 to 20 ms.
            PathBudgetMs = F(cfg, "Pathfinding", "4. Pathfinding", "Path Time Budget (ms)", 4.0f, 0.5f, 20f, 0.5f,
                "Time the pathfinder may spend per frame on new routes. It runs on a worker thread; requests over budget simply wait "
                + "for the next frame. Higher = faster orders; lower = steadier frame times.");

            PathCleanupInterval = I(cfg, "Pathfinding", "4. Pathfinding", "Path Cache Cleanup Interval", 8, 1, 60,
                "Every how many frames unused routes and flow fields are cleaned out of memory. 1 = every frame (like the original); "
                + "higher = less CPU work for slightly more memory.");

            // ------------------------------------- Ballistics
            BallisticsEnabled = B(cfg, "Ballistics", "5. Ballistics", "Replace Vanilla Ballistics", true,
                "ON: every arrow, bolt, stone and tower shot fired at a unit gets a new trajectory solved at the moment it leaves the "
                + "weapon. OFF: the original aiming.");

            LeadTargets = B(cfg, "Ballistics", "5. Ballistics", "Lead Moving Targets", true,
                "ON: shots are aimed where a moving target will be when the projectile arrives (a true intercept). The original "
                + "freezes its aim point when the draw animation starts. OFF: aim at the target's current position.");

            LeadStrength = F(cfg, "Ballistics", "5. Ballistics", "Lead Strength", 1.0f, 0f, 1.5f, 0.05f,
                "How much of the target's movement is predicted. 1.0 = full prediction; below 1 = partial lead; above 1 = over-lead. "
                + "0 disables leading.");

            DispersionScale = F(cfg, "Ballistics", "5. Ballistics", "Dispersion Scale", 1.0f, 0f, 3f, 0.05f,
                "Size of the natural round scatter around the aim point, growing with distance like the original. The original uses a "
                + "square scatter that misses more toward the corners. 1.0 = original spread size; 0 = pin-point; 3 = very inaccurate.");

            IntegratorCorrection = B(cfg, "Ballistics", "5. Ballistics", "Integrator-Exact Arcs", true,
                "ON: arcs are corrected for the game's own 60-steps-per-second projectile physics, so shots land exactly where aimed "
                + "instead of slightly long. OFF: uncorrected arcs.");

            ArcClearance = B(cfg, "Ballistics", "5. Ballistics", "Obstacle-Clearing Arcs", true,
                "ON: if a shot's arc would clip a wall, gate or palisade on the way, the arc is raised until it clears. Tower shots "
                + "already use the game's high tower arc and are left as they are. OFF: shots may hit obstacles in the way.");

            ArcRaiseAttempts = I(cfg, "Ballistics", "5. Ballistics", "Arc Raise Attempts", 3, 0, 6,
                "How many times an arc may be raised to clear an obstacle. Each attempt lifts the arc peak by 30 percent. 0 disables raising.");

            KeepMultishot = B(cfg, "Ballistics", "5. Ballistics", "Preserve Multishot Pattern", true,
                "ON: extra projectiles from multishot skills keep their spread pattern around the new aim point. OFF: every projectile "
                + "uses the round scatter.");

            // ------------------------------------- No-Teleport
            NoTeleportEnabled = B(cfg, "No-Teleport", "6. No-Teleport", "Block Teleports", true,
                "ON: units never jump. The game's collision and movement code sometimes snaps a stuck unit several cells in one frame, "
                + "even through walls. With this ON they walk there at a believable speed instead, and snaps through walls are refused. "
                + "OFF: original snapping.");

            // The tolerance is a multiple of the unit's top speed, and Minimum Step below adds a
            // fixed allowance in cells on top of it.
            NoTeleportTolerance = F(cfg, "No-Teleport", "6. No-Teleport", "Speed Tolerance", 6.0f, 2f, 20f, 0.5f,
                "How many times a unit's own top speed a single frame of movement may reach before it counts as a teleport. Higher = "
                + "allows faster legitimate bursts (charges, fear, speed skills); lower = stricter.");

            NoTeleportMinStep = F(cfg, "No-Teleport", "6. No-Teleport", "Minimum Step", 0.35f, 0.05f, 3f, 0.05f,
                "Extra distance, in map cells, allowed per frame on top of the speed limit, so crowd shoves and tiny corrections "
                + "are never blocked.");

            NoTeleportCitizens = B(cfg, "No-Teleport", "6. No-Teleport", "Guard Citizens & Workers", true,
                "ON: villagers, workers and caravans are protected from teleports too. OFF: only soldiers and enemies are guarded.");

            // ------------------------------------- MEC
            MecRedirect = B(cfg, "Coroutines", "7. Coroutines (MEC Pro)", "Run Game Coroutines On MEC Pro", true,
                "ON: the game's own coroutines (music fades, window moves and timed UI tasks) run on More Effective Coroutines Pro "
                + "instead of Unity's coroutine scheduler. They behave identically, including stopping when the game stops them or "
                + "disables their object. OFF: Unity coroutines.");

            // StartCoroutinePrefix reads this Value on every redirect, so toggling it affects the
            // next redirect without a restart.
            MecLogRedirects = B(cfg, "Coroutines", "7. Coroutines (MEC Pro)", "Log Coroutine Redirects", false,
                "ON: writes a line to the BepInEx log every time a game coroutine is moved onto MEC Pro. Useful for troubleshooting; "
                + "leave OFF normally.");
        }
    }

    /// <summary>
    /// Moves the game's own coroutines onto MEC Pro while Unity still owns their lifetime. The
    /// prefixes wrap each routine in a Proxy that Unity runs in its place. Translate steps the real
    /// routine inside MEC and turns Unity yield instructions into MEC waits. The two maps link each
    /// proxy to its Unity handle and to the game's enumerator, so stop calls and nested waits can
    /// find it.
    /// </summary>
    public static class MecBridge
    {
        /// <summary>
        /// Passed to every RunCoroutine here, so all redirected MEC coroutines share one tag.
        /// </summary>
        public const string Tag = "UngodlyGameCoroutine";

        /// <summary>
        /// Keyed by the Unity handle returned for a proxy. StopCoroutine(Coroutine) uses it, and so
        /// does Translate when a routine yields another game coroutine.
        /// </summary>
        private static readonly Dictionary<Coroutine, Proxy> ByCoroutine = new Dictionary<Coroutine, Proxy>();
        /// <summary>
        /// Keyed by the game's own enumerator and used for StopCoroutine(IEnumerator). If the same
        /// enumerator is started twice, the later proxy overwrites the entry. Forget's identity
        /// check keeps the older proxy's cleanup from removing it.
        /// </summary>
        private static readonly Dictionary<System.Collections.IEnumerator, Proxy> ByRoutine = new Dictionary<System.Collections.IEnumerator, Proxy>();
        /// <summary>
        /// Caches per type whether its assembly belongs to the game, so the assembly name is read
        /// only once per type.
        /// </summary>
        private static readonly Dictionary<Type, bool> GameTypes = new Dictionary<Type, bool>();

        /// <summary>
        /// Resolved lazily by SecondsOf. The bool records that the lookup ran, so a failed lookup
        /// (null) is not retried on every wait.
        /// </summary>
        private static System.Reflection.FieldInfo _waitSecondsField;
        private static bool _waitSecondsResolved;

        /// <summary>
        /// Set while the bridge itself calls StartCoroutine or StopCoroutine. Those inner calls
        /// then pass straight through the prefixes instead of being redirected again. Being
        /// thread-static, each thread sees its own flag, which starts false.
        /// </summary>
        [ThreadStatic]
        private static bool _bypass;

        /// <summary>
        /// Counts registered proxies that Unity still ticks. One stopped by StopAllCoroutines or a
        /// disabled object stays registered until its driver next steps, which a long wait delays.
        /// </summary>
        public static int Running
        {
            get
            {
                // A proxy counts when it is unfinished and its LastTick is this frame or the
                // previous one. For example, at frame 100 a LastTick of 99 counts, but 98 does
                // not.
                int count = 0;
                foreach (Proxy proxy in ByCoroutine.Values)
                    if (!proxy.Finished && Time.frameCount - proxy.LastTick <= 1) count++;
                return count;
            }
        }

        /// <summary>
        /// Only MonoBehaviours from the game's assemblies are redirected. Types from Unity, BepInEx
        /// or other mods keep Unity's scheduler.
        /// </summary>
        private static bool IsGameType(Type type)
        {
            bool cached;
            if (GameTypes.TryGetValue(type, out cached)) return cached;
            string asm = type.Assembly.GetName().Name;
            // Matches two exact assembly names or one name prefix, using ordinal comparison so
            // culture rules cannot change the match.
            cached = asm == "DNO.Main" || asm == "Assembly-CSharp" || asm.StartsWith("Door407.", StringComparison.Ordinal);
            GameTypes[type] = cached;
            return cached;
        }

        // Prefix for MonoBehaviour.StartCoroutine(IEnumerator). Returns false to skip the original
        // method when the routine has been moved onto MEC Pro.
        public static bool StartCoroutinePrefix(MonoBehaviour __instance, System.Collections.IEnumerator routine, ref Coroutine __result)
        {
            // These early exits cover the bridge's own inner call, a null routine, and MEC being
            // inactive. Returning true lets Unity's original StartCoroutine run unchanged.
            if (_bypass || routine == null || !UngodlyRuntime.MecActive) return true;

            Proxy proxy;
            Coroutine coroutine;
            try
            {
                // The object cast tests for a true null reference only, not Unity's
                // destroyed-object equality. Inactive hosts and non-game types keep the original
                // method, so Unity's own handling applies to them.
                if ((object)__instance == null || !IsGameType(__instance.GetType()) || !__instance.gameObject.activeInHierarchy)
                    return true;

                // Started stays false for now, so the proxy's MoveNext keeps returning true while
                // the MEC driver is not yet registered.
                proxy = new Proxy { Routine = routine };

                _bypass = true;
                // Unity steps a new coroutine up to its first yield inside StartCoroutine. That
                // first call stamps LastTick with the current frame, which Translate's first Alive
                // check depends on. With LastTick still -1, Alive would end the routine before it
                // began.
                try { coroutine = __instance.StartCoroutine(proxy); }
                finally { _bypass = false; }

                // If Unity hands back no handle, nothing is registered and the original method
                // runs with the routine.
                if (coroutine == null) return true;

                proxy.UnityCoroutine = coroutine;
                ByCoroutine[coroutine] = proxy;
                ByRoutine[routine] = proxy;
            }
            catch (Exception exception)
            {
                // A failure before the driver exists is counted as a coroutine error, and the
                // routine falls back to Unity's own scheduler.
                UngodlyStats.Fail(ref UngodlyStats.CrErrors, exception);
                return true;
            }

            // Register the MEC driver only once the proxy is in the tables.
            try
            {
                // The proxy is already in both maps at this point, so a stop or a nested wait
                // issued from within the routine's first step can find it.
                proxy.Handle = MEC.Timing.RunCoroutine(Translate(routine, __instance, proxy), MEC.Segment.Update, Tag);
            }
            catch (Exception exception)
            {
                // Marking the proxy Finished makes its MoveNext return false, so Unity ends the
                // proxy at its next step.
                proxy.Finished = true;
                UngodlyStats.Fail(ref UngodlyStats.CrErrors, exception);
            }
            finally
            {
                // Set in finally so that on both success and failure the proxy stops returning
                // true unconditionally. From here on, MoveNext follows Finished and whether the
                // MEC handle is still running.
                proxy.Started = true;
            }

            // This covers a driver that failed to start or already completed within RunCoroutine.
            // Its handle is killed so no MEC entry outlives the proxy.
            if (proxy.Finished) MEC.Timing.KillCoroutines(proxy.Handle);

            // The game receives the proxy's Unity handle. Later StopCoroutine(handle) calls and
            // yields on that handle then reach ByCoroutine.
            __result = coroutine;
            Interlocked.Increment(ref UngodlyStats.CrRedirected);

            // Logging is wrapped separately so a logging failure cannot undo a redirect that
            // already succeeded.
            try
            {
                if (UngodlyConfig.MecLogRedirects.Value)
                    UngodlyPlugin.Log.LogInfo("[MEC Pro] " + __instance.GetType().FullName + " coroutine " + routine.GetType().Name + " now runs on MEC Pro.");
            }
            catch (Exception) { }

            // Returning false skips Unity's StartCoroutine, so the routine is never run twice.
            return false;
        }

        /// <summary>
        /// Handles a stop by enumerator. Unity only ever saw the proxy, never the game's
        /// enumerator, so the original method could not find it. The prefix stops both sides itself
        /// and returns false. Enumerators it never redirected fall through to Unity.
        /// </summary>
        public static bool StopRoutinePrefix(MonoBehaviour __instance, System.Collections.IEnumerator routine)
        {
            if (_bypass || routine == null) return true;

            Proxy proxy;
            if (!ByRoutine.TryGetValue(routine, out proxy)) return true;

            Kill(proxy);

            // The Unity handle still lives inside the object; stop it too so both sides agree.
            if (proxy.UnityCoroutine != null && (object)__instance != null)
            {
                _bypass = true;
                try { __instance.StopCoroutine(proxy.UnityCoroutine); }
                catch (Exception) { }
                finally { _bypass = false; }
            }
            return false;
        }

        /// <summary>
        /// A void prefix always lets the original run. Unity stops the proxy handle itself, while
        /// this prefix only kills the MEC side and drops the proxy from the maps.
        /// </summary>
        public static void StopCoroutinePrefix(Coroutine routine)
        {
            if (_bypass || routine == null) return;

            Proxy proxy;
            if (ByCoroutine.TryGetValue(routine, out proxy)) Kill(proxy);
        }

        /// <summary>
        /// The Started guard avoids killing the default handle of a proxy whose driver was never
        /// registered. Setting Finished makes any later MoveNext or Alive check report stopped.
        /// </summary>
        private static void Kill(Proxy proxy)
        {
            // Only kill handles that were actually started and are still running.
            if (proxy.Started && !proxy.Finished) MEC.Timing.KillCoroutines(proxy.Handle);
            proxy.Finished = true;
            Forget(proxy);
        }

        /// <summary>
        /// Removes a map entry only when it still points at this proxy. A newer proxy registered
        /// under the same key therefore survives.
        /// </summary>
        private static void Forget(Proxy proxy)
        {
            Proxy entry;
            if (proxy.UnityCoroutine != null && ByCoroutine.TryGetValue(proxy.UnityCoroutine, out entry) && entry == proxy)
                ByCoroutine.Remove(proxy.UnityCoroutine);
            if (proxy.Routine != null && ByRoutine.TryGetValue(proxy.Routine, out entry) && entry == proxy)
                ByRoutine.Remove(proxy.Routine);
        }

        /// <summary>
        /// The host is typed as MonoBehaviour, so host == null uses Unity's equality and also
        /// treats a destroyed host as gone. A gap of one frame since the proxy's last tick is
        /// tolerated. Two or more frames means Unity stopped stepping the proxy, for example
        /// through StopAllCoroutines or a disabled object.
        /// </summary>
        private static bool Alive(MonoBehaviour host, Proxy proxy)
        {
            if (proxy.Finished || host == null || !host.gameObject.activeInHierarchy) return false;
            // Unity must still be ticking the proxy coroutine; otherwise it has been stopped.
            return Time.frameCount - proxy.LastTick <= 1;
        }

        private static float SecondsOf(WaitForSeconds wait)
        {
            // Harmony AccessTools looks up the private seconds field of WaitForSeconds once. The
            // resolved flag keeps a missing field from being looked up again.
            if (!_waitSecondsResolved)
            {
                _waitSecondsResolved = true;
                _waitSecondsField = HarmonyLib.AccessTools.Field(typeof(WaitForSeconds), "m_Seconds");
            }
            // With no field found the wait becomes 0 seconds. Otherwise the boxed float is
            // unboxed.
            return _waitSecondsField == null ? 0f : (float)_waitSecondsField.GetValue(wait);
        }

        /// <summary>
        /// Runs the game's enumerator and any enumerators it yields as one MEC coroutine. A stack
        /// holds the nesting, and each Unity yield instruction becomes an MEC wait or a per-frame
        /// poll. A child enumerator that finishes is popped, and its parent continues in the same
        /// step without losing a frame.
        /// </summary>
        private static IEnumerator<float> Translate(System.Collections.IEnumerator root, MonoBehaviour host, Proxy proxy)
        {
            var stack = new Stack<System.Collections.IEnumerator>();
            stack.Push(root);
            try
            {
                while (stack.Count > 0)
                {
                    // Checked before every step of game code, so a stopped or disabled host never
                    // runs another line of its routine.
                    if (!Alive(host, proxy)) yield break;

                    var current = stack.Peek();
                    bool more = false;
                    bool faulted = false;
                    object yielded = null;
                    try
                    {
                        // Stepping is kept in its own try/catch because C# forbids yield return
                        // inside a try that has a catch. The flags carry the result out to the
                        // yields below.
                        more = current.MoveNext();
                        // Current is read only after a successful MoveNext, when it holds the
                        // object the routine yielded.
                        if (more) yielded = current.Current;
                    }
                    catch (Exception exception)
                    {
                        // The original coroutine stops when it throws; the rest of the stack is
                        // abandoned just like Unity abandons a faulted coroutine.
                        UnityEngine.Debug.LogException(exception);
                        Interlocked.Increment(ref UngodlyStats.CrErrors);
                        faulted = true;
                    }

                    if (faulted) yield break;

                    // An exhausted enumerator is popped and the loop steps its parent at once.
                    // When the root is popped, the loop ends.
                    if (!more)
                    {
                        stack.Pop();
                        continue;
                    }

                    if (yielded == null)
                    {
                        // "Wait a frame".
                        yield return float.NegativeInfinity;
                    }
                    else if (yielded is WaitForSeconds)
                    {
                        // MEC's WaitForSeconds turns the duration into a resume time on MEC's
                        // clock.
                        yield return Timing.WaitForSeconds(SecondsOf((WaitForSeconds)yielded));
                    }
                    else if (yielded is CustomYieldInstruction)
                    {
                        var custom = (CustomYieldInstruction)yielded;
                        // keepWaiting is polled once per frame, and Alive is rechecked on each
                        // poll so a stopped host does not keep waiting.
                        while (custom.keepWaiting)
                        {
                            if (!Alive(host, proxy)) yield break;
                            yield return float.NegativeInfinity;
                        }
                    }
                    else if (yielded is AsyncOperation)
                    {
                        var operation = (AsyncOperation)yielded;
                        // The operation is polled once per frame until isDone, with the same
                        // liveness check as above.
                        while (!operation.isDone)
                        {
                            if (!Alive(host, proxy)) yield break;
                            yield return float.NegativeInfinity;
                        }
                    }
                    else if (yielded is WaitForEndOfFrame)
                    {
                        // Pulse runs one step in MEC's EndOfFrame segment. Waiting until it
                        // finishes resumes this routine after that end-of-frame slot. The
                        // FixedUpdate branch below does the same in the FixedUpdate segment.
                        yield return Timing.WaitUntilDone(Timing.RunCoroutine(Pulse(), MEC.Segment.EndOfFrame));
                    }
                    else if (yielded is WaitForFixedUpdate)
                    {
                        yield return Timing.WaitUntilDone(Timing.RunCoroutine(Pulse(), MEC.Segment.FixedUpdate));
                    }
                    else if (yielded is Coroutine)
                    {
                        // Waiting on another one of the game's coroutines.
                        Proxy other;
                        // When the yielded handle belongs to another redirected routine, this one
                        // waits until that proxy finishes or its MEC handle stops running.
                        if (ByCoroutine.TryGetValue((Coroutine)yielded, out other))
                        {
                            while (!other.Finished && Timing.IsRunning(other.Handle))
                            {
                                if (!Alive(host, proxy)) yield break;
                                yield return float.NegativeInfinity;
                            }
                        }
                        else
                        {
                            // A real Unity coroutine, not one of ours.
                            var box = new NativeWait();
                            UngodlyFrontEnd.CoroutineRunner.StartCoroutine(WaitNative((Coroutine)yielded, box));
                            while (!box.Done)
                            {
                                if (!Alive(host, proxy)) yield break;
                                yield return float.NegativeInfinity;
                            }
                        }
                    }
                    else if (yielded is System.Collections.IEnumerator)
                    {
                        // Unity would run the nested enumerator itself; iterate it here instead.
                        stack.Push((System.Collections.IEnumerator)yielded);
                    }
                    else
                    {
                        // Any other yielded object is treated as a one-frame wait.
                        yield return float.NegativeInfinity;
                    }
                }
            }
            finally
            {
                // Runs however the loop ends, including yield break and disposal of the iterator.
                // Once Finished is set, the proxy's next MoveNext returns false and Unity retires
                // it.
                proxy.Finished = true;
                Forget(proxy);
            }
        }

        /// <summary>
        /// Yields a single frame and ends. Where it ends is decided by the segment it is started
        /// in.
        /// </summary>
        private static IEnumerator<float> Pulse()
        {
            yield return float.NegativeInfinity;
        }

        /// <summary>
        /// Runs on Unity's scheduler so it can wait on a native Coroutine, which MEC cannot wait on
        /// directly.
        /// </summary>
        private static System.Collections.IEnumerator WaitNative(Coroutine coroutine, NativeWait box)
        {
            yield return coroutine;
            box.Done = true;
        }

        /// <summary>
        /// A reference box is needed because an iterator method cannot take ref parameters.
        /// </summary>
        private sealed class NativeWait
        {
            public bool Done;
        }

        /// <summary>
        /// The enumerator Unity runs in place of the game's routine. It does no game work itself.
        /// Each MoveNext stamps the frame and reports whether the redirected routine should still
        /// count as running.
        /// </summary>
        private sealed class Proxy : System.Collections.IEnumerator
        {
            public bool Started;
            public bool Finished;
            public MEC.CoroutineHandle Handle;
            public System.Collections.IEnumerator Routine;
            public Coroutine UnityCoroutine;
            /// <summary>
            /// Stays -1 until Unity first steps the proxy. After that it holds the frame of the
            /// last step, which Running and Alive compare against.
            /// </summary>
            public int LastTick = -1;

            /// <summary>
            /// Yielding null makes Unity step the proxy again on the next frame, so LastTick is
            /// refreshed every frame while it lives.
            /// </summary>
            public object Current { get { return null; } }

            public bool MoveNext()
            {
                LastTick = Time.frameCount;
                // The order of checks sets the reported state: unstarted keeps the proxy alive,
                // finished ends it, and otherwise it mirrors the MEC handle.
                if (!Started) return true;
                if (Finished) return false;
                return Timing.IsRunning(Handle);
            }

            /// <summary>
            /// Left empty; the bridge never rewinds a proxy.
            /// </summary>
            public void Reset() { }
        }
    }
}
