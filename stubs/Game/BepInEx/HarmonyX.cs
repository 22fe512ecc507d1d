// Stands in for HarmonyX, the Harmony that BepInEx ships: the one member the plugins call that
// Lib.Harmony does not have.
namespace HarmonyLib
{
    public static class HarmonyX
    {
        /// <summary>Takes off every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
