using System;
using System.Collections.Generic;
using Briledex.Core.Net;
using HarmonyLib;

namespace Briledex.Server
{
    // Who sent the incoming server RPC being handled: every admin and anti-cheat check needs that,
    // and nothing else in the game can be asked. Wraps RPC_RoutedRPC: the sender is set before the
    // call is delivered and cleared after it, and server-only calls from a client are dropped.
    [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
    internal static class Senders
    {
        private static ZRpc _current;

        // Calls only the server sends: from a client they are a forgery, and dropped.
        private static readonly Dictionary<int, string> ServerOnly = new Dictionary<int, string>
        {
            { "Briledex_Rules".GetStableHashCode(), "Briledex_Rules" },
            { "Briledex_Builds".GetStableHashCode(), "Briledex_Builds" },
            { "Briledex_BuildBody".GetStableHashCode(), "Briledex_BuildBody" },
            { "Briledex_BuildsChanged".GetStableHashCode(), "Briledex_BuildsChanged" },
            { "Briledex_PutBuildAnswer".GetStableHashCode(), "Briledex_PutBuildAnswer" },
            { "Briledex_EditBuildAnswer".GetStableHashCode(), "Briledex_EditBuildAnswer" },
            { "Briledex_BuildAnswer".GetStableHashCode(), "Briledex_BuildAnswer" },
            { "Briledex_Runes".GetStableHashCode(), "Briledex_Runes" },
            { "Briledex_Played".GetStableHashCode(), "Briledex_Played" },
            { "Briledex_PayAnswer".GetStableHashCode(), "Briledex_PayAnswer" },
            { "Briledex_Weather".GetStableHashCode(), "Briledex_Weather" },
            { "Briledex_Wind".GetStableHashCode(), "Briledex_Wind" },
            { "Briledex_SkipTimeAnswer".GetStableHashCode(), "Briledex_SkipTimeAnswer" },
            { "Briledex_LongRoadNews".GetStableHashCode(), "Briledex_LongRoadNews" },
            { "Briledex_RoadNetNews".GetStableHashCode(), "Briledex_RoadNetNews" },
            { "Briledex_Zones".GetStableHashCode(), "Briledex_Zones" },
            { "Briledex_ZoneAnswer".GetStableHashCode(), "Briledex_ZoneAnswer" },
            { "Briledex_Ledger".GetStableHashCode(), "Briledex_Ledger" },
            { "Briledex_GrantAnswer".GetStableHashCode(), "Briledex_GrantAnswer" },
            { "Briledex_RunesGranted".GetStableHashCode(), "Briledex_RunesGranted" },
            { "Briledex_Shelves".GetStableHashCode(), "Briledex_Shelves" },
            { "Briledex_MyStats".GetStableHashCode(), "Briledex_MyStats" },
            { "Briledex_StatsLedger".GetStableHashCode(), "Briledex_StatsLedger" },
            { "Briledex_SetStatsAnswer".GetStableHashCode(), "Briledex_SetStatsAnswer" },
            { "Briledex_Places".GetStableHashCode(), "Briledex_Places" },
        };

        private static bool Prefix(ZRpc rpc, ZPackage pkg)
        {
            // The method hash is read before the call reaches the game, and the package's position
            // is restored, so the real handler reads it from the start.
            int call = Calls(pkg);
            string forged;
            // The table maps the hash back to the name only so that the warning can say which call
            // was forged.
            if (ServerOnly.TryGetValue(call, out forged))
            { Plugin.Log.LogWarning(forged + " sent by a client, as if it were the server, was dropped: " + Who(PeerOf(rpc)) + "."); return false; }
            // A throttled call is dropped before _current is set, so no handler sees a sender for
            // it.
            if (Throttle.Limits(call) && !Throttle.Allow(PeerOf(rpc), call)) { return false; }

            // _current is only valid while the original handler runs; the Finalizer clears it even
            // when that handler throws, so the next call never inherits a stale sender.
            _current = rpc;
            return true;
        }

        private static void Finalizer()
        { _current = null; }

        // For the anti-cheat: true when there is no client behind the call (the server itself), or when the
        // sender's steam id is on the admin list; a sender that is not among the connected peers is no one.
        // `who` names the sender either way, for the log.
        internal static bool FromAdmin(out string who)
        {
            // No rpc behind the call means the server invoked it itself, and that counts as admin.
            if (_current == null) { who = "the server itself"; return true; }
            ZNetPeer peer = PeerOf(_current);
            who = Who(peer);
            // A sender that is no longer among the connected peers gets a name in the log but is
            // never treated as admin.
            return peer != null && peer.m_socket != null && ZNet.instance != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        internal static long SenderPeer()
        {
            ZNetPeer peer = PeerOf(_current);
            return peer == null ? 0 : peer.m_uid;
        }

        internal static string SenderHost()
        {
            return PeerOf(_current)?.m_socket?.GetHostName();
        }

        internal static string SenderName()
        {
            return PeerOf(_current)?.m_playerName;
        }

        private static ZNetPeer PeerOf(ZRpc rpc)
        {
            if (rpc == null || ZNet.instance == null) { return null; }
            foreach (ZNetPeer p in ZNet.instance.GetConnectedPeers())
            { if (p.m_rpc == rpc) { return p; } }
            return null;
        }

        internal static string Who(ZNetPeer peer)
        {
            if (peer == null) { return "a socket that is no player's"; }
            return "«" + peer.m_playerName + "» (" + (peer.m_socket != null ? peer.m_socket.GetHostName() : "?") + ")";
        }

        // A routed RPC's method hash sits right after its id, sender, target and zdo; the package is left
        // where it was, and -1 stands for one that cannot be read.
        private static int Calls(ZPackage pkg)
        {
            int pos = pkg.GetPos();
            // Three longs and a ZDOID are skipped to reach the hash; a package too short to read
            // gives -1, which matches no entry in the table.
            try { pkg.ReadLong(); pkg.ReadLong(); pkg.ReadLong(); pkg.ReadZDOID(); return pkg.ReadInt(); }
            catch (Exception) { return -1; }
            finally { pkg.SetPos(pos); }
        }
    }
}
