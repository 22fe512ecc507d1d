using HarmonyLib;
using UnityEngine;

namespace Briledex.Core.Terrain;

// A fireplace whose ZDO is marked forever gets the infinite fuel flag before it updates,
// so it burns without using fuel.
[HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
internal static class ForeverTorches
{
    /// <summary>
    /// Runs before every update, so a mark set while the fire is already burning takes effect on
    /// its next tick without a reload.
    /// </summary>
    private static void Prefix(Fireplace __instance)
    {
        // A fire already infinite needs no lookup of its network view.
        if (__instance == null || __instance.m_infiniteFuel)
            return;
        var view = __instance.GetComponentInParent<ZNetView>();
        // An invalid view has no ZDO to read, so the check on IsValid must come before GetZDO.
        if (view == null || !view.IsValid() || !view.GetZDO().GetBool("briledex_forever", false))
            return;
        __instance.m_infiniteFuel = true;
    }
}
