using System;
using System.Collections.Generic;
using Briledex.Core.Sorting;
using Briledex.Core.Ui;

namespace Briledex.Players.Sorting
{
    /// <summary>
    /// How loaded a zone's ground is, for the things only a whole zone settles. The ground counts
    /// when every game zone the bounds touch lies within what the game keeps simulated round the
    /// player, is loaded, and every piece or pickable record inside the bounds has its object, and
    /// then stays so for a few seconds. When the same number of records stays without an object
    /// for StuckFor seconds, the zone is taken as it is.
    /// </summary>
    static class ZoneView
    {
        /// <summary>
        /// Why records the reason behind the last verdict. Waiting and Tell read it between calls,
        /// so it has to be set on every path through Whole.
        /// </summary>
        private enum Why { None, NoWorld, Far, Loading, Settling }
        /// <summary>
        /// Slack is in the same units as the zone's coordinates. Pieces reaches this far past the
        /// bounds so that a piece placed on the edge still counts.
        /// </summary>
        const float Slack = 4f;
        const float Settle = 5f;
        /// <summary>
        /// This is only reached on the Loading path and only while _unmade holds one value. Any
        /// change in the count restarts the wait.
        /// </summary>
        const float StuckFor = 30f;
        const float Gap = 3f;

        // The game's own zone side (ZoneSystem.ZoneSize), 64 m
        const float GameZone = 64f;

        /// <summary>
        /// Pieces and Look reuse these buffers and clear them before each fill. Neither may run
        /// while the other is still reading its list.
        /// </summary>
        static readonly List<Piece> All = new List<Piece>(4096);
        static readonly List<ZDO> Records = new List<ZDO>(4096);

        /// <summary>
        /// Look moves this square around as a probe for one game zone. Radius is half the zone
        /// side, so each probe covers exactly 64 m.
        /// </summary>
        static readonly SortZone Box = new SortZone { Square = true, Radius = GameZone / 2 };
        static readonly SimulationDistance ItsOwn = new SimulationDistance(0, 0, false);
        static readonly Dictionary<int, bool> Counted = new Dictionary<int, bool>();

        /// <summary>
        /// int.MinValue is the "nothing asked yet" state. It makes the first call look like a
        /// change of zone.
        /// </summary>
        static int _zoneId = int.MinValue;
        static int _frame = -1;
        static bool _whole;
        static Why _why = Why.NoWorld;

        /// <summary>
        /// _since &lt; 0 means the ground has not yet been seen whole. _stuck = -1 means no stuck
        /// count is being timed.
        /// </summary>
        static float _askedAt = float.MinValue, _since = -1, _stuckSince = 0;
        static int _stuck = -1, _unmade = 0, _sectors = 0, _farSectors = 0;
        static string _sample, _told;

        /// <summary>
        /// Every placed piece in the zone's bounds, with a little slack: asks the world for every
        /// piece at any distance and keeps those whose flat coordinates sit inside the zone
        /// </summary>
        internal static void Pieces(SortZone zone, List<Piece> into)
        {
            All.Clear();
            // Passing float.MaxValue makes this cover every loaded piece. The zone filter below
            // does the real selection.
            Piece.GetAllPiecesInRadius(new UnityEngine.Vector3(zone.X, 0, zone.Z), float.MaxValue, All);
            foreach (Piece piece in All)
            {
                // A piece can be destroyed while it is still in the list. Unity's null check
                // catches destroyed objects as well.
                if (piece == null)
                    continue;
                UnityEngine.Vector3 where = piece.transform.position;
                if (zone.Near(where.x, where.z, Slack))
                    into.Add(piece);
            }
        }

        /// <summary>True once the ground the bounds touch is made enough to trust</summary>
        internal static bool Whole(SortZone zone)
        {
            // This caches one result per frame and per zone. Several callers in the same frame all
            // get the same verdict, and the timers only advance once.
            if (_frame == UnityEngine.Time.frameCount && _zoneId == zone.Id)
                return _whole;

            float now = UnityEngine.Time.time;
            // If more than 3 s pass between asks, the settle and stuck timers restart. Time spent
            // while nobody was watching does not count toward Settle or StuckFor.
            if (_zoneId != zone.Id || now - _askedAt > Gap)
            {
                _since = -1;
                _stuck = -1;
            }
            _frame = UnityEngine.Time.frameCount;
            _zoneId = zone.Id;
            _askedAt = now;

            Why look = Look(zone);
            if (look == Why.None)
            {
                if (_since < 0)
                    _since = now;
                _stuck = -1;
                // The ground must read None continuously for Settle seconds. With Settle = 5 and
                // first seen at t = 100, the zone turns whole at t = 105.
                _whole = now - _since >= Settle;
                _why = _whole ? Why.None : Why.Settling;
            }
            else
            {
                // Any bad reading resets the settle clock. The ground has to settle again from
                // zero.
                _since = -1;
                _whole = false;
                _why = look;
                // Records that stay without an object: once the same count has held for StuckFor,
                // the zone is taken as it is
                if (look == Why.Loading && _unmade > 0)
                {
                    // When the count changes, timing starts over. For example, 7 records at t = 10
                    // that are still 7 at t = 40 are taken as they are.
                    if (_unmade != _stuck)
                    {
                        _stuck = _unmade;
                        _stuckSince = now;
                    }
                    else if (now - _stuckSince >= StuckFor)
                    {
                        _whole = true;
                        _why = Why.None;
                    }
                }
                else
                    _stuck = -1;
            }

            Tell(zone);
            return _whole;
        }

        /// <summary>What the view says while the zone is not whole yet: why, one line per situation</summary>
        internal static string Waiting(int zoneId)
        {
            // The text only describes a zone that is current, not whole, and asked within the last
            // 3 s. Anything else returns null.
            if (zoneId != _zoneId || _whole || UnityEngine.Time.time - _askedAt > Gap)
                return null;

            switch (_why)
            {
                case Why.Far:
                    return "Зона прогружена не вся: часть её дальше, чем игра держит вокруг тебя, — "
                        + "подойди ближе к её середине";
                case Why.Loading:
                    return _unmade > 0
                        ? "Зона ещё прогружается: не на месте " + _unmade + " "
                            + Words.Plural(_unmade, "постройка или грядка", "постройки и грядки", "построек и грядок")
                        : "Зона ещё прогружается";
                case Why.Settling:
                    return "Зона только что прогрузилась — пара секунд";
                default:
                    return "Мир ещё не готов";
            }
        }

        static Why Look(SortZone zone)
        {
            // These counters are per reading, so they are zeroed first. Tell and Waiting read them
            // after Look has run.
            _unmade = _sectors = _farSectors = 0;
            _sample = null;
            ZoneSystem zones = ZoneSystem.instance;
            ZDOMan man = ZDOMan.instance;
            ZNetScene scene = ZNetScene.instance;
            ZNet net = ZNet.instance;
            // Each of these is null until a world is up. Returning NoWorld keeps Whole false.
            if (zones == null || man == null || scene == null || net == null)
                return Why.NoWorld;

            SimulationDistance distance = net.GetSyncedSimulationDistance();
            Vector2s centre = ZoneSystem.GetZone(net.GetReferencePosition());

            // The game zones the bounds could touch: a square zone reaches out to its half-diagonal
            float reach = zone.Square ? zone.Radius * 1.4143f : zone.Radius;
            Vector2s lo = ZoneSystem.GetZone(
                new UnityEngine.Vector3(zone.X - reach, 0, zone.Z - reach));
            Vector2s hi = ZoneSystem.GetZone(
                new UnityEngine.Vector3(zone.X + reach, 0, zone.Z + reach));
            bool loaded = true;
            for (int x = lo.x; x <= hi.x; x++)
                for (int y = lo.y; y <= hi.y; y++)
                {
                    Vector2s sector = new Vector2s(x, y);
                    UnityEngine.Vector3 origin = ZoneSystem.GetZonePos(sector);
                    Box.X = origin.x;
                    Box.Z = origin.z;
                    // The zone-range scan is a square. Zones the bounds only touch at a corner can
                    // be skipped here.
                    if (!SortZone.Overlap(zone, Box))
                        continue;

                    _sectors++;
                    if (!Made(zones, distance, centre, sector))
                    {
                        _farSectors++;
                        continue;
                    }
                    // A sector that is still unloaded marks the result as Loading even when it has
                    // no unmade records.
                    if (!zones.IsZoneLoaded(sector))
                        loaded = false;

                    // Every record of the sector that sits in the bounds, gathered on a list the zone reuses
                    Records.Clear();
                    // ItsOwn passes zero distances, so only this one sector's objects come back.
                    man.FindSectorObjects(sector, ItsOwn, Records, null);
                    foreach (ZDO zdo in Records)
                    {
                        UnityEngine.Vector3 where = zdo.GetPosition();
                        if (!zone.Inside(where.x, where.z))
                            continue;
                        // A record whose object already exists does not count as unmade.
                        if (scene.HaveInstance(zdo))
                            continue;
                        int prefab = zdo.GetPrefab();
                        if (!Counts(scene, prefab))
                            continue;
                        _unmade++;
                        // The first unmade prefab name is kept for the log line only.
                        if (_sample == null)
                            _sample = scene.GetPrefab(prefab).name;
                    }
                }

            // Part of the zone outside the simulated area can never load, so it says so first
            if (_farSectors > 0)
                return Why.Far;
            if (_unmade > 0 || !loaded)
                return Why.Loading;
            return Why.None;
        }

        /// <summary>Made round the player's zone by distance along one axis, corners sooner — the game's own rule</summary>
        private static bool Made(ZoneSystem zones, SimulationDistance distance, Vector2s centre, Vector2s sector)
        {
            int near = distance.NearSimulationDistance;
            // This is a square cut at `near` zones from the player's zone.
            if (Math.Abs(sector.x - centre.x) > near || Math.Abs(sector.y - centre.y) > near)
                return false;
            // Outside the classic mode, corners are ruled by the game's radius test. The player's
            // own zone always counts.
            if (!distance.IsClassic && (sector.x != centre.x || sector.y != centre.y))
                return zones.ZonesWithinRadius(centre, sector, near, false);
            return true;
        }

        /// <summary>Whether a prefab is the game's to make and count: a piece or a pickable</summary>
        static bool Counts(ZNetScene scene, int prefab)
        {
            // Prefab 0 is treated as having no prefab. It is never counted or cached.
            if (prefab == 0)
                return false;
            bool counts;
            // The verdict for each prefab is cached for the lifetime of the process, so the
            // component lookups run once per prefab.
            if (Counted.TryGetValue(prefab, out counts))
                return counts;

            UnityEngine.GameObject made = scene.GetPrefab(prefab);
            counts = made != null && (made.GetComponent<Piece>() != null
                                      || made.GetComponentInChildren<Pickable>(true) != null);
            Counted[prefab] = counts;
            return counts;
        }

        /// <summary>Logs the reading once per change of verdict, so both ways can be read back</summary>
        static void Tell(SortZone zone)
        {
            string line;
            if (_whole)
                line = _unmade > 0
                    ? "taken as it is — " + _unmade + " of its records got no object in "
                        + StuckFor.ToString("0") + " s, the first a " + _sample
                    : "whole";
            else if (_why == Why.Far)
                line = "not whole — " + _farSectors + " of the " + _sectors
                    + " game zones under it lie outside what the game keeps made round the player";
            else if (_why == Why.NoWorld)
                line = "not whole — no world yet";
            else
                line = "not whole — still being made";

            line = "«" + ZoneBook.Title(zone) + "» (" + zone.Id + "): " + line;
            // A line is logged only when its text changes. Repeated identical readings are not
            // logged.
            if (line == _told)
                return;

            _told = line;
            Plugin.Log.LogInfo("Zone view " + line
                + (_whole ? "." : "; what counts — sowing, coal kept, meads kept — waits for a whole zone."));
        }
    }
}
