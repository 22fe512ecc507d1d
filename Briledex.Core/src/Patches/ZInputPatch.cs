/*
 * While Fields.Typing is set, every ZInput button and low-level key query reports false, so
 * keystrokes meant for a text field do not drive the game.
 */
using HarmonyLib;
using Briledex.Core.Ui;
using UnityEngine;

namespace Briledex.Core.Patches
{

[HarmonyPatch(typeof(ZInput), nameof(ZInput.TryGetButtonState))]
internal static class ZInputButtons
{
	private static bool Prefix(ref bool __result)
	{
		if (!Fields.Typing) return true;
		__result = false;
		return false;
	}
}

[HarmonyPatch(typeof(ZInput), nameof(ZInput.TryGetKeyStateLowLevel))]
internal static class ZInputKeys
{
	private static bool Prefix(ref bool __result)
	{
		if (!Fields.Typing) return true;
		__result = false;
		return false;
	}
}
}
