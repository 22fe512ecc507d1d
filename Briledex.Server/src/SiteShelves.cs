using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using Briledex.Core.Sorting;
using UnityEngine;
using UnityEngine.Networking;

namespace Briledex.Server
{
    /// <summary>
    /// Keeps the Темы shelves with the site, so the site decides what goes on
    /// which shelf.
    ///
    ///     • the catalogue — every item the game knows, by its key, its title,
    ///       its kind and the shelf it goes on by itself; it goes up once.
    ///     • the asking — after that the site is asked every so often, with the
    ///       revision the server has, for its own shelf titles and choices.
    ///
    /// When nothing has changed since that revision the site answers 304 and
    /// nothing else goes down. A site that says it has none of this server's
    /// things is sent the catalogue again.
    ///
    /// The titles are the game's Russian words, from the server's localisation
    /// files; where those are missing, the words the server speaks.
    ///
    /// A key the site could not carry — one that is no $ followed by more, or
    /// one with a character the site does not read — is not sent, and no more
    /// than five thousand things go. A catalogue over a megabyte is not sent at
    /// all: the exception is said, and the shelves stay as the file has them.
    /// </summary>
    internal sealed class SiteShelves
    {
        // What the site says and what this mod answers.
        private const int Format = 1;

        // What the site takes written of the catalogue.
        private const int MostBytes = 1048576;
        private const int MostItems = 5000;
        private const int MostTitle = 80;
        private const int MostShelfTitle = 40;

        /// <summary>The language of the titles; the Russian words are the game's own.</summary>
        private const string Language = "Russian";

        private readonly SortShelves _shelves;
        private readonly ConfigEntry<string> _accessUrl;
        private readonly ConfigEntry<string> _token;
        private readonly ConfigEntry<int> _seconds;

        /// <summary>The site has the catalogue; from then on the server only asks.</summary>
        private bool _catalogSent;

        /// <summary>The catalogue, kept until the site has it.</summary>
        private string _catalogue;
        private bool _tooBig;

        /// <summary>Keys, for what the site names; empty until something of a server's is known.</summary>
        private readonly HashSet<string> _keys = new HashSet<string>(StringComparer.Ordinal);
        private int _skipped;

        /// <summary>Things of the catalogue the site's keys rule out — not sent, and said once.</summary>
        private int _unread;
        private string _trouble;

        /// <summary>
        /// The site's own pairs that are let in — those whose key is one of <see cref="_keys"/>.
        /// With no catalogue of its own the run lets in everything.
        /// </summary>
        private readonly List<KeyValuePair<string, int>> _known = new List<KeyValuePair<string, int>>();

        /// <summary>Whose words the catalogue's titles are, for the log.</summary>
        private string _names = Language;

        internal SiteShelves(SortShelves shelves, ConfigEntry<string> accessUrl,
            ConfigEntry<string> token, ConfigEntry<int> seconds)
        {
            _shelves = shelves;
            _accessUrl = accessUrl;
            _token = token;
            _seconds = seconds;
        }

        /// <summary>Seconds between the site's checks of the names — five at least.</summary>
        private float Interval => Mathf.Clamp(_seconds.Value, 5, 600);

        /// <summary>
        /// Waits for the server side of the game to be up, checking once a second; the address is
        /// worked out only for the log, and each step works it out again, so a changed config is
        /// followed.
        /// </summary>
        internal IEnumerator Run()
        {
            var second = new WaitForSecondsRealtime(1f);
            while (ZNet.instance == null || !ZNet.instance.IsServer()) yield return second;

            var addressOfShelves = SiteRules.Beside(_accessUrl.Value, "shelves");
            Plugin.Log.LogInfo("Site shelves: with " + (addressOfShelves ?? "no address")
                + " every " + Interval + " s.");

            while (true)
            {
                // A step is waited out whole before the interval starts, so one slow request never
                // overlaps the next; the gap runs from the end of one check, not from its start.
                if (ZNet.instance != null) yield return Step();
                yield return new WaitForSecondsRealtime(Interval);
            }
        }

        private IEnumerator Step()
        {
            var address = SiteRules.Beside(_accessUrl.Value, "shelves");
            if (address == null)
            {
                Trouble("[Сайт] Адрес does not end in /access"
                    + ", so there is no shelves address to go by; the shelves stay as the file has them.");
                yield break;
            }

            var token = (_token.Value ?? "").Trim();
            if (token.Length == 0)
            {
                Trouble("no token: [Сайт] Токен in briledex.server.cfg"
                    + " is empty, so the shelves are not kept with the site.");
                yield break;
            }

            if (!_catalogSent)
            {
                // The catalogue is built once and kept until the site has it, so a failed sending
                // goes again with the same body; once it is found too big it is never built again
                // in this run.
                if (_catalogue == null && !_tooBig) _catalogue = Catalogue();
                // With no catalogue yet (no items, no shelves learnt, no key or too big) nothing
                // goes and the site is not asked, so the shelves stay as the file has them.
                if (_catalogue != null) yield return Send(address, token, _catalogue);
            }
            else
            {
                // Only after the site has the catalogue does the server ask, with the revision it
                // has.
                yield return Ask(address, token);
            }
        }

        private IEnumerator Send(string url, string token, string body)
        {
            // The catalogue may come near a megabyte, so it gets thirty seconds where the asking
            // gets ten.
            using (var request = new UnityWebRequest(url, "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Authorization", "Bearer " + token);
                request.timeout = 30;

                yield return request.SendWebRequest();

                var answer = Read(request);
                if (answer == null) yield break;

                // A site that took the catalogue and still says it has none keeps _catalogSent
                // false, so the same kept body goes again at the next check.
                if (!answer.Seeded)
                {
                    Trouble("the site took the catalogue and says it has none all the same; sending it again.");
                    yield break;
                }

                // The body is let go only here, once the site has said it has the things.
                _catalogSent = true;
                _catalogue = null;
                Plugin.Log.LogInfo("Site shelves: the site has the catalogue of " + _keys.Count
                    + " things on " + Briledex.Core.Sorting.Shelves.BuiltIn.Length + " shelves (" + _names
                    + " names, " + _skipped + " skipped as no things of a player's"
                    + (_unread > 0 ? ", " + _unread + " left out for a key the site does not read" : "")
                    + "; rev " + answer.Rev + ").");
                // The site's first answer already carries its titles and choices, so they are
                // taken at once, with no wait for the next check.
                Take(answer);
                Settled();
            }
        }

        private IEnumerator Ask(string url, string token)
        {
            // The invariant culture keeps the revision in plain digits, whatever the server's
            // culture.
            using (var request = UnityWebRequest.Get(url
                + "?rev=" + _shelves.Revision.ToString(CultureInfo.InvariantCulture)))
            {
                request.SetRequestHeader("Authorization", "Bearer " + token);
                request.timeout = 10;

                yield return request.SendWebRequest();

                // The site answers 304 when nothing has changed since this revision.
                if (request.result != UnityWebRequest.Result.ConnectionError
                    && request.responseCode == 304)
                {
                    Settled();
                    yield break;
                }

                var answer = Read(request);
                if (answer == null) yield break;

                // A site that has lost this server's things, after a restart say, is sent the
                // catalogue again at the next check; the choices of this answer are not taken.
                if (!answer.Seeded)
                {
                    // _catalogue is null here and _tooBig is false, so the next step builds the
                    // catalogue afresh from the game's items.
                    _catalogSent = false;
                    Plugin.Log.LogInfo("Site shelves: the site knows no things of this server; sending the catalogue.");
                }
                else
                {
                    Take(answer);
                }
                Settled();
            }
        }

        /// <summary>The site's pairs this server may remember, of its own keys.</summary>
        private void Take(Answer answer)
        {
            // _known is filled anew on every answer, so a choice the site no longer sends is
            // dropped.
            _known.Clear();
            foreach (var pair in answer.Choices)
                if (_keys.Count == 0 || _keys.Contains(pair.Key)) _known.Add(pair);
            _shelves.Take(answer.Rev, answer.Own, _known);
        }

        /// <summary>The catalogue to send, or none — a server with no items, no shelves learnt, or one too big for the site.</summary>
        private string Catalogue()
        {
            var db = ObjectDB.instance;
            // Any of these gives null, and Step then sends nothing and tries again next time,
            // since _tooBig stays false.
            if (db == null || db.m_items == null || db.m_items.Count == 0 || !ShelfOf.Learnt) return null;

            var words = GameWords.In(Language);
            // When the game's files have no Russian words, the titles fall back to the localised
            // name, then to the prefab name.
            _names = words != null ? Language : "the server's own";
            if (words == null)
                Plugin.Log.LogWarning("Site shelves: the game's files have no " + Language
                    + " words; the names go up as the server speaks them.");

            var writer = new Json.Writer().Object().Field("format", Format);

            writer.Array("shelves");
            // A shelf's id is its index in BuiltIn, so the order of BuiltIn must not change
            // between the catalogue and the site's choices.
            for (var i = 0; i < Briledex.Core.Sorting.Shelves.BuiltIn.Length; i++)
                writer.Object().Field("id", i)
                    .Field("title", AtMost(Briledex.Core.Sorting.Shelves.BuiltIn[i], MostShelfTitle))
                    .End();
            writer.End();

            // The keys the site's own check takes, and the kinds in the words
            // the site posts things in.
            writer.Array("items");
            // The counters start again with every build, so a rebuild after the site lost its
            // things reports its own numbers.
            _keys.Clear();
            _skipped = 0;
            _unread = 0;
            foreach (var prefab in db.m_items)
            {
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                var shared = drop != null && drop.m_itemData != null
                    ? drop.m_itemData.m_shared : null;
                if (shared == null) continue;

                var key = ShelfBook.CleanKey(shared.m_name);
                // A key must be a $ followed by at least one more character, since Title cuts off
                // the $ to look it up.
                if (key.Length < 2 || key[0] != '$') { _skipped++; continue; }
                if (!SiteReads(key)) { _unread++; continue; }
                // A key already taken is left out without counting it, so the first prefab with a
                // key gives its title, kind and shelf; past MostItems the rest are dropped without
                // a word.
                if (_keys.Count >= MostItems || !_keys.Add(key)) continue;

                var itemData = drop.m_itemData;

                writer.Object()
                    .Field("key", key)
                    .Field("title", Title(words, key, prefab.name))
                    .Field("kind", Kind(shared.m_itemType))
                    .Field("shelf", ShelfOf.ByItself(itemData))
                    .End();
            }
            // With no key that the site could carry there is nothing to send; Step tries again at
            // the next check.
            if (_keys.Count == 0) return null;

            // The two Ends close the items array and the outer object.
            var body = writer.End().End().ToString();
            // The limit is counted in UTF-8 bytes, not characters, since each Cyrillic letter
            // takes two bytes.
            if (Encoding.UTF8.GetByteCount(body) > MostBytes)
            {
                // Set before returning so Step never builds this catalogue again; the shelves stay
                // as the file has them until a restart.
                _tooBig = true;
                Trouble("the catalogue comes to more than the site reads ("
                    + MostBytes + " bytes): it is not sent, and the shelves stay as the file has them.");
                return null;
            }
            return body;
        }

        /// <summary>
        /// Whether the site reads the key: a space, a control or a character
        /// outside printable ASCII that is no letter or digit is not sent.
        /// </summary>
        private static bool SiteReads(string key)
        {
            foreach (var c in key)
                if ((c <= 0x20 || c > 0x7E) && !char.IsLetterOrDigit(c)) return false;
            return true;
        }

        private static string Title(Dictionary<string, string> words, string key, string prefab)
        {
            string title = null;
            // The words are looked up without the leading $, so "$item_wood" is looked for as
            // "item_wood".
            if (words != null) words.TryGetValue(key.Substring(1), out title);

            if (string.IsNullOrWhiteSpace(title) && Localization.instance != null)
            {
                var seen = Localization.instance.Localize(key);
                // A result that starts with '[' is taken as no translation and left out.
                if (!string.IsNullOrEmpty(seen) && seen[0] != '[') title = seen;
            }

            title = OneLine(title);
            // If the title is still empty the prefab name is used, and then the key itself, so a
            // title is never empty.
            if (title.Length == 0) title = OneLine(prefab);
            return AtMost(title.Length > 0 ? title : key, MostTitle);
        }

        /// <summary>
        /// The text without a line break, and with every Cf format character cut
        /// out — a soft hyphen or a right-to-left mark among them. Runs of white
        /// space and controls become one space.
        /// </summary>
        private static string OneLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var result = new StringBuilder(text.Length);
            var gap = false;
            foreach (var c in text)
            {
                if (char.GetUnicodeCategory(c) == UnicodeCategory.Format) continue;
                // Gap is set only after some text, so white space at the start and at the end is
                // dropped; "  a\n\tb " becomes "a b".
                if (char.IsWhiteSpace(c) || char.IsControl(c)) gap = result.Length > 0;
                else
                {
                    if (gap) result.Append(' ');
                    gap = false;
                    result.Append(c);
                }
            }
            return result.ToString();
        }

        private static string AtMost(string text, int most)
        {
            text = text ?? "";
            // The cut is by UTF-16 units and then TrimEnd, so a title of 80 or more may come out
            // shorter than 80.
            return text.Length <= most ? text : text.Substring(0, most).TrimEnd();
        }

        /// <summary>The heading of the item's kind, in the site's words.</summary>
        private static string Kind(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Material: return "Материалы";
                case ItemDrop.ItemData.ItemType.Consumable: return "Еда и питьё";
                case ItemDrop.ItemData.ItemType.Fish: return "Рыба";
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                // Any type not named here, and any type added to the game later, goes under the
                // default.
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return "Оружие";
                case ItemDrop.ItemData.ItemType.Bow: return "Луки и арбалеты";
                case ItemDrop.ItemData.ItemType.Shield: return "Щиты";
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return "Боеприпасы";
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands: return "Броня";
                case ItemDrop.ItemData.ItemType.Shoulder: return "Плащи";
                case ItemDrop.ItemData.ItemType.Utility: return "Снаряжение";
                case ItemDrop.ItemData.ItemType.Trinket: return "Амулеты";
                case ItemDrop.ItemData.ItemType.Customization: return "Внешность";
                case ItemDrop.ItemData.ItemType.Tool: return "Инструменты";
                case ItemDrop.ItemData.ItemType.Torch: return "Факелы";
                case ItemDrop.ItemData.ItemType.Trophy: return "Трофеи";
                default: return "Прочее";
            }
        }

        // ---- Answers ------------------------------------------------------

        private sealed class Answer
        {
            internal int Rev;
            internal bool Seeded;
            internal readonly List<KeyValuePair<int, string>> Own = new List<KeyValuePair<int, string>>();
            internal readonly List<KeyValuePair<string, int>> Choices = new List<KeyValuePair<string, int>>();
        }

        /// <summary>Warns when something goes wrong — once, not every check.</summary>
        private Answer Read(UnityWebRequest request)
        {
            // Only a connection error is caught here; other failures fall through to the status
            // code, and an unread body is said as a format error.
            if (request.result == UnityWebRequest.Result.ConnectionError)
            {
                Trouble("the site would not answer (" + request.error + "); the shelves stay as the file has them.");
                return null;
            }

            var code = request.responseCode;
            if (code == 401)
            {
                Trouble("the site turned the token down (401): [Сайт] Токен is not this server's token there.");
                return null;
            }
            if (code == 404)
            {
                Trouble("404: the site has no shelves route (yet), or the address is wrong; the shelves stay as the file has them.");
                return null;
            }
            if (code != 200)
            {
                // Clip keeps the site's text on one line and at most 200 characters before it goes
                // into the log.
                Trouble("the site answered " + code + " (" + Clip(request.downloadHandler?.text) + "); the shelves stay as the file has them.");
                return null;
            }

            // Only FormatException is caught, so the JSON reader and Parse must report a bad
            // answer that way.
            try { return Parse(request.downloadHandler.text); }
            catch (FormatException error)
            {
                Trouble("the site's answer is not what this mod reads: " + error.Message + ".");
                return null;
            }
        }

        private static Answer Parse(string text)
        {
            // An answer that is not an object, or one with a format other than this mod's, is
            // refused whole before anything is taken.
            var body = Json.Read(text) as Dictionary<string, object>;
            if (body == null) throw new FormatException("not a JSON object");

            var format = WholeOf(body, "format");
            if (format != Format) throw new FormatException("format " + format + ", and this mod knows " + Format);

            object seededFlag;
            // seeded must be a real JSON boolean; a string or a number is a refused answer, not
            // false.
            if (!body.TryGetValue("seeded", out seededFlag) || !(seededFlag is bool))
                throw new FormatException("no seeded in it");

            var answer = new Answer { Rev = WholeOf(body, "rev"), Seeded = (bool)seededFlag };

            // Malformed entries in shelves or choices are skipped one by one, and the rest of the
            // answer is still taken; a missing list gives an empty one.
            object seen;
            if (body.TryGetValue("shelves", out seen) && seen is List<object> own)
                foreach (var entry in own)
                {
                    var pair = entry as Dictionary<string, object>;
                    int number;
                    object title;
                    if (pair != null && Whole(pair, "id", out number)
                        && pair.TryGetValue("title", out title) && title is string titleText)
                        answer.Own.Add(new KeyValuePair<int, string>(number, titleText));
                }

            if (body.TryGetValue("choices", out seen) && seen is List<object> choices)
                foreach (var entry in choices)
                {
                    var pair = entry as Dictionary<string, object>;
                    object key;
                    int shelf;
                    if (pair != null && pair.TryGetValue("key", out key) && key is string item
                        && Whole(pair, "shelf", out shelf))
                        answer.Choices.Add(new KeyValuePair<string, int>(item, shelf));
                }

            return answer;
        }

        private static int WholeOf(Dictionary<string, object> body, string name)
        {
            int number;
            if (Whole(body, name, out number)) return number;
            throw new FormatException(name + " is not a whole number");
        }

        private static bool Whole(Dictionary<string, object> body, string name, out int number)
        {
            number = 0;
            object value;
            // Only a long counts as whole, so 3.0 or "3" is refused; a value outside the int range
            // is refused rather than cut down.
            if (!body.TryGetValue(name, out value) || !(value is long longValue)
                || longValue < int.MinValue || longValue > int.MaxValue) return false;
            number = (int)longValue;
            return true;
        }

        /// <summary>What the site said, cut and made of one line — it goes into a warning.</summary>
        private static string Clip(string text)
        {
            var one = (text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (one.Length == 0) return "nothing said";
            return one.Length <= 200 ? one : one.Substring(0, 200) + "…";
        }

        private void Trouble(string what)
        {
            // The same trouble twice in a row is logged once; a different one is logged, and
            // Settled clears it so the next failure is said again.
            if (what == _trouble) return;
            _trouble = what;
            Plugin.Log.LogWarning("Site shelves: " + what);
        }

        private void Settled()
        {
            // Nothing is logged on success unless trouble was said before.
            if (_trouble == null) return;
            _trouble = null;
            Plugin.Log.LogInfo("Site shelves: the site answers again.");
        }
    }
}
