using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Briledex.Core.Terrain
{
    /// <summary>
    /// Clears what stands in the way of a road or a placed building, and
    /// lists what a road has to bend around. Undergrowth may go: pickables,
    /// small trees, logs, bare rock and brush. Ore, built pieces, berry
    /// bushes, the game's own places and warded ground are left standing.
    /// </summary>
    internal static class Clearing
    {
        private static readonly List<int> Near = new List<int>();

        /// <summary>
        /// The tallest a thing may stand and still count as undergrowth, the
        /// slack added around a search window, and the least room kept around
        /// nests and berry bushes.
        /// </summary>
        internal const float UndergrowthTall = 10f;
        /// <summary>
        /// Slack widens a search window because the window is tested against pivots only. An object
        /// whose pivot lies just outside the road or footing bounds can still have colliders
        /// reaching into them.
        /// </summary>
        private const float Slack = 8f;
        private const float NestRoom = 4f;
        private const float BushRoom = 1f;

        // Margin around a placed building's measured footing, and the rise
        // added above and below it.
        private const float PlaceMargin = 0.3f;
        private const float PlaceRise = 0.5f;

        /// <summary>
        /// Drop names that mark a thing as bare stone, as stone or wood, or
        /// as wood alone.
        /// </summary>
        private static readonly string[] StoneOnly = { "Stone" };
        private static readonly string[] WoodAndStone = { "Stone", "Wood" };
        private static readonly string[] WoodOnly = { "Wood" };

        /// <summary>
        /// Clears what lies within the radius of a road line and returns how
        /// many things were removed.
        /// </summary>
        internal static int Along(RoadLine line, float radius, bool full, bool admin,
            string what = "Road clearing")
        {
            if (ZNetScene.instance == null || line.Count == 0) return 0;

            // The line's bounds only pre-filter candidates by pivot. The exact test is Footprint
            // against the radius.
            line.Bounds(out var minX, out var minZ, out var maxX, out var maxZ);
            var reach = radius + Slack;
            return Take(new Run(
                go => Footprint(go, line, radius) <= radius,
                full,
                "berry bush, gone round",
                minX - reach, minZ - reach, maxX + reach, maxZ + reach),
                admin, what);
        }

        /// <summary>
        /// A placed building's footing, measured in its unturned frame, with
        /// a margin around it, a rise above and below it, and the reach of
        /// its farthest corner from where it stands.
        /// </summary>
        internal struct Place
        {
            internal Vector3 At;
            internal Quaternion Unturn;
            internal float MinX, MaxX, MinZ, MaxZ;
            internal float Low, High;
            internal float Reach;
        }

        /// <summary>
        /// Example: a footing spanning X -2..3 and Z -1..1 with the 0.3 margin gives reach 3.3 and
        /// depth 1.3. Reach is then sqrt(3.3² + 1.3²) ≈ 3.55, a circle that holds every corner at
        /// any yaw.
        /// </summary>
        internal static Place PlaceOf(GameObject prefab, Vector3 at, Quaternion facing)
        {
            var span = Placement.Footing.Measure(prefab);
            var margin = PlaceMargin;
            var reach = Mathf.Max(Mathf.Abs(span.MinX), Mathf.Abs(span.MaxX)) + margin;
            var depth = Mathf.Max(Mathf.Abs(span.MinZ), Mathf.Abs(span.MaxZ)) + margin;
            return new Place
            {
                At = at,
                Unturn = Quaternion.Inverse(Quaternion.Euler(0f, facing.eulerAngles.y, 0f)),
                MinX = span.MinX - margin, MaxX = span.MaxX + margin,
                MinZ = span.MinZ - margin, MaxZ = span.MaxZ + margin,
                Low = at.y - span.Below - PlaceRise,
                High = at.y + span.Above + PlaceRise,
                Reach = Mathf.Sqrt(reach * reach + depth * depth),
            };
        }

        /// <summary>
        /// Clears what is in the way of the given places and returns how many
        /// things were removed.
        /// </summary>
        internal static int Under(List<Place> places, bool full, bool admin)
        {
            // An empty list returns 0 before the window is built. Otherwise the min/max seeds
            // would stay at float extremes.
            if (ZNetScene.instance == null || places.Count == 0) return 0;

            // The search window covers every place's reach, plus slack.
            var minX = float.MaxValue; var minZ = float.MaxValue;
            var maxX = float.MinValue; var maxZ = float.MinValue;
            foreach (var place in places)
            {
                minX = Mathf.Min(minX, place.At.x - place.Reach);
                minZ = Mathf.Min(minZ, place.At.z - place.Reach);
                maxX = Mathf.Max(maxX, place.At.x + place.Reach);
                maxZ = Mathf.Max(maxZ, place.At.z + place.Reach);
            }
            // Places already carry their own margin and reach, so only the slack is added here.
            var reach = Slack;
            return Take(new Run(go => UnderAny(go, places),
                full, "berry bush",
                minX - reach, minZ - reach, maxX + reach, maxZ + reach),
                admin, "Build clearing");
        }

        /// <summary>
        /// Puts every tree, log, rock, destructible and pickable to the run,
        /// then destroys what it judged in the way. Warded ground is asked
        /// first unless the caller is an admin. What was removed and what was
        /// left is logged.
        /// </summary>
        private static int Take(Run run, bool admin, string what)
        {
            // The order of these loops matters. Each object is judged once, so the first component
            // type that reaches it decides its refusal. Later components on the same object are
            // ignored.
            foreach (var tree in Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None))
                run.Consider(tree, null);
            foreach (var log in Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None))
                run.Consider(log, null);
            // Mine rocks are refused here unless they drop only stone. A refusal given up front
            // skips every later check in Consider.
            foreach (var rock in Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None))
                if (rock != null)
                    run.Consider(rock, DropsOnly(rock.m_dropItems, StoneOnly) ? null : "drops more than stone");
            foreach (var rock in Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None))
                if (rock != null)
                    run.Consider(rock, DropsOnly(rock.m_dropItems, StoneOnly) ? null : "drops more than stone");
            foreach (var piece in Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
            {
                if (piece == null) continue;
                // Tree-type destructibles pass outright. Other destructibles pass only if their
                // whole break-down chain yields nothing but wood or stone.
                var bare = piece.m_destructibleType == DestructibleType.Tree
                    || BreaksDown(piece.gameObject, WoodAndStone, 0); // everything it gives is wood or stone
                run.Consider(piece, bare ? null : "not bare rock or brush");
            }
            foreach (var pickable in Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
                run.Consider(pickable, null);

            var taken = new Dictionary<string, int>();
            foreach (var doomed in run.Doomed)
            {
                // Entries are checked again because an object can become invalid between being
                // judged and this loop.
                if (doomed == null || !doomed.IsValid()) continue;
                // An admin bypasses the ward check. Otherwise warded objects are counted as kept,
                // with a "(ward)" tag, rather than removed.
                if (!admin && !PrivateArea.CheckAccess(doomed.transform.position, 0f, false, false))
                {
                    Tally(run.Kept, Utils.GetPrefabName(doomed.gameObject) + " (ward)");
                    continue;
                }
                Tally(taken, Utils.GetPrefabName(doomed.gameObject));
                // Ownership is claimed first so that this client is the owner when the destroy is
                // issued over the network.
                doomed.ClaimOwnership();
                ZNetScene.instance.Destroy(doomed.gameObject);
            }
            // Nothing is logged when the run neither removed nor kept anything.
            if (taken.Count > 0 || run.Kept.Count > 0)
                Plugin.Log.LogInfo(what + " " + (run.Full ? "" : "(undergrowth only) ")
                    + "removed: " + Listing(taken) + "; left in the way: "
                    + Listing(run.Kept) + ".");
            // The count covers only what was actually destroyed. Warded and refused objects are
            // not counted.
            return taken.Values.Sum();
        }

        /// <summary>
        /// What a road has to bend around: ore, rock that is not undergrowth
        /// (or, when clearing, that does not break down into wood and stone),
        /// berry bushes, nests, and locations that neither end of the road
        /// stands in. Each kind found is counted.
        /// </summary>
        internal static List<RoadBends.Blocker> Blockers(float minX, float minZ,
            float maxX, float maxZ, Vector3 from, Vector3 to, bool clearing,
            Dictionary<string, int> found, bool places = true)
        {
            var blockers = new List<RoadBends.Blocker>();
            if (ZNetScene.instance == null) return blockers;

            // Stone-only mine rocks are never blockers here. Ore is any mine rock with a drop
            // other than stone, or with no drops at all.
            foreach (var rock in Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None))
                if (rock != null && !DropsOnly(rock.m_dropItems, StoneOnly))
                    Note(blockers, found, rock.gameObject, 0f, "ore", minX, minZ, maxX, maxZ);
            foreach (var rock in Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None))
                if (rock != null && !DropsOnly(rock.m_dropItems, StoneOnly))
                    Note(blockers, found, rock.gameObject, 0f, "ore", minX, minZ, maxX, maxZ);
            foreach (var piece in Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
            {
                if (piece == null) continue;
                var go = piece.gameObject;
                var at = go.transform.position;
                if (at.x < minX || at.x > maxX || at.z < minZ || at.z > maxZ) continue;
                // Built pieces are left out of the blockers entirely.
                if (go.GetComponentInParent<Piece>() != null) continue; // built
                // Berry bushes are checked before the tree-type skip, so a bush that is also a
                // tree still becomes a blocker. It is given at least BushRoom.
                if (IsBerryBush(go))
                {
                    Note(blockers, found, go, BushRoom, "berries", minX, minZ, maxX, maxZ);
                    continue;
                }
                if (piece.m_destructibleType == DestructibleType.Tree) continue;
                // When clearing, anything that breaks down into wood and stone will be removed, so
                // the road need not bend around it. Without clearing, only undergrowth is passed
                // over.
                if (clearing && BreaksDown(go, WoodAndStone, 0)) continue;
                if (!clearing && IsUndergrowth(go, out _)) continue;
                Note(blockers, found, go, 0f, IsOre(go, 0) ? "ore" : "rock", minX, minZ, maxX, maxZ);
            }
            foreach (var nest in Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None))
            {
                if (nest == null) continue;
                Note(blockers, found, nest.gameObject, NestRoom, "nest", minX, minZ, maxX, maxZ);
            }
            // Locations only when asked for.
            if (!places) return blockers;

            foreach (var location in Object.FindObjectsByType<Location>(FindObjectsSortMode.None))
            {
                if (location == null) continue;
                // A no-build location's override radius, else its largest one.
                var radius = location.m_noBuild && location.m_noBuildRadiusOverride > 0f
                    ? location.m_noBuildRadiusOverride
                    : location.GetMaxRadius();
                if (radius <= 0f) continue;
                var at = location.transform.position;
                if (at.x < minX || at.x > maxX || at.z < minZ || at.z > maxZ) continue;
                // A location that either road end stands in is skipped. Without this, the road
                // could never leave or reach it.
                if (Flat(at, from) <= radius || Flat(at, to) <= radius) continue; // an end stands inside it
                blockers.Add(new RoadBends.Blocker(at.x, at.z, radius));
                Tally(found, "location");
            }
            return blockers;
        }

        /// <summary>
        /// A berry bush: a pickable that is also a destructible or a tree.
        /// </summary>
        internal static bool IsBerryBush(GameObject go)
        {
            // Only an object carrying a Pickable can be a berry bush. The Destructible or TreeBase
            // must sit on the same object, not on a parent or child.
            if (go == null || go.GetComponent<Pickable>() == null) return false;
            return go.GetComponent<Destructible>() != null
                || go.GetComponent<TreeBase>() != null;
        }

        /// <summary>
        /// Undergrowth a road takes: a pickable that is not a berry bush, or
        /// a tree, tree-type destructible or brush no taller than
        /// UndergrowthTall. The height found is handed back.
        /// </summary>
        internal static bool IsUndergrowth(GameObject go, out float tall)
        {
            tall = 0f;
            if (go == null) return false;
            // Pickables return here before any height is measured, so tall stays 0 for them.
            if (go.GetComponent<Pickable>() != null)
                return !IsBerryBush(go);
            var any = go.GetComponent<TreeBase>() != null;
            if (!any)
            {
                var destructible = go.GetComponent<Destructible>();
                any = destructible != null
                    && (destructible.m_destructibleType == DestructibleType.Tree
                        || IsBrush(go, destructible));
            }
            if (!any)
                return false;
            tall = Tall(go);
            // A height of 0 means there was nothing to measure. Such a thing is never undergrowth,
            // however small it may be.
            return tall > 0f && tall <= UndergrowthTall;
        }

        private static bool IsWood(GameObject go)
        {
            if (go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null)
                return true;
            var destructible = go.GetComponent<Destructible>();
            return destructible != null
                && (destructible.m_destructibleType == DestructibleType.Tree
                    || IsBrush(go, destructible));
        }

        /// <summary>
        /// Brush: not a rock itself, leaves no rock or further destructible
        /// behind when it breaks, and drops nothing but wood.
        /// </summary>
        private static bool IsBrush(GameObject go, Destructible broken)
        {
            if (go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null)
                return false;
            // If breaking it spawns a rock or another destructible, it is not brush, because
            // something would still stand in the road.
            var spawned = broken.m_spawnWhenDestroyed;
            if (spawned != null && (spawned.GetComponent<MineRock>() != null
                || spawned.GetComponent<MineRock5>() != null
                || spawned.GetComponent<Destructible>() != null))
                return false;
            var dropper = go.GetComponent<DropOnDestroyed>();
            return DropsOnly(dropper != null ? dropper.m_dropWhenDestroyed : null, WoodOnly);
        }

        /// <summary>
        /// An ore vein: a mine rock that drops more than stone, or a
        /// destructible whose remains lead down to one.
        /// </summary>
        private static bool IsOre(GameObject go, int depth)
        {
            // Chains are followed at most four levels deep (depth 0 to 3). Anything deeper is
            // treated as not ore.
            if (go == null || depth > 3) return false;
            var rock = go.GetComponent<MineRock>();
            if (rock != null) return !DropsOnly(rock.m_dropItems, StoneOnly);
            var rock5 = go.GetComponent<MineRock5>();
            if (rock5 != null) return !DropsOnly(rock5.m_dropItems, StoneOnly);
            var piece = go.GetComponent<Destructible>();
            return piece != null && piece.m_spawnWhenDestroyed != null
                && IsOre(piece.m_spawnWhenDestroyed, depth + 1);
        }

        /// <summary>
        /// Whether a thing breaks down into nothing but the allowed drops:
        /// a mine rock must drop only stone, and a destructible's own drops
        /// and whatever it leaves behind are followed down its
        /// m_spawnWhenDestroyed chain.
        /// </summary>
        private static bool BreaksDown(GameObject go, string[] allowed, int depth)
        {
            // The same depth cap applies here. A chain longer than four levels is judged as not
            // breaking down.
            if (go == null || depth > 3) return false;
            var rock = go.GetComponent<MineRock>();
            // A mine rock must drop only stone, whatever the allowed list says.
            if (rock != null) return DropsOnly(rock.m_dropItems, StoneOnly);
            var rock5 = go.GetComponent<MineRock5>();
            if (rock5 != null) return DropsOnly(rock5.m_dropItems, StoneOnly);
            var piece = go.GetComponent<Destructible>();
            if (piece == null) return false;
            var dropper = go.GetComponent<DropOnDestroyed>();
            var loot = dropper != null ? dropper.m_dropWhenDestroyed : null;
            var dropping = loot != null && loot.m_drops != null && loot.m_drops.Count > 0;
            if (dropping && !DropsOnly(loot, allowed)) return false;
            var next = piece.m_spawnWhenDestroyed;
            // A destructible with no drops and nothing left behind returns false, so it does not
            // count as breaking down.
            if (next == null) return dropping; // nothing left behind: judged on its own drops
            // A Gibber is only debris. When the spawned object has nothing solid on it, the chain
            // ends and the destructible is judged by its own drops.
            if (next.GetComponent<Gibber>() != null && next.GetComponent<Destructible>() == null
                && next.GetComponent<MineRock5>() == null && next.GetComponent<MineRock>() == null)
                return dropping; // Gibber, and nothing a road would meet after it
            return BreaksDown(next, allowed, depth + 1);
        }

        private static bool DropsOnly(DropTable table, string[] allowed)
        {
            // An empty or missing table is never "only" the allowed drops, so a thing that drops
            // nothing fails every DropsOnly test.
            if (table == null || table.m_drops == null || table.m_drops.Count == 0)
                return false;
            foreach (var drop in table.m_drops)
            {
                // Drops are matched by exact item name. An entry with no item fails the match.
                if (drop.m_item == null || System.Array.IndexOf(allowed, drop.m_item.name) < 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Top of the object's extents above its pivot, so a stone one rock
        /// tall reads low and a pine reads tall, whatever the scale says.
        /// </summary>
        private static float Tall(GameObject go)
        {
            // Trigger and disabled colliders are skipped. Renderers count even when disabled, so a
            // hidden mesh can still raise the height.
            var top = float.MinValue;
            foreach (var collider in go.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                top = Mathf.Max(top, collider.bounds.max.y);
            }
            foreach (var renderer in go.GetComponentsInChildren<Renderer>())
            {
                if (renderer == null) continue;
                top = Mathf.Max(top, renderer.bounds.max.y);
            }
            if (top == float.MinValue) // nothing with extents
                return 0f;
            // The height is measured from the pivot and clamped at 0. Example: a collider top at y
            // 12.5 with the pivot at y 10 reads 2.5.
            return Mathf.Max(0f, top - go.transform.position.y);
        }

        /// <summary>
        /// Distance from the road line to the nearest of the thing's collider
        /// boxes, or to its pivot when it has none.
        /// </summary>
        private static float Footprint(GameObject go, RoadLine line, float reach)
        {
            // When a box has no segments nearby, Nearest gives float.MaxValue, which keeps the
            // thing out of the way.
            var crossing = float.MaxValue;
            var seen = false;
            foreach (var collider in go.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                seen = true;
                var b = collider.bounds;
                crossing = Mathf.Min(crossing,
                    Nearest(line, b.min.x, b.min.z, b.max.x, b.max.z, reach));
            }
            // The pivot is used only when no enabled, solid collider exists.
            if (seen)
                return crossing;
            var at = go.transform.position;
            return Nearest(line, at.x, at.z, at.x, at.z, reach);
        }

        private static float Nearest(RoadLine line, float minX, float minZ,
            float maxX, float maxZ, float reach)
        {
            // A single-point line has no segments, so it is measured directly.
            if (line.Count == 1) // a single stake: measure to it
                return line.DistanceToBox(minX, minZ, maxX, maxZ);
            // Near is one shared list that this call overwrites. Its contents are valid only until
            // the next Nearest call.
            line.SegmentsNear(minX, minZ, maxX, maxZ, reach, Near);
            return Near.Count > 0
                ? line.DistanceToBox(minX, minZ, maxX, maxZ, Near)
                : float.MaxValue;
        }

        /// <summary>
        /// Whether any of the thing's colliders meets any of the places.
        /// </summary>
        private static bool UnderAny(GameObject go, List<Place> places)
        {
            // As soon as one solid collider is seen, the pivot fallback no longer applies, even if
            // no collider meets a place.
            var met = false;
            foreach (var collider in go.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                met = true;
                if (MeetsAny(collider.bounds, places)) return true;
            }
            // A colliderless object is judged on its pivot.
            return !met && MeetsAny(new Bounds(go.transform.position, Vector3.zero), places);
        }

        private static bool MeetsAny(Bounds box, List<Place> places)
        {
            foreach (var place in places)
            {
                // Level first, then the reach, then the unturned footing.
                if (box.max.y < place.Low || box.min.y > place.High) continue;
                if (box.max.x < place.At.x - place.Reach || box.min.x > place.At.x + place.Reach ||
                    box.max.z < place.At.z - place.Reach || box.min.z > place.At.z + place.Reach) continue;
                var minX = float.MaxValue; var maxX = float.MinValue;
                var minZ = float.MaxValue; var maxZ = float.MinValue;
                // The four corners of the box are turned into the place's frame, and their bounds
                // are taken. This box can only be larger than the true turned shape, so the test
                // may flag a near miss but never misses a real overlap.
                for (var corner = 0; corner < 4; corner++)
                {
                    var x = (corner & 1) == 0 ? box.min.x : box.max.x;
                    var z = (corner & 2) == 0 ? box.min.z : box.max.z;
                    var v = place.Unturn * new Vector3(x - place.At.x, 0f, z - place.At.z);
                    minX = Mathf.Min(minX, v.x);
                    maxX = Mathf.Max(maxX, v.x);
                    minZ = Mathf.Min(minZ, v.z);
                    maxZ = Mathf.Max(maxZ, v.z);
                }
                if (maxX < place.MinX || minX > place.MaxX ||
                    maxZ < place.MinZ || minZ > place.MaxZ) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Things that are not ours to take at all: the world's bookkeeping,
        /// the players, the valkyrie, location proxies, the dungeon's rooms,
        /// the vegvisirs, and anything under the start temple or the boss
        /// stones.
        /// </summary>
        private static bool Spared(GameObject go)
        {
            // Any of these components on the object or a parent spares it.
            if (go.GetComponentInParent<Game>() != null
                || go.GetComponentInParent<Player>() != null)
                return true;
            if (go.GetComponentInParent<Valkyrie>() != null
                || go.GetComponentInParent<LocationProxy>() != null)
                return true;
            if (go.GetComponentInParent<Room>() != null
                || go.GetComponentInParent<DungeonGenerator>() != null)
                return true;
            if (go.GetComponentInParent<Vegvisir>() != null)
                return true;

            // The temple and the boss stones are known by name, so the whole
            // path of names up the hierarchy is checked.
            var path = new System.Text.StringBuilder(go.name);
            // The path is built root first, as "Root/Child/go". The names are matched anywhere in
            // it, so any ancestor named StartTemple or BossStone spares everything beneath it.
            for (var parent = go.transform.parent; parent != null; parent = parent.parent)
                path.Insert(0, parent.name + "/");
            var location = path.ToString();
            return location.Contains("StartTemple") || location.Contains("BossStone");
        }

        /// <summary>
        /// Adds a blocker for a thing standing inside the window, as wide as
        /// its flat radius but no less than the given least, and counts its
        /// kind.
        /// </summary>
        private static void Note(List<RoadBends.Blocker> blockers, Dictionary<string, int> found,
            GameObject go, float least, string kind,
            float minX, float minZ, float maxX, float maxZ)
        {
            var at = go.transform.position;
            // Pivots outside the window are not counted at all, even if their extent would reach
            // in.
            if (at.x < minX || at.x > maxX || at.z < minZ || at.z > maxZ) return;
            var reach = Mathf.Max(least, FlatRadius(go));
            // A thing with no solid colliders and no least room adds no blocker.
            if (reach <= 0f) return;
            blockers.Add(new RoadBends.Blocker(at.x, at.z, reach));
            Tally(found, kind);
        }

        private static float FlatRadius(GameObject go)
        {
            var at = go.transform.position;
            var radius = 0f;
            foreach (var collider in go.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                var bounds = collider.bounds;
                // The radius reaches from the pivot to the farthest corner of the box. Example:
                // bounds X 1..4 with the pivot at 2, and Z 0..2 with the pivot at 0, give x = 2
                // and z = 2, so the radius is about 2.83.
                var x = Mathf.Max(Mathf.Abs(bounds.max.x - at.x), Mathf.Abs(at.x - bounds.min.x));
                var z = Mathf.Max(Mathf.Abs(bounds.max.z - at.z), Mathf.Abs(at.z - bounds.min.z));
                radius = Mathf.Max(radius, Mathf.Sqrt(x * x + z * z));
            }
            return radius;
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        private static void Tally(Dictionary<string, int> counts, string key)
        {
            counts.TryGetValue(key, out var n);
            counts[key] = n + 1;
        }

        /// <summary>
        /// The counts as one line: "nothing" when empty, otherwise each key,
        /// with " xN" when counted more than once, most counted first.
        /// </summary>
        internal static string Listing(Dictionary<string, int> counts)
        {
            // Example: Beech 3 and Rock 1 list as "Beech x3, Rock". Keys with equal counts keep no
            // fixed order.
            return counts.Count == 0
                ? "nothing"
                : string.Join(", ", counts.OrderByDescending(pair => pair.Value)
                    .Select(pair => pair.Value <= 1
                        ? pair.Key
                        : pair.Key + " x" + pair.Value));
        }


        private sealed class Run
        {
            internal readonly bool Full;
            private readonly System.Func<GameObject, bool> _inTheWay;
            private readonly string _berries;
            private readonly float _minX;
            private readonly float _minZ;
            private readonly float _maxX;
            private readonly float _maxZ;
            internal readonly List<ZNetView> Doomed = new List<ZNetView>();
            internal readonly Dictionary<string, int> Kept = new Dictionary<string, int>();
            /// <summary>
            /// Objects are keyed by net view, so a tree that also carries a Destructible or
            /// Pickable is judged only once.
            /// </summary>
            private readonly HashSet<ZNetView> _judged = new HashSet<ZNetView>();

            internal Run(System.Func<GameObject, bool> inTheWay, bool full, string berries,
                float minX, float minZ, float maxX, float maxZ)
            {
                _inTheWay = inTheWay;
                Full = full;
                _berries = berries;
                _minX = minX;
                _minZ = minZ;
                _maxX = maxX;
                _maxZ = maxZ;
            }

            /// <summary>
            /// Judges a thing once, by its net view, if it stands in the
            /// window and in the way: it is marked for removal, or kept with
            /// the reason it was refused.
            /// </summary>
            internal void Consider(Component thing, string refusal)
            {
                if (thing == null) return;
                var at = thing.transform.position;
                if (at.x < _minX || at.x > _maxX || at.z < _minZ || at.z > _maxZ) return;

                var net = thing.GetComponentInParent<ZNetView>();
                // Only components that sit on the same object as their net view are judged. A
                // component on a child is skipped, and so is the first call when the child's root
                // has already been judged.
                if (net == null || !net.IsValid() || _judged.Contains(net)
                    || net.gameObject != thing.gameObject) return;

                var go = net.gameObject;
                if (!_inTheWay(go)) return;

                // An object is marked judged only after it proves to be in the way. One that is
                // out of the way stays open for later calls.
                _judged.Add(net);
                if (refusal == null)
                {
                    // The order sets which refusal is logged. Built comes first, then berries,
                    // then size, spared, and inside a location, and the first match wins.
                    if (go.GetComponentInParent<Piece>() != null) refusal = "built";
                    else if (IsBerryBush(go)) refusal = _berries;
                    else if (!Full && !IsUndergrowth(go, out var spans))
                        refusal = "not undergrowth, " + spans.ToString("0",
                            System.Globalization.CultureInfo.InvariantCulture) + " m";
                    else if (Spared(go)) refusal = "the game's own";
                    else if (Location.IsInsideLocation(go.transform.position, 0f)
                        && !IsWood(go)) refusal = "inside a location";
                }
                if (refusal == null)
                {
                    Doomed.Add(net);
                    return;
                }

                Tally(Kept, Utils.GetPrefabName(go) + " (" + refusal + ")");
            }
        }
    }
}
