/*
 * Harmony postfix that calls RoadJobs.Poke once ZoneSystem.Update has finished.
 */
using HarmonyLib;

namespace Briledex.Server
{
    [HarmonyPatch(typeof(ZoneSystem), "Update")]
    static class RoadJobGround
    {
        static void Postfix() { RoadJobs.Poke(); }
    }
}
