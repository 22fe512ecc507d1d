/*
 * Sorts chests in the sort zone the local player drives, a few items at a time, at most once a
 * second. Tick runs Pass, which first collects and classifies the zone's chests into marked bins
 * and unmarked sources and totals every item by name. SortPlan then turns those totals into an
 * ordered list of candidate bins per item. Empty moves items out of sources, and Tidy moves items
 * between bins toward better-ranked ones. The static lists are reused from pass to pass: Bins and
 * BinChests stay index-aligned, and those indices are what SortPlan stores and returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Briledex.Core.Sorting;
using Briledex.Core.Ui;
using Briledex.Players.Building;
using Briledex.Players.Hunting;
using UnityEngine;

namespace Briledex.Players.Sorting
{
    internal static class SortPass
    {
        private static readonly Comparer<Found> Order = null;
        private static readonly ByPlace PlaceOrder = new ByPlace();
        /// <summary>
        /// Reused between passes, so nothing read from these lists survives past the next Collect
        /// or BinsOf call.
        /// </summary>
        private static readonly List<Piece> Pieces = new List<Piece>(1024);
        private static readonly List<Found> Marked = new List<Found>();
        /// <summary>
        /// BinChests[i] is the chest that Bins[i] describes; the plan's bin indices index both
        /// lists, so they must be filled together and in the same order.
        /// </summary>
        private static readonly List<Container> BinChests = new List<Container>();
        /// <summary>
        /// Marked, non-supply chests that someone has open; they are never sorted, only passed on
        /// to ZoneFill and Garden.
        /// </summary>
        private static readonly List<Container> BusyBins = new List<Container>();
        private static readonly List<Piece> OtherPieces = new List<Piece>(256);
        private static readonly List<Container> OtherBins = new List<Container>();
        private static readonly List<Bin> Bins = new List<Bin>();
        /// <summary>
        /// Bin objects from the previous pass, reused by Collect instead of being allocated again.
        /// </summary>
        private static readonly List<Bin> SpareBins = new List<Bin>();
        private static readonly List<Container> Sources = new List<Container>();
        /// <summary>
        /// Units of each item name across all bins and sources, keyed by the item's shared name;
        /// Loads holds the same objects in the order first seen.
        /// </summary>
        private static readonly Dictionary<string, Load> LoadsByKey =
            new Dictionary<string, Load>(StringComparer.Ordinal);
        private static readonly List<Load> Loads = new List<Load>();
        private static readonly Stack<Load> SpareLoads = new Stack<Load>();
        private static readonly SortPlan Plan = new SortPlan();
        /// <summary>
        /// Candidate bin indices for one item, refilled by Plan.WhereInto before each item is
        /// considered.
        /// </summary>
        private static readonly List<int> Where = new List<int>();
        /// <summary>
        /// Snapshot of one chest's items, so that moving items does not change the collection being
        /// iterated.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Each exception type and message is logged only the first time it occurs.
        /// </summary>
        private static readonly HashSet<string> Troubles =
            new HashSet<string>(StringComparer.Ordinal);
        private static float _passedAt;
        private static float _saidAt = float.MinValue;
        /// <summary>
        /// A recheck runs larger move budgets each pass until nothing moves, too much time passes,
        /// or too much has moved.
        /// </summary>
        private static bool _recheck;
        private static bool _recheckQuiet;
        private static float _recheckFrom;
        private static int _recheckMoved;
        private static int _recheckPasses;
        private static int _movedSinceSaid;

        private static string _told;
        private static string _why = "Сортировка ещё не начиналась";
        private static string _zoneTitle;
        /// <summary>
        /// int.MinValue means no zone was collected on the last pass, so BinsFor returns null for
        /// every id.
        /// </summary>
        private static int _binsZone = int.MinValue;
        private static int _bins;
        private static int _sources;
        private static int _carts;
        private static int _private;
        private static int _supply;
        private static int _traps;
        private static int _closed;
        private static int _busy;
        private static int _moved;
        private static int _held;
        private static string _stuck;

        private const float Every = 1f;
        /// <summary>
        /// Normal passes move at most this many items, so a pass stays short; rechecks use the
        /// larger budget below.
        /// </summary>
        private const int MovesPerPass = 3;
        private const int RecheckMovesPerPass = 12;
        /// <summary>
        /// An item needing at least this many full stacks gets bins of its own in the plan.
        /// </summary>
        private const int OwnChestSlots = 4;

        /// <summary>
        /// Horizontal distance within which bins are chained into one group when a home is chosen.
        /// </summary>
        private const float GroupSpan = 8f;

        private const float RecheckLongest = 60f;
        private const int RecheckMost = 600;
        private const float SayMovedEvery = 10f;

        /// <summary>
        /// A marked chest with its position and shelf, held only while Collect sorts the chests by
        /// place.
        /// </summary>
        private struct Found
        {
            internal Container Chest;
            internal Vector3 At;
            internal int Shelf;
        }

        internal static void Recheck(bool quiet)
        {
            // Only the first request starts the counters; a later request joins the running
            // recheck, and a loud request makes it loud, while a quiet one never silences a loud
            // one.
            if (!_recheck)
            {
                _recheckFrom = Time.time;
                _recheckMoved = 0;
                _recheckPasses = 0;
                _recheckQuiet = quiet;
            }
            else if (!quiet)
            {
                _recheckQuiet = false;
            }
            _recheck = true;
        }

        internal static bool Rechecking
        {
            get { return _recheck; }
        }

        /// <summary>
        /// Returns the live BinChests list only when the last pass collected this zone; the caller
        /// sees it change on the next pass.
        /// </summary>
        internal static List<Container> BinsFor(int zoneId)
        {
            return _binsZone == zoneId ? BinChests : null;
        }

        internal static List<Container> BinsOf(SortZone zone, long playerId)
        {
            // Builds a separate list from OtherPieces and OtherBins, so it leaves the pass's own
            // lists untouched, but each call overwrites the previous result.
            OtherPieces.Clear();
            OtherBins.Clear();
            ZoneView.Pieces(zone, OtherPieces);
            foreach (Piece piece in OtherPieces)
            {
                Container chest = ChestParts.Of(piece);
                if (chest == null || chest.IsInUse())
                {
                    continue;
                }
                Vector3 at = chest.transform.position;
                if (!zone.Inside(at.x, at.z))
                {
                    continue;
                }
                ZNetView view = Stock.ViewOf(chest);
                // Keeps only chests the player can open that carry a shelf mark and are not supply
                // chests.
                if (view == null || !view.IsValid() || !Stock.Opens(chest, playerId)
                    || ChestMarks.IsSupply(view) || ChestMarks.Of(view) < 0)
                {
                    continue;
                }
                OtherBins.Add(chest);
            }
            return OtherBins;
        }

        internal static int Held
        {
            // Zero outside a zone, because _held still holds the count from the last zone visited.
            get { return _zoneTitle == null ? 0 : _held; }
        }

        internal static int MarkedOn(int shelf)
        {
            // Outside a zone Bins can still hold the last zone's bins, so the count is zero there.
            if (_zoneTitle == null)
            {
                return 0;
            }
            int count = 0;
            foreach (Bin bin in Bins)
            {
                if (bin.Shelf == shelf)
                {
                    count++;
                }
            }
            return count;
        }

        internal static string Status()
        {
            // Outside a zone, the reason recorded by Pass is returned instead.
            if (_zoneTitle == null)
            {
                return _why;
            }
            string line =
                "Разбираешь «" + _zoneTitle
                + "»: сундуков с полками " + _bins
                + ", разбирать " + _sources
                + (_carts > 0 ? " (повозок " + _carts + ")" : "");
            // Each nonzero count adds "n word, "; TrimEnd removes the last separator, so private 2
            // and closed 1 give "2 личных, 1 чужих".
            if (_private + _supply + _traps + _closed > 0)
            {
                line += "\nНе трогаются: "
                    + (Said(_private, "личных")
                    + Said(_supply, "подачи")
                    + Said(_traps, "капканов")
                    + Said(_closed, "чужих")).TrimEnd(',', ' ');
            }
            if (_bins == 0)
            {
                line += "\nПометь сундуки в «Полках» — без них разбирать некуда";
            }
            if (_stuck != null)
            {
                line += "\n" + _stuck;
            }
            // ZoneView reports its own waiting work for the zone collected last, or null when
            // there is none.
            string waiting = ZoneView.Waiting(_binsZone);
            if (waiting != null)
            {
                line += "\n" + waiting + " — засев, угольные печи и заказы медовух ждут";
            }
            return line;
        }

        private static string Said(int count, string what)
        {
            // Returns an empty string for zero, so categories with no chests drop out of the list.
            return count > 0 ? count + " " + what + ", " : "";
        }


        internal static void Tick()
        {
            // Skips the pass if a second has not passed or if FrameTurn does not give this frame a
            // turn; the time is stamped only after both checks pass.
            if (Time.time - _passedAt < Every || !FrameTurn.Take())
            {
                return;
            }
            _passedAt = Time.time;
            long began = FrameTurn.Started();
            try
            {
                Pass();
            }
            catch (Exception exception)
            {
                // Errors are caught so a bad chest cannot stop later passes; the log only counts a
                // kind the first time.
                string kind
                    = exception.GetType().Name + ": " + exception.Message;
                if (Troubles.Add(kind))
                {
                    Plugin.Log.LogError(
                        "Sorting stumbled and went on: " + exception);
                }
            }
            FrameTurn.Done("the sorting pass", began);
        }

        private static void Pass()
        {
            Player player = Player.m_localPlayer;
            // Cleared first, so any early return leaves Status reporting _why and BinsFor
            // returning null.
            _zoneTitle = null;
            _binsZone = int.MinValue;
            _moved = 0;
            if (player == null)
            {
                _why = "Сортировка идёт, когда ты в мире";
                EndRecheck();
                return;
            }
            if (!ZoneBook.Heard)
            {
                _why = "Сервер не держит зон сортировки: на нём нет нашей части";
                EndRecheck();
                return;
            }

            Vector3 at = player.transform.position;
            SortZone zone = ZoneBook.Driving(at);
            if (zone == null)
            {
                // With no zone to drive, a nearby zone means another player is driving it.
                SortZone near = ZoneBook.Near(at);
                _why = near == null
                    ? "Ты не в зоне сортировки"
                    : "В зоне «" + ZoneBook.Title(near) + "» сейчас разбирает другой игрок";
                EndRecheck();
                return;
            }
            _zoneTitle = ZoneBook.Title(zone);

            // Collect must run before _binsZone is set and before ZoneFill and Garden, which take
            // its Pieces, BinChests and BusyBins.
            Collect(zone, player);
            _binsZone = zone.Id;
            ZoneView.Whole(zone);
            Tell(zone);
            long fillBegan = FrameTurn.Started();
            ZoneFill.Pass(zone, Pieces, BinChests, BusyBins);
            FrameTurn.Done("the zone's filling", fillBegan);
            long gardenBegan = FrameTurn.Started();
            Garden.Pass(zone, Pieces, BinChests, BusyBins);
            FrameTurn.Done("the garden", gardenBegan);
            // With no bins there is nowhere to sort into, so a running recheck ends here.
            if (Bins.Count == 0)
            {
                EndRecheck();
                return;
            }

            Plan.Make(Bins, Loads, OwnChestSlots, GroupSpan);
            _stuck = null;
            int filed;
            int emptied;
            // A recheck tidies first and empties with what is left, e.g. 5 tidied leaves Empty 7.
            // A normal pass empties at most 2 first, and Tidy gets at least 1: emptied 2 gives
            // Tidy(1), emptied 0 gives Tidy(3).
            if (_recheck)
            {
                filed = Tidy(RecheckMovesPerPass);
                emptied = Empty(RecheckMovesPerPass - filed);
            }
            else
            {
                emptied = Empty(2);
                filed = Tidy(Math.Max(1, MovesPerPass - emptied));
            }
            _moved = emptied + filed;
            SayMoved(player);

            if (!_recheck)
            {
                return;
            }
            _recheckMoved += filed + emptied;
            _recheckPasses++;
            // The recheck ends on the first pass that moves nothing, after 60 seconds, or once 600
            // items have moved.
            if (filed + emptied == 0
                || Time.time - _recheckFrom > RecheckLongest
                || _recheckMoved >= RecheckMost)
            {
                EndRecheck();
            }
        }

        // Said once, at its end, for whatever the passes moved between them.
        private static void EndRecheck()
        {
            // Calling this with no recheck running does nothing, so every early return in Pass can
            // call it.
            if (!_recheck)
            {
                return;
            }
            _recheck = false;
            if (_recheckQuiet)
            {
                return;
            }
            // No passes means the recheck was asked for while sorting could not run.
            Notice.Say(_recheckPasses == 0
                ? "Перепроверять нечего: сортировка сейчас не идёт"
                : _recheckMoved > 0
                    ? "Перепроверено: переложено " + _recheckMoved
                    : "Перепроверено: всё на своих местах");
        }

        private static void Collect(SortZone zone, Player player)
        {
            Pieces.Clear();
            ZoneView.Pieces(zone, Pieces);

            Marked.Clear();
            Sources.Clear();
            BusyBins.Clear();
            // Counters are reset here, so Status and Tell report only this pass.
            _held = _busy = _closed = _traps = _supply = _private = _carts = 0;
            long me = player.GetPlayerID();
            foreach (Piece piece in Pieces)
            {
                Container chest = ChestParts.Of(piece);
                if (chest == null)
                {
                    continue;
                }
                Vector3 at = chest.transform.position;
                if (!zone.Inside(at.x, at.z))
                {
                    continue;
                }
                // An open chest is left alone; if it is a marked, non-supply chest it is still
                // listed in BusyBins.
                if (chest.IsInUse())
                {
                    _busy++;
                    ZNetView busy = Stock.ViewOf(chest);
                    if (busy != null && busy.IsValid()
                        && ChestMarks.Of(busy) >= 0
                        && !ChestMarks.IsSupply(busy))
                    {
                        BusyBins.Add(chest);
                    }
                    continue;
                }
                ZNetView view = Stock.ViewOf(chest);
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                // The order of checks decides which count a chest falls in: a chest that is both
                // supply and trap is counted only as supply.
                if (!Stock.Opens(chest, me))
                {
                    _closed++;
                    continue;
                }
                if (ChestMarks.IsSupply(view))
                {
                    _supply++;
                    continue;
                }
                if (Traps.IsTrap(view))
                {
                    _traps++;
                    continue;
                }
                int mark = ChestMarks.Of(view);
                if (mark == ChestMarks.Private)
                {
                    _private++;
                    continue;
                }
                // A wagon is counted but still sorted, as a bin or a source, like any other chest.
                if (chest.m_wagon != null)
                {
                    _carts++;
                }
                if (mark >= 0)
                {
                    Marked.Add(new Found { Chest = chest, At = at, Shelf = mark });
                    if (ChestMarks.IsHeld(view))
                    {
                        _held++;
                    }
                }
                else
                {
                    Sources.Add(chest);
                }
            }
            // Ordering bins by x, z and then y gives the same chests the same indices from pass to
            // pass, whatever order the pieces came in.
            Marked.Sort(PlaceOrder);

            BinChests.Clear();
            // The old bins and loads go back to the spare pools before being rebuilt.
            SpareBins.AddRange(Bins);
            Bins.Clear();
            foreach (Load load in Loads)
            {
                SpareLoads.Push(load);
            }
            Loads.Clear();
            LoadsByKey.Clear();

            foreach (Found found in Marked)
            {
                Found track = found;
                Bin bin;
                if (SpareBins.Count > 0)
                {
                    bin = SpareBins[SpareBins.Count - 1];
                    SpareBins.RemoveAt(SpareBins.Count - 1);
                }
                else
                {
                    bin = new Bin();
                }
                // Each bin's contents are recorded by item name, and the units are also added to
                // the zone-wide loads.
                Inventory inventory = track.Chest.GetInventory();
                bin.Clear();
                bin.Shelf = track.Shelf;
                bin.X = track.At.x;
                bin.Z = track.At.z;
                // Slots is the chest's grid size, which GiveHome uses to decide how many bins a
                // load needs.
                bin.Slots = inventory.GetWidth() * inventory.GetHeight();
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    bin.Add(item.m_shared.m_name, item.m_stack);
                    Count(item);
                }
                Bins.Add(bin);
                BinChests.Add(track.Chest);
            }
            // Source contents also count toward the loads, so the plan makes room for items that
            // have not been sorted yet.
            foreach (Container source in Sources)
            {
                foreach (ItemDrop.ItemData item in source.GetInventory().GetAllItems())
                {
                    Count(item);
                }
            }
            _bins = Bins.Count;
            _sources = Sources.Count;
        }

        private static void Count(ItemDrop.ItemData item)
        {
            // The shelf and stack size of a load come from the first item seen with that name;
            // later items only add units.
            string key = item.m_shared.m_name;
            if (!LoadsByKey.TryGetValue(key, out Load load))
            {
                load = SpareLoads.Count > 0 ? SpareLoads.Pop() : new Load();
                load.Key = key;
                load.Shelf = ShelfOf.Item(item);
                load.Units = 0;
                load.StackSize = item.m_shared.m_maxStackSize;
                LoadsByKey[key] = load;
                Loads.Add(load);
            }
            load.Units += item.m_stack;
        }


        /// <summary>
        /// Budget counts items moved, whole or part of a stack, not units.
        /// </summary>
        private static int Empty(int budget)
        {
            int moved = 0;
            foreach (Container source in Sources)
            {
                if (moved >= budget)
                {
                    break;
                }
                Items.Clear();
                Items.AddRange(source.GetInventory().GetAllItems());
                foreach (ItemDrop.ItemData item in Items)
                {
                    if (moved >= budget)
                    {
                        break;
                    }
                    int shelf = ShelfOf.Item(item);
                    Plan.WhereInto(item.m_shared.m_name, shelf, Where);
                    // No candidates means there are no bins for the item's shelf or the misc
                    // shelf; a failed move means they were all full.
                    if (Where.Count == 0)
                    {
                        Stuck(item, shelf, false);
                        continue;
                    }
                    if (MoveToBest(source, item, Where.Count, -1) > 0)
                    {
                        moved++;
                    }
                    else
                    {
                        Stuck(item, shelf, true);
                    }
                }
            }
            return moved;
        }

        private static int Tidy(int budget)
        {
            int moved = 0;
            for (int bin = 0; bin < BinChests.Count; bin++)
            {
                if (moved >= budget)
                {
                    break;
                }
                Items.Clear();
                Items.AddRange(BinChests[bin].GetInventory().GetAllItems());
                // Walks items from the back of the inventory.
                for (int i = Items.Count - 1; i >= 0; i--)
                {
                    if (moved >= budget)
                    {
                        break;
                    }
                    ItemDrop.ItemData item = Items[i];
                    Plan.WhereInto(item.m_shared.m_name, ShelfOf.Item(item), Where);
                    // Place is this bin's rank for the item: 0 means it is already in its best
                    // bin, and -1 means this bin is not a candidate at all.
                    int place = Where.IndexOf(bin);
                    if (place == 0 || Where.Count == 0)
                    {
                        continue;
                    }
                    // A bin on the list only gives items to better-ranked bins; a bin off the list
                    // may give them to any candidate. For Where = [5, 2, 7], bin 2 tries only 5,
                    // while bin 9 tries 5, 2 and 7.
                    int willTake = place < 0 ? Where.Count : place;
                    if (MoveToBest(BinChests[bin], item, willTake, bin) > 0)
                    {
                        moved++;
                    }
                }
            }
            return moved;
        }

        private static int MoveToBest(Container from, ItemDrop.ItemData item, int within, int fromBin)
        {
            // Tries candidates in plan order and stops at the first one that takes any units,
            // returning the count; fromBin is skipped so a chest never moves items into itself.
            for (int place = 0; place < within; place++)
            {
                int index = Where[place];
                if (index == fromBin)
                {
                    continue;
                }
                int moved = Move(from, BinChests[index], item);
                if (moved > 0)
                {
                    return moved;
                }
            }
            return 0;
        }

        private static int Move(Container from, Container to, ItemDrop.ItemData item)
        {
            Inventory onto = to.GetInventory();
            // Room is the free space in matching stacks plus whole empty slots. With 10 free in a
            // stack, 2 empty slots of 50 and a stack of 30, that gives min(110, 30) = 30.
            int fits = Math.Min(
                onto.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                    + onto.GetEmptySlots() * item.m_shared.m_maxStackSize,
                item.m_stack);
            if (fits <= 0)
            {
                return 0;
            }
            ZNetView fromView = Stock.ViewOf(from);
            ZNetView toView = Stock.ViewOf(to);
            Inventory lifted = from.GetInventory();
            // The source is checked to still hold the item, since it may have changed after the
            // snapshot was taken.
            if (fromView == null || toView == null || !fromView.IsValid()
                || !toView.IsValid() || !lifted.ContainsItem(item))
            {
                return 0;
            }
            // Both chests are claimed for this client before either inventory is changed.
            fromView.ClaimOwnership();
            toView.ClaimOwnership();

            ItemDrop.ItemData moving = item.Clone();
            moving.m_stack = fits;
            // When AddItem reports failure, whatever it took off the clone's stack counts as
            // placed, and only that many units leave the source.
            int placed = onto.AddItem(moving) ? fits : fits - moving.m_stack;
            if (placed > 0)
            {
                lifted.RemoveItem(item, placed);
            }
            return placed;
        }

        private static void Stuck(ItemDrop.ItemData item, int shelf, bool full)
        {
            if (_stuck != null)
            {
                return; // The first is enough to send them back for.
            }
            // Both messages name the misc shelf too, because WhereInto falls back to the misc bins
            // for every other shelf.
            string name = Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name)
                : item.m_shared.m_name;
            _stuck = full
                ? "Не влезло: «" + name + "» — полка «" + Shelves.Name(shelf)
                  + "» и «Разное» полны"
                : "Некуда: «" + name + "» — нет сундуков «" + Shelves.Name(shelf)
                  + "» и «Разное»";
        }


        private static void SayMoved(Player player)
        {
            _movedSinceSaid += _moved;
            // Moves add up between messages; a message shows at most every 10 seconds and only
            // when something moved, and the first one is not held back.
            if (_movedSinceSaid == 0 || Time.time - _saidAt < SayMovedEvery)
            {
                return;
            }
            player.Message(MessageHud.MessageType.TopLeft,
                "Сортировка: разложено " + _movedSinceSaid);
            _saidAt = Time.time;
            _movedSinceSaid = 0;
        }

        private static void Tell(SortZone zone)
        {
            string line =
                "«" + _zoneTitle + "» (" + zone.Id + "): bins " + _bins
                + ", sources " + _sources + ", carts " + _carts
                + ", private " + _private + ", supply " + _supply
                + ", traps " + _traps + ", not ours " + _closed + ", open " + _busy;
            // The summary is logged only when it differs from the last one, so an unchanged zone
            // does not repeat every second.
            if (line == _told)
            {
                return;
            }
            _told = line;
            Plugin.Log.LogInfo("Sorting zone " + line + ".");
        }

        private sealed class ByPlace : IComparer<Found>
        {
            /// <summary>
            /// Orders by x, then z, then height.
            /// </summary>
            public int Compare(Found a, Found b)
            {
                int byX = a.At.x.CompareTo(b.At.x);
                if (byX != 0)
                {
                    return byX;
                }
                int byZ = a.At.z.CompareTo(b.At.z);
                return byZ != 0 ? byZ : a.At.y.CompareTo(b.At.y);
            }
        }
    }

    /// <summary>
    /// What Collect records about one marked chest: its shelf, horizontal position, slot count and
    /// units held per item name.
    /// </summary>
    internal sealed class Bin
    {
        internal int Shelf;
        internal float X;
        internal float Z;
        internal int Slots;

        internal readonly Dictionary<string, int> Holds =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Sum of all units in Holds, kept by Add, so HeldOther needs no loop.
        /// </summary>
        internal int Total;

        internal void Clear()
        {
            Holds.Clear();
            Total = 0;
        }

        internal void Add(string key, int units)
        {
            Holds.TryGetValue(key, out int had);
            Holds[key] = had + units;
            Total += units;
        }

        internal int Held(string key)
        {
            return Holds.TryGetValue(key, out int had) ? had : 0;
        }

        /// <summary>
        /// Units of every item other than key, used to prefer bins cluttered with less else.
        /// </summary>
        internal int HeldOther(string key)
        {
            return Total - Held(key);
        }
    }

    /// <summary>
    /// Total units of one item name across the zone, with the shelf and stack size used for
    /// planning.
    /// </summary>
    internal sealed class Load
    {
        internal string Key;
        internal int Shelf;
        internal int Units;
        internal int StackSize;
    }

    internal sealed class SortPlan
    {
        /// <summary>
        /// Number of stacks needed, rounded up: 120 units at 50 per stack gives 3. A stack size
        /// below 1 counts as 1, so it never divides by zero.
        /// </summary>
        internal static int SlotsFor(int units, int stackSize)
        {
            if (units <= 0)
            {
                return 0;
            }
            if (stackSize < 1)
            {
                stackSize = 1;
            }
            return (units + stackSize - 1) / stackSize;
        }

        internal void Make(IReadOnlyList<Bin> bins, IReadOnlyList<Load> loads,
            int ownChestSlots, float groupSpan)
        {
            // Every list held from the previous plan goes back to the pool first, so indices from
            // it are no longer valid after Make.
            Reset();
            if (bins == null)
            {
                return;
            }
            // The claimed flags grow to at least the bin count, doubling if that is larger, and
            // only the part in use is cleared.
            if (_claimed.Length < bins.Count)
            {
                _claimed = new bool[Math.Max(bins.Count, _claimed.Length * 2)];
            }
            Array.Clear(_claimed, 0, bins.Count);
            for (int i = 0; i < bins.Count; i++)
            {
                if (bins[i] == null)
                {
                    continue;
                }
                // _byShelf gets every bin index, grouped by the bin's shelf mark.
                if (!_byShelf.TryGetValue(bins[i].Shelf, out List<int> list))
                {
                    _byShelf[bins[i].Shelf] = list = Take();
                }
                list.Add(i);
            }
            _holding.Bins = bins;
            _gap.Bins = bins;
            _gap.Then = _holding;
            _prefer.Bins = bins;
            // Loads needing at least ownChestSlots stacks are given homes, the largest first with
            // ties broken by ordinal key, so bigger loads claim bins before smaller ones.
            if (ownChestSlots > 0 && loads != null)
            {
                foreach (Load load in loads)
                {
                    if (load != null && !string.IsNullOrEmpty(load.Key)
                        && SlotsFor(load.Units, load.StackSize) >= ownChestSlots)
                    {
                        _big.Add(load);
                    }
                }
                _big.Sort(_biggest);
                foreach (Load load in _big)
                {
                    GiveHome(bins, load, groupSpan);
                }
            }
            // Each shelf's shared list is the bins left unclaimed by homes, in index order.
            foreach (KeyValuePair<int, List<int>> row in _byShelf)
            {
                List<int> list = Take();
                foreach (int free in row.Value)
                {
                    if (!_claimed[free])
                    {
                        list.Add(free);
                    }
                }
                _mixed[row.Key] = list;
            }
            if (loads == null)
            {
                return;
            }
            // Where a shelf has two or more shared bins, each item gets its own copy ranked by how
            // much of it each bin holds already, once per key.
            foreach (Load load in loads)
            {
                if (load != null && !string.IsNullOrEmpty(load.Key)
                    && _mixed.TryGetValue(load.Shelf, out List<int> where)
                    && where.Count >= 2 && !_preferred.ContainsKey(load.Key))
                {
                    List<int> ranked = Take();
                    ranked.AddRange(where);
                    _prefer.Key = load.Key;
                    ranked.Sort(_prefer);
                    _preferred[load.Key] = ranked;
                }
            }
        }

        private void GiveHome(IReadOnlyList<Bin> bins, Load load, float groupSpan)
        {
            // The free bins are the unclaimed bins on the load's shelf.
            if (!_byShelf.TryGetValue(load.Shelf, out List<int> indexes))
            {
                return;
            }
            _free.Clear();
            foreach (int index in indexes)
            {
                if (!_claimed[index])
                {
                    _free.Add(index);
                }
            }
            // At least one free bin on the shelf is always kept shared; with fewer than two free
            // there is no home, and with 3 free at most 2 are taken.
            int cap = _free.Count - 1;
            if (cap < 1)
            {
                return;
            }
            // The group holding the most of the item is used, and the bins in it are ranked by
            // HoldingOrder. The best one becomes the anchor, and the rest are ordered by distance
            // to it.
            List<int> around = groupSpan > 0f ? PickGroup(bins, groupSpan, load.Key) : _free;
            _holding.Key = load.Key;
            around.Sort(_holding);
            if (around.Count > 1)
            {
                _gap.Anchor = around[0];
                around.Sort(1, around.Count - 1, _gap);
            }
            // Bins are taken until their slots cover the stacks needed, always at least one. Six
            // stacks into 4-slot bins: the first leaves 2, the second leaves -2, so two bins.
            int left = SlotsFor(load.Units, load.StackSize);
            List<int> taken = null;
            foreach (int index in around)
            {
                int takenAlready = taken?.Count ?? 0;
                if (takenAlready >= cap)
                {
                    break;
                }
                if (takenAlready > 0 && left <= 0)
                {
                    break;
                }
                taken = taken ?? Take();
                taken.Add(index);
                _claimed[index] = true;
                left -= Math.Max(1, bins[index].Slots);
            }
            if (taken != null)
            {
                _homes[load.Key] = taken;
            }
        }

        private List<int> PickGroup(IReadOnlyList<Bin> bins, float span, string key)
        {
            // Groups is run over the free bins; the winner holds the most units of key, and on a
            // tie the group with more bins wins.
            Groups(bins, _free, span, _groups);
            List<int> chosen = null;
            int mostHeld = -1;
            foreach (List<int> group in _groups)
            {
                int held = 0;
                foreach (int index in group)
                {
                    held += bins[index].Held(key);
                }
                if (chosen == null || held > mostHeld || (held == mostHeld && group.Count > chosen.Count))
                {
                    chosen = group;
                    mostHeld = held;
                }
            }
            return chosen ?? _free;
        }

        /// <summary>
        /// Chains bins whose squared horizontal distance is at most span squared. With span 8, bins
        /// at x 0, 6 and 12 form one group through the middle bin, although 0 to 12 is farther than
        /// 8.
        /// </summary>
        internal void Groups(IReadOnlyList<Bin> bins, IList<int> of, float span, List<List<int>> into)
        {
            // Lists from an earlier call go back to the pool before into is refilled.
            Return(into);
            into.Clear();
            _left.Clear();
            _left.AddRange(of);
            float spanSquared = span * span;
            while (_left.Count > 0)
            {
                List<int> group = Take();
                group.Add(_left[0]);
                _left.RemoveAt(0);
                // The group grows while the loop runs, so members added later are checked against
                // what remains too.
                for (int i = 0; i < group.Count; i++)
                {
                    for (int l = _left.Count - 1; l >= 0; l--)
                    {
                        if (!(GroupGap(bins[group[i]], bins[_left[l]]) > spanSquared))
                        {
                            group.Add(_left[l]);
                            _left.RemoveAt(l);
                        }
                    }
                }
                // Each group's indices are sorted ascending, and groups start from the lowest
                // remaining index.
                group.Sort();
                into.Add(group);
            }
        }

        internal void WhereInto(string key, int shelf, List<int> into)
        {
            // The order is the order moves try: home bins, then the item's ranked shared bins or
            // the shelf's shared list, then the misc shelf's shared bins, each index listed once.
            into.Clear();
            if (key != null && _homes.TryGetValue(key, out List<int> home))
            {
                into.AddRange(home);
            }
            if (key != null && _preferred.TryGetValue(key, out List<int> favour))
            {
                into.AddRange(favour);
            }
            else if (_mixed.TryGetValue(shelf, out List<int> ranked))
            {
                into.AddRange(ranked);
            }
            if (shelf != Shelves.Misc && _mixed.TryGetValue(Shelves.Misc, out List<int> spare))
            {
                foreach (int index in spare)
                {
                    if (!into.Contains(index))
                    {
                        into.Add(index);
                    }
                }
            }
        }

        internal bool Belongs(string key, int shelf, int bin)
        {
            // An item with a home belongs only in its home; other candidates do not count.
            if (key != null && _homes.TryGetValue(key, out List<int> home))
            {
                return home.Contains(bin);
            }
            WhereInto(key, shelf, _scratch);
            return _scratch.Contains(bin);
        }

        /// <summary>
        /// These return the plan's own pooled lists, valid only until the next Make.
        /// </summary>
        internal IReadOnlyList<int> HomeOf(string key)
        {
            return key != null && _homes.TryGetValue(key, out List<int> home) ? home : null;
        }

        internal IReadOnlyList<int> SharedOf(int shelf)
        {
            return _mixed.TryGetValue(shelf, out List<int> list) ? list : null;
        }

        private void Reset()
        {
            Return(_homes.Values);
            Return(_mixed.Values);
            Return(_preferred.Values);
            Return(_byShelf.Values);
            Return(_groups);
            _homes.Clear();
            _mixed.Clear();
            _preferred.Clear();
            _byShelf.Clear();
            _groups.Clear();
            _big.Clear();
        }

        /// <summary>
        /// Lists are cleared as they return to the pool, so Take always hands out an empty list.
        /// </summary>
        private void Return(IEnumerable<List<int>> lists)
        {
            foreach (List<int> list in lists)
            {
                list.Clear();
                _spareLists.Push(list);
            }
        }

        private List<int> Take()
        {
            return _spareLists.Count > 0
                ? _spareLists.Pop()
                : new List<int>(8);
        }

        /// <summary>
        /// Squared distance on x and z only, so height is ignored and no square root is needed.
        /// </summary>
        private static float GroupGap(Bin a, Bin b)
        {
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Item name to bins reserved for it alone.
        /// </summary>
        private readonly Dictionary<string, List<int>> _homes =
            new Dictionary<string, List<int>>(StringComparer.Ordinal);
        /// <summary>
        /// Shelf to the bins on it that no home claimed.
        /// </summary>
        private readonly Dictionary<int, List<int>> _mixed =
            new Dictionary<int, List<int>>();
        /// <summary>
        /// Item name to its shelf's shared bins, ranked by how much of the item each holds.
        /// </summary>
        private readonly Dictionary<string, List<int>> _preferred =
            new Dictionary<string, List<int>>(StringComparer.Ordinal);
        /// <summary>
        /// Shelf to every bin index on it, claimed or not.
        /// </summary>
        private readonly Dictionary<int, List<int>> _byShelf =
            new Dictionary<int, List<int>>();
        private readonly Stack<List<int>> _spareLists =
            new Stack<List<int>>();
        private readonly List<List<int>> _groups =
            new List<List<int>>();
        private readonly List<Load> _big = new List<Load>();
        private readonly List<int> _free = new List<int>();
        private readonly List<int> _left = new List<int>();
        private readonly List<int> _scratch = new List<int>();
        /// <summary>
        /// Indexed by bin; set once a home takes the bin.
        /// </summary>
        private bool[] _claimed = new bool[64];
        private readonly HoldingOrder _holding = new HoldingOrder();
        private readonly GapOrder _gap = new GapOrder();
        private readonly PreferOrder _prefer = new PreferOrder();
        private readonly BiggestFirst _biggest = new BiggestFirst();

        /// <summary>
        /// Bins with more of Key come first, then bins with less of anything else, then the lower
        /// index.
        /// </summary>
        private sealed class HoldingOrder : IComparer<int>
        {
            internal IReadOnlyList<Bin> Bins;
            internal string Key;

            public int Compare(int a, int b)
            {
                int byAmount = Bins[b].Held(Key).CompareTo(Bins[a].Held(Key));
                if (byAmount != 0)
                {
                    return byAmount;
                }
                int byRest = Bins[a].HeldOther(Key).CompareTo(Bins[b].HeldOther(Key));
                return byRest != 0 ? byRest : a.CompareTo(b);
            }
        }

        /// <summary>
        /// Bins nearer the anchor come first, with HoldingOrder breaking ties.
        /// </summary>
        private sealed class GapOrder : IComparer<int>
        {
            internal IReadOnlyList<Bin> Bins;
            internal HoldingOrder Then;
            internal int Anchor;

            public int Compare(int a, int b)
            {
                int byGap = GroupGap(Bins[Anchor], Bins[a]).CompareTo(GroupGap(Bins[Anchor], Bins[b]));
                return byGap != 0 ? byGap : Then.Compare(a, b);
            }
        }

        /// <summary>
        /// Bins with more of Key come first, then the lower index.
        /// </summary>
        private sealed class PreferOrder : IComparer<int>
        {
            internal IReadOnlyList<Bin> Bins;
            internal string Key;

            public int Compare(int a, int b)
            {
                int byAmount = Bins[b].Held(Key).CompareTo(Bins[a].Held(Key));
                return byAmount != 0 ? byAmount : a.CompareTo(b);
            }
        }

        /// <summary>
        /// Loads needing more stacks come first; ties are broken by ordinal key, so the order is
        /// the same every pass.
        /// </summary>
        private sealed class BiggestFirst : IComparer<Load>
        {
            public int Compare(Load a, Load b)
            {
                int bySlots = SlotsFor(b.Units, b.StackSize).CompareTo(SlotsFor(a.Units, a.StackSize));
                return bySlots != 0 ? bySlots : string.CompareOrdinal(a.Key, b.Key);
            }
        }
    }
}
