using System;
using System.Collections;
using System.Collections.Generic;
using Briledex.Core.Sorting;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;

namespace Briledex.Server
{
    /// <summary>
    /// Keeps the Темы zones' list with the site.
    ///
    /// The list goes when it has changed — <see cref="SortZones.Revision"/> and
    /// the version of the names are asked at every check — each time whole,
    /// with the names the server knows for the zones' owners and members.
    ///
    /// Between two changes it goes all the same, once every
    /// <see cref="AllAgainEvery"/> seconds, so a site restarted with none of
    /// this server's zones hears them again.
    /// </summary>
    internal sealed class SiteZones
    {
        // What the site says and what this mod answers.
        private const int Format = 1;

        private const int MostZones = 1024;

        /// <summary>The most characters of the list the site reads.</summary>
        private const int MostChars = 1048576;

        /// <summary>Seconds between two sendings while the list has not changed since.</summary>
        private const float AllAgainEvery = 3600f;

        private readonly SortZones _zones;
        private readonly ConfigEntry<string> _accessUrl;
        private readonly ConfigEntry<string> _token;
        private readonly ConfigEntry<int> _seconds;

        /// <summary>When the list last went up — the next all at once when nothing has changed.</summary>
        private float _sentAt;

        /// <summary>The last trouble said, so one that stays says itself once; empty when there is none.</summary>
        private string _trouble;

        /// <summary>What the site said it took last time — said again when what it took came to something else.</summary>
        private string _toldKept;

        /// <summary>Said once, when the site first hears whole.</summary>
        private bool _told;

        /// <summary>The names sent with the list — the id on the left, the name written.</summary>
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>();

        /// <summary>What the last successful sending was of, so the list goes only when something changes.</summary>
        private int _sentRevision = -1;
        private int _sentNames = -1;

        internal SiteZones(SortZones zones, ConfigEntry<string> accessUrl,
            ConfigEntry<string> token, ConfigEntry<int> seconds)
        {
            _zones = zones;
            _accessUrl = accessUrl;
            _token = token;
            _seconds = seconds;
        }

        /// <summary>Seconds between the site's checks of the list — five at least.</summary>
        private float Interval => Mathf.Clamp(_seconds.Value, 5, 600);

        internal IEnumerator Run()
        {
            var second = new WaitForSecondsRealtime(1f);
            while (ZNet.instance == null || !ZNet.instance.IsServer()) yield return second;

            var addressOfZones = SiteRules.Beside(_accessUrl.Value, "zones");
            Plugin.Log.LogInfo("Site zones: to " + (addressOfZones ?? "no address")
                + " when they change, every " + (int)Interval + " s at most.");

            while (true)
            {
                if (ZNet.instance != null) yield return Step();
                yield return new WaitForSecondsRealtime(Interval);
            }
        }

        private IEnumerator Step()
        {
            var address = SiteRules.Beside(_accessUrl.Value, "zones");
            if (address == null)
            {
                Trouble("[Сайт] Адрес does not end in /access"
                    + ", so there is no zones address to go by.");
                yield break;
            }

            var token = (_token.Value ?? "").Trim();
            if (token.Length == 0)
            {
                Trouble("no token: [Сайт] Токен in briledex.server.cfg"
                    + " is empty, so the site does not hear the zones.");
                yield break;
            }

            // The revision and the names version are read before the body is written; a change
            // made while the request is out leaves them unequal to the sent values, so the list
            // goes again next time.
            var revision = _zones.Revision;
            var names = _zones.NamesVersion;
            // Even with nothing changed the list goes once AllAgainEvery has passed; with _sentAt
            // at zero this falls due an hour after startup, but the -1 marks already send the
            // first list.
            var allAgainDue = Time.realtimeSinceStartup - _sentAt >= AllAgainEvery;
            if (revision == _sentRevision && names == _sentNames && !allAgainDue) yield break;

            // The list is read once and measured once: the count that says the
            // site kept what was sent is the count that was sent.
            var body = Body(out var sent);
            // A list too long or too big is not sent, and the sent marks stay as they were, so it
            // is tried again at every check.
            if (body == null) yield break;

            using (var request = new UnityWebRequest(address, "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Authorization", "Bearer " + token);
                request.timeout = 10;

                yield return request.SendWebRequest();

                long kept;
                if (!Heard(request, out kept)) yield break;

                // The marks move only after the site has taken it, so a failed sending goes again
                // at the next check.
                _sentRevision = revision;
                _sentNames = names;
                _sentAt = Time.realtimeSinceStartup;
                Settled(sent, kept);
            }
        }

        /// <summary>The whole of the list written, or none.</summary>
        private string Body(out int sent)
        {
            sent = 0;

            var all = _zones.All;
            // Too many zones is refused whole rather than sending the first MostZones.
            if (all.Count > MostZones)
            {
                Trouble("the server keeps " + all.Count + " zones, and the site takes " + MostZones
                    + " at most: the list is not sent.");
                return null;
            }

            // The names are gathered anew with each sending, so a name no zone uses any more is
            // not sent.
            _names.Clear();
            var writer = new Json.Writer().Object().Field("format", Format);
            writer.Array("zones");
            foreach (var zone in all)
            {
                // A zone with NaN or infinite coordinates, radius or angle is left out; JSON has
                // no way to write them, and it does not count among those sent.
                if (!Finite(zone.X) || !Finite(zone.Z) || !Finite(zone.Radius) || !Finite(zone.Angle)) continue;

                writer.Object()
                    .Field("id", zone.Id)
                    .Field("owner", zone.Owner ?? "")
                    .Array("members");
                foreach (var member in zone.Members) writer.Element(member);
                writer
                    .End()
                    .Field("name", zone.Name ?? "")
                    .Field("x", zone.X)
                    .Field("z", zone.Z)
                    .Field("radius", zone.Radius)
                    .Field("square", zone.Square)
                    .Field("angle", zone.Angle)
                    .End();
                sent++;

                Name(zone.Owner);
                foreach (var member in zone.Members) Name(member);
            }
            writer.End();

            writer.Object("names");
            // The names object is left open after the loop; the two Ends below close it and then
            // the outer object.
            foreach (var pair in _names) writer.Field(pair.Key, pair.Value);

            var body = writer.End().End().ToString();
            // This limit counts UTF-16 characters, not bytes as the shelves' limit does.
            if (body.Length > MostChars)
            {
                Trouble("the zones come to " + body.Length + " characters, more than the site reads: the list is not sent.");
                return null;
            }

            return body;
        }

        /// <summary>
        /// Adds the name the server knows for a zone's owner or member, once for
        /// each sending; an id with no known name is left out.
        /// </summary>
        private void Name(string id)
        {
            // Each id is looked up once per sending, however many zones it appears in.
            if (string.IsNullOrEmpty(id) || _names.ContainsKey(id)) return;
            var name = _zones.NameOf(id);
            if (!string.IsNullOrEmpty(name)) _names[id] = name;
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// What the site answered, told by the shape this mod reads, and how many
        /// zones it says it kept — negative when it does not say.
        /// </summary>
        private bool Heard(UnityWebRequest request, out long kept)
        {
            kept = -1;
            if (request.result == UnityWebRequest.Result.ConnectionError)
            {
                Trouble("the site would not answer (" + request.error + "); the zones wait for it.");
                return false;
            }

            var code = request.responseCode;
            if (code == 401)
            {
                Trouble("the site turned the token down (401): [Сайт] Токен is not this server's token there.");
                return false;
            }
            if (code == 404)
            {
                Trouble("404: the site has no zones route (yet), or the address is wrong; the zones wait for it.");
                return false;
            }
            if (code != 200)
            {
                var said = (request.downloadHandler?.text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
                Trouble("the site answered " + code + (said.Length > 0
                    ? " (" + (said.Length > 200 ? said.Substring(0, 200) + "…" : said) + ")" : "") + ".");
                return false;
            }

            try
            {
                var body = Json.Read(request.downloadHandler.text) as Dictionary<string, object>;
                if (body != null && body.TryGetValue("format", out var form) && form is long
                    && (long)form == Format)
                {
                    // A kept count that is missing or not whole stays at -1, and Settled says it
                    // as an unsaid number.
                    if (body.TryGetValue("kept", out var saidKept) && saidKept is long k) kept = k;
                    return true;
                }
            }
            catch (FormatException) { }

            Trouble("the site's answer is not what this mod reads; the zones wait for a site that answers in format "
                + Format + ".");
            return false;
        }

        private void Trouble(string what)
        {
            if (what == _trouble) return;
            _trouble = what;
            Plugin.Log.LogWarning("Site zones: " + what);
        }

        private void Settled(int sent, long kept)
        {
            // A site that kept another number than was sent is said once for each such number.
            var shortFall = kept == sent ? null
                : "the site kept " + (kept < 0 ? "an unsaid number" : kept.ToString()) + " of the "
                    + sent + " zones sent";
            if (shortFall != null && shortFall != _toldKept) Plugin.Log.LogWarning("Site zones: " + shortFall + ".");
            _toldKept = shortFall;

            // The success line is said on the first sending, and again only after some trouble has
            // been said.
            if (_trouble == null && _told) return;
            _told = true;
            _trouble = null;
            Plugin.Log.LogInfo("Site zones: the site has the list of " + sent + " zone(s).");
        }
    }
}
