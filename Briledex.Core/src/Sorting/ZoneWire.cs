/*
 * Encodes a player's zone list into a ZPackage and decodes it, and fires the routed RPCs that ask
 * for zone changes. PackZones writes, in order, the format number, the recipient id, a count and
 * id-to-name pairs, then a count and one packed line per zone. UnpackZones reads the same order
 * and gives up on a format mismatch, an out-of-range count or any exception. The four senders pass
 * plain ids and strings and do nothing when no routed RPC instance exists.
 */
using System;
using System.Collections.Generic;

namespace Briledex.Core.Sorting
{
    internal static class ZoneWire
    {
        /// <summary>
        /// Written first; the reader rejects any other value.
        /// </summary>
        internal const int Format = 1;
        internal enum Outcome
        {
            Stored, Changed, Removed, Invited, Struck, Closed,
            TooMany, TooBig, Overlaps, NoSuchZone, NotYours, NoSuchPlayer,
            AlreadyThere, Broken
        }

        /// <summary>
        /// drive is read in parallel with zones and needs at least zones.Count entries. names must
        /// be non-null.
        /// </summary>
        internal static ZPackage PackZones(string me, IList<SortZone> zones,
                                           IList<bool> drive, IDictionary<string, string> names)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(me ?? "");

            pkg.Write(names.Count);
            foreach (KeyValuePair<string, string> entry in names)
            {
                pkg.Write(entry.Key);
                pkg.Write(entry.Value ?? "");
            }

            pkg.Write(zones.Count);
            for (int i = 0; i < zones.Count; i++)
            {
                SortZone zone = zones[i];

                // Drive is swapped in only for Pack and then put back, so the caller's zone is
                // left as it was.
                bool keep = zone.Drive;
                zone.Drive = drive[i];
                pkg.Write(zone.Pack());
                zone.Drive = keep;
            }

            return pkg;
        }

        internal static bool UnpackZones(ZPackage pkg, out string me, out List<SortZone> zones,
                                         out Dictionary<string, string> names)
        {
            me = null;
            zones = null;
            names = null;

            try
            {
                if (pkg.ReadInt() != Format) return false;

                // Ids are cleaned to digits, so two keys that clean to the same id collapse, and
                // the later name wins.
                me = SortZone.CleanId(pkg.ReadString());
                int count;
                if ((count = pkg.ReadInt()) < 0 || count > 4096) return false;
                names = new Dictionary<string, string>(count);
                for (int i = 0; i < count; i++)
                {
                    string name = SortZone.CleanId(pkg.ReadString());
                    names[name] = pkg.ReadString();
                }

                if ((count = pkg.ReadInt()) < 0 || count > 4096) return false;
                zones = new List<SortZone>(count);
                for (int i = 0; i < count; i++)
                {
                    // Only the first record of each string is read. Zones that fail to parse or
                    // lack a positive Id are skipped, but their string is still consumed.
                    var parsed = SortZone.Parse(pkg.ReadString(), 1);
                    if (parsed.Count == 1 && parsed[0].Id > 0) zones.Add(parsed[0]);
                }

                return true;
            }
            catch (Exception)
            {
                // A short or malformed package ends here; the out values may be partly filled.
                return false;
            }
        }

        internal static void Put(SortZone zone)
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null) return;
            // The zone travels as its single packed line, the same form Parse reads back.
            routed.InvokeRoutedRPC("Briledex_PutZone", zone.Pack());
        }

        internal static void Drop(int id)
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null) return;
            routed.InvokeRoutedRPC("Briledex_DropZone", id);
        }

        internal static void Invite(int id, string name)
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null) return;
            routed.InvokeRoutedRPC("Briledex_InviteToZone", id, name ?? "");
        }

        internal static void Strike(int id, string member)
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null) return;
            routed.InvokeRoutedRPC("Briledex_StrikeFromZone", id, member ?? "");
        }
    }
}
