/*
 * Builds a ring-shaped palisade that the player carries as a projection, and optionally levels the
 * ground under it. FenceRing's geometry becomes a flat list of Part entries: stakes, then walkway
 * floors, roof posts and roof panels. That list goes to Builder.Hold together with a Work object
 * that Builder calls when the ring is placed. While the ring is held, Redraw re-runs Judge when
 * the ring moves or time passes; Judge reads ground heights, sets each part's height and skip
 * flag, and tints parts that miss the level red. At the click, Work.Refusal checks wards and
 * loaded terrain, then Work.Run clears the line, lays the ground and judges again against the
 * level actually laid. Static state (_held, the option flags, _told) ties the menu toggles, the
 * tab text and the live projection together, and any change to it alters KeyNow so that Redraw
 * rebuilds the ring through Put.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Briledex.Core;
using Briledex.Core.Net;
using Briledex.Core.Placement;
using Briledex.Core.Terrain;
using Briledex.Core.Ui;
using Briledex.Players.Terrain;
using UnityEngine;

namespace Briledex.Players.Building
{
    /// <summary>A palisade ring round the player himself: real stakes, with an optional
    /// walkway and a roof on posts along each side, and the ground under the line
    /// optionally levelled.</summary>
    internal static class Fence
    {
        /// <summary>
        /// Menu field whose text RadiusOf parses when no radius was pinned through StartAround; a
        /// null entry or empty text falls back to the default radius.
        /// </summary>
        internal static MenuTabs.Entry Radius;
        /// <summary>
        /// Contains both decimal separators because RadiusOf turns ',' into '.' before parsing, so
        /// "12,5" and "12.5" read the same.
        /// </summary>
        internal const string Digits = "0123456789.,";

        /// <summary>
        /// The default applies when the field is empty or unparsable; every radius, typed or passed
        /// to StartAround, is clamped to the min/max range.
        /// </summary>
        private const float DefaultRadius = 20f;
        private const float MinRadius = 4f;
        private const float MaxRadius = 64f;

        /// <summary>
        /// Prefabs are looked up through ZNetScene. A missing stake prefab stops Put outright,
        /// while a missing floor, roof or post prefab only turns the walkway or roof off for that
        /// ring.
        /// </summary>
        private const string StakePrefab = "stake_wall";
        private const string FloorPrefab = "wood_floor";
        private const string RoofPrefab = "wood_roof";
        private const string PostPrefab = "wood_pole2";
        /// <summary>
        /// Each roof post place gets one pole per entry, stacked at these heights above the side's
        /// set height. PartsOf adds PostRises.Length parts per place and Judge indexes them the
        /// same way.
        /// </summary>
        private static readonly float[] PostRises = { 1f, 3f, 5f };

        /// <summary>
        /// Stakes are set this far below their lowest sole. OffTheLevel adds it back, and walkway
        /// and roof boxes start from the lowest stake plus this.
        /// </summary>
        private const float Sink = 0.3f;

        /// <summary>
        /// Height of the walkway floor above the side's set height, the set height being the lowest
        /// stake's pivot.
        /// </summary>
        private const float WalkwayRise = 2f;
        private const float WalkwayInset = 1f;
        /// <summary>
        /// The two roof panels of one place sit at these heights above the side's set height, the
        /// inner one low and the outer one high.
        /// </summary>
        private const float RoofLowRise = 5f;
        private const float RoofHighRise = 6f;
        private const float RoofReach = 1f;

        /// <summary>
        /// Half-width cleared along the line by Clearing.Along; the wider value applies when a
        /// walkway or roof reaches in or out from the stakes.
        /// </summary>
        private const float StakeClear = 1.2f;
        private const float SectionClear = 2.5f;

        /// <summary>
        /// Width of the levelled strip, to which RoadLevel.BlendFor adds a blend; Work.Band picks
        /// the wider one when sections are built.
        /// </summary>
        private const float StakeBand = 1.5f;
        private const float SectionBand = 3f;

        /// <summary>
        /// Moved is the horizontal drift, in metres, that triggers a re-judge in Redraw; Now also
        /// uses it as the offset below which the level counts as the middle's own ground. OffLevel
        /// is the tolerance OffTheLevel allows.
        /// </summary>
        private const float Moved = 0.25f;
        private const float OffLevel = 0.1f;

        /// <summary>
        /// Option flags kept between rings. Put copies them into Held, so a ring already in hand
        /// keeps its own copy until KeyNow changes and Redraw rebuilds it.
        /// </summary>
        private static bool _walkway;
        private static bool _roof;
        private static bool _level;
        /// <summary>
        /// Cached layer mask for the "piece" layer, filled on first use by PieceMask.
        /// </summary>
        private static int _pieceMask;

        /// <summary>What shows in the fence tab's hint.</summary>
        internal static string About()
        {
            // Hint text for the tab; the radius limits are spliced in from the constants so the
            // text follows any change to them.
            string about = "Частокол кольцом вокруг тебя: радиус — до линии кольев, от " + MinRadius + " до " + MaxRadius + " м\n"
                         + "Колья встают по земле; где глубокая вода, чужая постройка или строить нельзя — место пропускается\n"
                         + "«Обнести забором» даёт кольцо в руки: ЛКМ — построить, Esc — убрать, P — закрепить, стрелки — сдвинуть";
            // The levelling paragraph shows only when levelling is both switched on and allowed,
            // the same test Leveled makes.
            if (Leveled())
                about += "\nВыравнивание кладёт землю под линией в один уровень — по земле в середине кольца. "
                       + "Игра даёт сдвинуть землю не дальше " + 8 + " м от той, что дал мир: "
                       + "где не дотянется, колья встанут ниже или выше — в руках они красные";
            about += "\nНа линии уберётся подлесок" + (ClearsAll() ? ", деревья и камни снесутся" : "");
            // Mentions resource cost only when the rules make builds cost, and nearby chests only
            // when chests may also be drawn from.
            if (Rules.PaysForBuilds)
                about += "\nСтроится за ресурсы из сумки" + (Rules.PlayersChests ? " и сундуков рядом" : "");
            return about;
        }

        /// <summary>What the build page shows about the ring in hand.</summary>
        internal static string Now()
        {
            // Reads _held once into a local so a Put running meanwhile cannot swap the ring
            // between the checks below.
            Held held = _held;
            // Returns nothing when no ring exists or another projection is in hand, for example
            // after the ring was placed or dropped.
            if (held == null || held.Hand == null || Projection.Current != held.Hand)
                return "";
            // Judge counts Skipped only in its stake loop, so this is the number of stakes that
            // will actually stand; floors and roof parts are not included.
            int posts = held.Ring.Stakes.Count - held.Skipped;
            string text = "Кольцо в руках: " + posts + " " + Words.Plural(posts, "кол", "кола", "кольев")
                        + (held.Skipped > 0 ? ", мест без кола — " + held.Skipped : "")
                        + (held.Roofless > 0 ? ", сторон без крыши — " + held.Roofless : "");
            if (!held.Level)
                return text;
            // Target stays null while ReadWorld cannot read the centre or any whole stake, meaning
            // the zone has not loaded.
            if (!held.Target.HasValue)
                return text + "\nЗемля под кольцом ещё прогружается — уровень не посчитан";
            text += "\nПерепад земли под линией — " + Metres(held.Spread);
            // Example: Target 31.2 and Middle 30.0 give offset 1.2, which is at least Moved, so
            // the text reads 1.2 m above the middle's ground. An offset of 0.1 instead reads as
            // the middle's ground itself.
            float offset = held.Target.Value - held.Middle;
            string where = Mathf.Abs(offset) < Moved
                ? "по земле в середине кольца"
                : "на " + Metres(Mathf.Abs(offset)) + (offset < 0f ? " ниже" : " выше")
                  + " земли в середине кольца — так по нему встаёт больше кольев";
            // Uneven comes from the last Judge; it counts stakes whose footing misses Target by
            // more than OffLevel.
            if (held.Uneven != 0)
                return text + ": в один уровень не ляжет. Кольев не по уровню — " + held.Uneven + " из " + posts
                     + ", в руках они красные: землю игра даёт сдвинуть не дальше " + 8 + " м от той, что дал мир\nУровень — " + where;
            return text + ": ляжет в один уровень, " + where;
        }

        private static string Metres(float metres)
        {
            // At most one decimal, with the invariant culture: 2.5f becomes "2.5 м" and 3f becomes
            // "3 м".
            return metres.ToString("0.#", CultureInfo.InvariantCulture) + " м";
        }

        internal static string WalkwayCaption() { return "Помост: " + (_walkway ? "вкл" : "выкл"); }
        internal static string RoofCaption() { return "Крыша: " + (_roof ? "вкл" : "выкл"); }
        internal static string LevelCaption()
        {
            // While levelling is not allowed, the caption says so and hides the _level flag, which
            // is kept as it was.
            if (!Levelling.Allowed) return "Выравнивание: только админу";
            return "Выравнивание: " + (_level ? "вкл" : "выкл");
        }

        /// <summary>
        /// A toggle only flips the flag and refreshes the menu. A ring in hand picks up the change
        /// on its next Redraw, because KeyNow then differs from Held.Key.
        /// </summary>
        internal static void ToggleWalkway()
        {
            _walkway = !_walkway;
            Notice.Say(_walkway ? "Вдоль каждой стороны — помост" : "Без помоста");
            MenuTabs.Refresh();
        }

        internal static void ToggleRoof()
        {
            _roof = !_roof;
            Notice.Say(_roof ? "Над каждой стороной — крыша на столбах" : "Без крыши");
            MenuTabs.Refresh();
        }

        internal static void ToggleLevel()
        {
            // When levelling is not allowed, the flag is left untouched and the player is only
            // told.
            if (!Levelling.Allowed)
            {
                Notice.Say("Ровнять землю игрокам нельзя — так решил админ");
                return;
            }
            _level = !_level;
            Notice.Say(_level ? "Землю под линией выровняет по земле в середине кольца" : "Забор встанет на землю как есть");
            MenuTabs.Refresh();
        }

        /// <summary>
        /// Ring at the player's feet, reading its radius from the tab field.
        /// </summary>
        internal static void Start() { Start(false); }

        /// <summary>A ring pinned at a given centre with the given radius and options,
        /// as another tab asks for it.</summary>
        internal static bool StartAround(Vector3 centre, float radius, bool walkway, bool roof, bool level, string label)
        {
            // Returns false, so the asking tab knows nothing was put in hand.
            if (Player.m_localPlayer == null || ZNetScene.instance == null)
            {
                Notice.Say("Сначала зайди в мир");
                return false;
            }
            // The pinned radius overrides the tab field in RadiusOf until Start clears it; for
            // example 100 becomes 64 and 2 becomes 4.
            _told = Mathf.Clamp(radius, MinRadius, MaxRadius);
            _walkway = walkway;
            _roof = roof;
            _level = level;
            // Resets the once-per-ring warning and the runes mode before building the new ring.
            _toldUneven = false;
            _forRunes = false;

            // A pinned point has to have a height the parts can sit at, whoever asked.
            if (ZoneSystem.instance != null)
                centre.y = ZoneSystem.instance.GetGroundHeight(centre);
            // Put receives the centre as a pin, so Setup fixes the projection there instead of
            // following the player.
            Put(centre);
            // Put can stop early when there is no stake prefab, and Builder may not make this ring
            // the current projection; either way the caller gets false.
            if (_held == null || Projection.Current != _held.Hand)
                return false;
            // An uneven ring gets the red-stake warning instead of the confirmation; the
            // confirmation prints the radius with a comma as its decimal mark.
            if (_held.Uneven > 0)
                TellUneven(_held);
            else
                Notice.Say("Забор " + label + ": кольцо " + _told.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',')
                            + " м закреплено" + (_level ? ", земля под ним выровняется" : "")
                            + "\nЗакрой инвентарь — ЛКМ построит, Esc уберёт, стрелки сдвинут");
            MenuTabs.Refresh();
            return true;
        }

        /// <summary>
        /// Same as Start, but the flag is passed through to Builder.Hold.
        /// </summary>
        internal static void StartForRunes() { Start(true); }

        private static void Start(bool forRunes)
        {
            if (Player.m_localPlayer == null || ZNetScene.instance == null)
            {
                Notice.Say("Сначала зайди в мир");
                return;
            }
            // Zeroing _told makes RadiusOf read the tab field again, and Put(null) leaves the ring
            // free to follow the player's feet.
            _toldUneven = false;
            _forRunes = forRunes;
            _told = 0f;
            Put(null);

            if (_held == null || Projection.Current != _held.Hand)
                return;
            if (_held.Uneven > 0)
            {
                TellUneven(_held);
                return;
            }
            // Counts every part that is not skipped, including floors, posts and roof panels,
            // unlike Now, which counts stakes only.
            int posts = 0;
            foreach (Part part in _held.Parts)
                if (!part.Skip) posts++;
            Notice.Say("Кольцо в руках: " + Words.Pieces(posts)
                        + "\nЛКМ — построить, Esc — убрать, P — закрепить, стрелки — сдвинуть");
        }

        /// <summary>
        /// The level that actually applies: chosen by the player and currently allowed, so revoking
        /// the permission also changes KeyNow.
        /// </summary>
        private static bool Leveled()
        {
            return _level && Levelling.Allowed;
        }

        /// <summary>
        /// Admins, or everyone when the rules allow it, also fell trees and break rocks on the
        /// line; otherwise only undergrowth is cleared.
        /// </summary>
        private static bool ClearsAll()
        {
            return Access.IsAdmin || Rules.PlayersClear;
        }

        /// <summary>The ring's radius as last set, falling back to the field in
        /// its own tab. 20 m when there is neither.</summary>
        private static float RadiusOf()
        {
            // A radius pinned by StartAround wins over the field.
            if (_told > 0f)
                return _told;
            // Example: " 12,5 " becomes "12.5" and parses to 12.5; "abc" falls to 20 and "2"
            // clamps to 4.
            string text = (Radius?.Text ?? "").Trim().Replace(',', '.');
            float value;
            if (text.Length > 0 &&
                float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return Mathf.Clamp(value, MinRadius, MaxRadius);
            return DefaultRadius;
        }

        /// <summary>
        /// Fingerprint of every input that shapes the parts. For example, radius 20 with walkway
        /// and level gives "20.00|wl". Redraw compares it with Held.Key to decide when to rebuild.
        /// </summary>
        private static string KeyNow()
        {
            return RadiusOf().ToString("F2", CultureInfo.InvariantCulture) + (_walkway ? "|w" : "|")
                 + (_roof ? "r" : "") + (Leveled() ? "l" : "");
        }

        /// <summary>
        /// Everything about one ring in hand. Parts, Ghosts and Off run in parallel by index, and
        /// FloorsAt, PostsAt and RoofsAt mark where each group of parts starts.
        /// </summary>
        private sealed class Held
        {
            internal FenceRing Ring;
            internal bool Walkway;
            internal bool Roof;
            internal bool Level;
            /// <summary>
            /// Height of the stake prefab's pivot above its base, added to every set height so the
            /// base lands on the computed footing.
            /// </summary>
            internal float StakeLift;
            internal List<Part> Parts;
            internal List<GameObject> Ghosts;
            /// <summary>
            /// Ghosts currently tinted red, so Judge calls the tint only when a ghost's state
            /// changes.
            /// </summary>
            internal readonly HashSet<GameObject> Red = new HashSet<GameObject>();
            /// <summary>
            /// Start indices of the floor, post and roof groups in Parts, filled by PartsOf as each
            /// group is appended.
            /// </summary>
            internal int FloorsAt;
            internal int PostsAt;
            internal int RoofsAt;
            internal string Key;
            /// <summary>
            /// Where and when Judge last ran; Redraw uses both to throttle re-judging.
            /// </summary>
            internal Vector3 JudgedAt;
            /// <summary>
            /// Stakes with no place to stand, and sides whose roof cannot go up, both recounted on
            /// every Judge.
            /// </summary>
            internal int Skipped;
            internal int Roofless;
            /// <summary>
            /// The projection Builder made for this ring, set in Setup; Now and the Start methods
            /// compare it with Projection.Current.
            /// </summary>
            internal Projection Hand;
            /// <summary>Terrain height under every sole under a stake, filled with the
            /// ring — <c>Stakes.Count * StakeFeet.Length</c>.</summary>
            internal float[] World;
            /// <summary>Whether the ground under each stake could be read at all.</summary>
            internal bool[] Read;
            /// <summary>The level the ring aims for, null while there is none.</summary>
            internal float? Target;
            /// <summary>The level the ground was laid to at the click, null when none was laid.</summary>
            internal float? Laid;
            /// <summary>
            /// Middle is the ground height at the ring centre. Spread is the highest minus the
            /// lowest raw ground over all soles ReadWorld read.
            /// </summary>
            internal float Middle;
            internal float Spread;
            /// <summary>Stakes that will not stand on the level — drawn red.</summary>
            internal int Uneven;
            /// <summary>Which parts stand off the level.</summary>
            internal bool[] Off;
            /// <summary>
            /// Starts at float.MinValue, so on the first Redraw the wait is huge and a Judge runs
            /// at once.
            /// </summary>
            internal float JudgedTime = float.MinValue;
        }

        private static Held _held;
        /// <summary>
        /// Makes TellUneven speak only once per Start or StartAround.
        /// </summary>
        private static bool _toldUneven;
        private static bool _forRunes;
        private static float _told;
        /// <summary>
        /// Reused buffer of each fully read stake's lowest sole for FenceRing.BestLevel; it is
        /// cleared at the start of every ReadWorld.
        /// </summary>
        private static readonly List<float> Lows = new List<float>();
        /// <summary>
        /// Three soles per stake, at -0.9, 0 and 0.9 m along the wall. The middle sole decides the
        /// deep-water check and the lowest decides the footing.
        /// </summary>
        private static readonly float[] StakeFeet = { -0.9f, 0f, 0.9f };

        private static int PieceMask
        {
            // Looked up lazily; a result of 0 is not cached, so the lookup repeats until the layer
            // exists.
            get { return _pieceMask == 0 ? _pieceMask = LayerMask.GetMask("piece") : _pieceMask; }
        }

        /// <summary>
        /// Builder's hooks for placement: Refusal is asked before building, and Run is a coroutine
        /// that clears and levels while the pieces go down.
        /// </summary>
        private sealed class Work : Builder.IPrepare
        {
            private readonly Held _held;
            private string _note = "";

            internal Work(Held held) { _held = held; }

            /// <summary>
            /// Reads the permission again at click time, so a permission revoked while the ring is
            /// held stops the levelling.
            /// </summary>
            public bool Levels { get { return _held.Level && Levelling.Allowed; } }

            public string Note { get { return _note; } }

            private float Band
            {
                // Bare stakes use the narrow band, and any walkway or roof uses the wide one.
                get { return !_held.Walkway && !_held.Roof ? StakeBand : SectionBand; }
            }

            /// <summary>
            /// Null means go ahead. Without levelling nothing is checked. Otherwise foreign wards
            /// are checked first, skipped for admins, and then whether terrain is available along
            /// the whole widened line.
            /// </summary>
            public string Refusal(Projection hand)
            {
                if (!Levels)
                    return null;
                RoadLine line = LineOf(_held.Ring, hand.Root.position);
                // The same width Run uses for fetching terrain, so a ring that passes here gets
                // the same check at build time.
                float band = Band + RoadLevel.BlendFor(Band);
                if (!Access.IsAdmin && !Roads.WardsAllow(line, band))
                    return "Земля под забором задевает чужой оберег";
                bool whole;
                // No list with whole false means the zone is still loading; no list with whole
                // true means the line runs past loaded ground.
                if (Ground.CompilersAlong(line, band, false, out whole) != null)
                    return null;
                if (!whole)
                    return "Земля там ещё прогружается — подожди пару секунд и нажми снова";
                return "Забор выходит за прогруженную землю — подойди ближе или уменьши радиус";
            }

            /// <summary>
            /// Runs as a coroutine beside Builder's placement. The ground callback receives the
            /// undo step of the levelled ground, and _note collects the summary read through Note.
            /// </summary>
            public IEnumerator Run(Projection hand, IList<Part> parts, Action<GroundUndo.Step> ground)
            {
                Vector3 root = hand.Root.position;
                RoadLine line = LineOf(_held.Ring, root);
                bool sections = _held.Walkway || _held.Roof;
                // Clearing runs first, whether or not levelling follows.
                int cleared = Clearing.Along(line, sections ? SectionClear : StakeClear,
                    ClearsAll(), Access.IsAdmin, "Fence clearing");
                int shortOf = 0;
                bool levelled = false;
                bool unlevelled = false;
                float height = 0f;
                // Laid is reset so a failed or skipped levelling makes the final Judge compare
                // against no level at all.
                _held.Laid = null;
                if (Levels)
                {
                    float blend = RoadLevel.BlendFor(Band);
                    bool whole;
                    List<TerrainComp> comps = Ground.CompilersAlong(line, Band + blend, true, out whole);
                    // The level is recomputed at the click position with ReadWorld rather than
                    // reusing Target, so it matches where the ring actually landed.
                    if (comps != null && comps.Count > 0 && ReadWorld(_held, root, out height))
                    {
                        // Laid is set only after Level succeeds; the final Judge measures stakes
                        // against it.
                        ground(Level(line, comps, root, height, blend, out shortOf));
                        levelled = true;
                        _held.Laid = height;
                    }
                    else
                        unlevelled = true;
                }
                // Waits two frames so the stakes exist before the post-build Judge looks at them.
                yield return null; // the stakes come a moment later, then the level counts them
                yield return null;
                if (hand.Root != null)
                    Judge(_held, hand.Root.position, false, false);

                // Parts summary for the player; items with a zero count are left out, and an empty
                // list gives an empty note.
                List<string> bits = new List<string>();
                if (cleared > 0) bits.Add("снесено на линии: " + cleared);
                if (_held.Skipped > 0) bits.Add("мест без кола: " + _held.Skipped);
                if (_held.Roofless > 0) bits.Add("сторон без крыши: " + _held.Roofless);
                if (_held.Uneven > 0) bits.Add("кольев не по уровню: " + _held.Uneven + " — землю под ними не сдвинуть дальше " + 8 + " м");
                if (unlevelled) bits.Add("землю выровнять не вышло");
                _note = string.Join(", ", bits.ToArray());
                // One log line with the ring's shape, the levelling result, clearing and skip
                // counts, and the world position.
                Plugin.Log.LogInfo("Fence r=" + _held.Ring.Radius.ToString("0.#", CultureInfo.InvariantCulture) + ": sides "
                           + _held.Ring.Sides + " of " + _held.Ring.PerSide + " stakes " + _held.Ring.Spacing.ToString("0.00", CultureInfo.InvariantCulture)
                           + " m apart" + (_held.Walkway ? ", walkway" : "") + (_held.Roof ? ", roof" : "")
                           + (levelled
                               ? ", levelled to " + height.ToString("0.0", CultureInfo.InvariantCulture) + " — the middle's ground "
                                 + _held.Middle.ToString("0.0", CultureInfo.InvariantCulture) + ", the ground under the line "
                                 + _held.Spread.ToString("0.0", CultureInfo.InvariantCulture) + " m from lowest to highest — "
                                 + shortOf + " vertices held by the 8 m, " + _held.Uneven + " stakes off the level"
                               : (unlevelled ? ", not levelled: the ground would not" : ""))
                           + ", cleared " + cleared + (ClearsAll() ? "" : " (undergrowth only)")
                           + ", " + _held.Skipped + " places without room, " + _held.Roofless + " sides without a roof, at " + root.ToString("F1") + ".");
            }

            /// <summary>The ground under the line, <c>RoadLevel.Along</c> with the
            /// level already agreed.</summary>
            private GroundUndo.Step Level(RoadLine line, List<TerrainComp> comps, Vector3 root, float height, float blend, out int shortOf)
            {
                // Every point of the line gets the same target height, so RoadLevel.Along flattens
                // the strip to one level instead of following a slope.
                float[] heights = new float[line.Count];
                for (int index = 0; index < heights.Length; index++)
                    heights[index] = height;
                shortOf = 0;
                // One Before per compiler, including null ones, so the had list lines up with
                // comps by index in the second loop.
                List<Pad.Before> had = new List<Pad.Before>(comps.Count);
                List<int> found = new List<int>();
                Heightmap heightmap = null;
                for (int index = 0; index < comps.Count; index++)
                {
                    had.Add(new Pad.Before());
                    TerrainComp comp = comps[index];
                    if (comp == null)
                        continue;
                    Pad.Zone zone = Ground.Heights(comp, out heightmap);
                    if (zone == null)
                        continue;
                    Vector3 centre = heightmap.transform.position;
                    // Half the zone's side in world units. For example, Size 65 with Scale 1 gives
                    // half = 32, so the square spans the zone centre ±32.
                    float half = (zone.Size - 1) * 0.5f * zone.Scale;
                    // Collects only the line segments within band plus blend of this zone's
                    // square, reusing the found list.
                    line.SegmentsNear(centre.x - half, centre.z - half, centre.x + half, centre.z + half, Band + blend, found);
                    // Adds the vertices this zone could not move all the way to the target.
                    shortOf += RoadLevel.Along(zone, centre.x, centre.y, centre.z, line, found, heights, Band, blend, had[index]);
                }
                // Radius around the root that covers the whole ring plus its band and blend; it
                // bounds the undo step, the note and the refresh.
                float reach = _held.Ring.Radius + Band + blend;
                GroundUndo.Step undo = new GroundUndo.Step(Label(_held), root, reach);
                for (int index = 0; index < comps.Count; index++)
                {
                    // Zones that recorded no changed vertices are neither saved nor added to the
                    // undo step.
                    if (comps[index] == null || had[index].Count == 0)
                        continue;
                    Ground.Note(comps[index], root, reach);
                    Ground.Save(comps[index]);
                    undo.Add(Ground.ZoneOf(comps[index]), had[index]);
                }
                // The refresh reaches 2 m beyond the changed area.
                Ground.Refresh(root, reach + 2f);
                // The step is pushed onto GroundUndo and also returned, so Builder's ground
                // callback holds the same step.
                GroundUndo.Push(undo);
                return undo;
            }
        }

        /// <summary>
        /// Name for the projection and the undo step, for example "забор 20 м".
        /// </summary>
        private static string Label(Held held)
        {
            return "забор " + held.Ring.Radius.ToString("0.#", CultureInfo.InvariantCulture) + " м";
        }

        /// <summary>
        /// Replaces _held with a fresh ring. The old ring's Redraw delegate then fails its
        /// ReferenceEquals check and does nothing.
        /// </summary>
        private static void Put(Vector3? pinnedAt)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject stake = scene != null ? scene.GetPrefab(StakePrefab) : null;
            if (stake == null)
            {
                Notice.Say("В этой игре нет частокола");
                Plugin.Log.LogWarning("Fence: no prefab " + StakePrefab + " in this game.");
                return;
            }
            // Walkway and roof are dropped for this ring when their prefabs are absent; the roof
            // needs both the panel and post prefabs.
            Held held = new Held
            {
                Ring = FenceRing.Round(RadiusOf()),
                Walkway = _walkway && scene.GetPrefab(FloorPrefab) != null,
                Roof = _roof && scene.GetPrefab(RoofPrefab) != null && scene.GetPrefab(PostPrefab) != null,
                Level = Leveled(),
                StakeLift = Footing.PivotAboveBase(stake),
                Key = KeyNow(),
            };
            // World holds three entries per stake, one per sole, while Read has one per stake and
            // Off one per part.
            held.Parts = PartsOf(held);
            held.World = new float[held.Ring.Stakes.Count * StakeFeet.Length];
            held.Read = new bool[held.Ring.Stakes.Count];
            held.Off = new bool[held.Parts.Count];
            // Set before Builder.Hold so any Redraw for this ring passes the identity check.
            _held = held;
            // Judge walks Ghosts and Parts together by index, so it relies on the ghosts coming
            // back in the order of Parts.
            held.Ghosts = Builder.Hold(held.Parts, Label(held), 0f, 0f,
                delegate(Projection hand) { Setup(hand, held, pinnedAt); }, true, null, new Work(held), false, _forRunes);
            // Places and tints the ghosts at once, instead of waiting for the first Redraw.
            if (Projection.Current != null)
                Judge(held, Projection.Current.Root.position, true, true);
        }

        /// <summary>The hooks on the projection that holds this ring — where it is
        /// aimed, how it is placed and redrawn.</summary>
        private static void Setup(Projection hand, Held held, Vector3? pinnedAt)
        {
            // Wires the projection to this ring and keeps it in Held.Hand.
            held.Hand = hand;
            hand.Aim = AtFeet;
            hand.NoTurning = "Кольцо поворачивать незачем";
            hand.Resize = delegate { Notice.Say("Кольцо стоит на земле; радиус — в поле раздела «Забор»"); };
            // A click always lets go of the ring.
            Action<Projection, bool> place = hand.Place;
            // Wraps the original place call so keep is always false and a click never leaves a
            // copy in hand.
            hand.Place = delegate(Projection clicked, bool keep) { place(clicked, false); };
            hand.Redraw = delegate(Projection drawn) { Redraw(drawn, held); };
            // A pinned centre fixes the projection there, with yaw 0.
            if (pinnedAt.HasValue)
                hand.PinAt(pinnedAt.Value, 0f, true);
        }

        /// <summary>
        /// The ring is centred on the ground under the player and never turned.
        /// </summary>
        private static bool AtFeet(Player player, out Vector3 at, out float yaw)
        {
            at = player.transform.position;
            if (ZoneSystem.instance != null)
                at.y = ZoneSystem.instance.GetGroundHeight(at);
            yaw = 0f;
            return true;
        }

        /// <summary>
        /// Calls for older rings do nothing.
        /// </summary>
        private static void Redraw(Projection hand, Held held)
        {
            if (!ReferenceEquals(_held, held))
                return;
            // Any option or radius change rebuilds the ring, keeping the pin if there was one.
            if (KeyNow() != held.Key)
            {
                Put(hand.Pinned ? hand.PinnedAt : (Vector3?)null);
                return;
            }
            Vector3 root = hand.Root.position;
            float waited = Time.time - held.JudgedTime;
            // Example: on a ring with 200 parts, drifting 0.3 m re-judges after 0.1 s; with more
            // than 300 parts it waits 0.25 s. Standing still, a re-judge runs every second anyway,
            // so ground that loads in is picked up.
            if (Flat(root - held.JudgedAt) > Moved && waited > (held.Parts.Count > 300 ? Moved : 0.1f)
                || waited >= 1f)
            {
                Judge(held, root, true, true);
                TellUneven(held);
            }
        }

        /// <summary>
        /// Warns once per Start, and only when some stakes are uneven.
        /// </summary>
        private static void TellUneven(Held held)
        {
            if (_toldUneven || held.Uneven == 0)
                return;
            _toldUneven = true;
            Notice.Say("Красные колья встанут не по уровню: " + held.Uneven + " из " + (held.Ring.Stakes.Count - held.Skipped)
                        + "\nземлю игра даёт сдвинуть не дальше " + 8 + " м от той, что дал мир");
        }

        /// <summary>Every part of the ring in order: the stakes, then the walkway floors,
        /// then the roof posts, then the two roof panels per place.</summary>
        private static List<Part> PartsOf(Held held)
        {
            // Stake i sits at side × PerSide + post. Judge also addresses floors and roof panels
            // as side × PerSide + post and reads ring.Panels[post], so these groups assume Panels
            // has PerSide entries.
            FenceRing ring = held.Ring;
            List<Part> parts = new List<Part>();
            for (int side = 0; side < ring.Sides; side++)
                for (int post = 0; post < ring.PerSide; post++)
                {
                    FenceRing.Stake stake = ring.Stakes[side * ring.PerSide + post];
                    parts.Add(Piece(StakePrefab, stake.X, stake.Z, stake.Yaw));
                }
            held.FloorsAt = parts.Count;
            if (held.Walkway)
                for (int side = 0; side < ring.Sides; side++)
                    foreach (float along in ring.Panels)
                        parts.Add(OnSide(ring, side, FloorPrefab, along, -1f));
            held.PostsAt = parts.Count;
            if (held.Roof)
                for (int side = 0; side < ring.Sides; side++)
                    foreach (float along in ring.Posts)
                        for (int rise = 0; rise < PostRises.Length; rise++)
                            parts.Add(OnSide(ring, side, PostPrefab, along, 0f));
            held.RoofsAt = parts.Count;
            if (held.Roof)
                for (int side = 0; side < ring.Sides; side++)
                    foreach (float along in ring.Panels)
                    {
                        // Two panels per place, one metre outside and one metre inside the line,
                        // added in the order Judge sets them: low then high.
                        parts.Add(OnSide(ring, side, RoofPrefab, along, 1f));
                        parts.Add(OnSide(ring, side, RoofPrefab, along, -1f));
                    }
            return parts;
        }

        /// <summary>
        /// Offset from the ring centre, made of the side's centre, the distance along it and the
        /// outward shift. Example: outward (1,0), along (0,1), radius 20, along 2 and outward -1
        /// give (19, 2).
        /// </summary>
        private static Part OnSide(FenceRing ring, int side, string prefab, float along, float outward)
        {
            float outX, outZ;
            ring.Outward(side, out outX, out outZ);
            float alongX, alongZ;
            ring.Along(side, out alongX, out alongZ);
            float x = outX * ring.Radius + alongX * along + outX * outward;
            float z = outZ * ring.Radius + alongZ * along + outZ * outward;
            return Piece(prefab, x, z, ring.Stakes[side * ring.PerSide].Yaw);
        }

        /// <summary>
        /// Only yaw is set here; Judge fills in Y and Skip later.
        /// </summary>
        private static Part Piece(string prefab, float x, float z, float yaw)
        {
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            return new Part { Prefab = prefab, X = x, Z = z, Qx = rotation.x, Qy = rotation.y, Qz = rotation.z, Qw = rotation.w };
        }

        /// <summary>Where each stake stands, where each built part goes, and which of
        /// them stand off the level.</summary>
        private static void Judge(Held held, Vector3 root, bool future, bool show)
        {
            if (ZoneSystem.instance == null)
                return;
            held.JudgedAt = root;
            held.JudgedTime = Time.time;
            held.Skipped = 0;
            held.Roofless = 0;
            held.Uneven = 0;

            FenceRing ring = held.Ring;
            bool built = held.Walkway || held.Roof;
            float? level = null;

            float servedLevel;
            if (future && held.Level && ReadWorld(held, root, out servedLevel))
                level = servedLevel;
            if (future)
                held.Target = level;
            // The level parts are judged against: the fresh one while the ring is held, the laid
            // one after the build.
            float? floor = future ? level : held.Laid;

            // Per-side scratch arrays, reused for each side.
            float[] plant = new float[ring.PerSide];
            bool[] stands = new bool[ring.PerSide];
            for (int s = 0; s < ring.Sides; s++)
            {
                float outX, outZ;
                ring.Outward(s, out outX, out outZ);
                float alongX, alongZ;
                ring.Along(s, out alongX, out alongZ);
                float yaw = ring.Stakes[s * ring.PerSide].Yaw;

                float lowest = float.MaxValue;
                for (int post = 0; post < ring.PerSide; post++)
                {
                    int i = s * ring.PerSide + post;
                    FenceRing.Stake stake = ring.Stakes[i];
                    // Stake positions are relative to the ring centre, so the root is added to get
                    // world coordinates.
                    stands[post] = StakeFooting(held, i, root.x + stake.X, root.z + stake.Z, alongX, alongZ, yaw, level, out plant[post]);
                    if (stands[post])
                        lowest = Mathf.Min(lowest, plant[post]);
                    else
                        held.Skipped++;
                }

                // A side with no standing stake has lowest still at MaxValue, and builds no
                // walkway or roof.
                bool any = lowest < float.MaxValue;
                // With a walkway or a roof the whole side sits on its lowest stake.
                bool sideOff = built && any && OffTheLevel(lowest, floor);
                for (int post = 0; post < ring.PerSide; post++)
                {
                    // With sections every stake on the side drops to the lowest one. For example,
                    // plants 10.0, 10.4 and 9.8 all become 9.8, so floors and roofs stay straight.
                    float carried = built && any ? lowest : plant[post];
                    bool uneven = stands[post] && OffTheLevel(carried, floor);
                    if (uneven)
                        held.Uneven++;
                    // Y is local to the projection root, and the pivot lift is added on top of the
                    // footing.
                    Set(held, s * ring.PerSide + post, !stands[post], carried + held.StakeLift - root.y, uneven);
                }
                if (!built)
                    continue;

                // Bottom of the occupancy boxes (the footing plus Sink) and the local height every
                // section part is raised from.
                float plankY = lowest + Sink;
                float setY = lowest + held.StakeLift - root.y;
                float centreX = root.x + outX * ring.Radius;
                float centreZ = root.z + outZ * ring.Radius;
                bool roofed = held.Roof && any;
                if (held.Roof)
                {
                    // Finds the stake under each post. For example, PerSide 10 and Spacing 2 give
                    // housed 20, so a post at -9 maps to floor(1/2) = 0, the first stake.
                    float housed = ring.PerSide * ring.Spacing;
                    for (int post = 0; post < ring.Posts.Length && roofed; post++)
                    {
                        int at = Mathf.Clamp(Mathf.FloorToInt((ring.Posts[post] + housed * 0.5f) / ring.Spacing), 0, ring.PerSide - 1);
                        // The roof needs a standing stake under every post and an empty column
                        // there; one failure drops the roof for the whole side.
                        if (!stands[at] || SideBuilt(centreX, centreZ, alongX, alongZ, outX, outZ, yaw,
                                ring.Posts[post], Sink, -0.3f, Sink, plankY + 0.5f, plankY + 5.8f))
                            roofed = false;
                    }
                    // Roofless counts sides, not parts, and only sides that have at least one
                    // stake.
                    if (!roofed && any)
                        held.Roofless++;
                }

                // A floor needs its stake and an empty box from 1.9 m to 0.1 m inside, 1.4 to 2.4
                // m above the plank base, and no no-build zone one metre inside.
                for (int post = 0; post < ring.PerSide; post++)
                {
                    float across = ring.Panels[post];
                    if (held.Walkway)
                    {
                        bool ok = any && stands[post] && !SideBuilt(centreX, centreZ, alongX, alongZ, outX, outZ, yaw,
                                across, 0.9f, -1.9f, -0.1f, plankY + 1.4f, plankY + 2.4f)
                               && !NoBuild(centreX, centreZ, alongX, alongZ, outX, outZ, across, -1f, plankY);
                        Set(held, held.FloorsAt + s * ring.PerSide + post, !ok, setY + WalkwayRise, sideOff);
                    }
                    if (held.Roof)
                    {
                        bool ok = roofed && stands[post] && !SideBuilt(centreX, centreZ, alongX, alongZ, outX, outZ, yaw,
                                across, 0.9f, -1.9f, 1.9f, plankY + 4.2f, plankY + 6.8f)
                               && !NoBuild(centreX, centreZ, alongX, alongZ, outX, outZ, across, 0f, plankY);
                        // Both panels of a place share a single test and are skipped together.
                        int at = held.RoofsAt + (s * ring.PerSide + post) * 2;
                        Set(held, at, !ok, setY + RoofLowRise, sideOff);
                        Set(held, at + 1, !ok, setY + RoofHighRise, sideOff);
                    }
                }
                // Posts are all on or all off with the side's roof.
                if (held.Roof)
                    for (int post = 0; post < ring.Posts.Length; post++)
                        for (int rise = 0; rise < PostRises.Length; rise++)
                            Set(held, held.PostsAt + (s * ring.Posts.Length + post) * PostRises.Length + rise,
                                !roofed, setY + PostRises[rise], sideOff);
            }

            // Part data is always updated; the ghosts are moved only when asked to show.
            if (!show || held.Ghosts == null)
                return;
            for (int index = 0; index < held.Parts.Count && index < held.Ghosts.Count; index++)
            {
                GameObject ghost = held.Ghosts[index];
                if (ghost == null) continue;
                Part place = held.Parts[index];
                ghost.transform.localPosition = new Vector3(place.X, place.Y, place.Z);
                // Activates or hides a ghost only when its state changes.
                if (ghost.activeSelf == place.Skip)
                    ghost.SetActive(!place.Skip);
                // Parts that stand off the level are drawn red.
                bool uneven = !place.Skip && held.Off[index];
                // Tints only on change, using Red as the record of the current tint.
                if (held.Red.Contains(ghost) != uneven)
                {
                    ghost.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(uneven);
                    if (uneven) held.Red.Add(ghost); else held.Red.Remove(ghost);
                }
            }
        }

        /// <summary>
        /// A skipped part never counts as off the level.
        /// </summary>
        private static void Set(Held held, int index, bool skip, float y, bool off)
        {
            Part part = held.Parts[index];
            part.Skip = skip;
            part.Y = y;
            held.Off[index] = off && !skip;
        }

        /// <summary>Whether the sole misses the level, when there is one.</summary>
        private static bool OffTheLevel(float footing, float? level)
        {
            // Without a level nothing is off. Example: footing 9.7 plus Sink 0.3 gives 10.0,
            // against a level of 10.05 the gap is 0.05, within OffLevel, so the stake is on the
            // level.
            return level.HasValue && Mathf.Abs(footing + Sink - level.Value) > OffLevel;
        }

        /// <summary>The level for the ring, and the ground under every sole of it with
        /// earlier shifts of the ground taken out.</summary>
        private static bool ReadWorld(Held held, Vector3 root, out float level)
        {
            // Fails when the centre's ground is unread or no stake could be read whole; in that
            // case Middle and Spread keep their old values.
            level = 0f;
            ZoneSystem zones = ZoneSystem.instance;
            float there;
            if (zones == null || !GroundAt(root, out there))
                return false;
            FenceRing ring = held.Ring;
            Ground.Shifts shifts = new Ground.Shifts();
            float lowest = float.MaxValue;
            float highest = float.MinValue;
            Lows.Clear();
            for (int side = 0; side < ring.Sides; side++)
            {
                float alongX, alongZ;
                ring.Along(side, out alongX, out alongZ);
                for (int post = 0; post < ring.PerSide; post++)
                {
                    int stake = side * ring.PerSide + post;
                    FenceRing.Stake st = ring.Stakes[stake];
                    float lowestSole = float.MaxValue;
                    bool whole = true;
                    for (int sole = 0; sole < StakeFeet.Length; sole++)
                    {
                        float x = root.x + st.X + alongX * StakeFeet[sole];
                        float z = root.z + st.Z + alongZ * StakeFeet[sole];
                        float ground;
                        // One unread sole marks the whole stake unread, and its remaining soles
                        // are not sampled.
                        if (!zones.GetGroundHeight(new Vector3(x, 0f, z), out ground)) { whole = false; break; }
                        // World keeps the ground with earlier shifts taken out, while the lowest
                        // and highest values track the raw ground for Spread.
                        float carried = ground - shifts.At(x, z);
                        held.World[stake * StakeFeet.Length + sole] = carried;
                        lowestSole = Mathf.Min(lowestSole, carried);
                        lowest = Mathf.Min(lowest, ground);
                        highest = Mathf.Max(highest, ground);
                    }
                    held.Read[stake] = whole;
                    // Unread stakes give no value to Lows, and StakeFooting skips them whenever a
                    // level applies.
                    if (whole)
                        Lows.Add(lowestSole);
                }
            }
            if (Lows.Count == 0)
                return false;
            int stakeShort;
            // BestLevel gets each stake's lowest sole, the centre's ground and the shift limit
            // Pad.MaxShift.
            level = FenceRing.BestLevel(Lows, there, Pad.MaxShift, out stakeShort);
            held.Middle = there;
            held.Spread = highest - lowest;
            return true;
        }

        /// <summary>Where one stake's sole comes to. With a level, only where the ground
        /// could be read, and at most 8 m off the ground the world gave. Without one,
        /// the ground as it is.</summary>
        private static bool StakeFooting(Held held, int stake, float x, float z, float alongX, float alongZ, float yaw, float? level, out float y)
        {
            // Returns whether a stake can stand there, with y as its sunk base. With a level, each
            // sole's height is clamped to its stored world ground ± Pad.MaxShift; without one, it
            // is the live ground.
            y = 0f;
            ZoneSystem zones = ZoneSystem.instance;
            float lowest = float.MaxValue;
            float centre = 0f;

            if (level.HasValue)
            {
                if (!held.Read[stake])
                    return false;
                for (int sole = 0; sole < StakeFeet.Length; sole++)
                {
                    float world = held.World[stake * StakeFeet.Length + sole];
                    // The level is pulled back to within Pad.MaxShift of the world ground, so a
                    // sole too far from the level comes out off it and shows red.
                    float served = Mathf.Clamp(level.Value, world - Pad.MaxShift, world + Pad.MaxShift);
                    lowest = Mathf.Min(lowest, served);
                    if (StakeFeet[sole] == 0f) centre = served;
                }
            }
            else
            {
                foreach (float along in StakeFeet)
                {
                    float ground;
                    // Without a level the live ground is read here, and an unloaded sole leaves
                    // the stake out.
                    if (!zones.GetGroundHeight(new Vector3(x + alongX * along, 0f, z + alongZ * along), out ground))
                        return false; // the zone has not arrived — nothing to rest it on
                    lowest = Mathf.Min(lowest, ground);
                    if (along == 0f) centre = ground;
                }
            }
            // The middle sole decides: ground more than 1 m under the water level gets no stake.
            if (centre < zones.m_waterLevel - 1f)
                return false; // no stake in deep water

            y = lowest - Sink;
            Vector3 at = new Vector3(x, y, z);
            if (Location.IsInsideNoBuildLocation(at))
                return false;
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            // Box centred 1.8 m above the base with half-extents 0.8 × 1 × 0.25, turned by the
            // wall's yaw, so it spans 0.8 to 2.8 m up; any existing piece there refuses the stake.
            return !Physics.CheckBox(at + Vector3.up * 1.8f, new Vector3(0.8f, 1f, 0.25f), rotation, PieceMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Whether a piece already stands in one section — from <paramref name="inner"/> to
        /// <paramref name="outer"/> across the wall, between <paramref name="bottom"/>
        /// and <paramref name="top"/>.</summary>
        private static bool SideBuilt(float middleX, float middleZ, float alongX, float alongZ,
            float outX, float outZ, float yaw, float at, float halfAlong, float inner, float outer,
            float bottom, float top)
        {
            // Box centred midway across, with half-extents taken from the given spans; for
            // example, inner -1.9 and outer -0.1 give a centre 1 m inside and a half-depth of 0.9.
            float across = (inner + outer) * 0.5f;
            Vector3 centre = new Vector3(middleX + alongX * at + outX * across,
                                      (bottom + top) * 0.5f,
                                      middleZ + alongZ * at + outZ * across);
            return Physics.CheckBox(centre, new Vector3(halfAlong, (top - bottom) * 0.5f, (outer - inner) * 0.5f),
                Quaternion.Euler(0f, yaw, 0f), PieceMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Whether a piece would stand inside a no-build zone — where
        /// building would be refused, and the part is left out.</summary>
        private static bool NoBuild(float middleX, float middleZ, float alongX, float alongZ,
            float outX, float outZ, float at, float across, float y)
        {
            // Tests the single point at the given along and across offsets, at height y.
            return Location.IsInsideNoBuildLocation(new Vector3(middleX + alongX * at + outX * across, y,
                middleZ + alongZ * at + outZ * across));
        }

        /// <summary>The ground height there, false until the zone around has arrived.</summary>
        private static bool GroundAt(Vector3 at, out float height)
        {
            // height starts at the point's own y and is overwritten only when the ground read
            // succeeds.
            height = at.y;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(at.x, 0f, at.z), out height);
        }

        /// <summary>The ring's line round the given centre.</summary>
        private static RoadLine LineOf(FenceRing ring, Vector3 middle)
        {
            // ring.Line returns offsets from the centre, with 1f passed as its first argument;
            // they are shifted to world coordinates here.
            List<float> xs = new List<float>();
            List<float> zs = new List<float>();
            ring.Line(1f, xs, zs);
            RoadLine line = new RoadLine();
            for (int index = 0; index < xs.Count; index++)
                line.Add(middle.x + xs[index], middle.z + zs[index]);
            return line;
        }

        private static float Flat(Vector3 v)
        {
            // Horizontal distance only, so a change in height alone never triggers a re-judge.
            return new Vector2(v.x, v.z).magnitude;
        }
    }
}
