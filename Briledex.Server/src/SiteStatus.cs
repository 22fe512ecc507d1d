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
    /// Tells the server site what the game's server knows about itself: how
    /// many are playing, and the ceiling of players the server has.
    ///
    /// The numbers go when they change; once every <see cref="Beat"/> seconds
    /// besides, so that the site knows whether this instance is still there
    /// at all. Between two beats nothing goes while nothing has changed.
    ///
    /// What goes is bound to the <c>[Сайт]</c> fields — the address and the
    /// token that belong to the map folder on the site. Where there are none,
    /// nothing goes, and the trouble is said once.
    /// </summary>
    internal sealed class SiteStatus
    {
        // What the site says and what this mod answers.
        private const int Format = 1;

        /// <summary>The most the site takes for either number.</summary>
        private const int Most = 1000;

        /// <summary>Seconds between two beats while nothing has changed.</summary>
        private const float Beat = 60f;

        private readonly ConfigEntry<string> _accessUrl;
        private readonly ConfigEntry<string> _token;
        private readonly ConfigEntry<int> _seconds;

        /// <summary>When this server last told the site what it has.</summary>
        private float _toldAt;

        /// <summary>The last trouble said, so one that stays says itself once; empty when there is none.</summary>
        private string _trouble;

        /// <summary>Said once, when the site has taken what has gone up.</summary>
        private bool _said;

        /// <summary>What the site has taken last time — negative until the first is taken.</summary>
        private int _told = -1;

        /// <summary>
        /// When the last check failed — a route that answers 404 on every try
        /// would otherwise be asked every second.
        /// </summary>
        private float _failedAt = float.MinValue;

        internal SiteStatus(ConfigEntry<string> accessUrl, ConfigEntry<string> token,
            ConfigEntry<int> seconds)
        {
            _accessUrl = accessUrl;
            _token = token;
            _seconds = seconds;
        }

        /// <summary>Seconds to wait after a failed check — five at least.</summary>
        private float Interval => Mathf.Clamp(_seconds.Value, 5, 600);

        /// <summary>
        /// Ticks every second; the beat and the failure wait are kept by hand in Step, not by the
        /// wait between steps.
        /// </summary>
        internal IEnumerator Run()
        {
            var second = new WaitForSecondsRealtime(1f);
            while (ZNet.instance == null || !ZNet.instance.IsServer()) yield return second;

            var addressOfStatus = SiteRules.Beside(_accessUrl.Value, "status");
            Plugin.Log.LogInfo("Site status: to " + (addressOfStatus ?? "no address")
                + " when the count of players changes, and every " + (int)Beat + " s.");

            while (true)
            {
                if (ZNet.instance != null) yield return Step();
                yield return second;
            }
        }

        private IEnumerator Step()
        {
            // The count is clamped to 0..Most, the range the site takes, and that clamped count is
            // the one compared and sent.
            var online = Mathf.Clamp(ZNet.instance.GetNrOfPlayers(), 0, Most);
            var now = Time.realtimeSinceStartup;

            // Nothing has changed and the beat has not come round: say nothing.
            if (online == _told && now - _toldAt < Beat) yield break;

            // A check that failed is not asked again until the interval has passed.
            if (now - _failedAt < Interval) yield break;

            var address = SiteRules.Beside(_accessUrl.Value, "status");
            if (address == null)
            {
                // A missing address or token counts as a failure too, so it is not checked again
                // each second.
                _failedAt = now;
                Trouble("[Сайт] Адрес does not end in /access"
                    + ", so there is no status address to go by.");
                yield break;
            }

            var token = (_token.Value ?? "").Trim();
            if (token.Length == 0)
            {
                _failedAt = now;
                Trouble("no token: [Сайт] Токен in briledex.server.cfg"
                    + " is empty, so the site does not hear who plays.");
                yield break;
            }

            // The slots are fixed at ten; the clamp holds them within 1..Most.
            var slots = Mathf.Clamp(10, 1, Most);

            var body = new Json.Writer().Object()
                .Field("format", Format)
                .Field("online", online)
                .Field("slots", slots)
                .End().ToString();

            using (var request = new UnityWebRequest(address, "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Authorization", "Bearer " + token);
                request.timeout = 10;

                yield return request.SendWebRequest();

                if (!Heard(request))
                {
                    // On failure _told is left as it was, so the same count goes again once the
                    // interval has passed.
                    _failedAt = Time.realtimeSinceStartup;
                    yield break;
                }
            }

            // Recorded only after the site took it, so a count the site never heard is tried
            // again.
            _told = online;
            _toldAt = Time.realtimeSinceStartup;
            Settled(online, slots);
        }

        /// <summary>What the site answered — and whether it took it.</summary>
        private bool Heard(UnityWebRequest request)
        {
            if (request.result == UnityWebRequest.Result.ConnectionError)
            {
                Trouble("the site would not answer (" + request.error + ").");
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
                Trouble("404: the site has no status route (yet), or the address is wrong.");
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
                object answered;
                if (body != null && body.TryGetValue("format", out answered)
                    && answered is long form && form == Format) return true;
            }
            catch (FormatException) { }

            Trouble("the site's answer is not what this mod reads (format " + Format + ").");
            return false;
        }

        private void Trouble(string what)
        {
            if (what == _trouble) return;
            _trouble = what;
            Plugin.Log.LogWarning("Site status: " + what);
        }

        private void Settled(int online, int slots)
        {
            // The success line is said once, and again only after some trouble has been said.
            if (_said && _trouble == null) return;
            _said = true;
            _trouble = null;
            Plugin.Log.LogInfo("Site status: the site has it — " + online.ToString(CultureInfo.InvariantCulture)
                + " of " + slots.ToString(CultureInfo.InvariantCulture) + " playing.");
        }
    }
}
