/*
 * Keeps per-player stat numbers on the server in a tab-separated file under the config folder, and
 * serves them over three routed RPCs. Tick registers the handlers once for each new server RPC
 * instance and triggers the first read. A player asking for his own numbers gets his sheet and is
 * recorded in _asked. An admin asking for the list gets connected peers merged with stored
 * entries. An admin setting numbers has them checked, stored or removed and saved, pushed to the
 * player if he is connected, and answered. Every reader loads lazily, so _entries is filled before
 * it is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Briledex.Core.Net;
using static Briledex.Core.Net.StatSheets;
using BepInEx;
using UnityEngine;

namespace Briledex.Server
{
    /// <summary>
    /// The numbers an admin sets on a player — health, stamina, eitr and how much he carries.
    ///
    /// They are kept on the server in one file, sent to the player when he asks for them, and pushed
    /// again the moment they change; the player's own client lays them on the character.
    /// </summary>
    internal sealed class PlayerStats
    {
        /// <summary>
        /// Joined to the BepInEx config folder in FilePath; Save writes a ".tmp" file beside it
        /// first.
        /// </summary>
        private const string FileName = "briledex-stats.txt";
        /// <summary>
        /// Written as the first line of every save; Load skips any row starting with '#', so it is
        /// never read back as an entry.
        /// </summary>
        private const string Header =
            "# briledex stats 1: id, health, stamina, eitr, carry weight, name; -1 is the game's own";
        /// <summary>
        /// Cleaned names are cut to this many characters, both live ones and those read from the
        /// file.
        /// </summary>
        private const int LongestName = 64;

        /// <summary>
        /// Used only in OnSet, to find a name when neither a connected peer nor a stored entry has
        /// one.
        /// </summary>
        private readonly Runes _runes;

        /// <summary>
        /// Keyed by player id, the host name of a peer's socket. Only sheets with at least one
        /// number set (Sheet.Any) stay here; OnSet removes a row set back to the game's own, and
        /// Load skips one.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
        /// <summary>
        /// Peer uids whose client asked for its own numbers: shown as Modded in the list and used
        /// to decide "told" in OnSet. Ledger prunes it to connected peers, and Tick clears it for a
        /// new RPC instance.
        /// </summary>
        private readonly HashSet<long> _asked = new HashSet<long>();

        /// <summary>
        /// Compared by reference in Tick, so the handlers are registered once per RPC instance and
        /// again if the game makes a new one.
        /// </summary>
        private ZRoutedRpc _listening;
        private bool _loaded;
        /// <summary>
        /// The last write error; the same message is logged once until a save succeeds.
        /// </summary>
        private string _troubleWriting;

        internal PlayerStats(Runes runes)
        {
            _runes = runes;
        }

        private static string FilePath => Path.Combine(Paths.ConfigPath, FileName);

        internal string Describe()
        {
            // Plugin.Awake calls this, so the file is first read at start-up.
            if (!_loaded) Load();
            return "Player stats: " + _entries.Count +
                   " player(s) with numbers set in briledex-stats.txt; an admin sets them in «Персонаж», and a player's own client lays them on the character.";
        }

        internal void Tick()
        {
            var zn = ZNet.instance;
            var rpc = ZRoutedRpc.instance;
            // Runs every frame, doing nothing until a server RPC instance exists and then until it
            // changes.
            if (zn == null || rpc == null || !zn.IsServer() || rpc == _listening) return;

            _listening = rpc;
            rpc.Register("Briledex_AskMyStats", OnAskMine);
            rpc.Register("Briledex_AskStatsLedger", OnAskLedger);
            rpc.Register<ZPackage>("Briledex_SetStats", OnSet);
            // Uids recorded through an earlier RPC instance no longer describe who asked in this
            // session.
            _asked.Clear();

            if (!_loaded) Load();
        }

        /// <summary>
        /// The player came in: send him the numbers kept for him, whether he has any or not. His name is
        /// refreshed here too, so the list of everyone who set a number shows who it is.
        /// </summary>
        private void OnAskMine(long sender)
        {
            // The host name is the id matched against the keys of _entries.
            var id = Senders.SenderHost();
            var peer = Senders.SenderPeer();
            // A request with no id or no peer is dropped without an answer.
            if (string.IsNullOrEmpty(id) || peer == 0) return;

            _asked.Add(peer);

            var entry = Find(id);
            if (entry != null)
            {
                var name = Clean(Senders.SenderName());
                // The file is rewritten only when the live name is non-empty and differs, so
                // rejoining under the same name costs no save.
                if (name.Length > 0 && name != entry.Name)
                {
                    entry.Name = name;
                    Save();
                }
            }

            // A player with no entry still gets a reply: a new Sheet.
            Tell(peer, entry?.Sheet ?? new Sheet());
        }

        private void OnAskLedger(long sender)
        {
            var peer = Senders.SenderPeer();
            if (peer == 0) return;

            // who is filled even on refusal, for the warning.
            if (!Senders.FromAdmin(out var who))
            {
                Plugin.Log.LogWarning("Player stats: " + who + " asked for the list of players and is no admin — refused.");
                // A refusal is still answered, with NotAdmin and no rows.
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Briledex_StatsLedger",
                    StatSheets.PackLedger(Outcome.NotAdmin, null));
                return;
            }

            var rows = Ledger(peer);
            // Only the count above StatSheets.MostRows is logged here; the whole list is handed to
            // PackLedger.
            if (rows.Count > StatSheets.MostRows)
                Plugin.Log.LogWarning("Player stats: the list for " + who + " is one package: " +
                    (rows.Count - StatSheets.MostRows) + " players did not fit in it.");

            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Briledex_StatsLedger", StatSheets.PackLedger(Outcome.Done, rows));
        }

        /// <summary>
        /// Everyone on the server and everyone who set a number, once each — an online player with a
        /// number keeps it, and one who set a number but is not on now comes after them. An online
        /// player who has never set one still comes, with no numbers: that is who to set them on.
        /// </summary>
        private List<Row> Ledger(long asker)
        {
            if (!_loaded) Load();

            var rows = new List<Row>();
            var listed = new HashSet<string>();
            // Uids of every connected peer, used afterwards to prune _asked.
            var heard = new HashSet<long>();

            foreach (var peer in ZNet.instance.GetConnectedPeers())
            {
                if (peer == null) continue;
                heard.Add(peer.m_uid);

                var id = peer.m_socket?.GetHostName();
                // Skips peers with no host name, peers with no character yet, and a host name
                // already listed, so each id gives one row.
                if (string.IsNullOrEmpty(id) || peer.m_characterID.IsNone() || !listed.Add(id)) continue;

                var entry = Find(id);
                var name = Clean(peer.m_playerName);
                rows.Add(new Row
                {
                    Id = id,
                    Name = name.Length > 0 ? name : (entry?.Name ?? ""),
                    Online = true,
                    Modded = _asked.Contains(peer.m_uid),
                    You = peer.m_uid == asker,
                    Sheet = entry?.Sheet.Copy() ?? new Sheet()
                });
            }

            // Drops uids of peers that have left, so _asked holds only connected peers.
            _asked.IntersectWith(heard);

            foreach (var entry in _entries.Values)
            {
                // A stored entry whose id already has an online row is not listed twice.
                if (listed.Contains(entry.Id)) continue;
                rows.Add(new Row { Id = entry.Id, Name = entry.Name, Online = false, Modded = false, Sheet = entry.Sheet.Copy() });
            }

            // Online rows first, then by name ignoring case, then by id ordinally. For example an
            // online "bob" comes before an offline "Al", and two "Ann" rows order by id.
            rows.Sort((a, b) =>
            {
                if (a.Online != b.Online) return a.Online ? -1 : 1;
                var byName = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                return byName != 0 ? byName : string.CompareOrdinal(a.Id, b.Id);
            });

            return rows;
        }

        /// <summary>
        /// An admin sets the numbers of a player — by his id, so a player who is not on now gets his
        /// numbers there for his next join.
        ///
        /// Every number is checked before anything is kept, and one out of bounds is refused rather
        /// than written down. Setting every number back to the game's own clears the player's row.
        /// </summary>
        private void OnSet(long sender, ZPackage pkg)
        {
            var peer = Senders.SenderPeer();
            // A package that does not unpack is dropped with no answer.
            if (peer == 0 || !StatSheets.UnpackSet(pkg, out var playerId, out var sheet)) return;

            if (!Senders.FromAdmin(out var who))
            {
                Plugin.Log.LogWarning("Player stats: " + who + " tried to set the numbers of " + playerId + " and is no admin — refused.");
                Answer(peer, Outcome.NotAdmin, playerId);
                return;
            }
            // An empty id or one over 32 characters is refused with the same BadNumber outcome as
            // a bad sheet.
            if (string.IsNullOrEmpty(playerId) || playerId.Length > 32 || !StatSheets.Valid(sheet))
            {
                Plugin.Log.LogWarning("Player stats: " + who + " sent numbers out of bounds for " + playerId + " — refused.");
                Answer(peer, Outcome.BadNumber, playerId);
                return;
            }
            if (!_loaded) Load();

            // Null when the player is not connected; then only the file changes.
            var target = PeerOf(playerId);
            var entry = Find(playerId);
            var name = Clean(target?.m_playerName);
            // The name comes from the live peer, then the stored entry, then _runes.NameOf, and is
            // otherwise empty.
            if (name.Length == 0) name = entry?.Name ?? _runes.NameOf(playerId) ?? "";

            // When Any is false, every number is the game's own, so the row is removed rather than
            // stored.
            if (sheet.Any)
            {
                if (entry == null)
                {
                    entry = new Entry { Id = playerId };
                    _entries[playerId] = entry;
                }
                // Stored as a copy, so the sheet sent to the player and the admin is not the one
                // kept.
                entry.Sheet = sheet.Copy();
                // An existing entry keeps its old name when no name was found.
                if (name.Length > 0) entry.Name = name;
            }
            else
            {
                // Removing an id that has no row changes nothing, but the file is still saved.
                _entries.Remove(playerId);
            }
            Save();

            // A connected player is sent the numbers whether or not his client ever asked; told
            // records whether it did.
            if (target != null) Tell(target.m_uid, sheet);

            var told = target != null && _asked.Contains(target.m_uid);
            Plugin.Log.LogInfo("Player stats: " + who + " set «" + name + "» (" + playerId + ") to " +
                StatSheets.Describe(sheet) +
                (target == null ? ", not on now." : told ? ", told." : ", on without the part that lays them."));

            Answer(peer, Outcome.Done, playerId, name, sheet, told);
        }

        private static void Answer(long to, Outcome outcome, string id, string name = null, Sheet sheet = null, bool told = false)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(to, "Briledex_SetStatsAnswer", StatSheets.PackAnswer(outcome, id, name, sheet, told));
        }

        private static void Tell(long peer, Sheet sheet)
        {
            // Null-conditional, so a call with no RPC instance sends nothing.
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, "Briledex_MyStats", StatSheets.PackSheet(sheet));
        }

        private Entry Find(string id)
        {
            if (!_loaded) Load();
            // A null id returns null instead of reaching TryGetValue, which would throw.
            return id != null && _entries.TryGetValue(id, out var entry) ? entry : null;
        }

        private static ZNetPeer PeerOf(string id)
        {
            var zn = ZNet.instance;
            if (zn == null) return null;
            foreach (var peer in zn.GetConnectedPeers())
                if (peer?.m_socket != null && peer.m_socket.GetHostName() == id) return peer;
            return null;
        }

        private static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // Tabs and line breaks would split cells and rows in the file, so they become spaces:
            // "Ann\tLee" turns into "Ann Lee".
            var clean = name.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            return clean.Length > LongestName ? clean.Substring(0, LongestName) : clean;
        }

        private void Load()
        {
            // Marked loaded before reading; a read that fails clears the mark, so it is tried
            // again and Save leaves the file alone until then.
            _loaded = true;
            // Cleared first, so rows gone from the file do not survive a reload.
            _entries.Clear();
            try
            {
                // A missing file leaves the list empty and counts as loaded, so the first Save
                // creates it.
                if (!File.Exists(FilePath)) return;

                var skipped = 0;
                foreach (var row in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    if (row.StartsWith("#") || row.Trim().Length == 0) continue;
                    var cells = row.Split('\t');
                    // A row with fewer than five cells has no sheet and is skipped: "abc\t100" has
                    // two cells.
                    var sheet = cells.Length < 5 ? null : new Sheet
                    {
                        Hp = Number(cells[1]),
                        Stamina = Number(cells[2]),
                        Eitr = Number(cells[3]),
                        Carry = Number(cells[4])
                    };

                    var id = cells[0].Trim();
                    // A sheet with nothing set is skipped, like a row OnSet would remove.
                    if (id.Length == 0 || sheet == null || !StatSheets.Valid(sheet) || !sheet.Any)
                    {
                        skipped++;
                        continue;
                    }
                    // A later row with the same id overwrites an earlier one; the name cell is
                    // optional.
                    _entries[id] = new Entry { Id = id, Name = cells.Length > 5 ? Clean(cells[5]) : "", Sheet = sheet };
                }
                if (skipped > 0)
                    Plugin.Log.LogWarning("Player stats: " + skipped + " line(s) of " + FileName + " are not a player's numbers — left out.");
            }
            catch (Exception e)
            {
                _loaded = false;
                Plugin.Log.LogError("Player stats: could not read " + FileName + ": " + e.Message);
            }
        }

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Text that is not an integer becomes int.MinValue, and the row is then judged by
        /// StatSheets.Valid.
        /// </summary>
        private static int Number(string text) =>
            int.TryParse(text.Trim(), NumberStyles.Integer, Invariant, out var number) ? number : int.MinValue;

        private void Save()
        {
            // After a failed read _entries may be empty or partial, so nothing is written over the
            // file.
            if (!_loaded) return;
            try
            {
                var lines = new List<string> { Header };
                foreach (var entry in _entries.Values)
                {
                    var s = entry.Sheet;
                    lines.Add(entry.Id + "\t" + s.Hp.ToString(Invariant) + "\t" + s.Stamina.ToString(Invariant) + "\t" +
                              s.Eitr.ToString(Invariant) + "\t" + s.Carry.ToString(Invariant) + "\t" + entry.Name);
                }

                // Writing to a temporary file and then replacing leaves the old file whole if the
                // write fails.
                var temp = FilePath + ".tmp";
                // UTF-8 without a byte-order mark, read back by Load as UTF-8.
                File.WriteAllLines(temp, lines.ToArray(), new UTF8Encoding(false));
                // File.Replace needs an existing target, so the first save moves the temporary
                // file into place.
                if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
                else File.Move(temp, FilePath);
                // Reset on success, so a later failure is logged again even with the same message.
                _troubleWriting = null;
            }
            catch (Exception e)
            {
                if (_troubleWriting == e.Message) return;
                _troubleWriting = e.Message;
                Plugin.Log.LogError("Player stats: could not write " + FileName + ": " + e.Message);
            }
        }

        /// <summary>
        /// One line of the file: the id, the cleaned name, and a sheet with at least one number
        /// set.
        /// </summary>
        private sealed class Entry
        {
            internal string Id;
            internal string Name = "";
            internal Sheet Sheet = new Sheet();
        }
    }
}
