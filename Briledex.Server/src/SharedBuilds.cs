/*
 * Receives build files from clients over routed RPCs, checks and stores them in a shared folder
 * under the config path, and serves the list and the texts back according to each sender's rights.
 * Tick registers the handlers once for each new ZRoutedRpc instance; OnPut and OnEdit change files
 * through SharedFolder, and each change that goes through calls Changed, which bumps a static
 * revision number, broadcasts it and raises FolderChanged. SharedFolder keeps its own state in the
 * files' headers (publication, allowed SteamIDs, price, submitter), so every question about a
 * build rereads the folder. Admins store under any name; players' files are rewritten as
 * submissions that stay hidden until an admin publishes them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Briledex.Core.Builds;
using Briledex.Core.Net;

namespace Briledex.Server
{
    internal sealed class SharedBuilds
    {
        private const string FolderName = "briledex-templates-shared";
        /// <summary>
        /// Byte limit, counted as UTF-8, on a put text, on a Replace edit and on what OnGet will
        /// send back.
        /// </summary>
        internal const int MaxBytes = 409600;
        /// <summary>
        /// Applies only to non-admins; an admin's build has no piece limit.
        /// </summary>
        private const int MaxPiecesFromPlayer = 3000;
        /// <summary>
        /// Counts only a player's builds that are not published; resubmitting under a name they
        /// already hold is not held to it.
        /// </summary>
        private const int MaxPendingPerPlayer = 5;

        /// <summary>
        /// Raised by Changed after every stored put and every edit that returned Done.
        /// </summary>
        internal static event Action FolderChanged;

        /// <summary>
        /// Paths already reported as unreadable, so each is warned about once; the set is never
        /// cleared here.
        /// </summary>
        private static readonly HashSet<string> ToldUnreadable =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal static string Folder => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, FolderName);

        /// <summary>
        /// Static and starting at 1; sent with each list and each change notice so clients can tell
        /// when their listing is out of date.
        /// </summary>
        private static int _revision = 1;

        /// <summary>
        /// The RPC instance the handlers were last registered on; a new instance gets them
        /// registered again.
        /// </summary>
        private ZRoutedRpc _listening;
        /// <summary>
        /// Static, so the latest constructed instance's predicate decides for all the static
        /// handlers; until then players may not share.
        /// </summary>
        private static Func<bool> _playersShare = () => false;

        internal SharedBuilds(Func<bool> playersShare) { _playersShare = playersShare; }

        internal void Tick()
        {
            var rpc = ZRoutedRpc.instance;
            // Runs on every tick but registers only when ZRoutedRpc.instance is set and differs
            // from the one already handled.
            if (rpc == null || rpc == _listening) return;
            _listening = rpc;
            rpc.Register<ZPackage>("Briledex_PutBuild", OnPut);
            rpc.Register<ZPackage>("Briledex_AskBuilds", OnAsk);
            rpc.Register<ZPackage>("Briledex_GetBuild", OnGet);
            rpc.Register<ZPackage>("Briledex_EditBuild", OnEdit);

            // The count and the published count are logged once per registration, passing
            // Unreadable so unreadable files are reported once.
            var files = SharedFolder.List(Folder, Unreadable);
            int published = 0;
            foreach (var build in files) if (SharedFolder.Published(build)) published++;
            Plugin.Log.LogInfo("Shared builds: " + files.Count + " in " + Folder +
                               ", " + published + " published.");
        }

        /// <summary>
        /// Checks in order: rights, format, size, piece count; an admin's build is then stored as
        /// is, while a player's goes through the piece limit, the name and pending checks and is
        /// rewritten by Submission. Each refusal logs and answers the sender, with the submitted
        /// flag set when the sender is not an admin.
        /// </summary>
        private static void OnPut(long sender, ZPackage pkg)
        {
            long peer = Senders.SenderPeer();
            string who;
            bool admin = Senders.FromAdmin(out who);
            // Admins may always put; others only while the shared predicate says players share.
            if (!admin && !_playersShare())
            {
                Plugin.Log.LogWarning("A build put on the server by " + who + ", who is not an admin, " +
                                      "while players may not — refused.");
                Answer(peer, ServerBuilds.Result.NotAllowed, "", 0, false);
                return;
            }
            var text = ServerBuilds.UnpackPut(pkg);
            // A null from UnpackPut means the package was not in a form this server reads.
            if (text == null)
            {
                Plugin.Log.LogWarning("A build put by " + who + " came in a format this server does not read — refused.");
                Answer(peer, ServerBuilds.Result.Unreadable, "", 0, false);
                return;
            }
            var headers = BuildText.Headers(text, out int pieces);
            // A build without a name header takes the fallback name given here.
            var name = headers.TryGetValue("name", out var given) ? given : "Без имени";
            int bytes = Encoding.UTF8.GetByteCount(text);
            if (bytes > MaxBytes)
            {
                Plugin.Log.LogWarning("«" + name + "» put by " + who + " is " + bytes + " bytes, over " +
                                      MaxBytes + " — refused.");
                Answer(peer, ServerBuilds.Result.TooBig, name, pieces, !admin);
                return;
            }
            if (pieces == 0)
            {
                Plugin.Log.LogWarning("«" + name + "» put by " + who + " has no pieces — refused.");
                Answer(peer, ServerBuilds.Result.NoPieces, name, 0, !admin);
                return;
            }
            // An admin's text is stored under the given name with its own headers, without the
            // player limits below.
            if (admin)
            {
                Keep(peer, who, name, text, pieces, bytes, false);
                return;
            }

            if (pieces > MaxPiecesFromPlayer)
            {
                Plugin.Log.LogWarning("«" + name + "» put by " + who + " has " + pieces + " pieces, over a player's " +
                                      MaxPiecesFromPlayer + " — refused.");
                Answer(peer, ServerBuilds.Result.TooManyPieces, name, pieces, true);
                return;
            }
            var steamId = Senders.SenderHost();
            var player = BuildText.OneLine(Senders.SenderName(), "игрок");
            // A player's build is filed under its name followed by the player's name in
            // parentheses, so two players' builds of the same name do not collide.
            var submitted = BuildText.OneLine(name, "Без имени") + " (" + player + ")";
            var category = headers.TryGetValue("category", out var suggested) ? suggested : "Разное";

            var taken = SharedFolder.FindByName(Folder, submitted);
            // A name already taken may be replaced only by the same SteamID and only while
            // unpublished; once an admin publishes it, even its submitter cannot overwrite it.
            if (taken != null && (SharedFolder.From(taken) != steamId || SharedFolder.Published(taken)))
            {
                Plugin.Log.LogWarning("«" + submitted + "» put by " + who + " would take the place " +
                                      "of a build that is not theirs to replace — refused.");
                Answer(peer, ServerBuilds.Result.NameTaken, submitted, pieces, true);
                return;
            }
            // The pending limit applies only when the build is new; with four pending the fifth is
            // accepted, with five the sixth is refused.
            if (taken == null && SharedFolder.Pending(Folder, steamId) >= MaxPendingPerPlayer)
            {
                Plugin.Log.LogWarning("«" + submitted + "» put by " + who + ": " +
                                      MaxPendingPerPlayer + " of theirs already wait for an admin — refused.");
                Answer(peer, ServerBuilds.Result.TooMany, submitted, pieces, true);
                return;
            }
            // Submission drops the player's own header lines, so nothing they send can set
            // publication, the allow list, the price or the submitter.
            Keep(peer, who, submitted,
                 SharedFolder.Submission(submitted, category, player, steamId, text), pieces, bytes, true);
        }

        /// <summary>
        /// Stores the text, logs, answers Stored or Replaced and calls Changed; if Store throws,
        /// the sender gets Failed and the revision does not move.
        /// </summary>
        private static void Keep(long answerTo, string who, string name, string text,
                                 int pieces, int bytes, bool submitted)
        {
            try
            {
                var replaced = SharedFolder.Store(Folder, name, text, out string stored, out string old);
                Plugin.Log.LogInfo("«" + name + "», " + pieces + " pieces, " + bytes + " bytes, put by " + who +
                                   (submitted ? " as a player, hidden until an admin opens it" : "") + ": " +
                                   (replaced ? "replaced, the old file is in deleted/" + System.IO.Path.GetFileName(old) + ", " : "") +
                                   "stored as " + System.IO.Path.GetFileName(stored) + ".");
                // Store returns true only when a file of that name existed and was moved aside.
                Answer(answerTo, replaced ? ServerBuilds.Result.Replaced : ServerBuilds.Result.Stored,
                       name, pieces, submitted);
                Changed();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not store «" + name + "» put by " + who + ": " + e);
                Answer(answerTo, ServerBuilds.Result.Failed, name, pieces, submitted);
            }
        }

        /// <summary>
        /// Replies with one package listing the builds the asker may see: every build for an admin,
        /// for others only what OpenTo allows.
        /// </summary>
        private static void OnAsk(long sender, ZPackage pkg)
        {
            long asker = Senders.SenderPeer();
            // No reply when the sender's peer is unknown or the ask package does not unpack.
            if (asker == 0 || !ServerBuilds.UnpackAsk(pkg)) return;

            bool admin = Senders.FromAdmin(out var who);
            var steamId = Senders.SenderHost();
            var entries = new List<ServerBuilds.Entry>();
            foreach (var b in SharedFolder.List(Folder, Unreadable))
            {
                if (!admin && !SharedFolder.OpenTo(b, steamId)) continue;
                // Submitted means the file has a from header; Mine compares it with the asker's
                // SteamID, and a build without a price is sent with -1.
                var from = SharedFolder.From(b);
                entries.Add(new ServerBuilds.Entry
                {
                    Name = b.Name, Category = b.Category, Author = b.Author, Pieces = b.Pieces,
                    Published = SharedFolder.Published(b), Submitted = from != null,
                    Mine = from != null && from == steamId,
                    Price = SharedFolder.Price(b) ?? -1,
                });
            }
            // The list must fit one package; entries past what fits are dropped and only logged.
            var list = ServerBuilds.PackList(_revision, admin, entries, out int left);
            if (left > 0) Plugin.Log.LogWarning("The list of builds for " + who + " is one package: " +
                                                left + " did not fit in it.");
            ZRoutedRpc.instance.InvokeRoutedRPC(asker, "Briledex_Builds", list);
        }

        /// <summary>
        /// Always answers with a body package once the request is readable; the text is null when
        /// the build is missing, not open to the asker, or too big.
        /// </summary>
        private static void OnGet(long sender, ZPackage pkg)
        {
            long asker = Senders.SenderPeer();
            var name = ServerBuilds.UnpackGet(pkg);
            if (asker == 0 || name == null) return;
            bool admin = Senders.FromAdmin(out var who);

            string text = null;
            // Lookup ignores case, so the answer carries the build's stored name rather than the
            // one asked for.
            var build = SharedFolder.FindByName(Folder, name);
            if (build == null)
            {
                Plugin.Log.LogInfo(who + " asked for «" + name + "», which the server does not have.");
            }
            else if (!admin && !SharedFolder.OpenTo(build, Senders.SenderHost()))
            {
                Plugin.Log.LogWarning(who + " asked for «" + build.Name + "», which is not open to them — refused.");
            }
            else
            {
                text = System.IO.File.ReadAllText(build.Path);
                // A player gets the text without what only the server needs; an admin gets it as it is.
                if (!admin) text = SharedFolder.ForPlayers(text);
                // Measured after ForPlayers, so a player may be sent a stripped text while an
                // admin is refused the same file whole.
                if (Encoding.UTF8.GetByteCount(text) > MaxBytes)
                {
                    Plugin.Log.LogWarning("«" + build.Name + "» is too big to send in one package — not sent to " + who + ".");
                    text = null;
                }
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(asker, "Briledex_BuildBody",
                ServerBuilds.PackBody(build?.Name ?? name, text));
        }

        /// <summary>
        /// Only admins may edit; an unreadable request is answered with Unreadable and a Publish
        /// placeholder for the edit, since none could be read.
        /// </summary>
        private static void OnEdit(long sender, ZPackage pkg)
        {
            long asker = Senders.SenderPeer();
            if (!ServerBuilds.UnpackEdit(pkg, out var name, out var edit, out var value))
            {
                AnswerEdit(asker, ServerBuilds.EditResult.Unreadable, ServerBuilds.Edit.Publish, "", "");
                return;
            }
            if (!Senders.FromAdmin(out var who))
            {
                Plugin.Log.LogWarning(edit + " «" + name + "» asked by " + who + ", who is not an admin — refused.");
                AnswerEdit(asker, ServerBuilds.EditResult.NotAdmin, edit, name, "");
                return;
            }

            ServerBuilds.EditResult result;
            string detail = "";
            // An exception from Apply is logged and answered as Failed; nothing then calls
            // Changed.
            try { result = Apply(name, edit, value, out detail); }
            catch (Exception e)
            {
                Plugin.Log.LogError(edit + " «" + name + "» asked by " + who + " failed: " + e);
                result = ServerBuilds.EditResult.Failed;
            }
            // Only an edit that was done moves the listing's revision.
            if (result == ServerBuilds.EditResult.Done)
            {
                Plugin.Log.LogInfo(edit + " «" + name + "» by " + who + (detail.Length > 0 ? ": " + detail : "") + ".");
                Changed();
            }
            else Plugin.Log.LogWarning(edit + " «" + name + "» asked by " + who + ": " + result +
                                       (detail.Length > 0 ? " (" + detail + ")" : "") + ".");
            AnswerEdit(asker, result, edit, name, detail);
        }

        /// <summary>
        /// Applies one edit of the listing to the files on disk.
        /// </summary>
        internal static ServerBuilds.EditResult Apply(string name, ServerBuilds.Edit edit, string value, out string detail)
        {
            // Each branch returns NoSuchBuild when no file has the name, ignoring case; detail
            // carries what the answer and the log show.
            detail = "";
            switch (edit)
            {
                case ServerBuilds.Edit.Publish:
                case ServerBuilds.Edit.Hide:
                    // The same call handles both Publish and Hide. Hide writes "no", so
                    // the build is hidden again, including its own author's view of its
                    // publication.
                    var opened = SharedFolder.Publish(Folder, name, edit == ServerBuilds.Edit.Publish);
                    // Publish writes players yes; Hide writes players no, which Published reads as
                    // not published.
                    if (opened == null) return ServerBuilds.EditResult.NoSuchBuild;
                    detail = opened.Name;
                    return ServerBuilds.EditResult.Done;
                case ServerBuilds.Edit.Rename:
                    // A null return means there was no build by that name. Otherwise the refusal
                    // tells whether the new name was blank, or taken as a name or as a file.
                    if (SharedFolder.Rename(Folder, name, value, out var refusal, out string clash) == null)
                        return ServerBuilds.EditResult.NoSuchBuild;
                    if (refusal == BuildFiles.Refusal.Empty) return ServerBuilds.EditResult.Empty;
                    if (refusal == BuildFiles.Refusal.NameTaken) { detail = clash; return ServerBuilds.EditResult.NameTaken; }
                    if (refusal == BuildFiles.Refusal.FileTaken) { detail = clash; return ServerBuilds.EditResult.FileTaken; }
                    // On success the detail is the new name flattened to one line.
                    detail = BuildText.OneLine(value, "");
                    return ServerBuilds.EditResult.Done;
                case ServerBuilds.Edit.Move:
                    // A category that is blank after flattening is refused before any file is
                    // looked at.
                    if (BuildText.OneLine(value, "").Length == 0) return ServerBuilds.EditResult.Empty;
                    var category = SharedFolder.Recategorise(Folder, name, value);
                    if (category == null) return ServerBuilds.EditResult.NoSuchBuild;
                    detail = category;
                    return ServerBuilds.EditResult.Done;
                case ServerBuilds.Edit.Delete:
                    var moved = SharedFolder.Delete(Folder, name);
                    if (moved == null) return ServerBuilds.EditResult.NoSuchBuild;
                    // Moved into deleted/, like a replaced file.
                    detail = "deleted/" + System.IO.Path.GetFileName(moved);
                    return ServerBuilds.EditResult.Done;
                case ServerBuilds.Edit.Replace:
                    var on_disk = SharedFolder.FindByName(Folder, name);
                    if (on_disk == null) return ServerBuilds.EditResult.NoSuchBuild;
                    // A null value is treated as empty text, which then fails on having no pieces.
                    var text = value ?? "";
                    if (Encoding.UTF8.GetByteCount(text) > MaxBytes)
                        return ServerBuilds.EditResult.TooBig;
                    BuildText.Headers(text, out int pieces);
                    if (pieces == 0) return ServerBuilds.EditResult.NoPieces;
                    // The file keeps the name, the category, the author and the "from" line it was
                    // filed under.
                    text = BuildText.WithHeader(text, "name", on_disk.Name);
                    text = BuildText.WithHeader(text, "category", on_disk.Category);
                    if (!string.IsNullOrEmpty(on_disk.Author)) text = BuildText.WithHeader(text, "author", on_disk.Author);
                    var submitted_by = SharedFolder.From(on_disk);
                    if (submitted_by != null) text = BuildText.WithHeader(text, SharedFolder.FromKey, submitted_by);
                    // Store moves the old file aside and, through Keep, carries over players,
                    // allow and price, which the text above does not set.
                    SharedFolder.Store(Folder, on_disk.Name, text, out string where, out string old);
                    detail = pieces.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    Plugin.Log.LogInfo("«" + on_disk.Name + "» replaced with " + pieces + " pieces; " +
                                       "the old file is in deleted/" + System.IO.Path.GetFileName(old) + ".");
                    return ServerBuilds.EditResult.Done;
                default:
                    // An edit kind not handled above is answered as Unreadable.
                    return ServerBuilds.EditResult.Unreadable;
            }
        }

        /// <summary>
        /// Also called from outside this class, so any change in the folder moves the revision
        /// everyone sees.
        /// </summary>
        internal static void Changed()
        {
            _revision++;
            // Target 0 sends the new revision to everybody; skipped when no RPC instance exists,
            // though the revision still increases.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "Briledex_BuildsChanged", ServerBuilds.PackChanged(_revision));
            FolderChanged?.Invoke();
        }

        /// <summary>
        /// Passed to the folder listing as its handler for files that fail to read.
        /// </summary>
        private static void Unreadable(string path, Exception e)
        {
            if (ToldUnreadable.Add(path))
                Plugin.Log.LogWarning("Could not read the shared build " + path + ": " + e.Message);
        }

        /// <summary>
        /// Target 0 is treated as nobody to answer, so a put with an unknown sender gets no reply.
        /// </summary>
        private static void Answer(long peer, ServerBuilds.Result result, string name, int pieces, bool submitted)
        {
            if (peer == 0 || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Briledex_PutBuildAnswer",
                ServerBuilds.PackAnswer(result, name, pieces, submitted));
        }

        private static void AnswerEdit(long peer, ServerBuilds.EditResult result, ServerBuilds.Edit edit, string name, string detail)
        {
            if (peer == 0 || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Briledex_EditBuildAnswer",
                ServerBuilds.PackEditAnswer(result, edit, name, detail));
        }
    }

    /// <summary>
    /// The files of the shared builds and the headers only the server reads.
    /// </summary>
    internal static class SharedFolder
    {
        // Headers only the server reads:
        //   price:   what an admin has set a build's price to
        //   players: yes — open to players; otherwise admins only
        //   allow:   SteamIDs, comma separated, who may see a build that is not published
        //   from:    SteamID of the player who put the build up
        internal const string PriceKey = "price";
        internal const string PlayersKey = "players";
        internal const string AllowKey = "allow";
        internal const string FromKey = "from";

        // Taken over from the old file when the new one does not set them.
        private static readonly string[] KeptHeaders = { PlayersKey, AllowKey, PriceKey };

        /// <summary>
        /// Headers a player never gets.
        /// </summary>
        private static readonly string[] HiddenFromPlayers = { AllowKey, FromKey };

        /// <summary>
        /// A blank or missing from header counts as not submitted by a player.
        /// </summary>
        internal static string From(BuildFiles.Heading build)
        {
            return build.Headers.TryGetValue(FromKey, out var v) && v.Trim().Length > 0 ? v.Trim() : null;
        }

        /// <summary>
        /// How many builds in the folder one player has put there that are not published —
        /// for the limit on how many builds a player can have waiting for an admin.
        /// </summary>
        internal static int Pending(string folder, string steamId)
        {
            // Reads the whole folder on every call; builds with no from header never match a
            // SteamID.
            int pending = 0;
            foreach (var build in List(folder))
                if (From(build) == steamId && !Published(build)) pending++;
            return pending;
        }

        /// <summary>
        /// What is kept of a player's file: the server's own headers, hidden until an admin opens it.
        /// </summary>
        internal static string Submission(string name, string category, string player, string steamId, string text)
        {
            // The server's headers come first: a fixed first line, name, category, author and
            // from, each flattened to one line.
            var made = new StringBuilder();
            made.Append("# briledex shared template\n");
            made.Append("#name ").Append(BuildText.OneLine(name, "Без имени")).Append('\n');
            made.Append("#category ").Append(BuildText.OneLine(category, "Разное")).Append('\n');
            made.Append("#author ").Append(BuildText.OneLine(player, "")).Append('\n');
            made.Append('#').Append(FromKey).Append(' ').Append(BuildText.OneLine(steamId, "")).Append('\n');
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                // Blank lines are dropped along with the player's header lines.
                if (line.Length == 0 || line[0] == '#') continue; // their headers are never copied
                made.Append(BuildText.WithoutContents(line)).Append('\n');
            }
            return made.ToString();
        }

        internal static List<BuildFiles.Heading> List(string folder, Action<string, Exception> unreadable = null)
        {
            return BuildFiles.List(folder, unreadable);
        }

        /// <summary>
        /// Only a players value of yes, ignoring case and surrounding spaces, counts; no, anything
        /// else or no header means unpublished.
        /// </summary>
        internal static bool Published(BuildFiles.Heading build)
        {
            return build.Headers.TryGetValue(PlayersKey, out var v) &&
                   string.Equals(v.Trim(), "yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether the player behind a SteamID may have it: published builds, their own, and the
        /// ones their SteamID has been allowed.
        /// </summary>
        internal static bool OpenTo(BuildFiles.Heading build, string steamId)
        {
            // Published builds are open to anyone, even without a SteamID; without one nothing
            // else is.
            if (Published(build)) return true;
            if (string.IsNullOrEmpty(steamId)) return false;
            if (From(build) == steamId) return true; // the player who put it up reads it back
            return Allowed(build).Contains(steamId);
        }

        internal static List<string> Allowed(BuildFiles.Heading build)
        {
            var ids = new List<string>();
            if (!build.Headers.TryGetValue(AllowKey, out var v)) return ids;
            // Entries may be separated by commas, spaces or semicolons; "1, 2;3" gives three IDs.
            foreach (var id in v.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (id.Trim().Length > 0) ids.Add(id.Trim());
            return ids;
        }

        /// <summary>
        /// Rereads the folder and returns the first build whose name matches ignoring case.
        /// </summary>
        internal static BuildFiles.Heading FindByName(string folder, string name)
        {
            foreach (var build in List(folder))
                if (string.Equals(build.Name, name, StringComparison.OrdinalIgnoreCase)) return build;
            return null;
        }

        /// <summary>Stored under its own name; an old file of that name is moved aside.</summary>
        internal static bool Store(string folder, string name, string text, out string stored, out string aside)
        {
            // The folder is made if missing, so a first put works on a new server.
            System.IO.Directory.CreateDirectory(folder);
            aside = null;
            var kept = FindByName(folder, name);
            if (kept != null)
                // The headers an admin set on the old file stay unless the new one sets them.
                text = Keep(System.IO.File.ReadAllText(kept.Path), text);

            // The text is written to a side file first, so the old file is moved aside only after
            // the new text is on disk.
            var incoming = System.IO.Path.Combine(folder, BuildText.FileName(name) + ".briledex-new");
            try
            {
                System.IO.File.WriteAllText(incoming, text, BuildFiles.NoMark);
                // The old file goes aside before a free path is chosen, so the new file can take
                // the name it had.
                if (kept != null) aside = BuildFiles.Discard(kept.Path);
                stored = BuildText.FreePath(folder, name);
                System.IO.File.Move(incoming, stored);
                // True means a build of that name existed and was replaced.
                return kept != null;
            }
            finally
            {
                // The side file remains only when a step after writing it threw; it is removed
                // before the exception goes on.
                if (System.IO.File.Exists(incoming)) System.IO.File.Delete(incoming);
            }
        }

        internal static string Keep(string oldText, string text)
        {
            // The piece count is not needed here; only the two header maps are compared.
            var before = BuildText.Headers(oldText, out int pieces);
            var after = BuildText.Headers(text, out pieces);
            // Each of players, allow and price set on the old file is added to the new text unless
            // the new text sets it too.
            foreach (var key in KeptHeaders)
                if (before.TryGetValue(key, out var value) && !after.ContainsKey(key))
                    text = BuildText.WithHeader(text, key, value);
            return text;
        }

        /// <summary>
        /// The text as a player gets it: without the headers hidden from players, and each piece
        /// without its contents.
        /// </summary>
        internal static string ForPlayers(string text)
        {
            // Line ends are normalised to split and restored on joining, so a CRLF file comes back
            // CRLF.
            var crlf = text.Contains("\r\n");
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var made = new List<string>(lines.Length);
            // The header block is every line up to the first non-empty line not starting with '#';
            // blank lines keep it open.
            var bare = true; // still in the header lines a file opens with
            foreach (var line in lines)
            {
                if (line.Length > 0 && line[0] != '#') bare = false;
                // Within the header block, allow and from lines are dropped; hash lines after it
                // are kept as they are.
                if (bare && line.Length > 0 && Array.IndexOf(HiddenFromPlayers, BuildText.KeyOf(line)) >= 0) continue;
                // Example: "#name A", "#from 1", "wall ..." becomes "#name A" and the wall line
                // without its contents.
                made.Add(!bare && line.Length > 0 && line[0] != '#' ? BuildText.WithoutContents(line) : line);
            }
            return string.Join(crlf ? "\r\n" : "\n", made);
        }

        /// <summary>
        /// What an admin has set a build's price to, or nothing.
        /// </summary>
        internal static int? Price(BuildFiles.Heading build)
        {
            if (!build.Headers.TryGetValue(PriceKey, out var raw)) return null;
            // NumberStyles.None accepts digits only, so "250" gives 250 while "-5", "+5" and
            // "1,000" give none, as does anything over 100000.
            return int.TryParse(raw.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value) && value <= 100000
                ? (int?)value : null;
        }

        /// <summary>
        /// A value sets the price header; null removes it. Returns null when no build has the name.
        /// </summary>
        internal static BuildFiles.Heading SetPrice(string folder, string name, int? price)
        {
            var build = FindByName(folder, name);
            if (build == null) return null;
            if (price.HasValue) BuildFiles.SetHeader(build.Path, PriceKey, price.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            else BuildFiles.DropHeader(build.Path, PriceKey);
            return build;
        }

        internal static BuildFiles.Heading Publish(string folder, string name, bool open)
        {
            var build = FindByName(folder, name);
            if (build == null) return null;
            // Hide writes no rather than dropping the header.
            BuildFiles.SetHeader(build.Path, PlayersKey, open ? "yes" : "no");
            return build;
        }

        internal static BuildFiles.Heading Rename(string folder, string name, string newName,
                                                  out BuildFiles.Refusal refusal, out string clash)
        {
            refusal = BuildFiles.Refusal.None;
            clash = null;
            var build = FindByName(folder, name);
            if (build == null) return null;
            // Returns the build even when the rename is refused; the caller reads the refusal to
            // tell.
            BuildFiles.Rename(folder, build.Path, newName, List(folder), out refusal, out clash);
            return build;
        }

        /// <summary>
        /// Sets a build's category; one typed differently from an existing one joins that one.
        /// </summary>
        internal static string Recategorise(string folder, string name, string category)
        {
            var build = FindByName(folder, name);
            if (build == null) return null;
            // A blank category becomes the fallback given here.
            category = BuildText.OneLine(category, "Разное");
            foreach (var existing in List(folder))
                if (string.Equals(existing.Category, category, StringComparison.OrdinalIgnoreCase)) { category = existing.Category; break; }
            BuildFiles.SetHeader(build.Path, "category", category);
            return category;
        }

        internal static string Delete(string folder, string name)
        {
            var build = FindByName(folder, name);
            // Returns the path the file was moved to, or null when no build has the name.
            return build == null ? null : BuildFiles.Discard(build.Path);
        }
    }
}
