/*
 * Installs Harmony patches that do four things. They hand attack search and path finding to this
 * mod while its runtime flags are set. They keep the game cursor and pointer checks from acting
 * while the mod's window is open and under the mouse. They send MonoBehaviour coroutine start and
 * stop calls to MecBridge. Each attempt in Apply is counted in Applied or Failed, and the totals
 * are logged at the end. Mouse-wheel reads inside PlayerInputSystem are rewritten in IL to go
 * through FilteredScrollDelta.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Systems;
using Systems.FightSystems;
using UnityEngine;

namespace UngodlyDNO
{
	static class UngodlyPatches
	{
		public static int Applied;
		public static int Failed;
		public static int ScrollSites;

		/// <summary>
		/// Apply sets this before scanning PlayerInputSystem, and both CallsScrollGetter and
		/// ScrollTranspiler compare against it, so it must be assigned before either runs.
		/// </summary>
		static MethodInfo _scrollGetter;

		public static void Apply(Harmony harmony)
		{
			Patch(harmony, AccessTools.Method(typeof(AttackSearchSystem), "OnUpdateSimulation"),
				typeof(UngodlyPatches), "SkipVanillaAttackSearch", null, null);
			Patch(harmony, AccessTools.Method(typeof(PathFindingSystem), "OnUpdateSimulation"),
				typeof(UngodlyPatches), "SkipVanillaPathFinding", null, null);
			Patch(harmony, AccessTools.Method(typeof(GameCursorSystem), "OnUpdate"),
				typeof(UngodlyPatches), "GameCursorPrefix", null, null);
			Patch(harmony, AccessTools.Method(typeof(UnityEngine.EventSystems.EventSystem), "IsPointerOverGameObject", Type.EmptyTypes),
				typeof(UngodlyPatches), null, "PointerOverPostfix", null);

			_scrollGetter = AccessTools.PropertyGetter(typeof(Input), "mouseScrollDelta");
			// Only methods declared directly on PlayerInputSystem are scanned, and abstract ones
			// are skipped because they have no body to read. Each method whose IL calls the getter
			// gets its own transpiler patch.
			foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Systems.InputSystems.PlayerInputSystem)))
			{
				if (method.IsAbstract) continue;
				if (!CallsScrollGetter(method)) continue;
				Patch(harmony, method, typeof(UngodlyPatches), null, null, "ScrollTranspiler");
			}

			Patch(harmony, AccessTools.Method(typeof(MonoBehaviour), "StartCoroutine", new Type[] { typeof(System.Collections.IEnumerator) }),
				typeof(MecBridge), "StartCoroutinePrefix", null, null);
			Patch(harmony, AccessTools.Method(typeof(MonoBehaviour), "StopCoroutine", new Type[] { typeof(System.Collections.IEnumerator) }),
				typeof(MecBridge), "StopRoutinePrefix", null, null);
			Patch(harmony, AccessTools.Method(typeof(MonoBehaviour), "StopCoroutine", new Type[] { typeof(UnityEngine.Coroutine) }),
				typeof(MecBridge), "StopCoroutinePrefix", null, null);

			UngodlyPlugin.Log.LogInfo("[Harmony] " + Applied + " patches applied, " + Failed + " failed, "
				+ ScrollSites + " mouse-wheel call site(s) rewritten.");
		}

		static void Patch(Harmony harmony, MethodBase target, Type owner, string prefix, string postfix, string transpiler)
		{
			if (target == null)
			{
				Failed++;
				// The target is null here, so the log names the patch method instead.
				UngodlyPlugin.Log.LogWarning("[Harmony] Patch target not found for " + (prefix ?? postfix ?? transpiler) + ".");
				return;
			}
			try
			{
				harmony.Patch(target,
					prefix != null ? new HarmonyMethod(owner, prefix) : null,
					postfix != null ? new HarmonyMethod(owner, postfix) : null,
					transpiler != null ? new HarmonyMethod(owner, transpiler) : null);
				Applied++;
			}
			catch (Exception ex)
			{
				Failed++;
				UngodlyPlugin.Log.LogError("[Harmony] Failed to patch " + target.DeclaringType + "." + target.Name + ": " + ex);
			}
		}

		// Only touch handlers that actually consume the scroll wheel.
		static bool CallsScrollGetter(MethodInfo method)
		{
			// Any failure to read the IL is swallowed and treated as no call, so that method is
			// left unpatched and is not counted as Failed.
			try
			{
				foreach (var instruction in PatchProcessor.ReadMethodBody(method))
				{
					var operand = instruction.Value as MethodInfo;
					if (operand != null && operand == _scrollGetter) return true;
				}
			}
			catch (Exception) { }
			return false;
		}

		// ---- prefixes ----

		static bool SkipVanillaAttackSearch()
		{
			// A Harmony prefix that returns false skips the original, so the vanilla system runs
			// only while the mod's AI is inactive.
			return !UngodlyRuntime.AiActive;
		}

		static bool SkipVanillaPathFinding()
		{
			return !UngodlyRuntime.PathActive;
		}

		static bool GameCursorPrefix()
		{
			if (!UngodlyGui.Open) return true;
			// While the window is open, UngodlyGui sets the cursor and the game's own cursor
			// update is skipped.
			UngodlyGui.EnforceCursor();
			return false;
		}

		// ---- postfixes ----

		static void PointerOverPostfix(ref bool __result)
		{
			// This can only turn the result true; when the window is closed or not under the
			// mouse, the original answer stands.
			if (UngodlyGui.Open && UngodlyGui.MouseOverWindow)
				__result = true;
		}

		// ---- transpiler ----

		static IEnumerable<CodeInstruction> ScrollTranspiler(IEnumerable<CodeInstruction> instructions)
		{
			MethodInfo replacement = AccessTools.Method(typeof(UngodlyPatches), "FilteredScrollDelta");
			foreach (CodeInstruction insn in instructions)
			{
				if (insn.opcode == OpCodes.Call || insn.opcode == OpCodes.Callvirt)
				{
					var operand = insn.operand as MethodInfo;
					if (operand != null && operand == _scrollGetter)
					{
						// Callvirt becomes Call because the replacement is static. ScrollSites
						// counts every rewritten call site across all patched methods.
						insn.opcode = OpCodes.Call;
						insn.operand = replacement;
						ScrollSites++;
					}
				}
				yield return insn;
			}
		}

		public static Vector2 FilteredScrollDelta()
		{
			Vector2 real = Input.mouseScrollDelta;
			// Returning zero keeps the patched input handlers from seeing wheel movement while the
			// mouse is over the open window.
			if (UngodlyGui.Open && UngodlyGui.MouseOverWindow)
				return Vector2.zero;
			return real;
		}
	}
}
