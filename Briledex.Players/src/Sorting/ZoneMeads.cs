namespace Briledex.Players.Sorting
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Briledex.Core.Sorting;
    using BepInEx;
    using HarmonyLib;
    using UnityEngine;

    /// <summary>
    ///     The meads of a zone.
    ///     <para>
    ///         A finished barrel is tapped into the zone's chests, and an empty barrel under a roof is filled with a
    ///         base the zone's orders want, taken from the chests or brewed from the costs they hold. The catalog
    ///         is what the game's own barrels take, learnt from the game itself.
    ///     </para>
    /// </summary>
    internal static class ZoneMeads
    {
        /// <summary>
        ///     How much of the sky a barrel must stand under for the rain not to ferment her.
        /// </summary>
        private const float NeedsCover = 0.7f;

        /// <summary>
        ///     How long a barrel's roof is taken for, seconds — the look of it is several raycasts.
        /// </summary>
        private const float RoofKnownFor = 10f;

        /// <summary>
        ///     How often the pass puts its counts in the log, seconds.
        /// </summary>
        private const float SayEvery = 60f;

        /// <summary>
        ///     Every mead this game's brewing makes.
        /// </summary>
        internal static IReadOnlyList<Mead> All
        {
            get
            {
                Learn();
                return Catalog;
            }
        }

        /// <summary>
        ///     The mead brewed out of a base, nil where the game's barrels take no such base.
        /// </summary>
        /// <param name="baseName">
        ///     The base's name.
        /// </param>
        internal static Mead Of(string baseName)
        {
            Learn();
            return baseName != null && ByBase.TryGetValue(baseName, out var mead) ? mead : null;
        }

        /// <summary>
        ///     The player knows the recipe of the mead's base.
        /// </summary>
        /// <param name="player">
        ///     The player.
        /// </param>
        /// <param name="mead">
        ///     The mead.
        /// </param>
        internal static bool Known(Player player, Mead mead)
        {
            if (player == null || mead?.Recipe?.m_item == null)
            {
                return false;
            }

            return player.IsRecipeKnown(mead.Recipe.m_item.m_itemData.m_shared.m_name);
        }

        /// <summary>
        ///     Learns the catalog from the game's barrels, once for every ObjectDB.
        /// </summary>
        private static void Learn()
        {
            var db = ObjectDB.instance;
            var scene = ZNetScene.instance;
            // Until the game has loaded its recipes the catalog stays empty, and every lookup
            // finds nothing rather than learning a half-built list.
            if (db == null || scene == null || db.m_recipes == null || db.m_recipes.Count == 0)
            {
                return;
            }

            // The catalog is rebuilt only when a new ObjectDB instance appears, so a world reload
            // relearns it and later calls cost a reference check.
            if (ReferenceEquals(db, _learntOf))
            {
                return;
            }

            _learntOf = db;
            Catalog.Clear();
            ByBase.Clear();
            ByHash.Clear();
            BrewSeconds = 0f;
            foreach (var prefab in scene.m_prefabs)
            {
                var fermenter = prefab != null ? prefab.GetComponent<Fermenter>() : null;
                if (fermenter == null || fermenter.m_conversion == null)
                {
                    continue;
                }

                // Only the first barrel's duration is kept; later barrels with another duration do
                // not change it.
                if (BrewSeconds <= 0f)
                {
                    BrewSeconds = fermenter.m_fermentationDuration;
                }

                foreach (var conversion in fermenter.m_conversion)
                {
                    if (conversion?.m_from == null || conversion.m_to == null)
                    {
                        continue;
                    }

                    var name = ZoneSupply.NameOf(conversion.m_from.gameObject);
                    // A base taken by several barrels is catalogued once, with the drink and yield
                    // of the first barrel that names it.
                    if (ByBase.ContainsKey(name))
                    {
                        continue;
                    }

                    var mead = new Mead
                    {
                        Base = name,
                        BasePrefab = conversion.m_from.gameObject,
                        Drink = ZoneSupply.NameOf(conversion.m_to.gameObject),
                        DrinkPrefab = conversion.m_to.gameObject,
                        PerBarrel = Math.Max(1, conversion.m_producedItems),
                        Recipe = RecipeFor(db, name),
                        Title = Localize(conversion.m_to.m_itemData.m_shared.m_name),
                        Hash = name.GetStableHashCode(),
                    };
                    Catalog.Add(mead);
                    ByBase[name] = mead;
                    ByHash[mead.Hash] = mead;
                }
            }

            // Sorted by the localized drink name, so the order follows the player's language; the
            // fallback fill in Fill walks this order.
            Catalog.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.CurrentCulture));
            var brewed = 0;
            foreach (var mead in Catalog)
            {
                if (mead.Recipe != null)
                {
                    ++brewed;
                }
            }

            Plugin.Log.LogInfo(
                "Meads: this game's barrels take " + Catalog.Count + " bases, " + brewed
                + " of them brewed by a recipe; a barrel ferments "
                + BrewSeconds.ToString("0", CultureInfo.InvariantCulture) + " s.");
        }

        /// <summary>
        ///     The enabled recipe that makes a base, nil where there is none.
        /// </summary>
        /// <param name="db">
        ///     The game's ObjectDB.
        /// </param>
        /// <param name="baseName">
        ///     The base's name.
        /// </param>
        private static Recipe RecipeFor(ObjectDB db, string baseName)
        {
            foreach (var recipe in db.m_recipes)
            {
                if (recipe != null && recipe.m_enabled && recipe.m_item != null
                    && ZoneSupply.NameOf(recipe.m_item.gameObject) == baseName)
                {
                    return recipe;
                }
            }

            return null;
        }

        /// <summary>
        ///     A key in the game's language, the key itself where there is no localization yet.
        /// </summary>
        /// <param name="key">
        ///     The key.
        /// </param>
        internal static string Localize(string key)
        {
            if (key == null)
            {
                return "";
            }

            return Localization.instance == null ? key : Localization.instance.Localize(key);
        }

        /// <summary>
        ///     Adds up the meads of a zone.
        /// </summary>
        /// <param name="zone">
        ///     The zone, whole or not — a barrel is the same whether its chests are all loaded.
        /// </param>
        /// <param name="pieces">
        ///     The zone's pieces.
        /// </param>
        /// <param name="bins">
        ///     The zone's chests.
        /// </param>
        /// <param name="whole">
        ///     The zone is loaded whole.
        /// </param>
        internal static void Pass(
            SortZone zone, List<Piece> pieces, List<Container> bins, bool whole)
        {
            Learn();
            // The per-pass state is static: only one zone's figures are kept at a time, and the
            // query methods answer only for this zone's id.
            _whole = whole;
            _zoneId = zone.Id;
            _barrels = _fermenting = _ready = _empty = _roofless = _busy = 0;
            Coming.Clear();
            WhyNot.Clear();
            WhyNotSaid.Clear();
            Barrels.Clear();
            Stations.Clear();
            Usable.Clear();
            foreach (var piece in pieces)
            {
                if (piece == null)
                {
                    continue;
                }

                var parts = ChestParts.StationsOf(piece);
                if (parts == null || (parts.Barrel == null && parts.Craft == null))
                {
                    continue;
                }

                var at = piece.transform.position;
                // A piece handed in but standing outside the zone's shape is left out of both
                // barrels and stations.
                if (zone.Inside(at.x, at.z))
                {
                    if (parts.Barrel != null)
                    {
                        Barrels.Add(parts.Barrel);
                    }

                    if (parts.Craft != null)
                    {
                        Stations.Add(parts.Craft);
                    }
                }
            }

            _barrels = Barrels.Count;
            var now = ZNet.instance.GetTime();
            foreach (var fermenter in Barrels)
            {
                var view = ZoneFill.ViewOf(fermenter);
                if (view == null)
                {
                    continue;
                }

                var zdo = view.GetZDO();
                var content = zdo.GetInt(ZDOVars.s_content, 0);
                // A content of zero means the barrel holds nothing; it is left for the filling
                // loop below.
                if (content == 0)
                {
                    continue;
                }

                var mead = In(fermenter, content);
                if (mead == null)
                {
                    // The barrel holds something that no known base hashes to, or a base this
                    // barrel does not take; it is counted and never touched.
                    ++_busy;
                    continue;
                }

                if (!Ready(fermenter, zdo, now))
                {
                    ++_fermenting;
                    // Still brewing, its bottles count as coming so orders are not filled twice
                    // over.
                    Add(Coming, mead.Drink, mead.PerBarrel);
                    continue;
                }

                // A tapped barrel is empty again and is handled by the filling loop in the same
                // pass.
                if (Tap(fermenter, view, zdo, mead, bins))
                {
                    continue;
                }

                ++_ready;
                // A ready barrel that could not be put away is still counted as coming, since the
                // bottles exist even if the chests have no room.
                Add(Coming, mead.Drink, mead.PerBarrel);
            }

            var full = false;
            foreach (var fermenter in Barrels)
            {
                var view = ZoneFill.ViewOf(fermenter);
                // The ZDO is read again because tapping above may have just emptied this barrel.
                if (view == null || view.GetZDO().GetInt(ZDOVars.s_content, 0) != 0)
                {
                    continue;
                }

                if (!Covered(fermenter))
                {
                    ++_roofless;
                    continue;
                }

                // Once one barrel finds nothing to fill it with, the rest are not tried, since
                // they would find the same; they are counted empty. Example: five empty roofed
                // barrels, the second fails, so four are counted empty.
                if (full || !Fill(fermenter, view, zone, bins))
                {
                    full = true;
                    ++_empty;
                }
            }

            Tell(zone);
        }

        /// <summary>
        ///     How long a barrel ferments, seconds, as the first of the game's barrels has it.
        /// </summary>
        internal static float BrewSeconds { get; private set; }

        /// <summary>
        ///     The barrel is brewed.
        ///     <para>
        ///         A start time past now is never taken as already brewed.
        ///     </para>
        /// </summary>
        /// <param name="barrel">
        ///     The barrel.
        /// </param>
        /// <param name="zdo">
        ///     Her ZDO.
        /// </param>
        /// <param name="now">
        ///     The game's time.
        /// </param>
        internal static bool Ready(Fermenter barrel, ZDO zdo, DateTime now)
        {
            var started = zdo.GetLong(ZDOVars.s_startTime, 0L);
            // A zero start time means never started; one ahead of the clock is taken as not ready
            // rather than as a negative age.
            if (started <= 0 || started > now.Ticks)
            {
                return false;
            }

            // Ticks are 100 ns each, so new DateTime(started) rebuilds the time the ZDO stored; it
            // must be strictly past the barrel's own duration.
            return (now - new DateTime(started)).TotalSeconds > barrel.m_fermentationDuration;
        }

        /// <summary>
        ///     What the mead is a barrel brewing, nil when it does not brew a mead.
        ///     <para>
        ///         The hash is looked up among the bases the game's barrels take, and the barrel must take it too.
        ///     </para>
        /// </summary>
        /// <param name="barrel">
        ///     The barrel.
        /// </param>
        /// <param name="content">
        ///     The drop's name's hash, the barrel's content.
        /// </param>
        internal static Mead In(Fermenter barrel, int content)
        {
            Learn();

            // Both checks are needed: a hash can match a catalogued base that this particular
            // barrel does not convert.
            if (!ByHash.TryGetValue(content, out var mead) || !Accepts(barrel, mead))
            {
                return null;
            }

            return mead;
        }

        /// <summary>
        ///     Whether the barrel turns this base into a drink at all.
        /// </summary>
        /// <param name="barrel">
        ///     The barrel.
        /// </param>
        /// <param name="mead">
        ///     The mead.
        /// </param>
        internal static bool Accepts(Fermenter barrel, Mead mead)
        {
            foreach (var conversion in barrel.m_conversion)
            {
                if (conversion?.m_from != null
                    && ZoneSupply.NameOf(conversion.m_from.gameObject) == mead.Base)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     Taps the barrel into the chests: the drink put away, then the barrel emptied.
        /// </summary>
        private static bool Tap(
            Fermenter barrel, ZNetView view, ZDO zdo, Mead mead, List<Container> bins)
        {
            // The drink goes to the chests first; the barrel is only emptied once that succeeded,
            // so a full zone leaves the bottles in the barrel.
            if (!ZoneSupply.PutAway(bins, mead.DrinkPrefab, mead.PerBarrel, Cheated(zdo)))
            {
                return false;
            }

            Emptied(barrel, view, zdo);
            ++_tappedSinceSaid;
            _bottlesSinceSaid += mead.PerBarrel;
            return true;
        }

        /// <summary>
        ///     Whether what the barrel holds is marked cheated, unless cheat checks are bypassed.
        /// </summary>
        /// <param name="zdo">
        ///     The barrel's ZDO.
        /// </param>
        internal static bool Cheated(ZDO zdo)
        {
            return (zdo.GetBool(ZDOVars.s_cheatedQueued, false) || zdo.GetBool(ZDOVars.s_cheated, false))
                   && !PlayerProfile.s_bypassCheatChecks;
        }

        /// <summary>
        ///     Marks a barrel emptied and plays its tap effects.
        /// </summary>
        internal static void Emptied(Fermenter barrel, ZNetView view, ZDO zdo)
        {
            // The ZDO is taken into this client's ownership before it is written, so the writes
            // are not overwritten by another owner.
            ZoneFill.Own(view);
            zdo.Set(ZDOVars.s_content, 0);
            zdo.Set(ZDOVars.s_startTime, 0L);
            // The persistent cheated flag is left as it was; only the queued one is cleared.
            zdo.Set(ZDOVars.s_cheatedQueued, false);
            var t = barrel.transform;
            barrel.m_tapEffects.Create(t.position, t.rotation);
            if (barrel.m_outputPoint != null)
            {
                barrel.m_spawnEffects.Create(barrel.m_outputPoint.position, Quaternion.identity);
            }
        }

        /// <summary>
        ///     Puts a base into a barrel through the barrel's own RPC.
        /// </summary>
        /// <param name="view">
        ///     The barrel's view.
        /// </param>
        /// <param name="mead">
        ///     What to put in.
        /// </param>
        /// <param name="cheated">
        ///     Whether the base is carried cheated.
        /// </param>
        internal static void PutBase(ZNetView view, Mead mead, bool cheated)
        {
            ZoneFill.Own(view);
            // The base is sent by its name's hash through the barrel's own handler, so the game
            // does the adding and sets the start time.
            view.InvokeRPC("RPC_AddItem", mead.Hash, cheated);
        }

        /// <summary>
        ///     Whether a planted barrel stands under a roof.
        ///     <para>
        ///         Kept for a few seconds at a time, keyed on the behaviour: the look is several raycasts, and a
        ///         barrel's roof does not change in that time.
        ///     </para>
        /// </summary>
        /// <param name="barrel">
        ///     The barrel.
        /// </param>
        internal static bool Covered(Fermenter barrel)
        {
            if (Roofs.TryGetValue(barrel, out var kept) && Time.time < kept.Until)
            {
                return kept.Covered;
            }

            var point = barrel.m_roofCheckPoint != null
                ? barrel.m_roofCheckPoint.position : barrel.transform.position;
            // The 0.5 and the 0.7 needed cover are the thresholds the answer rests on; a failed
            // look counts as no roof.
            Cover.GetCoverForPoint(point, out var cover, out var ok, 0.5f);
            var yes = ok && cover >= NeedsCover;
            // Destroyed barrels compare equal to null in Unity; at 256 entries those are swept so
            // the cache does not grow with every barrel ever seen.
            if (Roofs.Count >= 256)
            {
                DeadRoofs.Clear();
                foreach (var b in Roofs.Keys)
                {
                    if (b == null)
                    {
                        DeadRoofs.Add(b);
                    }
                }

                foreach (var dead in DeadRoofs)
                {
                    Roofs.Remove(dead);
                }
            }

            Roofs[barrel] = new Roof { Covered = yes, Until = Time.time + RoofKnownFor };
            return yes;
        }

        /// <summary>
        ///     Fills an empty barrel: the most unmet order first, the chests before the crafting.
        /// </summary>
        /// <param name="barrel">
        ///     The barrel.
        /// </param>
        /// <param name="view">
        ///     Her view.
        /// </param>
        /// <param name="zone">
        ///     The zone.
        /// </param>
        /// <param name="bins">
        ///     The zone's chests.
        /// </param>
        private static bool Fill(
            Fermenter barrel, ZNetView view, SortZone zone, List<Container> bins)
        {
            Wants.Clear();
            foreach (var order in zone.Meads)
            {
                // A zone not loaded whole places no orders, since bottle counts over part of it
                // would be wrong; it can still take the fallback fill below.
                if (!_whole)
                {
                    break;
                }

                var mead = Of(order.Key);
                if (mead == null)
                {
                    Hold(order.Key, "этой основы в игре нет", "no such base in this game");
                    continue;
                }

                var inStock = ZoneSupply.InStock(mead.Drink);
                Coming.TryGetValue(mead.Drink, out var coming);
                // Chests and barrels already coming both count against the order; an order already
                // met adds no want.
                if (MeadPlan.BarrelsWanted(
                        order.Value, inStock, coming, mead.PerBarrel)
                    <= 0)
                {
                    continue;
                }

                Wants.Add(new Want { Mead = mead, Short = MeadPlan.Short(order.Value, inStock + coming), });
            }

            // The largest shortfall goes first; ties fall to the base name in ordinal order so the
            // choice does not shift between passes.
            Wants.Sort(
                (a, b) => a.Short != b.Short
                    ? b.Short.CompareTo(a.Short)
                    : string.CompareOrdinal(a.Mead.Base, b.Mead.Base));
            foreach (var want in Wants)
            {
                if (FromChest(barrel, view, want.Mead) || Brew(barrel, view, want.Mead, bins))
                {
                    // A base that got placed drops its held reason, so the board only shows bases
                    // still stuck.
                    WhyNot.Remove(want.Mead.Base);
                    WhyNotSaid.Remove(want.Mead.Base);
                    return true;
                }
            }

            // With no order that could be served, any stocked base the barrel takes is put in
            // rather than leaving the barrel idle.
            foreach (var mead in Catalog)
            {
                if (ZoneSupply.Available(mead.Base) > 0 && FromChest(barrel, view, mead))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     Puts a stocked base into a barrel, carrying the cheated sign the item had.
        /// </summary>
        private static bool FromChest(
            Fermenter barrel, ZNetView view, Mead mead)
        {
            if (!Accepts(barrel, mead) || !ZoneSupply.Take(mead.Base, out var cheated))
            {
                return false;
            }

            PutBase(view, mead, cheated);
            // Counted as coming at once, so the next empty barrel in the same pass sees this order
            // as partly met.
            Add(Coming, mead.Drink, mead.PerBarrel);
            ++_putSinceSaid;
            return true;
        }

        /// <summary>
        ///     Brews a base out of what the zone's chests hold: its recipe's costs, at its station in the zone,
        ///     the recipe known, nothing taken until every cost is in hand.
        /// </summary>
        private static bool Brew(
            Fermenter barrel, ZNetView view, Mead mead, List<Container> bins)
        {
            if (!Accepts(barrel, mead))
            {
                return false;
            }

            var recipe = mead.Recipe;
            if (recipe == null)
            {
                Hold(mead.Base, "основу игра не варит", "the game has no recipe for it");
                return false;
            }

            // A recipe that needs only one of its costs cannot be brewed by taking all of them, so
            // it is held back.
            if (recipe.m_requireOnlyOneIngredient)
            {
                Hold(
                    mead.Base,
                    "такую основу варят только руками",
                    "its recipe takes one of its costs, not all");
                return false;
            }

            var player = Player.m_localPlayer;
            if (!Known(player, mead))
            {
                Hold(mead.Base, "рецепт основы не открыт", "the recipe is not known here");
                return false;
            }

            CraftingStation craft = null;
            // Quality 1 is asked for: one base per brew, at the station level the first quality
            // wants.
            var wanted = recipe.GetRequiredStation(1);
            if (wanted != null)
            {
                craft = StationFor(wanted, recipe.GetRequiredStationLevel(1), player, mead);
                if (craft == null)
                {
                    return false;
                }
            }

            Lacks.Clear();
            LacksSaid.Clear();
            // Every cost is checked before anything is taken, so a short brew takes nothing and
            // reports every missing cost at once.
            foreach (var cost in recipe.m_resources)
            {
                if (cost?.m_resItem == null)
                {
                    continue;
                }

                var need = cost.GetAmount(1);
                if (need <= 0)
                {
                    continue;
                }

                var name = ZoneSupply.NameOf(cost.m_resItem.gameObject);
                var have = ZoneSupply.Available(name);
                if (have < need)
                {
                    // Example: a cost of 10 with 7 in the chests reads as that item followed by 3.
                    Lacks.Add(ZoneFill.TitleOf(name) + " " + (need - have));
                    LacksSaid.Add(name + " " + (need - have));
                }
            }

            if (Lacks.Count > 0)
            {
                Hold(
                    mead.Base,
                    "не хватает: " + string.Join(", ", Lacks.ToArray()),
                    "lacking " + string.Join(", ", LacksSaid.ToArray()));
                return false;
            }

            Taken.Clear();
            foreach (var cost in recipe.m_resources)
            {
                if (cost?.m_resItem == null)
                {
                    continue;
                }

                var need = cost.GetAmount(1);
                var name = ZoneSupply.NameOf(cost.m_resItem.gameObject);
                for (var i = 0; i < need; ++i)
                {
                    // Stock can still vanish between the count and the take; whatever was already
                    // taken goes back to the chests or on the ground by the barrel.
                    if (!ZoneSupply.Take(name))
                    {
                        GiveBack(bins, barrel.transform.position);
                        Hold(
                            mead.Base,
                            "составляющие разобрали, пока варили",
                            "the cost went while it was taken");
                        return false;
                    }

                    Taken.TryGetValue(name, out var spent);
                    Taken[name] = spent + 1;
                }
            }

            // The base is made here, so it is never marked cheated.
            PutBase(view, mead, false);
            Add(Coming, mead.Drink, mead.PerBarrel);
            ++_putSinceSaid;
            ++_brewedSinceSaid;
            // One made base goes into the barrel; a recipe that makes more puts the rest in the
            // chests. Example: an amount of 3 puts 2 away, and any that find no room are dropped
            // by the barrel.
            if (recipe.m_amount > 1)
            {
                var extra = recipe.m_amount - 1;
                var put = ZoneSupply.PutAwayMade(bins, mead.BasePrefab, extra);
                if (put < extra)
                {
                    Drop(mead.BasePrefab, extra - put, barrel.transform.position);
                }
            }

            // The station is marked in use so it looks worked while the zone brews.
            craft?.PokeInUse();
            return true;
        }

        /// <summary>
        ///     A station of the recipe's kind in the zone, of its level and usable; nil, with the reason held,
        ///     where there is none.
        /// </summary>
        /// <param name="wanted">
        ///     The station the recipe names.
        /// </param>
        /// <param name="level">
        ///     The station's required level.
        /// </param>
        /// <param name="player">
        ///     The player doing the search.
        /// </param>
        /// <param name="mead">
        ///     The mead being brewed, for the notice.
        /// </param>
        private static CraftingStation StationFor(
            CraftingStation wanted, int level, Player player, Mead mead)
        {
            CraftingStation low = null;
            CraftingStation closed = null;
            foreach (var station in Stations)
            {
                if (station == null || station.m_name != wanted.m_name)
                {
                    continue;
                }

                // Levels count the station's extensions; a station below the needed level is only
                // kept to report the best one found.
                var have = station.GetLevel(true);
                if (have < level)
                {
                    if (low == null || have > low.GetLevel(true))
                    {
                        low = station;
                    }

                    continue;
                }

                // Whether a station can be used is asked once per pass; it needs fire and a roof
                // and is costly to check.
                if (!Usable.TryGetValue(station, out var open))
                {
                    open = station.CheckUsable(player, false);
                    Usable[station] = open;
                }

                if (open)
                {
                    return station;
                }

                closed = station;
            }

            var named = "«" + Localize(wanted.m_name) + "»";
            // The reported reason prefers an unusable station of the right level over one too low,
            // and a low one over none.
            if (closed != null)
            {
                Hold(mead.Base, named + " без огня под ним или без крыши", "the station has no fire or no roof");
            }
            else if (low != null)
            {
                Hold(
                    mead.Base,
                    named + " уровня " + low.GetLevel(true) + ", нужен " + level,
                    "the station is of level " + low.GetLevel(true) + ", not " + level);
            }
            else
            {
                Hold(mead.Base, "в зоне нет " + named, "no " + wanted.m_name + " in the zone");
            }

            return null;
        }

        /// <summary>
        ///     Puts back what a cost that then could not be taken in full had already given up.
        /// </summary>
        /// <param name="bins">
        ///     The zone's chests.
        /// </param>
        /// <param name="at">
        ///     The barrel.
        /// </param>
        private static void GiveBack(List<Container> bins, Vector3 at)
        {
            foreach (var taken in Taken)
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(taken.Key) : null;
                // An item the ObjectDB no longer knows cannot be rebuilt, so its taken count is
                // lost.
                if (prefab == null || taken.Value <= 0)
                {
                    continue;
                }

                var put = ZoneSupply.PutAwayMade(bins, prefab, taken.Value);
                if (put < taken.Value)
                {
                    Drop(prefab, taken.Value - put, at);
                }
            }

            Taken.Clear();
        }

        private static void Drop(GameObject prefab, int amount, Vector3 at)
        {
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop != null)
            {
                // Dropped one metre above the point so the items do not spawn inside the ground or
                // the barrel.
                ItemDrop.DropItem(drop.m_itemData, amount, at + Vector3.up, Quaternion.identity);
            }
        }

        /// <summary>
        /// Each base keeps one reason per pass; a later hold for the same base replaces the earlier
        /// one.
        /// </summary>
        private static void Hold(string baseName, string words, string said)
        {
            WhyNot[baseName] = words;
            WhyNotSaid[baseName] = said;
        }

        private static void Add(Dictionary<string, int> counts, string name, int units)
        {
            counts.TryGetValue(name, out var have);
            counts[name] = have + units;
        }

        /// <summary>
        ///     The zone is the one being walked right now.
        /// </summary>
        /// <param name="zoneId">
        ///     The zone's id.
        /// </param>
        internal static bool Brewing(int zoneId) => zoneId == _zoneId;

        /// <summary>
        ///     What is on its way in this pass, negative where another zone's pass was had.
        /// </summary>
        /// <param name="zoneId">
        ///     The zone asking.
        /// </param>
        /// <param name="drink">
        ///     The drink's name.
        /// </param>
        internal static int ComingOf(int zoneId, string drink)
        {
            // Another zone's pass has replaced the static counts, so -1 tells the caller the
            // figures belong elsewhere.
            if (zoneId != _zoneId)
            {
                return -1;
            }

            Coming.TryGetValue(drink, out var count);
            return count;
        }

        /// <summary>
        ///     What keeps a planted barrel's kind from being brewed in this pass, nil where it is.
        /// </summary>
        /// <param name="zoneId">
        ///     The zone asking.
        /// </param>
        /// <param name="baseName">
        ///     The base's name.
        /// </param>
        internal static string WhyNotOf(int zoneId, string baseName)
        {
            return zoneId == _zoneId && WhyNot.TryGetValue(baseName, out var words) ? words : null;
        }

        /// <summary>
        ///     The board's mead lines.
        /// </summary>
        /// <param name="zoneId">
        ///     The zone.
        /// </param>
        internal static string Status(int zoneId)
        {
            if (zoneId != _zoneId)
            {
                return "";
            }

            if (_barrels == 0)
            {
                return "Бочек в зоне нет";
            }

            var text = "Бочек " + _barrels
                               + $": бродят {_fermenting}, готовы {_ready}, пусты {_empty}"
                               + (_roofless > 0 ? ", без крыши " + _roofless : "")
                               + (_busy > 0 ? ", с тем, что не бродит, " + _busy : "");
            // A ready barrel is only counted ready when its bottles found no room, so any of them
            // means the chests are full.
            if (_ready > 0)
            {
                text += "\nГотовое некуда сложить — нет места на полке «Медовухи» и в «Разном»";
            }

            if (!_whole)
            {
                text += "\n" + (ZoneView.Waiting(zoneId) ?? "Зона ещё прогружается")
                            + " — заказы ждут: бутылки считаются по всей зоне";
            }

            if (_tappedSinceSaid + _putSinceSaid > 0)
            {
                text += "\nЗа минуту: снято бочек " + _tappedSinceSaid + ", поставлено основ " + _putSinceSaid
                        + (_brewedSinceSaid > 0 ? " (сварено " + _brewedSinceSaid + ")" : "");
            }

            foreach (var pair in WhyNot)
            {
                var mead = Of(pair.Key);
                text += "\n«" + (mead?.Title ?? pair.Key) + "» не ставится: " + pair.Value;
            }

            var sort = ZoneBook.Find(zoneId);
            if (sort != null && sort.Meads.Count == 0)
            {
                text += "\nЗаказов нет — задай их в разделе «Медовухи»";
            }

            return text;
        }

        private static void Tell(SortZone zone)
        {
            var line = "«" + ZoneBook.Title(zone) + "» (" + zone.Id + "): barrels "
                       + _barrels + " — fermenting " + _fermenting + ", ready " + _ready + ", empty "
                       + _empty + (_roofless > 0 ? ", " + _roofless + " without a roof" : "")
                       + (_busy > 0 ? ", " + _busy + " holding what ferments into nothing" : "")
                       + "; crafting stations " + Stations.Count + "; kept: "
                       + MeadOrders.Say(zone.Meads);
            foreach (var pair in WhyNotSaid)
            {
                line += "; " + pair.Key + ": " + pair.Value;
            }

            // The line is logged only when it differs from the last one, so a steady zone does not
            // fill the log each pass.
            if (line != _told)
            {
                _told = line;
                Plugin.Log.LogInfo("Meads " + line + ".");
            }

            // The minute's counters add up across every zone's pass and are cleared only when the
            // summary is written.
            if (Time.time - _saidAt < SayEvery)
            {
                return;
            }

            _saidAt = Time.time;
            if (_tappedSinceSaid + _putSinceSaid == 0)
            {
                return;
            }

            Plugin.Log.LogInfo(
                "Meads: "
                + _tappedSinceSaid + " barrels tapped (" + _bottlesSinceSaid + " bottles), "
                + _putSinceSaid + " bases put in, " + _brewedSinceSaid + " of them brewed, in the last minute.");
            _brewedSinceSaid = _putSinceSaid = _bottlesSinceSaid = _tappedSinceSaid = 0;
        }

        private static readonly List<Mead> Catalog = new List<Mead>();
        private static readonly Dictionary<string, Mead> ByBase = new Dictionary<string, Mead>(StringComparer.Ordinal);
        private static readonly Dictionary<int, Mead> ByHash = new Dictionary<int, Mead>();
        private static ObjectDB _learntOf;
        private static int _zoneId = int.MinValue;
        private static int _barrels;
        private static int _fermenting;
        private static int _ready;
        private static int _empty;
        private static int _roofless;
        private static int _busy;
        private static readonly Dictionary<string, int> Coming = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly SortedDictionary<string, string> WhyNot =
            new SortedDictionary<string, string>(StringComparer.Ordinal);
        private static readonly SortedDictionary<string, string> WhyNotSaid =
            new SortedDictionary<string, string>(StringComparer.Ordinal);
        private static readonly List<Fermenter> Barrels = new List<Fermenter>();
        private static readonly List<CraftingStation> Stations = new List<CraftingStation>();
        private static readonly Dictionary<CraftingStation, bool> Usable =
            new Dictionary<CraftingStation, bool>();
        private static readonly Dictionary<Fermenter, Roof> Roofs = new Dictionary<Fermenter, Roof>();
        private static readonly List<Fermenter> DeadRoofs = new List<Fermenter>();
        private static readonly List<Want> Wants = new List<Want>();
        private static readonly Dictionary<string, int> Taken = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> Lacks = new List<string>();
        private static readonly List<string> LacksSaid = new List<string>();
        private static bool _whole = true;
        private static int _tappedSinceSaid;
        private static int _bottlesSinceSaid;
        private static int _putSinceSaid;
        private static int _brewedSinceSaid;
        private static float _saidAt;
        private static string _told;

        /// <summary>
        ///     A barrel's roof, taken for a while.
        /// </summary>
        private struct Roof
        {
            /// <summary>
            ///     The barrel stands under a roof.
            /// </summary>
            internal bool Covered;

            /// <summary>
            ///     For how long the answer is not looked for again, in time.time.
            /// </summary>
            internal float Until;
        }

        /// <summary>
        ///     A mead a barrel could be filled with now, and what is unmet of its order.
        /// </summary>
        private struct Want
        {
            /// <summary>
            ///     The mead.
            /// </summary>
            internal Mead Mead;

            /// <summary>
            ///     What of the order is unmet, not brewed and not coming.
            /// </summary>
            internal float Short;
        }

        /// <summary>
        ///     One brewable mead: a base and the drink a barrel brews out of it.
        /// </summary>
        internal sealed class Mead
        {
            /// <summary>
            ///     The base's name.
            /// </summary>
            internal string Base;

            /// <summary>
            ///     The base's prefab.
            /// </summary>
            internal GameObject BasePrefab;

            /// <summary>
            ///     The drink's name.
            /// </summary>
            internal string Drink;

            /// <summary>
            ///     The drink's prefab.
            /// </summary>
            internal GameObject DrinkPrefab;

            /// <summary>
            ///     What a tap of the barrel gives out.
            /// </summary>
            internal int PerBarrel;

            /// <summary>
            ///     The recipe that makes the base, nil when there is none.
            /// </summary>
            internal Recipe Recipe;

            /// <summary>
            ///     The drink's display name.
            /// </summary>
            internal string Title;

            /// <summary>
            ///     The hash of the base's name, what a barrel keeps of what it holds.
            /// </summary>
            internal int Hash;
        }
    }
}
