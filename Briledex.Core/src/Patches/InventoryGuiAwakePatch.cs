using HarmonyLib;
using Briledex.Core.Ui;
using UnityEngine;

namespace Briledex.Core.Patches
{

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
internal static class InventoryGuiAwake
{
	private static void Postfix(InventoryGui __instance)
	{
		// A server in batchmode builds this too.
		if (Headless.Yes) return;

		Root.Build(__instance);
		Ui.CraftTabs.Build(__instance);
	}
}

// While a projection holds the hands, the attack and autorun controls of the
// local player all come in false, so nothing underneath is pressed at the same
// moment.
[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
internal static class PlayerSetControls
{
	private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
		ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool autoRun)
	{
		if (__instance != Player.m_localPlayer || !Placement.Projection.HoldsHands) return;
		// Only the local player is touched; other players' controls pass through unchanged.
		attack = attackHold = secondaryAttack = secondaryAttackHold = autoRun = false;
	}
}

// While a projection holds the hands, a door or a chest or a workbench under
// the mark is not used at the same moment the mark is placed on top of it.
[HarmonyPatch(typeof(Player), nameof(Player.Interact))]
internal static class PlayerInteract
{
	private static bool Prefix()
	{
		// Returning false skips the interaction entirely while the hands are held.
		return !Placement.Projection.HoldsHands;
	}
}

// A projection leaves Escape to the menu behind it, but the menu would open
// on the same key — so Esc put a projection away and stepped back to the
// start screen together. Whatever a projection has is taken on the frame
// Escape is pressed, before the menu sees it.
[HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
internal static class MenuUpdate
{
	private static bool Prefix()
	{
		// An open menu handles its own Esc as usual.
		if (Menu.IsVisible()) return true;
		if (!ZInput.GetKeyDown(KeyCode.Escape, false)) return true;
		// Skipping the menu's Update on that frame keeps it from opening on the same key.
		return !Placement.Projection.TakesEscape;
	}
}
}
