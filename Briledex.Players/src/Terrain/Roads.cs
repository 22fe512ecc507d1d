/*
 * Lays roads and paves circles of terrain from a projection the player carries. Start, Continue
 * and Pave open that projection, and its Redraw hook rebuilds the preview marks only when a change
 * key differs. The Place hooks check the limits, wards and loaded ground, then charge through Pay.
 * Pay fills in the terrain components and starts Work.Run as a coroutine, which clears, levels and
 * paints the ground stretch by stretch, sets torches, pushes one undo step and reports. The static
 * _laying flag is set just before each coroutine starts and cleared in its finally; Ready and both
 * Place hooks refuse while it is set, so only one job runs at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Briledex.Core;
using Briledex.Core.Net;
using Briledex.Core.Placement;
using Briledex.Core.Terrain;
using Briledex.Core.Ui;
using BepInEx.Logging;
using UnityEngine;

namespace Briledex.Players.Terrain
{
    internal static class Roads
    {
        internal const string Digits = "0123456789";
        internal const string Decimals = "0123456789,.";
        private const string Closed = "Дорожки игрокам закрыты — так решил админ";
        /// <summary>
        /// Caps the bend typed in BendOf. DrawRoad also uses it as a scale, so roads up to 300 m
        /// put their end into the preview key at 0.1 m steps.
        /// </summary>
        private const float MaxBend = 10f;
        /// <summary>
        /// Passed as the fallback to RoadSettings.Number when the paving radius field gives no
        /// number.
        /// </summary>
        private const float DefaultPaving = 8f;
        /// <summary>
        /// MinPaving and MaxPaving bound every paving radius. PaveAt clamps to them directly;
        /// PavingOf caps players lower through MostPaving.
        /// </summary>
        private const float MinPaving = 2f;
        private const float MaxPaving = 32f;
        /// <summary>
        /// The admin length cap when nothing takes long roads, and the ceiling on the player limit
        /// in MostLength.
        /// </summary>
        private const float AdminLength = 1000f;
        private const float Step = 1f;
        /// <summary>
        /// Run splits a road into at most this many stretches and yields a frame after each. For
        /// example, 95 segments gives 5 segments per stretch and 19 stretches.
        /// </summary>
        private const int MostStretches = 20;
        /// <summary>
        /// Seconds a preview blocker scan may be reused by GoRound.
        /// </summary>
        private const float KeepBlockers = 8f;
        /// <summary>
        /// Metres added on each side of the preview scan box, so small moves of the end stay inside
        /// the kept box.
        /// </summary>
        private const float BlockerSlack = 32f;

        /// <summary>
        /// Sign of the bend in BendOf: true gives a positive bend, false a negative one.
        /// </summary>
        private static bool _left = true;

        /// <summary>
        /// Menu fields whose Text is parsed for the bend and the paving radius. Either may be null,
        /// and both readers handle that with ?.
        /// </summary>
        internal static MenuTabs.Entry Bend;
        internal static MenuTabs.Entry PavingRadius;

        /// <summary>
        /// The projection held now and the marks drawn on it. Callers compare them against
        /// Projection.Current and the hand passed to hooks, to ignore stale projections.
        /// </summary>
        private static Projection _hand;
        private static RoadMarks _marks;
        private static bool _paving;
        /// <summary>
        /// The road start, snapped to ground height. Shift+LMB moves it to the end just laid.
        /// </summary>
        private static Vector3 _start;

        /// <summary>
        /// The end of the last road laid. _endWorld stores the ZNet instance at that time, so
        /// HasEnd turns false once a different world is running.
        /// </summary>
        private static bool _hasEnd;
        private static Vector3 _end;
        private static ZNet _endWorld;
        /// <summary>
        /// True from the moment a job is started until its Run finishes, whether it ends normally
        /// or by an exception.
        /// </summary>
        private static bool _laying;

        /// <summary>
        /// Cache of the last preview blocker scan. The four bounds hold the box it covered (already
        /// widened by BlockerSlack), _keptClearing holds the clearing flag it used, and _keptAt
        /// holds Time.time when it ran.
        /// </summary>
        private static readonly List<RoadBends.Blocker> KeptBlockers = new List<RoadBends.Blocker>();
        private static float _keptMinX;
        private static float _keptMinZ;
        private static float _keptMaxX;
        private static float _keptMaxZ;
        private static bool _keptClearing;
        /// <summary>
        /// Starting at float.MinValue makes Time.time - _keptAt huge, so the first preview always
        /// scans fresh.
        /// </summary>
        private static float _keptAt = float.MinValue;

        /// <summary>
        /// One road or paving job. The Place methods and PaveAt fill every field except Comps,
        /// which is filled in the payment callback just before Run starts.
        /// </summary>
        private sealed class Work
        {
            internal RoadLine Line;
            internal float Radius;
            internal float Width;
            internal float Blend;
            internal bool Smooth;
            internal bool Clear;
            internal Color Paint;
            internal bool Stone;
            internal string Label;
            internal bool Paving;
            internal bool Bare;
            /// <summary>
            /// NaN keeps the levelled profile along the line. Any other value flattens every point
            /// of it to this height (see Level).
            /// </summary>
            internal float Height = float.NaN;
            internal float Length;
            internal RoadBends.Plan Plan;
            internal List<RoadLine.Post> Posts;
            internal int TorchKind = -1;
            internal List<TerrainComp> Comps;

            /// <summary>
            /// Clears the path first, then levels the heights (Level fills the per-component
            /// "before" records), then paints and saves stretch by stretch with one frame between
            /// stretches. After that it places torches and bundles every change into one undo step.
            /// The order matters because the undo step needs the heights and paint records
            /// collected by the earlier passes.
            /// </summary>
            internal IEnumerator Run()
            {
                try
                {
                    // paints[i] and heights[i] belong to Comps[i] at the same index. RoadPaint.Of
                    // may give null, which later checks skip.
                    List<RoadPaint> paints = new List<RoadPaint>(Comps.Count);
                    List<Pad.Before> heights = new List<Pad.Before>(Comps.Count);
                    foreach (TerrainComp comp in Comps)
                    {
                        paints.Add(RoadPaint.Of(comp));
                        heights.Add(new Pad.Before());
                    }

                    float reach = Radius + Blend;
                    Vector3 middle = MiddleOf(Line);
                    // Roads always clear. Paving clears only when Clear is set. The Clear flag
                    // passed on picks full clearing over undergrowth only, which the log line
                    // reports.
                    int cleared = !Paving || Clear
                        ? Clearing.Along(Line, Radius, Clear, Access.IsAdmin, "Road clearing")
                        : 0;

                    int shortOf = 0;
                    float steepest = 0f;
                    if (Smooth)
                    {
                        shortOf = Level(heights, out steepest);
                    }

                    // At least one segment, so a single-point paving line still makes one pass
                    // with first = last = 0.
                    int segments = Mathf.Max(1, Line.Count - 1);
                    // Ceiling division keeps the stretch count at or below MostStretches: 200
                    // segments gives 10 per stretch and 20 stretches.
                    int perStretch = Mathf.Max(1, Mathf.CeilToInt(segments / (float)MostStretches));
                    int painted = 0;

                    for (int first = 0; first < segments; first += perStretch)
                    {
                        // Clamped to the final point index. Neighbouring stretches share their
                        // boundary point.
                        int last = Mathf.Min(first + perStretch, Line.Count - 1);
                        Vector3 middleStretch = new Vector3(
                            (Line.XAt(first) + Line.XAt(last)) * 0.5f,
                            middle.y,
                            (Line.ZAt(first) + Line.ZAt(last)) * 0.5f);
                        // Half-size of the box to note and refresh: the distance from the stretch
                        // start to its middle, plus the reach, plus 2 m. A 10 m stretch with
                        // radius 2 and blend 3 gives 5 + 5 + 2 = 12.
                        float whole = Flat(new Vector3(Line.XAt(first), 0f, Line.ZAt(first)), middleStretch)
                            + reach + 2f;

                        for (int i = 0; i < Comps.Count; i++)
                        {
                            // Bare jobs, and components without a RoadPaint, paint nothing but
                            // still count as zero touched.
                            int touched = paints[i] == null || Bare ? 0 : paints[i].Stretch(Line, first, last, Radius, Paint);
                            painted += touched;
                            // On the first stretch every non-null component is noted and saved,
                            // even unpainted ones, so components changed only by Level get saved.
                            // Later stretches save only components they painted.
                            if (Comps[i] == null || (first > 0 && touched == 0))
                            {
                                continue;
                            }
                            Ground.Note(Comps[i], middleStretch, whole);
                            Ground.Save(Comps[i]);
                        }

                        Ground.Refresh(middleStretch, whole);
                        // Spreads painting and terrain refresh over frames, one stretch per frame.
                        yield return null;
                    }
                    // Final refresh box: half the road length plus the reach plus 2 m, centred on
                    // the middle point.
                    float wholeBox = Length * 0.5f + reach + 2f;
                    Ground.Refresh(middle, wholeBox);

                    RoadTorches.Run torches = null;
                    if (Posts != null && Posts.Count > 0)
                    {
                        // One more frame before torches are placed, after the last ground refresh.
                        yield return null;
                        torches = RoadTorches.Line(Posts, TorchKind);
                    }

                    // Components with no height and no paint records are left out of the step.
                    GroundUndo.Step step = new GroundUndo.Step(Label, middle, wholeBox);
                    for (int i = 0; i < Comps.Count; i++)
                    {
                        if (Comps[i] == null || (heights[i].Count <= 0 && (paints[i]?.Was.Count ?? 0) <= 0))
                        {
                            continue;
                        }
                        step.Add(Ground.ZoneOf(Comps[i]), heights[i], paints[i]?.Was);
                    }
                    // Torch pieces and their payment data go into the same undo step as the
                    // ground.
                    if (torches != null && torches.Made.Count > 0)
                    {
                        step.Pieces.AddRange(torches.Made);
                        step.PiecesPrefab = torches.Prefab;
                        step.PiecesPaid = torches.Paid;
                        step.PiecesReceipt = torches.Receipt;
                    }
                    Vector3 end = new Vector3(Line.XAt(Line.Count - 1), middle.y, Line.ZAt(Line.Count - 1));
                    // Only roads record an end for Continue. Undoing such a road forgets that end
                    // only if it is still the one remembered (ForgetEnd compares within 0.01 m).
                    if (!Paving)
                    {
                        RememberEnd(end);
                        step.Undone = () =>
                        {
                            ForgetEnd(end);
                        };
                    }
                    GroundUndo.Push(step);

                    Tell(cleared, shortOf, steepest, painted, torches);
                }
                finally
                {
                    // Runs even when a step throws, so a failed job never leaves _laying set and
                    // blocking new jobs.
                    _laying = false;
                    MenuTabs.Refresh();
                }
            }

            /// <summary>
            /// Builds a height per line point and passes the profile to RoadLevel, which writes the
            /// ground for each component. It returns how many places RoadLevel could not bring to
            /// the target, and steepest gets the largest slope of the final profile.
            /// </summary>
            private int Level(List<Pad.Before> heights, out float steepest)
            {
                float[] path = new float[Line.Count];
                float held = 0f;
                bool any = false;
                for (int i = 0; i < Line.Count; i++)
                {
                    // A point with no heightmap reuses the last good height; points before the
                    // first good one keep 0. Samples [none, 5, none, 7] become [0, 5, 5, 7].
                    if (Heightmap.GetHeight(new Vector3(Line.XAt(i), 0f, Line.ZAt(i)), out float ground))
                    {
                        held = ground;
                        any = true;
                    }
                    path[i] = held;
                }

                steepest = 0f;
                if (!any)
                {
                    // No point had ground, so nothing is levelled and the result is zero places
                    // short with slope 0.
                    return 0;
                }

                // Mean spacing between points; 0 for a single point.
                float step = Line.Count > 1 ? Line.Length / (Line.Count - 1) : 0f;
                // The profile gets a floor 1 m above water level, or none (float.MinValue) when
                // there is no ZoneSystem.
                float[] level = RoadLevel.Profile(path, step, Radius,
                    ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel + 1f : float.MinValue);
                if (!float.IsNaN(Height))
                {
                    for (int i = 0; i < level.Length; i++)
                    {
                        level[i] = Height;
                    }
                }
                steepest = RoadLine.Steepest(level, step);

                int totalShort = 0;
                List<int> near = new List<int>();
                Heightmap map = null;
                for (int i = 0; i < Comps.Count; i++)
                {
                    TerrainComp comp = Comps[i];
                    if (comp == null)
                    {
                        continue;
                    }
                    Pad.Zone zone = Ground.Heights(comp, out map);
                    if (zone == null)
                    {
                        continue;
                    }
                    Vector3 centre = map.transform.position;
                    // Half the heightmap's extent in metres: Size 65 at Scale 1 gives 32 m. Only
                    // segments within Radius + Blend of that square go into near, and the list is
                    // reused for every component.
                    float half = (zone.Size - 1) * 0.5f * zone.Scale;
                    Line.SegmentsNear(
                        centre.x - half, centre.z - half,
                        centre.x + half, centre.z + half,
                        Radius + Blend, near);
                    totalShort += RoadLevel.Along(zone, centre.x, centre.y, centre.z, Line, near, level,
                        Radius, Blend, heights[i]);
                }
                return totalShort;
            }

            /// <summary>
            /// Shows a notice to the player and writes a log line. Both cover clearing, obstacles
            /// gone round and left, torches, and whether the 8 m height limit stopped the ground
            /// anywhere.
            /// </summary>
            private void Tell(int cleared, int shortOf, float steepest, int painted, RoadTorches.Run torches)
            {
                StringBuilder extra = new StringBuilder();
                if (Smooth)
                {
                    extra.Append(Paving ? ", земля выровнена" : ", сглажена");
                }
                if (cleared > 0)
                {
                    extra.Append(", снесено: ").Append(cleared);
                }
                if (Plan != null && Plan.Taken > 0)
                {
                    extra.Append(", обойдено: ").Append(Plan.Taken);
                }
                if (Plan != null && Plan.Refused > 0)
                {
                    extra.Append(", обойти не вышло: ").Append(Plan.Refused);
                }
                if (torches != null)
                {
                    extra.Append(torches.Say());
                }
                string head = Paving
                    ? "Мощение радиусом " + Metres(Radius) + " м готово"
                    : "Дорожка " + Metres(Length) + " м, ширина " + Width.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " м";
                Notice.Say(head + extra + (shortOf > 0 ? "\nЗемля двигается не дальше 8 м — местами не дотянулась" : ""));
                Plugin.Log.LogInfo((Paving ? "Paved a circle" : "Laid a road") + " «" + Label + "»: " + (Stone ? "stone" : "dirt")
                    + ", " + (Paving ? "r=" + Radius.ToString("0.#", CultureInfo.InvariantCulture)
                                     : Length.ToString("0.#", CultureInfo.InvariantCulture) + " m, width " + Width.ToString("0.#", CultureInfo.InvariantCulture))
                    + ", " + Line.Count + " points, " + Comps.Count + " zones, " + painted + " paint places"
                    + (Smooth ? ", smoothed (steepest " + Mathf.RoundToInt(steepest * 100f) + "%, " + shortOf + " held by the 8 m)" : "")
                    + ", cleared " + cleared + (Clear ? "" : " (undergrowth only)")
                    + (Plan != null ? ", went round " + Plan.Taken + (Plan.Refused > 0 ? " (" + Plan.Refused + " left standing)" : "") : "")
                    + (torches != null ? ", torches " + torches.Placed + " placed, " + torches.Skipped + " without a place, " + torches.Unpaid + " unpaid" : "")
                    + " at " + MiddleOf(Line) + ".");
            }
        }

        internal static bool Allowed => Access.IsAdmin || Rules.PlayersRoad;

        /// <summary>
        /// False after the world changes, even if _hasEnd is still set.
        /// </summary>
        private static bool HasEnd => _hasEnd && _endWorld == ZNet.instance;

        /// <summary>
        /// Admins get AdminLength when no long-road taker exists, and LongRoads.Most when one does.
        /// Players get the lower of AdminLength and their configured limit.
        /// </summary>
        private static float MostLength => Access.IsAdmin
            ? (LongRoads.Taker == null ? AdminLength : LongRoads.Most)
            : Mathf.Min(AdminLength, Limits.RoadLength.Value);

        private static float MostPaving => Access.IsAdmin ? MaxPaving : Mathf.Min(MaxPaving, Limits.PavingRadius.Value);

        /// <summary>
        /// Status text for the menu: circle mode, the distance to the road start while a road is
        /// held, or else the distance to the last road's end. Empty without a local player.
        /// </summary>
        internal static string Now()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "";
            }
            if (_hand != null && Projection.Current == _hand)
            {
                return _paving
                    ? "Круг мощения в руках"
                    : "Дорожка в руках: до её начала " + Metres(Flat(player.transform.position, _start)) + " м";
            }
            return !HasEnd ? "" : "Конец прошлой дорожки — в " + Metres(Flat(player.transform.position, _end)) + " м: «Продолжить от конца» начнёт там";
        }

        /// <summary>
        /// Help text built from the current role, settings and limits. Prices are shown only to
        /// non-admins and only when one is above zero.
        /// </summary>
        internal static string About()
        {
            if (!Allowed)
            {
                return "Дорожки игрокам закрыты — так решил админ.\nОткатить своё можно и так.";
            }

            StringBuilder text = new StringBuilder(
                "«Начать дорожку» — начало там, где стоишь. Иди в конец: ЛКМ — проложить, Shift+ЛКМ — проложить и вести дальше, P — закрепить конец, стрелки — сдвиг, Esc — отмена.");
            text.Append('\n').Append(RoadSettings.SmoothOn ? "Землю сгладит. " : "")
                .Append(RoadSettings.ClearOn ? "Деревья и камни на пути снесёт — откат их не вернёт." : "Подлесок уберёт, деревья и камни оставит.");
            if (RoadSettings.TorchChosen)
            {
                text.Append("\nФакелы ").Append(Rules.PaysForBuilds ? "— за ресурсы, как постройки" : "встанут даром");
            }
            if (Access.IsAdmin && LongRoads.Taker != null)
            {
                text.Append("\nДлиннее ").Append(Metres(LongRoads.Past)).Append(" м — до ").Append(Metres(10f))
                    .Append(" км — кладёт сервер: ход, остановка и откат — в «АДМИНКЕ» → «Длинная дорожка»")
                    .Append("\n«Как класть» и «Факелы» — общие с «Сетью дорог» в «АДМИНКЕ»: поменяешь здесь — поменяется и там");
            }

            if (!Access.IsAdmin)
            {
                text.Append("\nДорожка ").Append(Limits.RoadLength.Say(Limits.RoadLength.Value))
                    .Append(" за раз, мощение ").Append(Limits.PavingRadius.Say(Limits.PavingRadius.Value));
                int run = Limits.PriceRoad.Value;
                int pave = Limits.PricePaving.Value;
                if (run > 0 || pave > 0)
                {
                    text.Append("\nЦена: ").Append(run > 0 ? Limits.PriceRoad.Say(run) : "дорожка без рун")
                        .Append(pave > 0 ? ", мощение — " + Limits.PricePaving.Say(pave) : "");
                }
            }
            return text.ToString();
        }

        internal static string SideCaption() => _left ? "Изгиб влево" : "Изгиб вправо";

        /// <summary>
        /// The preview key includes the bend, so invalidating the marks is enough to make the next
        /// frame redraw.
        /// </summary>
        internal static void ToggleSide()
        {
            _left = !_left;
            Redraw();
            MenuTabs.Refresh();
        }

        internal static void Redraw()
        {
            _marks?.Invalidate();
        }

        internal static void TakeBack()
        {
            GroundUndo.TakeBack();
        }

        /// <summary>
        /// Starts a road at the player's feet. Continue starts it at the last road's end, however
        /// far away that is.
        /// </summary>
        internal static void Start()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Ready())
            {
                return;
            }
            Hold(player.transform.position, "Начало отмечено — иди в конец дорожки");
        }

        internal static void Continue()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Ready())
            {
                return;
            }
            if (!HasEnd)
            {
                Notice.Say("Продолжать нечего: целиком уложенной дорожки\nв этом мире ещё не было");
                return;
            }
            Hold(_end, "Начало — в конце прошлой дорожки, до него " + Metres(Flat(player.transform.position, _end)) + " м");
        }

        /// <summary>
        /// Checks run in order: permission, game support, then a job still laying. Only the first
        /// failure is shown.
        /// </summary>
        private static bool Ready()
        {
            if (!Allowed)
            {
                Notice.Say(Closed);
                return false;
            }
            if (!Ground.Ready)
            {
                Notice.Say("Дорожки не сработают с этой версией игры — подробности в логе");
                return false;
            }
            if (_laying)
            {
                Notice.Say("Подожди: ещё кладётся прошлая");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens a road projection at distance 0. If no marks can be drawn on it, it is dropped and
        /// no state changes. Otherwise it sets the road hooks and snaps the start to the ground.
        /// </summary>
        private static void Hold(Vector3 start, string said)
        {
            Projection hand = Projection.Start("дорожка", 0f);
            RoadMarks marks = RoadMarks.On(hand.Root);
            if (marks == null)
            {
                hand.Drop();
                Notice.Say("Проекцию нечем нарисовать — подробности в логе");
                return;
            }

            _hand = hand;
            _marks = marks;
            _paving = false;
            _start = OnGround(start);

            hand.NoTurning = "Дорожку не вращают: изгиб — в «Дорожках»";
            hand.Resize = (_, __) => Notice.Say("Ширина — в «Дорожках», поле «Ширина»");
            hand.Place = PlaceRoad;
            hand.Redraw = DrawRoad;

            int price = Limits.PriceRoad.Value;
            Notice.Say(said
                + "\nЛКМ — проложить, Shift+ЛКМ — и дальше от конца\nP — закрепить конец, Esc — отмена"
                + (price > 0 && !Access.IsAdmin ? "\nЦена: " + Limits.PriceRoad.Say(price) : ""));
            MenuTabs.Refresh();
        }

        // The preview draws every frame, so the measuring only runs when something it draws has actually changed.
        private static void DrawRoad(Projection hand)
        {
            if (hand != _hand || _marks == null)
            {
                return;
            }
            // The end is taken unsnapped. Only PlaceRoad snaps it to the ground.
            Vector3 end = hand.Root.position;
            float length = Flat(_start, end);
            float width = RoadSettings.WidthOf();
            float half = HalfOf(width);
            float bend = BendOf();
            // The blend width is added only when smoothing is on, the same rule PlaceRoad uses.
            float blend = RoadSettings.SmoothOn ? RoadLevel.BlendFor(half) : 0f;
            bool tooLong = length > MostLength;
            float spacing = RoadSettings.SpacingOf();
            float scale = length > 300f ? 1f : MaxBend;
            // The start is written in full, but the end is rounded: at 0.1 m up to 300 m, at 1 m
            // beyond. An end at x 123.46 gives key 1235 below 300 m and 123 above.
            string variables = _start + "|" + Mathf.Round(end.x * scale) + "|" + Mathf.Round(end.z * scale) + "|"
                + half + "|" + bend + "|" + blend + "|" + tooLong + "|"
                + RoadSettings.GoRound + "|" + RoadSettings.ClearOn + "|" + RoadSettings.TorchTitle + "|" + spacing;
            if (!_marks.Stale(variables))
            {
                return;
            }

            // Very short previews are hidden rather than drawn.
            if (length < 0.5f)
            {
                _marks.Hide();
                return;
            }

            // Point spacing grows with length, at least 0.5 m: a 200 m preview uses 0.5 m, an 800
            // m one 2 m.
            RoadLine line = RoadLine.Curve(_start.x, _start.z, end.x, end.z, bend, Mathf.Max(0.5f, length / 400f));
            if (RoadSettings.GoRound)
            {
                // Preview scans reuse the cache (fresh = false).
                line = GoRound(line, half, false).Line;
            }
            // Torch posts are previewed only for roads within limits and at most 400 m long.
            List<RoadLine.Post> flags = RoadSettings.TorchChosen && !tooLong && length <= 400f
                ? line.EdgePosts(spacing, half + Torches.Margin) : null;
            _marks.Road(line, half, blend, tooLong, flags);
        }

        /// <summary>
        /// Validates length and limits, may pass long admin roads to the server, and builds the job
        /// at 1 m spacing with a fresh obstacle scan. It then charges one price unit per started 10
        /// m. Shift (keep) keeps the projection and continues from the new end.
        /// </summary>
        private static void PlaceRoad(Projection hand, bool keep)
        {
            if (!Allowed)
            {
                Notice.Say(Closed);
                return;
            }
            // Charges.Waiting blocks a second placement while an earlier charge still waits for an
            // answer.
            if (_laying || Charges.Waiting)
            {
                Notice.Say(_laying ? "Подожди: ещё кладётся прошлая" : "Жду, что скажет сервер про руны");
                return;
            }

            // The end is snapped to ground before measuring.
            Vector3 end = OnGround(hand.Root.position);
            float length = Flat(_start, end);
            if (length < 1f)
            {
                Notice.Say("Точки слишком близко: отойди от начала");
                return;
            }
            if (length > MostLength)
            {
                Notice.Say("Далеко: " + Metres(length) + " м, можно до " + Metres(MostLength)
                    + (Access.IsAdmin ? "" : "\nДлиннее — кусками: Shift+ЛКМ ведёт дальше от конца"));
                return;
            }

            // An admin's road longer than 100 m is handed to the server when something takes it.
            if (Access.IsAdmin && length > LongRoads.Past && LongRoads.Taker != null)
            {
                LongRoads.Taking taken = LongRoads.Taker.Invoke(OrderOf(end));
                // Kept stops here; any other answer than Taken falls through to laying the road
                // locally.
                if (taken == LongRoads.Taking.Kept)
                {
                    return;
                }
                if (taken == LongRoads.Taking.Taken)
                {
                    hand.Finish();
                    _hand = null;
                    _marks = null;
                    MenuTabs.Refresh();
                    return;
                }
            }

            float width = RoadSettings.WidthOf();
            float half = HalfOf(width);
            RoadLine line = RoadLine.Curve(_start.x, _start.z, end.x, end.z, BendOf(), 1f);
            RoadBends.Plan plan = RoadSettings.GoRound ? GoRound(line, half, true) : null;
            if (plan != null)
            {
                line = plan.Line;
            }
            bool smooth = RoadSettings.SmoothOn;
            Work job = new Work
            {
                Line = line,
                Radius = half,
                Width = width,
                Blend = smooth ? RoadLevel.BlendFor(half) : 0f,
                Smooth = smooth,
                Clear = RoadSettings.ClearOn,
                Paint = PaintOf(),
                Stone = RoadSettings.Paved,
                Label = "дорожка",
                Plan = plan,
                Length = line.Length,
                Posts = RoadSettings.TorchChosen ? line.EdgePosts(RoadSettings.SpacingOf(), half + Torches.Margin) : null
            };
            if (!Workable(job, "Дорожка задевает чужой оберег — веди её в обход",
                    "Дорожка выходит за прогруженную землю — встань ближе к её середине\n(P закрепит конец)"))
            {
                return;
            }
            // One unit per started 10 m. The 0.001 keeps exact multiples from rounding up: 30 m
            // gives 3, 25 m gives 3, 30.02 m gives 4.
            int stretches = Mathf.Max(1, Mathf.CeilToInt(job.Length / 10f - 0.001f));
            Pay(hand, job,
                new Charge("дорожка").Add(Limits.PriceRoad, stretches),
                () =>
                {
                    if (keep)
                    {
                        // The next road starts where this one ended; end is the snapped point
                        // captured above.
                        _start = end;
                        _marks?.Invalidate();
                    }
                    else
                    {
                        hand.Finish();
                        _hand = null;
                        _marks = null;
                    }
                });
        }

        /// <summary>
        /// Opens a paving projection unless circle mode is already held, in which case only the
        /// notice repeats. typed is not read here.
        /// </summary>
        internal static void Pave(string typed)
        {
            if (Player.m_localPlayer == null || !Ready())
            {
                return;
            }

            if (_hand == null || Projection.Current != _hand || !_paving)
            {
                Projection hand = Projection.Start("мощение", Projection.DefaultDistance);
                RoadMarks marks = RoadMarks.On(hand.Root);
                if (marks == null)
                {
                    hand.Drop();
                    Notice.Say("Проекцию нечем нарисовать — подробности в логе");
                    return;
                }
                _hand = hand;
                _marks = marks;
                _paving = true;
                hand.NoTurning = "Круг вращать незачем";
                hand.Resize = (_, __) => Notice.Say("Радиус — в «Дорожках», поле «Радиус мощения»");
                hand.Place = PlacePaving;
                hand.Redraw = DrawPaving;
            }

            int price = Limits.PricePaving.Value;
            Notice.Say("Мощение кругом радиусом " + Metres(PavingOf()) + " м\n"
                + "ЛКМ — замостить, Shift+ЛКМ — и оставить в руках\nP — закрепить, стрелки — сдвиг, Esc — отмена"
                + (price > 0 && !Access.IsAdmin ? "\nЦена: " + Limits.PricePaving.Say(price) : ""));
            MenuTabs.Refresh();
        }

        private static void DrawPaving(Projection hand)
        {
            if (hand != _hand || _marks == null)
            {
                return;
            }
            Vector3 centre = hand.Root.position;
            float radius = PavingOf();
            float blend = RoadSettings.SmoothOn ? RoadLevel.BlendFor(radius) : 0f;
            float spacing = RoadSettings.SpacingOf();
            // The centre goes into the key at 0.25 m steps: x 10.13 gives 41.
            string variables = Mathf.Round(centre.x * 4f) + "|" + Mathf.Round(centre.z * 4f) + "|"
                + radius + "|" + blend + "|" + RoadSettings.TorchTitle + "|" + spacing;
            if (!_marks.Stale(variables))
            {
                return;
            }
            List<RoadLine.Post> torches = RoadSettings.TorchChosen
                ? RoadLine.RingPosts(centre.x, centre.z, radius + Torches.Margin, spacing) : null;
            _marks.Circle(centre, radius, blend, torches);
        }

        /// <summary>
        /// Same checks as PlaceRoad. The job is a single-point line whose width is the diameter and
        /// whose length is 0, and it is charged one unit.
        /// </summary>
        private static void PlacePaving(Projection hand, bool keep)
        {
            if (!Allowed)
            {
                Notice.Say(Closed);
                return;
            }
            if (_laying || Charges.Waiting)
            {
                Notice.Say(_laying ? "Подожди: ещё кладётся прошлое" : "Жду, что скажет сервер про руны");
                return;
            }

            Vector3 centre = OnGround(hand.Root.position);
            float radius = PavingOf();
            bool smooth = RoadSettings.SmoothOn;
            Work job = new Work
            {
                Line = RoadLine.Point(centre.x, centre.z),
                Radius = radius,
                Width = radius * 2f,
                Blend = smooth ? RoadLevel.BlendFor(radius) : 0f,
                Smooth = smooth,
                Clear = RoadSettings.ClearOn,
                Paint = PaintOf(),
                Stone = RoadSettings.Paved,
                Label = "мощение",
                Length = 0f,
                Paving = true,
                Posts = RoadSettings.TorchChosen
                    ? RoadLine.RingPosts(centre.x, centre.z, radius + Torches.Margin, RoadSettings.SpacingOf()) : null
            };
            if (!Workable(job, "Мощение задевает чужой оберег — уменьши радиус или отойди",
                    "Мощение выходит за прогруженную землю — подойди ближе"))
            {
                return;
            }
            Pay(hand, job,
                new Charge("мощение").Add(Limits.PricePaving, 1),
                () =>
                {
                    if (keep)
                    {
                        _marks?.Invalidate();
                    }
                    else
                    {
                        hand.Finish();
                        _hand = null;
                        _marks = null;
                    }
                });
        }

        // NaN height and -1 torch kind mean the player's own settings.
        internal static bool PaveAt(Vector3 centre, float radius, float height, bool torches, bool pave, string label)
        {
            if (Player.m_localPlayer == null || !Ready())
            {
                return false;
            }
            if (Charges.Waiting)
            {
                Notice.Say("Жду, что скажет сервер про руны");
                return false;
            }

            centre = OnGround(centre);
            radius = Mathf.Clamp(radius, MinPaving, MaxPaving);
            Work job = new Work
            {
                Line = RoadLine.Point(centre.x, centre.z),
                Radius = radius,
                Width = radius * 2f,
                Blend = RoadLevel.BlendFor(radius),
                Smooth = true,
                Clear = RoadSettings.ClearOn,
                Paint = PaintOf(),
                Stone = RoadSettings.Paved,
                Label = label,
                Length = 0f,
                Paving = true,
                Height = height,
                Bare = !pave,
                Posts = torches
                    ? RoadLine.RingPosts(centre.x, centre.z, radius + Torches.Margin, RoadSettings.SpacingOf()) : null,
                TorchKind = RoadSettings.TorchChosen ? RoadSettings.Torch : 1
            };
            if (!Workable(job, "Круг задевает чужой оберег", "Круг выходит за прогруженную землю — подойди ближе"))
            {
                return false;
            }

            Charge charge = new Charge(label).Add(Limits.PricePaving, 1);
            // Unlike Pay, no projection check: nothing is held for this request.
            Charges.Pay(charge, receipt =>
            {
                // The components are collected again when the payment returns, since the ground
                // may have unloaded in between. None found means a refund.
                job.Comps = Ground.CompilersAlong(job.Line, job.Radius + job.Blend, true, out bool unloaded);
                if (job.Comps == null || job.Comps.Count == 0)
                {
                    Charges.Refund(receipt, charge.Label);
                    Notice.Say(unloaded ? "Земля под кругом уже не прогружена — подойди ближе" : "Земля там ещё прогружается — нажми снова");
                    return;
                }
                _laying = true;
                Plugin.Instance.StartCoroutine(job.Run());
            }, null, false);
            return true;
        }

        /// <summary>
        /// Admins skip the ward check. Both checks use the reach, radius plus blend, so smoothing
        /// that spills past a ward also blocks the job.
        /// </summary>
        private static bool Workable(Work job, string ward, string unloadedWords)
        {
            float reach = job.Radius + job.Blend;
            if (!Access.IsAdmin && !WardsAllow(job.Line, reach))
            {
                Notice.Say(ward + (job.Blend > 0f ? "\nСглаживание захватывает ещё " + Metres(job.Blend) + " м по краям" : ""));
                return false;
            }
            // A null list means the ground is not ready. unloaded decides whether to tell the
            // player to move closer or to wait.
            if (Ground.CompilersAlong(job.Line, reach, false, out bool unloaded) != null)
            {
                return true;
            }
            Notice.Say(unloaded ? unloadedWords : "Земля там ещё прогружается — подожди пару секунд и нажми снова");
            return false;
        }

        /// <summary>
        /// The callback refunds when the player has swapped or dropped the projection since paying,
        /// or when no loaded components remain. Otherwise it sets _laying before StartCoroutine,
        /// whose first stretch runs inside that call, and only then runs after.
        /// </summary>
        private static void Pay(Projection hand, Work job, Charge charge, Action after)
        {
            Charges.Pay(charge, receipt =>
            {
                if (Projection.Current != hand)
                {
                    Charges.Refund(receipt, charge.Label);
                    return;
                }
                job.Comps = Ground.CompilersAlong(job.Line, job.Radius + job.Blend, true, out bool unloaded);
                if (job.Comps == null || job.Comps.Count == 0)
                {
                    Charges.Refund(receipt, charge.Label);
                    Notice.Say(unloaded ? "Земля под ней уже не прогружена — подойди ближе" : "Земля там ещё прогружается — нажми снова");
                    return;
                }
                _laying = true;
                Plugin.Instance.StartCoroutine(job.Run());
                after.Invoke();
            }, null, false);
        }

        /// <summary>
        /// Half-width is at least 0.75 m: width 1 gives 0.75, width 4 gives 2.
        /// </summary>
        private static float HalfOf(float width) => Mathf.Max(width * 0.5f, 0.75f);

        private static float BendOf()
        {
            // Typed values are clamped to 0..MaxBend, and the side only sets the sign.
            float typed = Mathf.Clamp(RoadSettings.Number(Bend?.Text, 0f), 0f, MaxBend);
            return _left ? typed : -typed;
        }

        private static float PavingOf() => Mathf.Clamp(RoadSettings.Number(PavingRadius?.Text, DefaultPaving),
            MinPaving, MostPaving);

        /// <summary>
        /// Keeps the given y when there is no ZoneSystem or no ground height.
        /// </summary>
        private static Vector3 OnGround(Vector3 at)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float h))
            {
                at.y = h;
            }
            return at;
        }

        private static Vector3 MiddleOf(RoadLine line)
        {
            // For two points the index is 1, which is the end point.
            int at = line.Count / 2;
            return OnGround(new Vector3(line.XAt(at), 0f, line.ZAt(at)));
        }

        /// <summary>
        /// Plans a detour round obstacles near the line. The scan box is the line's bounds widened
        /// by half-width, blend and another 67 m. Placement (fresh) always scans its exact box and
        /// leaves the cache alone. The preview reuses the cache or refills it over a box widened by
        /// BlockerSlack.
        /// </summary>
        private static RoadBends.Plan GoRound(RoadLine line, float half, bool fresh)
        {
            bool clear = RoadSettings.ClearOn;
            float band = half + (RoadSettings.SmoothOn ? RoadLevel.BlendFor(half) : 0f)
                + 50f + 1f + 16f;
            float x0, z0, x1, z1;
            line.Bounds(out x0, out z0, out x1, out z1);
            x0 -= band;
            z0 -= band;
            x1 += band;
            z1 += band;
            // The preview keeps its last scan while the road stays inside the scanned box, the clearing
            // flag is unchanged and the scan is younger than KeepBlockers seconds.
            bool reuse = !fresh && clear == _keptClearing && Time.time - _keptAt < KeepBlockers
                && x0 >= _keptMinX && z0 >= _keptMinZ && x1 <= _keptMaxX && z1 <= _keptMaxZ;
            List<RoadBends.Blocker> scan;
            // Filled only by a new scan. It feeds only the log line, which is written for fresh
            // scans.
            Dictionary<string, int> counted = new Dictionary<string, int>();
            Vector3 first = new Vector3(line.XAt(0), 0f, line.ZAt(0));
            Vector3 last = new Vector3(line.XAt(line.Count - 1), 0f, line.ZAt(line.Count - 1));
            if (reuse)
            {
                scan = KeptBlockers;
            }
            else if (fresh)
            {
                scan = Clearing.Blockers(x0, z0, x1, z1, first, last, clear, counted, true);
            }
            else
            {
                // The preview scans with some margin around the box, so the kept bounds don't have to grow
                // every frame as the line moves.
                KeptBlockers.Clear();
                _keptMinX = x0 - BlockerSlack;
                _keptMinZ = z0 - BlockerSlack;
                _keptMaxX = x1 + BlockerSlack;
                _keptMaxZ = z1 + BlockerSlack;
                KeptBlockers.AddRange(Clearing.Blockers(_keptMinX, _keptMinZ, _keptMaxX, _keptMaxZ, first, last, clear, counted, true));
                _keptClearing = clear;
                _keptAt = Time.time;
                scan = KeptBlockers;
            }
            RoadBends.Plan plan = RoadBends.Round(line, scan, half);
            // Logged only for placement, and only when something was gone round or left standing.
            if (fresh && (plan.Taken > 0 || plan.Refused > 0))
            {
                Plugin.Log.LogInfo("Road going round: " + plan.Taken + " taken, " + plan.Refused
                    + " left standing, of " + Clearing.Listing(counted)
                    + (plan.Taken > 0 ? "; widest step " + Mathf.Abs(plan.Widest).ToString("0.#", CultureInfo.InvariantCulture) + " m" : "") + ".");
            }
            return plan;
        }

        /// <summary>
        /// Checks every line point against wards using one radius from line.Cover(reach). It stops
        /// at the first refusal and logs it.
        /// </summary>
        internal static bool WardsAllow(RoadLine line, float reach)
        {
            float cover = line.Cover(reach);
            for (int i = 0; i < line.Count; i++)
            {
                Vector3 at = new Vector3(line.XAt(i), 0f, line.ZAt(i));
                if (!PrivateArea.CheckAccess(at, cover, true, true))
                {
                    Plugin.Log.LogInfo("A ward turned the road down: r=" + cover.ToString("0.#", CultureInfo.InvariantCulture) + " at " + at + ".");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A snapshot of the current settings for a server-laid road. The creator is 0 with no
        /// local player.
        /// </summary>
        private static LongRoads.Order OrderOf(Vector3 end)
        {
            Player player = Player.m_localPlayer;
            return new LongRoads.Order
            {
                From = _start,
                To = end,
                Bend = BendOf(),
                Width = RoadSettings.WidthOf(),
                Paved = RoadSettings.Paved,
                Smooth = RoadSettings.SmoothOn,
                Clear = RoadSettings.ClearOn,
                Round = RoadSettings.GoRound,
                Torch = RoadSettings.Torch,
                Spacing = RoadSettings.SpacingOf(),
                Forever = RoadSettings.ForeverOn,
                Solid = RoadSettings.SolidOn,
                Creator = player != null ? player.GetPlayerID() : 0L,
                Platform = Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString()
            };
        }

        private static Color PaintOf() => RoadSettings.Paved ? Heightmap.m_paintMaskPaved : Heightmap.m_paintMaskDirt;

        internal static void RememberEnd(Vector3 end)
        {
            _hasEnd = true;
            _end = end;
            _endWorld = ZNet.instance;
        }

        /// <summary>
        /// Clears only when the given end is within 0.01 m of the remembered one, so undoing an
        /// older road keeps a newer end.
        /// </summary>
        internal static void ForgetEnd(Vector3 end)
        {
            if (_hasEnd && Flat(_end, end) < 0.01f)
            {
                _hasEnd = false;
            }
        }

        /// <summary>
        /// Horizontal distance; heights are ignored.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        /// <summary>
        /// Whole metres, rounded, without culture-specific formatting.
        /// </summary>
        private static string Metres(float metres)
        {
            return Mathf.RoundToInt(metres).ToString(CultureInfo.InvariantCulture);
        }
    }

}
