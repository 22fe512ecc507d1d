/*
 * Holds the sorting zones in memory and in a config file, applies edits sent by clients over
 * routed RPCs, and regularly tells each connected player which zones they may see. Tick registers
 * the handlers once per hub and throttles Push, which picks one driver per zone, reduces each
 * player's view to a signature, and sends a fresh list only when that signature changed. Every
 * accepted edit passes through Changed, which bumps the in-memory revision, so every signature
 * changes and everyone is re-sent, and rewrites the file. The sender's identity comes from Senders
 * and the peer socket's host name, normalised by SortZone.CleanId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Briledex.Core.Net;
using Briledex.Core.Sorting;
using UnityEngine;

namespace Briledex.Server
{
    /// <summary>
    /// <c>BepInEx/config/briledex-zones.txt</c> and this server's side of the sorting zones: it reads them,
    /// writes back the changes a zone's owner or an admin asks for — new zones within the owner's grant of
    /// count and size — and every second sends each connected player the zones they may see, with the one
    /// zone each of them drives marked.
    /// </summary>
    internal sealed class SortZones
    {
        private const string FileName = "briledex-zones.txt";

        /// <summary>
        /// The most zones one owner may have, and the most people written into one zone, whatever the
        /// grant says.
        /// </summary>
        private const int MostPerOwner = 32;

        /// <summary>Seconds between the look at who is near which zone.</summary>
        private const float PushEvery = 1f;

        private readonly PlayerRules _rules;
        private readonly Runes _runes;
        private readonly List<SortZone> _zones;
        /// <summary>
        /// Id for the next new zone; only ever increased, so an id freed by removal is not handed
        /// out again while the server runs.
        /// </summary>
        private int _next;
        private ZRoutedRpc _listening;
        /// <summary>
        /// Time.time of the last Push.
        /// </summary>
        private float _pushedAt;

        /// <summary>Who has been told, and what their list looked like then — only a change is worth a new list.</summary>
        private readonly Dictionary<long, int> _told = new Dictionary<long, int>();

        /// <summary>Who drives which zone just now.</summary>
        private readonly Dictionary<int, string> _drivers = new Dictionary<int, string>();

        /// <summary>
        /// Scratch collections reused by Push and Tell; each is cleared at the start of its use and
        /// holds nothing meaningful between calls.
        /// </summary>
        private readonly List<SortZone> _seen = new List<SortZone>();
        private readonly List<bool> _drive = new List<bool>();
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>();
        private readonly HashSet<long> _present = new HashSet<long>();
        private readonly List<long> _gone = new List<long>();

        internal SortZones(PlayerRules rules, Runes runes)
        {
            _rules = rules;
            _runes = runes;
            // Ids come from the file: zones 3 and 7 make _next 8, and an empty file makes it 1, so
            // new ids are always positive.
            _zones = Load();
            foreach (SortZone zone in _zones) _next = Math.Max(_next, zone.Id);
            _next += 1;
        }

        private static string FilePath
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, FileName); }
        }

        /// <summary>One line of what the server knows, for the boot line.</summary>
        internal string Describe()
        {
            return "Sorting zones: " + _zones.Count + " in " + FileName + ".";
        }

        /// <summary>Every zone the server holds.</summary>
        internal IReadOnlyList<SortZone> All
        {
            // The live list is returned, so callers see later edits.
            get { return _zones; }
        }

        /// <summary>Counts every change to the zones since the server started.</summary>
        internal int Revision
        {
            // Starts at 0 on each run and is not saved; it feeds Signature.
            get { return _revision; }
        }

        /// <summary>The version of the names the runes know.</summary>
        internal int NamesVersion
        {
            // Part of every signature, so a change in known names resends lists.
            get { return _runes.NamesVersion; }
        }

        /// <summary>The hub is listened on, and who is near which zone is looked at once a second.</summary>
        internal void Tick()
        {
            ZRoutedRpc hub = ZRoutedRpc.instance;
            if (hub == null) return;
            // Registering once per hub instance avoids duplicate handlers while still
            // re-registering if the hub is replaced.
            if (hub != _listening)
            {
                _listening = hub;
                hub.Register("Briledex_AskZones", OnAsk);
                hub.Register<string>("Briledex_PutZone", OnPut);
                hub.Register<int>("Briledex_DropZone", OnDrop);
                hub.Register<int, string>("Briledex_InviteToZone", OnInvite);
                hub.Register<int, string>("Briledex_StrikeFromZone", OnStrike);
            }
            // Throttles Push to once per PushEvery seconds; the first call pushes at once because
            // _pushedAt starts at 0.
            if (Time.time - _pushedAt < PushEvery) return;
            _pushedAt = Time.time;
            Push();
        }

        private void Push()
        {
            ZNet net = ZNet.instance;
            if (net == null) return;
            List<ZNetPeer> peers = net.GetConnectedPeers();

            // Of those near a zone who may see it, the one with the first id drives it.
            _drivers.Clear();
            foreach (SortZone zone in _zones)
            {
                string best = null;
                foreach (ZNetPeer peer in peers)
                {
                    // Only ready peers with a socket name count; position uses m_refPos x and z,
                    // the horizontal plane.
                    string id = IdOf(peer);
                    if (id == null || !zone.Sees(id) || !zone.Near(peer.m_refPos.x, peer.m_refPos.z, SortZone.NearReach))
                        continue;
                    // Ordinal comparison picks the same winner whatever the culture; a zone with
                    // nobody near gets no entry, so nobody drives it.
                    if (best == null || string.CompareOrdinal(id, best) < 0) best = id;
                }
                if (best != null) _drivers[zone.Id] = best;
            }

            _present.Clear();
            foreach (ZNetPeer peer in peers)
            {
                string id = IdOf(peer);
                if (id == null) continue;
                _present.Add(peer.m_uid);
                int signature = Signature(id);
                int told;
                // An unchanged signature means the client's list is still right, so nothing is
                // sent.
                if (_told.TryGetValue(peer.m_uid, out told) && told == signature) continue;
                _told[peer.m_uid] = signature;
                Tell(peer, id);
            }
            // Pruning runs only when more peers are remembered than present, dropping entries of
            // peers who left so a returning uid is told afresh.
            if (_told.Count <= _present.Count) return;
            _gone.Clear();
            foreach (long uid in _told.Keys)
                if (!_present.Contains(uid)) _gone.Add(uid);
            foreach (long uid in _gone) _told.Remove(uid);
        }

        /// <summary>What a client's list for this id contains right now — counts and who each is driven at.</summary>
        private int Signature(string id)
        {
            // Multiplication binds before XOR: revision 2 and names version 5 give 794 ^ 5 = 799;
            // a visible zone 4 that this id drives then makes 799 * 31 + 8 + 1 = 24778. Arithmetic
            // wraps silently on overflow.
            int signature = _revision * 397 ^ _runes.NamesVersion;
            foreach (SortZone zone in _zones)
            {
                if (!zone.Sees(id)) continue;
                bool drives;
                string driver;
                drives = _drivers.TryGetValue(zone.Id, out driver) && driver == id;
                signature = signature * 31 + zone.Id * 2 + (drives ? 1 : 0);
            }
            return signature;
        }

        private void Tell(ZNetPeer peer, string id)
        {
            // _seen and _drive are parallel lists, entry i of each describing the same zone;
            // _names maps every owner and member id in them to a display name.
            _seen.Clear();
            _drive.Clear();
            _names.Clear();
            foreach (SortZone zone in _zones)
            {
                if (!zone.Sees(id)) continue;
                _seen.Add(zone);
                string driver;
                _drive.Add(_drivers.TryGetValue(zone.Id, out driver) && driver == id);
                Name(zone.Owner);
                foreach (string member in zone.Members) Name(member);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "Briledex_Zones",
                ZoneWire.PackZones(id, _seen, _drive, _names));
        }

        private void Name(string id)
        {
            // Empty ids are skipped and each id is looked up once per Tell.
            if (!string.IsNullOrEmpty(id) && !_names.ContainsKey(id)) _names[id] = NameOf(id);
        }

        /// <summary>
        /// The name of a player: the connected peer's own name first, else the last one the runes know.
        /// </summary>
        internal string NameOf(string id)
        {
            ZNet net = ZNet.instance;
            if (net != null)
            {
                // Scans all connected peers on each call; a peer with an empty player name falls
                // through to the runes.
                foreach (ZNetPeer peer in net.GetConnectedPeers())
                    if (IdOf(peer) == id && !string.IsNullOrEmpty(peer.m_playerName))
                        return peer.m_playerName;
            }
            // An id nobody knows yields an empty string, never null.
            return _runes.NameOf(id) ?? "";
        }

        /// <summary>The who a peer's socket calls them, or null before its join has run.</summary>
        private static string IdOf(ZNetPeer peer)
        {
            // Null until the peer is ready with a socket; a host name that cleans to nothing also
            // yields null.
            if (peer == null || !peer.IsReady() || peer.m_socket == null) return null;
            string id = SortZone.CleanId(peer.m_socket.GetHostName());
            return id.Length > 0 ? id : null;
        }

        private void OnAsk(long sender)
        {
            long peer = Senders.SenderPeer();
            // Only forgets the stored signature, so the list arrives with the next Push, within
            // about a second, not as a direct reply.
            if (peer != 0L) _told.Remove(peer);
        }

        private void OnInvite(long sender, int zoneId, string name)
        {
            long peer = Senders.SenderPeer();
            string owner = SortZone.CleanId(Senders.SenderHost());
            // Both the peer, to answer, and the cleaned host id, to check ownership, are required;
            // without either the request is dropped unanswered.
            if (peer == 0L || owner.Length == 0) return;
            bool admin;
            string who;
            // FromAdmin also gives the name used in the log lines.
            admin = Senders.FromAdmin(out who);

            SortZone zone = Find(zoneId);
            if (zone == null)
            {
                Answer(peer, ZoneWire.Outcome.NoSuchZone, zoneId, "");
                return;
            }
            if (!zone.MayEdit(owner, admin))
            {
                Answer(peer, ZoneWire.Outcome.NotYours, zoneId, "");
                return;
            }

            string writtenIn = (name ?? "").Trim();
            string writtenInId = null;
            string writtenInName = null;
            // The name is matched against connected, ready players only, trimmed and
            // case-insensitive; the first match wins, so an offline player cannot be written in.
            foreach (ZNetPeer candidate in ZNet.instance.GetConnectedPeers())
            {
                string candidateId = IdOf(candidate);
                if (candidateId == null) continue;
                if (string.Equals(candidate.m_playerName?.Trim(), writtenIn, StringComparison.OrdinalIgnoreCase))
                {
                    writtenInId = candidateId;
                    writtenInName = candidate.m_playerName;
                    break;
                }
            }
            if (writtenInId == null)
            {
                Answer(peer, ZoneWire.Outcome.NoSuchPlayer, zoneId, writtenIn);
                return;
            }
            // AlreadyThere is answered whenever Sees is true for that id.
            if (zone.Sees(writtenInId))
            {
                Answer(peer, ZoneWire.Outcome.AlreadyThere, zoneId, writtenInName);
                return;
            }
            // The member list is capped at MostPerOwner whoever asks, admins included.
            if (zone.Members.Count >= MostPerOwner)
            {
                Answer(peer, ZoneWire.Outcome.TooMany, zoneId, MostPerOwner.ToString());
                return;
            }
            zone.Members.Add(writtenInId);
            Changed("«" + writtenInName + "» (" + writtenInId + ") written into «" + Title(zone)
                + "» (" + zone.Id + ") by " + who);
            Answer(peer, ZoneWire.Outcome.Invited, zoneId, writtenInName);
        }

        private void OnStrike(long sender, int zoneId, string member)
        {
            long peer = Senders.SenderPeer();
            string owner = SortZone.CleanId(Senders.SenderHost());
            if (peer == 0L || owner.Length == 0) return;
            bool admin;
            string who;
            admin = Senders.FromAdmin(out who);

            SortZone zone = Find(zoneId);
            if (zone == null)
            {
                Answer(peer, ZoneWire.Outcome.NoSuchZone, zoneId, "");
                return;
            }
            // Cleaned so it compares in the same form as the sender's id.
            member = SortZone.CleanId(member);
            // Whoever may edit the zone strikes anyone out; anyone may strike himself out.
            if (!zone.MayEdit(owner, admin) && member != owner)
            {
                Answer(peer, ZoneWire.Outcome.NotYours, zoneId, "");
                return;
            }
            // Striking someone who is not written in changes nothing and is not logged, but still
            // answers Struck.
            if (zone.Members.Remove(member))
                Changed("«" + NameOf(member) + "» (" + member + ") struck out of «" + Title(zone)
                    + "» (" + zone.Id + ") by " + who);
            Answer(peer, ZoneWire.Outcome.Struck, zoneId, NameOf(member));
        }

        private static void Answer(long peer, ZoneWire.Outcome outcome, int zoneId, string detail)
        {
            // The outcome goes over as its int value, and detail is never null on the wire.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Briledex_ZoneAnswer", (int)outcome, zoneId, detail ?? "");
        }

        private void OnPut(long sender, string record)
        {
            long peer = Senders.SenderPeer();
            string owner = SortZone.CleanId(Senders.SenderHost());
            if (peer == 0L || owner.Length == 0) return;
            bool admin;
            string who;
            admin = Senders.FromAdmin(out who);

            // Load passes int.MaxValue here; anything other than exactly one parsed zone is
            // answered as Broken with zone id 0.
            List<SortZone> parsed = SortZone.Parse(record, 1);
            if (parsed.Count != 1)
            {
                Answer(peer, ZoneWire.Outcome.Broken, 0, "");
                return;
            }
            SortZone wanted = parsed[0];
            // An id of 0 or less asks for a new zone; a positive id must name a zone that still
            // exists.
            SortZone existing = wanted.Id > 0 ? Find(wanted.Id) : null;
            if (wanted.Id > 0 && existing == null)
            {
                // Edited from a list that has since changed.
                Answer(peer, ZoneWire.Outcome.NoSuchZone, wanted.Id, "");
                return;
            }
            if (existing != null && !existing.MayEdit(owner, admin))
            {
                Answer(peer, ZoneWire.Outcome.NotYours, existing.Id, "");
                return;
            }
            if (existing == null)
            {
                // A rules limit of 5 gives 5, one of 50 gives 32, and an admin always gets 32; a
                // grant of 0 closes creation.
                int grant = admin ? MostPerOwner : Math.Min(MostPerOwner, _rules.LimitOf(Limits.SortZones));
                if (grant == 0)
                {
                    Answer(peer, ZoneWire.Outcome.Closed, 0, "");
                    return;
                }
                // Counts zones already owned by the sender, so an admin's own zones count against
                // the admin.
                if (OwnedBy(owner) >= grant)
                {
                    Answer(peer, ZoneWire.Outcome.TooMany, 0, grant.ToString());
                    return;
                }
            }
            int reach = _rules.LimitOf(Limits.SortRadius);
            // Edits are checked as well as new zones; the 0.05 slack lets a reach of 20 accept
            // 20.05 but not 20.1. Admins are exempt.
            if (!admin && wanted.Radius > reach + 0.05f)
            {
                Answer(peer, ZoneWire.Outcome.TooBig, wanted.Id, reach.ToString());
                return;
            }
            // Every other zone is checked, whoever owns it; when editing, the zone's own old shape
            // is skipped.
            foreach (SortZone other in _zones)
            {
                if (other == existing) continue;
                if (SortZone.Overlap(wanted, other))
                {
                    Answer(peer, ZoneWire.Outcome.Overlaps, wanted.Id, Title(other));
                    return;
                }
            }

            if (existing == null)
            {
                // The id and owner are set by the server, never taken from the record, so an admin
                // creating a zone owns it.
                wanted.Id = _next++;
                wanted.Owner = owner;
                // A new zone starts with nobody written in.
                wanted.Members.Clear();
                wanted.Drive = false;
                // Flags are masked to the known kinds and the amounts clamped, because the record
                // comes from the client.
                wanted.Fill &= FillKinds.All;
                wanted.Garden &= GardenKinds.All;
                wanted.CropKeep = GardenKinds.Clamp(wanted.CropKeep);
                wanted.BedCap = GardenKinds.Clamp(wanted.BedCap);
                wanted.SeedKeep = GardenKinds.Clamp(wanted.SeedKeep);
                wanted.CoalKeep = FillKinds.ClampCoal(wanted.CoalKeep);
                _zones.Add(wanted);
                Changed("«" + Title(wanted) + "» (" + wanted.Id + ") put down by " + who
                    + ": " + Shape(wanted));
                Answer(peer, ZoneWire.Outcome.Stored, wanted.Id, Title(wanted));
            }
            else
            {
                // An edit copies shape, name and settings, but keeps Id, Owner, Members and Drive;
                // meads are replaced as a whole.
                existing.X = wanted.X;
                existing.Z = wanted.Z;
                existing.Radius = wanted.Radius;
                existing.Square = wanted.Square;
                existing.Angle = wanted.Angle;
                existing.Name = wanted.Name;
                existing.Fill = wanted.Fill & FillKinds.All;
                existing.Garden = wanted.Garden & GardenKinds.All;
                existing.CropKeep = GardenKinds.Clamp(wanted.CropKeep);
                existing.BedCap = GardenKinds.Clamp(wanted.BedCap);
                existing.SeedKeep = GardenKinds.Clamp(wanted.SeedKeep);
                existing.CoalKeep = FillKinds.ClampCoal(wanted.CoalKeep);
                existing.Meads.Clear();
                foreach (KeyValuePair<string, int> order in wanted.Meads) existing.Meads[order.Key] = order.Value;
                Changed("«" + Title(existing) + "» (" + existing.Id + ") changed by " + who
                    + ": " + Shape(existing));
                Answer(peer, ZoneWire.Outcome.Changed, existing.Id, Title(existing));
            }
        }

        private void OnDrop(long sender, int zoneId)
        {
            long peer = Senders.SenderPeer();
            string owner = SortZone.CleanId(Senders.SenderHost());
            if (peer == 0L || owner.Length == 0) return;
            bool admin;
            string who;
            admin = Senders.FromAdmin(out who);

            SortZone zone = Find(zoneId);
            if (zone == null)
            {
                Answer(peer, ZoneWire.Outcome.NoSuchZone, zoneId, "");
                return;
            }
            if (!zone.MayEdit(owner, admin))
            {
                Answer(peer, ZoneWire.Outcome.NotYours, zoneId, "");
                return;
            }
            _zones.Remove(zone);
            Changed("«" + Title(zone) + "» (" + zone.Id + ") taken away by " + who);
            // The removed zone object is still in hand, so its title can be built after removal.
            Answer(peer, ZoneWire.Outcome.Removed, zoneId, Title(zone));
        }

        private SortZone Find(int zoneId)
        {
            // Linear search; returns the first match, or null when the id is unknown.
            foreach (SortZone zone in _zones) if (zone.Id == zoneId) return zone;
            return null;
        }

        private int OwnedBy(string id)
        {
            int count = 0;
            foreach (SortZone zone in _zones) if (zone.Owner == id) count++;
            return count;
        }

        private string Title(SortZone zone)
        {
            if (zone.Name.Length > 0) return zone.Name;
            string owner = NameOf(zone.Owner);
            // An unnamed zone gets the fixed prefix with the owner's name, or with its id when no
            // name is known, e.g. prefix then 12.
            return owner.Length > 0 ? "зона " + owner : "зона " + zone.Id;
        }

        private static string Shape(SortZone zone)
        {
            // Radius and coordinates are rounded to whole numbers, so a radius of 12.6 logs as 13;
            // empty fill, garden and mead parts are omitted.
            return (zone.Square ? "a square of " : "a circle of ") + zone.Radius.ToString("F0")
                + " m at " + zone.X.ToString("F0") + ", " + zone.Z.ToString("F0")
                + ((zone.Fill & FillKinds.All) != 0 ? ", filling " + FillKinds.Say(zone.Fill, zone.CoalKeep) : "")
                + ((zone.Garden & GardenKinds.All) != 0
                    ? ", " + GardenKinds.Say(zone.Garden, zone.CropKeep, zone.SeedKeep, zone.BedCap) : "")
                + (zone.Meads.Count > 0 ? ", meads kept: " + MeadOrders.Say(zone.Meads) : "");
        }

        private void Changed(string what)
        {
            // Bumping the revision changes every player's signature, so the next Push re-sends
            // lists to everyone connected.
            _revision += 1;
            Save();
            Plugin.Log.LogInfo("Sorting zones: " + what + ".");
        }

        private int _revision;

        /// <summary>The file is there and could not be read: Save leaves it alone rather than write this run's zones over it.</summary>
        private bool _unreadable;

        private List<SortZone> Load()
        {
            try
            {
                // A missing file is not an error: the list starts empty and the first save creates
                // the file.
                if (!File.Exists(FilePath)) return new List<SortZone>();
                List<SortZone> zones = SortZone.Parse(File.ReadAllText(FilePath, Encoding.UTF8), int.MaxValue);
                // Zones without a positive id are dropped, and Drive is reset for all loaded
                // zones.
                zones.RemoveAll(zone => zone.Id <= 0);
                foreach (SortZone zone in zones) zone.Drive = false;
                return zones;
            }
            catch (Exception e)
            {
                // Set so this run's edits stay in memory only and the unreadable file is kept as
                // it was.
                _unreadable = true;
                Plugin.Log.LogError("Sorting zones: could not read " + FileName + ": " + e.Message);
                return new List<SortZone>();
            }
        }

        private void Save()
        {
            if (_unreadable) return;
            StringBuilder sb = new StringBuilder();
            // One packed zone per line, the same form Load parses back.
            foreach (SortZone zone in _zones) sb.Append(zone.Pack()).Append('\n');
            try
            {
                // Written beside the file and swapped over.
                string path = FilePath;
                string staging = path + ".briledex-new";
                // Same scheme as the shelves file: no byte-order mark, a staged copy beside the
                // target, then a swap or a move.
                File.WriteAllText(staging, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(staging, path, null);
                else File.Move(staging, path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Sorting zones: could not write " + FileName + ": " + e.Message);
            }
        }
    }
}
