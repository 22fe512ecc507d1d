/*
 * Answers admin requests that arrive over routed RPC: a count of the landmass the admin stands on,
 * a laying of a road net over it, and a stop. Count and Lay run as coroutines on the host
 * behaviour and share static state: _working covers a pass in progress, _cancel abandons it, and
 * _net holds the queued net while Run lays it. A laying floods the land in 32 m cells and picks
 * the marked locations on it. It then builds the link plan, prices an 8 m cost field, searches
 * each road over that field and queues rings and roads as pieces. Run hands the pieces one at a
 * time to RoadJobs, trims each road to its finished rings and reports back to the asker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Briledex.Core.Net;
using Briledex.Core.Terrain;
using BepInEx.Logging;
using UnityEngine;

namespace Briledex.Server
{
    using static RoadNetPlan;

    // The server's read of the land an admin stands on, and — asked for the laying — the road net
    // cut over it, laid in the server's hands.
    //
    // Counting: the land is found by walking outward from the admin's own cell, and the runestones,
    // the boss altars, the forge and the spawn met on it are told by their location's prefab name.
    //
    // Laying: the same count, then every cell of the land priced by steepness, cutting and water,
    // each road searched as the cheapest way over that price (laid straight where no way is found),
    // and the circles and roads handed one at a time to the road jobs' own machinery.
    //
    // One laying at a time, through the server's own tick.
    internal sealed class RoadNet
    {
        // The land is walked in cells this many metres across, up to this many cells.
        private const float LandStep = 32f;
        /// <summary>
        /// Flood stops adding cells at this count: 200000 cells of 32 m by 32 m is about 204.8 km².
        /// </summary>
        private const int LandCellsMost = 200000;
        // The cell of the priced field.
        private const float PlanStep = 8f;
        // The price of a way over the land: steepness, cutting, the fill over low ground.
        private const float Cliff = 1f;
        private const float ClimbMost = 2f;
        /// <summary>
        /// Grade at which a cell's steepness term reaches SteepCost: a rise of 0.35 gives (0.35 /
        /// 0.35)² × 9 = 9 on top of the base price of 1.
        /// </summary>
        private const float EasyGrade = 0.35f;
        private const float SteepCost = 9f;
        /// <summary>
        /// Price stamped under a laid road's half width, below the 1 of flat open ground, so later
        /// searches prefer to run along roads already planned.
        /// </summary>
        private const float RoadCost = 0.45f;
        /// <summary>
        /// Price given in the fallback search to opened shut cells, so a road climbs over them only
        /// when nothing cheaper joins its ends.
        /// </summary>
        private const float HardCost = 500f;
        /// <summary>
        /// Fixed price on a cell that needs fill to sit a metre over the water, plus WetCostAMetre
        /// for each metre of that fill; 2 m of fill adds 3 + 2 × 2 = 7.
        /// </summary>
        private const float WetCost = 3f;
        private const float WetCostAMetre = 2f;
        /// <summary>
        /// A cell whose lift to a metre over the water is more than this is shut outright.
        /// </summary>
        private const float FillMost = 6f;
        /// <summary>
        /// Passes and pull handed to Ease when it smooths a found path.
        /// </summary>
        private const int EasePasses = 600;
        private const float EasePull = 0.5f;
        /// <summary>
        /// Smallest ring radius; MarksOn clamps each location's exterior radius into RingLeast to
        /// LandStep, so rings run from 8 to 32 m.
        /// </summary>
        private const float RingLeast = 8f;
        private const float CellReach = 0.71f;
        /// <summary>
        /// Blur width, in cells, for the smoothed heights used when the ask wants smooth roads.
        /// </summary>
        private const int EvenCells = 2;
        /// <summary>
        /// Cutting costs 0.15 a metre, and past six metres it also costs DeepCut times the square
        /// of the excess; see CutCost.
        /// </summary>
        private const float CutPerMetre = 0.15f;
        private const float DeepCut = 2f;
        // The roads out of the spawn and the short cuts laid over the spanning tree.
        private const int SpawnRoads = 3;
        /// <summary>
        /// Passed with ShortcutSaves and ShortcutsMost to Shortcuts, which returns how many short
        /// cuts it added.
        /// </summary>
        private const float ShortcutTimes = 4f;
        private const float ShortcutSaves = 1500f;
        private const int ShortcutsMost = 6;
        /// <summary>
        /// Seconds of work each loop does per frame before it yields: 30 ms.
        /// </summary>
        private const float Slice = 0.03f;
        /// <summary>
        /// Run tells the asker its progress after every tenth piece and after the last.
        /// </summary>
        private const int SayEvery = 10;
        /// <summary>
        /// Compared with the lowercased location names in KindOf.
        /// </summary>
        private const string SpawnSpot = "starttemple";
        private const string ForgeSpot = "ancientupgradestation";
        // The bosses' altars, by their location names.
        private static readonly HashSet<string> BossSpots = new HashSet<string>
            { "eikthyrnir", "gdking", "bonemass", "dragonqueen", "goblinking",
                "mistlands_dvergrbossentrance1", "faderlocation", "dn_bossroom" };
        // Half a second between looks while the road work is busy.
        private static readonly WaitForSeconds Half = new WaitForSeconds(0.5f);
        /// <summary>
        /// Runs the Count, Lay and Run coroutines.
        /// </summary>
        private readonly MonoBehaviour _host;
        /// <summary>
        /// Receives each net piece through Take.
        /// </summary>
        private readonly RoadJobs _roads;
        /// <summary>
        /// The router the handlers were registered on; Tick registers them again only when this
        /// instance changes.
        /// </summary>
        private ZRoutedRpc _listening;
        // One pass over the land at a time: a count or a plan under way.
        private static bool _working;
        /// <summary>
        /// Set by OnStop while a count or plan runs. Flood, Price and Lay's road loop check it and
        /// leave, and Lay's finally clears it.
        /// </summary>
        private static bool _cancel;
        /// <summary>
        /// The net Run is laying. It is non-null from the end of Lay until Run finishes, and the
        /// static OnAsk and OnStop read it to refuse or stop.
        /// </summary>
        private static Net _net;

        internal RoadNet(MonoBehaviour host, RoadJobs roads)
        {
            _host = host;
            _roads = roads;
        }

        /// <summary>
        /// True while a planned net is queued or being laid, including the time Run waits on other
        /// road jobs.
        /// </summary>
        internal static bool Laying => _net != null;

        /// <summary>
        /// Summary text built from the same constants the plan uses, so it follows any change to
        /// SpawnRoads, ShortcutsMost or PlanStep.
        /// </summary>
        internal static string Describe() =>
            "Road net: runestones, altars, the forge and the spawn of the land an admin stands on, " +
            "tied by the shortest tree, " + SpawnRoads + " roads out of the spawn and up to " +
            ShortcutsMost + " short cuts; each road found over the cost of the ground (" +
            PlanStep.ToString("0", CultureInfo.InvariantCulture) + " m cells), laid with the long " +
            "road's machinery, circles first and the roads from rim to rim after, a road over the " +
            "water raised a metre over it.";

        /// <summary>
        /// Called repeatedly; registers the ask and stop handlers once for each ZRoutedRpc instance
        /// it sees, so a router created afresh gets them too.
        /// </summary>
        internal void Tick()
        {
            var routed = ZRoutedRpc.instance;
            // ReferenceEquals keeps the handlers from being registered twice on the same router.
            if (routed == null || ReferenceEquals(routed, _listening)) { return; }

            _listening = routed;
            routed.Register<ZPackage>("Briledex_RoadNet", OnAsk);
            routed.Register<int>("Briledex_RoadNetStop", OnStop);
        }

        /// <summary>
        /// Checks an ask in a fixed order and answers the first failure with a Refused news. The
        /// order is: the package reads, the sender is an admin, the ask is readable, no pass is
        /// under way, no net is being laid, no long road is busy when laying, the world is ready,
        /// and the numbers are finite. Only then does it clamp the road settings and start Count or
        /// Lay.
        /// </summary>
        private void OnAsk(long sender, ZPackage package)
        {
            var asker = Senders.SenderPeer();
            RoadNets.Ask ask;
            string who;
            // A package that throws on reading gets no reply, only a log line.
            try { ask = RoadNets.Ask.Read(package); }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Road net: an ask from " + Senders.SenderName() +
                    " would not read: " + exception.Message);
                return;
            }

            // The admin check comes after the read so that a refusal can carry the ask's id
            // whenever the package read.
            if (!Senders.FromAdmin(out who))
            {
                Plugin.Log.LogWarning("Road net asked by " + who + ", who is not an admin — refused.");
                Tell(asker, ask == null ? 0 : ask.Id, RoadNets.News.Refused,
                    "Сеть дорог сервер кладёт только админу");
                return;
            }

            // Read returning null is answered as an ask from a mod of another version.
            if (ask == null)
            {
                Tell(asker, 0, RoadNets.News.Refused,
                    "У тебя мод другой версии: сервер твою просьбу не прочтёт");
                return;
            }

            if (_working)
            {
                Tell(asker, ask.Id, RoadNets.News.Refused, "Сервер ещё считает сеть — подожди");
                return;
            }

            // The new asker takes over the running net's progress news, and the reply carries how
            // far the net has got.
            if (_net != null)
            {
                _net.Asker = asker;
                Tell(asker, ask.Id, RoadNets.News.Refused,
                    "Сервер уже кладёт сеть — дождись её или останови", _net.Done, _net.Queue.Count);
                return;
            }

            // Only a laying waits for a busy long-road job; a count touches no road jobs.
            if (ask.Lay && RoadJobs.Busy)
            {
                Tell(asker, ask.Id, RoadNets.News.Refused,
                    "Сервер сейчас кладёт длинную дорожку — дождись её, потом клади сеть");
                return;
            }

            var zone = ZoneSystem.instance;
            if (zone == null || WorldGenerator.instance == null ||
                !zone.LocationsGenerated || !Briledex.Core.Terrain.Ground.Ready)
            {
                Tell(asker, ask.Id, RoadNets.News.Refused,
                    "Мир на сервере ещё не готов — попробуй через несколько секунд");
                return;
            }

            // A non-finite position or road setting is refused before anything uses it as a
            // coordinate.
            if (!Real(ask.At.x) || !Real(ask.At.z) || !ask.Roads.Finite())
            {
                Plugin.Log.LogWarning("Road net " + ask.Id + " from " + who + " carried a non-number.");
                Tell(asker, ask.Id, RoadNets.News.Refused, "Просьба пришла битой — нажми ещё раз");
                return;
            }

            var roads = ask.Roads;
            // Width is kept within 1 to 8 m and torch spacing within 4 to 50 m, whatever the
            // client sent.
            roads.Width = Mathf.Clamp(roads.Width, 1f, 8f);
            roads.Spacing = Mathf.Clamp(roads.Spacing, 4f, 50f);
            // A torch the server does not know is the common one.
            if (roads.Torch < 0 || roads.Torch >= Torches.Prefabs.Length) { roads.Torch = 0; }

            Tell(asker, ask.Id, RoadNets.News.Progress,
                ask.Lay
                    ? "Сервер обводит материк и прокладывает сеть…"
                    : "Сервер обводит материк…");

            // Set before the coroutine starts, so a second ask in the same frame is refused; the
            // coroutine's finally clears it.
            _working = true;
            _cancel = false;
            _host.StartCoroutine(ask.Lay
                ? Lay(ask, asker, who)
                : Count(ask, asker, who));
        }

        // Stop, in either phase: a laying finishes the piece in hand and stops; a count or a plan
        // still under way is abandoned.
        private static void OnStop(long sender, int id)
        {
            var asker = Senders.SenderPeer();
            string who;
            if (!Senders.FromAdmin(out who))
            {
                Plugin.Log.LogWarning("Road net: a stop asked by " + who + ", who is not an admin — refused.");
                return;
            }

            // A net being laid is stopped through its Stop flag and RoadJobs.StopNet; Run then
            // leaves after the piece in hand, and this asker gets the closing news.
            if (_net != null)
            {
                _net.Asker = asker;
                _net.Stop = true;
                RoadJobs.StopNet();
                Plugin.Log.LogInfo("Road net: stop asked by " + who + ".");
                Tell(asker, _net.Id, RoadNets.News.Progress,
                    "Останавливаю сеть: допишу дорогу или круг в руках", _net.Done, _net.Queue.Count);
            }
            else if (_working)
            {
                // Only the flag is set here; Flood, Price and Lay's loop see it, and Lay's finally
                // sends the Stopped news.
                _cancel = true;
                Plugin.Log.LogInfo("Road net: the plan stopped by " + who + ".");
            }
            else
            {
                Tell(asker, id, RoadNets.News.Stopped, "Сеть сейчас не кладётся");
            }
        }

        // peer 0 is the admin's own game on a listen server: nothing is sent there.
        private static void Tell(long peer, int id, RoadNets.News news, string text,
            int done = 0, int total = 0)
        {
            if (peer == 0 || ZRoutedRpc.instance == null) { return; }

            // Every news goes out on one client RPC, packed by RoadNets.Say with the done and
            // total counts.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Briledex_RoadNetNews",
                RoadNets.Say(id, news, text, done, total));
        }

        // The count, and nothing more: the land's area, the marks on it by kind, and the
        // straight-line length of the net that would join them.
        private IEnumerator Count(RoadNets.Ask ask, long asker, string who)
        {
            // The try/finally releases _working however the coroutine ends, including the early
            // yield breaks.
            try
            {
                var land = new HashSet<long>();
                // Yielding the Flood enumerator runs it as a nested coroutine, and this one
                // resumes when it finishes.
                yield return Flood(ask.At.x, ask.At.z, land);
                // No cells means that both the admin's spot and his cell's middle were at or under
                // the water.
                if (land.Count == 0)
                {
                    Tell(asker, ask.Id, RoadNets.News.Refused,
                        "Ты стоишь не на суше — с воды материк не обвести");
                    yield break;
                }

                var census = new Dictionary<string, int>();
                // Mountain marks go into inTheHills instead of the list unless the ask allows
                // mountains; census gathers every location name on the land for the log.
                var marks = MarksOn(land, ask.Mountains, out int inTheHills, census);
                // Each cell stands for 32 × 32 = 1024 m²: 1000 cells gives 1.024 km², shown as
                // 1,0.
                var land_km2 = land.Count * (LandStep * LandStep) / 1000000f;
                var builder = new StringBuilder();
                builder.Append("Материк: ").Append(Num(land_km2, "0.0")).Append(" км². ");
                if (marks.Count == 0)
                {
                    builder.Append("Ни камней с надписями, ни алтарей на нём нет — класть не к чему");
                    if (inTheHills > 0)
                    {
                        builder.Append(" (на горе пропущено меток: ").Append(inTheHills).Append(" — плитка «Горы»)");
                    }

                    Tell(asker, ask.Id, RoadNets.News.Report, builder.ToString());
                    Plugin.Log.LogInfo("Road net counted for " + who + ": " +
                        builder.Replace("\n", " ") + ".");
                    LogCensus(census);
                    yield break;
                }

                // Here the plan is built only for its link count and straight-line metres; nothing
                // is priced or searched.
                var plan = Whole(marks);
                var runes = 0;
                var altars = 0;
                var forges = 0;
                var hasSpawn = false;
                // A mark that is not a stone, an altar or a forge is the spawn, the only other
                // kind.
                foreach (var mark in marks)
                {
                    if (mark.Kind == Kind.Stone) { runes++; }
                    else if (mark.Kind == Kind.Boss) { altars++; }
                    else if (mark.Kind == Kind.Forge) { forges++; }
                    else { hasSpawn = true; }
                }

                builder.Append("Камней: ").Append(runes)
                    .Append(", алтарей: ").Append(altars)
                    .Append(", кузниц: ").Append(forges)
                    .Append(", спавн: ").Append(hasSpawn ? "есть" : "не на этом материке")
                    .Append(".\nСеть — ").Append(Num(plan.Metres / 1000f, "0.0"))
                    .Append(" км по прямой, дорог ").Append(plan.Links.Count);
                if (plan.Shortcuts > 0)
                {
                    builder.Append(", из них срезок ").Append(plan.Shortcuts)
                        .Append(" на ").Append(Num(plan.ShortcutMetres / 1000f, "0.0"))
                        .Append(" км");
                }

                // Each mark gets one ring, so the ring count is the mark count.
                builder.Append(". Кругов ").Append(marks.Count).Append(": ")
                    .Append(Rings(marks))
                    .Append(" — каждый дорастёт до края запрета стройки, если тот шире");
                if (inTheHills > 0)
                {
                    builder.Append(".\nНа горе пропущено меток: ").Append(inTheHills)
                        .Append(" — туда сеть не ходит (плитка «Горы»)");
                }

                // The total offered is rings plus roads, the pieces a laying of this plan starts
                // from before wards and water leave some out.
                Tell(asker, ask.Id, RoadNets.News.Report, builder.ToString(),
                    total: marks.Count + plan.Links.Count);
                Plugin.Log.LogInfo("Road net counted for " + who + " at " + ask.At.ToString("F0") +
                    ": " + builder.Replace("\n", " ") + ".");
                LogCensus(census);
            }
            finally
            {
                _working = false;
            }
        }

        // The circles' radii by kind, least to most.
        private static string Rings(List<Mark> marks)
        {
            var builder = new StringBuilder();
            foreach (var kind in new[] { Kind.Spawn, Kind.Boss, Kind.Forge, Kind.Stone })
            {
                var least = float.MaxValue;
                var most = 0f;
                foreach (var mark in marks)
                {
                    if (mark.Kind != kind) { continue; }

                    least = Mathf.Min(least, mark.Radius);
                    most = Mathf.Max(most, mark.Radius);
                }

                // A kind with no marks keeps most at 0 and is skipped; any real radius is at least
                // RingLeast.
                if (most <= 0f) { continue; }

                if (builder.Length > 0) { builder.Append(", "); }

                // One radius when every mark of a kind shares it, else a range such as 8–32 м.
                builder.Append(kind == Kind.Forge ? "кузница " :
                        kind == Kind.Boss ? "алтари " :
                        kind == Kind.Spawn ? "спавн " : "камни ")
                    .Append(least < most ? Metres(least) + "–" + Metres(most) + " м" : Metres(least) + " м");
            }

            return builder.ToString();
        }

        private static void LogCensus(Dictionary<string, int> census)
        {
            if (census.Count == 0) { return; }

            var entries = new List<string>(census.Keys);
            // An ordinal sort gives the same order on every machine, whatever its culture.
            entries.Sort(StringComparer.Ordinal);
            var builder = new StringBuilder();
            foreach (var entry in entries)
            {
                if (builder.Length > 0) { builder.Append(", "); }

                builder.Append(entry).Append(' ').Append(census[entry]);
            }

            Plugin.Log.LogInfo("Road net: this land holds " + builder + ".");
        }

        // The laying: the land and its marks, the plan, the priced field, each road searched over
        // it, then the pieces handed to Run.
        private IEnumerator Lay(RoadNets.Ask ask, long asker, string who)
        {
            // The finally clears _working, sends the Stopped news if a stop came before a net was
            // stored, and clears _cancel for the next pass.
            try
            {
                var land = new HashSet<long>();
                yield return Flood(ask.At.x, ask.At.z, land);
                // A cancelled flood leaves the land only partly walked, so the laying leaves
                // before using it.
                if (_cancel) { yield break; }
                if (land.Count == 0)
                {
                    Tell(asker, ask.Id, RoadNets.News.Refused,
                        "Ты стоишь не на суше — с воды материк не обвести");
                    yield break;
                }

                // No census is gathered for a laying.
                var marks = MarksOn(land, ask.Mountains, out int inTheHills, null);
                if (marks.Count == 0)
                {
                    Tell(asker, ask.Id, RoadNets.News.Refused,
                        "Ни камней, ни алтарей на этом материке — класть не к чему");
                    yield break;
                }

                Tell(asker, ask.Id, RoadNets.News.Progress,
                    "Прокладываю сеть по цене земли — это может занять минуту");
                // Start of the planning time reported in the log.
                var began = Time.realtimeSinceStartup;
                // Half the road width, at least 0.75 m; a width of 4 gives 2. It widens every shut
                // disc through Keep and sets the width of the cheap strip each road leaves behind.
                var half = Mathf.Max(ask.Roads.Width * 0.5f, 0.75f);

                // The same plan Count reports, so a laying follows the links the count showed.
                var plan = Whole(marks);

                var priced = new Priced();
                // Price leaves priced.Field null when it is cancelled or the world is missing, and
                // either case ends the laying.
                yield return Price(land, half, ask.Roads.Smooth, priced);
                if (_cancel || priced.Field == null) { yield break; }

                // Shut discs go round every location and then every ward; PlanRoad reopens the
                // ground round each road's own ends, one road at a time.
                Places(priced.Field, half);
                Wards(priced, half);

                // The hub the pieces are ordered from: the spawn, else the mark nearest the admin.
                var hub = 0;
                var least = float.MaxValue;
                for (var index = 0; index < marks.Count; index++)
                {
                    // The first spawn wins outright; until one is met, the mark nearest the admin
                    // so far is kept.
                    if (marks[index].Kind == Kind.Spawn) { hub = index; break; }

                    var distance = Flat(marks[index].At, ask.At);
                    if (distance < least) { least = distance; hub = index; }
                }

                // Order returns the steps to lay from the hub, each either a ring (Mark set) or a
                // road (Edge set); the predicate passed picks every mark but the stones.
                var order = RoadNetPlan.Order(plan.Spots, plan.Links, hub,
                    index => marks[index].Kind != Kind.Stone);

                var net = new Net { Id = ask.Id, Asker = asker };
                // One search reads the shared field, so each road's cheap strip written into it is
                // seen by every later search.
                var search = new Search(priced.Field);
                var planned = 0;
                var straight = 0;
                var climbed = 0;
                var warded = 0;
                var roadsAll = 0;
                var ringsAll = 0;
                var ringNo = 0;
                var roadNo = 0;
                var overWater = 0;
                // Every circle laid, by its mark: a road's ends are the circles it joins.
                var ringOf = new Dictionary<int, RoadJobs.NetPiece>();
                // Straight-line length between the marks of each kept road, for the report.
                var metres = 0f;
                var sliceStart = Time.realtimeSinceStartup;
                // Roads are counted first so that labels can read as road 3/12.
                foreach (var building in order)
                {
                    if (building.Edge >= 0) { roadsAll++; }
                }

                // Every step that is not a road is a ring.
                ringsAll = order.Count - roadsAll;
                foreach (var planned_step in order)
                {
                    if (_cancel) { yield break; }

                    // Rings are queued as they are met. A road step looks up its marks in ringOf,
                    // so only rings queued before it become that road's ends.
                    if (planned_step.Mark >= 0)
                    {
                        // A circle under a ward is left out.
                        var mark = marks[planned_step.Mark];
                        // The ward test uses the ring radius plus, for smooth roads, BlendFor's
                        // width, so the ground reshaped round the ring is tested too.
                        if (UnderAWard(priced, mark.At, mark.Radius + (ask.Roads.Smooth
                            ? Briledex.Core.Terrain.RoadLevel.BlendFor(mark.Radius) : 0f)))
                        {
                            warded++;
                            continue;
                        }

                        var ring = new RoadJobs.NetPiece
                        {
                            Label = "Road net ring " + (++ringNo) + "/" + ringsAll + " (" + mark.Name + ")",
                            Circle = true,
                            Radius = mark.Radius,
                            Order = ask.Roads,
                        };
                        ring.X.Add(mark.At.x);
                        ring.Z.Add(mark.At.z);
                        net.Queue.Add(ring);
                        // Recorded only for rings actually queued; a warded ring leaves its roads
                        // without that end, and Trim then keeps that end whole.
                        ringOf[planned_step.Mark] = ring;
                        continue;
                    }

                    var link = plan.Links[planned_step.Edge];
                    var from = marks[link.A];
                    var to = marks[link.B];
                    var road = new RoadJobs.NetPiece
                    {
                        Label = "Road net road " + (++roadNo) + "/" + roadsAll + " (" +
                            from.Name + " → " + to.Name + ")",
                        Order = ask.Roads,
                    };
                    // These references let Run trim the road once its rings have been laid.
                    if (ringOf.TryGetValue(link.A, out var circle)) { road.FromRing = circle; }
                    if (ringOf.TryGetValue(link.B, out var circleB)) { road.ToRing = circleB; }

                    // A road with no way over the land whose straight line wants more fill than
                    // can be raised is left out; its marks stay circles.
                    var found = PlanRoad(priced, search, road, from, to, half, out var overbridged);
                    // Only roads with no way found whose straight line wants over 7.5 m of fill
                    // are left out; a found road is kept however wet it is.
                    if (!found && road.MostFill > 7.5f)
                    {
                        overWater++;
                        Plugin.Log.LogInfo(road.Label + ": no way over the land, and the straight way goes " +
                            "over " + road.WetMetres.ToString("0", CultureInfo.InvariantCulture) +
                            " m of water wanting " + road.MostFill.ToString("0.0", CultureInfo.InvariantCulture) +
                            " m of fill — left out.");
                        continue;
                    }

                    if (found) { planned++; }
                    else { straight++; }

                    // overbridged is PlanRoad's climbed: a way that was found only over the opened
                    // hard ground.
                    if (overbridged) { climbed++; }
                    metres += Flat(from.At, to.At);
                    net.Queue.Add(road);
                    // Planning yields after each Slice of roads; skipped rings and left-out roads
                    // continue before they reach this check.
                    if (Time.realtimeSinceStartup - sliceStart > Slice) { yield return null; sliceStart = Time.realtimeSinceStartup; }
                }

                // Sums over the queued roads for the log and the admin's report; rings are
                // skipped.
                var roadsAlone = 0;
                var crossings = 0;
                var deeper = 0;
                var wetMetres = 0f;
                var mostFill = 0f;
                foreach (var piece in net.Queue)
                {
                    if (piece.Circle) { continue; }

                    roadsAlone++;
                    if (piece.WetMetres <= 0f) { continue; }

                    crossings++;
                    wetMetres += piece.WetMetres;
                    mostFill = Mathf.Max(mostFill, piece.MostFill);
                    // A fill over 8 m counts as deeper, the same 8 m the report names.
                    if (piece.MostFill > 8f) { deeper++; }
                }

                Plugin.Log.LogInfo("Road net " + ask.Id + " planned for " + who + " in " +
                    (Time.realtimeSinceStartup - began).ToString("0.0", CultureInfo.InvariantCulture) + " s: field " +
                    priced.Field.Wide + "x" + priced.Field.High + " of " +
                    PlanStep.ToString("0", CultureInfo.InvariantCulture) + " m, " +
                    priced.Wards.Count + " wards; " + roadsAlone + " roads (" + planned +
                    " over the cost of the ground, " + straight + " straight, " + climbed +
                    " climbing over), " + (net.Queue.Count - roadsAlone) + " circles, " + warded +
                    " circles under wards left out; " + crossings + " roads over the water for " +
                    wetMetres.ToString("0", CultureInfo.InvariantCulture) + " m, fill up to " +
                    mostFill.ToString("0.0", CultureInfo.InvariantCulture) + " m, " + deeper +
                    " deeper than the 8 m; " + overWater +
                    " left out, no way over the land and deep water straight.");

                var report = new StringBuilder();
                report.Append("Сеть: дорог ").Append(roadsAlone)
                    .Append(" (").Append(Num(metres / 1000f, "0.0")).Append(" км по прямой");
                if (plan.Shortcuts > 0)
                {
                    report.Append(", срезок ").Append(plan.Shortcuts);
                }

                report.Append("), кругов ").Append(net.Queue.Count - roadsAlone).Append(".\n");
                report.Append(straight == 0
                    ? "Все дороги проложены в обход того, что нельзя пересекать"
                    : "В обход проложено " + planned + ", прямыми — " + straight +
                        ": им прохода не нашлось");
                if (climbed > 0)
                {
                    report.Append(", перелезать пришлось ").Append(climbed);
                }

                if (overWater > 0)
                {
                    report.Append(".\nБез дороги — ").Append(overWater).Append(": по суше туда прохода нет, ")
                        .Append("а по прямой вода глубже, чем игра даёт насыпать; метки там остаются кругами");
                }

                if (crossings > 0)
                {
                    report.Append(".\nЧерез воду — дорог ").Append(crossings).Append(" (")
                        .Append(Num(wetMetres, "0")).Append(" м): ")
                        .Append(ask.Roads.Bridge
                            ? "перекину мостами, где они устоят, а где нет — насыпью на метр над водой, выше всего — "
                            : "подниму их насыпью на метр над водой, выше всего — ")
                        .Append(Num(mostFill, "0.#")).Append(" м");
                }

                if (deeper > 0)
                {
                    report.Append(". У ").Append(deeper)
                        .Append(" из них вода глубже, чем игра даёт насыпать (8 м): там полотно останется под водой");
                }

                if (warded > 0)
                {
                    report.Append(".\nКругов под чужими оберегами пропущено: ").Append(warded);
                }

                if (inTheHills > 0)
                {
                    report.Append(".\nНа горе пропущено меток: ").Append(inTheHills);
                }

                report.Append(".\nНачал — можно заниматься своим. Остановить — «Остановить сеть»");

                // When everything was left out, no net is stored, so Laying stays false and the
                // finally sends nothing, as _cancel is not set.
                if (net.Queue.Count == 0)
                {
                    Tell(asker, ask.Id, RoadNets.News.Refused,
                        "Класть нечего: все круги под оберегами, а дорог нет");
                    yield break;
                }

                // No yield lies between storing _net and starting Run, so OnStop sees either a
                // plan still working or a net being laid.
                _net = net;
                Tell(asker, ask.Id, RoadNets.News.Taken, report.ToString(), total: net.Queue.Count);
                // Run is its own coroutine: this one ends here and its finally releases _working
                // while the net goes on being laid.
                _host.StartCoroutine(Run(net));
            }
            finally
            {
                _working = false;
                // A Stopped news is sent only for a stop that came before a net was stored; a
                // stopped net reports through Run.
                if (_cancel && _net == null)
                {
                    Tell(asker, ask.Id, RoadNets.News.Stopped,
                        "Сеть отменена до укладки — ничего не тронуто");
                }

                _cancel = false;
            }
        }

        // One piece at a time, each after the one before it is over, waiting while the road jobs
        // are busy; a road whose ends' circles meet is skipped.
        private IEnumerator Run(Net net)
        {
            // Taken before the try so that the closing report can state the total minutes.
            var began = Time.realtimeSinceStartup;
            try
            {
                // The loop ends when every piece is done, a stop is asked for, or ZNet goes away.
                while (net.Done < net.Queue.Count && !net.Stop && ZNet.instance != null)
                {
                    // Other road jobs go first; the net looks again every half second.
                    while (RoadJobs.Busy && !net.Stop && ZNet.instance != null) { yield return Half; }

                    if (net.Stop || ZNet.instance == null) { break; }

                    var piece = net.Queue[net.Done];
                    // Every piece is handed the net's one lights record.
                    piece.Lights = net.Lights;
                    // The piece learns its place in the queue.
                    piece.Index = net.Done;
                    // Rings are never trimmed. A road is trimmed the first time it comes up, after
                    // the rings before it have been laid, and Trimmed keeps a refused and retried
                    // road from being cut twice.
                    if (!piece.Circle && !piece.Trimmed && !Trim(piece))
                    {
                        Plugin.Log.LogInfo(piece.Label +
                            ": the circles at its ends meet, nothing left to lay between them.");
                        net.Done++;
                        continue;
                    }

                    // A refused take is retried on the same piece after half a second.
                    if (!_roads.Take(piece))
                    {
                        yield return Half;
                        continue;
                    }

                    // Waits until the road job marks the piece over; ZNet going away ends the
                    // whole run.
                    while (!piece.Over && ZNet.instance != null) { yield return Half; }
                    if (ZNet.instance == null) { break; }

                    net.Doused += piece.Doused;
                    net.Spared += piece.Spared;
                    net.Bridges += piece.Bridges;
                    net.BridgeMetres += piece.BridgeMetres;
                    net.Raised += piece.Raised;
                    if (piece.Failure != null) { net.Failed++; }
                    // A piece cut short by this net's own stop is not counted as done.
                    if (piece.Stopped && net.Stop) { break; }

                    net.Done++;
                    // With SayEvery at 10 and 25 pieces, news goes out at 10, 20 and 25.
                    if (net.Done % SayEvery == 0 || net.Done == net.Queue.Count)
                    {
                        var said = "Сеть дорог: сделано " + net.Done + " из " + net.Queue.Count +
                            ", " + Minutes(began) + " мин";
                        Tell(net.Asker, net.Id, RoadNets.News.Progress, said, net.Done, net.Queue.Count);
                        Plugin.Log.LogInfo("Road net " + net.Id + ": " + net.Done + " of " +
                            net.Queue.Count + " done, " + Minutes(began) + " min.");
                    }
                }
            }
            finally
            {
                // Cleared only if no later net has taken the slot; this frees the way for the next
                // ask.
                if (ReferenceEquals(_net, net)) { _net = null; }
            }

            // Finished means every piece was taken in turn, failed pieces included; anything less
            // reports as stopped.
            var finished = net.Done >= net.Queue.Count;
            // Each tally joins the closing line only when it is above zero.
            var closer = (finished ? "Сеть дорог готова: " : "Сеть дорог остановлена: ") +
                net.Done + " из " + net.Queue.Count + " за " + Minutes(began) + " мин" +
                (net.Failed > 0 ? ", не легло " + net.Failed + " — земля не подгрузилась, подробности в логе сервера" : "") +
                (net.Bridges > 0 ? ", мостов: " + net.Bridges + " (" + Num(net.BridgeMetres, "0") + " м)" : "") +
                (net.Raised > 0f ? ", поднято насыпью над водой: " + Num(net.Raised, "0") + " м" : "") +
                (net.Doused > 0 ? ", погашено факелов на чужом полотне и у колец: " + net.Doused : "") +
                (net.Spared > 0 ? ", не поставлено рядом с уже горящими: " + net.Spared : "");
            Tell(net.Asker, net.Id, finished ? RoadNets.News.Done : RoadNets.News.Stopped, closer,
                net.Done, net.Queue.Count);
            Plugin.Log.LogInfo("Road net " + net.Id + (finished ? " done" : " stopped") + ": " +
                net.Done + " of " + net.Queue.Count + " in " + Minutes(began) + " min, " +
                net.Failed + " failed, " + net.Doused + " torches put out, " + net.Spared +
                " spared beside the net's own, " + net.Bridges + " bridges over " +
                net.BridgeMetres.ToString("0", CultureInfo.InvariantCulture) + " m, " +
                net.Raised.ToString("0", CultureInfo.InvariantCulture) + " m raised over the water.");
        }

        // Cuts a road's ends back to the rims of the circles it joins, once those circles are
        // down; false when nothing is left between them.
        private static bool Trim(RoadJobs.NetPiece road)
        {
            // Marked first, so every return leaves the road trimmed.
            road.Trimmed = true;
            var count = road.X.Count;
            // A road of fewer than two spots is kept as it is.
            if (count < 2) { return true; }

            var fromX = 0f;
            var fromZ = 0f;
            var fromRadius = 0f;
            // Only a ring that went down whole cuts the road; otherwise that end's radius stays 0
            // and the end is left alone.
            if (Down(road.FromRing))
            {
                fromX = road.FromRing.X[0];
                fromZ = road.FromRing.Z[0];
                fromRadius = road.FromRing.Radius;
            }

            var toX = 0f;
            var toZ = 0f;
            var toRadius = 0f;
            if (Down(road.ToRing))
            {
                toX = road.ToRing.X[0];
                toZ = road.ToRing.Z[0];
                toRadius = road.ToRing.Radius;
            }

            // Neither end has a ring down, so nothing is cut.
            if (fromRadius <= 0f && toRadius <= 0f) { return true; }

            // Span gives the first and last spots to keep, and its false is taken to mean nothing
            // is left between the rims.
            if (!Span(road.X, road.Z, fromX, fromZ, fromRadius, toX, toZ, toRadius,
                out int first, out int last))
            {
                return false;
            }

            // The tail is cut before the head so that cutting the head does not shift last. With
            // 100 spots, first 10 and last 80, spots 81 to 99 go, then 0 to 9, leaving spots 10 to
            // 80.
            if (last < count - 1)
            {
                road.X.RemoveRange(last + 1, count - 1 - last);
                road.Z.RemoveRange(last + 1, count - 1 - last);
            }

            if (first > 0)
            {
                road.X.RemoveRange(0, first);
                road.Z.RemoveRange(0, first);
            }

            return true;
        }

        // A ring that went down whole.
        private static bool Down(RoadJobs.NetPiece ring) =>
            ring != null && ring.Over && ring.Failure == null && !ring.Stopped;

        // --- What the land is ---

        // Every cell reached by walking outward from where the admin stands, one LandStep cell at
        // a time, a cell being met when its middle stands above the water; empty when he stands
        // in the water. The keys are the cells' own indices.
        private static IEnumerator Flood(float x, float z, HashSet<long> land)
        {
            var world = WorldGenerator.instance;
            var zone = ZoneSystem.instance;
            if (world == null || zone == null) { yield break; }

            var water = zone.m_waterLevel;
            // The seed is the cell whose middle is nearest the admin: x = 40 gives 40 / 32 = 1.25,
            // rounded to cell 1, whose middle is at 32 m.
            var seedX = Mathf.RoundToInt(x / LandStep);
            var seedZ = Mathf.RoundToInt(z / LandStep);
            // The walk starts when either the seed cell's middle or the admin's own spot is above
            // the water, so an admin on a shore whose cell middle is wet still gets his land.
            if (world.GetHeight(seedX * LandStep, seedZ * LandStep) <= water &&
                world.GetHeight(x, z) <= water) { yield break; }   // in the sea, or off the map

            // seen holds every cell looked at, land or water, so none is tested twice.
            var seen = new HashSet<long>();
            var queue = new Queue<long>();
            var start = Key(seedX, seedZ);
            queue.Enqueue(start);
            seen.Add(start);
            var sliceStart = Time.realtimeSinceStartup;
            // At the cap the walk ends with the queue unspent and the land cut short.
            while (queue.Count > 0 && land.Count < LandCellsMost)
            {
                if (_cancel) { yield break; }

                var cell = queue.Dequeue();
                land.Add(cell);
                var cellX = (int)(cell >> 32);
                var cellZ = (int)(cell & 0xffffffffL);
                // All eight neighbours are walked, so land joined only corner to corner counts as
                // one land.
                for (var dz = -1; dz <= 1; dz++)
                {
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dz == 0) { continue; }

                        var next = Key(cellX + dx, cellZ + dz);
                        if (!seen.Add(next)) { continue; }

                        // Only cells whose middle stands above the water are walked, and OnLand
                        // later tests against these.
                        if (world.GetHeight((cellX + dx) * LandStep, (cellZ + dz) * LandStep) > water)
                        {
                            queue.Enqueue(next);
                        }
                    }
                }

                if (Time.realtimeSinceStartup - sliceStart > Slice) { yield return null; sliceStart = Time.realtimeSinceStartup; }
            }
        }

        /// <summary>
        /// Packs a cell into one long, x in the high 32 bits and z's bit pattern in the low; x =
        /// −1, z = 2 packs to 0xFFFFFFFF00000002, and Flood's casts give back −1 and 2.
        /// </summary>
        private static long Key(int x, int z) => ((long)x << 32) | (uint)z;

        /// <summary>
        /// A point is on the land when the cell it rounds to was reached by Flood.
        /// </summary>
        private static bool OnLand(HashSet<long> land, float x, float z) =>
            land.Contains(Key(Mathf.RoundToInt(x / LandStep), Mathf.RoundToInt(z / LandStep)));

        private enum Kind
        {
            Stone,
            Spawn,
            Boss,
            Forge
        }

        // The location's prefab name when it is there, its own name when it is not.
        private static string NameOf(ZoneSystem.ZoneLocation location) =>
            location == null ? null :
            string.IsNullOrEmpty(location.m_prefabName) ? location.m_name : location.m_prefabName;

        // The kind of mark a location's name makes, or none.
        private static Kind? KindOf(string name)
        {
            if (string.IsNullOrEmpty(name)) { return null; }

            // Names are matched in lower case: exact names for the spawn, the forge and the
            // altars, and any name holding runestone or lorestone for a stone.
            var lower = name.ToLowerInvariant();
            if (lower == SpawnSpot) { return Kind.Spawn; }
            if (lower == ForgeSpot) { return Kind.Forge; }
            if (BossSpots.Contains(lower))
            {
                return Kind.Boss;
            }

            return lower.Contains("runestone") || lower.Contains("lorestone")
                ? (Kind?)Kind.Stone
                : null;
        }

        // The marks on the land; those in the mountains are left out and counted unless asked
        // for. census, when given, counts every location on the land by name.
        private static List<Mark> MarksOn(HashSet<long> land, bool mountains, out int inTheHills,
            Dictionary<string, int> census)
        {
            var marks = new List<Mark>();
            inTheHills = 0;
            var zone = ZoneSystem.instance;
            var world = WorldGenerator.instance;
            if (zone == null || world == null) { return marks; }

            // Every location instance the zone system holds is looked at, and those off the land
            // are dropped before they are counted or given a kind.
            foreach (var value in zone.m_locationInstances.Values)
            {
                var instance = value;
                var name = NameOf(instance.m_location);
                if (string.IsNullOrEmpty(name)) { continue; }

                var at = instance.m_position;
                if (!OnLand(land, at.x, at.z)) { continue; }

                if (census != null)
                {
                    census[name] = census.TryGetValue(name, out var count) ? count + 1 : 1;
                }

                var kind = KindOf(name);
                if (kind == null) { continue; }

                // The mountain test reads the biome at the mark's own spot only.
                if (!mountains && world.GetBiome(at.x, at.z) == Heightmap.Biome.Mountain)
                {
                    inTheHills++;
                    continue;
                }

                marks.Add(new Mark
                {
                    At = at,
                    Kind = kind.Value,
                    Name = name,
                    Radius = Mathf.Clamp(instance.m_location.m_exteriorRadius, RingLeast, LandStep),
                    Outer = instance.m_location.m_exteriorRadius,
                });
            }

            return marks;
        }

        private sealed class Mark
        {
            internal Vector3 At;
            /// <summary>
            /// The ring laid round the mark, clamped into RingLeast to LandStep: a 50 m exterior
            /// gives a 32 m ring, and 3 m gives 8.
            /// </summary>
            internal float Radius;
            internal Kind Kind;
            internal string Name;
            /// <summary>
            /// The location's exterior radius as it stands, used to reopen the ground Places shut
            /// when a road starts or ends here.
            /// </summary>
            internal float Outer;
        }

        /// <summary>
        /// Spots are indexed as the marks are, spot i being mark i's position, and each Link's A
        /// and B are mark indices.
        /// </summary>
        private sealed class Plan
        {
            internal readonly List<Spot> Spots = new List<Spot>();
            internal List<Link> Links;
            /// <summary>
            /// How many of Links came from Shortcuts; they sit at the end of the list.
            /// </summary>
            internal int Shortcuts;
            internal float ShortcutMetres;
            /// <summary>
            /// Straight-line length of every link, short cuts included.
            /// </summary>
            internal float Metres;
        }

        /// <summary>
        /// One queued net: its pieces in the order they are laid and the tallies Run gathers from
        /// them.
        /// </summary>
        private sealed class Net
        {
            internal int Id;
            /// <summary>
            /// Peer that gets the net's news; a later ask or stop from another admin replaces it.
            /// </summary>
            internal long Asker;
            /// <summary>
            /// Pieces finished or skipped so far, which is also the index of the next piece in
            /// Queue.
            /// </summary>
            internal int Done;
            /// <summary>
            /// Set by OnStop; Run checks it between pieces and while waiting.
            /// </summary>
            internal bool Stop;
            internal int Spared;
            internal int Failed;
            internal int Doused;
            internal int Bridges;
            internal float BridgeMetres;
            internal float Raised;
            internal readonly List<RoadJobs.NetPiece> Queue = new List<RoadJobs.NetPiece>();
            internal readonly NetLights<ZDOID> Lights = new NetLights<ZDOID>();
        }

        // The plan: the shortest tree over the marks, roads out of the spawn to the stones, then
        // the short cuts.
        private static Plan Whole(List<Mark> marks)
        {
            var plan = new Plan();
            foreach (var mark in marks) { plan.Spots.Add(new Spot(mark.At.x, mark.At.z)); }

            // Tree and the calls after it come from RoadNetPlan, and each adds links to
            // plan.Links.
            plan.Links = Tree(plan.Spots);
            // FindIndex gives −1 when the land has no spawn, and SpawnLinks is handed that value
            // as it is.
            var hub = marks.FindIndex(mark => mark.Kind == Kind.Spawn);
            var outward = new List<int>();
            for (var index = 0; index < marks.Count; index++)
            {
                if (marks[index].Kind == Kind.Stone) { outward.Add(index); }
            }

            SpawnLinks(hub, outward, plan.Spots, plan.Links, SpawnRoads);
            // The links before this count are the tree's and the spawn's; the rest are short cuts.
            var treeLinks = plan.Links.Count;
            plan.Shortcuts = Shortcuts(plan.Spots, plan.Links, ShortcutTimes,
                ShortcutSaves, ShortcutsMost);
            // Since the tree's link count was fixed before the short cuts, every link at or past
            // treeLinks is a short cut, and both totals come from one pass.
            for (var index = 0; index < plan.Links.Count; index++)
            {
                var metres = plan.Spots[plan.Links[index].A].To(plan.Spots[plan.Links[index].B]);
                plan.Metres += metres;
                if (index >= treeLinks) { plan.ShortcutMetres += metres; }
            }

            return plan;
        }

        /// <summary>
        /// The cost field, and for each cell the reason it was shut.
        /// </summary>
        private sealed class Priced
        {
            internal Field Field;
            /// <summary>
            /// Reason bits per cell: 1 water; 2 a cliff graded 1 to 2; 6 (bits 2 and 4) a grade of
            /// 2 or more; 8 more fill than FillMost. It is 0 for open cells and for cells shut
            /// later by Places and Wards.
            /// </summary>
            internal byte[] Why;

            // Every ward met: x and z its position, y its radius.
            internal readonly List<Vector3> Wards = new List<Vector3>();
        }

        // The land priced cell by cell on a PlanStep grid: water and cliffs shut, the rest by
        // grade, cutting and the fill a road over low ground wants.
        private static IEnumerator Price(HashSet<long> land, float half, bool smooth, Priced priced)
        {
            var world = WorldGenerator.instance;
            var zone = ZoneSystem.instance;
            if (world == null || zone == null || land.Count == 0) { yield break; }

            var west = float.MaxValue;
            var east = float.MinValue;
            var south = float.MaxValue;
            var north = float.MinValue;
            // Bounding box of the land's cell middles, grown by one LandStep on each side so that
            // shore cells have field round them.
            foreach (var cell in land)
            {
                float x = (int)(cell >> 32) * LandStep, z = (int)(cell & 0xffffffffL) * LandStep;
                west = Mathf.Min(west, x);
                east = Mathf.Max(east, x);
                south = Mathf.Min(south, z);
                north = Mathf.Max(north, z);
            }

            west -= LandStep;
            east += LandStep;
            south -= LandStep;
            north += LandStep;
            // Cell counts round up and add one: land from x 0 to 320 gives west −32 and east 352,
            // 384 / 8 = 48, so 49 columns.
            var wide = Mathf.CeilToInt((east - west) / PlanStep) + 1;
            var high = Mathf.CeilToInt((north - south) / PlanStep) + 1;
            var field = new Field(wide, high, PlanStep, west, south);
            var why = new byte[field.Cost.Length];
            var height = new float[field.Cost.Length];
            var water = zone.m_waterLevel;
            var sliceStart = Time.realtimeSinceStartup;
            // The first pass samples the world height at every cell middle; the second prices from
            // these and from world samples taken between them.
            for (var slice = 0; slice < high; slice++)
            {
                for (var column = 0; column < wide; column++)
                {
                    var point = field.Middle(column, slice);
                    height[field.At(column, slice)] = world.GetHeight(point.X, point.Z);
                }

                if (Time.realtimeSinceStartup - sliceStart > Slice)
                {
                    // Cancel is checked only at a yield, so at most one Slice of rows runs on
                    // after a stop.
                    if (_cancel) { yield break; }

                    yield return null;
                    sliceStart = Time.realtimeSinceStartup;
                }
            }

            // For smooth roads the rise is read from heights blurred over EvenCells cells, and the
            // difference from the raw height is priced as cutting.
            var even = smooth ? Blur(height, wide, high, EvenCells) : null;
            // Shore is a metre over the water, the level to which a road over low ground is
            // lifted.
            var shore = water + 1f;
            for (var slice = 0; slice < high; slice++)
            {
                for (var column = 0; column < wide; column++)
                {
                    var cell = field.At(column, slice);
                    var here = height[cell];
                    // Water cells are shut and marked 1, which no reopening undoes.
                    if (here <= water)
                    {
                        field.Cost[cell] = float.MaxValue;
                        why[cell] = 1;
                        continue;
                    }

                    float low;
                    var grade = Grade(world, field, height, column, slice, out low);
                    var cut = shore - Mathf.Min(low, here);   // the fill wanted to lift the road a metre over the water
                    // Shut when any sample rises one metre per metre or more, or when the lift to
                    // shore is over 6 m.
                    if (grade >= Cliff || cut > FillMost)
                    {
                        field.Cost[cell] = float.MaxValue;
                        why[cell] = (byte)(grade >= Cliff * 2f
                            ? 6
                            : cut > FillMost ? 8 : 2);
                        continue;
                    }

                    // Steepness uses the blurred rise when smoothing, else the raw grade, over
                    // EasyGrade: a grade of 0.7 gives 2, squared 4, times 9 = 36, so the cell
                    // costs 37.
                    var rise = (even != null
                        ? Rise(even, field, column, slice)
                        : grade) / EasyGrade;
                    // Worked: a raw grade of 0.35 on dry ground, not smoothed, costs 1 + 1 × 9 =
                    // 10; ground under the shore line adds 3 + 2 × its fill.
                    field.Cost[cell] = 1f + rise * rise * SteepCost +
                        (even != null ? CutCost(Mathf.Abs(here - even[cell])) : 0f) +
                        (cut > 0f ? WetCost + WetCostAMetre * cut : 0f);
                }

                if (Time.realtimeSinceStartup - sliceStart > Slice)
                {
                    if (_cancel) { yield break; }

                    yield return null;
                    sliceStart = Time.realtimeSinceStartup;
                }
            }

            // Assigned only at the end, so a cancelled pricing leaves Field null.
            priced.Field = field;
            priced.Why = why;
        }

        // The steepest both ways round a cell, and the lowest ground at its edges and corners.
        private static float Grade(WorldGenerator world, Field field, float[] heights,
            int x, int z, out float low)
        {
            // Starts from the field-neighbour rise over 8 m, then samples the world at the four
            // edge midpoints, 4 m away, so a sharp step between cell middles still counts.
            var here = heights[field.At(x, z)];
            var steepest = Rise(heights, field, x, z);
            low = here;
            var at = field.Middle(x, z);
            var reach = field.Step * 0.5f;
            for (var side = 0; side < 4; side++)
            {
                var lowX = at.X + (side == 0 ? reach : side == 1 ? -reach : 0f);
                var lowZ = at.Z + (side == 2 ? reach : side == 3 ? -reach : 0f);
                // The corners, at (+,+), (+,−), (−,+) and (−,−) half steps, count only toward low,
                // not toward steepness.
                var cornerX = at.X + (side < 2 ? reach : -reach);
                var cornerZ = at.Z + (side % 2 == 0 ? reach : -reach);
                float there = world.GetHeight(lowX, lowZ);
                low = Mathf.Min(low, there);
                steepest = Mathf.Max(steepest, Mathf.Abs(there - here) / reach);
                var corner = world.GetHeight(cornerX, cornerZ);
                low = Mathf.Min(low, corner);
            }

            return steepest;
        }

        /// <summary>
        /// Steepest height change per metre to the four field neighbours; neighbours outside the
        /// field are skipped, so a cell with none inside gives 0.
        /// </summary>
        private static float Rise(float[] heights, Field field, int x, int z)
        {
            var here = heights[field.At(x, z)];
            var steepest = 0f;
            for (var side = 0; side < 4; side++)
            {
                var column = x + (side == 0 ? 1 : side == 1 ? -1 : 0);
                var slice = z + (side == 2 ? 1 : side == 3 ? -1 : 0);
                if (field.Inside(column, slice))
                {
                    steepest = Mathf.Max(steepest, Mathf.Abs(heights[field.At(column, slice)] - here) / field.Step);
                }
            }

            return steepest;
        }

        // The price of cutting: by the metre, and by the square past six metres.
        private static float CutCost(float cut)
        {
            // A 2 m cut costs 0.3; an 8 m cut costs 1.2 + 2² × 2 = 9.2.
            var past = cut - 6.0f;
            return CutPerMetre * cut + (past > 0 ? past * past * DeepCut : 0f);
        }

        // The room kept round a location or a ward beyond its own radius.
        private static float Keep(float half) =>
            half + 4f + 5.68f;

        // Shuts the field round every location.
        private static void Places(Field field, float half)
        {
            var zone = ZoneSystem.instance;
            if (zone == null) { return; }

            var near = Keep(half);
            var count = 0;
            foreach (var value in zone.m_locationInstances.Values)
            {
                var instance = value;
                var outer = instance.m_location != null ? instance.m_location.m_exteriorRadius : 0f;
                // Locations with no exterior radius are not shut.
                if (outer <= 0f) { continue; }

                var at = instance.m_position;
                int column, slice;
                // Locations whose position falls outside the field are skipped.
                if (!field.Cell(at.x, at.z, out column, out slice)) { continue; }

                // Shut out to the exterior radius plus Keep(half), which with half 2 is 11.68 m
                // past the radius; PlanRoad reopens this same reach round a road's own ends.
                field.Disc(at.x, at.z, outer + near, float.MaxValue, true);
                count++;
            }

            Plugin.Log.LogInfo("Road net: " + count + " locations shut in the cost field.");
        }

        // Shuts the field round every ward and keeps them for UnderAWard.
        private static void Wards(Priced priced, float half)
        {
            var scene = ZNetScene.instance;
            var zdos = ZDOMan.instance;
            if (scene == null || zdos == null) { return; }

            var near = Keep(half);
            var kinds = 0;
            foreach (var prefab in scene.m_prefabs)
            {
                // Every prefab with a PrivateArea counts as a ward kind, and its radius is read
                // from the prefab's component, one radius for every placed copy.
                var area = prefab != null ? prefab.GetComponent<PrivateArea>() : null;
                if (area == null) { continue; }

                kinds++;
                var list = new List<ZDO>();
                var cursor = 0;
                // A bounded number of passes over the objects.
                for (var quota = 0; quota < 10000; quota++)
                {
                    // Called until it reports true, at most 10000 times; list grows across the
                    // calls, and cursor carries the position from one call to the next.
                    if (zdos.GetAllZDOsWithPrefabIterative(prefab.name, list, ref cursor)) { break; }
                }

                foreach (var zdo in list)
                {
                    var at = zdo.GetPosition();
                    priced.Field.Disc(at.x, at.z, area.m_radius + near, float.MaxValue, true);
                    // Stored as x, radius, z; UnderAWard reads y as the radius.
                    priced.Wards.Add(new Vector3(at.x, area.m_radius, at.z));
                }
            }

            Plugin.Log.LogInfo("Road net: " + priced.Wards.Count + " wards of " + kinds +
                " kinds gone round.");
        }

        // Whether a circle of this radius reaches into a ward's reach.
        private static bool UnderAWard(Priced priced, Vector3 at, float radius)
        {
            foreach (var ward in priced.Wards)
            {
                // The circles overlap when their centres are closer than the two radii summed:
                // with a ward of 10 and a ring of 20, centres 29 m apart are under the ward and 31
                // m apart are not.
                var reach = ward.y + radius;
                var deltaX = ward.x - at.x;
                var deltaZ = ward.z - at.z;
                if (deltaX * deltaX + deltaZ * deltaZ < reach * reach) { return true; }
            }

            return false;
        }

        // Opens the shut ground round a road's end, water apart, remembering what it was.
        private static void OpenEnd(Priced priced, float x, float z, float radius,
            List<KeyValuePair<int, float>> was)
        {
            var field = priced.Field;
            int column, slice;
            // The end's cell is taken without checking that it is inside; Inside guards each cell
            // read below.
            field.Cell(x, z, out column, out slice);
            // A square of cells one past the radius, cut down to the circle by each cell's middle.
            var spread = Mathf.CeilToInt(radius / field.Step) + 1;
            for (var open_y = slice - spread; open_y <= slice + spread; open_y++)
            {
                for (var open_x = column - spread; open_x <= column + spread; open_x++)
                {
                    if (!field.Inside(open_x, open_y)) { continue; }

                    var at = field.Middle(open_x, open_y);
                    var deltaX = at.X - x;
                    var deltaZ = at.Z - z;
                    if (deltaX * deltaX + deltaZ * deltaZ > radius * radius) { continue; }

                    var cell = field.At(open_x, open_y);
                    // Only shut cells are opened, and water cells (reason bit 1) stay shut.
                    if (field.Cost[cell] < float.MaxValue) { continue; }

                    if ((priced.Why[cell] & 1) != 0) { continue; }

                    // The old price is kept so that PlanRoad's finally can shut the cell again
                    // after this road.
                    was.Add(new KeyValuePair<int, float>(cell, field.Cost[cell]));
                    // Opened end cells cost 2, twice flat ground.
                    field.Cost[cell] = 2f;
                }
            }
        }

        // Opens the shut ground a road may climb over at a hard price: neither water nor the
        // steepest ground.
        private static void OpenHard(Priced priced, List<KeyValuePair<int, float>> was)
        {
            var field = priced.Field;
            int cell;
            for (cell = 0; cell < field.Cost.Length; cell++)
            {
                if (field.Cost[cell] < float.MaxValue) { continue; }
                // Bits 1 and 4 keep water and the steepest ground shut; cliffs (2) and deep fill
                // (8) open, and so do the location and ward discs, whose reason stays 0.
                if ((priced.Why[cell] & 5) != 0) { continue; }

                was.Add(new KeyValuePair<int, float>(cell, field.Cost[cell]));
                field.Cost[cell] = HardCost;
            }
        }

        // One road: both ends opened, the search, a second search over hard ground when the first
        // failed, the eased path or the straight line laid, the water it crosses measured, and
        // the road's own cells made cheap for the roads after it. climbed is set when only the
        // search over hard ground found a way.
        private static bool PlanRoad(Priced priced, Search search, RoadJobs.NetPiece road,
            Mark from, Mark to, float half, out bool climbed)
        {
            climbed = false;
            var field = priced.Field;
            var was = new List<KeyValuePair<int, float>>();
            try
            {
                // Opened to the larger of the ring plus a margin and the exterior radius plus
                // Keep: radius 32, exterior 40 and half 2 give max(36, 51.68).
                var open = Mathf.Max(from.Radius + half + 2f, from.Outer + Keep(half));
                OpenEnd(priced, from.At.x, from.At.z, open, was);
                OpenEnd(priced, to.At.x, to.At.z, Mathf.Max(to.Radius + half + 2f, to.Outer + Keep(half)), was);
                var start = new Spot(from.At.x, from.At.z);
                var finish = new Spot(to.At.x, to.At.z);
                var found = search.Find(start, finish);
                // The hard search runs only when the first search failed after reaching some
                // ground.
                if (!found.Found && found.Reached > 0)
                {
                    var extra = new List<KeyValuePair<int, float>>();
                    try
                    {
                        OpenHard(priced, extra);
                        var fallback = search.Find(start, finish);
                        if (fallback.Found)
                        {
                            found = fallback;
                            climbed = true;
                        }
                    }
                    finally
                    {
                        // Hard cells are shut again before the road is stamped, so only this
                        // road's search sees them open.
                        foreach (var close in extra) { field.Cost[close.Key] = close.Value; }
                    }
                }

                List<Spot> walked;
                if (found.Found && found.Path.Count >= 2)
                {
                    // Bends within 2.8 m of a straight run are dropped, and then the ends are
                    // pinned to the marks' centres.
                    var bent = Simplify(found.Path, PlanStep * 0.35f);
                    // The road runs from mark to mark.
                    bent[0] = start;
                    bent[bent.Count - 1] = finish;
                    // Walk respaces the path at 1 m, then Ease smooths it over the field with
                    // EasePasses and EasePull.
                    walked = Ease(field, Walk(bent, 1f), EasePasses, EasePull);
                }
                else
                {
                    // A found path of fewer than two spots is laid straight with no warning.
                    if (!found.Found)
                    {
                        Plugin.Log.LogWarning(road.Label + ": " + found.Why + " — laid straight.");
                    }

                    walked = Walk(new List<Spot> { start, finish }, 1f);
                }

                foreach (var spot in walked)
                {
                    road.X.Add(spot.X);
                    road.Z.Add(spot.Z);
                }

                // Wet reads world heights along the walked line, whether found or straight, and
                // Lay uses its numbers to leave a road out.
                Wet(walked, road);

                // The road's own ground is cheap for the roads after it.
                foreach (var spot in walked)
                {
                    // Stamped after the hard cells are shut again. Any cell OpenEnd opened is
                    // written back to its old price in the finally, so near the road's ends the
                    // strip does not stay cheap.
                    field.Disc(spot.X, spot.Z, half, RoadCost, false);
                }

                if (found.Found)
                {
                    Plugin.Log.LogInfo(road.Label + ": " +
                        found.Metres.ToString("0", CultureInfo.InvariantCulture) + " m over " +
                        found.Cost.ToString("0", CultureInfo.InvariantCulture) + " of cost, steepest " +
                        Percent(Steepest(walked)) + (climbed ? ", climbing over" : "") +
                        (road.WetMetres > 0f
                            ? ", over the water for " +
                                road.WetMetres.ToString("0", CultureInfo.InvariantCulture) +
                                " m, fill up to " +
                                road.MostFill.ToString("0.0", CultureInfo.InvariantCulture) + " m"
                            : "") + ".");
                }

                return found.Found;
            }
            finally
            {
                foreach (var restore in was) { field.Cost[restore.Key] = restore.Value; }
            }
        }

        // Measures the road's spots lower than a metre over the water: their length and the
        // deepest fill they want.
        private static void Wet(List<Spot> path, RoadJobs.NetPiece road)
        {
            var world = WorldGenerator.instance;
            var zone = ZoneSystem.instance;
            if (world == null || zone == null) { return; }

            var shore = zone.m_waterLevel + 1f;
            // Each wet spot adds the gap between the first two spots, the walk's 1 m step, so
            // WetMetres counts metres at that spacing.
            var board = path.Count > 1 ? path[0].To(path[1]) : 0f;
            foreach (var spot in path)
            {
                var ground = world.GetHeight(spot.X, spot.Z);
                if (ground >= shore) { continue; }

                road.WetMetres += board;
                // Fill is the lift to a metre over the water: ground 3 m under the water wants 4
                // m.
                road.MostFill = Mathf.Max(road.MostFill, shore - ground);
            }
        }

        // The steepest grade between the road's spots.
        private static float Steepest(List<Spot> path)
        {
            var world = WorldGenerator.instance;
            if (world == null || path.Count < 2) { return 0f; }

            var steepest = 0f;
            var prior = world.GetHeight(path[0].X, path[0].Z);
            for (var index = 1; index < path.Count; index++)
            {
                float height = world.GetHeight(path[index].X, path[index].Z), across = path[index].To(path[index - 1]);
                // Spots less than a centimetre apart are not taken as a grade.
                if (across > 0.01f) { steepest = Mathf.Max(steepest, Mathf.Abs(height - prior) / across); }

                prior = height;
            }

            return steepest;
        }

        /// <summary>
        /// Invariant format with the dot turned into a comma, the decimal mark of the messages'
        /// Russian.
        /// </summary>
        private static string Num(float value, string format) =>
            value.ToString(format, CultureInfo.InvariantCulture)
                .Replace('.', ',');

        private static string Percent(float grade) =>
            (grade * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";

        private static string Metres(float metres) => Num(metres, "0.#");

        /// <summary>
        /// Minutes since a realtimeSinceStartup mark, to one decimal.
        /// </summary>
        private static string Minutes(float since) =>
            Num((Time.realtimeSinceStartup - since) / 60f, "0.#");

        /// <summary>
        /// Distance on the ground plane, with heights ignored.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        private static bool Real(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
