using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Briledex.Core.Net;
using BepInEx;
using UnityEngine;

namespace Briledex.Server
{
    // Runes: a currency the server hands out, one step now and then, to someone who showed up, and which jobs can
    // charge: a trader's wage, a post office's parcel. The wallet belongs to the steam id, not the character,
    // so a dead character does not take it along.
    //
    // The balance and the running time toward the next rune are kept apart, and time played only ever goes
    // up: a rune lost, or a trade bought, never pushes the next one off.
    internal sealed class Runes
    {
        // How long an increment is meant to be, and the longest one a hitch in the frame rate is allowed
        // to count.
        private const float Every = 10f;
        /// <summary>
        /// One Tick that comes late, after a stall or a pause, pays at most this many seconds, so a
        /// long freeze does not turn into a burst of runes.
        /// </summary>
        private const float LongestStep = 60f;

        // How often the books are written down, for a server that crashes instead of quitting, and the
        // launchers that close it down without asking.
        private const float SaveEvery = 60f;

        // how far a character has to move between counts to count as active
        private const float IdleStep = 0.5f;

        private const string FileName = "briledex-currency.txt";
        private const string CharactersFileName = "briledex-characters.txt";

        private const string CharactersHeader =
            "# briledex characters 1: id, name, first seen, last seen (unix seconds, UTC; 0 — not known), seconds played with it";

        private const int LongestName = 64;
        private const string Header = "# briledex runes 2: id, balance, seconds towards the next, name, seconds played";

        private sealed class Wallet
        {
            internal string Id;
            internal int Balance;
            internal float Seconds;

            // the whole clock, for the ledger: only ever up
            internal double Played;
            internal Vector3 LastPos; internal uint LastRevision; internal long LastPeer;
            internal bool Away;
            internal int Version;

            internal string Name = "";
            internal readonly List<Character> Characters = new List<Character>();
            internal float LastActive = -1f;   // -1: no checking yet, so a wallet read back from the file does not go straight down for idling
            internal int SentVersion = -1;
        }

        // a name a wallet has played with, and when it first did
        internal sealed class Character
        {
            internal string Name;
            internal long First;   // unix seconds, UTC, 0 if the file predates them
            internal long Last;
            internal double Played;

            internal Character Copy()
            { return new Character { Name = Name, First = First, Last = Last, Played = Played }; }
        }

        internal sealed class Report
        {
            internal string Id;
            internal int Balance;
            internal int Seconds;
            internal long Played;
            internal int Version;
            internal List<Character> Characters;
        }

        private readonly PlayerRules _rules;
        private readonly Dictionary<string, Wallet> _wallets = new Dictionary<string, Wallet>();
        private ZRoutedRpc _listening;
        private bool _loaded;
        private bool _dirty;

        private float _countedAt = -1f;   // -1: not started counting yet, so loading the books does not bill for them
        private float _savedAt;
        private string _troubleWriting;

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        internal Runes(PlayerRules rules)
        {
            _rules = rules;
            _rules.Changed += TellEverybody;
        }

        private static string FilePath
        { get { return Path.Combine(Paths.ConfigPath, FileName); } }

        private static string CharactersPath
        { get { return Path.Combine(Paths.ConfigPath, CharactersFileName); } }

        internal int NamesVersion { get; private set; }

        private int SecondsPerRune
        { get { return _rules.LimitOf(Limits.RuneMinutes) * 60; } }

        // Every ten seconds: counts the time since the last count, hands out earned runes to the ones online, and
        // puts the books on disk once a minute if they have changed. Server only.
        internal void Tick()
        {
            ZNet net = ZNet.instance;
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (net == null || routed == null || !net.IsServer()) { return; }

            // A new ZRoutedRpc instance means a new session, so the handler is registered again on
            // it; the books are read once per process, again only after a read that failed.
            if (routed != _listening)
            {
                _listening = routed;
                routed.Register("Briledex_AskRunes", new Action<long>(OnAsk));
                if (!_loaded) { Load(); }
            }

            float now = Time.realtimeSinceStartup;
            // Starting the clock on the first call and returning means the time spent loading and
            // registering is never billed to anyone.
            if (_countedAt < 0f) { _countedAt = now; return; }          // the first call only starts the clock
            if (now - _countedAt < Every) { return; }

            // Example: a tick 95 seconds after the last one counts 60 seconds, and the other 35
            // are lost rather than carried over.
            float step = Mathf.Min(now - _countedAt, LongestStep);
            _countedAt = now;
            Count(net, step, now);

            if (_dirty && now - _savedAt >= SaveEvery) { Save(); }
        }

        // What needs to travel out: for every wallet changed since the last ack, its current
        // state. Capped at `most` per post to the site; the rest go out on the next pass.
        internal List<Report> Unsent(int most)
        {
            List<Report> list = new List<Report>();
            if (!_loaded) { return list; }
            foreach (Wallet w in _wallets.Values)
            {
                // Nothing is sent for a wallet whose last acked version is its current one.
                // SentVersion starts at -1, so every wallet goes out once.
                if (w.Version == w.SentVersion) { continue; }
                List<Character> characters = new List<Character>(w.Characters.Count);
                // The character list is copied, so the report does not change when the counting
                // loop adds to it later.
                foreach (Character c in w.Characters) { characters.Add(c.Copy()); }
                list.Add(new Report { Id = w.Id, Balance = w.Balance, Seconds = Mathf.FloorToInt(w.Seconds),
                                      Played = (long)Math.Floor(w.Played), Version = w.Version, Characters = characters });
                if (list.Count >= most) { break; }
            }
            return list;
        }

        // The site took these versions: anything still newer goes out again next round.
        internal void Sent(List<Report> reports)
        {
            foreach (Report r in reports)
            {
                Wallet w;
                // Only a higher version moves the ack forward, so an ack that arrives out of order
                // cannot make a newer change look already sent.
                if (_wallets.TryGetValue(r.Id, out w) && r.Version > w.SentVersion) { w.SentVersion = r.Version; }
            }
        }

        // Once in a while the site is sent everything again: forget the acks so
        // every wallet travels again (one more round of version values is cheap).
        internal void SendAllAgain()
        {
            foreach (Wallet w in _wallets.Values) { w.SentVersion = -1; }
        }

        // Adds the step to everyone online with a character who is still here, books the runes it makes
        // and tells them; a character name is noted even for someone away.
        private void Count(ZNet net, float step, float now)
        {
            int perRune = SecondsPerRune;
            long unix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (ZNetPeer peer in net.GetConnectedPeers())
            {
                if (peer == null || peer.m_socket == null || peer.m_characterID.IsNone()) { continue; }
                string id = peer.m_socket.GetHostName();
                if (string.IsNullOrEmpty(id)) { continue; }

                Wallet wallet = WalletOf(id, peer.m_playerName);
                bool wasAway = wallet.Away;
                bool here = StillHere(peer, wallet, now);
                // The away flag is compared before and after, so the client only hears about it
                // when it actually flips, not on every count.
                if (wallet.Away != wasAway) { Tell(peer.m_uid, wallet, false); }
                Character character = Seen(wallet, peer.m_playerName, unix);
                // An away player earns nothing, but a newly noted or refreshed character name
                // still marks the wallet changed so it gets saved.
                if (!here) { if (character != null) { Changed(wallet); } continue; }

                wallet.Seconds += step;
                wallet.Played += step;
                if (character != null) { character.Played += step; }
                Changed(wallet);
                int earned = 0;
                // This is a loop rather than a single if, because after the rate was lowered the
                // seconds kept can cover more than one rune.
                while (wallet.Seconds >= perRune) { wallet.Seconds -= perRune; wallet.Balance++; earned++; }
                if (earned != 0)
                {
                    Tell(peer.m_uid, wallet, true);
                    Plugin.Log.LogInfo("Runes: «" + wallet.Name + "» (" + id + ") +" + earned + ", now " + wallet.Balance + ".");
                }
            }
        }

        // A peer counts as here while its character moves or the data revision of its ZDO changes; after
        // the idle limit in minutes with neither it stops earning, and starts again of its own accord when
        // either happens. A limit of 0 or less turns this off, and nobody is ever counted away.
        private bool StillHere(ZNetPeer peer, Wallet wallet, float now)
        {
            int limit = _rules.LimitOf(Limits.RuneIdle);
            if (limit <= 0) { wallet.Away = false; return true; }

            Vector3 pos = peer.m_refPos;
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            uint revision = zdo != null ? zdo.DataRevision : 0;

            bool moved = (pos - wallet.LastPos).sqrMagnitude > IdleStep * IdleStep;
            // The peer, not the wallet, is the character: a second one on the same steam id has its own
            // revision and its own place, so moving between characters has to count, and not look like
            // a revision that did not change.
            if (wallet.LastActive < 0f || peer.m_uid != wallet.LastPeer || moved || revision != wallet.LastRevision)
            {
                if (wallet.Away) { Plugin.Log.LogInfo("Runes: «" + wallet.Name + "» (" + wallet.Id + ") is back, earning again."); }
                wallet.LastActive = now; wallet.LastPos = pos; wallet.LastRevision = revision; wallet.LastPeer = peer.m_uid;
                wallet.Away = false;
                return true;
            }
            // The idle limit is in minutes and the clock is in seconds. Example: a limit of 5
            // allows 300 seconds without movement or a revision change.
            if (now - wallet.LastActive < limit * 60f) { return true; }
            if (!wallet.Away)
            {
                wallet.Away = true;
                Plugin.Log.LogInfo("Runes: «" + wallet.Name + "» (" + wallet.Id + ") has done nothing for " + limit
                                   + " min, not earning until they do.");
            }
            return false;
        }

        // Takes `cost` runes off a steam id's wallet, if there are that many. True on success,
        // and then balance has what is left; false on a short balance, which is no change at all.
        internal bool Spend(long peer, string id, string name, int cost, out int balance)
        {
            Wallet wallet = WalletOf(id, name);
            balance = wallet.Balance;
            // A short balance returns before anything changes, and balance still reports what the
            // wallet holds.
            if (cost > wallet.Balance) { return false; }
            wallet.Balance -= cost;
            balance = wallet.Balance;
            Changed(wallet);
            Tell(peer, wallet, false);
            return true;
        }

        // Hands runes out, whatever the balance: trader aid, from a mod that wants to.
        internal void Give(long peer, string id, int runes)
        {
            Wallet wallet = WalletOf(id, null);
            wallet.Balance += runes;
            Changed(wallet);
            Tell(peer, wallet, false);
        }

        // What a steam id has, for the post office's estimate; a steam id not on record gets a wallet.
        internal int BalanceOf(string id, string name)
        { return WalletOf(id, name).Balance; }

        // Everyone on record, for the books and the admin tools: balance, what is left of the current
        // rune, the whole clock, and whether they are here. Loaded if nothing has asked before, because
        // the books can be opened before anyone has come.
        internal List<RuneLedger.Row> Ledger()
        {
            if (!_loaded) { Load(); }

            HashSet<string> here = new HashSet<string>();
            ZNet net = ZNet.instance;
            if (net != null) { foreach (ZNetPeer peer in net.GetConnectedPeers()) { string id = peer?.m_socket?.GetHostName(); if (!string.IsNullOrEmpty(id)) { here.Add(id); } } }

            List<RuneLedger.Row> rows = new List<RuneLedger.Row>(_wallets.Count);
            foreach (Wallet w in _wallets.Values)
            {
                bool online = here.Contains(w.Id);
                rows.Add(new RuneLedger.Row { Id = w.Id, Name = w.Name, Balance = w.Balance,
                    ToNext = Mathf.Max(0, Mathf.CeilToInt(SecondsPerRune - w.Seconds)), Played = (long)Math.Floor(w.Played), Online = online, Away = online && w.Away });
            }
            // Online players come first, then the rest by time played, most first.
            rows.Sort(delegate(RuneLedger.Row a, RuneLedger.Row b)
            { return a.Online != b.Online ? (a.Online ? -1 : 1) : b.Played.CompareTo(a.Played); });
            return rows;
        }

        // Takes runes off a wallet, or gives them; never more than it has is taken. Returns whether the
        // wallet is on record, what moved, what it has now, its name, and the peer it is online as (0 if not).
        internal bool Grant(string id, int runes, out int moved, out int balance, out string name, out long peer)
        {
            if (!_loaded) { Load(); }
            moved = 0; balance = 0; name = null; peer = 0L;
            Wallet wallet;
            if (string.IsNullOrEmpty(id) || !_wallets.TryGetValue(id, out wallet)) { return false; }

            // A negative grant is capped at the balance, so the balance never goes below zero.
            // Example: -10 against a balance of 4 moves -4. A positive grant always moves in full.
            moved = runes < 0 ? -Math.Min(-runes, wallet.Balance) : runes;
            wallet.Balance += moved;
            balance = wallet.Balance;
            name = wallet.Name;
            // Zero means the holder of the id is not online, and then no message is sent.
            peer = PeerOf(id)?.m_uid ?? 0;
            if (moved == 0) { return true; }
            Changed(wallet);
            // A grant is written to disk at once instead of waiting for the once-a-minute save.
            Save();
            if (peer != 0) { Tell(peer, wallet, false); }
            return true;
        }

        // The connection that owns this steam id, for the runes it is owed.
        private static ZNetPeer PeerOf(string id)
        {
            ZNet net = ZNet.instance;
            if (net == null) { return null; }
            foreach (ZNetPeer p in net.GetConnectedPeers())
            { if (p?.m_socket != null && p.m_socket.GetHostName() == id) { return p; } }
            return null;
        }

        // The last name whoever holds this steam id played with, or null if none is on record.
        internal string NameOf(string id)
        {
            if (!_loaded) { Load(); }
            Wallet w;
            return id != null && _wallets.TryGetValue(id, out w) && w.Name.Length > 0 ? w.Name : null;
        }

        private void OnAsk(long sender)
        {
            string id = Senders.SenderHost();
            long peer = Senders.SenderPeer();
            if (string.IsNullOrEmpty(id) || peer == 0) { return; }
            Tell(peer, WalletOf(id, Senders.SenderName()));
        }

        private void TellEverybody()
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) { return; }
            foreach (ZNetPeer peer in net.GetConnectedPeers())
            {
                string id = peer?.m_socket?.GetHostName();
                if (!string.IsNullOrEmpty(id)) { Tell(peer.m_uid, WalletOf(id, peer.m_playerName)); }
            }
        }

        private void Tell(long target, Wallet wallet, bool earned = false)
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null) { return; }
            // Rounded up and never below zero: 0.4 seconds left shows as 1, and more seconds than
            // a rune needs, after the rate was lowered, shows as 0.
            int toNext = Mathf.Max(0, Mathf.CeilToInt(SecondsPerRune - wallet.Seconds));
            routed.InvokeRoutedRPC(target, "Briledex_Runes", wallet.Balance, toNext, earned, wallet.Away);
            // Played is a double, so it is capped at int.MaxValue before it goes into the int RPC
            // argument.
            routed.InvokeRoutedRPC(target, "Briledex_Played", (int)Math.Min(int.MaxValue, Math.Floor(wallet.Played)));
        }

        // The wallet of a steam id, made if there is none; a name given becomes its name.
        private Wallet WalletOf(string id, string name)
        {
            if (!_loaded) { Load(); }
            Wallet wallet;
            // Creating a wallet bumps its version, so even an empty new wallet shows up in Unsent.
            if (!_wallets.TryGetValue(id, out wallet)) { wallet = new Wallet { Id = id }; _wallets[id] = wallet; Changed(wallet); }
            string clean = Clean(name);
            // A name change bumps NamesVersion but not the wallet's Version, so name watchers and
            // wallet reports move on separately.
            if (clean.Length > 0 && clean != wallet.Name) { wallet.Name = clean; _dirty = true; NamesVersion++; }
            return wallet;
        }

        private void Changed(Wallet wallet)
        {
            wallet.Version++;
            _dirty = true;
        }

        private void Load()
        {
            _loaded = true;
            _wallets.Clear();
            int guessed = 0;

            try
            {
                string[] lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath, Encoding.UTF8) : new string[0];
                // Only the exact header line marks the current format; an empty file, or one that
                // starts with anything else, is treated as the older format.
                bool oldSchool = lines.Length == 0 || lines[0] != Header;

                foreach (string raw in lines)
                {
                    if (raw.StartsWith("#")) { continue; }
                    string[] t = raw.Split('\t');
                    if (t.Length < 3 || t[0].Trim().Length == 0) { continue; }

                    int balance; int.TryParse(t[1], NumberStyles.Integer, Invariant, out balance);
                    float seconds; float.TryParse(t[2], NumberStyles.Float, Invariant, out seconds);
                    double played = 0; if (t.Length > 4) { double.TryParse(t[4], NumberStyles.Float, Invariant, out played); }
                    string id = t[0].Trim();
                    // Negative numbers from a hand-edited file are clamped to zero. A field that
                    // does not parse leaves zero behind, because TryParse sets its out value to
                    // zero on failure.
                    Wallet wallet = new Wallet { Id = id, Balance = Math.Max(0, balance), Seconds = Mathf.Max(0f, seconds),
                                                 Name = t.Length > 3 ? t[3] : "", Played = Math.Max(0, played) };
                    _wallets[id] = wallet;

                    // For a file without the current header, time played is rebuilt from what the
                    // wallet holds. Example: 3 runes at 30 minutes a rune plus 120 seconds gives 3
                    // × 1800 + 120 = 5520 seconds. This uses the current rate, so it can only
                    // raise Played, never lower it.
                    double earned = wallet.Balance * (double)SecondsPerRune + wallet.Seconds;   // at the current rate: an older one fell short of it
                    if (oldSchool && wallet.Played < earned) { wallet.Played = earned; Changed(wallet); guessed++; }
                }
            }
            catch (Exception e) { _loaded = false; Plugin.Log.LogError("Runes: could not read " + FileName + ": " + e.Message); }

            LoadCharacters();

            Plugin.Log.LogInfo("Runes: " + _wallets.Count + " wallets from " + FileName + "; a rune per "
                               + _rules.LimitOf(Limits.RuneMinutes) + " min, idle after "
                               + _rules.LimitOf(Limits.RuneIdle) + " min."
                               + (guessed > 0 ? " Time played guessed from the runes for " + guessed
                                                + " of them: the old mod kept none." : ""));
        }

        // Notes a character name a wallet plays with, and when it was last seen; the names are kept in
        // their own file. Null for a name that is empty once cleaned.
        private static Character Seen(Wallet wallet, string name, long unix)
        {
            // A name is cut to LongestName after cleaning, the same way LoadCharacters cuts it, so
            // a name read back still matches the same character.
            string n = Clean(name); if (n.Length > LongestName) { n = n.Substring(0, LongestName); }
            if (n.Length == 0) { return null; }

            Character character = null;
            foreach (Character c in wallet.Characters)
            { if (string.Equals(c.Name, n, StringComparison.Ordinal)) { character = c; break; } }
            if (character == null) { character = new Character { Name = n, First = unix }; wallet.Characters.Add(character); Plugin.Log.LogInfo("Runes: «" + n + "» is a character of " + wallet.Id + " now, " + wallet.Characters.Count + " in all."); }
            character.Last = unix;
            return character;
        }

        private void LoadCharacters()
        {
            try
            {
                if (!File.Exists(CharactersPath)) { return; }
                int count = 0;
                foreach (string raw in File.ReadAllLines(CharactersPath, Encoding.UTF8))
                {
                    if (raw.StartsWith("#")) { continue; }
                    string[] t = raw.Split('\t');
                    Wallet wallet;
                    // A character line whose id has no wallet is skipped. Characters have to be
                    // loaded after the wallets for this lookup to work.
                    if (t.Length < 5 || !_wallets.TryGetValue(t[0].Trim(), out wallet)) { continue; }
                    string n = Clean(t[1]); if (n.Length == 0) { continue; }
                    long first; long.TryParse(t[2], NumberStyles.Integer, Invariant, out first);
                    long last; long.TryParse(t[3], NumberStyles.Integer, Invariant, out last);
                    double played; double.TryParse(t[4], NumberStyles.Float, Invariant, out played);
                    wallet.Characters.Add(new Character { Name = n.Length > LongestName ? n.Substring(0, LongestName) : n, First = Math.Max(0, first), Last = Math.Max(0, last), Played = Math.Max(0, played) });
                    count++;
                }
                Plugin.Log.LogInfo("Runes: " + count + " characters from " + CharactersFileName + ".");
            }
            catch (Exception e) { _loaded = false; Plugin.Log.LogError("Runes: could not read " + CharactersFileName + ": " + e.Message); }
        }

        internal void Save()
        {
            // A save before loading would write an empty wallet set over the file, so it does
            // nothing until Load has read both files.
            if (!_loaded || !_dirty) { return; }
            // The time is set before writing, so a failing disk is retried once per SaveEvery and
            // not on every tick.
            _savedAt = Time.realtimeSinceStartup;
            try
            {
                List<string> runes = new List<string> { Header };
                foreach (Wallet w in _wallets.Values)
                { runes.Add(w.Id + "\t" + w.Balance.ToString(Invariant) + "\t" + w.Seconds.ToString("F0", Invariant) + "\t" + w.Name + "\t" + w.Played.ToString("F0", Invariant)); }
                Write(FilePath, runes);
                Write(CharactersPath, CharacterLines());
                _dirty = false;
                _troubleWriting = null;
            }
            catch (Exception e)
            {
                // The same error is logged only once until a save succeeds or the message changes.
                // _dirty stays set, so the save is retried.
                if (_troubleWriting == e.Message) { return; }
                _troubleWriting = e.Message;
                Plugin.Log.LogError("Runes: could not write " + FileName + ": " + e.Message);
            }
        }

        private List<string> CharacterLines()
        {
            List<string> lines = new List<string> { CharactersHeader };
            foreach (Wallet w in _wallets.Values)
            { foreach (Character c in w.Characters)
              { lines.Add(w.Id + "\t" + c.Name + "\t" + c.First.ToString(Invariant) + "\t" + c.Last.ToString(Invariant) + "\t" + c.Played.ToString("F0", Invariant)); } }
            return lines;
        }

        private static void Write(string path, List<string> lines)
        {
            string temp = path + ".tmp";
            // Writing to a temporary file and swapping it in means a crash in the middle of
            // writing leaves the old file whole.
            File.WriteAllLines(temp, lines.ToArray(), new UTF8Encoding(false));
            if (File.Exists(path)) { File.Replace(temp, path, null); } else { File.Move(temp, path); }
        }

        // Control characters are not anything in a name: they turn into spaces, and the ends are trimmed.
        private static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name)) { return ""; }
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name) { sb.Append(char.IsControl(c) ? ' ' : c); }
            return sb.ToString().Trim();
        }
    }
}
