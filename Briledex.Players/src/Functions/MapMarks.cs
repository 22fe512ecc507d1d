/*
 * Once a second while switched on, this finds what lies within the server-set radius of the local
 * player and adds saved map pins for ore veins, creature spawners and cave or crypt locations.
 * Tick drives each scan. One physics overlap fills a shared collider buffer, which feeds both the
 * nest and the vein checks. Location spawners and locations come from the game's own static lists,
 * read once by reflection. Every networked object passes through Unjudged, so it is judged once
 * per session, and every pin goes through Pin, which refuses a second pin of the same name within
 * Apart metres.
 */
using System.Collections.Generic;
using System.Reflection;
using Briledex.Core.Net;
using Briledex.Core.Ui;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Briledex.Players.Functions
{
    /// <summary>
    /// While on, once a second looks around the player within the server's
    /// marks radius and puts map pins at copper and tin veins, at spawners
    /// (named by what they raise) and at caves and crypts. One pin of one
    /// name per <see cref="Apart"/> metres.
    /// </summary>
    internal static class MapMarks
    {
        /// <summary>
        /// Seconds between scans; Tick compares the next allowed time against Time.time.
        /// </summary>
        private const float ScanEvery = 1f;
        /// <summary>
        /// Minimum horizontal distance, in metres, between two pins with the same label; pins with
        /// different labels may sit closer.
        /// </summary>
        private const float Apart = 20f;
        /// <summary>
        /// Label used when a spawner's creatures yield no usable name.
        /// </summary>
        private const string SpawnerWord = "Спавнер";
        /// <summary>
        /// Upper bound for the collider buffer: Near stops doubling once the buffer reaches this
        /// length and accepts a possibly full result.
        /// </summary>
        private const int MostNear = 65536;

        /// <summary>
        /// One ore kind: the pin label and the item prefab names whose presence in a drop table
        /// marks a rock as this vein.
        /// </summary>
        private sealed class Vein
        {
            internal string Label;
            internal string[] Ores;
        }

        /// <summary>
        /// VeinOf checks these in order, so a rock that drops both ores gets the first label.
        /// </summary>
        private static readonly Vein[] Veins = new Vein[]
        {
            new Vein { Label = "Медь", Ores = new[] { "CopperOre" } },
            new Vein { Label = "Олово", Ores = new[] { "TinOre" } }
        };

        /// <summary>
        /// Maps a prefab hash to its vein, with null entries kept too, so a prefab already found
        /// not to be a vein is not searched again.
        /// </summary>
        private static readonly Dictionary<int, Vein> VeinByPrefab = new Dictionary<int, Vein>();
        /// <summary>
        /// Maps a prefab hash to its finished spawner label.
        /// </summary>
        private static readonly Dictionary<int, string> SpawnerByPrefab = new Dictionary<int, string>();
        /// <summary>
        /// ZDO ids already judged this session, whether or not they got a pin; cleared on a new
        /// ZNet instance or once it holds more than 50000 entries.
        /// </summary>
        private static readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
        /// <summary>
        /// Packed rounded X/Z of locations already judged; cleared together with Seen.
        /// </summary>
        private static readonly HashSet<long> SeenPlaces = new HashSet<long>();
        /// <summary>
        /// Positions pinned this session, per label; PinNear uses them only when the map's own pin
        /// list cannot be read.
        /// </summary>
        private static readonly Dictionary<string, List<Vector3>> Pinned = new Dictionary<string, List<Vector3>>();
        /// <summary>
        /// Pins added in the current scan, per label, for the summary message; emptied at the start
        /// of each Tick.
        /// </summary>
        private static readonly Dictionary<string, int> Added = new Dictionary<string, int>();
        /// <summary>
        /// Instance ids of components already handled in the current pass, because several
        /// colliders of one object share a parent; cleared after each pass.
        /// </summary>
        private static readonly HashSet<int> Asked = new HashSet<int>();

        private static ConfigEntry<bool> _on;
        /// <summary>
        /// Time.time at which the next scan may run; zero lets the next Tick scan at once.
        /// </summary>
        private static float _scanAt;
        /// <summary>
        /// The ZNet instance the Seen sets belong to; a different instance means a new session.
        /// </summary>
        private static ZNet _seenOn;
        private static FieldInfo _pinsField;
        private static bool _pinsLooked;
        private static bool _pinsMissingSaid;
        /// <summary>
        /// Shared overlap buffer; Near grows it, and Tick zeroes the used slots after every scan so
        /// no collider stays referenced.
        /// </summary>
        private static Collider[] _near = new Collider[1024];
        /// <summary>
        /// Live references to the game's lists, or null if the reflected field is missing;
        /// _listsLooked makes the lookup happen only once.
        /// </summary>
        private static List<CreatureSpawner> _spawners;
        private static List<Location> _places;
        private static bool _listsLooked;

        internal static void Bind(ConfigFile config)
        {
            _on = config.Bind("Функции", "Отмечать", false, "Ставить на карту метки у жил меди и олова, у спавнеров, пещер и склепов вокруг, пока ходишь. Меняется в игре: «Функции».");
        }

        /// <summary>
        /// True only after Bind has run and the setting is on.
        /// </summary>
        internal static bool On { get { return _on != null && _on.Value; } }

        /// <summary>
        /// Radius in metres, taken from the server-wide limit each time it is read.
        /// </summary>
        private static int Reach { get { return Limits.MarksRadius.Value; } }

        internal static string Caption()
        {
            return "Отмечать: " + (On ? "вкл" : "выкл");
        }

        internal static void Toggle()
        {
            if (_on == null) return;
            _on.Value = !_on.Value;
            // Zeroing the timer makes the next Tick scan at once after switching on.
            _scanAt = 0f;
            Plugin.Log.LogInfo("Map marks: " + (On ? "on, within " + Reach.ToString() + " m." : "off."));
            Notice.Say(On ? "Отмечаю на карте медь, олово, спавнеры,\nпещеры и склепы в " + Reach.ToString() + " м вокруг" : "На карте больше ничего не отмечается — поставленные метки остались");
            MenuTabs.Refresh();
        }

        internal static string About()
        {
            return "Пока включено — раз в секунду смотрит вокруг, на " + Reach.ToString() + " м, и ставит на карту метки: «Медь» и «Олово» у жил, «Спавнер» у гнёзд и спавнеров локаций — с тем, кого он рождает, — и пещеры со склепами их именами из игры. Одна метка одного имени на " + ((int)Apart).ToString() + " м, и туда, где такая уже стоит, вторая не встаёт.\nДальность задаёт админ — «Пределы игроков» → «Отметки на карте», и на сайте; она у всех одна, у админа тоже.\nМетки — обычные метки карты: остаются в профиле персонажа, убираются, как свои. Выкопанная жила метку не снимает.";
        }

        internal static void Tick()
        {
            if (!On || Time.time < _scanAt) return;
            _scanAt = Time.time + ScanEvery;

            Player me = Player.m_localPlayer;
            Minimap map = Minimap.instance;
            ZNet net = ZNet.instance;
            if (me == null || map == null || net == null || ZNetScene.instance == null) return;

            // The seen sets belong to one ZNet instance, so joining another world or session
            // starts them empty. The 50000 cap bounds memory on long sessions, at the cost of
            // judging objects again.
            if (!ReferenceEquals(_seenOn, net) || Seen.Count > 50000)
            {
                Seen.Clear();
                SeenPlaces.Clear();
                _seenOn = net;
            }
            Added.Clear();

            Vector3 here = me.transform.position;
            int reach = Reach;
            GameLists();
            int count = Near(here, reach);

            // The game's spawner list can hold spawners outside reach; Unjudged filters them by
            // distance.
            if (_spawners != null)
            {
                foreach (CreatureSpawner spawner in _spawners) ConsiderSpawner(spawner, here, reach, map);
            }
            // Nests are found through the overlap colliders. Asked spares repeated Unjudged calls
            // for a nest that has several colliders.
            for (int i = 0; i < count; i++)
            {
                SpawnArea area = _near[i] != null ? _near[i].GetComponentInParent<SpawnArea>() : null;
                if (area != null && Asked.Add(area.GetInstanceID())) ConsiderSpawner(area, here, reach, map);
            }
            Asked.Clear();

            if (_places != null)
            {
                foreach (Location place in _places) ConsiderPlace(place, here, reach, map);
            }

            // Looks for MineRock5, then MineRock, then Destructible as the vein carrier, and
            // judges whichever is found first.
            for (int i = 0; i < count; i++)
            {
                Collider hit = _near[i];
                if (hit == null) continue;
                Component rock = hit.GetComponentInParent<MineRock5>();
                if (rock == null) rock = hit.GetComponentInParent<MineRock>();
                if (rock == null) rock = hit.GetComponentInParent<Destructible>();
                if (rock != null && Asked.Add(rock.GetInstanceID())) ConsiderVein(rock, here, reach, map);
            }
            Asked.Clear();
            System.Array.Clear(_near, 0, count);

            // Reports only when this scan added pins, as label-plus-count pairs joined by commas,
            // both to the log and at the top left of the screen.
            if (Added.Count == 0) return;
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> added in Added) parts.Add(added.Key + " +" + added.Value.ToString());
            string said = string.Join(", ", parts.ToArray());
            Plugin.Log.LogInfo("Map marks: " + said + " within " + reach.ToString() + " m of " + here.ToString("F0") + ".");
            me.Message(MessageHud.MessageType.TopLeft, "На карте: " + said, 0, null, false);
        }

        /// <summary>
        /// Returns the number of colliders written to _near. A full buffer may mean hits were cut
        /// off, so it doubles and queries again: 1024 hits in 1024 slots leads to a retry with
        /// 2048. At 65536 slots the count is returned even if the buffer is full. Mask -1 and
        /// Collide take every layer and include trigger colliders.
        /// </summary>
        private static int Near(Vector3 here, int reach)
        {
            while (true)
            {
                int count = Physics.OverlapSphereNonAlloc(here, reach, _near, -1, QueryTriggerInteraction.Collide);
                if (count < _near.Length || _near.Length >= MostNear) return count;
                _near = new Collider[_near.Length * 2];
            }
        }

        /// <summary>
        /// Keeps the live list references, so later scans also see objects added since. A missing
        /// field is warned about once, and the marks that depend on it are skipped.
        /// </summary>
        private static void GameLists()
        {
            if (_listsLooked) return;
            _listsLooked = true;
            FieldInfo spawners = AccessTools.Field(typeof(CreatureSpawner), "m_creatureSpawners");
            _spawners = spawners == null ? null : spawners.GetValue(null) as List<CreatureSpawner>;
            FieldInfo places = AccessTools.Field(typeof(Location), "s_allLocations");
            _places = places == null ? null : places.GetValue(null) as List<Location>;
            if (_spawners == null)
                Plugin.Log.LogWarning("Map marks: the game's list of creature spawners (CreatureSpawner.m_creatureSpawners) could not be read — a location's spawners are not marked; nests still are.");
            if (_places == null)
                Plugin.Log.LogWarning("Map marks: the game's list of locations (Location.s_allLocations) could not be read — caves and crypts are not marked.");
        }

        /// <summary>
        /// Returns the ZDO only for a thing within reach (squared distance against squared reach,
        /// e.g. 10000 for 100 m) that has a valid ZNetView and an unjudged ZDO id. The id is marked
        /// seen here, before the caller decides whether to pin, so a rock that is not a vein is
        /// never examined again.
        /// </summary>
        private static ZDO Unjudged(Component thing, Vector3 here, int reach)
        {
            if (thing == null) return null;
            if ((thing.transform.position - here).sqrMagnitude > (float)reach * reach) return null;
            ZNetView view = thing.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid()) return null;
            ZDO zdo = view.GetZDO();
            if (!Seen.Add(zdo.m_uid)) return null;
            return zdo;
        }

        private static void ConsiderVein(Component thing, Vector3 here, int reach, Minimap map)
        {
            ZDO zdo = Unjudged(thing, here, reach);
            if (zdo == null) return;
            Vein vein = VeinOf(zdo.GetPrefab(), thing.gameObject);
            if (vein != null) Pin(map, thing.transform.position, Minimap.PinType.Icon2, vein.Label);
        }

        private static void ConsiderSpawner(Component spawner, Vector3 here, int reach, Minimap map)
        {
            ZDO zdo = Unjudged(spawner, here, reach);
            if (zdo != null) Pin(map, spawner.transform.position, Minimap.PinType.Icon3, SpawnerLabel(zdo.GetPrefab(), spawner));
        }

        /// <summary>
        /// Locations are deduplicated by position in SeenPlaces rather than by Unjudged. Only
        /// discover labels containing "crypt" or "cave", in any letter case, qualify, and crypt is
        /// tested first.
        /// </summary>
        private static void ConsiderPlace(Location place, Vector3 here, int reach, Minimap map)
        {
            if (place == null) return;
            string label = place.m_discoverLabel;
            if (string.IsNullOrEmpty(label)) return;
            string lower = label.ToLowerInvariant();
            bool crypt = lower.Contains("crypt");
            if (!crypt && !lower.Contains("cave")) return;
            Vector3 at = place.transform.position;
            // Subtracts the exterior radius from the horizontal distance: a location 130 m away
            // with a 40 m radius has its edge at 90 m, so it counts within a 100 m reach.
            if (Utils.DistanceXZ(at, here) - place.m_exteriorRadius > reach) return;
            // Puts rounded X in the high 32 bits and rounded Z, as unsigned, in the low 32 bits; x
            // 100 and z -5 give 0x64FFFFFFFB.
            long key = (long)Mathf.RoundToInt(at.x) << 32 ^ (uint)Mathf.RoundToInt(at.z);
            if (!SeenPlaces.Add(key)) return;
            string name = Localization.instance != null ? Localization.instance.Localize(label) : label;
            // Falls back to a generic crypt or cave word when localization gives nothing or text
            // starting with '$' or '['.
            if (string.IsNullOrEmpty(name) || name.StartsWith("$") || name.StartsWith("["))
                name = crypt ? "Склеп" : "Пещера";
            Pin(map, at, Minimap.PinType.Icon4, name);
        }

        /// <summary>
        /// Adds a saved pin (the true argument) unless a pin with the same label is within Apart
        /// metres. It then records the spot for the session fallback and the scan summary.
        /// </summary>
        private static void Pin(Minimap map, Vector3 at, Minimap.PinType type, string label)
        {
            if (PinNear(map, label, at)) return;
            map.AddPin(at, type, label, true, false, 0L, default(Splatform.PlatformUserID));
            List<Vector3> spots;
            if (!Pinned.TryGetValue(label, out spots)) Pinned[label] = spots = new List<Vector3>();
            spots.Add(at);
            int had;
            Added[label] = Added.TryGetValue(label, out had) ? had + 1 : 1;
        }

        /// <summary>
        /// The label is cached by prefab hash, so every spawner of one prefab shares the label
        /// built from the first one seen. A CreatureSpawner gives its single creature, and a
        /// SpawnArea gives every prefab it can raise; names A and B give "Спавнер: A, B".
        /// </summary>
        private static string SpawnerLabel(int prefab, Component spawner)
        {
            string label;
            if (SpawnerByPrefab.TryGetValue(prefab, out label)) return label;
            List<string> names = new List<string>();
            CreatureSpawner single = spawner as CreatureSpawner;
            if (single != null)
            {
                AddName(names, single.m_creaturePrefab);
            }
            else
            {
                SpawnArea area = spawner as SpawnArea;
                if (area != null && area.m_prefabs != null)
                {
                    foreach (SpawnArea.SpawnData data in area.m_prefabs)
                    {
                        if (data != null) AddName(names, data.m_prefab);
                    }
                }
            }
            label = names.Count > 0 ? "Спавнер: " + string.Join(", ", names.ToArray()) : SpawnerWord;
            SpawnerByPrefab[prefab] = label;
            return label;
        }

        /// <summary>
        /// Prefers the localized character name and falls back to the GameObject name when there is
        /// no Character or no localization; empty and duplicate names are dropped.
        /// </summary>
        private static void AddName(List<string> names, GameObject creature)
        {
            if (creature == null) return;
            Character character = creature.GetComponent<Character>();
            string name = character != null && Localization.instance != null ? Localization.instance.Localize(character.m_name) : creature.name;
            if (!string.IsNullOrEmpty(name) && !names.Contains(name)) names.Add(name);
        }

        private static Vein VeinOf(int prefab, GameObject thing)
        {
            Vein vein;
            if (VeinByPrefab.TryGetValue(prefab, out vein)) return vein;
            vein = null;
            foreach (Vein candidate in Veins)
            {
                if (Gives(thing, candidate.Ores, 0)) { vein = candidate; break; }
            }
            VeinByPrefab[prefab] = vein;
            return vein;
        }

        /// <summary>
        /// Looks through the drop tables of MineRock, MineRock5 and DropOnDestroyed on the object.
        /// If none matches, it follows the Destructible's spawnWhenDestroyed prefab, because a rock
        /// may break into another object that drops the ore. Depths 0 to 3 are checked, so at most
        /// four objects in a chain.
        /// </summary>
        private static bool Gives(GameObject thing, string[] ores, int depth)
        {
            if (thing == null || depth > 3) return false;
            MineRock rock = thing.GetComponent<MineRock>();
            if (rock != null && Drops(rock.m_dropItems, ores)) return true;
            MineRock5 rock5 = thing.GetComponent<MineRock5>();
            if (rock5 != null && Drops(rock5.m_dropItems, ores)) return true;
            DropOnDestroyed drop = thing.GetComponent<DropOnDestroyed>();
            if (drop != null && Drops(drop.m_dropWhenDestroyed, ores)) return true;
            Destructible destructible = thing.GetComponent<Destructible>();
            return destructible != null && destructible.m_spawnWhenDestroyed != null && Gives(destructible.m_spawnWhenDestroyed, ores, depth + 1);
        }

        /// <summary>
        /// Matches drop item prefabs by exact GameObject name; null tables or entries never match.
        /// </summary>
        private static bool Drops(DropTable table, string[] ores)
        {
            if (table == null || table.m_drops == null) return false;
            foreach (DropTable.DropData data in table.m_drops)
            {
                if (data.m_item != null && System.Array.IndexOf(ores, data.m_item.name) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Compares against every pin on the map, including pins loaded with the character, so
        /// marks from earlier sessions also block duplicates. Only when that list cannot be read
        /// does it fall back to this session's Pinned spots.
        /// </summary>
        private static bool PinNear(Minimap map, string label, Vector3 at)
        {
            List<Minimap.PinData> pins = MapPins(map);
            if (pins != null)
            {
                foreach (Minimap.PinData pin in pins)
                {
                    if (pin != null && pin.m_name == label && Utils.DistanceXZ(pin.m_pos, at) < Apart) return true;
                }
                return false;
            }
            List<Vector3> spots;
            if (!Pinned.TryGetValue(label, out spots)) return false;
            foreach (Vector3 spot in spots)
            {
                if (Utils.DistanceXZ(spot, at) < Apart) return true;
            }
            return false;
        }

        /// <summary>
        /// Looks up the private field once and warns once if the list cannot be obtained.
        /// </summary>
        private static List<Minimap.PinData> MapPins(Minimap map)
        {
            if (!_pinsLooked)
            {
                _pinsLooked = true;
                _pinsField = AccessTools.Field(typeof(Minimap), "m_pins");
            }
            List<Minimap.PinData> pins = _pinsField != null ? _pinsField.GetValue(map) as List<Minimap.PinData> : null;
            if (pins == null && !_pinsMissingSaid)
            {
                _pinsMissingSaid = true;
                Plugin.Log.LogWarning("Map marks: the map's own pins could not be read (Minimap.m_pins) — only this session's are asked, and yesterday's may be marked again.");
            }
            return pins;
        }
    }
}
