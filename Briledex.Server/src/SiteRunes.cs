namespace Briledex.Server;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using BepInEx.Configuration;

using UnityEngine;
using UnityEngine.Networking;

// The wallets of the players, to the site.
//
// At an interval, out of the server: the wallets that have something new for the site – the balance, the progress, how much was played, and the characters with when each was first and last seen and how much each was played. Once an hour every wallet is sent again.
//
// The address and the site's token come from the same place the rules come from: the site's token and the address beside `/access` in briledex.server.cfg. Without an address there is no point in it, and the loop does nothing; without a token, nothing is sent.
internal sealed class SiteRunes
{
    const int Format = 1;

    const int PerPost = 100; // the most wallets in one delivery
    const int MostCharacters = 32; // the most characters of one wallet in a delivery

    // Every wallet is sent again once an hour, whatever the games have done by then, so a site that lost any of them heals by itself.
    const float AllAgainEvery = 3600f;

    readonly Runes _runes;
    readonly ConfigEntry<string> _accessUrl;
    readonly ConfigEntry<string> _token;
    readonly ConfigEntry<int> _seconds;
    float _allSentAt;
    string _trouble;
    bool _told; // a delivery has been told of already

    internal SiteRunes(Runes runes, ConfigEntry<string> accessUrl, ConfigEntry<string> token, ConfigEntry<int> seconds)
    {
        _runes = runes;
        _accessUrl = accessUrl;
        _token = token;
        _seconds = seconds;
    }

    float Interval => Mathf.Clamp(_seconds.Value, 5, 600);

    internal IEnumerator Run()
    {
        var wait = new WaitForSecondsRealtime(1f);
        while (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            yield return wait;
        }

        // The hourly full resend counts from the moment the server is up, not from the game's
        // start.
        _allSentAt = Time.realtimeSinceStartup;
        Plugin.Log.LogInfo($"Site runes: to {SiteRules.Beside(_accessUrl.Value, "runes") ?? "no address"} every {Interval} s.");
        while (true)
        {
            if (ZNet.instance != null)
            {
                yield return Step();
            }
            yield return new WaitForSecondsRealtime(Interval);
        }
    }

    IEnumerator Step()
    {
        var url = SiteRules.Beside(_accessUrl.Value, "runes");
        if (url is null)
        {
            Trouble("[Сайт] Адрес does not end in /access, so there is no runes address to go by.");
            yield break;
        }
        var token = (_token.Value ?? "").Trim();
        if (token.Length == 0)
        {
            Trouble("no token: [Сайт] Токен in briledex.server.cfg is empty, so the site does not hear the runes.");
            yield break;
        }

        // SendAllAgain marks every wallet as unsent; Unsent then hands them out at most PerPost
        // per tick, so 250 wallets take three ticks.
        if (Time.realtimeSinceStartup - _allSentAt >= AllAgainEvery)
        {
            _allSentAt = Time.realtimeSinceStartup;
            _runes.SendAllAgain();
        }
        // Reports only leave the unsent set through Sent, after a 200 in this format; a failed or
        // timed-out post sends the same ones again.
        var reports = _runes.Unsent(PerPost);
        if (reports.Count == 0)
        {
            yield break;
        }

        using var request = new UnityWebRequest(url, "POST");
        request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(Body(reports)));
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        request.SetRequestHeader("Authorization", $"Bearer {token}");
        request.timeout = 10;
        yield return request.SendWebRequest();

        if (Heard(request) is false)
        {
            yield break; // the reports go out next time
        }
        _runes.Sent(reports);
        Settled(reports.Count);
    }

    // The delivery: every wallet with its balance, progress and how much was played; and its characters, the latest first and at most so many, each with when it was last and first seen and how much it was played.
    static string Body(List<Runes.Report> reports)
    {
        var json = new Json.Writer()
            .Object()
            .Field("format", Format)
            .Array("wallets");
        foreach (var each in reports)
        {
            _ = json.Object()
                .Field("id", each.Id)
                .Field("runes", each.Balance)
                .Field("progress", each.Seconds)
                .Field("played", (int)Math.Min(each.Played, int.MaxValue));
            if (each.Characters is not null && each.Characters.Count > 0)
            {
                var newest = new List<Runes.Character>(each.Characters);
                // Latest first, so when a wallet has more than MostCharacters, the oldest seen are
                // left out.
                newest.Sort((a, b) => b.Last.CompareTo(a.Last));
                _ = json.Array("characters");
                for (var i = 0; i < newest.Count && i < MostCharacters; i++)
                {
                    var row = newest[i];
                    _ = json.Object()
                        .Field("name", row.Name)
                        .Field("last", row.Last);
                    // First is sent only when set and not after Last; otherwise the field is left
                    // out.
                    if (row.First > 0 && row.First <= row.Last)
                    {
                        _ = json.Field("first", row.First);
                    }
                    // Played is rounded down: 12.9 goes as 12.
                    _ = json.Field("played", (long)Math.Floor(row.Played))
                        .End();
                }
                _ = json.End();
            }
            _ = json.End();
        }
        return json.End()
            .End()
            .ToString();
    }

    // True when the site answered entirely as this mod reads it: the very delivery answered by 200 and in the format this build knows. Otherwise the trouble is said and the reports wait.
    bool Heard(UnityWebRequest request)
    {
        if (request.result == UnityWebRequest.Result.ConnectionError)
        {
            Trouble($"the site would not answer ({request.error}); the runes wait for it.");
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
            Trouble("404: the site has no runes route (yet), or the address is wrong; the runes wait for it.");
            return false;
        }
        if (code != 200)
        {
            var said = (request.downloadHandler?.text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            Trouble($"the site answered {code}{(said.Length > 0 ? $" ({(said.Length > 200 ? said.Substring(0, 200) + "…" : said)})" : "")}.");
            return false;
        }

        try
        {
            // Only a JSON object whose format is exactly 1 counts as heard; a 200 with any other
            // body keeps the reports waiting.
            if (Json.Read(request.downloadHandler.text) is Dictionary<string, object> body
                && body.TryGetValue("format", out var format) && format is long whole && whole == Format)
            {
                return true;
            }
        }
        catch (FormatException)
        {
            // read below, as a site that does not answer in this format
        }
        Trouble($"the site's answer is not what this mod reads; the runes wait for a site that answers in format {Format}.");
        return false;
    }

    void Trouble(string what)
    {
        if (what == _trouble)
        {
            return;
        }
        _trouble = what;
        Plugin.Log.LogWarning($"Site runes: {what}");
    }

    // Told on the first delivery and on the first one after a trouble, not every tick.
    void Settled(int sent)
    {
        // _told makes the first delivery always logged, and _trouble makes the first one after a
        // failure logged too.
        if (_trouble is null && _told)
        {
            return;
        }
        _told = true;
        _trouble = null;
        Plugin.Log.LogInfo($"Site runes: the site has them ({sent} wallet(s) this time).");
    }
}
