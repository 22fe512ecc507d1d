/*
 * Runs a pass about once a second that links smelters, cooking stations, fires, beehives and
 * fermenting barrels to nearby chests marked for supply or collecting. Each pass rebuilds
 * everything. It notes the marked chests within 400 m of the local player along with their circle
 * or square zones, lists the stations this client owns inside a zone, and indexes the free supply
 * chests by the drops they hold. The shared Filling object then feeds stations one item at a time
 * through Take and stores output through PutAway, while hives, barrels and hungry tames are
 * handled here directly. Counters gathered along the way feed the status strings and a log line,
 * plus a summary at most once a minute.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Briledex.Core.Sorting;
using Briledex.Players.Building;
using UnityEngine;

namespace Briledex.Players.Sorting;

/// <summary>Kilns, smelters, cooking stations, fires, beehives and barrels that stand near chests marked
/// for supply or collecting: they are fed from the supply chests and emptied into the collect chests.
/// Stations run by another player's game are left to it. Hungry tames by the supply chests are fed.</summary>
internal static class StationChests
{
    /// <summary>
    /// Zone radius in metres. Reach clamps any configured value into MinReach..MaxReach, so 100
    /// reads as 64 and 3 reads as 8.
    /// </summary>
    internal const int DefaultReach = 24;
    internal const int MinReach = 8;
    internal const int MaxReach = 64;
    /// <summary>
    /// Seconds between passes, measured against _passedAt.
    /// </summary>
    const float Every = 1f;
    /// <summary>
    /// Seconds between the minute summaries written by Tell. Because _saidAt starts at 0, the first
    /// summary can only come once Time.time passes 60.
    /// </summary>
    const float SayEvery = 60f;

    /// <summary>How far around the character pieces are walked for chests and stations.</summary>
    const float Loaded = 400f;

    /// <summary>
    /// Passed unchanged to Run.Begin at the start of every pass.
    /// </summary>
    const int StationKinds = 63;

    /// <summary>
    /// These entries stay null until Bind runs. Until then every property below falls back to its
    /// default and every setter does nothing.
    /// </summary>
    static BepInEx.Configuration.ConfigEntry<bool> _fill;
    static BepInEx.Configuration.ConfigEntry<bool> _collect;
    static BepInEx.Configuration.ConfigEntry<bool> _square;
    static BepInEx.Configuration.ConfigEntry<int> _reach;
    static BepInEx.Configuration.ConfigEntry<int> _coalKeep;

    /// <summary>
    /// Time.time of the last pass and of the last minute summary.
    /// </summary>
    static float _passedAt;
    static float _saidAt;
    /// <summary>
    /// The last status line logged, so an unchanged line is not written again every second.
    /// </summary>
    static string _told;
    /// <summary>
    /// Chest counts from Note. A held supply chest is counted in _held instead of _supplies, and a
    /// chest with both marks is counted as supply and as collect.
    /// </summary>
    static int _supplies, _collects, _held, _others;
    /// <summary>
    /// Per-pass station counts, zeroed in Forget: hives and barrels seen, kilns and cooking
    /// stations left unfed for lack of a collect chest, hive levels and barrels whose output found
    /// no room, and barrels without cover.
    /// </summary>
    static int _hives, _barrels, _kilnsNowhere, _cookingNowhere, _honeyWaiting, _readyWaiting,
        _roofless;
    /// <summary>
    /// Counts from FeedCreatures: tames in a free supply zone, the hungry ones, those with food
    /// already lying near, and those no supply chest could feed.
    /// </summary>
    static int _tames, _hungry, _served, _nothing;

    // What the line says, counted from 0 once the log line uses them: over a minute for the line.
    static int _honeySinceSaid, _tappedSinceSaid, _basesSinceSaid, _portionsSinceSaid;

    /// <summary>
    /// Creates the five entries in one section. The properties and setters below only take effect
    /// through these entries once this has run.
    /// </summary>
    internal static void Bind(BepInEx.Configuration.ConfigFile config)
    {
        _fill = config.Bind("Зона станций", "Наполнение", true,
            "Станции вне зон сортировки берут из сундуков подачи. Меняется в игре: «Зона станций».");
        _collect = config.Bind("Зона станций", "Сбор", true,
            "Что станции вне зон сделали и приготовили — в сундуки сбора.");
        _reach = config.Bind("Зона станций", "Радиус", DefaultReach,
            "На сколько метров вокруг сундука подачи или сбора его видят станции, от " + MinReach + " до " + MaxReach + ".");
        _square = config.Bind("Зона станций", "Квадрат", false,
            "Зона сундука — квадрат, повёрнутый, как стоит сундук; false — круг.");
        _coalKeep = config.Bind("Зона станций", "Угля на складе", FillKinds.DefaultCoal,
            "Угольные печи получают дрова, пока в сундуках сбора угля меньше; 0 — без предела.");
    }
    /// <summary>
    /// An unbound switch reads as on, so filling and collecting both work before Bind.
    /// </summary>
    internal static bool Fills { get => _fill == null || _fill.Value; }
    internal static bool Collects { get => _collect == null || _collect.Value; }
    /// <summary>
    /// Clamped on every read, since the config file can hold any integer.
    /// </summary>
    internal static int Reach => Mathf.Clamp(_reach?.Value ?? DefaultReach, MinReach, MaxReach);
    internal static bool Square => _square != null && _square.Value;

    /// <summary>
    /// A target of 0 turns the coal counting in Pass off.
    /// </summary>
    internal static int CoalKeep => FillKinds.ClampCoal(_coalKeep?.Value ?? FillKinds.DefaultCoal);

    internal static void SetFill(bool on) { if (_fill != null) _fill.Value = on; }
    internal static void SetCollect(bool on) { if (_collect != null) _collect.Value = on; }

    /// <summary>
    /// Clamped before storing, so the setter never writes a value outside 8..64.
    /// </summary>
    internal static void SetReach(int metres)
    { if (_reach != null) _reach.Value = Mathf.Clamp(metres, MinReach, MaxReach); }

    internal static void SetSquare(bool square) { if (_square != null) _square.Value = square; }
    internal static void SetCoalKeep(int coal) { if (_coalKeep != null) _coalKeep.Value = FillKinds.ClampCoal(coal); }

    /// <summary>Every chest this work sees, with its roles.</summary>
    internal static IReadOnlyList<Assigned> Found => Chests;

    /// <summary>
    /// Buffers reused on every pass: Pieces holds the 400 m walk, and Near holds the smaller search
    /// in PutMade.
    /// </summary>
    readonly static List<Piece> Pieces = new(1024);
    readonly static List<Piece> Near = new(256);
    readonly static List<Assigned> Chests = new();
    /// <summary>
    /// Pool of Assigned objects; Forget refills it and Note draws from it.
    /// </summary>
    readonly static Stack<Assigned> SpareChests = new();
    readonly static List<Station> Stations = new();
    /// <summary>Free supply chests, indexed by the name of each drop they hold, rebuilt each pass.</summary>
    readonly static Dictionary<string, List<Assigned>> Holders = new(StringComparer.Ordinal);
    /// <summary>
    /// Pool of holder lists, so Index reuses them when it rebuilds Holders.
    /// </summary>
    readonly static Stack<List<Assigned>> SpareLists = new();
    /// <summary>
    /// Shared by PutAway and PutMade: the collect chests covering one point, sorted nearest first.
    /// </summary>
    readonly static List<Container> Reaching = new();
    /// <summary>
    /// PutMade builds each candidate chest's zone here instead of reading Chests, so it works from
    /// the pieces around the smelter alone.
    /// </summary>
    readonly static SortZone Scratch = new();
    /// <summary>
    /// Wires the filling engine to this class. It takes single items through Take, dropping the
    /// cheated flag, and stores output through PutAway with whole and cheated both false.
    /// </summary>
    readonly static Filling Run = new()
    {
        Take = (name, at) => Take(name, at, out _),
        PutAway = (prefab, amount, at) => PutAway(prefab, amount, at, false, false),
    };
    readonly static List<ItemDrop> Foods = new();
    /// <summary>
    /// Prefab names of foods no supply chest could provide. The set is sorted, so Tames lists them
    /// in ordinal order.
    /// </summary>
    readonly static SortedSet<string> Wanted = new(StringComparer.Ordinal);
    /// <summary>
    /// Type-and-message keys of exceptions already logged, so a failure that repeats every second
    /// is logged only once.
    /// </summary>
    readonly static HashSet<string> Troubles = new();
    /// <summary>
    /// The reason nothing ran, shown by the status methods. It is null when the last pass did its
    /// work.
    /// </summary>
    static string _why = "Ещё не смотрели";

    /// <summary>One chest with its roles, re-read each pass, and its sort area as Core's value type.</summary>
    internal sealed class Assigned
    {
        internal Container Chest;
        internal float Y;
        /// <summary>
        /// Held is set only on supply chests. A held chest is skipped by Reached and Index, and so
        /// by Take, but it is still counted.
        /// </summary>
        internal bool Supply, Collect, Held;
        /// <summary>
        /// The zone is centred on the chest. For a square, the angle is the chest's yaw with its
        /// sign flipped.
        /// </summary>
        internal readonly SortZone Area = new();
    }

    /// <summary>
    /// A station that some zone reaches and this client owns. Supplied means a free supply zone
    /// covers it; Collected means a collect zone does.
    /// </summary>
    struct Station
    {
        internal ChestParts.Parts Parts;
        internal Vector3 At;
        internal ZNetView View;
        internal bool Supplied, Collected;
    }

    /// <summary>
    /// Throttled to one pass per Every seconds, and only on frames where FrameTurn.Take grants a
    /// turn. _passedAt moves only when a pass actually starts, so a refused frame tries again on
    /// the next frame.
    /// </summary>
    internal static void Tick()
    {
        if (Time.time - _passedAt < Every || !FrameTurn.Take()) return;
        _passedAt = Time.time;
        long began = FrameTurn.Started();
        try { Pass(); }
        catch (Exception ex)
        {
            // The key holds no stack trace, so the same type and message from any place is logged
            // only once.
            string key = ex.GetType().Name + ": " + ex.Message;
            if (Troubles.Add(key)) Plugin.Log.LogError("Station chests stumbled and went on: " + ex);
        }
        // Reached after success or after a caught failure alike, so the turn is handed back with
        // its start time either way.
        FrameTurn.Done("«Зона станций»", began);
    }

    static void Pass()
    {
        // Everything from the previous pass is dropped first. Chests, stations and counters are
        // rebuilt from the world each time.
        Forget();
        Run.Begin(StationKinds, CoalKeep);
        Player player = Player.m_localPlayer;
        // Without a local player the pass stops before Walk and Tell, so no log line is written.
        if (player == null) { _why = "Работает, когда ты в мире"; return; }
        Walk(player.transform.position);
        // _why is left null only when a switch is on and at least one marked chest was found.
        // Otherwise Tell logs the reason and the pass ends.
        _why = !Fills && !Collects ? "Выключено: включи «Наполнение» или «Сбор» ниже"
            : Chests.Count == 0 ? "Сундуков подачи и сбора рядом нет: назначь их плитками выше" : null;
        if (_why != null) { Tell(); return; }
        Index();
        // Coal stock and coal still in kilns are added to Run only when a positive target is set.
        if (Run.CoalKeep > 0) CountCoal();
        // Every station gets two sweeps, and the sweep number goes to Run.Feed. The counters below
        // rise only on sweep 0, so a station is counted once.
        for (int sweep = 0; sweep < 2; sweep++)
        foreach (Station station in Stations)
        {
            ChestParts.Parts parts = station.Parts;
            // Barrels and hives have their own steps below, so a station with no smelter, cooking
            // station or fire is skipped here.
            if (parts.Smelter == null && parts.Cooking == null && parts.Fire == null) continue;
            // A coal kiln with a target but no collect chest could not have its coal stored or
            // counted, so it is not fed. With a target of 0 it is fed as usual.
            bool coal = parts.Smelter != null && Filling.MakesCoal(parts.Smelter)
                && Run.CoalKeep > 0 && !station.Collected;
            // A cooking station is fed only when collecting is on and a collect chest reaches it;
            // NoRoom explains that cooked food would otherwise burn.
            bool cooking = parts.Cooking != null && (!Collects || !station.Collected);
            if (sweep == 0 && coal && Fills && station.Supplied) _kilnsNowhere++;
            if (sweep == 0 && cooking && Fills && station.Supplied) _cookingNowhere++;
            // A kiln or cooking station with nowhere to put what it makes is given nothing.
            Run.Feeds = Fills && station.Supplied && !coal && !cooking;
            // Clearing is decided apart from feeding, so a station reached only by a collect chest
            // is emptied but never fed.
            Run.Clears = Collects && station.Collected;
            Run.Feed(parts, sweep);
        }
        // Hives, barrels and tames come after the stations. Tames are fed only while filling is
        // on.
        TakeHoney();
        TendBarrels();
        if (Fills) FeedCreatures();
        Tell();
    }

    /// <summary>
    /// Pooled chests lose their Chest reference, so a stale Assigned kept from Found points at
    /// nothing. The per-minute counters are not reset here; Tell zeroes them.
    /// </summary>
    static void Forget()
    {
        foreach (Assigned held in Chests) { held.Chest = null; SpareChests.Push(held); }
        Chests.Clear();
        Stations.Clear();
        _kilnsNowhere = _cookingNowhere = _barrels = _hives = _others = _held = _collects = _supplies = 0;
        _roofless = _readyWaiting = _honeyWaiting = 0;
        _nothing = _served = _hungry = _tames = 0;
        Wanted.Clear();
    }

    /// <summary>
    /// Walks the same pieces twice. Chests come first, because a station is kept only when a zone
    /// from the complete chest list covers it. Stations held by ZoneBook, those without a network
    /// view, and those owned by another client are dropped; the last kind is counted in _others.
    /// </summary>
    static void Walk(Vector3 at)
    {
        Pieces.Clear();
        Piece.GetAllPiecesInRadius(at, Loaded, Pieces);
        int reach = Reach; bool square = Square;
        foreach (Piece piece in Pieces)
        {
            // A destroyed piece compares equal to null and is skipped.
            Container chest = piece != null ? ChestParts.Of(piece) : null;
            if (chest != null) Note(chest, reach, square);
        }
        if (Chests.Count == 0) return;
        foreach (Piece piece in Pieces)
        {
            if (piece == null) continue;
            ChestParts.Parts parts = ChestParts.StationsOf(piece);
            if (parts == null) continue;
            if (parts.Smelter == null && parts.Cooking == null && parts.Fire == null
                && parts.Barrel == null && parts.Hive == null) continue;
            Vector3 where = piece.transform.position;
            // Supplied looks only at non-held supply chests, so a station reached only by a held
            // chest counts as collected only, or is skipped.
            bool supplied = Reached(where, true), collected = Reached(where, false);
            if (!supplied && !collected) continue;
            if (ZoneBook.Holding(where) != null) continue;
            ZNetView view = ZoneFill.ViewOf(piece);
            if (view == null) continue;
            // Only the owning client changes a station's state here.
            if (!view.IsOwner()) { _others++; continue; }
            Stations.Add(new() { Parts = parts, At = where, View = view, Supplied = supplied, Collected = collected });
        }
    }

    /// <summary>
    /// Ignores chests without a valid network view or without either mark. The Assigned object
    /// comes from the pool when one is spare.
    /// </summary>
    static void Note(Container chest, int reach, bool square)
    {
        ZNetView view = Stock.ViewOf(chest);
        if (view == null || !view.IsValid()) return;
        bool supply = ChestMarks.IsSupply(view), collect = ChestMarks.IsCollect(view);
        if (!supply && !collect) return;
        Assigned it = SpareChests.Count > 0 ? SpareChests.Pop() : new();
        Vector3 at = chest.transform.position;
        it.Chest = chest;
        it.Y = at.y;
        it.Supply = supply;
        it.Collect = collect;
        it.Held = supply && ChestMarks.IsHeld(view);
        // The radius is Reach as read once in Walk, so a changed setting takes effect from the
        // next pass.
        it.Area.X = at.x; it.Area.Z = at.z; it.Area.Radius = reach;
        it.Area.Square = square;
        // The square turns with the chest, using its yaw with the sign flipped; a circle needs no
        // angle.
        it.Area.Angle = square ? -chest.transform.eulerAngles.y : 0f;
        Chests.Add(it);
        if (it.Held) _held++;
        else if (supply) _supplies++;
        if (collect) _collects++;
    }

    /// <summary>Whether a chest of the role has the point in its zone; a supply chest held out of filling
    /// does not count as a supply chest.</summary>
    static bool Reached(Vector3 at, bool supply)
    {
        // A linear scan that stops at the first zone holding the point. With no chest of the role,
        // it returns false.
        foreach (Assigned chest in Chests)
        {
            if (chest.Chest == null) continue;
            if (supply ? !chest.Supply || chest.Held : !chest.Collect) continue;
            if (chest.Area.Inside(at.x, at.z)) return true;
        }
        return false;
    }

    /// <summary>
    /// Rebuilds Holders. Old lists are cleared and pooled, then each free supply chest is filed
    /// under the name of every drop it holds.
    /// </summary>
    static void Index()
    {
        foreach (List<Assigned> spare in Holders.Values)
        {
            spare.Clear(); SpareLists.Push(spare);
        }
        Holders.Clear();
        foreach (Assigned chest in Chests)
        {
            if (chest.Chest == null || !chest.Supply || chest.Held) continue;
            foreach (ItemDrop.ItemData item in chest.Chest.GetInventory().GetAllItems())
            {
                if (item?.m_dropPrefab == null) continue;
                string name = ZoneSupply.NameOf(item.m_dropPrefab);
                if (!Holders.TryGetValue(name, out List<Assigned> holders))
                {
                    holders = SpareLists.Count > 0 ? SpareLists.Pop() : new();
                    Holders[name] = holders;
                }
                // All of a chest's items are read before the next chest, so if the chest is
                // already listed under this name it is the last entry. Two stacks of one drop in
                // one chest therefore add the chest once.
                if (holders.Count == 0 || holders[holders.Count - 1] != chest) holders.Add(chest);
            }
        }
    }

    /// <summary>Coal already in the collect chests, and coal still to come out of the kilns that a collect
    /// chest reaches.</summary>
    static void CountCoal()
    {
        // Every collect chest counts toward the stock, not only those near a kiln.
        foreach (Assigned chest in Chests)
        {
            if (chest.Chest == null || !chest.Collect) continue;
            foreach (ItemDrop.ItemData item in chest.Chest.GetInventory().GetAllItems())
            {
                if (item?.m_dropPrefab != null && ZoneSupply.NameOf(item.m_dropPrefab) == "Coal")
                    Run.CoalStock += item.m_stack;
            }
        }
        foreach (Station station in Stations)
        {
            Smelter smelter = station.Parts.Smelter;
            if (smelter == null || !station.Collected || !Filling.MakesCoal(smelter)) continue;
            ZDO zdo = station.View.GetZDO();
            // Coal still to come from a kiln is its queued count plus its spawn amount, both read
            // from the station's ZDO.
            Run.CoalComing += zdo.GetInt(ZDOVars.s_queued) + zdo.GetInt(ZDOVars.s_spawnAmount);
        }
    }

    // A chest someone has open, or one on a cart being pulled, is neither taken from nor filled.
    static bool Busy(Container chest)
    {
        return chest.IsInUse()
            || chest.m_wagon != null && chest.m_wagon.InUse();
    }

    /// <summary>One item of the prefab out of the nearest free supply chest in the station's zone, the
    /// chest's ownership claimed first; false when there is none, and <paramref name="cheated"/> tells whether
    /// the item was marked as cheated.</summary>
    static bool Take(string name, Vector3 at, out bool cheated)
    {
        // cheated stays false on every path that returns false.
        cheated = false;
        if (!Holders.TryGetValue(name, out List<Assigned> holders)) return false;
        Assigned pick = null;
        ItemDrop.ItemData item = null;
        float best = float.MaxValue;
        // Walks backward so RemoveAt does not skip an entry. A chest qualifies only if its zone
        // holds the point and it is not busy; the nearest by squared distance wins. The inventory
        // is read only for a chest nearer than the best so far, and one that no longer holds the
        // item leaves the index for the rest of the pass.
        for (int i = holders.Count - 1; i >= 0; i--)
        {
            Assigned chest = holders[i];
            if (chest.Chest == null)
            {
                // Gone: dropped from the index.
                holders.RemoveAt(i);
                continue;
            }
            if (!chest.Area.Inside(at.x, at.z) || Busy(chest.Chest)) continue;
            float from = (chest.Chest.transform.position - at).sqrMagnitude;
            // Example: chests 5 m and 3 m away, scanned in that order. The 5 m chest sets best to
            // 25; the 3 m chest gives 9, below 25, and replaces it.
            if (from >= best) continue;
            ItemDrop.ItemData holds = ItemIn(chest.Chest, name);
            if (holds == null) { holders.RemoveAt(i); continue; }
            pick = chest; item = holds; best = from;
        }
        if (pick == null) return false;
        ZNetView view = Stock.ViewOf(pick.Chest);
        if (view == null || !view.IsValid()) return false;
        // Ownership of the chest is claimed before the item is removed.
        view.ClaimOwnership();
        // The flag is read before RemoveItem and reported only if the removal succeeds.
        bool withCheats = item.m_cheated;
        if (!pick.Chest.GetInventory().RemoveItem(item, 1)) return false;
        cheated = withCheats;
        return true;
    }

    /// <summary>How much of the prefab the free supply chests whose zone holds the point have in total.</summary>
    static int InReach(string name, Vector3 at)
    {
        // Sums every matching stack in each covering holder that is not busy. Feed uses the total
        // to rank foods.
        if (!Holders.TryGetValue(name, out List<Assigned> holders)) return 0;
        int have = 0;
        foreach (Assigned chest in holders)
        {
            if (chest.Chest == null || !chest.Area.Inside(at.x, at.z) || Busy(chest.Chest)) continue;
            foreach (ItemDrop.ItemData item in chest.Chest.GetInventory().GetAllItems())
                if (item?.m_dropPrefab != null && ZoneSupply.NameOf(item.m_dropPrefab) == name) have += item.m_stack;
        }
        return have;
    }

    /// <summary>
    /// Returns the first stack whose prefab name matches, or null.
    /// </summary>
    static ItemDrop.ItemData ItemIn(Container chest, string name)
    {
        foreach (ItemDrop.ItemData held in chest.GetInventory().GetAllItems())
            if (held?.m_dropPrefab != null && ZoneSupply.NameOf(held.m_dropPrefab) == name) return held;
        return null;
    }

    /// <summary>Puts the amount into the free collect chests whose zone holds the point, nearest first;
    /// returns how many went in.</summary>
    static int PutAway(GameObject prefab, int amount, Vector3 at, bool whole, bool cheated)
    {
        // Chooses collect chests from the zones noted this pass. Returns 0 without calling
        // ZoneSupply when no zone covers the point.
        Reaching.Clear();
        foreach (Assigned chest in Chests)
        {
            if (chest.Chest != null && chest.Collect && chest.Area.Inside(at.x, at.z) && !Busy(chest.Chest))
                Reaching.Add(chest.Chest);
        }
        if (Reaching.Count == 0) return 0;
        SortByDistance(at);
        // whole and cheated are passed straight through to ZoneSupply.PutInto along with the
        // sorted chests.
        return ZoneSupply.PutInto(Reaching, prefab, amount, whole, cheated);
    }

    static void SortByDistance(Vector3 at)
    {
        // Orders Reaching by squared distance to the point, nearest first; lists of zero or one
        // chest are left as they are.
        if (Reaching.Count <= 1) return;
        Reaching.Sort((a, b) =>
        {
            Vector3 ax = a.transform.position - at; float from = ax.sqrMagnitude;
            Vector3 bx = b.transform.position - at;
            return from.CompareTo(bx.sqrMagnitude);
        });
    }

    /// <summary>What a smelter has made, put into the free collect chests whose zone reaches it, nearest first;
    /// -1 when collecting is off or no collect chest reaches it, otherwise how many went in.</summary>
    internal static int PutMade(Smelter smelter, GameObject made, int stack)
    {
        // Searches the pieces around the smelter instead of the pass's chest list, and checks the
        // collect mark itself.
        if (!Collects) return -1;
        Vector3 at = smelter.transform.position;
        int reach = Reach; bool square = Square;
        Near.Clear();
        // For reach 24, a circle searches sqrt(24² + 1024) = sqrt(1600) = 40 m. A square uses 24 ×
        // 1.415 ≈ 33.96, which gives about 46.7 m, widening the search for zones turned
        // corner-first.
        float corner = square ? reach * 1.415f : reach;
        Piece.GetAllPiecesInRadius(at, Mathf.Sqrt(corner * corner + 1024f), Near);
        Reaching.Clear();
        foreach (Piece piece in Near)
        {
            Container chest = piece != null ? ChestParts.Of(piece) : null;
            // A chest reached through several pieces is added once. Busy chests and those without
            // the collect mark are skipped.
            if (chest == null || Busy(chest) || Reaching.Contains(chest)
                || !ChestMarks.IsCollect(Stock.ViewOf(chest))) continue;
            Vector3 where = chest.transform.position;
            Scratch.X = where.x; Scratch.Z = where.z; Scratch.Radius = reach; Scratch.Square = square;
            Scratch.Angle = square ? -chest.transform.eulerAngles.y : 0f;
            if (Scratch.Inside(at.x, at.z)) Reaching.Add(chest);
        }
        if (Reaching.Count == 0) return -1;
        SortByDistance(at);
        int put = ZoneSupply.PutInto(Reaching, made, stack, false, false);
        // The stored part and the remainder go to Run separately. With 10 made and 7 put, it calls
        // NoteMade(7, true), then NoteMade(3, false).
        if (put > 0) Run.NoteMade(put, true);
        if (put < stack) Run.NoteMade(stack - put, false);
        return put;
    }

    /// <summary>
    /// Counts every hive a collect chest reaches even with collecting off, so the status can report
    /// waiting honey. Honey goes in as one whole put. The hive is emptied only when all of it fits;
    /// otherwise the hive's level is added to _honeyWaiting.
    /// </summary>
    static void TakeHoney()
    {
        foreach (Station station in Stations)
        {
            Beehive hive = station.Parts.Hive;
            if (hive == null || !station.Collected) continue;
            _hives++;
            if (!Collects) continue;
            ZDO zdo = station.View.GetZDO();
            int level = zdo.GetInt(ZDOVars.s_level);
            int honey = ZoneHives.HoneyOf(hive, level);
            if (honey > 0)
            {
                if (PutAway(hive.m_honeyItem.gameObject, honey, station.At, true, false) < honey)
                    _honeyWaiting += level;
                else { ZoneHives.Emptied(hive, station.View, zdo); _honeySinceSaid += honey; }
            }
        }
    }

    static void TendBarrels()
    {
        // Network time is used to judge readiness; without a ZNet instance, DateTime.MinValue is
        // passed instead.
        DateTime now = ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.MinValue;
        foreach (Station station in Stations)
        {
            Fermenter barrel = station.Parts.Barrel;
            if (barrel == null) continue;
            _barrels++;
            ZDO zdo = station.View.GetZDO();
            int content = zdo.GetInt(ZDOVars.s_content);
            // A barrel with content is handled first. Unknown or unready content ends its turn.
            // Ready mead is stored whole and the barrel emptied, or the mead stays and is counted
            // as waiting.
            if (content != 0)
            {
                ZoneMeads.Mead mead = ZoneMeads.In(barrel, content);
                if (mead == null || !ZoneMeads.Ready(barrel, zdo, now)) continue;
                if (!Collects || !station.Collected
                    || PutAway(mead.DrinkPrefab, mead.PerBarrel, station.At, true,
                        ZoneMeads.Cheated(zdo)) < mead.PerBarrel)
                { _readyWaiting++; continue; }
                ZoneMeads.Emptied(barrel, station.View, zdo);
                _tappedSinceSaid++;
            }
            // Only an empty or just-tapped barrel gets here. It gets a base only when filling is
            // on, a free supply zone covers it, and ZoneMeads reports it covered.
            if (!Fills || !station.Supplied) continue;
            if (!ZoneMeads.Covered(barrel)) { _roofless++; continue; }
            // Meads are tried in ZoneMeads.All order. The first one the barrel accepts whose base
            // can be taken goes in, so at most one base per barrel per pass.
            foreach (ZoneMeads.Mead mead in ZoneMeads.All)
                if (ZoneMeads.Accepts(barrel, mead) && Take(mead.Base, station.At, out bool cheated))
                {
                    ZoneMeads.PutBase(station.View, mead, cheated);
                    _basesSinceSaid++;
                    break;
                }
        }
    }

    /// <summary>Hungry tames by the supply chests get one of the foods they eat laid down from those chests;
    /// one with food already lying by it is left alone.</summary>
    static void FeedCreatures()
    {
        // Considers each character this client owns that is alive, inside a free supply zone,
        // outside a ZoneBook hold, tame, and listing foods it eats.
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character.IsDead() || !character.IsOwner()) continue;
            Vector3 at = character.transform.position;
            if (!Reached(at, true)) continue;
            if (ZoneBook.Holding(at) != null) continue;
            Tameable tame = character.GetComponent<Tameable>();
            MonsterAI ai = character.GetComponent<MonsterAI>();
            if (tame == null || ai == null || ai.m_consumeItems == null || ai.m_consumeItems.Count == 0) continue;
            _tames++;
            if (!tame.IsHungry()) continue;
            _hungry++;
            // Food already on the ground near it counts as served and nothing more is dropped, so
            // portions do not pile up.
            if (ZoneTames.FoodLies(ai, at)) { _served++; continue; }
            if (Feed(ai, at)) _portionsSinceSaid++;
            else
            {
                _nothing++;
                // When nothing could be taken, every food the tame eats is recorded as wanted for
                // the Tames status.
                foreach (ItemDrop item in ai.m_consumeItems)
                    if (item != null) Wanted.Add(ZoneSupply.NameOf(item.gameObject));
            }
        }
    }

    /// <summary>One portion on the ground per pass, of the food with the most in the supply chests.</summary>
    static bool Feed(MonsterAI ai, Vector3 at)
    {
        // Keeps each food once if covering supply chests hold any, sorts them by total held, most
        // first, and drops the first one Take yields. Example: food A with 12 in reach and B with
        // 30; B is tried first, and A only if taking B fails.
        Foods.Clear();
        foreach (ItemDrop item in ai.m_consumeItems)
            if (item != null && !Foods.Contains(item) && InReach(ZoneSupply.NameOf(item.gameObject), at) > 0) Foods.Add(item);
        if (Foods.Count > 1) Foods.Sort((a, b) => InReach(ZoneSupply.NameOf(b.gameObject), at)
            .CompareTo(InReach(ZoneSupply.NameOf(a.gameObject), at)));
        foreach (ItemDrop food in Foods)
        {
            // If Take fails, the next food is tried.
            if (!Take(ZoneSupply.NameOf(food.gameObject), at, out bool cheated)) continue;
            ZoneTames.Drop(food.gameObject, at, cheated);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the reason when nothing ran. Otherwise it gives chest counts, mentioning held supply
    /// chests only when there are some.
    /// </summary>
    internal static string Now()
    {
        return _why ?? ("Сундуков подачи " + _supplies + ", сбора " + _collects
            + (_held > 0 ? "; ещё " + _held + " подачи «не для наполнения» — из них не берётся" : ""));
    }

    /// <summary>
    /// Empty while _why is set. Otherwise it gives Run's station counts with hives and barrels
    /// joined on by commas, then lines for other clients' stations and recent activity.
    /// </summary>
    internal static string AtChests()
    {
        if (_why != null) return "";
        string found = Run.Found();
        if (_hives > 0) found += (found.Length > 0 ? ", " : "") + "ульев " + _hives;
        if (_barrels > 0) found += (found.Length > 0 ? ", " : "") + "бочек " + _barrels;
        string text = found.Length > 0 ? found
            : "Станций в зоне сундуков нет: поставь сундук ближе или увеличь зону";
        if (_others > 0) text += "\nСтанций у сундуков, которые ведёт игра другого игрока: " + _others + " — их наполняет она";
        if (Run.Given + Run.Taken > 0)
            text += "\nЗа последнюю секунду: положено " + Run.Given + (Run.Taken > 0 ? ", снято готового " + Run.Taken : "");
        if (Run.HasWays)
            text += "\nЗа эту минуту положено: " + Run.Ways(true);
        if (Run.MadeSinceSaid > 0)
            text += "\nИз печей и плавилен убрано в сундуки сбора: " + Run.MadeSinceSaid + " за эту минуту";
        return text;
    }

    /// <summary>
    /// Shown only when Run saw kilns. With a target it gives stock, incoming coal and whether kilns
    /// wait; with a target of 0 it says there is no limit.
    /// </summary>
    internal static string Coal()
    {
        if (_why != null || Run.Kilns == 0) return "";
        int keep = Run.CoalKeep;
        string text = keep > 0
            ? "В сундуках сбора " + Run.CoalStock + " из " + keep + (Run.CoalComing > 0 ? ", в печах ещё " + Run.CoalComing : "")
            + (Run.CoalHeld ? " — печи ждут, пока его возьмут" : "")
            : "Без предела: печи сожгут все дрова сундуков подачи";
        if (_kilnsNowhere > 0) text += "\nПечей без сундука сбора " + _kilnsNowhere
            + " — дров им не даём: уголь некуда сложить и нечем сосчитать";
        return text;
    }

    internal static string Lacks()
    {
        return _why == null ? Run.Lacks() : "";
    }

    /// <summary>
    /// Combines full collect chests or output dropped at kilns with cooking stations left unfed.
    /// The newline is added only when both parts have text.
    /// </summary>
    internal static string NoRoom()
    {
        if (_why != null) return "";
        string text = "";
        if (Run.Full > 0 || Run.MadeDropped > 0)
            text = "Готовое не легло в сундуки сбора — в них нет места"
                + (Run.MadeDropped > 0 ? "; упало у печей " + Run.MadeDropped + " за эту минуту" : "");
        if (_cookingNowhere > 0)
            text += (text.Length > 0 ? "\n" : "") + "Кухонь без сундука сбора " + _cookingNowhere
                + " — сырое им не кладём: готовое сгорело бы";
        return text;
    }

    /// <summary>
    /// The honey figure is the running minute total, which Tell zeroes after each summary.
    /// </summary>
    internal static string Hives()
    {
        if (_why != null || _hives == 0) return "";
        string text = "Ульев у сундуков сбора " + _hives
            + (_honeySinceSaid > 0 ? ", мёда за минуту " + _honeySinceSaid : "");
        if (!Collects) text += "\n«Сбор» выключен — мёд ждёт в ульях";
        else if (_honeyWaiting > 0) text += "\nМёд ждёт в ульях (" + _honeyWaiting + "): в сундуках сбора нет места";
        return text;
    }

    /// <summary>
    /// The tapped and base figures are minute totals; the waiting and roofless lines come from this
    /// pass's counts.
    /// </summary>
    internal static string Barrels()
    {
        if (_why != null || _barrels == 0) return "";
        string text = "Бочек у сундуков " + _barrels
            + (_tappedSinceSaid + _basesSinceSaid > 0 ? ", за минуту снято " + _tappedSinceSaid + ", основ поставлено " + _basesSinceSaid : "");
        if (_readyWaiting > 0) text += "\nГотовая медовуха ждёт в бочках (" + _readyWaiting + "): её некуда сложить — нужен сундук сбора с местом";
        if (_roofless > 0) text += "\nБез крыши " + _roofless + " — в такую бочку основу не кладём: не забродит";
        return text;
    }

    /// <summary>
    /// Lists at most six wanted foods by title, then an ellipsis.
    /// </summary>
    internal static string Tames()
    {
        if (_why != null || _tames == 0) return "";
        string text = "Зверей у сундуков подачи " + _tames + ", голодных " + _hungry
            + (_portionsSinceSaid > 0 ? ", еды за минуту " + _portionsSinceSaid : "");
        if (_served > 0) text += "\nУ " + _served + " еда уже лежит рядом — едят её";
        if (_nothing > 0)
        {
            List<string> names = new();
            foreach (string name in Wanted)
            {
                if (names.Count == 6) { names.Add("…"); break; }
                names.Add(ZoneFill.TitleOf(name));
            }
            text += "\nНечем кормить " + _nothing + ": в сундуках подачи нет — "
                + string.Join(", ", names);
        }
        return text;
    }

    /// <summary>
    /// Ends Run's pass, then builds a one-line status. The line is logged only when it differs from
    /// the last one, so a steady state writes nothing each second.
    /// </summary>
    static void Tell()
    {
        Run.EndPass();
        string line = _why != null ? "nothing worked: " + (!Fills && !Collects ? "both switched off" : "no chests with a role")
            : "supply " + _supplies + (_held > 0 ? " (and " + _held + " not for filling)" : "")
                + ", collect " + _collects + (Fills ? "" : ", filling off") + (Collects ? "" : ", collecting off")
                + "; ours: " + Run.Counted() + ", hives " + _hives + ", barrels " + _barrels + ", tames " + _tames
                + (_others > 0 ? "; " + _others + " by the chests are another client's" : "")
                + (_kilnsNowhere > 0 ? "; " + _kilnsNowhere + " kilns with no collect chest get no wood" : "")
                + (_cookingNowhere > 0 ? "; " + _cookingNowhere + " cooking stations with no collect chest get nothing" : "")
                + Run.Waiting();
        if (line != _told) { _told = line; Plugin.Log.LogInfo("Station chests: " + line + "."); }
        if (Time.time - _saidAt < SayEvery) return;
        _saidAt = Time.time;
        // _saidAt has already moved, so a quiet minute waits another full minute. In that case
        // Run's minute figures are not cleared, and this class's counters are already zero.
        if (Run.Quiet && _honeySinceSaid + _tappedSinceSaid + _basesSinceSaid + _portionsSinceSaid == 0) return;
        Plugin.Log.LogInfo("Station chests: " + Run.Minute()
            + "; honey " + _honeySinceSaid + ", barrels tapped " + _tappedSinceSaid
            + ", bases put in " + _basesSinceSaid + ", portions put down " + _portionsSinceSaid
            + (Run.CoalKeep > 0 && Run.Kilns > 0 ? "; coal " + Run.CoalStock + " in the collect chests and "
                + Run.CoalComing + " in the kilns, kept to " + Run.CoalKeep : "") + ".");
        // Both sets of minute counters are zeroed only after a summary has been written.
        Run.ClearMinute();
        _honeySinceSaid = _tappedSinceSaid = _basesSinceSaid = _portionsSinceSaid = 0;
    }
}
