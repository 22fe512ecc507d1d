using System;
using Briledex.Core.Net;
using UnityEngine;

namespace Briledex.Core.Terrain
{
    // Ground torches along a road: finding where one can stand, and putting it there.
    internal static class Torches
    {
        /// <summary>
        /// Spacing limits in metres for SpacingOf; the default is used when the field is empty.
        /// </summary>
        internal const float DefaultSpacing = 10f;
        internal const float MinSpacing = 4f;
        internal const float MaxSpacing = 50f;
        internal const float Margin = 0.6f;
        internal const string ForeverKey = "briledex_forever";

        /// <summary>
        /// Prefabs and Names run in parallel, so Torch indexes both; they must stay the same
        /// length.
        /// </summary>
        internal static readonly string[] Prefabs =
        {
            null, "piece_groundtorch_wood", "piece_groundtorch",
            "piece_groundtorch_green", "piece_groundtorch_blue"
        };
        internal static readonly string[] Names = { "нет", "деревянные", "железные", "зелёные", "синие" };

        private const float Sink = 0.05f;

        // Tried in turn along the road, so a blocked spot moves a metre or two.
        private static readonly float[] Nudges = { 0f, 1f, -1f, 2f, -2f };
        private static int _blockers = -1;

        // The first nudge that is dry ground, outside no-build locations, within access unless `anyWard`,
        // and clear of anything solid.
        internal static bool FindSpot(RoadLine.Post post, bool anyWard, out Vector3 spot)
        {
            spot = Vector3.zero;
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null) return false;

            // Each nudge moves along the road direction, not sideways, so the torch keeps its
            // distance from the road.
            foreach (float nudge in Nudges)
            {
                float x = post.X + post.AlongX * nudge, z = post.Z + post.AlongZ * nudge;
                // Ground with no height or below water level is rejected.
                if (!zone.GetGroundHeight(new Vector3(x, 0f, z), out float height) || height < zone.m_waterLevel)
                    continue;
                Vector3 candidate = new Vector3(x, height, z);
                if (Location.IsInsideNoBuildLocation(candidate)) continue;
                if (!anyWard && !PrivateArea.CheckAccess(candidate, 0f, false, false))
                    continue;
                // A 0.3 m capsule from 0.2 m to 1.5 m above the spot; triggers are ignored, so
                // only solid colliders block.
                Vector3 low = candidate + Vector3.up * 0.2f, high = candidate + Vector3.up * 1.5f;
                if (!Physics.CheckCapsule(low, high, 0.3f, Blockers(), QueryTriggerInteraction.Ignore)) { spot = candidate; return true; }
            }
            return false;
        }

        // `lift` raises it off the spot; `solid` marks the instance as one that cannot be broken.
        internal static GameObject Put(GameObject prefab, Vector3 spot, float lift,
                                       bool fill, bool forever, bool solid = false)
        {
            // Sink lowers the torch slightly into the ground under any lift.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, spot + Vector3.up * (lift - Sink), Quaternion.identity);
            Fireplace fire = instance.GetComponentInChildren<Fireplace>();
            // Fuel is only filled on a fire that burns fuel.
            if (fill && fire != null && !fire.m_infiniteFuel) fire.SetFuel(fire.m_maxFuel);

            // Forever: a ZDO flag, and the fire never runs out of fuel.
            ZNetView net = instance.GetComponent<ZNetView>();
            // The flag needs a valid network view, so a torch without one keeps its normal fuel.
            if (forever && net != null && net.IsValid())
            {
                net.GetZDO().Set(ForeverKey, true);
                if (fire != null) fire.m_infiniteFuel = true;
            }
            if (solid) Placement.Solid.Mark(instance);
            return instance;
        }

        private static int Blockers()
        {
            // The mask is built on first use and cached; -1 means not built yet.
            if (_blockers < 0)
                _blockers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            return _blockers;
        }
    }
}
