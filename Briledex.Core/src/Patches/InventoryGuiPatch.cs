using HarmonyLib;

namespace Briledex.Core.Patches
{

// The crafting panel was rebuilt, so ours is brought up to date after it.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateCraftingPanel))]
internal static class InventoryGuiUpdateCraftingPanel
{
	private static void Postfix()
	{
		// Runs after the game's rebuild, so our tabs are updated last and are not overwritten.
		Ui.CraftTabs.CraftingUpdated();
	}
}

// Any other tab is the normal page again, so ours steps back out of the way.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabCraftPressed))]
internal static class InventoryGuiTabCraft
{
	/// <summary>
	/// Choosing the game's craft tab hands the panel back to it.
	/// </summary>
	private static void Postfix() { Ui.CraftTabs.GameTabChosen(); }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabUpgradePressed))]
internal static class InventoryGuiTabUpgrade
{
	private static void Postfix() { Ui.CraftTabs.GameTabChosen(); }
}

}
