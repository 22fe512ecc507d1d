using HarmonyLib;
using Briledex.Core.Net;

namespace Briledex.Core.Patches
{

// When nothing else overrides the environment, the stand-in weather does.
[HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetEnvironmentOverride))]
internal static class WeatherStandsIn
{
	private static void Postfix(EnvMan __instance, ref string __result)
	{
		if (!string.IsNullOrEmpty(__result)) return;
		string forced = Weather.StandIn(__instance);
		if (forced != null) __result = forced;
	}
}

}
