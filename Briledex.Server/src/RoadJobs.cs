/*
 * Lays long roads on the server as a coroutine, one road at a time, taken either from an admin's
 * routed order (OnOrder) or from a road-net piece handed to Take. Either path builds a Job holding
 * the road's points, stores it in the static _job and starts Run. Run walks the line in windows of
 * Piece points. For each window it picks the nearby zones, waits while Poke asks the zone system
 * for them and Keep holds their objects near, then lays the ground, bridges and torches, and
 * reports progress to the asker with Tell. A Record of each zone's first-seen terrain bytes and of
 * every object put up stays in _kept, so OnUndo can write the bytes back and take the objects down
 * once the road has ended. Tick must register the routed calls before any order, stop or undo can
 * arrive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Briledex.Core.Builds;
using Briledex.Core.Net;
using Briledex.Core.Placement;
using Briledex.Core.Terrain;
using BepInEx.Logging;
using HarmonyLib;
using Splatform;
using UnityEngine;
using Order = Briledex.Core.Net.LongRoads.Order;
using News = Briledex.Core.Net.LongRoads.News;

namespace Briledex.Server
{
    /// <summary>
    /// Long roads, cut on the server, piece by piece.
    ///
    /// The server takes the line, brings up the ground under each piece's
    /// zones, waits for the game to build their objects, levels and paints
    /// the ground, clears the way, bridges the water, lights the road, says
    /// where the piece ended and takes the next one.
    ///
    /// One road at a time: either an admin's order or a piece of the road net.
    /// </summary>
    internal sealed class RoadJobs
    {
        // What each piece covers between turns.
        private const int Piece = 100;
        /// <summary>
        /// Shortest stretch, in metres, that a bridge or a single span may cover, and the least
        /// room Plan leaves between an island and either bank.
        /// </summary>
        private const float BridgeLeast = 4f;
        /// <summary>
        /// Longest single span in metres; Bridge starts from ceil(length / BridgeMost) spans, so
        /// 150 m of water tries 3 spans first.
        /// </summary>
        private const float BridgeMost = 64f;
        /// <summary>
        /// Most spans one crossing may be split into before the water is left to the fill.
        /// </summary>
        private const int MostSpans = 4;
        /// <summary>
        /// Metres each way from a sampled point whose zones are loaded; AddZonesAround reaches from
        /// -Margin to +Margin on both axes.
        /// </summary>
        private const float Margin = 64f;
        /// <summary>
        /// Seconds of game time Run waits for the ground, and then again for the objects, before it
        /// gives up or lays the piece without them.
        /// </summary>
        private const float Patience = 60f;
        /// <summary>
        /// Ended records kept for undo; running ones do not count against the trim in OnOrder.
        /// </summary>
        private const int Kept = 4;
        /// <summary>
        /// Zones with no ground yet that one Poke call may ask for; zones that already have ground
        /// are asked every time.
        /// </summary>
        private const int NewZonesARound = 2;

        // The widest a ring may grow to reach a place's no-build edge.
        internal const float RingMost = 32f;
        /// <summary>
        /// Clearance in metres added to a place's exterior radius when RoundPlaces bends the road
        /// round it.
        /// </summary>
        internal const float PlaceRoom = 4f;

        // The share of the spacing another lamp of the net must stand apart.
        private const float ApartShare = 0.55f;

        // How close a lamp may sit to paving the net has already laid.
        private const float PavingSlack = 0.3f;

        /// <summary>
        /// Null when the zone system has no such private method; Describe reports it, and PokeFor
        /// then returns null so no road is taken.
        /// </summary>
        private static readonly MethodInfo PokeMethod = AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone", new[] { typeof(Vector2s) });
        /// <summary>
        /// One wait object shared by every polling loop in Run, so each quarter-second tick
        /// allocates nothing.
        /// </summary>
        private static readonly WaitForSeconds Quarter = new WaitForSeconds(0.25f);

        /// <summary>One piece of the road net for the server to lay; Over is
        /// set once it has finished, stopped or failed.</summary>
        internal sealed class NetPiece
        {
            /// <summary>
            /// Used in log lines; the net may set its own.
            /// </summary>
            internal string Label = "Road net";
            /// <summary>
            /// X and Z are parallel point lists; Take refuses a piece whose counts differ or are
            /// zero.
            /// </summary>
            internal readonly List<float> X = new List<float>();
            internal readonly List<float> Z = new List<float>();
            /// <summary>
            /// For a circle, X[0] and Z[0] are the centre and Radius, clamped to 1..RingMost,
            /// becomes the half width; Hand writes the final, possibly grown, radius back.
            /// </summary>
            internal bool Circle;
            internal float Radius;
            internal Order Order;
            /// <summary>
            /// Lamps and paving of the whole net, shared across pieces; Index tells this piece's
            /// own entries apart from the others'.
            /// </summary>
            internal NetLights<ZDOID> Lights;
            internal int Index;
            /// <summary>
            /// Set last by Hand, from Run's finally block, after every total below has been copied
            /// in.
            /// </summary>
            internal bool Over;
            internal string Failure;
            /// <summary>
            /// True when nothing failed but the piece never reached its last point, or laid no
            /// window at all.
            /// </summary>
            internal bool Stopped;
            internal float Laid;
            /// <summary>
            /// Lamps of the net that this piece took down because they stood on or beside its
            /// paving.
            /// </summary>
            internal int Doused;
            /// <summary>
            /// Torches this piece left out because the net's paving or another lamp was too close.
            /// </summary>
            internal int Spared;
            internal int Cleared;
            internal int Placed;
            internal int Skipped;
            internal int Bends;
            internal int Unbent;

            internal NetPiece FromRing;
            internal NetPiece ToRing;
            internal bool Trimmed;

            internal float WetMetres;
            internal float MostFill;
            internal float Raised;
            internal int Bridges;
            internal float BridgeMetres;
        }

        /// <summary>
        /// One road being laid; at most one exists, held in _job while Run works on it.
        /// </summary>
        sealed class Job
        {
            /// <summary>
            /// The client's order id for an admin road, a random id for a net piece; OnStop and
            /// OnUndo match on it.
            /// </summary>
            public int Id;
            public string Label;
            public NetPiece Net;
            public bool Circle;
            /// <summary>
            /// Peer that gets the news; zero for net pieces, so Tell sends them nothing. OnStop and
            /// OnUndo retarget it to the admin who last asked.
            /// </summary>
            public long Asker;
            public string Who;
            public Order Order;
            /// <summary>
            /// Half the road width, or the ring radius for a circle; Grow may widen it.
            /// </summary>
            public float Half;
            /// <summary>
            /// Width of the falloff beyond the footprint; zero when the order is not smoothed.
            /// </summary>
            public float Blend;
            public Color Paint;
            /// <summary>
            /// Raised by OnStop, Shutdown and StopNet; Run checks it before and after every wait,
            /// so a stop takes effect at the next check, not mid-piece.
            /// </summary>
            public bool Stop;
            public Record Record;
            /// <summary>
            /// Distance along the road to the next torch post, carried from piece to piece through
            /// EdgePostsFrom so spacing runs on across piece borders.
            /// </summary>
            public float NextPost;

            // What actually happened to the ground, for the news and the log.
            public float Laid;
            public int Cleared;
            public int Painted;
            /// <summary>
            /// Sum of the counts returned by Level, RaiseOver and Island; anything above zero adds
            /// a note to the final news.
            /// </summary>
            public int ShortOf;
            public int Placed;
            public int Skipped;
            public int Spared;
            public int Bends;
            public int Unbent;
            /// <summary>
            /// Pieces laid without clearing, bending, bridges or torches because their objects were
            /// still not built after Patience.
            /// </summary>
            public int Incomplete;
            public float Raised;
            public int Bridges;
            public float BridgeMetres;
            public int BridgeParts;
            public int Islands;
            /// <summary>
            /// The wet stretches of the current piece that got bridges, as point indices of that
            /// piece; Lay resets it every piece.
            /// </summary>
            public List<Causeway.Stretch> Spanned;

            // What the road may move the ground: its own half width plus the
            // falloff outside the footprint.
            public float Reach { get { return Half + Blend; } }
            /// <summary>
            /// The points being laid; RoundPlaces and RoundAhead overwrite them in place through
            /// Take.
            /// </summary>
            public readonly List<float> X = new List<float>();
            public readonly List<float> Z = new List<float>();
            /// <summary>
            /// Zones of the current window; Poke requests them and Keep holds their objects, and
            /// both stop once Run's finally clears the set.
            /// </summary>
            public readonly HashSet<Vector2s> Zones = new HashSet<Vector2s>();
        }

        /// <summary>What the robot wrote into the zones: the bytes each one
        /// had before, the id of each piece it put there, and where laying
        /// stopped.</summary>
        sealed class Record
        {
            /// <summary>
            /// Equal to the job's id, so OnUndo can find the record by the id the client sends.
            /// </summary>
            public int Id;
            /// <summary>
            /// Ground point where laying stopped, set when Run ends and sent with the undo news.
            /// </summary>
            public Vector3 End;
            // Whether the road is still being laid; a running record is never
            // dropped from the list.
            public bool Running = true;
            /// <summary>
            /// Terrain bytes of each zone object as they were before this road first changed it,
            /// cloned so later writes cannot alter them.
            /// </summary>
            public readonly Dictionary<ZDOID, byte[]> Before = new Dictionary<ZDOID, byte[]>();
            /// <summary>
            /// Ids of every torch and bridge part put up, all taken down by OnUndo.
            /// </summary>
            public readonly List<ZDOID> Torches = new List<ZDOID>();
        }

        /// <summary>
        /// Starts at the lowest float so the first Poke is never held back by the quarter-second
        /// throttle.
        /// </summary>
        static float _pokedAt = float.MinValue;

        /// <summary>One span laid over the water, facing the way it runs.</summary>
        sealed class Span
        {
            /// <summary>
            /// The span's first point; for the first span of a crossing its height is the bank's
            /// ground, for later spans it is the deck, since they start on an island.
            /// </summary>
            public Vector3 Start;
            public Quaternion Facing;
            public readonly List<BridgeLayout.Piece> Parts = new List<BridgeLayout.Piece>();
        }

        /// <summary>What a wet piece of ground needs: the spans run across it,
        /// and the islands of fill between them.</summary>
        sealed class Crossing
        {
            /// <summary>
            /// Consecutive spans with one island between each pair, so Islands always has one fewer
            /// entry than Bridges.
            /// </summary>
            public readonly List<Span> Bridges = new List<Span>();
            public readonly List<Causeway.Stretch> Islands = new List<Causeway.Stretch>();
        }

        /// <summary>
        /// Runs the Run coroutines.
        /// </summary>
        readonly MonoBehaviour _host;
        /// <summary>
        /// The routed-RPC instance the handlers were registered on; a new instance is registered
        /// afresh.
        /// </summary>
        ZRoutedRpc _listening;

        /// <summary>How the last roads ended, so an undo can pull one back.</summary>
        readonly List<Record> _kept = new List<Record>();

        /// <summary>
        /// Shared by the instance handlers and the static hooks; OnOrder and Take refuse while it
        /// is set, and Run clears it only if it still holds its own job.
        /// </summary>
        static Job _job;

        /// <summary>
        /// Scratch buffer reused by Keep and Pending; each clears it before filling, so neither may
        /// run while the other is reading it.
        /// </summary>
        private static readonly List<ZDO> Records = new List<ZDO>();
        /// <summary>
        /// Objects already in the caller's list, so Keep adds each object at most once.
        /// </summary>
        private static readonly HashSet<ZDO> Near = new HashSet<ZDO>();

        // ZoneSystem.PokeLocalZone is private; a delegate bound once per
        // zone system.
        static Func<Vector2s, bool> _poke;
        /// <summary>
        /// The zone system the cached delegate is bound to; a new instance rebinds.
        /// </summary>
        static ZoneSystem _pokeFor;

        /// <summary>
        /// Private method invoked on each compiler in Lay before its bytes are remembered; when
        /// absent, the null-conditional call skips it.
        /// </summary>
        static readonly MethodInfo CheckLoadMethod = AccessTools.Method(typeof(TerrainComp), "CheckLoad");

        /// <summary>The level a raised road and the decks are kept above: a
        /// metre over the water.</summary>
        static float Floor()
        {
            // With no zone system the floor is the lowest float, so nothing counts as under water:
            // PastWater extends nothing and no stretch needs raising.
            return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel + 1f : float.MinValue;
        }

        internal RoadJobs(MonoBehaviour host)
        {
            _host = host;
        }

        internal static string Describe()
        {
            // Reports the piece size and the longest road, and whether ground loading is possible
            // at all.
            return "Long roads: an admin's road past " + Piece + " m is laid here, " + Piece + " m at a time, up to "
                + LongRoads.Most + " m" + (PokeMethod != null ? ", its ground loaded by the server." : "; ZoneSystem.PokeLocalZone is gone, so they are not laid.");
        }

        /// <summary>Registers the routed calls once per routed-RPC set.</summary>
        internal void Tick()
        {
            // Called repeatedly; does nothing until a routed-RPC instance exists.
            if (!(ZRoutedRpc.instance is ZRoutedRpc rpc)) return;
            // Already registered on this instance; registering twice is avoided.
            if (ReferenceEquals(rpc, _listening)) return;

            _listening = rpc;
            // The client sends orders, stops and undos under these names, and news comes back
            // under the name used in Tell.
            rpc.Register<ZPackage>("Briledex_LongRoad", OnOrder);
            rpc.Register<int>("Briledex_LongRoadStop", OnStop);
            rpc.Register<int>("Briledex_LongRoadUndo", OnUndo);
        }

        internal static void Shutdown()
        {
            // Only raises the flag; Run notices it at its next check and its finally block clears
            // _job.
            if (_job != null)
            {
                _job.Stop = true;
            }
        }

        /// <summary>
        /// True from the moment a road is taken until Run's finally block lets go of it.
        /// </summary>
        internal static bool Busy { get { return _job != null; } }

        /// <summary>Stops the road being laid, if it is a piece of the net.</summary>
        internal static void StopNet()
        {
            // Stops only a net piece; an admin's own road keeps going.
            if (_job?.Net != null)
            {
                _job.Stop = true;
            }
        }

        /// <summary>Takes one piece of the road net; false when it cannot be
        /// laid now.</summary>
        internal bool Take(NetPiece piece)
        {
            // Refuses a second road, a piece without an order, and point lists that are empty or
            // uneven.
            if (_job != null || piece == null || piece.Order == null || piece.X.Count == 0 || piece.X.Count != piece.Z.Count) return false;

            var zones = ZoneSystem.instance;
            // Ground can only be brought up when the private poke method binds, locations exist
            // and Ground reports ready.
            if (PokeFor(zones) == null || !zones.LocationsGenerated || !Ground.Ready) return false;

            var order = piece.Order;
            // A circle's radius is clamped, so 40 becomes 32 and 0.5 becomes 1; a line's half
            // width is half the order's width but no less than 0.75, so a width of 1 gives 0.75
            // and 4 gives 2.
            var half = piece.Circle ? Mathf.Clamp(piece.Radius, 1f, RingMost) : Mathf.Max(order.Width * 0.5f, 0.75f);
            var job = new Job
            {
                Id = UnityEngine.Random.Range(1, int.MaxValue),
                Label = piece.Label,
                Net = piece,
                Circle = piece.Circle,
                Asker = 0L,
                Who = "the road net",
                Order = order,
                Half = half,
                Blend = order.Smooth ? RoadLevel.BlendFor(half) : 0f,
                Paint = order.Paved ? Heightmap.m_paintMaskPaved : Heightmap.m_paintMaskDirt,
                NextPost = order.Spacing * 0.5f,
            };
            job.X.AddRange(piece.X);
            job.Z.AddRange(piece.Z);
            // The record is not added to _kept, so a net piece cannot be taken back through
            // OnUndo.
            job.Record = new Record { Id = job.Id };

            // Set before the coroutine starts, so any order arriving afterwards already finds the
            // server busy.
            _job = job;
            _host.StartCoroutine(Run(job));
            return true;
        }

        static void Tell(long peer, int id, News news, string text,
            Vector3 end = default(Vector3), float laid = 0f, float total = 0f)
        {
            // A zero peer or no routed RPC means the news is dropped without error.
            if (peer == 0L || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Briledex_LongRoadNews", LongRoads.Say(id, news, text, end, laid, total));
        }

        // --- making it ------------------------------------------------------

        void OnOrder(long sender, ZPackage package)
        {
            // Read before any early return, so even a refusal reaches the sender.
            var asker = Senders.SenderPeer();

            Order order;
            try
            {
                // A package that throws is only logged; one that reads as null is answered below,
                // after the admin check.
                order = Order.Read(package);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Long road: an order from " + Senders.SenderName() + " would not read: " + error.Message);
                return;
            }

            string who;
            // The admin check comes before the null check, so a non-admin with an unreadable order
            // is refused with id 0.
            if (!Senders.FromAdmin(out who))
            {
                Plugin.Log.LogWarning("Long road asked by " + who + ", who is not an admin — refused.");
                Tell(asker, order != null ? order.Id : 0, News.Failed, "Длинные дорожки сервер кладёт только админу");
                return;
            }

            if (order == null)
            {
                Tell(asker, 0, News.Failed, "У тебя мод другой версии: сервер твою дорожку не прочтёт");
                return;
            }

            // One road at a time across both admin orders and the net.
            if (_job != null || RoadNet.Laying)
            {
                Tell(asker, order.Id, News.Failed, RoadNet.Laying
                    ? "Сервер кладёт сеть дорог — дождись её или останови в «АДМИНКЕ» → «Сеть дорог»"
                    : "Сервер уже кладёт дорожку — дождись её или останови");
                return;
            }

            var zones = ZoneSystem.instance;
            if (PokeFor(zones) == null || !zones.LocationsGenerated || !Ground.Ready)
            {
                Tell(asker, order.Id, News.Failed, "Сервер сейчас не может подгружать землю — см. его лог");
                return;
            }

            // Rejects an order carrying NaN or infinity.
            if (!order.Finite())
            {
                Plugin.Log.LogWarning("Long road " + order.Id + " from " + who + " carried a non-number.");
                Tell(asker, order.Id, News.Failed, "Дорожка пришла битой — отметь её заново");
                return;
            }

            // Measured on the ground plane; the road must be from 1 m up to LongRoads.Most.
            var length = Flat(order.From, order.To);
            if (length < 1f || length > LongRoads.Most)
            {
                Tell(asker, order.Id, News.Failed, "Дорожка " + Metres(length) + " м — сервер кладёт от 1 до " + Metres(LongRoads.Most) + " м");
                return;
            }

            // The same clamps the client applies: a robot does not know the
            // editor's limits.
            order.Bend = Mathf.Clamp(order.Bend, -10f, 10f);
            order.Width = Mathf.Clamp(order.Width, 1f, 8f);
            order.Spacing = Mathf.Clamp(order.Spacing, 4f, 50f);
            if (order.Torch < 0 || order.Torch >= Torches.Prefabs.Length) order.Torch = 0;

            // The line the client's editor draws: the same curve, the same
            // spots, not a second guess at them.
            var line = RoadLine.Curve(order.From.x, order.From.z, order.To.x, order.To.z, order.Bend, 1f);
            if (line.Count < 2)
            {
                Tell(asker, order.Id, News.Failed, "Точки слишком близко");
                return;
            }

            // Same rule as Take: half the width, at least 0.75 m.
            var half = Mathf.Max(order.Width * 0.5f, 0.75f);
            var job = new Job
            {
                Id = order.Id,
                Label = "Long road " + order.Id,
                Asker = asker,
                Who = who,
                Order = order,
                Half = half,
                Blend = order.Smooth ? RoadLevel.BlendFor(half) : 0f,
                Paint = order.Paved ? Heightmap.m_paintMaskPaved : Heightmap.m_paintMaskDirt,
                NextPost = order.Spacing * 0.5f,
            };
            for (var i = 0; i < line.Count; i++)
            {
                job.X.Add(line.XAt(i));
                job.Z.Add(line.ZAt(i));
            }
            // Added to _kept before laying starts; while the road runs OnUndo finds _job set and
            // answers that it must be stopped first.
            job.Record = new Record { Id = order.Id };
            _kept.Add(job.Record);
            // Drops ended records from the oldest forward until only Kept remain, stepping over
            // running ones; with five records, the oldest ended, it is removed and four stay.
            for (var at = 0; at < _kept.Count && _kept.Count > Kept;)
            {
                // The oldest ended records go first; a running one stays.
                if (_kept[at].Running) { at++; continue; }
                _kept.RemoveAt(at);
            }

            // The coroutine runs synchronously up to its first yield, so the first window's zones
            // are set before the Taken news goes out.
            _job = job;
            _host.StartCoroutine(Run(job));

            // The first news carries the starting point and the total length, so the client can
            // show progress from there.
            Tell(asker, job.Id, News.Taken, "Сервер взялся за дорожку " + Metres(line.Length) + " м: кладёт по "
                + Piece + " м, землю подгружает сам. Можно заниматься своим",
                order.From, 0f, line.Length);
            Plugin.Log.LogInfo(job.Label + " from " + who + ": " + line.Length.ToString("0.0", CultureInfo.InvariantCulture)
                + " m from " + order.From.ToString("F1") + " to " + order.To.ToString("F1") + ", width "
                + order.Width.ToString("0.#", CultureInfo.InvariantCulture) + ", bend " + order.Bend.ToString("0.#", CultureInfo.InvariantCulture)
                + (order.Paved ? ", stone" : ", dirt") + (order.Smooth ? ", smoothed" : "")
                + (order.Clear ? ", clearing" : ", undergrowth only") + (order.Round ? ", going round" : "")
                + (order.Torch > 0 ? ", torches " + Torches.Prefabs[order.Torch] + " every " + Metres(order.Spacing) + " m"
                    + (order.Forever ? ", everlasting" : "") : "")
                + ", " + line.Count + " points.");
        }

        /// <summary>
        /// Non-admins are refused without an answer; a stop for another id, or with nothing
        /// running, answers that the road is no longer being laid.
        /// </summary>
        static void OnStop(long sender, int id)
        {
            var asker = Senders.SenderPeer();

            string who;
            if (!Senders.FromAdmin(out who))
            {
                Plugin.Log.LogWarning("Long road " + id + ": a stop asked by " + who + ", who is not an admin — refused.");
                return;
            }

            var job = _job;
            if (job != null && job.Id == id)
            {
                // The final news of this road now goes to the admin who stopped it.
                job.Asker = asker;
                job.Stop = true;
                Plugin.Log.LogInfo("Long road " + id + ": stop asked by " + who + ".");
                return;
            }

            Tell(asker, id, News.Stopped, "Эта дорожка уже не кладётся");
        }

        // --- throwing it away -------------------------------------------------

        // The zone data goes back exactly as it was: the same ZDO, the same
        // bytes; every torch and bridge part the road put up is taken down.
        void OnUndo(long sender, int id)
        {
            // Taken before any check, so refusals go back to whoever asked.
            var asker = Senders.SenderPeer();

            string who;
            if (!Senders.FromAdmin(out who))
            {
                Plugin.Log.LogWarning("Long road " + id + ": taking back asked by " + who + ", who is not an admin — refused.");
                Tell(asker, id, News.Refused, "Откатывать дорожки сервера может только админ");
                return;
            }

            // Nothing is taken back while any road runs, since that road may still write into the
            // same zones.
            var job = _job;
            if (job != null)
            {
                if (job.Id == id)
                {
                    // The ending news of the running road goes to this admin, who can then stop it
                    // and undo.
                    job.Asker = asker;
                    Tell(asker, id, News.UndoLater, "Эта дорожка ещё кладётся — «Остановить укладку», потом откатывай");
                }
                else
                {
                    Tell(asker, id, News.Refused, "Сервер сейчас кладёт другую дорожку — откати, когда он закончит");
                }
                return;
            }

            Record record = null;
            foreach (var kept in _kept)
            {
                if (kept.Id != id) continue;
                record = kept;
                break;
            }
            if (record == null)
            {
                Tell(asker, id, News.Refused, "Сервер уже не помнит эту дорожку — откатить нечего");
                return;
            }
            // Removed before writing, so one record can be taken back only once.
            _kept.Remove(record);

            var mine = ZDOMan.GetSessionID();
            var written = 0;
            var gone = 0;
            // Each zone object is claimed by the server before its saved bytes go back; objects
            // that no longer exist are counted as gone.
            foreach (var step in record.Before)
            {
                var zdo = ZDOMan.instance.GetZDO(step.Key);
                if (zdo == null) { gone++; continue; }
                zdo.SetOwner(mine);
                zdo.Set(ZDOVars.s_TCData, step.Value);
                written++;
            }

            var taken = 0;
            // Covers torches and bridge parts alike; a built instance is claimed and destroyed
            // through the scene, an unbuilt one is destroyed as an object record, and both count
            // as taken.
            foreach (var torch in record.Torches)
            {
                var zdo = ZDOMan.instance.GetZDO(torch);
                if (zdo == null) continue;
                var instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(torch) : null;
                if (instance != null)
                {
                    instance.GetComponent<ZNetView>()?.ClaimOwnership();
                    ZNetScene.instance.Destroy(instance);
                }
                else
                {
                    zdo.SetOwner(mine);
                    ZDOMan.instance.DestroyZDO(zdo);
                }
                taken++;
            }

            // The news carries the record's end point, where laying had stopped.
            Tell(asker, id, News.Undone, "Откат: дорожка сервера — " + written + " зон"
                + (taken > 0 ? ", факелов убрано: " + taken : "") + (gone > 0 ? ", " + gone + " зон уже нет" : ""),
                record.End);
            Plugin.Log.LogInfo("Long road " + id + " taken back by " + who + ": " + written + " zones written back, "
                + gone + " gone, " + taken + " torches taken down.");
        }

        /// <summary>Adds the objects of every zone the road is working on to
        /// the ones the server keeps near.</summary>
        internal static void Keep(List<ZDO> near)
        {
            // Adds to the caller's list the objects of every zone of the current window that has
            // ground, so they stay near while the road works there.
            var job = _job;
            if (job == null || near == null || ZDOMan.instance == null || job.Zones.Count == 0) return;

            Records.Clear();
            foreach (var zone in job.Zones)
            {
                if (!ZoneHasGround(zone)) continue;
                // Objects are gathered per zone into the shared buffer; zones still without a
                // heightmap are skipped.
                ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), Records, null);
            }
            if (Records.Count == 0) return;

            // Seeded with the caller's own entries, so Near.Add returning false marks a duplicate
            // and keeps it out.
            Near.Clear();
            for (var i = 0; i < near.Count; i++) Near.Add(near[i]);
            for (var i = 0; i < Records.Count; i++)
            {
                var zdo = Records[i];
                if (zdo != null && zdo.IsValid() && Near.Add(zdo)) near.Add(zdo);
            }
        }

        /// <summary>
        /// Lays the road window by window; each window is the points first..last, while zones are
        /// loaded out to ahead. Stops on a stop flag, server shutdown, a ground timeout or a failed
        /// piece, then reports once.
        /// </summary>
        IEnumerator Run(Job job)
        {
            var started = Time.realtimeSinceStartup;

            // How the line ended, and the point it reached.
            string failure = null;
            // reached is the index of the last point laid; pieces counts windows laid.
            var reached = 0;
            var pieces = 0;
            // At least 1, so a one-point line still runs once: first=0, last=0, it is laid, and
            // the last <= first check ends the loop.
            var end = Math.Max(1, job.X.Count - 1);

            try
            {
                // Places are read once for the whole line before any window, since they are known
                // without loading zones; circles are never bent.
                if (job.Order.Round && !job.Circle) RoundPlaces(job);

                for (var first = 0; first < end;)
                {
                    if (job.Stop || ZNet.instance == null) break;

                    // With 350 points, first=0 gives last=100 and ahead=200; first=300 gives
                    // last=349 and ahead=349.
                    var last = Math.Min(first + Piece, job.X.Count - 1);
                    // The zones are loaded for two pieces ahead.
                    var ahead = Math.Min(first + 200, job.X.Count - 1);
                    // A piece does not end in the water.
                    if (job.Order.Bridge && !job.Circle)
                    {
                        // PastWater may move last up to ahead, so a window does not stop in the
                        // middle of a crossing and every bridge gets its far bank within one
                        // window.
                        last = PastWater(job, last, ahead);
                    }

                    var tick = Time.realtimeSinceStartup;

                    // The zones cover up to ahead, so the next window's ground is already loading
                    // while this one is laid.
                    SetZones(job, first, ahead);
                    // Polls every quarter second for up to Patience seconds of game time while
                    // Poke requests the zones.
                    var wait = Time.time + Patience;
                    while (!HasGround(job) && !job.Stop && Time.time < wait && ZNet.instance != null) yield return Quarter;
                    if (job.Stop || ZNet.instance == null) break;
                    if (!HasGround(job)) { failure = "земля не подгрузилась за минуту"; break; }

                    // Then the objects of those zones.
                    wait = Time.time + Patience;
                    while ((Pending(job) > 0 || !Settled(job)) && !job.Stop && Time.time < wait && ZNet.instance != null) yield return Quarter;
                    if (job.Stop || ZNet.instance == null) break;
                    var complete = Pending(job) == 0 && Settled(job);
                    // An incomplete window is still levelled and painted, but clearing, bending,
                    // bridges and torches need its objects and are left out.
                    if (!complete)
                    {
                        job.Incomplete++;
                        Plugin.Log.LogWarning(job.Label + ": " + Pending(job) + " objects still not built after a minute; the piece goes without clearing, going round and torches.");
                    }

                    yield return null;
                    yield return null;
                    // Two frames have passed, so the world may have closed; checked again before
                    // the ground is touched.
                    if (job.Stop || ZNet.instance == null || ZDOMan.instance == null) break;

                    // Bends from first to the end of the road round what was found near this
                    // window, so later windows follow the new line.
                    if (complete && job.Order.Round && !job.Circle) RoundAhead(job, first, ahead, last);
                    if (complete && job.Circle) Grow(job);

                    // Built from the points after any bending, so the laid piece matches what was
                    // bent.
                    var stretch = LineOf(job, first, last);
                    failure = Lay(job, stretch, complete);
                    if (failure != null) break;
                    // reached moves only after a successful Lay, so it always names the last point
                    // actually laid.
                    reached = last;
                    pieces++;
                    job.Laid += stretch.Length;

                    // Records the fresh paving in the net so later pieces can spare their torches
                    // near it: a disc for a circle, a strip for a line.
                    var lights = job.Net?.Lights;
                    if (lights != null)
                    {
                        if (job.Circle) lights.AddDisc(job.Net.Index, job.X[0], job.Z[0], job.Half);
                        else lights.AddRoad(job.Net.Index, XsOf(stretch), ZsOf(stretch), job.Half);
                    }

                    // Another frame passes before torches, then the scene is checked again.
                    if (job.Order.Torch > 0)
                    {
                        yield return null;
                        if (ZNet.instance == null || ZNetScene.instance == null) break;

                        if (job.Circle)
                        {
                            if (lights != null)
                            {
                                var xs = new[] { job.X[0] };
                                var zs = new[] { job.Z[0] };
                                // Lamps of the net within the torch ring plus the lamp spacing,
                                // then any on the paving plus PavingSlack, are taken down, so the
                                // ring's own torches replace them.
                                job.Net.Doused += Douse(lights.Take(job.Net.Index, xs, zs, job.Half + Torches.Margin + Apart(job), true));
                                job.Net.Doused += Douse(lights.Take(job.Net.Index, xs, zs, job.Half + PavingSlack, false));
                            }

                            // Posts round the ring, just outside the paving at Torches.Margin,
                            // spaced by the order's spacing.
                            var circle = RoadLine.RingPosts(job.X[0], job.Z[0], job.Half + Torches.Margin, job.Order.Spacing);
                            if (complete) Light(job, circle);
                            else job.Skipped += circle.Count;
                        }
                        else
                        {
                            if (lights != null)
                            {
                                job.Net.Doused += Douse(lights.Take(job.Net.Index, XsOf(stretch), ZsOf(stretch), job.Half + PavingSlack, false));
                            }

                            // Posts along both edges, starting at NextPost; the out parameter
                            // stores where the next piece's first post falls.
                            var posts = stretch.EdgePostsFrom(job.NextPost, job.Order.Spacing, job.Half + Torches.Margin, out job.NextPost);
                            if (job.Spanned != null && job.Spanned.Count > 0)
                            {
                                // Posts standing over a bridged stretch are dropped.
                                posts = OffBridges(stretch, posts, job.Spanned);
                            }
                            if (complete) Light(job, posts);
                            else job.Skipped += posts.Count;
                        }
                    }

                    // Measured again each window, since bending may have changed the road's
                    // length.
                    var total = LengthOf(job);
                    Plugin.Log.LogInfo(job.Label + ": " + (job.Circle ? "circle r=" + job.Half.ToString("0.#", CultureInfo.InvariantCulture) + " m laid, " : Metres(job.Laid) + " of " + Metres(total) + " m laid, ")
                        + job.Zones.Count + " zones, " + (Time.realtimeSinceStartup - tick).ToString("0.0", CultureInfo.InvariantCulture) + " s.");
                    Tell(job.Asker, job.Id, News.Progress, "Сервер кладёт дорожку: " + Metres(job.Laid) + " из " + Metres(total) + " м", PointAt(job, last), job.Laid, total);

                    // A window that did not move forward can only come from a line of a single
                    // point; without this check the loop would never end.
                    if (last <= first) break; // the degenerate sub-one-metre line
                    first = last;
                }
            }
            finally
            {
                // Runs on every way out, a break, an exception or the coroutine being disposed;
                // clearing Zones stops Poke and Keep at once.
                job.Zones.Clear();
                // The record may now be trimmed from _kept and taken back.
                job.Record.Running = false;
                job.Record.End = PointAt(job, reached);
                // Cleared only if no other job took its place.
                if (job == _job) _job = null;
                if (job.Net != null) Hand(job, failure, pieces, reached);
            }

            // Reached only when the loop ended without an exception; builds the final news and log
            // line.
            var entire = LengthOf(job);
            var tail = (job.Order.Smooth && job.Laid > 0f ? ", сглажена" : "")
                + (job.Raised > 0f ? ", поднята над водой: " + Metres(job.Raised) + " м" : "")
                + (job.Bridges > 0 ? ", мостов: " + job.Bridges + " (" + Metres(job.BridgeMetres) + " м)"
                    + (job.Islands > 0 ? ", островов между ними: " + job.Islands : "") : "")
                + (job.Cleared > 0 ? ", снесено: " + job.Cleared : "")
                + (job.Order.Torch > 0 ? ", факелов: " + job.Placed + (job.Skipped > 0 ? ", " + job.Skipped + " некуда поставить" : "") : "")
                + (job.Bends > 0 ? ", обойдено: " + job.Bends : "")
                + (job.Unbent > 0 ? ", обойти не вышло: " + job.Unbent : "")
                + (job.Incomplete > 0 ? ", кусков без сноса и факелов: " + job.Incomplete + " — там не догрузились объекты" : "")
                + (job.ShortOf > 0 ? "\nземля двигается не дальше 8 м — местами не дотянулась" : "");
            var vantage = PointAt(job, reached);
            // Done means no failure, at least one window laid, and the last point reached; a road
            // stopped at point 200 of 349 reports Stopped.
            var done = failure == null && pieces > 0 && reached >= job.X.Count - 1;

            if (failure != null)
            {
                Tell(job.Asker, job.Id, News.Failed, "Дорожка встала на " + Metres(job.Laid) + " из " + Metres(entire) + " м: " + failure + tail,
                    vantage, job.Laid, entire);
            }
            else if (!done)
            {
                Tell(job.Asker, job.Id, News.Stopped, "Укладка остановлена: " + Metres(job.Laid) + " из " + Metres(entire) + " м" + tail,
                    vantage, job.Laid, entire);
            }
            else
            {
                // The width is shown with a decimal comma in the client's news.
                Tell(job.Asker, job.Id, News.Done, "Дорожка " + Metres(entire) + " м готова, ширина "
                    + job.Order.Width.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " м" + tail,
                    vantage, job.Laid, entire);
            }

            // One summary line for the server log, with the same totals in English.
            var verdict = (failure != null ? "failed: " + failure : done ? "done" : "stopped")
                + ": " + (job.Circle ? "a circle of " + job.Half.ToString("0.#", CultureInfo.InvariantCulture) + " m, " : Metres(job.Laid) + " of " + Metres(entire) + " m in " + pieces + " pieces, ")
                + (Time.realtimeSinceStartup - started).ToString("0", CultureInfo.InvariantCulture) + " s, " + job.Record.Before.Count
                + " zones, cleared " + job.Cleared + ", painted " + job.Painted
                + (!job.Order.Smooth && !(job.Raised > 0f) ? "" : ", " + job.ShortOf + " held by the 8 m")
                + (job.Raised > 0f ? ", raised over the water " + Metres(job.Raised) + " m" : "")
                + (job.Bridges > 0 ? ", " + job.Bridges + " bridge(s) over " + Metres(job.BridgeMetres) + " m of water, "
                    + job.BridgeParts + " parts" + (job.Islands > 0 ? ", " + job.Islands + " island(s) between" : "") : "")
                + ", torches " + job.Placed + " placed " + job.Skipped + " skipped"
                + (job.Spared > 0 ? ", " + job.Spared + " spared beside the net's own" : "")
                + (job.Net != null && job.Net.Doused > 0 ? ", " + job.Net.Doused + " of the net's put out" : "")
                + (!job.Circle ? ", went round " + job.Bends + (job.Unbent > 0 ? " (" + job.Unbent + " left standing)" : "") : "")
                + ".";
            Plugin.Log.LogInfo(job.Label + " " + verdict);
        }

        // --- the ground ------------------------------------------------------

        static void Hand(Job job, string failure, int pieces, int laidTo)
        {
            // Copies the job's totals to the net piece; Over is set last.
            var net = job.Net;
            net.Failure = failure;
            // Stopped means no failure but the road did not reach its last point.
            net.Stopped = failure == null && (pieces == 0 || laidTo < job.X.Count - 1);
            net.Laid = job.Laid;
            net.Radius = job.Half;
            net.Cleared = job.Cleared;
            net.Placed = job.Placed;
            net.Skipped = job.Skipped;
            net.Bends = job.Bends;
            net.Unbent = job.Unbent;
            net.Spared = job.Spared;
            net.Raised = job.Raised;
            net.Bridges = job.Bridges;
            net.BridgeMetres = job.BridgeMetres;
            net.Over = true;
        }

        /// <summary>A ring laid on a place with a no-build area grows to that
        /// area's edge, up to RingMost.</summary>
        static void Grow(Job job)
        {
            // The place, if any, whose zone holds the ring's centre.
            var location = Location.GetZoneLocation(new Vector3(job.X[0], 0f, job.Z[0]));
            if (location == null || !location.m_noBuild) return;

            // The place's override radius when it is above zero, else its largest radius, capped
            // at RingMost; a ring of 5 m on a place of radius 20 grows to 20.
            var edge = Mathf.Min(location.m_noBuildRadiusOverride > 0f ? location.m_noBuildRadiusOverride : location.GetMaxRadius(), RingMost);
            // Never shrinks a ring, and ignores growth under a centimetre.
            if (edge <= job.Half + 0.01f) return;

            Plugin.Log.LogInfo(job.Label + ": ring " + job.Half.ToString("0.0", CultureInfo.InvariantCulture) + " → "
                + edge.ToString("0.0", CultureInfo.InvariantCulture) + " m, to the no-build edge of " + location.name + ".");
            job.Half = edge;
            // The blend is worked out again for the new width, and stays zero when the order is
            // not smoothed.
            job.Blend = job.Order.Smooth ? RoadLevel.BlendFor(edge) : 0f;
        }

        /// <summary>Takes down the given lamps; returns how many were there.</summary>
        static int Douse(List<ZDOID> lamps)
        {
            var scene = ZNetScene.instance;
            var store = ZDOMan.instance;
            // Nothing is counted without a scene and an object store.
            if (lamps.Count == 0 || scene == null || store == null) return 0;

            var mine = ZDOMan.GetSessionID();
            var doused = 0;
            foreach (var id in lamps)
            {
                // Lamps whose object is already gone are skipped and not counted.
                var zdo = store.GetZDO(id);
                if (zdo == null) continue;
                var instance = scene.FindInstance(id);
                // A built lamp is claimed and destroyed through the scene; an unbuilt one is
                // claimed and destroyed as an object record.
                if (instance != null)
                {
                    instance.GetComponent<ZNetView>()?.ClaimOwnership();
                    scene.Destroy(instance);
                }
                else
                {
                    zdo.SetOwner(mine);
                    store.DestroyZDO(zdo);
                }
                doused++;
            }
            return doused;
        }

        static float Apart(Job job)
        {
            // With a spacing of 10 m, another net lamp within 5.5 m blocks a torch.
            return job.Order.Spacing * ApartShare;
        }

        static float[] XsOf(RoadLine line)
        {
            var xs = new float[line.Count];
            for (var i = 0; i < xs.Length; i++) xs[i] = line.XAt(i);
            return xs;
        }

        static float[] ZsOf(RoadLine line)
        {
            var zs = new float[line.Count];
            for (var i = 0; i < zs.Length; i++) zs[i] = line.ZAt(i);
            return zs;
        }

        /// <summary>Lays one piece into the ground: remembers the zones,
        /// clears, bridges, levels or raises, paints and saves. Returns why it
        /// failed, or null.</summary>
        static string Lay(Job job, RoadLine piece, bool complete)
        {
            // Failure reasons are returned as news text; Run stops on any of them.
            if (ZDOMan.instance == null || ZNetScene.instance == null) return "сервер закрывается";

            try
            {
                float[] under = null;
                float[] raised = null;
                List<Causeway.Stretch> wet = null;
                var bridge = job.Order.Bridge && !job.Circle;
                // Ground heights are needed for raising an unsmoothed road over water and for
                // bridging; a smoothed road without bridges levels without them here.
                if (!job.Order.Smooth || bridge)
                {
                    under = GroundUnder(piece);
                    // Raise gives the heights the road must keep above the floor; Spans marks the
                    // stretches where those heights rise above the ground.
                    if (under != null) raised = Causeway.Raise(under, StepOf(piece), Floor());
                    if (raised != null) wet = Causeway.Spans(under, raised);
                }

                // Raising blends even when the order has no smoothing, so compilers are taken out
                // to at least half + BlendFor(half) instead of half alone.
                var reach = raised != null ? Mathf.Max(job.Reach, job.Half + RoadLevel.BlendFor(job.Half)) : job.Reach;
                var unloaded = false;
                // A null list means either the ground under the piece is not loaded or its terrain
                // compiler did not come up; the out flag tells which.
                var comps = Ground.CompilersAlong(piece, reach, true, out unloaded);
                if (comps == null) return unloaded ? "земля под куском не подгружена" : "рельеф зоны не поднялся на сервере";

                foreach (var comp in comps)
                {
                    // Every compiler is loaded and its bytes remembered before anything in this
                    // piece changes it; Remember keeps only the first bytes seen.
                    CheckLoadMethod?.Invoke(comp, null);
                    Remember(job.Record, comp);
                }

                // Clearing needs the objects built; a line always clears along its footprint,
                // passing the Clear flag on, while a circle clears only when Clear is ordered.
                if (complete && (!job.Circle || job.Order.Clear))
                {
                    job.Cleared += Clearing.Along(piece, job.Half, job.Order.Clear, true, "Road clearing");
                }

                // Spanned is reset every piece, so spans from an earlier piece never reach this
                // piece's levelling, painting or posts.
                job.Spanned = bridge && complete && wet != null ? Bridge(job, piece, under, wet, comps) : null;
                // A smoothed road is levelled everywhere except under its bridges; an unsmoothed
                // one only has its unbridged wet stretches raised.
                if (job.Order.Smooth) job.ShortOf += Level(job, piece, comps, job.Spanned);
                else if (wet != null) job.ShortOf += RaiseOver(job, piece, comps, raised, wet, job.Spanned);

                var blind = 0;
                foreach (var comp in comps)
                {
                    var paint = RoadPaint.Of(comp);
                    if (paint == null) { blind++; continue; }
                    // Paint goes on the dry stretches only, so bridged water stays unpainted; with
                    // no bridges Dry returns the whole piece.
                    foreach (var dry in Dry(piece.Count, job.Spanned))
                    {
                        job.Painted += paint.Stretch(piece, dry.First, dry.Last, job.Half, job.Paint);
                    }
                }
                // A compiler that gives no paint layer is counted and logged, not failed.
                if (blind > 0)
                {
                    Plugin.Log.LogWarning(job.Label + ": " + blind + " of " + comps.Count + " compilers would not say what is under them; no paint there.");
                }

                var centre = PointAt(job, 0);
                float west, south, east, north;
                piece.Bounds(out west, out south, out east, out north);
                // The centre of the piece's bounding box, at the ground height of the road's first
                // point.
                centre = new Vector3((west + east) * 0.5f, centre.y, (south + north) * 0.5f);
                // Half the box's diagonal plus the reach and 2 m; a straight east-west piece of
                // 100 m with a reach of 3 gives 50 + 3 + 2 = 55 m.
                var radius = new Vector2(east - west, north - south).magnitude * 0.5f + reach + 2f;
                foreach (var comp in comps)
                {
                    Ground.Note(comp, centre, radius);
                    Ground.Save(comp);
                }
                // The refresh covers 16 m more than the noted area.
                Ground.Refresh(centre, radius + 16f);
                return null;
            }
            catch (Exception error)
            {
                Plugin.Log.LogError(job.Label + ": a piece failed: " + error);
                return "ошибка на сервере, см. его лог";
            }
        }

        /// <summary>Levels the piece, skipping the stretches under bridges.</summary>
        static int Level(Job job, RoadLine piece, List<TerrainComp> comps, List<Causeway.Stretch> spanned = null)
        {
            // Ground heights are read again here, after clearing and islands have already changed
            // the terrain.
            var ground = GroundUnder(piece);
            if (ground == null) return 0;
            if (spanned == null || spanned.Count == 0) return LevelAlong(job, piece, ground, comps);

            var moved = 0;
            // Each stretch between bridges is levelled as its own line; a stretch of a single
            // point has nothing to level.
            foreach (var dry in Dry(piece.Count, spanned))
            {
                if (dry.Last <= dry.First) continue;
                var line = new RoadLine();
                var under = new float[dry.Last - dry.First + 1];
                for (var i = dry.First; i <= dry.Last; i++)
                {
                    line.Add(piece.XAt(i), piece.ZAt(i));
                    under[i - dry.First] = ground[i];
                }
                moved += LevelAlong(job, line, under, comps);
            }
            return moved;
        }

        static int LevelAlong(Job job, RoadLine piece, float[] ground, List<TerrainComp> comps)
        {
            // The level profile follows the ground but is kept at or above the floor; every
            // compiler then moves its own heights toward it.
            var profile = RoadLevel.Profile(ground, StepOf(piece), job.Half, Floor());
            var moved = 0;
            var near = new List<int>();
            Heightmap map = null;
            foreach (var comp in comps)
            {
                var zone = Ground.Heights(comp, out map);
                if (zone == null) continue;
                var at = map.transform.position;
                // The heightmap's half extent around its position; a grid of 65 vertices at scale
                // 1 reaches 32 m each way.
                var half = (zone.Size - 1) * 0.5f * zone.Scale;
                // Only segments within Reach of that heightmap's square are handed to
                // RoadLevel.Along.
                piece.SegmentsNear(at.x - half, at.z - half, at.x + half, at.z + half, job.Reach, near);
                moved += RoadLevel.Along(zone, at.x, at.y, at.z, piece, near, profile, job.Half, job.Blend, null);
            }
            return moved;
        }

        /// <summary>The ground height at each point; a point with no ground
        /// takes the last one found. Null when there is none at all.</summary>
        static float[] GroundUnder(RoadLine piece)
        {
            // A point with no height repeats the last one found, and points before the first found
            // stay at 0; heights none, 5, none give 0, 5, 5.
            var under = new float[piece.Count];
            var height = 0f;
            var found = false;
            for (var i = 0; i < piece.Count; i++)
            {
                float at;
                if (Heightmap.GetHeight(new Vector3(piece.XAt(i), 0f, piece.ZAt(i)), out at))
                {
                    height = at;
                    found = true;
                }
                under[i] = height;
            }
            return found ? under : null;
        }

        static float StepOf(RoadLine piece)
        {
            // Average spacing between points; 100 points over 99 m give 1 m.
            return piece.Count <= 1 ? 0f : piece.Length / (piece.Count - 1);
        }

        /// <summary>Raises the wet stretches no bridge was put over.</summary>
        static int RaiseOver(Job job, RoadLine piece, List<TerrainComp> comps, float[] raised, List<Causeway.Stretch> wet, List<Causeway.Stretch> spanned)
        {
            // The blend here comes from the width even when the order is not smoothed.
            var blend = RoadLevel.BlendFor(job.Half);
            var moved = 0;
            var near = new List<int>();
            Heightmap map = null;
            foreach (var stretch in wet)
            {
                // Stretches with a bridge over them are left as water.
                if (spanned != null && spanned.Contains(stretch)) continue;

                var line = new RoadLine();
                var heights = new float[stretch.Last - stretch.First + 1];
                for (var i = stretch.First; i <= stretch.Last; i++)
                {
                    line.Add(piece.XAt(i), piece.ZAt(i));
                    heights[i - stretch.First] = raised[i];
                }

                foreach (var comp in comps)
                {
                    var zone = Ground.Heights(comp, out map);
                    if (zone == null) continue;
                    var at = map.transform.position;
                    var half = (zone.Size - 1) * 0.5f * zone.Scale;
                    line.SegmentsNear(at.x - half, at.z - half, at.x + half, at.z + half, job.Half + blend, near);
                    moved += RoadLevel.Along(zone, at.x, at.y, at.z, line, near, heights, job.Half, blend, null);
                }
                // A one-point stretch counts as the road's full width of raised road.
                job.Raised += line.Count > 1 ? line.Length : job.Half * 2f;
            }
            return moved;
        }

        /// <summary>The stretches of a piece between its bridges.</summary>
        static List<Causeway.Stretch> Dry(int count, List<Causeway.Stretch> spanned)
        {
            // The gaps share their end points with the spans, so with 100 points and spans 20..40
            // and 60..70 the dry stretches are 0..20, 40..60 and 70..99; spans must come in order
            // along the piece.
            var dry = new List<Causeway.Stretch>();
            var from = 0;
            if (spanned != null)
            {
                foreach (var span in spanned)
                {
                    dry.Add(new Causeway.Stretch { First = from, Last = span.First });
                    from = span.Last;
                }
            }
            // The last stretch never ends before it starts, even if the final span reaches the
            // end.
            dry.Add(new Causeway.Stretch { First = from, Last = Math.Max(from, count - 1) });
            return dry;
        }

        /// <summary>Carries the end of a piece on past water, up to ahead.</summary>
        static int PastWater(Job job, int last, int ahead)
        {
            // Heights come from the world generator, the unmodified generated terrain, so they are
            // known before the zone is loaded.
            var world = WorldGenerator.instance;
            if (world == null) return last;

            var floor = Floor();
            while (last < ahead && world.GetHeight(job.X[last], job.Z[last]) < floor) last++;
            return last;
        }

        /// <summary>Puts bridges over the wet stretches that have a bank on
        /// both sides; returns the stretches it spanned.</summary>
        static List<Causeway.Stretch> Bridge(Job job, RoadLine piece, float[] under, List<Causeway.Stretch> wet, List<TerrainComp> comps)
        {
            var spanned = new List<Causeway.Stretch>();
            var scene = ZNetScene.instance;
            if (scene == null || under == null) return spanned;

            // One lane per 2 m of width, at least one; Mathf.RoundToInt rounds halves to even, so
            // widths 1, 5 and 8 give 1, 2 and 4 lanes.
            var lanes = Mathf.Max(1, Mathf.RoundToInt(job.Order.Width / 2f));
            foreach (var stretch in wet)
            {
                // A wet stretch touching either end of the piece has no bank on that side within
                // it, so the fill takes it instead.
                if (stretch.First == 0 || stretch.Last == piece.Count - 1) continue;
                var length = Between(piece, stretch.First, stretch.Last);
                if (length < BridgeLeast) continue;

                // The deck stands at the higher of the two banks, and never below the floor.
                var deck = Mathf.Max(Mathf.Max(under[stretch.First], under[stretch.Last]), Floor());
                Crossing crossing = null;
                string why = null;
                // Tries the fewest spans that could each reach BridgeMost, then one more at a time
                // up to MostSpans, keeping the first plan that fits.
                for (var count = Mathf.Max(1, Mathf.CeilToInt(length / BridgeMost)); count <= MostSpans && crossing == null; count++)
                {
                    crossing = Plan(piece, under, stretch, deck, lanes, job.Order.BridgeRoof, count, out why);
                }
                if (crossing == null)
                {
                    Plugin.Log.LogInfo(job.Label + ": no bridge over " + Metres(length) + " m of water — " + why + "; the fill takes it.");
                    continue;
                }

                // Islands are filled at least as wide as the lanes, one metre each side per lane.
                var half = Mathf.Max(job.Half, lanes * 2f * 0.5f);
                foreach (var island in crossing.Islands)
                {
                    // Islands are raised to the deck here, after the plan was made from the
                    // unraised ground.
                    job.ShortOf += Island(job, piece, comps, island, deck, half);
                }
                var parts = 0;
                foreach (var span in crossing.Bridges)
                {
                    parts += Put(job, scene, span.Parts, span.Start, span.Facing);
                }
                Plugin.Log.LogInfo(job.Label + ": " + crossing.Bridges.Count + " bridge(s) over " + Metres(length) + " m of water"
                    + (crossing.Islands.Count > 0 ? ", " + crossing.Islands.Count + " island(s) of fill between them" : "")
                    + ", " + lanes + " lane(s)" + (job.Order.BridgeRoof ? ", covered" : "")
                    + ", deck at " + deck.ToString("0.0", CultureInfo.InvariantCulture) + ", " + parts + " parts up.");
                job.Bridges += crossing.Bridges.Count;
                job.Islands += crossing.Islands.Count;
                job.BridgeMetres += length;
                job.BridgeParts += parts;
                // Only stretches that got a bridge are returned; the rest stay wet and may be
                // raised by RaiseOver.
                spanned.Add(stretch);
            }
            return spanned;
        }

        /// <summary>Plans a crossing of count spans with islands of fill
        /// between them; null with the reason when it does not fit.</summary>
        static Crossing Plan(RoadLine piece, float[] under, Causeway.Stretch span, float deck, int lanes, bool roofed, int count, out string why)
        {
            why = null;
            var crossing = new Crossing();
            // cuts holds the span's first point, the first and last point of every island, then
            // its last point; each consecutive pair, 0-1, 2-3 and so on, is one span.
            var cuts = new List<int> { span.First };
            if (count > 1)
            {
                var points = span.Last - span.First;
                var length = Between(piece, span.First, span.Last);
                // An island covers 2 to 5 m, a twentieth of the water, turned into points; 120 m
                // of water over 120 points gives 6, clamped to 5 m, so 5 points.
                var size = Mathf.Max(2, Mathf.RoundToInt(Mathf.Clamp(length / 20f, 2f, 5f) * points / Mathf.Max(1f, length)));
                // How far each island may slide from its even split; 120 points and 2 spans give
                // 30 points either way.
                var room = Mathf.Max(3, points / (2 * count));
                var after = span.First;
                for (var n = 1; n < count; n++)
                {
                    // The even split, n/count of the way along the water.
                    var aim = span.First + Mathf.RoundToInt((float)n / count * points);
                    var best = -1;
                    var highest = float.MinValue;
                    for (var at = aim - room; at <= aim + room; at++)
                    {
                        var first = at - size / 2;
                        var last = first + size - 1;
                        if (first <= after || last >= span.Last) continue;
                        // An island must leave at least BridgeLeast of water on either side for
                        // the spans it borders.
                        if (Between(piece, after, first) < BridgeLeast || Between(piece, last, span.Last) < BridgeLeast) continue;
                        var low = Lowest(under, first, last);
                        // Keeps the candidate whose lowest ground is highest, the shallowest place
                        // for fill.
                        if (low <= highest) continue;
                        highest = low;
                        best = first;
                    }
                    if (best < 0)
                    {
                        why = "no room for an island in " + count + " bridges";
                        return null;
                    }
                    // The deck may stand no more than 7.5 m above the island's lowest ground.
                    if (deck - highest > 7.5f)
                    {
                        why = "the water under an island of " + count + " bridges is deeper than the fill reaches";
                        return null;
                    }
                    var island = new Causeway.Stretch { First = best, Last = best + size - 1 };
                    crossing.Islands.Add(island);
                    cuts.Add(island.First);
                    cuts.Add(island.Last);
                    after = island.Last;
                }
            }
            cuts.Add(span.Last);

            // Half the deck width plus 1.5 m, the distance within which a spot counts as standing
            // on an island.
            var reach = lanes * 2f * 0.5f + 1.5f;
            for (var cut = 0; cut + 1 < cuts.Count; cut += 2)
            {
                var from = cuts[cut];
                var to = cuts[cut + 1];
                // The first span starts on the bank's own ground; later spans start at the deck,
                // on the island before them.
                var start = new Vector3(piece.XAt(from), cut == 0 ? under[from] : deck, piece.ZAt(from));
                var way = new Vector3(piece.XAt(to) - start.x, 0f, piece.ZAt(to) - start.z);
                var metres = way.magnitude;
                // Every span must be between BridgeLeast and BridgeMost long, or this span count
                // fails.
                if (metres < BridgeLeast || metres > BridgeMost)
                {
                    why = "a bridge of " + Metres(metres) + " m in " + count;
                    return null;
                }

                var bridge = new Span { Start = start, Facing = Quaternion.LookRotation(way / metres) };
                var facing = bridge.Facing;
                // BridgeLayout asks for the ground under each spot; spots on an island report the
                // deck height, because the island is filled only after the plan is accepted.
                var result = BridgeLayout.Lay(metres, lanes, roofed, deck, start.y, (float across, float along, out float height) =>
                {
                    var spot = start + facing * new Vector3(across, 0f, along);
                    if (OnIsland(piece, crossing.Islands, spot, reach))
                    {
                        height = deck;
                        return true;
                    }
                    return Heightmap.GetHeight(spot, out height);
                }, bridge.Parts);
                // A bridge is planned only over loaded ground; one unloaded spot fails the plan.
                if (result.UnloadedAt >= 0)
                {
                    why = "the ground under a bridge of " + Metres(metres) + " m is not loaded";
                    return null;
                }
                // No parts, or no footing across part of the span, fails this count, and the
                // reason names the gap.
                if (!result.Stands || bridge.Parts.Count == 0)
                {
                    why = "nothing to stand on from " + result.GapFrom + " to " + result.GapTo + " m of a bridge of " + Metres(metres) + " m in " + count;
                    return null;
                }
                crossing.Bridges.Add(bridge);
            }
            return crossing;
        }

        /// <summary>Fills an island between two spans up to the deck and
        /// paints it.</summary>
        static int Island(Job job, RoadLine piece, List<TerrainComp> comps, Causeway.Stretch island, float deck, float half)
        {
            var line = new RoadLine();
            for (var i = island.First; i <= island.Last; i++) line.Add(piece.XAt(i), piece.ZAt(i));
            var heights = new float[line.Count];
            // Every point of the island is raised to the deck height.
            for (var i = 0; i < heights.Length; i++) heights[i] = deck;

            var blend = RoadLevel.BlendFor(half);
            var moved = 0;
            var near = new List<int>();
            Heightmap map = null;
            foreach (var comp in comps)
            {
                var zone = Ground.Heights(comp, out map);
                if (zone == null) continue;
                var at = map.transform.position;
                var reach = (zone.Size - 1) * 0.5f * zone.Scale;
                line.SegmentsNear(at.x - reach, at.z - reach, at.x + reach, at.z + reach, half + blend, near);
                moved += RoadLevel.Along(zone, at.x, at.y, at.z, line, near, heights, half, blend, null);
                var paint = RoadPaint.Of(comp);
                // Islands are painted here, since Lay paints only the dry stretches between
                // bridges.
                if (paint != null) job.Painted += paint.Stretch(line, 0, line.Count - 1, half, job.Paint);
            }
            return moved;
        }

        static bool OnIsland(RoadLine piece, List<Causeway.Stretch> islands, Vector3 at, float reach)
        {
            foreach (var island in islands)
            {
                for (var i = island.First; i <= island.Last; i++)
                {
                    var dx = piece.XAt(i) - at.x;
                    var dz = piece.ZAt(i) - at.z;
                    // Compares squared distances, so no root is taken.
                    if (dx * dx + dz * dz <= reach * reach) return true;
                }
            }
            return false;
        }

        static float Between(RoadLine piece, int a, int b)
        {
            // A straight distance between the two points, not the length along the line.
            var dx = piece.XAt(b) - piece.XAt(a);
            var dz = piece.ZAt(b) - piece.ZAt(a);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        static float Lowest(float[] under, int first, int last)
        {
            // Returns the largest float when first is beyond last.
            var lowest = float.MaxValue;
            for (var i = first; i <= last; i++) lowest = Mathf.Min(lowest, under[i]);
            return lowest;
        }

        /// <summary>Puts up a span's parts; each one is recorded for undo.</summary>
        static int Put(Job job, ZNetScene scene, List<BridgeLayout.Piece> laid, Vector3 start, Quaternion facing)
        {
            // The order's platform id, empty when none was sent, becomes the creator's platform
            // for each part.
            var platform = new PlatformUserID(job.Order.Platform ?? "");
            var put = 0;
            foreach (var part in laid)
            {
                // A part whose prefab the scene does not know is skipped and not counted.
                var prefab = scene.GetPrefab(part.Prefab);
                if (prefab == null) continue;

                // Each part is placed in the span's frame: across, up and along from the start,
                // turned by the span's facing plus its own yaw.
                var made = UnityEngine.Object.Instantiate(prefab, start + facing * new Vector3(part.Across, part.Up, part.Along), facing * Quaternion.Euler(0f, part.Yaw, 0f));
                made.GetComponent<Piece>()?.SetCreator(job.Order.Creator, platform);
                if (job.Order.Solid) Solid.Mark(made);
                var view = made.GetComponent<ZNetView>();
                // Kept for undo in the same list as torches.
                if (view != null && view.IsValid()) job.Record.Torches.Add(view.GetZDO().m_uid);
                put++;
            }
            return put;
        }

        /// <summary>The posts that do not stand on a bridge.</summary>
        static List<RoadLine.Post> OffBridges(RoadLine piece, List<RoadLine.Post> posts, List<Causeway.Stretch> spanned)
        {
            var kept = new List<RoadLine.Post>(posts.Count);
            var along = 0f;
            foreach (var post in posts)
            {
                // The index of the road point nearest the post.
                var at = piece.Nearest(post.X, post.Z, null, out along);
                var over = false;
                foreach (var span in spanned)
                {
                    // Only posts strictly inside a span are dropped; a post nearest a bank end of
                    // the span stays.
                    if (at > span.First && at < span.Last)
                    {
                        over = true;
                        break;
                    }
                }
                if (!over) kept.Add(post);
            }
            return kept;
        }

        /// <summary>Keeps the bytes a zone had before the road first touched it.</summary>
        static void Remember(Record record, TerrainComp comp)
        {
            var view = comp.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Only the first bytes of a zone object are kept, so later pieces touching the same
            // zone do not overwrite what undo restores.
            if (zdo == null || record.Before.ContainsKey(zdo.m_uid)) return;

            var bytes = zdo.GetByteArray(ZDOVars.s_TCData, null);
            // A zone without saved bytes yet is saved first, so there is something to restore.
            if (bytes == null)
            {
                Ground.Save(comp);
                bytes = zdo.GetByteArray(ZDOVars.s_TCData, null);
            }
            // When even that gives no bytes, nothing is remembered and undo leaves that zone as it
            // is.
            if (bytes != null) record.Before[zdo.m_uid] = (byte[])bytes.Clone();
        }

        /// <summary>Puts a torch at each post that has a spot, leaving out
        /// those beside the net's own paving or lamps.</summary>
        static void Light(Job job, List<RoadLine.Post> posts)
        {
            if (posts.Count == 0) return;

            var spot = default(Vector3);
            try
            {
                var prefab = ZNetScene.instance.GetPrefab(Torches.Prefabs[job.Order.Torch]);
                // An unknown torch prefab skips every post of the piece.
                if (prefab == null)
                {
                    job.Skipped += posts.Count;
                    return;
                }

                var pivot = Footing.PivotAboveBase(prefab);
                var platform = new PlatformUserID(job.Order.Platform ?? "");
                var lights = job.Net?.Lights;
                var index = job.Net?.Index ?? -1;
                var apart = Apart(job);
                foreach (var post in posts)
                {
                    // A post with no spot to stand on is counted as skipped.
                    if (!Torches.FindSpot(post, true, out spot))
                    {
                        job.Skipped++;
                        continue;
                    }
                    // For a net piece, a torch is left out on the net's paving or within the apart
                    // distance of another net lamp.
                    if (lights != null && (lights.OnPaving(index, spot.x, spot.z, PavingSlack) || lights.NearLamp(index, spot.x, spot.z, apart)))
                    {
                        job.Spared++;
                        continue;
                    }

                    var torch = Torches.Put(prefab, spot, pivot, true, job.Order.Forever, job.Order.Solid);
                    torch.GetComponent<Piece>()?.SetCreator(job.Order.Creator, platform);
                    var view = torch.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        var id = view.GetZDO().m_uid;
                        job.Record.Torches.Add(id);
                        // The new torch joins the net's lamps, so later pieces keep away from it.
                        lights?.AddLamp(index, !job.Circle, spot.x, spot.z, id);
                    }
                    job.Placed++;
                }
            }
            catch (Exception error)
            {
                // A failure is logged and the remaining posts of this piece go unlit; laying goes
                // on.
                Plugin.Log.LogError(job.Label + ": torches failed: " + error);
            }
        }

        /// <summary>Goes round the game's places along the whole road, except
        /// one the road starts or ends in.</summary>
        static void RoundPlaces(Job job)
        {
            var zones = ZoneSystem.instance;
            // Fewer than three points are never bent.
            if (zones == null || job.X.Count < 3) return;

            var whole = LineOf(job, 0, job.X.Count - 1);
            float west, south, east, north;
            whole.Bounds(out west, out south, out east, out north);

            var first = PointAt(job, 0);
            var last = PointAt(job, job.X.Count - 1);
            var holds = new List<RoadBends.Blocker>();
            foreach (var instance in zones.m_locationInstances.Values)
            {
                // Places without an exterior radius are ignored.
                var radius = instance.m_location != null ? instance.m_location.m_exteriorRadius : 0f;
                if (radius <= 0f) continue;

                var at = instance.m_position;
                // A place of radius 20 on a road of half width 2 gives a reach of 27 m and a
                // blocker of 24 m.
                var reach = radius + PlaceRoom + job.Half + 1f;
                // Cheap bounding-box rejection before the distance to the line is measured.
                if (at.x < west - reach || at.x > east + reach || at.z < south - reach || at.z > north + reach) continue;
                // A place holding the road's start or end point is not gone round.
                if (Flat(at, first) <= radius || Flat(at, last) <= radius) continue;
                if (whole.DistanceTo(at.x, at.z, 0, whole.Count - 1) > reach) continue;

                holds.Add(new RoadBends.Blocker(at.x, at.z, radius + PlaceRoom));
            }
            if (holds.Count == 0) return;

            // The whole line is bent at once, then written back over the job's points from the
            // start.
            var plan = RoadBends.Round(whole, holds, job.Half);
            Count(job, plan, whole.Length);
            if (plan.Taken > 0) Take(job, 0, plan.Line);
            Plugin.Log.LogInfo(job.Label + ": " + holds.Count + " places near it, went round " + plan.Taken
                + (plan.Refused > 0 ? ", " + plan.Refused + " left standing" : "") + ".");
        }

        /// <summary>Reads the blockers near the next stretch and bends the rest
        /// of the road round them.</summary>
        static void RoundAhead(Job job, int first, int ahead, int last)
        {
            // Fewer than three points left to bend is not tried.
            if (job.X.Count - first < 3) return;

            float west, south, east, north;
            LineOf(job, first, ahead).Bounds(out west, out south, out east, out north);
            // The window's box is searched out to the road's reach plus 17 m.
            var near = job.Reach + 1f + 16f;
            var blockers = Clearing.Blockers(west - near, south - near, east + near, north + near,
                PointAt(job, 0), PointAt(job, job.X.Count - 1), job.Order.Clear, new Dictionary<string, int>(), false);
            if (blockers.Count == 0) return;

            var plan = RoadBends.Round(LineOf(job, first, job.X.Count - 1), blockers, job.Half);
            // Refusals are counted only within this window's length; those further on are planned
            // again when their own window comes.
            Count(job, plan, LineOf(job, first, last).Length);
            if (plan.Taken > 0) Take(job, first, plan.Line);
        }

        static void Count(Job job, RoadBends.Plan plan, float within)
        {
            job.Bends += plan.Taken;
            foreach (var bend in plan.Bends)
            {
                // A bend counts as unbent when it was refused and starts within the given length.
                if (bend.Refused != RoadBends.Refusal.None && bend.From <= within) job.Unbent++;
            }
        }

        /// <summary>What was bent is what gets laid.</summary>
        static void Take(Job job, int first, RoadLine bent)
        {
            // Overwrites from first; a bent line longer than the rest is cut off, and a shorter
            // one leaves the remaining points unchanged.
            for (var i = 0; i < bent.Count && first + i < job.X.Count; i++)
            {
                job.X[first + i] = bent.XAt(i);
                job.Z[first + i] = bent.ZAt(i);
            }
        }

        /// <summary>The zones around a stretch: around every eighth point and
        /// around its end.</summary>
        static void SetZones(Job job, int first, int last)
        {
            // Replaces the previous window's zones, so Poke and Keep drop them.
            job.Zones.Clear();
            // Every eighth point is sampled, and the last point is always added.
            for (var i = first; i <= last; i += 8) AddZonesAround(job.Zones, PointAt(job, i));
            AddZonesAround(job.Zones, PointAt(job, last));
        }

        /// <summary>The zones within Margin of a point.</summary>
        static void AddZonesAround(HashSet<Vector2s> into, Vector3 at)
        {
            // Five steps of half a zone each way, the last held to the margin.
            for (var x = -Margin; x < Margin + 32f; x += 32f)
            for (var z = -Margin; z < Margin + 32f; z += 32f)
            {
                // Offsets run -64, -32, 0, 32 and 64 on each axis, 25 samples per point; the set
                // drops zones seen twice.
                into.Add(ZoneSystem.GetZone(at + new Vector3(Mathf.Min(x, Margin), 0f, Mathf.Min(z, Margin))));
            }
        }

        static Func<Vector2s, bool> PokeFor(ZoneSystem system)
        {
            if (system == null || PokeMethod == null) return null;
            // The delegate, or a failed null, is cached per zone system, so a bind failure is
            // logged once per system.
            if (ReferenceEquals(_pokeFor, system)) return _poke;

            _pokeFor = system;
            // Binding does not throw on failure; it returns null, and callers then refuse roads.
            _poke = (Func<Vector2s, bool>)Delegate.CreateDelegate(typeof(Func<Vector2s, bool>), system, PokeMethod, false);
            if (_poke == null) Plugin.Log.LogError("Long roads: ZoneSystem.PokeLocalZone would not bind — they are not laid.");
            return _poke;
        }

        static bool ZoneHasGround(Vector2s zone)
        {
            // A zone has ground once a heightmap exists at its position.
            return Heightmap.FindHeightmap(ZoneSystem.GetZonePos(zone)) != null;
        }

        static bool HasGround(Job job)
        {
            foreach (var zone in job.Zones)
            {
                if (!ZoneHasGround(zone)) return false;
            }
            return true;
        }

        /// <summary>Every zone of the stretch is loaded.</summary>
        static bool Settled(Job job)
        {
            var zones = ZoneSystem.instance;
            // No zone system means nothing is settled, so the wait runs on until the stop or
            // shutdown checks end it.
            if (zones == null) return false;
            foreach (var zone in job.Zones)
            {
                if (!zones.IsZoneLoaded(zone)) return false;
            }
            return true;
        }

        /// <summary>Objects in the stretch's zones that the game has not built yet.</summary>
        static int Pending(Job job)
        {
            // Without a store or scene nothing counts as pending, so the wait does not hold.
            var store = ZDOMan.instance;
            var scene = ZNetScene.instance;
            if (store == null || scene == null) return 0;

            Records.Clear();
            foreach (var zone in job.Zones)
            {
                store.FindSectorObjects(zone, new SimulationDistance(0, 0, false), Records, null);
            }

            var pending = 0;
            for (var i = 0; i < Records.Count; i++)
            {
                var zdo = Records[i];
                if (zdo != null && zdo.IsValid() && !zdo.Created)
                {
                    var prefab = zdo.GetPrefab();
                    // Only objects whose prefab the scene knows can be built, so unknown ones
                    // never hold the wait.
                    if (prefab != 0 && scene.HasPrefab(prefab)) pending++;
                }
            }
            return pending;
        }

        /// <summary>Asks the zone system for the road's zones, every quarter
        /// second: the loaded ones each time, and at most two new ones.</summary>
        internal static void Poke()
        {
            var job = _job;
            // Throttled to once every quarter second of game time.
            if (job == null || job.Zones.Count == 0
                || Time.time - _pokedAt < 0.25f) return;
            _pokedAt = Time.time;

            var zones = ZoneSystem.instance;
            if (zones == null || !zones.LocationsGenerated) return;

            var poke = PokeFor(zones);
            if (poke == null) return;

            var extras = 0;
            foreach (var zone in job.Zones)
            {
                // Zones with ground are asked each time; at most two without ground, and only
                // those the poke accepts count toward the limit.
                if (ZoneHasGround(zone)) poke(zone);
                else if (extras < NewZonesARound && poke(zone)) extras++;
            }
        }

        // --- the road itself -------------------------------------------------

        static RoadLine LineOf(Job job, int first, int last)
        {
            var line = new RoadLine();
            // A last index beyond the points is cut to the final point.
            for (var i = first; i <= last && i < job.X.Count; i++) line.Add(job.X[i], job.Z[i]);
            return line;
        }

        static float LengthOf(Job job)
        {
            var length = 0f;
            for (var i = 1; i < job.X.Count; i++)
            {
                // Measured on the ground plane, point to point.
                length += new Vector2(job.X[i] - job.X[i - 1], job.Z[i] - job.Z[i - 1]).magnitude;
            }
            return length;
        }

        static Vector3 PointAt(Job job, int i)
        {
            // Indices are clamped, so -1 gives the first point.
            i = Mathf.Clamp(i, 0, job.X.Count - 1);
            var at = new Vector3(job.X[i], 0f, job.Z[i]);
            // Ground height where the zone system gives one, else the height of the order's end
            // point.
            at.y = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out var ground) ? ground : job.Order.To.y;
            return at;
        }

        static float Flat(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        static string Metres(float metres)
        {
            // Rounded to whole metres with halves to even, so 12.5 gives 12 and 13.5 gives 14.
            return Mathf.RoundToInt(metres).ToString(CultureInfo.InvariantCulture);
        }
    }
}
