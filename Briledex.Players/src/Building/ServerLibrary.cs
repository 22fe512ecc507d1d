/*
 * Serves the building menu's server tab, snaps the held build onto built pieces, draws materials
 * for building, and manages the player's saved build files. ServerLibrary turns ServerBuildList's
 * entries into category-grouped rows and describes the chosen build. Placing a build fetches its
 * text asynchronously and hands the parsed parts to Library.PutInHand, while a coroutine reports
 * the request if no text arrives within Patience seconds. Snapping wraps a projection's Adjust
 * callback so that, while On, the hand moves onto the nearest built snap point, using a grid of
 * nearby points gathered again at most every Regather seconds. Stock takes materials from the bag
 * first and then from reachable chests, nearest first, and records chest withdrawals in a Receipt
 * that can put leftovers back. Templates caches the saved-build listing by the folder's write time
 * and drops that cache after every change it makes.
 */
using System.Collections.Generic;
using Briledex.Core;
using Briledex.Core.Net;
using Briledex.Core.Ui;
using static Briledex.Core.Ui.MenuTabs;
using UnityEngine;

namespace Briledex.Players.Building
{
    /// <summary>
    /// The player's "On the server" tab: the builds the server and its admins put together.
    /// </summary>
    internal static class ServerLibrary
    {
        /// <summary>
        /// The tab's section. Chosen reads its ChosenKey, and while the section is unset Find is
        /// given a null key.
        /// </summary>
        internal static Section Section;

        /// <summary>
        /// The build whose text is awaited and the time it was asked for. Unanswered compares both
        /// with its own copies, so a reply that arrives, or a newer request, keeps an old timeout
        /// quiet.
        /// </summary>
        private static string _waitingFor;
        private static float _askedAt;

        /// <summary>
        /// Keeps the order of ServerBuildList.Builds and inserts a header row wherever the category
        /// changes, ignoring case, so the grouping depends on that list being sorted by category.
        /// For builds A and B under "Дома" and C under "Мосты", the rows are: header Дома 2, A, B,
        /// header Мосты 1, C.
        /// </summary>
        internal static IReadOnlyList<Row> Rows()
        {
            ServerBuildList.Refresh();
            var all = ServerBuildList.Builds;
            bool admin = ServerBuildList.AdminList;

            // Presized for the builds plus a few headers; the list still grows if there are more
            // categories.
            var rows = new List<Row>(all.Count + 8);
            for (int i = 0; i < all.Count; i++)
            {
                string category = all[i].Category;
                if (i == 0 || !string.Equals(category, all[i - 1].Category, System.StringComparison.OrdinalIgnoreCase))
                {
                    // Counts the run of consecutive builds that share this category, which becomes
                    // the number on the header. A category that appears again further down gets a
                    // second header with its own count.
                    int shown = 0;
                    for (int j = i; j < all.Count && string.Equals(all[j].Category, category, System.StringComparison.OrdinalIgnoreCase); j++)
                        shown++;
                    rows.Add(new Row(category, null, shown.ToString()));
                }
                // Build rows use the build name as their key, which Chosen later passes to
                // ServerBuildList.Find; header rows have a null key.
                rows.Add(new Row(Title(all[i], admin), all[i].Name, (string)null));
            }
            return rows;
        }

        /// <summary>
        /// Published builds show their bare name; the suffixes below explain to admins and to the
        /// author why an unpublished build appears in their list.
        /// </summary>
        private static string Title(ServerBuilds.Entry build, bool adminList)
        {
            if (build.Published) return build.Name;
            // Not published: the admins' list tells a player's submission from a hidden build.
            if (adminList) return build.Name + (build.Submitted ? " · от игрока" : " · скрыта");
            // Submitted, not yet admitted: only the author still sees it, and he is told so.
            return build.Mine ? build.Name + " · ждёт админа" : build.Name;
        }

        /// <summary>What an empty tab tells the player: never a blank tab.</summary>
        internal static string Empty()
        {
            // Until the server has answered, the text depends on Rules.Heard: one message says the
            // server is being asked, the other that the server may lack the matching part. After
            // that, a list for players says there are no builds yet, and an admin list points to
            // publishing from "My builds".
            if (!ServerBuildList.Heard) return Rules.Heard
                ? "Спрашиваю сервер"
                : "Сервер пока молчит: на нём\nможет не быть нашей части";
            if (!ServerBuildList.AdminList) return "На сервере пока нет построек\nдля игроков";
            return "Пока пусто: «Выложить на сервер»\nв «Моих постройках» кладёт сюда";
        }

        internal static string Info()
        {
            // Builds the text from the piece count and category, adds the author on a new line
            // only when it is known, and then adds what players would pay (for admins) or
            // Library.CostLine (for everyone else).
            var build = Chosen();
            if (build == null) return "Выбери постройку в списке";
            return Words.Pieces(build.Pieces) + " · " + build.Category + (build.Author.Length > 0 ? "\nавтор: " + build.Author : "")
                + (Access.IsAdmin ? ForPlayers(build) : Library.CostLine(build.Pieces, false, build.Name, build.Price));
        }

        /// <summary>
        /// Prices the build as a player would be charged by running it through a fresh Charge; a
        /// cost of zero or less is shown as having no price. Price zero or above is labelled as the
        /// build's own price, a negative price as general prices. When Rules.PlayersLevel is on and
        /// PriceLevel is positive, a second figure adds the level: a cost of 120 with a level of 30
        /// shows 150.
        /// </summary>
        private static string ForPlayers(ServerBuilds.Entry build)
        {
            int asIs = new Charge("").AddServerBuild(build.Name, build.Pieces, build.Price).Cost;
            string line = "\nИгрокам за руны — " + (asIs > 0 ? Words.Runes(asIs) : "не поставить: цены нет")
                + (build.Price >= 0 ? " (своя цена)" : " (по общим ценам)");
            int extra = Limits.PriceLevel.Value;
            return Rules.PlayersLevel && extra > 0 ? line + "\nс выравниванием — " + Words.Runes(asIs + extra) : line;
        }

        internal static void Place() => Place(false);
        internal static void PlaceForRunes() => Place(true);

        /// <summary>
        /// Refuses when no build is chosen or while Builder is still running. Fetch returning false
        /// means another text is already loading, and ServerBuildList.Fetching names it.
        /// </summary>
        private static void Place(bool forRunes)
        {
            var build = Chosen();
            if (build == null) { Notice.Say("Выбери постройку в списке"); return; }
            if (Builder.Running) { Notice.Say("Подожди: ещё строится прошлая постройка"); return; }

            string name = build.Name;   // the click may be over by the time the text comes
            if (!ServerBuildList.Fetch(name, text => Loaded(name, text, forRunes)))
            {
                Notice.Say("Уже загружаю «" + ServerBuildList.Fetching + "»");
                return;
            }
            // Recorded only after Fetch has accepted the request, so a refused request leaves the
            // earlier wait untouched.
            _waitingFor = name;
            _askedAt = Time.time;
            Notice.Say("Загружаю «" + name + "» с сервера");
            // The coroutine gets this request's name and time so that it can tell later whether it
            // is still the request being awaited.
            Plugin.Instance.StartCoroutine(Unanswered(name, _askedAt));
        }

        /// <summary>
        /// Receives the fetched text. A null text means the server gave nothing; any other text is
        /// parsed into parts. Clearing _waitingFor first is what tells Unanswered that an answer
        /// came.
        /// </summary>
        private static void Loaded(string name, string text, bool forRunes)
        {
            _waitingFor = null;
            if (text == null)
            {
                // The list on screen may be out of date - refreshed here, so the next look at
                // the list is an honest one.
                Notice.Say("Сервер не дал «" + name + "»:\nеё уже нет, или она закрыта для тебя");
                ServerBuildList.Forget();
                MenuTabs.Refresh();
                return;
            }
            // Read also returns a skipped count, which is passed on so that PutInHand can report
            // it.
            var parts = Blueprint.Read(text, out _, out int skipped);
            if (parts.Count == 0) { Notice.Say("В «" + name + "» нет ни одной детали"); return; }
            // Checked again because a previous build may have started while the download was in
            // progress.
            if (Builder.Running) { Notice.Say("Подожди: ещё строится прошлая постройка"); return; }

            Library.PutInHand(parts, name, skipped, true, forRunes);
        }

        /// <summary>Tells the player when the server sends no text in time.</summary>
        private static System.Collections.IEnumerator Unanswered(string name, float askedAt)
        {
            yield return new WaitForSeconds(Patience);
            // The time is compared as well as the name, because asking for the same build again
            // starts a new wait, and only the newest coroutine may report.
            if (_waitingFor != name || !Mathf.Approximately(_askedAt, askedAt)) yield break;  // it came
            _waitingFor = null;
            Plugin.Log.LogWarning("No text of «" + name + "» from the server in " + Patience + " s.");
            Notice.Say("Сервер не прислал «" + name + "»:\nпопробуй ещё раз");
        }

        private static ServerBuilds.Entry Chosen() => ServerBuildList.Find(Section?.ChosenKey);

        /// <summary>
        /// Seconds to wait for a fetched text before telling the player it never came.
        /// </summary>
        private const float Patience = 20f;
    }

    /// <summary>
    /// The builder's group: magnetising the hand's snap points to the already built pieces.
    /// </summary>
    internal static class Snapping
    {
        /// <summary>
        /// Metres added to the ghosts' spread to form the search radius around the hand.
        /// </summary>
        private const float Reach = 2f;
        /// <summary>
        /// Seconds that a gathered grid stays in use for the same hand before the points are
        /// gathered again.
        /// </summary>
        private const float Regather = 0.25f;

        /// <summary>Whether the hand snaps, or stands exactly where it was pointed.</summary>
        internal static bool On = false;

        /// <summary>
        /// Built snap points, sorted into 2 m cells keyed by Key. Spare holds emptied lists for
        /// reuse, and Found and FoundPieces are reused buffers for the Piece query.
        /// </summary>
        private static readonly Dictionary<long, List<Vector3>> Grid = new Dictionary<long, List<Vector3>>();
        private static readonly List<List<Vector3>> Spare = new List<List<Vector3>>();
        private static readonly List<Transform> Found = new List<Transform>();
        private static readonly List<Piece> FoundPieces = new List<Piece>();
        /// <summary>
        /// The time and the hand of the last gather. Negative infinity forces a gather on the first
        /// Snap.
        /// </summary>
        private static float _gatheredAt = float.NegativeInfinity;
        private static Briledex.Core.Placement.Projection _gatheredFor;

        /// <summary>The hand's own snap points closer than this count as one.</summary>
        private const float Fold = 0.05f;

        /// <summary>
        /// Gathers the ghosts' snap points once, in the local space of the hand root, merging
        /// points that fall into the same Fold-sized cell, and chains Snap after any Adjust the
        /// hand already has. Null and inactive ghosts and ghosts without a Piece are skipped; if no
        /// points remain, the hand is left unchanged.
        /// </summary>
        internal static void Attach(Briledex.Core.Placement.Projection hand, List<GameObject> ghosts)
        {
            var own = new List<Vector3>();
            var seen = new HashSet<long>();
            var scratch = new List<Transform>();
            // The search radius has to outreach the ghost, or its own edges can never find what
            // they would lock onto.
            float spread = 1f;
            foreach (var ghost in ghosts)
            {
                if (ghost == null || !ghost.activeSelf) continue;
                // Spread is the farthest ghost offset from the root, with a minimum of 1 m; a
                // ghost 3 m out gives a reach of 5 m.
                spread = Mathf.Max(spread, ghost.transform.localPosition.magnitude);
                var piece = ghost.GetComponent<Piece>();
                if (piece == null) continue;
                scratch.Clear();
                piece.GetSnapPoints(scratch);
                foreach (var t in scratch)
                {
                    if (t == null) continue;
                    var local = hand.Root.InverseTransformPoint(t.position);
                    if (seen.Add(Key(local, Fold))) own.Add(local);
                }
            }
            if (own.Count == 0) return;
            float reach = spread + Reach;

            // The earlier Adjust is captured so that it still runs first and Snap works on its
            // result.
            System.Action<Briledex.Core.Placement.Projection> before = hand.Adjust;
            hand.Adjust = held =>
            {
                before?.Invoke(held);
                Snap(held, own, reach);
            };
            Plugin.Log.LogInfo("Snapping: «" + hand.Label + "» has " + own.Count + " snap points, " + reach.ToString("F1") + " m round it.");
        }

        /// <summary>
        /// Moves the root by the shortest offset from any of the hand's points to a gathered built
        /// point closer than 2 m. Best starts at 4, which is a squared distance, and searching the
        /// 3×3×3 block of 2 m cells around each point covers that whole range.
        /// </summary>
        private static void Snap(Briledex.Core.Placement.Projection hand, List<Vector3> own, float reach)
        {
            if (!On) return;
            var root = hand.Root;

            // The points around the hand are not searched on every frame (Regather).
            if (!ReferenceEquals(_gatheredFor, hand) || Time.time - _gatheredAt > Regather)
            {
                _gatheredFor = hand;
                _gatheredAt = Time.time;
                Gather(root.position, reach);
            }
            // No built points nearby, so the hand stays exactly where it was pointed.
            if (Grid.Count == 0) return;

            float best = 4f;
            var pull = Vector3.zero;
            bool locked = false;
            foreach (var local in own)
            {
                var world = root.TransformPoint(local);
                // Must use the same 2 m cell size as Gather's Key, or the lookups would miss. For
                // example, x = 5.3 falls in cell 2, and the search checks cells 1 to 3, which
                // cover x from 2 to 8.
                int cx = Mathf.FloorToInt(world.x / 2f);
                int cy = Mathf.FloorToInt(world.y / 2f);
                int cz = Mathf.FloorToInt(world.z / 2f);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (!Grid.TryGetValue(Key(cx + dx, cy + dy, cz + dz), out var cell)) continue;
                            foreach (var point in cell)
                            {
                                var delta = point - world;
                                float sq = delta.sqrMagnitude;
                                // The nearest point within reach wins.
                                if (sq >= best) continue;
                                best = sq; pull = delta; locked = true;
                            }
                        }
            }
            if (locked) root.position += pull;   // the group's drag places the whole group from the hand
        }

        /// <summary>
        /// Fills <see cref="Grid"/> with the snap points of built pieces around <paramref name="centre"/>.
        /// Last pass's lists are emptied into <see cref="Spare"/> rather than freed.
        /// </summary>
        private static void Gather(Vector3 centre, float reach)
        {
            // Lists are moved to Spare before Grid is cleared, so a later pass can reuse them
            // instead of allocating new ones.
            foreach (var list in Grid.Values) { list.Clear(); Spare.Add(list); }
            Grid.Clear();

            Found.Clear();
            FoundPieces.Clear();
            Piece.GetSnapPoints(centre, reach, Found, FoundPieces);
            foreach (var t in Found)
            {
                if (t == null) continue;
                var point = t.position;
                long key = Key(point, 2f);
                if (!Grid.TryGetValue(key, out var cell))
                {
                    if (Spare.Count > 0) { cell = Spare[Spare.Count - 1]; Spare.RemoveAt(Spare.Count - 1); }
                    else cell = new List<Vector3>();
                    Grid[key] = cell;
                }
                cell.Add(point);
            }
        }

        /// <summary>
        /// Floors each coordinate by the cell size, so negative coordinates get their own cells: x
        /// = -0.1 with a cell size of 2 gives -1, not 0.
        /// </summary>
        private static long Key(Vector3 point, float cell)
            => Key(Mathf.FloorToInt(point.x / cell), Mathf.FloorToInt(point.y / cell), Mathf.FloorToInt(point.z / cell));

        // 21 bits a coordinate, sign included.
        private static long Key(int x, int y, int z) => ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (long)(z & 0x1FFFFF);
    }

    /// <summary>Stocks come from the bag and from nearby chests.</summary>
    internal sealed class Stock
    {
        /// <summary>
        /// _reach is the chest radius in metres, which Where also shows; only Of fills _chests.
        /// </summary>
        private readonly Inventory _bag;
        private readonly bool _withChests;
        private readonly int _reach;
        private readonly List<Container> _chests = new List<Container>();

        private Stock(Inventory bag, bool withChests, int reach)
        {
            _bag = bag;
            _withChests = withChests;
            _reach = reach;
        }

        /// <summary>
        /// Without Rules.PlayersChests the stock is just the bag. Otherwise, every piece within
        /// Limits.Chests metres that ChestParts resolves to a chest is kept once, provided the
        /// player may open it.
        /// </summary>
        internal static Stock Of(Player player)
        {
            var stock = new Stock(player.GetInventory(), Rules.PlayersChests, Limits.Chests.Value);
            if (!stock._withChests) return stock;

            var at = player.transform.position;
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(at, stock._reach, pieces);
            long me = player.GetPlayerID();
            foreach (var piece in pieces)
            {
                var chest = Briledex.Players.Sorting.ChestParts.Of(piece);
                if (chest == null || stock._chests.Contains(chest) || !Opens(chest, me)) continue;
                stock._chests.Add(chest);
            }
            // closest first, so the nearer chest is the one emptied.
            stock._chests.Sort((a, b) => (a.transform.position - at).sqrMagnitude.CompareTo((b.transform.position - at).sqrMagnitude));
            return stock;
        }

        /// <summary>The bag alone.</summary>
        internal static Stock BagOf(Player player) => new Stock(player.GetInventory(), false, 0);

        /// <summary>
        /// Sums the bag and every gathered chest; for a stock made by BagOf, that is the bag alone.
        /// </summary>
        internal int Count(string name)
        {
            int n = _bag.CountItems(name);
            foreach (var chest in _chests) n += chest.GetInventory().CountItems(name);
            return n;
        }

        /// <summary>Where the stock was counted, on a line of its own; empty for the bag alone.</summary>
        internal string Counted()
        {
            string where = Where();
            return where.Length > 0 ? "\n" + where : "";
        }

        internal string Where()
        {
            if (!_withChests) return "";
            // Uses Words.Plural for the chest count, and states the radius even when no chest was
            // found.
            return _chests.Count > 0
                ? "в сумке и " + _chests.Count + " " + Words.Plural(_chests.Count, "сундуке", "сундуках", "сундуках") + " до " + _reach + " м"
                : "в сумке, а сундуков до " + _reach + " м нет";
        }

        /// <summary>
        /// For each item, takes from the bag first and then from the chests, nearest first,
        /// recording what each chest gave. Asking for more than is held takes whatever there is and
        /// reports no shortfall. For example, a need of 30 with 12 in the bag and chests holding 10
        /// and 20 takes 12, then 10, then 8.
        /// </summary>
        internal Receipt Take(Dictionary<ItemDrop, int> items)
        {
            var receipt = new Receipt();
            foreach (var kv in items)
            {
                string name = kv.Key.m_itemData.m_shared.m_name;
                int need = kv.Value;

                int fromBag = Mathf.Min(need, _bag.CountItems(name));
                if (fromBag > 0) { _bag.RemoveItem(name, fromBag); need -= fromBag; receipt.FromBag = true; }

                foreach (var chest in _chests)
                {
                    if (need <= 0) break;
                    var it = chest.GetInventory();
                    int take = Mathf.Min(need, it.CountItems(name));
                    if (take <= 0) continue;
                    var view = ViewOf(chest);
                    // Ownership of the chest's network object is claimed first, so the removal is
                    // made by the owning client.
                    view.ClaimOwnership();
                    it.RemoveItem(name, take);
                    // Chests are recorded by ZDOID, so PutBack can look them up again through
                    // ZNetScene.
                    receipt.Add(view.GetZDO().m_uid, kv.Key, take);
                    need -= take;
                }
            }
            return receipt;
        }

        /// <summary>
        /// May the player open the chest himself: never a <see cref="TombStone"/>, and only where
        /// privacy, ward and use by another allow it.
        /// </summary>
        internal static bool Opens(Container chest, long playerId)
        {
            if (chest.GetComponent<TombStone>() != null) return false;
            var view = ViewOf(chest);
            if (view == null || !view.IsValid()) return false;

            var piece = chest.GetComponentInParent<Piece>();
            if (piece == null) return false;
            // Only public chests, or private chests built by this player, pass; any other privacy
            // setting refuses.
            if (!(chest.m_privacy == Container.PrivacySetting.Public
                || (chest.m_privacy == Container.PrivacySetting.Private && piece.GetCreator() == playerId))) return false;
            if (chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position, 0f, false, false)) return false;

            // A chest someone else has open is left alone.
            if (!view.IsOwner() && (view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1
                || (chest.m_wagon != null && chest.m_wagon.InUse()))) return false;
            return true;
        }

        /// <summary>
        /// A chest with a root override uses that view; any other chest uses its own ZNetView.
        /// </summary>
        internal static ZNetView ViewOf(Container chest)
            => chest.m_rootObjectOverride != null ? chest.m_rootObjectOverride : chest.GetComponent<ZNetView>();
    }

    /// <summary>
    /// Records, per chest and item, what Take removed, so that leftovers can return to where they
    /// came from. FromBag only notes that the bag supplied something.
    /// </summary>
    internal sealed class Receipt
    {
        private sealed class Entry
        {
            internal ZDOID Chest;
            internal ItemDrop Item;
            internal int Amount;
        }

        private readonly List<Entry> _entries = new List<Entry>();

        internal bool FromBag;
        internal bool FromChests => _entries.Count > 0;
        /// <summary>
        /// Counts distinct chests, because one chest can have several entries for different items.
        /// </summary>
        internal int Chests { get { var seen = new HashSet<ZDOID>(); foreach (var e in _entries) seen.Add(e.Chest); return seen.Count; } }

        /// <summary>
        /// Merges amounts for the same chest and item into a single entry.
        /// </summary>
        internal void Add(ZDOID chest, ItemDrop item, int amount)
        {
            foreach (var e in _entries)
            {
                if (e.Chest == chest && e.Item == item) { e.Amount += amount; return; }
            }
            _entries.Add(new Entry { Chest = chest, Item = item, Amount = amount });
        }

        /// <summary>
        /// Puts back into the chests what the building left over. Each chest gets no more than it
        /// was emptied by, and only one the player may still open. Whatever goes back is counted
        /// out of <paramref name="items"/>; the number put back is returned.
        /// </summary>
        internal int PutBack(Dictionary<ItemDrop, int> items, long playerId)
        {
            // Walks the entries from last to first, so the most recently recorded withdrawals are
            // returned first.
            int returned = 0;
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                var e = _entries[i];
                // Skips entries that are already fully returned or whose item has nothing left
                // over.
                if (e.Amount <= 0 || !items.TryGetValue(e.Item, out int left) || left <= 0) continue;

                var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(e.Chest) : null;
                var chest = view != null ? view.GetComponentInChildren<Container>() : null;
                if (chest == null || !Stock.Opens(chest, playerId)) continue;

                var inventory = chest.GetInventory();
                var shared = e.Item.m_itemData.m_shared;
                int stack = Mathf.Max(1, shared.m_maxStackSize);
                // Room is the free space in existing stacks plus the empty slots times the stack
                // size. With 5 free in a partial stack, 2 empty slots and stacks of 50, room is
                // 105.
                int room = inventory.FindFreeStackSpace(shared.m_name, Game.m_worldLevel) + inventory.GetEmptySlots() * stack;
                // Capped by what is left over, by what this chest gave, and by the chest's room.
                int back = Mathf.Min(Mathf.Min(left, e.Amount), room);
                if (back <= 0) continue;

                Stock.ViewOf(chest).ClaimOwnership();
                // Counted, since AddItem can stop short.
                int before = inventory.CountItems(shared.m_name);
                int rest = back;
                // Adds at most one stack at a time and stops when AddItem fails; the amount
                // actually added is measured afterwards by counting.
                while (rest > 0)
                {
                    if (!inventory.AddItem(e.Item.gameObject, Mathf.Min(rest, stack))) break;
                    rest -= stack;
                }
                int taken = inventory.CountItems(shared.m_name) - before;
                if (taken <= 0) continue;

                // Both the entry and the leftover count shrink by the measured amount, so calling
                // again cannot return more than the chest gave.
                e.Amount -= taken;
                items[e.Item] = left - taken;
                returned += taken;
            }
            return returned;
        }

        /// <summary>
        /// Sums the outstanding amounts by item name across all chests, which reflects anything
        /// PutBack has already returned.
        /// </summary>
        internal string Describe()
        {
            var amounts = new Dictionary<string, int>();
            foreach (var e in _entries)
            {
                amounts.TryGetValue(e.Item.name, out int n);
                amounts[e.Item.name] = n + e.Amount;
            }
            var list = new List<string>();
            foreach (var kv in amounts) list.Add(kv.Key + " " + kv.Value);
            return Chests + " chest(s): " + string.Join(", ", list);
        }
    }

    /// <summary>
    /// The player's own saved builds, in the core's folder.
    /// </summary>
    internal static class Templates
    {
        internal static string Folder => Briledex.Core.Builds.MyBuilds.Folder;

        /// <summary>
        /// The cached headings stay valid while the folder's write time equals _listedAt.
        /// ToldUnreadable makes sure each bad file is warned about only once.
        /// </summary>
        private static List<Briledex.Core.Builds.BuildFiles.Heading> _listed;
        private static System.DateTime _listedAt;
        private static readonly HashSet<string> ToldUnreadable = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        internal static IReadOnlyList<Briledex.Core.Builds.BuildFiles.Heading> List()
        {
            // A missing folder gives a fresh empty list, and nothing is cached.
            if (!System.IO.Directory.Exists(Folder)) return new List<Briledex.Core.Builds.BuildFiles.Heading>();
            var stamp = System.IO.Directory.GetLastWriteTimeUtc(Folder);
            // The folder's write time is the only staleness check, so every change made here also
            // calls Forget.
            if (_listed != null && stamp == _listedAt) return _listed;
            _listed = Briledex.Core.Builds.BuildFiles.List(Folder, (path, e) =>
            {
                if (ToldUnreadable.Add(path))
                    Plugin.Log.LogWarning("Could not read the saved build " + path + ": " + e.Message);
            });
            _listedAt = stamp;
            return _listed;
        }

        internal static void Forget() => _listed = null;

        /// <summary>
        /// Matches paths ignoring case; null or empty paths find nothing.
        /// </summary>
        internal static Briledex.Core.Builds.BuildFiles.Heading Find(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            foreach (var meta in List())
                if (string.Equals(meta.Path, path, System.StringComparison.OrdinalIgnoreCase)) return meta;
            return null;
        }

        /// <summary>The stored spelling of what was typed, so a new group does not split one already there.</summary>
        internal static string KnownCategory(string typed)
        {
            // Blank input falls back to the default category. Typing "дома" when "Дома" already
            // exists returns "Дома".
            string c = Briledex.Core.Builds.BuildText.OneLine(typed, "");
            if (c.Length == 0) return "Разное";
            foreach (var meta in List())
                if (string.Equals(meta.Category, c, System.StringComparison.OrdinalIgnoreCase)) return meta.Category;
            return c;
        }

        /// <summary>
        /// Reads the whole file and parses it; any file read exception reaches the caller.
        /// </summary>
        internal static List<Part> Load(string path, out int skipped)
            => Blueprint.Read(System.IO.File.ReadAllText(path), out _, out skipped);

        internal static string Save(IList<Part> parts, string name, string category, string author, out string report)
        {
            System.IO.Directory.CreateDirectory(Folder);
            // A blank name gets the default name; any other name is trimmed.
            string n = string.IsNullOrWhiteSpace(name) ? "Без имени" : name.Trim();
            var aligned = Blueprint.Align(parts, out report);
            string file = Briledex.Core.Builds.BuildText.FreePath(Folder, n);
            System.IO.File.WriteAllText(file, Blueprint.Write(aligned, n, category, author),
                Briledex.Core.Builds.BuildFiles.NoMark);
            Forget();
            return file;
        }

        internal static string Rename(string path, string name, out string refusal)
        {
            Briledex.Core.Builds.BuildFiles.Refusal refused = default;
            string owner = null;
            // Passes the current listing, so name clashes are checked against it, and Forget runs
            // whether or not the rename succeeded.
            string file = Briledex.Core.Builds.BuildFiles.Rename(Folder, path, name, List(), out refused, out owner);
            Forget();
            // Turns the refusal into player-facing text; success leaves refusal null.
            switch (refused)
            {
                case Briledex.Core.Builds.BuildFiles.Refusal.Empty: refusal = "Впиши новое имя"; break;
                case Briledex.Core.Builds.BuildFiles.Refusal.NameTaken: refusal = "Постройка «" + owner + "» уже есть"; break;
                case Briledex.Core.Builds.BuildFiles.Refusal.FileTaken: refusal = "Файл «" + owner + "» уже занят другой постройкой"; break;
                default: refusal = null; break;
            }
            return file;
        }

        internal static void Recategorise(string path, string category)
        {
            // Rewrites only the category header, then drops the cached listing.
            Briledex.Core.Builds.BuildFiles.SetHeader(path, "category", category);
            Forget();
        }

        /// <summary>Discards the saved build; the returned file name goes in the notice.</summary>
        internal static string Delete(string path)
        {
            string file = Briledex.Core.Builds.BuildFiles.Discard(path);
            Forget();
            return file;
        }
    }
}
