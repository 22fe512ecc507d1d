/*
 * Answers a location lookup on the server. Tick is called repeatedly and registers the handler
 * once for each new routed RPC layer, and only on the server. Each ask is read from its package,
 * checked against the sender's admin rights, and answered to that one peer. The answer holds the
 * positions of every location whose kind matches the keyword, up to PlaceList.Most of them. A
 * non-admin gets a NotAdmin answer, while an unreadable ask or a null keyword gets no reply at
 * all.
 */
using System;
using System.Collections.Generic;
using Briledex.Core;
using Briledex.Core.Net;
using UnityEngine;

namespace Briledex.Server
{
    /// <summary>Answers an admin's ask: where every location of one kind lies in this world.</summary>
    internal sealed class PlaceFinder
    {
        private ZRoutedRpc _listening;

        /// <summary>
        /// RPCs exist only from the first session on — from then every one may ask. Once.
        /// </summary>
        internal void Tick()
        {
            ZNet net = ZNet.instance;
            ZRoutedRpc routed = ZRoutedRpc.instance;
            // A client returns here. Comparing with _listening registers the handler once per
            // ZRoutedRpc instance, so a later session's new instance is registered again.
            if (net == null || routed == null || !net.IsServer() || routed == _listening) return;
            _listening = routed;
            routed.Register<ZPackage>("Briledex_AskPlaces", OnAsk);
        }

        /// <summary>Only an admin may read the whole world out by name — the check is the server's, not the client's wish.</summary>
        private static void OnAsk(long sender, ZPackage package)
        {
            // A peer of 0 would address the reply to everyone, as Tell in the rules does, so the
            // ask is dropped instead.
            long peer = Senders.SenderPeer();
            if (peer == 0) return;

            string keyword;
            try { keyword = PlaceList.UnpackAsk(package); }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Places: an ask from " + Senders.SenderName() +
                                      " would not read: " + error.Message);
                return;
            }
            if (keyword == null) return;

            string name;
            if (!Senders.FromAdmin(out name))
            {
                Plugin.Log.LogWarning("Places: " + name + " asked where every " + keyword +
                                      " is and is no admin — refused.");
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Briledex_Places", PlaceList.PackAnswer(
                    PlaceList.Outcome.NotAdmin, keyword, null));
                return;
            }

            List<Vector2> found = new List<Vector2>();
            ZoneSystem zones = ZoneSystem.instance;
            if (zones != null)
                foreach (ZoneSystem.LocationInstance instance in zones.m_locationInstances.Values)
                {
                    ZoneSystem.LocationInstance placed = instance;
                    ZoneSystem.ZoneLocation location = placed.m_location;
                    if (location == null) continue;
                    // The prefab name is the kind, and m_name stands in only when it is empty.
                    string kind = string.IsNullOrEmpty(location.m_prefabName) ? location.m_name : location.m_prefabName;
                    if (kind != keyword) continue;
                    // Height is dropped, and the Vector2's y holds the world's z.
                    found.Add(new Vector2(placed.m_position.x, placed.m_position.z));
                    // Once the cap is reached the scan stops, so any further matches go
                    // unreported.
                    if (found.Count >= PlaceList.Most) break;
                }

            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Briledex_Places",
                PlaceList.PackAnswer(PlaceList.Outcome.Done, keyword, found));
            Plugin.Log.LogInfo("Places: " + found.Count + " " + keyword + " in this world, told to " + name + ".");
        }
    }
}
