using HarmonyLib;
using UnityEngine;

namespace Briledex.Core.Placement
{

// Pieces marked solid take no damage and are not removed outside debug mode.
internal static class Solid
{
	internal const string SolidKey = "briledex_solid";

	// Marks a made piece as part of a solid set.
	internal static void Mark(GameObject made)
	{
		var node = made != null ? made.GetComponent<ZNetView>() : null;
		// Only a networked, valid piece can carry the mark; anything else stays unmarked.
		if (node != null && node.IsValid()) node.GetZDO().Set(SolidKey, true);
	}

	internal static bool Is(Component part)
	{
		var node = part != null ? part.GetComponentInParent<ZNetView>() : null;
		// The mark is searched up the parents, so any component of the piece finds it.
		return node != null && node.IsValid() && node.GetZDO().GetBool(SolidKey, false);
	}
}

// A solid piece takes no damage.
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
internal static class SolidTakesNoDamage
{
	private static bool Prefix(WearNTear __instance, ref bool __result)
	{
		if (!Solid.Is(__instance)) return true;
		// Returning false skips the game's own damage, and the result reports nothing applied.
		__result = false;
		return false;
	}
}

// And it is not taken apart, except in debug mode.
[HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
internal static class SolidIsNotRemoved
{
	private static void Postfix(Piece __instance, ref bool __result)
	{
		// This only ever turns a yes into a no; in debug mode solid pieces can still be removed.
		if (__result && !Player.m_debugMode && Solid.Is(__instance)) __result = false;
	}
}

}
