namespace Briledex.Server;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using Briledex.Core;
using Briledex.Core.Net;

using BepInEx.Configuration;

using UnityEngine;
using UnityEngine.Networking;

// The rules of a server from a site.
//
// At an interval, out of the server: first it sends the whole catalog of the rules it has – name, what the rule decided, about, the switches and the prices with their limits – along with the values the rules have now. Then, on each tick, the rules that changed in the game since the last tick, and it takes whatever is new back.
//
// If the site answers, what the site has is what the mod applies; a change from the game that still waits to be sent wins over it.
//
// If the site does not answer, the rules are as the config has them. The catalog is sent again whenever the site says it has none.
//
// The address and the site's token are `[Сайт]`/`Адрес` and `[Сайт]`/`Токен` in briledex.server.cfg; the rules address is the one beside `/access`. Without an address or a token the loop does nothing.
internal sealed class SiteRules
{
    const int Format = 1;

    const string SwitchesGroup = "Правила для игроков";  // the group the site shows the switches under

    const int ModVersionMost = 32;
    const int ModAboutMost = 120;

    readonly PlayerRules _rules;
    readonly ConfigEntry<string> _accessUrl;
    readonly ConfigEntry<string> _token;
    readonly ConfigEntry<int> _seconds;
    readonly List<Change> _pending = new();
    bool _catalogSent;
    int _applied; // the rev of the site that the config mirrors
    string _trouble;

    internal SiteRules(PlayerRules rules, ConfigEntry<string> accessUrl, ConfigEntry<string> token, ConfigEntry<int> seconds)
    {
        _rules = rules;
        _accessUrl = accessUrl;
        _token = token;
        _seconds = seconds;
        _rules.ChangedInGame += Queue;
    }

    /// <summary>
    /// Config seconds are held to 5–600; 2 gives 5 s and 1000 gives 600 s.
    /// </summary>
    float Interval => Mathf.Clamp(_seconds.Value, 5, 600);

    internal IEnumerator Run()
    {
        var wait = new WaitForSecondsRealtime(1f);
        // Only the server keeps rules with the site; on a client this loop waits here for good.
        while (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            yield return wait;
        }

        Plugin.Log.LogInfo($"Site rules: with {RulesUrl(_accessUrl.Value) ?? "no address"} every {Interval} s.");
        while (true)
        {
            if (ZNet.instance != null)
            {
                yield return Step();
            }
            yield return new WaitForSecondsRealtime(Interval);
        }
    }

    // Every rule that changed in the game is to be sent the next tick; a change of the same rule twice over is one now.
    void Queue(string key, string value)
    {
        // Only the latest value of a key stays: setting a rule to 3 and then to 5 before a tick
        // sends just 5.
        _pending.RemoveAll(each => each.Key == key);
        _pending.Add(new Change { Key = key, Value = value });
        Plugin.Log.LogInfo($"Site rules: {key} = {value} changed in the game, for the site.");
    }

    IEnumerator Step()
    {
        var url = RulesUrl(_accessUrl.Value);
        if (url is null)
        {
            Trouble("[Сайт] Адрес does not end in /access, so there is no rules address to go by; rules stay as the config has them.");
            yield break;
        }
        var token = (_token.Value ?? "").Trim();
        if (token.Length == 0)
        {
            Trouble("no token: [Сайт] Токен in briledex.server.cfg is empty, so the rules are not kept with the site.");
            yield break;
        }

        // First the catalog, so the site knows the rules and how to show them; then whatever changed in the game, so the site has it; otherwise just what changed over there.
        if (!_catalogSent || _pending.Count > 0)
        {
            yield return Send(url, token, withCatalog: !_catalogSent);
        }
        else
        {
            yield return Ask(url, token);
        }
    }

    // The catalog that the site does not have yet (or has lost), with whatever changed in the game along with it. The answer is the state of the whole seeded catalog again, and what comes back is taken the same way as when asking.
    IEnumerator Send(string url, string token, bool withCatalog)
    {
        // The copy is what gets cleared after a good answer; a change queued while the request is
        // out stays in _pending and goes next tick.
        var sending = new List<Change>(_pending);
        using var request = new UnityWebRequest(url, "POST");
        request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(Body(withCatalog, sending)));
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        request.SetRequestHeader("Authorization", $"Bearer {token}");
        request.timeout = 10;
        yield return request.SendWebRequest();

        var answer = Read(request);
        if (answer is null)
        {
            yield break; // what was said goes out next tick, whether or not the site heard this one
        }

        // Only the changes this request carried are removed, so a newer value of the same key that
        // Queue put in meanwhile survives.
        foreach (var each in sending)
        {
            _pending.Remove(each);
        }
        if (sending.Count > 0)
        {
            Plugin.Log.LogInfo($"Site rules: {sending.Count} change(s) from the game reached the site (rev {answer.Rev}).");
        }

        // Even without a catalog from the site, the changes were heard and removed above; the
        // catalog goes again next tick with the current values.
        if (!answer.Seeded)
        {
            _catalogSent = false; // the site has no catalog: it goes again next tick, along with whatever changed in the game by then
            if (withCatalog)
            {
                Trouble("the site took the catalog and says it has none all the same; sending it again.");
                yield break;
            }
            Plugin.Log.LogInfo("Site rules: the site knows no rules of this server; sending them.");
        }
        else
        {
            if (withCatalog)
            {
                // Set only on a seeded answer, so a catalog the site did not keep is never counted
                // as sent.
                _catalogSent = true;
                Plugin.Log.LogInfo($"Site rules: the site has the catalog of {Switches.All.Length + Limits.All.Length} rules (rev {answer.Rev}).");
            }
            Take(answer);
        }
        Settled();
    }

    // What the site has of the server (empty if it has none yet). An answer that is not modified ends the tick on the spot.
    IEnumerator Ask(string url, string token)
    {
        // The site compares this rev with its own; _applied starts at 0, so the first Ask after a
        // start is never answered 304.
        using var request = UnityWebRequest.Get($"{url}?rev={_applied.ToString(CultureInfo.InvariantCulture)}");
        request.SetRequestHeader("Authorization", $"Bearer {token}");
        request.timeout = 10;
        yield return request.SendWebRequest();

        // A 304 is taken before Read, which would count it as a trouble since it is not 200.
        if (request.result != UnityWebRequest.Result.ConnectionError && request.responseCode == 304)
        {
            Settled();
            yield break;
        }
        var answer = Read(request);
        if (answer is null)
        {
            yield break;
        }

        if (!answer.Seeded)
        {
            _catalogSent = false; // the site has forgotten the server; send the catalog next tick, along with what the game will change by then
            Plugin.Log.LogInfo("Site rules: the site knows no rules of this server; sending them.");
        }
        else
        {
            Take(answer);
        }
        Settled();
    }

    // What the site said, or what its refusal said; a trouble when there is one.
    Answer Read(UnityWebRequest request)
    {
        if (request.result == UnityWebRequest.Result.ConnectionError)
        {
            Trouble($"the site would not answer ({request.error}); rules stay as the config has them.");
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
            Trouble("404: the site has no rules route (yet), or the address is wrong; rules stay as the config has them.");
            return null;
        }
        if (code != 200)
        {
            Trouble($"the site answered {code} ({Clip(request.downloadHandler?.text)}); rules stay as the config has them.");
            return null;
        }
        try
        {
            return Parse(request.downloadHandler.text);
        }
        catch (FormatException why)
        {
            Trouble($"the site's answer is not what this mod reads: {why.Message}.");
            return null;
        }
    }

    static Answer Parse(string text)
    {
        // Json.Read is expected to throw FormatException on bad text, which Read turns into a
        // trouble.
        if (Json.Read(text) is not Dictionary<string, object> body)
        {
            throw new FormatException("not a JSON object");
        }
        var format = WholeOf(body, "format");
        if (format != Format)
        {
            throw new FormatException($"format {format}, and this mod knows {Format}");
        }
        // A missing or non-boolean seeded is a fault in the answer, not "not seeded", so a bad
        // answer never resends the catalog.
        if (body.TryGetValue("seeded", out var seeded) is false || seeded is not bool seededIn)
        {
            throw new FormatException("no seeded in it");
        }
        var answer = new Answer
        {
            Rev = WholeOf(body, "rev"),
            Seeded = seededIn
        };
        if (body.TryGetValue("values", out var values) && values is List<object> list)
        {
            foreach (var each in list)
            {
                // Entries that are not string pairs are left out one by one, and the rest are
                // still applied.
                if (each is Dictionary<string, object> one && one.TryGetValue("key", out var key) && key is string key_text
                    && one.TryGetValue("value", out var value) && value is string value_text)
                {
                    answer.Values.Add(new(key_text, value_text));
                }
            }
        }
        return answer;
    }

    // A whole number from the site.
    static int WholeOf(Dictionary<string, object> body, string name)
    {
        // JSON whole numbers come as long; a value outside int, or a fractional one, is refused
        // rather than cut down.
        if (body.TryGetValue(name, out var value) && value is long whole && whole >= int.MinValue && whole <= int.MaxValue)
        {
            return (int)whole;
        }
        throw new FormatException($"{name} is not a whole number");
    }

    // The rules of the site become the rules of the server, unless there is something from the game waiting to be sent: what is waiting always wins, so a change of a rule is never taken for one the site has first.
    void Take(Answer answer)
    {
        // While anything waits to be sent, _applied stays behind, so the next Ask still gets the
        // site's whole state after the game's change has gone out.
        if (_pending.Count > 0)
        {
            return;
        }
        // The next Ask sends this rev, and a 304 to it means nothing changed; when nothing waits,
        // it always moves to the rev of the answer.
        _applied = answer.Rev;
        if (answer.Values.Count > 0)
        {
            _rules.Apply(answer.Values, $"the site (rev {answer.Rev})");
        }
    }

    // What goes to the site: the build this server runs, the catalog of the rules (the sections in the mod's order, the switches first), the values of every rule along with the catalog, and whatever changed in the game since the last delivery.
    string Body(bool withCatalog, List<Change> changes)
    {
        var json = new Json.Writer()
            .Object().Field("format", Format);

        // Which build of the mod this is, and what the build says of itself.
        json.Object("mod")
            .Field("version", AtMost("2.0.0", ModVersionMost))
            .Field("about", AtMost(BuildWords(), ModAboutMost))
            .End();

        json.Array("catalog");
        if (withCatalog)
        {
            foreach (var section in Sections())
            {
                foreach (var each in Switches.All)
                {
                    if (each.Section == section)
                    {
                        When(json.Object()
                            .Field("key", each.Key)
                            .Field("kind", "bool")
                            .Field("title", each.Title)
                            .Field("about", each.About)
                            .Field("section", each.Section)
                            .Field("group", SwitchesGroup)
                            .Field("on", each.On)
                            .Field("off", each.Off)
                            .Field("default", each.Default ? "1" : "0"), each.When)
                            .End();
                    }
                }
                foreach (var each in Limits.All)
                {
                    if (each.Section == section)
                    {
                        // Only plain counts, those without Per, carry zero and word forms; prices
                        // send per and no min.
                        _ = When(each.Per is null
                            ? Words(json.Object()
                                .Field("key", each.Key)
                                .Field("kind", "int")
                                .Field("title", each.Title)
                                .Field("about", each.About)
                                .Field("section", each.Section)
                                .Field("group", each.Group)
                                .Field("unit", each.Unit)
                                .Field("min", each.Min)
                                .Field("max", each.Max)
                                .Field("default", each.Default.ToString(CultureInfo.InvariantCulture)), each)
                            : json.Object()
                                .Field("key", each.Key)
                                .Field("kind", "price")
                                .Field("title", each.Title)
                                .Field("about", each.About)
                                .Field("section", each.Section)
                                .Field("group", each.Group)
                                .Field("per", each.Per)
                                .Field("max", each.Max)
                                .Field("default", each.Default.ToString(CultureInfo.InvariantCulture)), each.When)
                            .End();
                    }
                }
            }
        }
        json.End();

        // What the server's rules are now, sent along with the catalog.
        json.Array("values");
        if (withCatalog)
        {
            foreach (var each in _rules.Values())
            {
                json.Object()
                    .Field("key", each.Key)
                    .Field("value", each.Value)
                    .End();
            }
        }
        json.End();

        // What changed in the game since the last tick.
        json.Array("changes");
        foreach (var each in changes)
        {
            json.Object()
                .Field("key", each.Key)
                .Field("value", each.Value)
                .End();
        }

        return json
            .End()
            .End()
            .ToString();
    }

    // Which build this is in words: what the build line says behind the version number; empty when there is none.
    static string BuildWords()
    {
        var line = Build.Say(Build.Here);
        // The head is the version Build.Here carries (Core's), not the server plugin's own.
        var head = Build.VersionOf(Build.Here) + ", ";
        return line.StartsWith(head, StringComparison.Ordinal) ? line.Substring(head.Length) : "";
    }

    // The text cut to at most so many characters.
    static string AtMost(string text, int most)
    {
        text = text ?? "";
        return text.Length <= most ? text : text.Substring(0, most);
    }

    // The forms of a counted number, after its hint, when it has any.
    static Json.Writer Words(Json.Writer json, Limit each)
    {
        if (each.Zero is not null)
        {
            _ = json.Field("zero", each.Zero);
        }
        if (each.Forms is not null)
        {
            _ = json.Object("forms")
                .Field("one", each.Forms[0])
                .Field("few", each.Forms[1])
                .Field("many", each.Forms[2])
                .End();
        }
        return json;
    }

    // The rule this one turns its hand from, when it has one.
    static Json.Writer When(Json.Writer json, Condition when)
    {
        if (when is null)
        {
            return json;
        }
        _ = json.Object("when")
            .Field("key", when.Key)
            .Array("values");
        foreach (var each in when.Values)
        {
            // A null name writes a bare value into the open array.
            _ = json.Field(null, each); // an array element, not a named field
        }
        return json.End()
            .End();
    }

    // The sections on the site: the mod's own order first, then any section of a rule that the order does not name.
    static List<string> Sections()
    {
        // A section named twice is sent once, and a rule whose section is not in the order still
        // lands in a section at the end.
        var all = new List<string>(RuleSections.Order);
        foreach (var each in Switches.All)
        {
            if (all.Contains(each.Section) is false)
            {
                all.Add(each.Section);
            }
        }
        foreach (var each in Limits.All)
        {
            if (all.Contains(each.Section) is false)
            {
                all.Add(each.Section);
            }
        }
        return all;
    }

    static string RulesUrl(string access) => Beside(access, "rules");

    // The address beside /access under another name (its query left out); null when the address does not end in /access.
    internal static string Beside(string access, string name)
    {
        var url = (access ?? "").Trim();
        var query = url.IndexOf('?');
        if (query >= 0)
        {
            url = url.Substring(0, query);
        }
        if (url.EndsWith("/access", StringComparison.OrdinalIgnoreCase) is false)
        {
            return null;
        }
        return url.Substring(0, url.Length - "/access".Length) + "/" + name;
    }

    // What the site said, on one line and not too long.
    static string Clip(string text)
    {
        var said = (text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (said.Length == 0)
        {
            return "nothing said";
        }
        return said.Length <= 200 ? said : said.Substring(0, 200) + "…";
    }

    void Trouble(string what)
    {
        // The same trouble on every tick is logged once, until Settled or a different trouble.
        if (what == _trouble)
        {
            return;
        }
        _trouble = what;
        Plugin.Log.LogWarning($"Site rules: {what}");
    }

    // Out of the trouble, said once.
    void Settled()
    {
        if (_trouble is null)
        {
            return;
        }
        _trouble = null;
        Plugin.Log.LogInfo("Site rules: the site answers again.");
    }

    sealed class Change
    {
        internal string Key;
        internal string Value;
    }

    sealed class Answer
    {
        internal int Rev;
        internal bool Seeded;
        internal readonly List<KeyValuePair<string, string>> Values = new();
    }
}
