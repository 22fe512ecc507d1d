/*
 * Runs one filling pass for a zone and keeps the summary shown on that zone's tab. Pass wraps
 * Fill, so an exception is logged once for each distinct type and message and that pass is
 * abandoned. Fill stores the zone id and bins in static fields and restarts the shared Filling
 * with the zone's settings. It then indexes the zone's chests, measures coal when kilns are kept
 * to a limit, and feeds every station inside the zone in two passes. After that it hands off to
 * tames, hives and meads, and Tell logs the result. Stations, Coal, Lacks and NoRoom read that
 * state and return an empty string for any zone other than the last one filled.
 */
using System;
using System.Collections.Generic;
using Briledex.Core.Sorting;
using BepInEx.Logging;
using UnityEngine;

namespace Briledex.Players.Sorting
{
    // Наполняет станции зоны из её сундуков с полками, убирает готовое в сундуки,
    // а для печей следит за запасом угля. Ульи, приручённые и медоварни — отдельными проходами.
    internal static class ZoneFill
    {
        /// <summary>
        /// Seconds between minute summaries in the log, measured against _saidAt.
        /// </summary>
        private const float SayEvery = 60f;

        /// <summary>
        /// Fill-kind flags checked through Run.On; each is the matching FillKinds constant.
        /// </summary>
        private const int CoalKind = FillKinds.Kilns;
        private const int MeadKind = FillKinds.Meads;
        private const int HiveKind = FillKinds.Hives;
        private const int TameKind = FillKinds.Tames;

        /// <summary>
        /// Bins of the zone being passed. The PutAway delegate of Run reads this field, so Fill
        /// sets it before any station is fed.
        /// </summary>
        private static List<Container> _bins;
        /// <summary>
        /// Id of the last zone passed; the tab methods answer only for this id.
        /// </summary>
        private static int _zoneId;
        /// <summary>
        /// Chest counts from ZoneSupply.Index, reset at the start of each pass so a pass with
        /// nothing switched on reports zero.
        /// </summary>
        private static int _chests;
        private static int _held;
        private static float _saidAt;
        /// <summary>
        /// Last summary written to the log; a new one is logged only when it differs.
        /// </summary>
        private static string _told;

        /// <summary>
        /// Type name plus message of each exception already logged, so a repeating failure is
        /// written only the first time.
        /// </summary>
        private static readonly HashSet<string> Troubles = new HashSet<string>();

        /// <summary>
        /// Lowercased display names by item name, filled by TitleOf and matched ordinally.
        /// </summary>
        private static readonly Dictionary<string, string> Titles =
            new Dictionary<string, string>(StringComparer.Ordinal);

        // Одно наполнение на все зоны: берёт и убирает через сундуки текущей зоны.
        private static readonly Filling Run = new Filling
        {
            Take = (name, at) => ZoneSupply.Take(name),
            PutAway = (prefab, amount, at) => ZoneSupply.PutAwayMade(_bins, prefab, amount)
        };

        internal static void NoteMade(int units, bool kept)
        {
            Run.NoteMade(units, kept);
        }

        // Строка вкладки о станциях зоны; зона чужая — пусто.
        internal static string Stations(int zoneId)
        {
            // Only the zone last filled has current numbers here.
            if (zoneId != _zoneId) return "";
            if (Run.Kinds == 0) return "Наполнение выключено: включи, что наполнять";

            string found = Run.Found();
            // Example: with nothing found, the line reads "В зоне нет станций, которые
            // наполняются".
            string line = "В зоне " + (found.Length > 0 ? found : "нет станций, которые наполняются");
            line += "\nБерёт из " + _chests +" сундуков с полками" +
                    (_held > 0 ? ", кроме " + _held + " «не для наполнения»" : "");
            // The last-second line appears only when something was given or taken, and the taken
            // part only when it is above zero.
            if (Run.Given + Run.Taken > 0)
                line += "\nЗа последнюю секунду: положено " + Run.Given +
                        (Run.Taken > 0 ? ", снято готового " + Run.Taken : "");
            if (Run.HasWays) line += "\nЗа эту минуту положено: " + Run.Ways(true);
            if (Run.MadeSinceSaid > 0)
                line += "\nИз печей и плавилен убрано в сундуки: " + Run.MadeSinceSaid + " за эту минуту";
            return line;
        }

        // На вкладке резерва печей — одна строка о том, сколько угля в зоне и сколько ещё в печах.
        internal static string Coal(int zoneId)
        {
            // Empty unless this is the current zone, coal filling is on and at least one kiln was
            // counted.
            if (zoneId != _zoneId || !Run.On(CoalKind) || Run.Kilns == 0) return "";
            // When the zone is only partly loaded, the stock count is unsure, so a waiting message
            // replaces the numbers.
            if (Run.CoalUnsure)
                return (ZoneView.Waiting(zoneId) ?? "Зона ещё прогружается") +
                       " — печи ждут: уголь считается по всей зоне";
            // A keep of zero or less means no limit.
            if (Run.CoalKeep <= 0) return "Без предела: печи сожгут все дрова зоны";
            // Example: stock 40, keep 100 and 12 in the kilns give "На складе 40 из 100, в печах
            // ещё 12".
            return "На складе " + Run.CoalStock + " из " + Run.CoalKeep +
                   (Run.CoalComing > 0 ? ", в печах ещё " + Run.CoalComing : "") +
                   (Run.CoalHeld ? " — печи ждут, пока его возьмут" : "");
        }

        internal static string Lacks(int zoneId)
        {
            return zoneId != _zoneId ? "" : Run.Lacks();
        }

        internal static string NoRoom(int zoneId)
        {
            // Shown when anything could not be stored, whether counted as Full or dropped after
            // making.
            if (zoneId != _zoneId || (Run.Full <= 0 && Run.MadeDropped <= 0)) return "";
            return "Готовое не легло ни на свою полку, ни в «Разное», ни в другие сундуки с полками";
        }

        internal static void Pass(SortZone zone, List<Piece> pieces, List<Container> bins, List<Container> busy)
        {
            try
            {
                Fill(zone, pieces, bins, busy);
            }
            catch (Exception e)
            {
                // The key leaves out the stack trace, so the same failure counts once; the full
                // exception goes to the log that first time.
                string once = e.GetType().Name + ": " + e.Message;
                if (Troubles.Add(once))
                    Plugin.Log.LogError("Zone filling stumbled and went on: " + e);
            }
        }

        private static void Fill(SortZone zone, List<Piece> pieces, List<Container> bins, List<Container> busy)
        {
            // Set first, because the Run delegates and the tab methods read these fields.
            _zoneId = zone.Id;
            _bins = bins;
            _chests = _held = 0;

            // Run is shared across zones, so it is restarted with this zone's fill flags and coal
            // keep before Kinds or CoalKeep are read.
            Run.Begin(zone.Fill, zone.CoalKeep);

            // With nothing switched on, the chests are not indexed and the counts stay zero, but
            // Tell still runs so the change reaches the log.
            if (Run.Kinds == 0)
            {
                Tell(zone);
                return;
            }

            // Indexing runs before the coal count and the station passes, which take from
            // ZoneSupply.
            ZoneSupply.Index(bins, busy);
            _chests = ZoneSupply.Chests;
            _held = ZoneSupply.Held;

            // Computed once and used both for the coal check and for the mead pass.
            bool whole = ZoneView.Whole(zone);
            if (Run.On(CoalKind) && Run.CoalKeep > 0)
            {
                Run.CoalStock = ZoneSupply.InStock("Coal");
                Run.CoalComing = CoalComing(zone, pieces);
                // A partly loaded zone marks the coal count unsure, and Coal turns that into a
                // waiting line.
                Run.CoalUnsure = !whole;
            }

            // Два прохода по станциям зоны.
            for (int pass = 0; pass < 2; pass++)
            {
                // Each station inside the zone is fed once per pass, with the pass index passed to
                // Feed.
                foreach (Piece piece in pieces)
                {
                    if (piece == null) continue;
                    ChestParts.Parts p = ChestParts.StationsOf(piece);
                    if (p == null) continue;

                    Vector3 at = piece.transform.position;
                    // Only x and z are checked, so height does not matter.
                    if (!zone.Inside(at.x, at.z)) continue;

                    Run.Feed(p, pass);
                }
            }

            // The other kinds run after the stations, each only when switched on.
            if (Run.On(TameKind)) ZoneTames.Pass(zone);
            if (Run.On(HiveKind)) ZoneHives.Pass(zone, pieces, bins);
            if (Run.On(MeadKind)) ZoneMeads.Pass(zone, pieces, bins, whole);

            Tell(zone);
        }

        /// <summary>
        /// Sums the coal still due from coal-making smelters inside the zone. Example: one kiln
        /// with 5 queued and 2 to spawn plus another with 3 queued gives 10.
        /// </summary>
        private static int CoalComing(SortZone zone, List<Piece> pieces)
        {
            int coming = 0;
            foreach (Piece piece in pieces)
            {
                if (piece == null) continue;
                ChestParts.Parts p = ChestParts.StationsOf(piece);
                if (p == null || p.Smelter == null || !Filling.MakesCoal(p.Smelter)) continue;

                Vector3 at = piece.transform.position;
                if (!zone.Inside(at.x, at.z)) continue;

                // Without a valid view the ZDO cannot be read, so that smelter adds nothing.
                ZNetView view = ViewOf(p.Smelter);
                if (view == null) continue;
                ZDO zdo = view.GetZDO();
                // Очередь печи и то, что она уже выдаёт.
                coming += zdo.GetInt(ZDOVars.s_queued, 0) + zdo.GetInt(ZDOVars.s_spawnAmount, 0);
            }

            return coming;
        }

        /// <summary>
        /// Falls back to the raw item name when ObjectDB, the prefab, its ItemDrop or Localization
        /// is missing. The fallback is cached too, so a lookup made before localization is ready
        /// keeps the raw name.
        /// </summary>
        internal static string TitleOf(string item)
        {
            string cached;
            if (Titles.TryGetValue(item, out cached)) return cached;

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            string title = drop != null && Localization.instance != null
                ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name).ToLowerInvariant()
                : item;

            Titles[item] = title;
            return title;
        }

        /// <summary>
        /// Returns null both when there is no ZNetView and when it is invalid, so callers need one
        /// null check before reading the ZDO.
        /// </summary>
        internal static ZNetView ViewOf(Component station)
        {
            ZNetView view = station.GetComponentInParent<ZNetView>();
            return view != null && view.IsValid() ? view : null;
        }

        internal static void Own(ZNetView view)
        {
            // Called before ZDO writes, so this client owns the object it changes.
            if (!view.IsOwner()) view.ClaimOwnership();
        }

        private static void Tell(SortZone zone)
        {
            // EndPass comes before Counted, Waiting and Minute are read for this pass.
            Run.EndPass();

            // В лог — каждая перемена сводки, а не чаще раза в минуту — минутные итоги.
            string line = "«" + ZoneBook.Title(zone) + "» (" + zone.Id + ")" +
                          (Run.Kinds == 0 ? ": nothing switched on" : ", " + FillKinds.Say(Run.Kinds, Run.CoalKeep) +
                          ": " + Run.Counted() +
                          "; from " + _chests + " chests" +
                          (_held > 0 ? ", " + _held + " not for filling" : "") +
                          Run.Waiting());
            // Repeats of an unchanged summary are not logged.
            if (line != _told)
            {
                _told = line;
                Plugin.Log.LogInfo("Zone filling " + line + ".");
            }

            // Example: if the last summary came at 100 s, the next one can come at 160 s.
            if (Time.time - _saidAt < SayEvery) return;
            _saidAt = Time.time;

            // When Quiet, the timer has already restarted but the minute totals are kept rather
            // than cleared.
            if (Run.Quiet) return;

            Plugin.Log.LogInfo("Zone filling: " + Run.Minute() +
                               (Run.On(CoalKind) && Run.CoalKeep > 0
                                   ? "; coal " + Run.CoalStock + " in the chests and " + Run.CoalComing +
                                     " in the kilns, kept to " + Run.CoalKeep
                                   : "") + ".");
            // Cleared only after being logged, so the next summary covers the following minute.
            Run.ClearMinute();
        }
    }
}
