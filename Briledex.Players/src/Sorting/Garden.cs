using System;
using System.Collections.Generic;
using System.Globalization;
using Briledex.Core.Sorting;
using Briledex.Core.Ui;
using BepInEx.Logging;
using UnityEngine;

namespace Briledex.Players.Sorting
{
    /// <summary>
    /// Tends the garden of a sorting zone. It picks the ripe crops into the zone's bins
    /// when they have room for them. It puts a bed back where one was picked. It sows
    /// new beds on free tilled ground, or trees on untilled ground well away from
    /// buildings.
    ///
    /// <b>It sows only while the store is short.</b> The count is what the zone's boxes
    /// hold of a kind plus what its beds are already growing, measured against the
    /// zone's keep limits. It also stops when the zone's bed cap holds.
    /// </summary>
    internal static class Garden
    {
        /// <summary>
        /// Seconds between two passes over the garden.
        /// </summary>
        private const float Every = 5f;

        /// <summary>
        /// One pass sows at most this many beds.
        /// </summary>
        private const int SowPerPass = 50;

        /// <summary>
        /// How many grid points one pass may look at, over all kinds.
        /// </summary>
        private const int PointsPerPass = 8000;

        /// <summary>
        /// A tree is kept this far from tilled ground and from build pieces.
        /// </summary>
        private const float TreeClearance = 4f;

        /// <summary>
        /// How long a kind that found no free spot is left alone before it is asked again.
        /// </summary>
        private const float NowhereFor = 30f;

        /// <summary>
        /// Bed spots remembered per round.
        /// </summary>
        private const int MostSpots = 256;

        /// <summary>The sowing tiers: kinds with a keep limit, kinds without one, trees.</summary>
        private const int Limited = 0;
        private const int Unlimited = 1;
        private const int Woods = 2;

        /// <summary>
        /// A kind is a (sapling, grown) prefab pair. This list is what the zone sows
        /// from and counts against. <see cref="KindBySapling"/> finds the kind of a living
        /// bed, and <see cref="KindByGrown"/> finds the kind of a ripe pickable.
        /// </summary>
        private static readonly List<Kind> Kinds = new List<Kind>();
        private static readonly Dictionary<string, Kind> KindByGrown = new Dictionary<string, Kind>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Kind> KindBySapling = new Dictionary<string, Kind>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Round> Rounds = new Dictionary<string, Round>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> Ground = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<Kind> Tried = new List<Kind>();
        private static readonly List<Line> Plan = new List<Line>();
        private static readonly HashSet<string> Listed = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Collider[] Space = new Collider[8];
        private static readonly Collider[] Build = new Collider[32];

        /// <summary>One pass's errors, once each.</summary>
        private static readonly HashSet<string> Troubles = new HashSet<string>();
        private static float _at = float.MinValue;
        private static bool _saplingsRead;
        private static int _spaceMask;

        /// <summary>
        /// The build pieces a tree must keep clear of.
        /// </summary>
        private static int _buildMask;

        /// <summary>
        /// The covers a bed must have none of above it: a roof stops a plant from growing.
        /// </summary>
        private static int _roofMask;
        private static int _budget;
        private static int _tillX;
        private static int _tillZ;
        private static int _tillSide;
        private static sbyte[] _tilled = new sbyte[0];
        private static string _lastTurn;
        private static int _zoneId;
        private static int _garden;
        private static int _cropKeep;
        private static int _seedKeep;
        private static int _cap;
        private static int _ripe;
        private static int _reaped;
        private static int _replanted;
        private static int _sown;
        private static int _growing;
        private static int _stalled;
        private static int _beds;
        private static int _outside;
        private static int _noRoom;
        private static int _notOurs;
        private static int _extras;
        private static bool _full;
        private static bool _ranOut;
        private static string _held;
        private static string _sowing;
        private static Kind _nowhere;
        private static string _told;
        private static readonly List<Pickable> RipeList = new List<Pickable>();
        private static readonly List<Pickable> Made = new List<Pickable>(1024);

        /// <summary>
        /// The card's report on the zone's garden, from the last pass over it.
        /// </summary>
        internal static string Status(int zoneId)
        {
            // Only the zone of the last pass has a report; any other zone gets null.
            if (zoneId != _zoneId)
            {
                return null;
            }

            // Only the low four bits are garden switches; a zero means every task is off.
            if ((_garden & GardenKinds.All) == 0)
            {
                return "Огород выключен: включи, что делать";
            }

            if (_held != null)
            {
                return _held + " — огород считает склад и сажает, когда видит её всю\n"
                    + "Созревшее собирает и так: созрело " + _ripe
                    + (_reaped > 0 ? ", собрано " + _reaped : "")
                    + (_noRoom > 0 ? "\nНекуда сложить урожай: " + _noRoom : "");
            }

            string line = "Созрело " + _ripe
                + (_reaped > 0 ? ", собрано " + _reaped : "")
                + (_replanted + _sown > 0 ? ", посажено " + (_replanted + _sown) : "")
                + ", ещё растёт " + _growing
                + (_stalled > 0 ? ", не растёт " + _stalled + " — тень, теснота или не та земля" : "");
            line += "\nГрядок в зоне " + _beds
                + (_cap > 0 ? " из " + _cap + (_beds >= _cap ? " — больше не сажаем" : " — можно засеять ещё " + (_cap - _beds)) : ", без предела");

            if (Plan.Count > 0)
            {
                line += "\nПо складу:";
                foreach (Line state in Plan)
                {
                    line += "\n" + InWords(state);
                }

                string summary = Summary();
                if (summary != null)
                {
                    line += "\n" + summary;
                }
            }

            if (_sowing != null)
            {
                line += "\nЗасевается: " + _sowing;
            }

            if (_nowhere != null)
            {
                line += "\nНегде посадить «" + TitleOf(_nowhere)
                    + "»: " + (_nowhere.Tree ? "нужна невскопанная земля не ближе 4 м к огороду и постройкам" : "свободной вскопанной земли нет — вскопай, и засеется");
            }

            if (_ranOut)
            {
                line += "\nСемена кончились";
            }

            if (_noRoom > 0)
            {
                line += "\nНекуда сложить урожай: " + _noRoom;
            }

            if (_extras > 0)
            {
                line += "\nС добавкой, это собирать тебе: " + _extras;
            }

            if (_outside > 0)
            {
                line += "\nСозрело рядом, но вне зоны: " + _outside;
            }

            return line;
        }

        internal static void Pass(SortZone zone, List<Piece> pieces, List<Container> bins, List<Container> busy)
        {
            if ((zone.Garden & GardenKinds.All) == 0)
            {
                if (_zoneId == zone.Id)
                {
                    _garden = 0;
                }

                return;
            }

            if (Time.time < _at)
            {
                return;
            }

            // The next time is set before Tend runs, so a pass that throws still waits the full
            // interval.
            _at = Time.time + Every;

            // An exception here must not end the caller's pass.
            try
            {
                Tend(zone, pieces, bins, busy);
            }
            catch (Exception e)
            {
                // Each distinct exception type and message is logged only once, so an error that
                // repeats does not flood the log.
                if (Troubles.Add(e.GetType().Name + ": " + e.Message))
                {
                    Plugin.Log.LogError("Garden stumbled and went on: " + e);
                }
            }
        }

        private static void Tend(SortZone zone, List<Piece> pieces, List<Container> bins, List<Container> busy)
        {
            Player player = Player.m_localPlayer;

            if (player == null || !ReadSaplings())
            {
                return;
            }

            if (_spaceMask == 0)
            {
                _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            }

            if (_roofMask == 0)
            {
                _roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
            }

            // A different zone is a different garden: the last one's rounds mean nothing here.
            if (_zoneId != zone.Id)
            {
                // Rounds are cleared when the zone changes, but a kind's scan cursor is reset
                // separately by Scan through ScanZone.
                Rounds.Clear();
            }

            _zoneId = zone.Id;
            _garden = zone.Garden & GardenKinds.All;
            _cap = Briledex.Core.Sorting.GardenKinds.Clamp(zone.BedCap);
            _cropKeep = Briledex.Core.Sorting.GardenKinds.Clamp(zone.CropKeep);
            _seedKeep = Briledex.Core.Sorting.GardenKinds.Clamp(zone.SeedKeep);
            _extras = _notOurs = _noRoom = _outside = _stalled = _growing = _sown = _replanted = _reaped = _ripe = 0;
            _full = _ranOut = false;
            _sowing = null;
            Ground.Clear();

            // The zone's store is indexed before anything is counted against it.
            ZoneSupply.Index(bins, busy);
            Reckon();

            // The living beds inside the zone: a healthy one counts as growing and is put
            // on the ground of its kind, any other as stalled.
            foreach (Piece item in pieces)
            {
                Plant bed = item != null ? ChestParts.PlantOf(item) : null;

                if (bed == null)
                {
                    continue;
                }

                Vector3 at = item.transform.position;

                if (!zone.Inside(at.x, at.z))
                {
                    continue;
                }

                if (bed.GetStatus() != Plant.Status.Healthy)
                {
                    _stalled++;
                    continue;
                }

                _growing++;

                if (KindBySapling.TryGetValue(Utils.GetPrefabName(item.gameObject), out Kind kind) && kind.Yield != null)
                {
                    AddGround(kind.Yield, 1);
                }
            }

            Ripe fruit = Pickables(zone, player.transform.position);

            // Ripe crops of a known kind are beds too, so the cap counts them as well as living
            // plants.
            _beds = _growing + _stalled + fruit.Crops;

            // Nothing is sown or counted while the zone is not wholly loaded here.
            _held = ZoneView.Whole(zone) ? null : (ZoneView.Waiting(zone.Id) ?? "Зона ещё прогружается");

            // Bit 1 reaps, bit 2 replants, bit 4 sows new beds and bit 8 allows trees. Sowing runs
            // for bit 2 or bit 4.
            if (_held == null && (_garden & (GardenKinds.Replant | GardenKinds.Sow)) != 0)
            {
                Sow(zone, player);
            }

            // Reaping runs after sowing, so spots freed this pass are replanted on the next pass.
            if ((_garden & GardenKinds.Reap) != 0)
            {
                Reap(zone, fruit.List, bins);
            }

            if (_held == null)
            {
                MakePlan();
            }
            else
            {
                Plan.Clear();

                _nowhere = null;
            }

            Tell(zone);
        }

        /// <summary>
        /// What each kind yields per bed, what its own product costs to sow, and whether
        /// that product is a seed: read off the prefabs each pass.
        /// </summary>
        private static void Reckon()
        {
            foreach (Kind kind in Kinds)
            {
                if (kind.Grown == null)
                {
                    continue;
                }

                kind.PerBed = Amount(kind.Grown);
                kind.SelfCost = PriceOf(kind, kind.Yield);

                ItemDrop drop = kind.Grown.m_itemPrefab.GetComponent<ItemDrop>();

                kind.Seeds = drop != null && ShelfOf.Item(drop.m_itemData) == Shelves.Seeds;
            }
        }

        /// <summary>
        /// What one pick of the pickable hands over, scaled the way the game scales drops.
        /// </summary>
        private static int Amount(Pickable pickable)
        {
            return pickable.m_dontScale
                ? pickable.m_amount
                : Mathf.Max(pickable.m_minAmountScaled, Game.instance.ScaleDrops(pickable.m_itemPrefab, pickable.m_amount));
        }

        /// <summary>
        /// The unpicked pickables: those inside the zone that carry no extra drops are the
        /// ripe list; a crop of a known kind inside the zone is put on its kind's ground,
        /// and one near the player but outside the zone is only counted.
        /// </summary>
        private static Ripe Pickables(SortZone zone, Vector3 player)
        {
            RipeList.Clear();
            Made.Clear();
            PickableRoll.Live(Made);

            int crops = 0;
            // This is the square of a 96 m range, compared with sqrMagnitude so no square root is
            // needed.
            float range = 96f * 96f;

            foreach (Pickable item in Made)
            {
                if (item.GetPicked() || item.m_itemPrefab == null)
                {
                    continue;
                }

                Vector3 at = item.transform.position;
                bool inside = zone.Inside(at.x, at.z);

                if (!inside)
                {
                    Vector3 away = at - player;

                    if (away.sqrMagnitude > range)
                    {
                        continue;
                    }
                }

                bool grows = KindByGrown.TryGetValue(Utils.GetPrefabName(item.gameObject), out Kind kind);

                if (!inside)
                {
                    if (grows)
                    {
                        _outside++;
                    }

                    continue;
                }

                if (grows)
                {
                    crops++;

                    if (kind.Yield != null)
                    {
                        AddGround(kind.Yield, 1);
                    }
                }

                // Pickables with extra drops are left for the player. They still count as beds
                // when they are a known crop.
                if (item.m_extraDrops != null && !item.m_extraDrops.IsEmpty())
                {
                    _extras++;
                    continue;
                }

                _ripe++;
                RipeList.Add(item);
            }

            return new Ripe { List = RipeList, Crops = crops };
        }

        private static void Reap(SortZone zone, List<Pickable> ripe, List<Container> bins)
        {
            bool replant = (_garden & GardenKinds.Replant) != 0;
            bool freed = false;

            // A pickable is taken only when it is ours and the zone's bins have room for
            // what it hands over.
            foreach (Pickable item in ripe)
            {
                if (item == null)
                {
                    continue;
                }

                ZNetView net = item.GetComponent<ZNetView>();

                if (net == null || !net.IsValid())
                {
                    continue;
                }

                // Ownership is asked for first, because only the owner may write the picked state.
                // A pickable still held by another peer is skipped and counted as not ours.
                if (!net.IsOwner())
                {
                    net.ClaimOwnership();
                }

                if (!net.IsOwner())
                {
                    _notOurs++;
                    continue;
                }

                int amount = Amount(item);

                if (amount <= 0)
                {
                    continue;
                }

                // The crop is stored before the pick is sent, so a crop is never picked without
                // having room in a box.
                if (!ZoneSupply.PutAway(bins, item.m_itemPrefab, amount, false))
                {
                    _noRoom++;
                    continue;
                }

                Vector3 at = item.transform.position;
                bool sown = KindByGrown.TryGetValue(Utils.GetPrefabName(item.gameObject), out Kind kind);

                // SetPicked runs the game's own pick on every peer: the regrowth time and
                // the visuals.
                net.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);

                _reaped++;

                if (sown && kind.Yield != null)
                {
                    // The bed is empty again; with replanting on, its spot is remembered
                    // for the next round of its kind.
                    AddGround(kind.Yield, -1);

                    // Only spots inside the zone are remembered, since PutBack would drop any
                    // others anyway.
                    if (replant && zone.Inside(at.x, at.z))
                    {
                        RoundOf(kind.Yield).Remember(at, kind);
                    }

                    freed = true;
                }
            }

            if (freed)
            {
                // A freed bed is room again for every kind that found none.
                foreach (Kind kind in Kinds)
                {
                    kind.NowhereUntil = 0f;
                }
            }
        }

        /// <summary>
        /// Sows tier by tier: first the kinds with a keep limit, then the kinds without
        /// one, then the trees. Within a tier the kinds take turns, each once a pass,
        /// and a kind that stops the pass ends it.
        /// </summary>
        private static void Sow(SortZone zone, Player player)
        {
            foreach (Round round in Rounds.Values)
            {
                // A round closes once its kind is gone, it has no limit any more, or it has
                // nothing left to sow. A closed round is reopened by SowKind and adds nothing to
                // Demand.
                if (round.Open && (round.Kind == null || LimitOf(round.Kind) <= 0 || Left(round) <= 0))
                {
                    round.Open = false;
                }
            }

            if (CapHolds())
            {
                _full = true;
                return;
            }

            _budget = PointsPerPass;
            Tried.Clear();
            ForgetTilled(zone);

            for (int tier = Limited; tier <= Woods; ++tier)
            {
                for (Kind kind = NextKind(tier); kind != null; kind = NextKind(tier))
                {
                    Tried.Add(kind);

                    if (SowKind(zone, player, kind, tier) == Sowing.Stopped)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// How many of an item the open rounds of other kinds still need to pay for
        /// the beds they have yet to sow.
        /// </summary>
        private static int Demand(string item)
        {
            long demand = 0;

            foreach (Round round in Rounds.Values)
            {
                // A round's own product is not demand on itself; that part is already in its own
                // limit.
                if (!round.Open || round.Kind == null || round.Kind.Yield == item || LimitOf(round.Kind) <= 0)
                {
                    continue;
                }

                int paid = PriceOf(round.Kind, item);

                if (paid > 0)
                {
                    // OwnLeft leaves out other rounds' demand. Using Left here would make rounds
                    // that pay in each other's products feed one another's demand without end.
                    demand += (long)OwnLeft(round) * paid;
                }
            }

            // The sum is kept in a long and capped at 100000, so large limits times costs never
            // overflow the int returned.
            return demand <= 100000 ? (int)demand : 100000;
        }

        /// <summary>
        /// What a bed of a kind costs in a given item, from its prefab's own price.
        /// </summary>
        private static int PriceOf(Kind kind, string item)
        {
            Piece.Requirement[] resources = kind.Piece?.m_resources;

            if (resources == null)
            {
                return 0;
            }

            int cost = 0;

            foreach (Piece.Requirement req in resources)
            {
                if (req?.m_resItem != null && req.m_amount > 0 && ZoneSupply.NameOf(req.m_resItem.gameObject) == item)
                {
                    cost += req.m_amount;
                }
            }

            return cost;
        }

        /// <summary>
        /// What the zone keeps of a kind: the seed limit when its product is a seed,
        /// the crop limit otherwise.
        /// </summary>
        private static int LimitOf(Kind kind)
        {
            return kind.Seeds ? _seedKeep : _cropKeep;
        }

        /// <summary>
        /// Whether the zone's bed cap holds.
        /// </summary>
        private static bool CapHolds()
        {
            return _cap > 0 && _beds >= _cap;
        }

        private static Sowing SowKind(SortZone zone, Player player, Kind kind, int tier)
        {
            _lastTurn = kind.Name;

            Round round = kind.Yield != null ? RoundOf(kind.Yield) : null;
            // The unlimited tier and the tree tier have no target, so they are limited only by the
            // per-pass and cap checks.
            int wanted = int.MaxValue;

            if (tier == Limited)
            {
                // For the limited tier, Turn has already checked Due, and the kind's yield is not
                // null, so the round exists here.
                if (!round.Open)
                {
                    round.Begin(kind);
                }

                wanted = Left(round);

                if (wanted <= 0)
                {
                    return Sowing.Nothing;
                }
            }

            int done = 0;

            if (round != null && (_garden & GardenKinds.Replant) != 0)
            {
                done = PutBack(zone, player, round, wanted);
            }

            Sowing result = done > 0 ? Sowing.Sown : Sowing.Nothing;

            // Running out of seeds or reaching the cap stops the whole pass, but only when this
            // kind sowed nothing in its turn; a kind that sowed still reports Sown.
            if (_ranOut || CapHolds())
            {
                _full |= CapHolds();
                if (result == Sowing.Nothing)
                {
                    result = Sowing.Stopped;
                }
            }
            else if (done < wanted && (_garden & GardenKinds.Sow) != 0)
            {
                int allowed = SowPerPass - _sown;

                if (allowed <= 0)
                {
                    if (result == Sowing.Nothing)
                    {
                        result = Sowing.Stopped;
                    }
                }
                else
                {
                    bool stopped, nowhere;
                    int fresh = Scan(zone, player, kind, Mathf.Min(wanted - done, allowed), out stopped, out nowhere);
                    done += fresh;

                    if (fresh > 0)
                    {
                        result = Sowing.Sown;
                    }
                    else if (stopped && result == Sowing.Nothing)
                    {
                        result = Sowing.Stopped;
                    }

                    // The kind is held back for NowhereFor seconds only when the walk found
                    // nothing and no spot was replanted.
                    if (nowhere && done == 0)
                    {
                        kind.NowhereUntil = Time.time + NowhereFor;
                    }
                }
            }

            if (done > 0)
            {
                _sowing = TitleOf(kind);
                kind.NowhereUntil = 0f;
            }

            if (round != null && round.Open && Left(round) <= 0)
            {
                round.Open = false;
            }

            return result;
        }
        private static Kind NextKind(int tier)
        {
            int last = -1;

            if (_lastTurn != null)
            {
                for (int k = 0; k < Kinds.Count; k++)
                {
                    if (Kinds[k].Name == _lastTurn)
                    {
                        last = k;
                        break;
                    }
                }
            }

            // Turns start just after the kind that had the last turn, across passes, so one kind
            // cannot take every pass's budget.
            int pick = GardenPlan.NextTurn(Kinds.Count, last, i => Turn(Kinds[i], tier));

            return pick >= 0 ? Kinds[pick] : null;
        }
        private static bool Turn(Kind kind, int tier)
        {
            return TierOf(kind) == tier
                && !Tried.Contains(kind)
                && kind.NowhereUntil <= Time.time
                && Due(kind)
                && Missing(kind) == null;
        }
        private static bool Sowable(Kind kind)
        {
            return kind.Plant != null && !kind.Vine && kind.Piece?.m_resources != null
                && kind.Piece.m_resources.Length > 0
                && (kind.Tree || kind.Yield != null);
        }
        private static int TierOf(Kind kind)
        {
            if (!Sowable(kind))
            {
                return -1;
            }

            if (kind.Tree)
            {
                return (_garden & GardenKinds.Trees) != 0 ? Woods : -1;
            }

            return LimitOf(kind) > 0 ? Limited : Unlimited;
        }

        /// <summary>
        /// Whether a kind is worth a turn this pass: its round is still open and has beds
        /// left, or nothing of it is in the ground and the store is short of it.
        /// </summary>
        private static bool Due(Kind kind)
        {
            if (kind.Tree || LimitOf(kind) <= 0)
            {
                return true;
            }

            Round round = RoundOf(kind.Yield);

            // A closed round opens again only when nothing of the kind is in the ground. Otherwise
            // sowing waits for what is growing before it counts the stock again.
            return round.Open ? Left(round) > 0 : GroundOf(kind.Yield) == 0 && Wanted(kind) > 0;
        }

        /// <summary>
        /// How many beds of a kind the store is short of.
        /// </summary>
        private static int Wanted(Kind kind)
        {
            int limit = LimitOf(kind);

            // A kind with no product or no limit wants beds without bound.
            return kind.Yield == null || limit <= 0
                ? int.MaxValue
                : GardenPlan.BedsWanted(limit + Demand(kind.Yield), ZoneSupply.InStock(kind.Yield), kind.PerBed, kind.SelfCost);
        }

        /// <summary>
        /// The beds a round still leaves to sow: what the zone keeps of its kind and what
        /// other rounds need of it, against the store and what is already in the ground.
        /// </summary>
        private static int Left(Round round)
        {
            Kind kind = round.Kind;

            return GardenPlan.BedsLeft(LimitOf(kind) + Demand(kind.Yield), ZoneSupply.InStock(kind.Yield), GroundOf(kind.Yield), kind.PerBed, kind.SelfCost);
        }

        /// <summary>
        /// What a round would leave to sow on its own, without what other rounds need.
        /// </summary>
        private static int OwnLeft(Round round)
        {
            Kind kind = round.Kind;

            return GardenPlan.BedsLeft(LimitOf(kind), ZoneSupply.InStock(kind.Yield), GroundOf(kind.Yield), kind.PerBed, kind.SelfCost);
        }

        /// <summary>
        /// Replants the round's remembered spots that are still free. A spot that is
        /// taken, outside the zone or of a kind without a plant is dropped.
        /// </summary>
        private static int PutBack(SortZone zone, Player player, Round round, int max)
        {
            int done = 0;
            long creator = player.GetPlayerID();
            Splatform.PlatformUserID platform = Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID;

            // i moves forward only by removal: every path through the loop either removes spot i
            // or leaves the loop.
            for (int i = 0; i < round.Spots.Count && done < max;)
            {
                if (CapHolds())
                {
                    _full = true;
                    break;
                }

                Bed spot = round.Spots[i];

                // A spot is dropped once its plant is gone, it lies outside the zone, or something
                // already stands in its room. Only a lack of seeds keeps a spot for later.
                if (spot.Kind.Plant == null || !zone.Inside(spot.At.x, spot.At.z)
                    || Physics.OverlapSphereNonAlloc(spot.At, RoomOf(spot.Kind), Space, _spaceMask) > 0)
                {
                    round.Spots.RemoveAt(i);
                    continue;
                }

                if (!Pay(spot.Kind))
                {
                    _ranOut = true;
                    break;
                }

                Place(spot.Kind.Sapling, spot.At, creator, platform);
                Planted(spot.Kind);
                ++_replanted;
                ++done;
                round.Spots.RemoveAt(i);
            }

            return done;
        }

        /// <summary>
        /// Walks a hexagonal grid at the kind's spacing over the zone and sows on the
        /// free points. A crop that needs cultivated ground gets only tilled ground; a
        /// tree gets only untilled ground with no tilled ground and no build piece within
        /// <see cref="TreeClearance"/>. Each point must suit the plant's biome, heat,
        /// cold and open sky, and leave the plant its room.
        ///
        /// The walk resumes where the last pass stopped, so that one pass's budget of
        /// points is spread over the whole zone in turn. <paramref name="nowhere"/> is
        /// set when a whole walk found no free point.
        /// </summary>
        private static int Scan(SortZone zone, Player player, Kind kind, int max, out bool stopped, out bool nowhere)
        {
            stopped = nowhere = false;

            Plant plant = kind.Plant;
            ZoneSystem system = ZoneSystem.instance;

            if (system == null)
            {
                stopped = true;
                return 0;
            }

            long creator = player.GetPlayerID();
            Splatform.PlatformUserID platform = Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID;

            bool wide = kind.Tree;
            float pitch = Spacing(kind);
            float lay = pitch * 0.866f; // the rows' height for that pitch

            // A square zone's corners lie further out than its radius.
            float reach = zone.Square ? zone.Radius * 1.415f : zone.Radius;
            int firstRow = Mathf.FloorToInt((zone.Z - reach) / lay), lastRow = Mathf.CeilToInt((zone.Z + reach) / lay);

            int span = lastRow - firstRow + 1;

            if (span <= 0)
            {
                return 0;
            }

            // A different zone, or a cursor outside this zone's rows, begins at the first row.
            if (kind.ScanZone != zone.Id || kind.Row < firstRow || kind.Row > lastRow)
            {
                kind.ScanZone = zone.Id;
                kind.Row = firstRow;
                kind.Col = int.MinValue;
                // FoundThisRound runs over a whole walk across several passes, not just one pass.
                // It is cleared only when a walk starts or ends.
                kind.FoundThisRound = false;
            }

            int sown = 0;
            Heightmap heightmap = null;
            int begin = kind.Row;

            for (int passed = 0; passed < span; ++passed)
            {
                // Rows wrap: starting from the saved row, the walk goes to the last row and then
                // back to the first, so every row is visited once per walk. With rows 10 to 14 and
                // a saved row of 12, the order is 12, 13, 14, 10, 11.
                int row = firstRow + (begin - firstRow + passed) % span;
                float z = row * lay;
                // Odd rows are shifted half a pitch, which turns the square grid into a hexagonal
                // one. With rows lay = pitch × 0.866 apart, every point is one pitch from its six
                // neighbours.
                float rowShift = (row & 1) == 0 ? 0.0f : pitch * 0.5f;

                int colL = Mathf.FloorToInt((zone.X - reach - rowShift) / pitch), colR = Mathf.CeilToInt((zone.X + reach - rowShift) / pitch);

                // On the first row of a walk the column resumes from the saved cursor only when it
                // lies inside that row's span; every other row starts at its left edge.
                for (int col = passed == 0 && kind.Col > colL && kind.Col <= colR ? kind.Col : colL; col <= colR; ++col)
                {
                    if (sown >= max)
                    {
                        // The cursor is saved at the point not yet looked at, so the next pass
                        // starts exactly there.
                        kind.Row = row;
                        kind.Col = col;
                        return sown;
                    }

                    // The pass-wide sow count, the bed cap and the shared point budget are checked
                    // before each point. The budget is decremented even for points that are later
                    // skipped, so skipped points still use up the pass's allowance.
                    if (_sown >= SowPerPass || CapHolds() || --_budget < 0)
                    {
                        _full |= CapHolds();
                        kind.Row = row;
                        kind.Col = col;
                        stopped = true;
                        return sown;
                    }

                    float x = col * pitch + rowShift;

                    if (!zone.Inside(x, z))
                    {
                        continue;
                    }

                    Vector3 flat = new Vector3(x, 0f, z);

                    // The heightmap from the previous point is kept while points still fall inside
                    // it, and is only looked up again when the walk leaves it.
                    if (heightmap == null || !heightmap.IsPointInside(flat, 0f))
                    {
                        heightmap = Heightmap.FindHeightmap(flat);
                    }

                    if (heightmap == null)
                    {
                        continue;
                    }

                    bool dirt = Tilled(flat, heightmap);

                    // Cultivated ground only for what needs it.
                    if (plant.m_needCultivatedGround && !dirt)
                    {
                        continue;
                    }

                    // A tree never goes on tilled ground.
                    if (wide && dirt)
                    {
                        continue;
                    }

                    Heightmap.Biome biome = heightmap.GetBiome(flat);

                    if ((biome & plant.m_biome) == 0)
                    {
                        continue;
                    }

                    if (wide && NearTilled(flat, heightmap))
                    {
                        continue;
                    }

                    if (!system.GetGroundHeight(flat, out float low))
                    {
                        continue;
                    }

                    Vector3 at = new Vector3(x, low, z);

                    if (!Lives(plant, biome, at))
                    {
                        continue;
                    }

                    if (wide && Built(at))
                    {
                        continue;
                    }

                    // Room is set by the Spacing call above, so it is valid here.
                    if (Physics.OverlapSphereNonAlloc(at, kind.Room, Space, _spaceMask) > 0)
                    {
                        continue;
                    }

                    // This is set before paying, so a point that was free but unaffordable still
                    // counts as found, and the kind is not marked as having nowhere to go.
                    kind.FoundThisRound = true;

                    if (!Pay(kind))
                    {
                        _ranOut = true;
                        kind.Row = row;
                        kind.Col = col;
                        stopped = true;
                        return sown;
                    }

                    Place(kind.Sapling, at, creator, platform);
                    Planted(kind);
                    ++_sown;
                    ++sown;
                }
            }

            // A walk that wraps fully without finding one free point reports nowhere. The cursor
            // is then reset, so the next walk starts again at the first row.
            nowhere = !kind.FoundThisRound;
            kind.Row = firstRow;
            kind.Col = int.MinValue;
            kind.FoundThisRound = false;
            return sown;
        }

        private static void Planted(Kind kind)
        {
            ++_beds;

            if (kind.Yield != null)
            {
                AddGround(kind.Yield, 1);
            }
        }

        /// <summary>
        /// Whether a plant can grow at a point: heat outside a shield only for what
        /// tolerates it, cold likewise, and no roof above.
        /// </summary>
        private static bool Lives(Plant plant, Heightmap.Biome biome, Vector3 at)
        {
            if (!plant.m_tolerateHeat && biome == Heightmap.Biome.AshLands && !ShieldGenerator.IsInsideShield(at))
            {
                return false;
            }

            if (!plant.m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain) && !ShieldGenerator.IsInsideShield(at))
            {
                return false;
            }

            return !Physics.Raycast(at, Vector3.up, 100f, _roofMask);
        }

        /// <summary>
        /// Whether a build piece other than a plant or a pickable stands within
        /// <see cref="TreeClearance"/> of a point. A full buffer counts as built.
        /// </summary>
        private static bool Built(Vector3 at)
        {
            if (_buildMask == 0)
            {
                _buildMask = LayerMask.GetMask("piece", "piece_nonsolid");
            }

            int count = Physics.OverlapSphereNonAlloc(at, TreeClearance, Build, _buildMask);

            // A full buffer might have dropped a real building, so it counts as built rather than
            // being read as open ground.
            if (count >= Build.Length)
            {
                return true;
            }

            for (int i = 0; i < count; i++)
            {
                Piece piece = Build[i] != null ? Build[i].GetComponentInParent<Piece>() : null;

                // Plants and pickables are pieces as well. Without this exception, a neighbouring
                // bed would keep trees away just as a wall does.
                if (piece != null && piece.GetComponent<Plant>() == null && piece.GetComponent<Pickable>() == null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether any ground within <see cref="TreeClearance"/> of a point is tilled.
        /// </summary>
        private static bool NearTilled(Vector3 flat, Heightmap ground)
        {
            int reach = Mathf.CeilToInt(TreeClearance);
            float limit = TreeClearance * TreeClearance;

            for (int dx = -reach; dx <= reach; dx++)
            {
                for (int dz = -reach; dz <= reach; dz++)
                {
                    // Only whole-metre offsets within the clearance circle are probed, which
                    // matches the cache's one-metre cells. With a clearance of 4, that is the
                    // offsets with dx² + dz² ≤ 16.
                    if (dx * dx + dz * dz <= limit && Tilled(new Vector3(flat.x + dx, 0f, flat.z + dz), ground))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Lays out a fresh tilled-ground memory over the zone and the clearance around it.
        /// </summary>
        private static void ForgetTilled(SortZone zone)
        {
            // The memory covers the zone's reach plus the tree clearance plus one metre, so
            // NearTilled's neighbour probes around edge points still hit cached cells. With radius
            // 10 in a circle, reach is 15 and a side is 32 cells.
            float reach = (zone.Square ? zone.Radius * 1.415f : zone.Radius) + TreeClearance + 1f;
            _tillX = Mathf.FloorToInt(zone.X - reach);
            _tillZ = Mathf.FloorToInt(zone.Z - reach);
            _tillSide = Mathf.CeilToInt(2f * reach) + 2;

            int size = _tillSide * _tillSide;

            // A buffer that grows is new and therefore already zeroed; a reused one is cleared
            // only over the part this zone uses.
            if (_tilled.Length < size)
            {
                _tilled = new sbyte[size];
                return;
            }

            Array.Clear(_tilled, 0, size);
        }

        /// <summary>
        /// What a bed of <paramref name="kind"/> needs between itself and the next: the
        /// plant's grow radius plus the wider reach of its sapling and its grown prefab,
        /// and the room kept free around a sown point. Measured once and logged.
        /// </summary>
        private static float Spacing(Kind kind)
        {
            // A positive Spacing is the stored result, so each kind is measured and logged only
            // once.
            if (kind.Spacing > 0f)
            {
                return kind.Spacing;
            }

            float growing = ReachOf(kind.Sapling), grown = kind.Grown != null ? ReachOf(kind.Grown.gameObject) : 0f;
            float grow = kind.Plant.m_growRadius;

            // The spacing is at least 0.3 m, so a plant whose radius and colliders measure zero
            // still yields a finite grid. The extra 0.05 m keeps neighbouring beds apart at the
            // limit.
            kind.Spacing = Mathf.Max(0.3f, grow + Mathf.Max(growing, grown) + 0.05f);
            // Room is what must stay clear around a sapling so that the grown plant fits. It is
            // the grow radius plus however much wider the ripe prefab is than the sapling.
            kind.Room = grow + Mathf.Max(0f, grown - growing);

            Plugin.Log.LogInfo("Garden: " + kind.Name + " sown " + kind.Spacing.ToString("0.00", CultureInfo.InvariantCulture)
                + " m apart — grow radius " + grow.ToString("0.00", CultureInfo.InvariantCulture)
                + ", " + growing.ToString("0.00", CultureInfo.InvariantCulture) + " m wide a sapling"
                + ", " + grown.ToString("0.00", CultureInfo.InvariantCulture) + " m ripe.");

            return kind.Spacing;
        }

        /// <summary>
        /// The room kept free around a bed of the kind.
        /// </summary>
        private static float RoomOf(Kind kind)
        {
            Spacing(kind);
            return kind.Room;
        }

        /// <summary>
        /// How far the prefab's solid colliders reach from its origin, scaled.
        /// </summary>
        private static float ReachOf(GameObject prefab)
        {
            Vector3 at = prefab.transform.position;
            float reach = 0f;

            foreach (Collider item in prefab.GetComponentsInChildren<Collider>(true))
            {
                // Only colliders on the layers that the overlap test looks at count toward a
                // prefab's reach.
                if ((1 << item.gameObject.layer & _spaceMask) == 0)
                {
                    continue;
                }

                // The larger horizontal scale is used, so a collider that is stretched in one
                // direction is never underestimated.
                float scale = Mathf.Max(Mathf.Abs(item.transform.lossyScale.x), Mathf.Abs(item.transform.lossyScale.z));
                float width = (item.transform.position - at).magnitude;

                switch (item)
                {
                    case SphereCollider sphere:
                        width += (sphere.center.magnitude + sphere.radius) * scale;
                        break;
                    case CapsuleCollider capsule:
                        width += (capsule.center.magnitude + capsule.radius) * scale;
                        break;
                    case BoxCollider box:
                        width += (box.center.magnitude + Mathf.Max(box.size.x, box.size.z) * 0.5f) * scale;
                        break;
                    case MeshCollider mesh when mesh.sharedMesh != null:
                        width += Mathf.Max(mesh.sharedMesh.bounds.extents.x, mesh.sharedMesh.bounds.extents.z) * scale;
                        break;
                }

                reach = Mathf.Max(reach, width);
            }

            return reach;
        }

        /// <summary>
        /// Finds the kinds once, from the loaded prefabs: every plant with grown prefabs.
        /// A grown prefab with a tree makes the kind a tree; the first with a pickable
        /// item is what the kind yields.
        /// </summary>
        private static bool ReadSaplings()
        {
            if (_saplingsRead)
            {
                return true;
            }

            ZNetScene scene = ZNetScene.instance;

            if (scene == null || scene.m_prefabs == null)
            {
                return false;
            }

            // This is set before the loop, so even a scene that yields no kinds is read only once.
            _saplingsRead = true;

            foreach (GameObject prefab in scene.m_prefabs)
            {
                Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;

                // A sapling prefab that appears twice in the scene list still makes only one kind.
                if (plant?.m_grownPrefabs == null || KindBySapling.ContainsKey(prefab.name))
                {
                    continue;
                }

                Kind kind = new Kind
                {
                    Sapling = prefab,
                    Name = prefab.name,
                    Plant = plant,
                    Piece = prefab.GetComponent<Piece>(),
                    Vine = plant.m_attachDistance > 0f,
                };

                foreach (GameObject grown in plant.m_grownPrefabs)
                {
                    if (grown == null)
                    {
                        continue;
                    }

                    if (grown.GetComponent<TreeBase>() != null)
                    {
                        kind.Tree = true;
                    }

                    Pickable pickable = grown.GetComponent<Pickable>();

                    // The first grown prefab with an item decides the yield. The grown prefabs
                    // that come after it are still mapped to the kind through KindByGrown.
                    if (kind.Grown == null && pickable?.m_itemPrefab != null)
                    {
                        kind.Grown = pickable;
                        kind.Yield = ZoneSupply.NameOf(pickable.m_itemPrefab);
                    }

                    // When two saplings share a grown prefab, the first one read keeps it.
                    if (!KindByGrown.ContainsKey(grown.name))
                    {
                        KindByGrown[grown.name] = kind;
                    }
                }

                Kinds.Add(kind);
                KindBySapling[kind.Name] = kind;
            }

            // Sorting by name gives a stable order for the turns and the plan across loads.
            Kinds.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

            int crops = 0, trees = 0;

            foreach (Kind item in Kinds)
            {
                if (item.Yield != null)
                {
                    ++crops;
                }

                if (item.Tree)
                {
                    ++trees;
                }
            }

            Plugin.Log.LogInfo("Garden: " + Kinds.Count + " kinds of beds, " + crops + " of them crops and " + trees + " trees.");

            return true;
        }

        /// <summary>
        /// Whether the ground at a point is cultivated, remembered per metre cell over the
        /// area laid out by <see cref="ForgetTilled"/>; outside it the ground is asked each time.
        /// </summary>
        private static bool Tilled(Vector3 at, Heightmap ground)
        {
            // The added 0.5 rounds a point to its nearest whole-metre cell, not down to it.
            int x = Mathf.FloorToInt(at.x + 0.5f) - _tillX, z = Mathf.FloorToInt(at.z + 0.5f) - _tillZ;

            if (x < 0 || z < 0 || x >= _tillSide || z >= _tillSide)
            {
                return AskTilled(at, ground);
            }

            int cell = z * _tillSide + x;

            // A cell holds 0 for not yet asked, 1 for tilled and 2 for untilled. Only a 0 triggers
            // a heightmap query, so each cell is asked once per pass.
            if (_tilled[cell] == 0)
            {
                _tilled[cell] = AskTilled(at, ground) ? (sbyte)1 : (sbyte)2;
            }

            return _tilled[cell] == 1;
        }

        /// <summary>
        /// Asks the heightmap under a point whether it is cultivated.
        /// </summary>
        private static bool AskTilled(Vector3 at, Heightmap ground)
        {
            Heightmap heightmap = ground != null && ground.IsPointInside(at, 0f) ? ground : Heightmap.FindHeightmap(at);

            return heightmap != null && heightmap.IsCultivated(at);
        }

        private static string Missing(Kind kind)
        {
            Piece.Requirement[] resources = kind.Piece?.m_resources;

            if (resources == null)
            {
                return null;
            }

            foreach (Piece.Requirement req in resources)
            {
                if (req?.m_resItem != null && req.m_amount > 0)
                {
                    string item = ZoneSupply.NameOf(req.m_resItem.gameObject);

                    if (ZoneSupply.Available(item) < req.m_amount)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Takes what a bed costs from the zone's supply, after checking with
        /// <see cref="Missing"/> that all of it is there.
        /// </summary>
        private static bool Pay(Kind kind)
        {
            Piece.Requirement[] resources = kind.Piece?.m_resources;

            if (resources == null)
            {
                return true;
            }

            // Everything is checked before anything is taken, so a shortage never leaves a bed
            // half paid.
            if (Missing(kind) != null)
            {
                return false;
            }

            foreach (Piece.Requirement req in resources)
            {
                if (req?.m_resItem == null)
                {
                    continue;
                }

                string item = ZoneSupply.NameOf(req.m_resItem.gameObject);

                // Items are taken one at a time; m_amount is the count of each.
                for (int paid = 0; paid < req.m_amount; ++paid)
                {
                    if (!ZoneSupply.Take(item))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static void Place(GameObject sapling, Vector3 at, long creator, Splatform.PlatformUserID platform)
        {
            GameObject planted = UnityEngine.Object.Instantiate(sapling, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));

            // The creator is set, so the bed counts as this player's build.
            planted.GetComponent<Piece>()?.SetCreator(creator, platform);
        }

        private static Round RoundOf(string item)
        {
            if (!Rounds.TryGetValue(item, out Round round))
            {
                round = new Round();
                Rounds[item] = round;
            }

            return round;
        }

        private static void AddGround(string item, int beds)
        {
            Ground.TryGetValue(item, out int have);
            // The count never goes below zero, even when a reap removes more than was counted in
            // the ground.
            Ground[item] = Math.Max(0, have + beds);
        }

        private static int GroundOf(string item)
        {
            return Ground.TryGetValue(item, out int count) ? count : 0;
        }

        /// <summary>
        /// Builds <see cref="Plan"/>: one line per yielded item, with what the store holds,
        /// what is in the ground, the limit, and whether it is enough, growing, to be sown
        /// or without a limit, and what stops the sowing. It also finds the first kind
        /// that is due but has nowhere to be sown.
        /// </summary>
        private static void MakePlan()
        {
            Plan.Clear();
            Listed.Clear();
            _nowhere = null;

            bool anySow = (_garden & (GardenKinds.Replant | GardenKinds.Sow)) != 0;

            foreach (Kind kind in Kinds)
            {
                // The nowhere note takes the first kind in name order that is due, affordable and
                // on its nowhere timeout.
                if (_nowhere == null && anySow && kind.NowhereUntil > Time.time && TierOf(kind) >= 0 && Due(kind) && Missing(kind) == null)
                {
                    _nowhere = kind;
                }

                if (kind.Yield == null || !Sowable(kind) || Listed.Contains(kind.Yield))
                {
                    continue;
                }

                int store = ZoneSupply.InStock(kind.Yield);
                int beds = GroundOf(kind.Yield);
                string missing = Missing(kind);

                // A product that has no stock, no beds and cannot be paid for is left off the
                // card.
                if (store <= 0 && beds <= 0 && missing != null)
                {
                    continue;
                }

                Listed.Add(kind.Yield);

                Line line = new Line { Item = kind.Yield, Store = store, Ground = beds, Limit = LimitOf(kind), State = State.NoLimit };

                if (line.Limit > 0)
                {
                    Round round = RoundOf(kind.Yield);

                    line.Extra = Demand(kind.Yield);
                    // An open round reports what it has left. A closed one falls back to the beds
                    // growing, or to what the stock is short of.
                    int wanted = round.Open && round.Kind != null ? Left(round) : 0;

                    if (wanted > 0)
                    {
                        line.State = State.ToSow;
                        line.Beds = wanted;
                    }
                    else if (beds > 0)
                    {
                        line.State = State.Growing;
                        line.Beds = beds;
                    }
                    else
                    {
                        int need = Wanted(kind);

                        line.State = need > 0 ? State.ToSow : State.Enough;
                        line.Beds = need;
                    }

                    if (line.State == State.ToSow)
                    {
                        // Sowing counts as off when neither sowing bit is set, or when only
                        // replanting is on and there are no remembered spots to replant.
                        if (!anySow || ((_garden & GardenKinds.Sow) == 0 && round.Spots.Count == 0))
                        {
                            line.Stop = Stop.Off;
                        }
                        else if (CapHolds())
                        {
                            line.Stop = Stop.Cap;
                        }
                        else if (missing != null)
                        {
                            line.Stop = Stop.NoSeeds;
                            line.Missing = missing;
                        }
                        else if (kind.NowhereUntil > Time.time)
                        {
                            line.Stop = Stop.Nowhere;
                        }
                    }
                }

                Plan.Add(line);
            }

            Plan.Sort((a, b) => string.CompareOrdinal(ZoneFill.TitleOf(a.Item), ZoneFill.TitleOf(b.Item)));
        }

        /// <summary>
        /// One plan line in words for the card.
        /// </summary>
        private static string InWords(Line line)
        {
            string name = ZoneFill.TitleOf(line.Item), start = name.Length > 0 ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name;
            string head = start + ": на складе " + line.Store;

            switch (line.State)
            {
                case State.NoLimit:
                    return head + (line.Ground > 0 ? ", в земле " + BedsInWords(line.Ground) : "") + " — без предела";
                case State.Enough:
                    return head + ", предел " + line.Limit + (line.Extra > 0 ? " и ещё " + line.Extra + " на посадку" : "") + " — хватает";
                case State.Growing:
                    return head + ", предел " + line.Limit + (line.Extra > 0 ? " и ещё " + line.Extra + " на посадку" : "") + " — ждём урожай: в земле " + BedsInWords(line.Ground);
                default:
                    int beds = line.Beds;
                    string why = WhyInWords(line);

                    return head + ", предел " + line.Limit
                        + (line.Extra > 0 ? " и ещё " + line.Extra + " на посадку" : "")
                        + " — " + (why == "" ? Words.Plural(beds, "сажаем", "сажаем", "сажаем") + " " + beds + " " + Words.Plural(beds, "грядку", "грядки", "грядок")
                                                  : Words.Plural(beds, "нужна", "нужно", "нужно") + " " + BedsInWords(beds) + ", но " + why);
            }
        }

        private static string BedsInWords(int n)
        {
            return n + " " + Words.Plural(n, "грядка", "грядки", "грядок");
        }

        private static string WhyInWords(Line line)
        {
            switch (line.Stop)
            {
                case Stop.Off:
                    return "засев выключен";
                case Stop.Cap:
                    return "грядок уже столько, сколько задано";
                case Stop.NoSeeds:
                    return "в сундуках нет, чем сажать: " + ZoneFill.TitleOf(line.Missing);
                case Stop.Nowhere:
                    return "сажать негде";
                default:
                    return "";
            }
        }

        /// <summary>
        /// What the whole plan adds up to, when nothing else is to be said.
        /// </summary>
        private static string Summary()
        {
            if ((_garden & (GardenKinds.Replant | GardenKinds.Sow)) == 0)
            {
                return null;
            }

            bool growing = false;

            foreach (Line line in Plan)
            {
                // A summary is given only when every line is enough or growing.
                if (line.State == State.ToSow || line.State == State.NoLimit)
                {
                    return null;
                }

                if (line.State == State.Growing)
                {
                    growing = true;
                }
            }

            return growing
                ? "Огород ждёт урожай: соберёт, сложит в сундуки и снова посмотрит на склад"
                : "Всего хватает — огород ждёт, пока запас просядет";
        }

        private static string TitleOf(Kind kind)
        {
            return kind.Piece != null && Localization.instance != null
                ? Localization.instance.Localize(kind.Piece.m_name)
                : kind.Name;
        }

        /// <summary>
        /// One pass's account to the log, once for every change to it.
        /// </summary>
        private static void Tell(SortZone zone)
        {
            string say = "«" + ZoneBook.Title(zone) + "» (" + zone.Id + "), " + GardenKinds.Say(zone.Garden, zone.CropKeep, zone.SeedKeep, zone.BedCap)
                + (_held != null ? ": nothing sown or counted, the zone is not whole here" : "")
                + ": ripe " + _ripe + ", reaped " + _reaped + ", replanted " + _replanted + ", sown " + _sown + ", growing " + _growing
                + (_stalled > 0 ? ", " + _stalled + " not growing" : "") + ", beds " + _beds
                + (_full ? " (the cap holds)" : "")
                + (_outside > 0 ? ", " + _outside + " ripe outside the zone" : "")
                + (_noRoom > 0 ? ", " + _noRoom + " with nowhere to put the crop" : "")
                + (_notOurs > 0 ? ", " + _notOurs + " counted by somebody else" : "")
                + (_extras > 0 ? ", " + _extras + " left alone (extra drops)" : "")
                + (_sowing != null ? ", sowing " + _sowing : "")
                + (_nowhere != null ? ", nowhere to sow " + _nowhere.Name : "")
                + (_ranOut ? ", ran out of seeds" : "")
                + (Plan.Count > 0 ? "; store: " + PlanSaid() : "");

            // The log line is written only when the account changes from the last one.
            if (say == _told)
            {
                return;
            }

            _told = say;
            Plugin.Log.LogInfo("Garden " + say + ".");
        }

        /// <summary>
        /// What the plan says, one entry a kind, for the log.
        /// </summary>
        private static string PlanSaid()
        {
            string[] said = new string[Plan.Count];

            for (int at = 0; at < said.Length; ++at)
            {
                Line line = Plan[at];
                string head = line.Item + " " + line.Store + (line.Limit > 0 ? "/" + line.Limit : "") + (line.Extra > 0 ? "+" + line.Extra : "") + " ";

                switch (line.State)
                {
                    case State.NoLimit:
                        head += "no limit" + (line.Ground > 0 ? ", " + line.Ground + " in the ground" : "");
                        break;
                    case State.Enough:
                        head += "enough";
                        break;
                    case State.Growing:
                        head += "waiting for " + line.Ground + " in the ground";
                        break;
                    default:
                        head += "to sow " + line.Beds + (line.Stop != Stop.None ? " (" + WhyInEnglish(line) + ")" : "");
                        break;
                }

                said[at] = head;
            }

            return string.Join(", ", said);
        }

        private static string WhyInEnglish(Line line)
        {
            switch (line.Stop)
            {
                case Stop.Off:
                    return "sowing off";
                case Stop.Cap:
                    return "the cap holds";
                case Stop.NoSeeds:
                    return "no " + line.Missing;
                case Stop.Nowhere:
                    return "nowhere to sow";
                default:
                    return "";
            }
        }

        private sealed class Kind
        {
            internal GameObject Sapling;
            internal string Name;
            internal Plant Plant;
            internal Piece Piece;
            internal Pickable Grown;
            internal string Yield;
            internal bool Tree;
            internal bool Vine;
            // What one living bed of this kind hands over when picked, and what its own
            // product costs to sow.
            internal int PerBed;
            internal int SelfCost;
            internal bool Seeds;
            // Where the grid walk stopped, to resume there on the next pass.
            internal int Row;
            internal bool FoundThisRound;
            internal float NowhereUntil;
            internal int ScanZone = int.MinValue;
            internal int Col = int.MinValue;
            internal float Spacing;
            // The room kept free around a sown point.
            internal float Room;
        }

        /// <summary>
        /// One kind's round of sowing, and the spots its picked beds left behind.
        /// </summary>
        private sealed class Round
        {
            internal Kind Kind;
            internal bool Open;
            internal readonly List<Bed> Spots = new List<Bed>();

            internal void Begin(Kind kind)
            {
                Kind = kind;
                Open = true;
            }

            internal void Remember(Vector3 at, Kind kind)
            {
                // Spots are capped at MostSpots: when the list is full, the oldest spot is dropped
                // to make room.
                if (Spots.Count >= MostSpots)
                {
                    Spots.RemoveAt(0);
                }

                Spots.Add(new Bed { At = at, Kind = kind });
            }
        }

        private struct Bed
        {
            public Vector3 At;
            public Kind Kind;
        }

        private struct Line
        {
            public string Item;
            public int Store;
            public int Ground;
            public int Limit;
            public int Beds;
            public int Extra;
            public State State;
            public Stop Stop;
            public string Missing;
        }

        private struct Ripe
        {
            public List<Pickable> List;
            public int Crops;
        }

        private enum Sowing { Sown, Nothing, Stopped }

        private enum State { Enough, Growing, ToSow, NoLimit }

        private enum Stop { None, Off, Cap, NoSeeds, Nowhere }
    }
}
