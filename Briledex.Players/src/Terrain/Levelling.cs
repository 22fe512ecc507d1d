/*
 * Levels ground under a projection held in the hands, as a circle or a turned square, and keeps
 * each change for undo. Circle and Square start a projection, or reuse the one already held,
 * attach pad marks to it and hook Redraw and Place, sharing _hand, _marks and _square with them.
 * Each frame Redraw reads the typed radius and height, works out the target height and draws the
 * marks. Place checks the rules, pays the rune price and, in the payment callback, calls Level,
 * refunding when levelling does not happen. Level refuses over wards for non-admins, gets the
 * terrain compilers for the whole reach, writes the heights while recording what each zone had
 * before, then saves, refreshes and pushes an undo step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using Briledex.Core;
using Briledex.Core.Net;
using Briledex.Core.Placement;
using Briledex.Core.Terrain;
using Briledex.Core.Ui;
using UnityEngine;

namespace Briledex.Players.Terrain
{
    /// <summary>
    /// Levels the ground under a projection held in the hands, as a circle
    /// or a turned square, for runes. Players may do it only if the admin
    /// allows it.
    /// </summary>
    internal static class Levelling
    {
        internal const String Digits = "0123456789";
        internal const String HeightCharacters = "0123456789-.,";

        /// <summary>
        /// Used when the radius field is empty or not a whole number, and still capped by
        /// MostRadius.
        /// </summary>
        private const Single DefaultRadius = 8f;
        /// <summary>
        /// The cap even for admins; players are held lower by Limits.Level.
        /// </summary>
        internal const Single MaxRadius = 64f;
        /// <summary>
        /// Spacing of the sample grid used to check wards over a turned square.
        /// </summary>
        private const Single WardCell = 4f;

        internal const String Closed = "Ровнять землю игрокам нельзя — так решил админ";

        internal static MenuTabs.Entry Radius;
        internal static MenuTabs.Entry Height;

        /// <summary>
        /// The projection this class started; compared with Projection.Current to tell whether the
        /// player still holds it.
        /// </summary>
        private static Projection _hand;
        private static PadMarks _marks;
        private static Boolean _square;
        /// <summary>
        /// The last lift and height text announced, so Redraw speaks only when one of them changes.
        /// </summary>
        private static Single _toldLift;
        private static String _toldHeight;
        /// <summary>
        /// Layer mask for the ray in Standing, built on first use; zero means not built yet.
        /// </summary>
        private static Int32 _standMask;

        /// <summary>
        /// A height as metres above or below the water.
        /// </summary>
        internal static String AboveWater(Single y)
        {
            // Metres from sea level, with a comma as the decimal mark: y = 34.5 at sea 30 gives
            // "4,5" above water, and y = 28 gives "2" below.
            Single above = y - Sea;
            return Mathf.Abs(above).ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',')
                + (above >= 0 ? " м над водой" : " м под водой");
        }

        internal static String About()
        {
            if (!Allowed)
            {
                return "Ровнять землю игрокам нельзя — так решил админ. «Откатить» возвращает своё и так.";
            }

            // The price is mentioned only for non-admins, and only when it is above zero.
            Int32 price = Limits.PriceLevel.Value;

            return "Площадка встаёт в руки: земля под ней ляжет ровно на высоту поля — или на высоту, где стоишь, если оно пусто, — а вокруг сойдёт склоном.\n"
                 + "ЛКМ — выровнять, Shift+ЛКМ — и оставить в руках, Esc — убрать, P — закрепить, стрелки — сдвинуть, Q и E — повернуть квадрат, Shift+Q и Shift+E — выше и ниже.\n"
                 + "Игра даёт сдвинуть землю не дальше 8 м от той, что дал мир: где не дотянется, край площадки в руках красный."
                 + (Access.IsAdmin ? "" : "\nРадиус игрокам — до " + Limits.Level.Value + " м")
                 + (price > 0 && !Access.IsAdmin ? ", цена — " + Limits.PriceLevel.Say(price) : "");
        }

        internal static void Circle()
        {
            Hold(false);
        }

        internal static void Square()
        {
            Hold(true);
        }

        internal static void TakeBack()
        {
            GroundUndo.TakeBack();
        }

        internal static Boolean Allowed
        {
            // Admins may always level; others only while the rules allow it.
            get { return Access.IsAdmin || Rules.PlayersLevel; }
        }

        static void Hold(Boolean square)
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            if (!Allowed)
            {
                Notice.Say(Closed);
                return;
            }

            if (!Ground.Ready)
            {
                Notice.Say("Выравнивание не сработает с этой версией игры — подробности в логе");
                return;
            }

            // Set before the reuse check, so switching between circle and square keeps the
            // projection already held and just changes the shape.
            _square = square;

            // A new projection is made only when none is held or another one has taken its place.
            if (_hand == null || Projection.Current != _hand)
            {
                Projection hand = Projection.Start(
                    square ? "выравнивание квадратом" : "выравнивание кругом",
                    Projection.DefaultDistance);
                PadMarks marks = PadMarks.On(hand.Root);

                // Without marks the projection is dropped at once, so nothing is left in the hands
                // that cannot be drawn.
                if (marks == null)
                {
                    hand.Drop();
                    Notice.Say("Проекцию нечем нарисовать — подробности в логе");
                    return;
                }

                _hand = hand;
                _marks = marks;
                // Seeded with the current values, so Redraw stays quiet until the lift or the
                // typed height changes.
                _toldLift = hand.Lift;
                _toldHeight = Height?.Text;
                hand.Place = Place;
                hand.Redraw = Redraw;
            }

            // A circle gets a refusal text for turning; a square has it cleared.
            _hand.NoTurning = square ? null : "Круг вращать незачем";
            // The marks are redrawn for the new shape.
            _marks.Invalidate();

            Int32 price = Limits.PriceLevel.Value;

            Notice.Say((square ? "Выравнивание квадратом" : "Выравнивание кругом")
                + "\nЛКМ — выровнять, Esc — отмена, P — закрепить" + (square ? ", Q/E — поворот" : "")
                + "\nShift+Q/E — выше и ниже"
                + (price > 0 && !Access.IsAdmin ? "\nЦена: " + Limits.PriceLevel.Say(price) : ""));
        }

        /// <summary>
        /// Each projection frame: redraws the pad marks and, when the lift or
        /// the typed height changed, says the height a click would level to.
        /// </summary>
        private static void Redraw(Projection hand)
        {
            Single radius = RadiusOf(Radius?.Text);
            // Unreadable height text counts as zero here, the "where you stand" case, while Place
            // refuses it.
            if (!TryHeight(Height?.Text, out Single above))
            {
                above = 0;
            }

            Vector3 centre = CentreOf(hand);
            Single target = TargetOf(hand, centre, above);
            Boolean snapped = _marks.Draw(centre, target,
                radius,
                Pad.BlendFor(radius), _square, YawOf(hand));

            // Announces only on a change, not every frame; snapped reports ground the 8 m limit
            // cannot reach.
            if (hand.Lift != _toldLift || Height?.Text != _toldHeight)
            {
                _toldLift = hand.Lift;
                _toldHeight = Height?.Text;
                Notice.Say("Высота площадки: " + AboveWater(target)
                    + (snapped ? "\nМестами земля дальше 8 м от неё — ровно не выйдет" : ""));
            }
        }

        private static void Place(Projection hand, Boolean keep)
        {
            if (!Allowed)
            {
                Notice.Say(Closed);
                return;
            }

            // A payment still waiting for the server blocks a new one.
            if (Charges.Waiting)
            {
                Notice.Say("Жду, что скажет сервер про руны");
                return;
            }

            // A bad height is refused before anything is paid.
            if (!TryHeight(Height?.Text, out Single above))
            {
                Notice.Say("Высота — метры над водой, например 5\nПусто — где стоишь");
                return;
            }

            Single radius = RadiusOf(Radius?.Text);
            Vector3 centre = CentreOf(hand);
            // The centre takes the target height; Level levels to target.y.
            centre.y = TargetOf(hand, centre, above);
            // The callback uses these values taken at the click, not wherever the projection is
            // when it runs.
            Boolean square = _square;
            Single yaw = YawOf(hand);
            String label = square ? "площадка квадратом" : "площадка кругом";

            // Paid first; if the levelling then does not happen, the runes
            // are handed back under the same name.
            Charges.Pay(new Charge(label).Add(Limits.PriceLevel, 1),
                delegate(int receipt)
                {
                    // Levels only if this projection is still the current one; otherwise, or when
                    // Level refuses, the runes go back under the same label.
                    if (Projection.Current == hand
                        && Level(centre, radius, square, yaw, "выравнивание", false, out GroundUndo.Step step))
                    {
                        // With keep (Shift-click) the projection stays in hand for the next pad;
                        // without it, it is finished and the held state cleared.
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
                    }
                    else
                    {
                        Charges.Refund(receipt, label);
                    }
                }, null, false);
        }

        /// <summary>
        /// Levels a circle or turned square at the target height, with a
        /// slope around it, and keeps an undo step. Refusals say why on
        /// screen and return false; the step is set only where ground changed.
        /// </summary>
        internal static Boolean Level(Vector3 target, Single radius, Boolean square,
            Single yaw, String label, Boolean quiet, out GroundUndo.Step step)
        {
            // Every refusal below leaves the step null.
            step = null;

            if (!Ground.Ready)
            {
                Notice.Say("Выравнивание не сработает с этой версией игры — подробности в логе");
                return false;
            }

            Single slope = Pad.BlendFor(radius);
            // The reach covers the flat part and the slope around it, and is what wards and
            // compilers are checked against.
            Single reach = radius + slope;

            // Admins level over wards; everyone else stops at a ward they may not use.
            if (!Access.IsAdmin && !WardsAllow(target, reach, square, yaw))
            {
                Notice.Say("Выравнивание задевает чужой оберег — уменьши радиус или отойди");
                return false;
            }

            List<TerrainComp> compilers = Ground.Compilers(target, reach, square, yaw, out Boolean notLoaded);

            // A null list means some ground is missing; notLoaded chooses between "beyond loaded
            // ground" and "still loading".
            if (compilers == null)
            {
                Notice.Say(notLoaded
                    ? "Выравнивание выходит за прогруженную землю — уменьши радиус или подойди ближе"
                    : "Земля там ещё прогружается — подожди пару секунд и нажми снова");
                return false;
            }

            // The extent of the shape with its slope becomes both the step's reach and the area
            // refreshed.
            Single extent = Pad.Extent(reach, square, yaw);
            GroundUndo.Step undo = new GroundUndo.Step(label, target, extent);
            Int32 held = 0;

            foreach (TerrainComp compiler in compilers)
            {
                Pad.Before before = new Pad.Before();
                // held adds up the vertices the 8 m limit stopped, and before collects the heights
                // this zone had.
                held += Ground.Level(compiler, target, radius, slope, square, yaw, before);

                // Zones with nothing recorded are left out of the undo step.
                if (before.Count > 0)
                {
                    undo.Add(Ground.ZoneOf(compiler), before);
                }
            }

            foreach (TerrainComp compiler in compilers)
            {
                Ground.Save(compiler);
            }

            Ground.Refresh(target, extent);
            // Pushed even when empty; Push drops a step with no zones, and step then stays null
            // although the call returns true.
            GroundUndo.Push(undo);

            if (undo.Zones.Count > 0)
            {
                step = undo;
            }

            // A square is reported by its side, twice the radius: radius 8 reads as 16×16 m.
            Int32 metres = Mathf.RoundToInt(radius);

            if (!quiet)
            {
                Notice.Say((square
                    ? "Выровнено квадратом " + (metres * 2) + "×" + (metres * 2) + " м"
                    : "Выровнено кругом радиусом " + metres + " м")
                    + ", на " + AboveWater(target.y)
                    + (held > 0 ? "\nЗемля двигается не дальше 8 м — местами не дотянулась" : ""));
            }

            Plugin.Log.LogInfo("Levelled " + label + ", a " + (square
                ? "square turned " + Mathf.RoundToInt(yaw) + "°" : "circle")
                + ": r=" + radius + ", slope " + slope.ToString("0.#", CultureInfo.InvariantCulture)
                + " m, y=" + target.y.ToString("0.##", CultureInfo.InvariantCulture) + ", " + undo.Zones.Count
                + " zones at " + target + (held > 0 ? "; " + held + " vertices held back by the 8 m limit" : "") + ".");

            return true;
        }

        // The centre sits on whole metres.
        private static Vector3 CentreOf(Projection hand)
        {
            Vector3 at = hand.Root.position;
            // Rounds x and z to the nearest whole metre: 12.5 becomes 13 and -12.5 becomes -12; y
            // is left as it is.
            return new Vector3(Mathf.Floor(at.x + 0.5f), at.y, Mathf.Floor(at.z + 0.5f));
        }

        // A typed height is above the sea; otherwise where the player stands,
        // or the ground under the centre. The projection's lift goes on top.
        private static Single TargetOf(Projection hand, Vector3 centre, Single above)
        {
            Single given;
            // Only a non-zero height counts as typed, so a typed 0 acts like an empty field.
            if (!Mathf.Approximately(above, 0))
            {
                given = Sea + above;
            }
            else if (!Standing(out given))
            {
                // Without a player, the ground height under the centre is used, or the centre's
                // own y when none can be found.
                given = ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(centre, out given)
                    ? centre.y : given;
            }

            // Sea 30, typed 5 and a lift of 1 give 36.
            return given + hand.Lift;
        }

        /// <summary>
        /// The height the player stands at; false only without a player.
        /// In the air it looks for the surface below.
        /// </summary>
        private static Boolean Standing(out Single y)
        {
            y = 0;
            Player player = Player.m_localPlayer;

            if (player == null)
            {
                return false;
            }

            Vector3 at = player.transform.position;
            y = at.y;

            // On the ground, flying or swimming, the player's own y is taken.
            if (player.IsOnGround() || player.IsDebugFlying() || player.IsSwimming())
            {
                return true;
            }

            if (_standMask == 0)
            {
                _standMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            // A ray from 0.2 m above the player reaches 30 m down; with no hit the player's own y
            // stays, and true is still returned.
            if (Physics.Raycast(at + Vector3.up * 0.2f, Vector3.down, out RaycastHit hit, 30f, _standMask, QueryTriggerInteraction.Ignore))
            {
                y = hit.point.y;
            }

            return true;
        }

        private static Single YawOf(Projection hand)
        {
            // A circle has no facing, so it always gets 0.
            return _square ? hand.Root.eulerAngles.y : 0;
        }

        /// <summary>The sea level, or 30 m when there is no zone system.</summary>
        private static Single Sea
        {
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        /// <summary>
        /// No ward over the reach: a circle is checked whole, a turned square
        /// is sampled on a 4-metre grid.
        /// </summary>
        private static Boolean WardsAllow(Vector3 target, Single reach, Boolean square, Single yaw)
        {
            if (!square)
            {
                return WardAllows(target, reach);
            }

            // Sample centres sit at cell midpoints from -reach to reach in the square's own axes,
            // and Pad.Back turns each into a world offset by the yaw.
            Pad.Turned(yaw, out Single cosine, out Single sine);
            Int32 cells = Pad.Cover(reach, WardCell, out Single cell, out Single cellRadius);
            Single atX = 0, atZ = 0;

            for (Int32 row = 0; row < cells; row++)
            {
                for (Int32 column = 0; column < cells; column++)
                {
                    Pad.Back(-reach + cell * (column + 0.5f), -reach + cell * (row + 0.5f),
                        cosine, sine, out atX, out atZ);

                    // Each sample checks a circle of cellRadius, so the grid's circles overlap to
                    // cover the square's corners.
                    if (!WardAllows(new Vector3(target.x + atX, target.y, target.z + atZ), cellRadius))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static Boolean WardAllows(Vector3 at, Single radius)
        {
            // A refusal is logged with its radius and position before false is returned.
            if (PrivateArea.CheckAccess(at, radius, true, true))
            {
                return true;
            }

            Plugin.Log.LogInfo("A ward turned the levelling down: r=" + radius.ToString("0.#", CultureInfo.InvariantCulture)
                + " at " + at + ".");
            return false;
        }

        private static Single RadiusOf(String typed)
        {
            Single most = MostRadius();

            // NumberStyles.None takes digits only, after trimming, so "-5" or "8.5" fall back to
            // the default radius.
            if (!Int32.TryParse((typed ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out Int32 parsed))
            {
                return Mathf.Min(DefaultRadius, most);
            }

            // Whole numbers are clamped: "0" gives 1, and "100" gives 64 when MostRadius is 64.
            return Mathf.Clamp(parsed, 1f, most);
        }

        /// <summary>
        /// The largest radius the current rules allow: the full one for the admin.
        /// </summary>
        internal static Single MostRadius()
        {
            // For players, the smaller of MaxRadius and the admin's Limits.Level.
            return Access.IsAdmin ? MaxRadius : Mathf.Min(MaxRadius, Limits.Level.Value);
        }

        /// <summary>
        /// Empty is zero: where he stands. Anything typed must be a number
        /// of metres no further than 1000 from the water.
        /// </summary>
        private static Boolean TryHeight(String typed, out Single metres)
        {
            // A comma becomes a dot, so "5,5" reads as 5.5 under the invariant culture.
            typed = (typed ?? "").Trim().Replace(',', '.');

            if (typed.Length == 0)
            {
                metres = 0;
                return true;
            }

            // A sign and a decimal point are allowed but not exponents or group separators, so
            // "-12.5" passes, "1e3" fails, and anything beyond 1000 either way is refused.
            return Single.TryParse(typed, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out metres)
                && !Single.IsNaN(metres) && Mathf.Abs(metres) <= 1000f;
        }
    }
}
