/*
 * Keeps the server's sorting shelves in a tab-separated text file in the BepInEx config folder,
 * and hands them to clients through routed RPCs. The constructor loads the file into ShelfBook,
 * which holds the shelves and the per-item choices that are read, packed and sent. Tick has to
 * keep being called so the ask handler gets registered once a hub exists. Take applies a list from
 * the site, rewrites the file, and broadcasts the packed book only when the contents really
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Briledex.Core.Sorting;
using UnityEngine;

namespace Briledex.Server
{
    /// <summary>
    /// <c>BepInEx/config/briledex-shelves.txt</c> and this server's side of the sorting shelves: the server's
    /// own shelves and the shelf chosen for each item. A client asks with <c>Briledex_AskShelves</c> and is
    /// answered with <c>Briledex_Shelves</c>; a new list from the site is saved and sent to everybody.
    /// </summary>
    internal sealed class SortShelves
    {
        private const string FileName = "briledex-shelves.txt";
        /// <summary>
        /// First field of each line in the file; the three tags mark the revision line, a
        /// server-owned shelf (position, name) and an item's chosen shelf (item, option).
        /// </summary>
        private const string RevLine = "rev";
        private const string ShelfLine = "shelf";
        private const string ItemLine = "item";

        /// <summary>
        /// The hub the ask handler was registered on; comparing against it registers once per hub
        /// instance, and again if the game creates a new one.
        /// </summary>
        private ZRoutedRpc _listening;

        internal SortShelves()
        {
            // Loading here means Describe and Pack reflect the saved file before any list from the
            // site arrives.
            Load();
        }

        private static string FilePath
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, FileName); }
        }

        /// <summary>The site's revision of the list this server last took.</summary>
        internal int Revision { get; private set; }

        /// <summary>One line of what the server knows, for the boot line.</summary>
        internal string Describe()
        {
            return "Shelves: " + ShelfBook.OwnCount + " of the server's own and " + ShelfBook.ChoiceCount
                + " chosen for things, as the site had them at rev " + Revision + " (" + FileName + ").";
        }

        /// <summary>The asking is listened for once there is a hub to listen on.</summary>
        internal void Tick()
        {
            ZRoutedRpc hub = ZRoutedRpc.instance;
            if (hub == null || hub == _listening) return;
            _listening = hub;
            hub.Register("Briledex_AskShelves", OnAsk);
        }

        private void OnAsk(long sender)
        {
            // The handler's own sender argument is unused; the peer comes from Senders, and 0
            // means none was found, so nothing is sent.
            long peer = Senders.SenderPeer();
            if (peer == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Briledex_Shelves", ShelfBook.Pack());
        }

        /// <summary>The site saved a new list: keep it, say it in the log, and tell everybody.</summary>
        internal void Take(int revision, List<KeyValuePair<int, string>> own, List<KeyValuePair<string, int>> choices)
        {
            // Set reports whether the contents differed. Same contents with a new revision, say
            // rev 4 then 5, still sets Revision to 5 and rewrites the file, then returns before
            // logging or broadcasting.
            bool changed = ShelfBook.Set(own, choices);
            if (!changed && revision == Revision) return;
            Revision = revision;
            Save();
            if (!changed) return;
            Plugin.Log.LogInfo("Shelves: the site's rev " + revision + " — " + ShelfBook.OwnCount
                + " of the server's own" + OwnNames() + ", " + ShelfBook.ChoiceCount
                + " chosen for things; told to everybody playing.");
            ZRoutedRpc hub = ZRoutedRpc.instance;
            // Target 0 routes the call to every peer, so all connected clients get the new book at
            // once.
            if (hub != null) hub.InvokeRoutedRPC(0L, "Briledex_Shelves", ShelfBook.Pack());
        }

        private static string OwnNames()
        {
            // With one own shelf at position 3 named Ore the result is " (3 «Ore»)"; with none it
            // is empty, so the log line gets no parentheses.
            if (ShelfBook.OwnCount == 0) return "";
            List<string> named = new List<string>();
            foreach (KeyValuePair<int, string> own in ShelfBook.Own)
                named.Add(own.Key.ToString(CultureInfo.InvariantCulture) + " «" + own.Value + "»");
            return " (" + string.Join(", ", named.ToArray()) + ")";
        }

        private void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                List<KeyValuePair<int, string>> own = new List<KeyValuePair<int, string>>();
                List<KeyValuePair<string, int>> choices = new List<KeyValuePair<string, int>>();
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    // A line with no tab splits to one element, so tabs[0] is always there;
                    // unknown tags, short lines and unparsable numbers are skipped silently, and
                    // fields past the expected ones are ignored.
                    string[] tabs = line.Split('\t');
                    int revision;
                    if (tabs[0] == RevLine && tabs.Length >= 2 && Whole(tabs[1], out revision))
                    {
                        // A negative revision in the file is read as 0.
                        Revision = Math.Max(0, revision);
                        continue;
                    }
                    int position;
                    if (tabs[0] == ShelfLine && tabs.Length >= 3 && Whole(tabs[1], out position))
                    {
                        own.Add(new KeyValuePair<int, string>(position, tabs[2]));
                        continue;
                    }
                    int option;
                    if (tabs[0] == ItemLine && tabs.Length >= 3 && Whole(tabs[2], out option))
                        choices.Add(new KeyValuePair<string, int>(tabs[1], option));
                }
                // The book is replaced only after the whole file has been read; a read failure
                // leaves it as it was and Revision at whatever was reached.
                ShelfBook.Set(own, choices);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Shelves: could not read " + FileName + ": " + e.Message);
            }
        }

        private static bool Whole(string text, out int number)
        {
            // Invariant culture with Integer style: a leading sign and surrounding whitespace are
            // accepted, thousands separators and decimals are not.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        }

        private void Save()
        {
            StringBuilder sb = new StringBuilder();
            // Output mirrors Load: for example "rev\t7", then one "shelf\t<position>\t<name>" line
            // per own shelf, then one "item\t<key>\t<option>" line per choice.
            sb.Append(RevLine).Append('\t').Append(Revision.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (KeyValuePair<int, string> own in ShelfBook.Own)
                sb.Append(ShelfLine).Append('\t').Append(own.Key.ToString(CultureInfo.InvariantCulture))
                    .Append('\t').Append(own.Value).Append('\n');
            foreach (KeyValuePair<string, int> choice in ShelfBook.Choices)
                sb.Append(ItemLine).Append('\t').Append(choice.Key)
                    .Append('\t').Append(choice.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            try
            {
                // Written beside the file and swapped over.
                string path = FilePath;
                string staging = path + ".briledex-new";
                // UTF8Encoding(false) writes no byte-order mark, so the first line's tag stays
                // exactly "rev" when read back.
                File.WriteAllText(staging, sb.ToString(), new UTF8Encoding(false));
                // Replace swaps the staged file in one step so a reader never meets a half-written
                // file; the null backup name keeps no copy of the old contents.
                if (File.Exists(path)) File.Replace(staging, path, null);
                else File.Move(staging, path);
            }
            catch (Exception e)
            {
                // A failed write is only logged; the in-memory Revision and book already hold the
                // new values.
                Plugin.Log.LogError("Shelves: could not write " + FileName + ": " + e.Message);
            }
        }
    }
}
