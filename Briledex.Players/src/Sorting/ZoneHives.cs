/*
 * Moves honey from hives inside a zone into the zone's chests and counts why other hives give
 * none. Pass counts each hive in the zone and refreshes its cached biome and sky check through
 * Look. For a hive holding honey, it asks ZoneSupply to store level times the drop scale. Only
 * when that succeeds is the hive's ZDO level set to zero; otherwise the level is added to the
 * waiting count. The counters are rebuilt on every pass and read by Status, and Tell logs each
 * changed summary plus the honey total about once a minute.
 */
using System.Collections.Generic;
using Briledex.Core.Sorting;
using UnityEngine;

namespace Briledex.Players.Sorting
{
    // Мёд из ульев зоны: уровень × ScaleDrops по мёду, убирается в сундуки зоны.
    // Если сложить некуда — остаётся в улье.
    internal static class ZoneHives
    {
        private const float SayEvery = 60f;
        /// <summary>
        /// Seconds that a biome and cover answer stays cached for a hive.
        /// </summary>
        private const float KnownFor = 10f;

        /// <summary>
        /// Cached answer for one hive: in its biome, open to the sky, and the time until which the
        /// answer holds.
        /// </summary>
        private struct Place
        {
            internal bool Home;
            internal bool Open;
            internal float Until;
        }

        /// <summary>
        /// Starts at int.MinValue so Status matches no ordinary zone id before the first pass.
        /// </summary>
        private static int _zoneId = int.MinValue;
        private static int _hives;
        private static int _waiting;
        private static int _covered;
        private static int _elsewhere;
        /// <summary>
        /// Honey stored since the last minute total; it is not reset per pass, only after Tell logs
        /// it.
        /// </summary>
        private static int _takenSinceSaid;
        private static float _saidAt;
        private static string _told;

        /// <summary>
        /// Keyed by hive component; destroyed hives are pruned only once the cache reaches 256
        /// entries.
        /// </summary>
        private static readonly Dictionary<Beehive, Place> Places = new Dictionary<Beehive, Place>();
        private static readonly List<Beehive> Gone = new List<Beehive>();

        internal static void Pass(SortZone zone, List<Piece> pieces, List<Container> bins)
        {
            _zoneId = zone.Id;
            // Per-pass counts restart from zero, while _takenSinceSaid carries over.
            _hives = _waiting = _covered = _elsewhere = 0;

            foreach (Piece piece in pieces)
            {
                if (piece == null) continue;
                ChestParts.Parts p = ChestParts.StationsOf(piece);
                if (p == null || p.Hive == null) continue;

                Vector3 at = piece.transform.position;
                if (!zone.Inside(at.x, at.z)) continue;

                _hives++;
                // Look runs even for a hive with no valid view, so the biome and cover counts
                // include it.
                Look(p.Hive);

                ZNetView view = ZoneFill.ViewOf(p.Hive);
                if (view == null) continue;

                ZDO zdo = view.GetZDO();
                int level = zdo.GetInt(ZDOVars.s_level, 0);
                // A level of zero needs nothing, and a hive whose honey was stored is done.
                // Otherwise its level, not the scaled amount, is added to _waiting. Example:
                // levels 3 and 0, with the first not stored, give _waiting 3.
                if (level <= 0 || Take(p.Hive, view, zdo, level, bins)) continue;

                _waiting += level;
            }

            Tell(zone);
        }

        private static bool Take(Beehive hive, ZNetView view, ZDO zdo, int level, List<Container> bins)
        {
            // Zero when the hive has no honey item, and the false result sends its level to
            // waiting.
            int amount = HoneyOf(hive, level);
            if (amount <= 0) return false;

            // Если мёд не вмещается — он остаётся в улье, пока не появится место.
            if (!ZoneSupply.PutAway(bins, hive.m_honeyItem.gameObject, amount, false)) return false;

            // Emptying comes after the put-away, so the hive keeps its honey whenever storing
            // fails.
            Emptied(hive, view, zdo);
            _takenSinceSaid += amount;
            return true;
        }

        // Мёд из улья по тому же множителю ScaleDrops, что и у самого улья.
        internal static int HoneyOf(Beehive hive, int level)
        {
            if (hive.m_honeyItem == null || level <= 0) return 0;
            // Example: level 4 with ScaleDrops returning 2 for one item gives 8 honey.
            return level * Game.instance.ScaleDrops(hive.m_honeyItem.m_itemData, 1);
        }

        internal static void Emptied(Beehive hive, ZNetView view, ZDO zdo)
        {
            // Ownership is taken before the level is zeroed, and the effect plays only when the
            // hive has a spawn point.
            ZoneFill.Own(view);

            zdo.Set(ZDOVars.s_level, 0);
            if (hive.m_spawnPoint != null)
                hive.m_spawnEffect.Create(hive.m_spawnPoint.position, Quaternion.identity);
        }

        // Свой ли биом у улья и открыто ли над ним небо; ответ держится KnownFor секунд.
        private static void Look(Beehive hive)
        {
            Place place;
            // A missing entry leaves place at its default, and an expired one is recomputed.
            if (!Places.TryGetValue(hive, out place) || Time.time >= place.Until)
            {
                // Home is true when any bit of the point's biome matches the hive's biome mask.
                place.Home = (Heightmap.FindBiome(hive.transform.position) & hive.m_biome) != 0;
                place.Open = true;

                // Cover is checked only with a positive limit and a cover point; otherwise Open
                // stays true.
                if (hive.m_maxCover > 0f && hive.m_coverPoint != null)
                {
                    float cover;
                    bool wet;
                    Cover.GetCoverForPoint(hive.m_coverPoint.position, out cover, out wet);
                    // Example: maxCover 0.25 and cover 0.3 give Open false.
                    place.Open = cover < hive.m_maxCover;
                }

                place.Until = Time.time + KnownFor;

                // Уничтоженные ульи выбрасываются из кеша, когда он разрастается.
                if (Places.Count >= 256)
                {
                    Gone.Clear();
                    foreach (Beehive h in Places.Keys) if (h == null) Gone.Add(h);
                    foreach (Beehive h in Gone) Places.Remove(h);
                }

                Places[hive] = place;
            }

            // A hive out of its biome is counted only as elsewhere, not also as covered.
            if (!place.Home)
            {
                _elsewhere++;
                return;
            }

            if (!place.Open) _covered++;
        }

        // Строка вкладки «Моя зона»; зона чужая — пусто.
        internal static string Status(int zoneId)
        {
            if (zoneId != _zoneId) return "";
            if (_hives == 0) return "Ульев в зоне нет";

            // The honey figure covers the time since the last minute log, not the last pass.
            string line = "Ульев " + _hives + (_takenSinceSaid > 0
                ? ", мёда за минуту " + _takenSinceSaid
                : "");

            if (_waiting > 0) line += "\nМёд некуда сложить (" + _waiting + ") — нет места на его полке и в «Разном»";
            if (_covered > 0) line += "\nУльев без открытого неба " + _covered + " — мёда не дают";
            if (_elsewhere > 0) line += "\nУльев не в своём биоме " + _elsewhere + " — мёда не дают";

            return line;
        }

        // В лог — каждая смена сводки, а итог за минуту — не чаще SayEvery.
        private static void Tell(SortZone zone)
        {
            string line = "«" + ZoneBook.Title(zone) + "» (" + zone.Id + "): " + _hives +
                          (_waiting > 0 ? ", " + _waiting + " honey waiting for room" : "") +
                          (_covered > 0 ? ", " + _covered + " with too little open sky" : "") +
                          (_elsewhere > 0 ? ", " + _elsewhere + " out of their biome" : "");
            // A line is logged only when the summary changes.
            if (line != _told)
            {
                _told = line;
                Plugin.Log.LogInfo("Hives " + line + ".");
            }

            if (Time.time - _saidAt < SayEvery) return;

            _saidAt = Time.time;
            // The timer restarts even in a minute with no honey taken, and that minute logs
            // nothing.
            if (_takenSinceSaid == 0) return;

            Plugin.Log.LogInfo("Hives: " + _takenSinceSaid + " honey put away in the last minute.");
            _takenSinceSaid = 0;
        }
    }
}
