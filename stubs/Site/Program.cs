// Stands in for the group's web site: the HTTP API that the server plugin's seven site loops
// (AccessLists, SiteRules, SiteRunes, SiteBuilds, SiteZones, SiteShelves, SiteStatus) talk to,
// served on 127.0.0.1 only, from files in DIR. The site's own pages are not rebuilt: what a person
// would do there, they do by editing files in DIR.
//
//   dotnet run --project stubs/Site -- DIR [--port 3002] [--token T]
//
// The token: --token T, else what DIR/token.txt holds (trimmed), else "test-token". Every request
// must carry "Authorization: Bearer <token>" or it gets 401.
//
// Files a person edits (the .txt ones take "#" comment lines; made empty at start if missing):
//   permitted.txt, admins.txt   one SteamID64 a line: who is let in, who is admin
//   rules-values.txt            "key = value" a line; made from the values the server first posts
//   build-jobs.json             [{"id": 1, "kind": "publish", "name": "Tower", "value": "", "text": ""}]
//                               kinds: publish, hide, rename, move, delete, put, price; a job whose
//                               id has an answer in build-answers.json is not served again
//   shelves.txt                 "64 = Моё" an own shelf (id 64..1023 = title),
//                               "$item_wood = 64" a choice (item key = shelf id)
// Files the site writes: rules.json and shelves.json (rev, a hash of the edited file last seen,
// the posted catalogue), wallets.json, builds.json, build-answers.json, zones.json, status.json.
// A rev goes up whenever its edited file's content changes, by hand or by posted changes.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

using Reply = (int Code, System.Text.Json.Nodes.JsonObject Body, string Note);

namespace Site;

internal static class Program
{
    private static string _dir;
    private static string _token;

    // Russian stays readable in answers and in the stored files.
    private static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly JsonSerializerOptions Indented = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };

    // A person's build-jobs.json may carry comments and trailing commas; answers never do.
    private static readonly JsonDocumentOptions Lenient = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    private static int Main(string[] args)
    {
        if (args.Length == 0 || args[0].StartsWith("--") || args.Length % 2 == 0)
        {
            Console.Error.WriteLine("usage: Site DIR [--port 3002] [--token T]");
            return 2;
        }
        _dir = Path.GetFullPath(args[0]);
        Directory.CreateDirectory(_dir);
        int port = 3002;
        string from = "--token";
        for (int i = 1; i < args.Length; i += 2)
        {
            if (args[i] == "--port")
            {
                port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
            }
            else if (args[i] == "--token")
            {
                _token = args[i + 1];
            }
        }
        if (_token == null)
        {
            from = File.Exists(PathOf("token.txt")) ? "token.txt" : "the default";
            _token = from == "token.txt" ? File.ReadAllText(PathOf("token.txt")).Trim() : "test-token";
        }

        // The files a person edits are made at once, so it is plain where to write.
        Make("permitted.txt", "# SteamID64 of each player let in, one a line\n");
        Make("admins.txt", "# SteamID64 of each admin, one a line\n");
        Make("build-jobs.json", "[]\n");
        Make("shelves.txt", "# own shelves \"64 = Моё\", choices \"$item_wood = 64\"\n");

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"Site: {_dir} on http://127.0.0.1:{port}/api/game/access, token from {from}.");
        // One request at a time, so the files are never read and written at once.
        while (true)
        {
            Serve(listener.GetContext());
        }
    }

    private static void Serve(HttpListenerContext context)
    {
        var request = context.Request;
        string path = request.Url.AbsolutePath.TrimEnd('/');
        string route = path.Substring(path.LastIndexOf('/') + 1);
        Reply reply;
        try
        {
            if (request.Headers["Authorization"] != "Bearer " + _token)
            {
                reply = (401, null, "wrong or missing token");
            }
            else
            {
                JsonObject posted = null;
                if (request.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                    posted = JsonNode.Parse(reader.ReadToEnd()) as JsonObject ?? throw new FormatException("the body is not a JSON object");
                }
                reply = (route, request.HttpMethod) switch
                {
                    ("access", "GET") => Access(context),
                    ("rules", _) => Rules(context, posted),
                    ("runes", "POST") => Runes(posted),
                    ("builds", _) => Builds(posted),
                    ("zones", "POST") => Zones(posted),
                    ("shelves", _) => Shelves(context, posted),
                    ("status", "POST") => Status(posted),
                    _ => (404, null, "no such route"),
                };
            }
        }
        catch (Exception e)
        {
            reply = (500, null, e.GetType().Name + ": " + e.Message);
        }

        var response = context.Response;
        response.StatusCode = reply.Code;
        // Errors carry their note, so the server's warning says what went wrong.
        var body = reply.Body ?? (reply.Code == 304 ? null : new JsonObject { ["error"] = reply.Note });
        if (body != null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString(Compact));
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
        }
        response.Close();
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.PathAndQuery} {reply.Code} {reply.Note}");
    }

    private static Reply Access(HttpListenerContext context)
    {
        var permitted = Ids("permitted.txt");
        var admins = Ids("admins.txt");
        var answer = new JsonObject { ["format"] = 1, ["permitted"] = permitted, ["admins"] = admins };
        string etag = "\"" + Hash(answer.ToJsonString(Compact)) + "\"";
        context.Response.AddHeader("ETag", etag);
        if (context.Request.Headers["If-None-Match"] == etag)
        {
            return (304, null, "unchanged");
        }
        return (200, answer, $"{permitted.Count} permitted, {admins.Count} admin(s)");
    }

    private static Reply Rules(HttpListenerContext context, JsonObject posted)
    {
        var state = Load("rules.json") as JsonObject ?? new JsonObject();
        if (posted != null)
        {
            if (posted["catalog"] is JsonArray catalog && catalog.Count > 0)
            {
                state["catalog"] = catalog.DeepClone();
            }
            var lines = Lines("rules-values.txt");
            var known = Pairs(lines);
            // A rule's value from the server is taken only when the site has none yet; after
            // that the site's value wins, but the server's in-game changes are folded in.
            foreach (var each in posted["values"] as JsonArray ?? new JsonArray())
            {
                if (Text(each?["key"]) is string key && Text(each["value"]) is string value && !known.ContainsKey(key))
                {
                    Set(lines, key, value);
                }
            }
            foreach (var each in posted["changes"] as JsonArray ?? new JsonArray())
            {
                if (Text(each?["key"]) is string key && Text(each["value"]) is string value)
                {
                    Set(lines, key, value);
                }
            }
            if (lines.Count > 0)
            {
                File.WriteAllLines(PathOf("rules-values.txt"), lines);
            }
        }
        if (Revise(state, "rules-values.txt") || posted != null)
        {
            Save("rules.json", state);
        }
        bool seeded = state["catalog"] is JsonArray;
        int rev = (int?)state["rev"] ?? 0;
        if (posted == null && seeded && context.Request.QueryString["rev"] == rev.ToString(CultureInfo.InvariantCulture))
        {
            return (304, null, $"rev {rev}");
        }
        var values = new JsonArray();
        foreach (var pair in Pairs(Lines("rules-values.txt")))
        {
            values.Add(new JsonObject { ["key"] = pair.Key, ["value"] = pair.Value });
        }
        var answer = new JsonObject { ["format"] = 1, ["seeded"] = seeded, ["rev"] = rev, ["values"] = values };
        return (200, answer, $"rev {rev}, {values.Count} value(s)" + (seeded ? "" : ", no catalogue yet"));
    }

    private static Reply Runes(JsonObject posted)
    {
        // Only changed wallets come, so they are merged into what the site has, by id.
        var wallets = Load("wallets.json") as JsonObject ?? new JsonObject();
        int heard = 0;
        foreach (var each in posted["wallets"] as JsonArray ?? new JsonArray())
        {
            if (Text(each?["id"]) is string id)
            {
                wallets[id] = each.DeepClone();
                heard++;
            }
        }
        Save("wallets.json", wallets);
        return (200, new JsonObject { ["format"] = 1 }, $"{heard} wallet(s), {wallets.Count} kept");
    }

    private static Reply Builds(JsonObject posted)
    {
        var answers = Load("build-answers.json") as JsonObject ?? new JsonObject();
        int told = 0;
        if (posted != null)
        {
            if (posted["builds"] is JsonArray builds)
            {
                Save("builds.json", builds.DeepClone());
            }
            foreach (var each in posted["done"] as JsonArray ?? new JsonArray())
            {
                if (IdOf(each) is long id)
                {
                    answers[id.ToString(CultureInfo.InvariantCulture)] = each.DeepClone();
                    told++;
                }
            }
            if (told > 0)
            {
                Save("build-answers.json", answers);
            }
        }
        // A job the server has answered is never handed out again: it would run twice.
        var jobs = new JsonArray();
        foreach (var job in Load("build-jobs.json") as JsonArray ?? new JsonArray())
        {
            if (IdOf(job) is long id && !answers.ContainsKey(id.ToString(CultureInfo.InvariantCulture)))
            {
                jobs.Add(job.DeepClone());
            }
        }
        bool listed = File.Exists(PathOf("builds.json"));
        if (posted == null && listed && jobs.Count == 0)
        {
            return (304, null, "no jobs");
        }
        var answer = new JsonObject { ["format"] = 1, ["listed"] = listed, ["jobs"] = jobs };
        return (200, answer, $"{jobs.Count} job(s), {told} answer(s) taken" + (listed ? "" : ", no list yet"));
    }

    private static Reply Zones(JsonObject posted)
    {
        int kept = (posted["zones"] as JsonArray)?.Count ?? 0;
        Save("zones.json", posted);
        return (200, new JsonObject { ["format"] = 1, ["kept"] = kept }, $"{kept} zone(s)");
    }

    private static Reply Shelves(HttpListenerContext context, JsonObject posted)
    {
        var state = Load("shelves.json") as JsonObject ?? new JsonObject();
        if (posted != null)
        {
            state["catalogue"] = new JsonObject { ["shelves"] = posted["shelves"]?.DeepClone(), ["items"] = posted["items"]?.DeepClone() };
        }
        if (Revise(state, "shelves.txt") || posted != null)
        {
            Save("shelves.json", state);
        }
        bool seeded = state["catalogue"] is JsonObject;
        int rev = (int?)state["rev"] ?? 0;
        if (posted == null && seeded && context.Request.QueryString["rev"] == rev.ToString(CultureInfo.InvariantCulture))
        {
            return (304, null, $"rev {rev}");
        }
        var own = new JsonArray();
        var choices = new JsonArray();
        foreach (var pair in Pairs(Lines("shelves.txt")))
        {
            if (pair.Key.StartsWith('$') && int.TryParse(pair.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int shelf))
            {
                choices.Add(new JsonObject { ["key"] = pair.Key, ["shelf"] = shelf });
            }
            else if (int.TryParse(pair.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
            {
                own.Add(new JsonObject { ["id"] = id, ["title"] = pair.Value });
            }
        }
        var answer = new JsonObject { ["format"] = 1, ["seeded"] = seeded, ["rev"] = rev, ["shelves"] = own, ["choices"] = choices };
        return (200, answer, $"rev {rev}, {own.Count} shelf(s), {choices.Count} choice(s)" + (seeded ? "" : ", no catalogue yet"));
    }

    private static Reply Status(JsonObject posted)
    {
        posted["at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        Save("status.json", posted);
        return (200, new JsonObject { ["format"] = 1 }, $"{posted["online"]} online");
    }

    // Moves state["rev"] on when the edited file's content differs from what was last seen.
    private static bool Revise(JsonObject state, string name)
    {
        string seen = Hash(File.Exists(PathOf(name)) ? File.ReadAllText(PathOf(name)) : "");
        if (Text(state["seen"]) == seen)
        {
            return false;
        }
        state["rev"] = ((int?)state["rev"] ?? 0) + 1;
        state["seen"] = seen;
        return true;
    }

    private static JsonArray Ids(string name)
    {
        var ids = new JsonArray();
        foreach (string line in Lines(name))
        {
            if (line.Trim() is { Length: > 0 } id && !id.StartsWith('#'))
            {
                ids.Add(id);
            }
        }
        return ids;
    }

    // "key = value" lines in file order; comments and lines without "=" are left out.
    private static Dictionary<string, string> Pairs(List<string> lines)
    {
        var pairs = new Dictionary<string, string>();
        foreach (string line in lines)
        {
            int at = line.IndexOf('=');
            if (at > 0 && !line.TrimStart().StartsWith('#'))
            {
                pairs[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
            }
        }
        return pairs;
    }

    // Replaces the key's line in place, so a person's order and comments stay.
    private static void Set(List<string> lines, string key, string value)
    {
        for (int i = 0; i < lines.Count; i++)
        {
            int at = lines[i].IndexOf('=');
            if (at > 0 && !lines[i].TrimStart().StartsWith('#') && lines[i].Substring(0, at).Trim() == key)
            {
                lines[i] = key + " = " + value;
                return;
            }
        }
        lines.Add(key + " = " + value);
    }

    private static long? IdOf(JsonNode node) => node?["id"] is JsonValue id && id.TryGetValue(out long whole) ? whole : null;

    private static string Text(JsonNode node) => node is JsonValue value && value.TryGetValue(out string text) ? text : null;

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 8);

    private static string PathOf(string name) => Path.Combine(_dir, name);

    private static List<string> Lines(string name) => File.Exists(PathOf(name)) ? new List<string>(File.ReadAllLines(PathOf(name))) : new List<string>();

    private static JsonNode Load(string name) => File.Exists(PathOf(name)) ? JsonNode.Parse(File.ReadAllText(PathOf(name)), null, Lenient) : null;

    private static void Save(string name, JsonNode node) => File.WriteAllText(PathOf(name), node.ToJsonString(Indented) + "\n");

    private static void Make(string name, string text)
    {
        if (!File.Exists(PathOf(name)))
        {
            File.WriteAllText(PathOf(name), text);
        }
    }
}
