/*
 * Harmony prefix that passes ZNetScene.CreateObjects' near-object ZDO list to RoadJobs.Keep before
 * the original method runs.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace Briledex.Server
{
    [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
    static class RoadJobObjects
    {
        static void Prefix(List<ZDO> currentNearObjects) { RoadJobs.Keep(currentNearObjects); }
    }
}
