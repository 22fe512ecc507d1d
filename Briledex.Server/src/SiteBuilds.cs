/*
 * Runs a coroutine that, once this process is the server, talks to the site's builds address every
 * configured interval. Each exchange is a POST carrying the builds list when the site's
 * acknowledged version lags behind the local one, plus answers to finished jobs; otherwise it is a
 * plain GET. Jobs in the reply are done in id order by Do, their answers stored in _answers and
 * written to a file so a restart still reports them. Answers leave the set only after a reply that
 * carried them was read as valid, and Trouble and Settled keep the log to one line per change of
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using Briledex.Core.Builds;
using Briledex.Core.Net;

namespace Briledex.Server
{
    // The server's share of the site: every interval it calls the site's builds address,
    // sending the list of builds when it changed and the answers to jobs done since the last
    // exchange, and does the jobs the site hands back.
    internal sealed class SiteBuilds
    {
        // The reply format this reads.
        private const int Format = 1;

        // Builds past either limit are left out of the list.
        private const int MostBuilds = 1000;

        /// <summary>
        /// Checked before each build is added, so the body can pass this by at most one build's
        /// worth of text.
        /// </summary>
        private const int MostChars = 120000;

        // The answers still to be told to the site, kept next to the config files.
        private const string AnswersName = "briledex-builds-done.txt";

        /// <summary>
        /// Read through .Value at each use, so edits to the config apply at the next exchange.
        /// </summary>
        private readonly ConfigEntry<string> _accessUrl, _token;
        private readonly ConfigEntry<int> _seconds;

        // Answers to jobs done that the site has not yet taken in; they are dropped only once
        // an exchange that carried them was heard.
        private readonly SortedDictionary<long, Answer> _answers = new SortedDictionary<long, Answer>();

        // The version of the list; it changes every time the builds folder changes.
        private int _listVersion = 1;

        /// <summary>
        /// The list version the site last took in; it starts at 0 and _listVersion starts at 1, so
        /// the first exchange always sends the list, and setting it back to 0 forces a resend.
        /// </summary>
        private int _listHeard;

        // The problem last reported; a spell of trouble says its name once, and so does the
        // quiet after it.
        private string _trouble;
        /// <summary>
        /// Set once the list count has been logged; after that, a list that lands is logged only
        /// when it ends a spell of trouble.
        /// </summary>
        private bool _told;

        /// <summary>
        /// Subscribes to folder changes before anything runs, so every change bumps the version,
        /// and loads unsent answers left from before a restart.
        /// </summary>
        internal SiteBuilds(ConfigEntry<string> accessUrl, ConfigEntry<string> token, ConfigEntry<int> seconds)
        {
            _accessUrl = accessUrl;
            _token = token;
            _seconds = seconds;
            SharedBuilds.FolderChanged += delegate { _listVersion++; };
            LoadAnswers();
        }

        private static string AnswersPath
        {
            get { return Path.Combine(Paths.ConfigPath, AnswersName); }
        }

        private float Interval
        {
            // Config values outside 5 to 600 seconds are pulled in: 2 gives 5, 3600 gives 600.
            get { return Mathf.Clamp(_seconds.Value, 5, 600); }
        }

        // Waits for the world, then for ever; the next exchange starts when the last has landed.
        internal IEnumerator Run()
        {
            // One wait object is reused while polling each second for the server to come up.
            WaitForSecondsRealtime slow = new WaitForSecondsRealtime(1f);
            while (ZNet.instance == null || !ZNet.instance.IsServer()) yield return slow;
            Plugin.Log.LogInfo("Site builds: with " + (SiteRules.Beside(_accessUrl.Value, "builds") ?? "no address")
                + " every " + Interval + " s" + (_answers.Count > 0 ? "; " + _answers.Count + " answer(s) from before the restart wait to be told." : "."));
            while (true)
            {
                // While a step leaves new answers behind, the next one follows at once, up to
                // three in a row.
                int more = 0;
                while (ZNet.instance != null)
                {
                    int answersBefore = _answers.Count;
                    yield return Step();
                    // Counts are compared, so the loop goes on only when a step left more unsent
                    // answers than it started with; with more reaching 3 on the third such step, a
                    // burst has at most three exchanges.
                    if (_answers.Count <= answersBefore || ++more >= 3) break;
                }
                yield return new WaitForSecondsRealtime(Interval);
            }
        }

        // One exchange: the address of the builds said, the list sent when it is behind, the
        // answers cleared if they were taken in, and the site's answer turned into work.
        private IEnumerator Step()
        {
            // Beside gives null when the access address cannot be turned into a builds address,
            // and then nothing is sent.
            string url = SiteRules.Beside(_accessUrl.Value, "builds");
            if (url == null)
            {
                Trouble("[Сайт] Адрес does not end in /access, so there is no builds address to go by.");
                yield break;
            }
            string token = (_token.Value ?? "").Trim();
            if (token.Length == 0) { Trouble("no token: [Сайт] Токен in briledex.server.cfg is empty, so the site does not see the builds."); yield break; }
            bool withList = _listHeard != _listVersion;
            bool sending = withList || _answers.Count > 0;
            // The version and answer ids are taken before the request, so a folder change or
            // answer added while waiting is not counted as heard.
            int sentVersion = _listVersion;
            List<long> sentIds = new List<long>(_answers.Keys);
            int cut = 0, listed = 0;
            UnityWebRequest request;
            // Something to send makes a JSON POST; otherwise a GET just asks for jobs.
            if (sending)
            {
                request = new UnityWebRequest(url, "POST");
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(Body(withList, out listed, out cut)));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
            }
            else request = UnityWebRequest.Get(url);

            using (request)
            {
                request.SetRequestHeader("Authorization", "Bearer " + token);
                request.timeout = 15;
                yield return request.SendWebRequest();
                // 304 is taken as "nothing new" only on a GET; the answers and list are left as
                // they were.
                if (!sending && request.responseCode == 304) { Settled(null); yield break; }
                Dictionary<string, object> answer;
                if (!Heard(request, out answer)) yield break;
                if (sending)
                {
                    // Only the ids that went out are dropped, and the file is rewritten only if
                    // any did.
                    foreach (long id in sentIds) _answers.Remove(id);
                    if (sentIds.Count > 0) SaveAnswers();
                    if (withList)
                    {
                        _listHeard = sentVersion;
                        if (cut > 0) Plugin.Log.LogWarning("Site builds: " + cut + " build(s) left out of the list — past what the site takes in one.");
                    }
                }
                object item;
                // The site saying listed is false resets the acknowledged version after it was set
                // above, so the list goes again next exchange.
                if (answer.TryGetValue("listed", out item) && item is bool && !(bool)item) _listHeard = 0;
                // The count is passed only when a list went out, which decides which recovery line
                // Settled logs.
                Settled(withList ? (int?)listed : null);
                object raw;
                List<object> jobs;
                if (answer.TryGetValue("jobs", out raw) && (jobs = raw as List<object>) != null && jobs.Count > 0) Work(jobs);
            }
        }

        // The site's jobs: in the order of their ids, every one done once.
        private void Work(List<object> jobs)
        {
            // Jobs without an integer id are dropped before sorting, so the casts below cannot
            // fail.
            List<Dictionary<string, object>> todo = new List<Dictionary<string, object>>();
            foreach (object raw in jobs)
            {
                Dictionary<string, object> job = raw as Dictionary<string, object>;
                object id;
                if (job != null && job.TryGetValue("id", out id) && id is long) todo.Add(job);
            }
            todo.Sort(delegate(Dictionary<string, object> a, Dictionary<string, object> b) { return ((long)a["id"]).CompareTo((long)b["id"]); });
            bool changed = false;
            foreach (Dictionary<string, object> job in todo) changed |= Do(job);
            // SharedBuilds.Changed is called once for the whole batch, and only if some job
            // changed the folder.
            if (changed) SharedBuilds.Changed();
        }

        private bool Do(Dictionary<string, object> job)
        {
            long id = (long)job["id"];
            // A job whose answer is still waiting to be heard is not done again if the site
            // repeats it.
            if (_answers.ContainsKey(id)) return false;
            string kind = TextOf(job, "kind"), name = TextOf(job, "name"), value = TextOf(job, "value");
            string result, detail = "";
            bool changed = false;
            // Any exception turns into a "failed" answer, so one bad job does not stop the rest.
            try
            {
                switch (kind)
                {
                    case "publish": case "hide": case "move": case "rename": case "delete":
                        // EditOf is reached only for these five kinds, so its default case stands
                        // for "delete".
                        ServerBuilds.Edit edit = EditOf(kind);
                        ServerBuilds.EditResult outcome = SharedBuilds.Apply(name, edit, value, out detail);
                        result = CodeOf(outcome);
                        changed = outcome == ServerBuilds.EditResult.Done;
                        break;
                    case "put": result = Put(name, TextOf(job, "text"), out detail, out changed); break;
                    case "price": result = Price(name, value, out detail, out changed); break;
                    default: result = "unknown"; break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Site builds: job " + id + " (" + kind + " «" + name + "») failed: " + e);
                result = "failed";
                detail = "";
            }
            // The answer is saved to disk at once, so a restart reports it instead of losing it.
            _answers[id] = new Answer { Result = result, Detail = Clip(detail ?? "", 200) };
            SaveAnswers();
            Plugin.Log.LogInfo("Site builds: job " + id + ", " + kind + " «" + name + "»: " + result + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")") + ".");
            return changed;
        }

        private static string Put(string name, string text, out string detail, out bool changed)
        {
            detail = "";
            changed = false;
            // The name is made one line before use; an empty name or text gives "empty" without
            // touching the folder.
            name = BuildText.OneLine(name, "");
            if (name.Length == 0 || string.IsNullOrEmpty(text)) return "empty";
            // The name header is written into the text before the size check, so the limit counts
            // the stored bytes.
            text = BuildText.WithHeader(text, "name", name);
            if (Encoding.UTF8.GetByteCount(text) > SharedBuilds.MaxBytes) return "too_big";
            int pieces;
            BuildText.Headers(text, out pieces);
            // A text whose headers report zero pieces is refused as "no_pieces".
            if (pieces == 0) return "no_pieces";
            string path, old;
            bool replaced = SharedFolder.Store(SharedBuilds.Folder, name, text, out path, out old);
            // The detail names the stored file and, when one was replaced, the old file under
            // deleted/.
            detail = Path.GetFileName(path) + (replaced ? ", the old one in deleted/" + Path.GetFileName(old) : "");
            changed = true;
            return replaced ? "replaced" : "stored";
        }

        private static string Price(string name, string value, out string detail, out bool changed)
        {
            detail = "";
            changed = false;
            value = (value ?? "").Trim();
            int price = 0;
            // Empty clears the price; otherwise only bare digits up to 100000 pass: "250" gives
            // 250, while "-5", " 1" or "100001" give "bad_price".
            if (value.Length > 0 && (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out price) || price > 100000)) return "bad_price";
            // SetPrice returning null is read as no build of that name.
            if (SharedFolder.SetPrice(SharedBuilds.Folder, name, value.Length > 0 ? (int?)price : null) == null) return "no_such_build";
            detail = value.Length > 0 ? price.ToString(CultureInfo.InvariantCulture) : "";
            changed = true;
            return "done";
        }

        /// <summary>
        /// Builds {"format":1,"builds":[...],"done":[{"id","result","detail"}]}; "builds" appears
        /// only when withList is true, and "done" always, possibly empty.
        /// </summary>
        private string Body(bool withList, out int listed, out int cut)
        {
            listed = 0;
            cut = 0;
            Json.Writer payload = new Json.Writer().Object(null).Field("format", Format);
            if (withList)
            {
                payload.Array("builds");
                foreach (BuildFiles.Heading heading in SharedFolder.List(SharedBuilds.Folder, null))
                {
                    // Builds past the limits are skipped but the loop goes on, so cut counts every
                    // one left out; with 1005 builds and no size limit hit, 1000 are listed and
                    // cut is 5.
                    if (listed >= MostBuilds || payload.Length > MostChars) { cut++; continue; }
                    payload.Object(null).Field("name", heading.Name).Field("category", heading.Category);
                    if (!string.IsNullOrEmpty(heading.Author)) payload.Field("author", heading.Author);
                    payload.Field("pieces", heading.Pieces).Field("published", SharedFolder.Published(heading));
                    int? price = SharedFolder.Price(heading);
                    if (price.HasValue) payload.Field("price", price.Value);
                    string chain = SharedFolder.From(heading);
                    if (chain != null) payload.Field("from", chain);
                    List<string> allow = SharedFolder.Allowed(heading);
                    // "allow" is written only when the list has names, as an array of bare
                    // strings.
                    if (allow.Count > 0) { payload.Array("allow"); foreach (string pass in allow) payload.Field(null, pass); payload.End(); }
                    // changedAt is the file's last write time in UTC, written in invariant culture
                    // so the format does not vary by locale.
                    payload.Field("changedAt", File.GetLastWriteTimeUtc(heading.Path).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).End();
                    listed++;
                }
                payload.End();
            }
            payload.Array("done");
            foreach (KeyValuePair<long, Answer> answer in _answers)
            {
                payload.Object(null).Field("id", answer.Key).Field("result", answer.Value.Result);
                if (answer.Value.Detail.Length > 0) payload.Field("detail", answer.Value.Detail);
                payload.End();
            }
            // The two ends close the "done" array and the root object opened at the start.
            return payload.End().End().ToString();
        }

        // What comes back, read as a reply of this format: false, and the trouble said, with
        // anything else.
        private bool Heard(UnityWebRequest request, out Dictionary<string, object> answer)
        {
            answer = null;
            // Each failure path names its cause through Trouble and gives false, so the caller
            // just stops the step.
            if (request.result == UnityWebRequest.Result.ConnectionError)
            {
                Trouble("the site would not answer (" + request.error + "); the builds wait for it.");
                return false;
            }
            long code = request.responseCode;
            if (code == 401) { Trouble("the site turned the token down (401): [Сайт] Токен is not this server's token there."); return false; }
            if (code == 404) { Trouble("404: the site has no builds route (yet), or the address is wrong; the builds wait for it."); return false; }
            if (code != 200) { Trouble("the site answered " + code + Said(request) + "."); return false; }
            try
            {
                Dictionary<string, object> reply = Json.Read(request.downloadHandler.text) as Dictionary<string, object>;
                object format;
                // The reply is kept only when it parses to a JSON object whose "format" is the
                // integer this reads; a missing or other format falls through to the message
                // below.
                if (reply != null && reply.TryGetValue("format", out format) && format is long && (long)format == Format)
                {
                    answer = reply;
                    return true;
                }
            }
            catch (FormatException) { }
            Trouble("the site's answer is not what this mod reads; the builds wait for a site that answers in format " + Format + ".");
            return false;
        }

        private static ServerBuilds.Edit EditOf(string kind)
        {
            switch (kind)
            {
                case "publish": return ServerBuilds.Edit.Publish;
                case "hide": return ServerBuilds.Edit.Hide;
                case "rename": return ServerBuilds.Edit.Rename;
                case "move": return ServerBuilds.Edit.Move;
                default: return ServerBuilds.Edit.Delete;
            }
        }

        /// <summary>
        /// Any outcome not listed here is reported as "failed".
        /// </summary>
        private static string CodeOf(ServerBuilds.EditResult outcome)
        {
            switch (outcome)
            {
                case ServerBuilds.EditResult.Done: return "done";
                case ServerBuilds.EditResult.NoSuchBuild: return "no_such_build";
                case ServerBuilds.EditResult.NameTaken: return "name_taken";
                case ServerBuilds.EditResult.FileTaken: return "file_taken";
                case ServerBuilds.EditResult.Empty: return "empty";
                default: return "failed";
            }
        }

        /// <summary>
        /// A missing key or a value that is not a string gives "", never null.
        /// </summary>
        private static string TextOf(Dictionary<string, object> job, string key)
        {
            object value;
            return job.TryGetValue(key, out value) && value is string text ? text : "";
        }

        /// <summary>
        /// Lines are id, result, optional detail, split by tabs; lines with fewer than two cells or
        /// no integer id are skipped, and a read error leaves whatever was loaded before it.
        /// </summary>
        private void LoadAnswers()
        {
            try
            {
                if (!File.Exists(AnswersPath)) return;
                foreach (string line in File.ReadAllLines(AnswersPath, Encoding.UTF8))
                {
                    string[] cells = line.Split('\t');
                    long id;
                    if (cells.Length >= 2 && long.TryParse(cells[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                        _answers[id] = new Answer { Result = cells[1], Detail = cells.Length > 2 ? cells[2] : "" };
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Site builds: could not read " + AnswersName + ": " + e.Message); }
        }

        /// <summary>
        /// An empty set deletes the file rather than leaving an empty one.
        /// </summary>
        private void SaveAnswers()
        {
            try
            {
                if (_answers.Count == 0)
                {
                    if (File.Exists(AnswersPath)) File.Delete(AnswersPath);
                    return;
                }
                List<string> lines = new List<string>();
                foreach (KeyValuePair<long, Answer> answer in _answers)
                    lines.Add(answer.Key.ToString(CultureInfo.InvariantCulture) + '\t' + answer.Value.Result + '\t' + answer.Value.Detail.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '));
                // The lines go to a .tmp file first, which then replaces the old file whole
                // instead of it being overwritten in place.
                string tmp = AnswersPath + ".tmp";
                File.WriteAllLines(tmp, lines.ToArray(), BuildFiles.NoMark);
                if (File.Exists(AnswersPath)) File.Replace(tmp, AnswersPath, null);
                else File.Move(tmp, AnswersPath);
            }
            catch (Exception e) { Plugin.Log.LogError("Site builds: could not write " + AnswersName + ": " + e.Message); }
        }

        /// <summary>
        /// The reply body is made one line and clipped to 200 characters, in parentheses after the
        /// status code.
        /// </summary>
        private static string Said(UnityWebRequest request)
        {
            string body = (request.downloadHandler?.text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            return body.Length > 0 ? " (" + Clip(body, 200) + ")" : "";
        }

        private static string Clip(string text, int most)
        {
            return text.Length <= most ? text : text.Substring(0, most);
        }

        // One complaint per spell of trouble, and one 'works again' when it clears.
        private void Trouble(string what)
        {
            // The same message twice in a row logs once; a different message logs again.
            if (what == _trouble) return;
            _trouble = what;
            Plugin.Log.LogWarning("Site builds: " + what);
        }

        private void Settled(int? listed)
        {
            // Logs when trouble clears, and logs the first list count even without trouble: first
            // list of 12 with no trouble logs "12 build(s)" and sets _told, a later list logs
            // nothing, and a 304 after a refused token logs "answers again".
            if (_trouble == null && (_told || !listed.HasValue)) return;
            _trouble = null;
            if (!listed.HasValue) { Plugin.Log.LogInfo("Site builds: the site answers again."); return; }
            _told = true;
            Plugin.Log.LogInfo("Site builds: the site has the list of " + listed + " build(s).");
        }

        /// <summary>
        /// The result code and clipped detail told to the site for one job id.
        /// </summary>
        private sealed class Answer
        {
            internal string Result;
            internal string Detail;
        }
    }
}
