namespace Briledex.Players.Sorting
{
    using Briledex.Core;
    using Briledex.Core.Placement;
    using Briledex.Core.Sorting;
    using Briledex.Core.Ui;
    using UnityEngine;

    /// <summary>
    ///     The zone being laid down — the circle or the square a player sees projected where it looks, moved
    ///     the way every other projection in this plugin is moved.
    /// </summary>
    internal static class ZoneProjection
    {
        /// <summary>
        ///     The keys, for the notice every projection in this plugin shows.
        /// </summary>
        internal const string Keys =
            "ЛКМ — поставить, Esc — убрать из рук\n" +
            "Shift+E — больше, Shift+Q — меньше, по 1 м\n" +
            "Q и E — повернуть квадрат\n" +
            "P — закрепить на месте; стрелки двигают закреплённую, с Shift — по 25 см";

        /// <summary>
        ///     The radius a new zone starts at.
        /// </summary>
        private const float StartRadius = 16f;

        /// <summary>
        ///     The projection in the hand, nil where there is none.
        /// </summary>
        private static Projection _hand;

        /// <summary>
        ///     The zone that would be put down now.
        /// </summary>
        private static SortZone _zone;

        /// <summary>
        ///     The ground the zone is drawn upon.
        /// </summary>
        private static ZoneOutline _outline;

        /// <summary>
        ///     Starts the zone being laid down.
        /// </summary>
        internal static void NewCircle()
        {
            New(false);
        }

        /// <summary>
        ///     Starts the zone being laid down, square.
        /// </summary>
        internal static void NewSquare()
        {
            New(true);
        }

        private static void New(bool square)
        {
            if (!Ready())
            {
                return;
            }

            // A new zone starts at 16 m unless this player's limit is smaller.
            Start(new SortZone { Radius = Mathf.Min(StartRadius, Biggest()), Square = square, }, square
                    ? "зона сортировки квадратом"
                    : "зона сортировки кругом");
        }

        /// <summary>
        ///     Picks an existing zone up, to put it down somewhere else.
        ///     <para>
        ///         The projection carries a copy of it, so a move that is not put down changes nothing, and the one
        ///         that is is sent to the server at its id.
        ///     </para>
        /// </summary>
        /// <param name="zone">
        ///     The zone. Ignored where nil.
        /// </param>
        internal static void Move(SortZone zone)
        {
            if (!Ready() || zone == null)
            {
                return;
            }

            Start(zone.Copy(), "перенос зоны «" + ZoneBook.Title(zone) + "»");

            // A square comes up turned the way it already stands.
            var player = Player.m_localPlayer;
            if (zone.Square && player != null)
            {
                // The projection's turn is taken relative to the player's facing, so the zone's
                // stored angle is undone by that facing to show it as it stands.
                _hand.Turn = -zone.Angle - player.transform.eulerAngles.y;
            }
        }

        private static bool Ready()
        {
            if (!ZoneBook.Heard)
            {
                Notice.Say("Сервер не держит зон сортировки: на нём нет нашей части");
                return false;
            }

            // An admin is never closed out; a player is where the server allows no zones.
            if (!Access.IsAdmin && Briledex.Core.Net.Limits.SortZones.Value == 0)
            {
                Notice.Say("Зоны сортировки игрокам закрыты — так решил админ");
                return false;
            }

            return true;
        }

        private static void Start(SortZone zone, string label)
        {
            _zone = zone;
            // A zone picked up may be bigger than the limit now allows, so it is cut down to that
            // size before it is shown.
            _zone.Radius = Mathf.Min(_zone.Radius, Biggest());
            _hand = Projection.Start(label, Briledex.Core.Placement.Projection.DefaultDistance);
            _outline = ZoneOutline.On(_hand.Root);
            _hand.Place = Place;
            _hand.Redraw = Redraw;
            _hand.Resize = Resize;
            _hand.NoTurning = zone.Square ? null : "Круг вращать незачем";
            Notice.Say("ЛКМ — поставить, Esc — убрать, P — закрепить,\n"
                       + (zone.Square ? "Q/E — повернуть, " : "")
                       + "Shift+Q/E — размер: " + Size(_zone));
        }

        /// <summary>
        ///     The biggest radius a zone may be asked at: the server's limit for a player, the full size for an
        ///     admin.
        /// </summary>
        private static float Biggest()
        {
            return Access.IsAdmin
                ? SortZone.MaxRadius
                : Mathf.Clamp(Briledex.Core.Net.Limits.SortRadius.Value, SortZone.MinRadius, SortZone.MaxRadius);
        }

        /// <summary>
        ///     How big a zone is, said in the size it is sent in.
        /// </summary>
        /// <param name="zone">
        ///     The zone.
        /// </param>
        private static string Size(SortZone zone)
        {
            return zone.Square
                ? "сторона " + (2 * zone.Radius).ToString("0") + " м"
                : "радиус " + zone.Radius.ToString("0") + " м";
        }

        /// <summary>
        ///     An attempt to grow or shrink a zone already asked at its limit announces it instead of going quietly.
        /// </summary>
        /// <param name="hand">
        ///     The hand the request came from.
        /// </param>
        /// <param name="way">
        ///     Shift+E, or Shift+Q.
        /// </param>
        private static void Resize(Projection hand, float way)
        {
            if (hand != _hand || _zone == null)
            {
                return;
            }

            var biggest = Biggest();
            // Sizes step one metre within 4 m and the current limit; where the clamp leaves the
            // radius unchanged the player is told why instead.
            var sized = Mathf.Clamp(_zone.Radius + way, SortZone.MinRadius, biggest);
            if (Mathf.Approximately(sized, _zone.Radius))
            {
                Notice.Say(way > 0
                    ? "Больше нельзя: " + (_zone.Square
                          ? "сторона до " + (2 * biggest).ToString("0")
                          : "радиус до " + biggest.ToString("0")) + " м"
                    : "Меньше нельзя");
                return;
            }

            _zone.Radius = sized;
            Notice.Say("Зона: " + Size(_zone));
        }

        /// <summary>
        ///     Follows the projection and keeps the ground around it shown.
        /// </summary>
        /// <param name="hand">
        ///     The projection. Ignored where it is not the one down.
        /// </param>
        private static void Redraw(Projection hand)
        {
            if (hand != _hand || _zone == null)
            {
                return;
            }

            var at = hand.Root.position;
            _zone.X = at.x;
            _zone.Z = at.z;
            // A circle keeps no angle; a square's angle is the projection's yaw with its sign
            // flipped.
            _zone.Angle = _zone.Square ? -hand.Root.eulerAngles.y : 0f;
            _outline?.Draw(_zone, at.y);
        }

        /// <summary>
        ///     Asks the server to put the zone where the projection ended up and puts the projection away.
        /// </summary>
        /// <param name="hand">
        ///     The projection. Ignored where it is not the one down.
        /// </param>
        /// <param name="keep">
        ///     Not used by a zone; kept to the contract.
        /// </param>
        private static void Place(Projection hand, bool keep)
        {
            if (hand != _hand || _zone == null)
            {
                return;
            }

            // One last redraw so the zone sent is exactly where the projection stands now.
            Redraw(hand);
            ZoneWire.Put(_zone);
            Players.Plugin.Log.LogInfo($"Sorting: asked the server to "
                               + (_zone.Id > 0 ? "move zone " + _zone.Id : "put a zone down") + ": " + (_zone.Square
                                     ? "a square"
                                     : "a circle") + " of " + _zone.Radius.ToString("0") + " m at "
                               + _zone.X.ToString("0") + ", " + _zone.Z.ToString("0") + ".");
            hand.Finish();
            // Clearing both makes any late callback from the finished projection do nothing.
            _hand = null;
            _zone = null;
        }
    }
}
