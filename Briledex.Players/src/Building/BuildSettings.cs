/*
 * Holds the placement settings for saved and copied builds, and the help text shown beside them.
 * Reach turns the typed distance into a clamped number of metres. The snap and neighbour toggles
 * flip flags held elsewhere, while the clearing flag lives here. Each toggle changes its flag
 * first, then announces the new state, then refreshes the menu. The captions are rebuilt from
 * current state on every call, so they show the change.
 */
using System.Globalization;

using UnityEngine;

using Briledex.Core;
using Briledex.Core.Net;
using Briledex.Core.Ui;

// The knobs on «Мои постройки» and its catalogues: reach of the mover, snap, neighbour level and clearing.
namespace Briledex.Players.Building
{
    internal static class BuildSettings
    {
        internal static MenuTabs.Entry Distance;

        /// <summary>
        /// Both separators are listed because Reach reads a comma as a decimal point.
        /// </summary>
        internal const string Digits = "0123456789.,";
        private const float MinDistance = 2f;
        private const float MaxDistance = 40f;

        /// <summary>
        /// Off at start; only ToggleClear changes it, and Clears exposes it read-only.
        /// </summary>
        private static bool _clear;

        internal static float Reach()
        {
            // A missing entry or null text becomes an empty string, and a comma becomes a dot, so
            // "12,5" reads as 12.5 in any culture.
            string value = (Distance != null ? Distance.Text ?? "" : "").Trim().Replace(',', '.');
            float metres;
            // Empty or unreadable text falls back to the projection's default distance rather than
            // to a clamped value.
            if (value.Length <= 0 || !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out metres)) return Briledex.Core.Placement.Projection.DefaultDistance;
            // Values outside 2 to 40 m are pulled in: 100 gives 40, and 1 gives 2.
            return Mathf.Clamp(metres, MinDistance, MaxDistance);
        }

        internal static bool Clears
        {
            get { return _clear; }
        }

        // Whether clearing takes more than undergrowth: for the admin, or where the server allows it to players.
        internal static bool ClearsAll
        {
            get { return Access.IsAdmin || Rules.PlayersClear; }
        }

        internal static string About()
        {
            // Built on every call because the clearing line depends on ClearsAll, which follows
            // admin rights and the server's rules at that moment.
            return "Для построек из «Моих построек», «Построек сервера» и копии.\n"
                + "Выравнивание — землю под постройкой ровняет кругом или квадратом до её основания.\n"
                + "По соседям — постройка встаёт на высоту пола построек в " + 20 + " м вокруг: ближайшую к той, где встала бы, и не дальше 8 м; Shift+Q/E — выше и ниже от неё.\n"
                + "Прилипание — постройка цепляется к деталям рядом, до 2 м.\n"
                + "Разрушать — сносит там, куда встанут детали, " + (ClearsAll ? "деревья, пни, брёвна и голые камни; «Отменить постройку» их не вернёт." : "только подлесок: деревья и камни сносить игрокам админ не разрешил.") + "\n"
                + "Дистанция — как далеко перед тобой несётся постройка.\n"
                + "Оплата — по кнопке, которой постройку взял в руки: «Поставить» — ресурсами, как обычно (не хватает — проекция встаёт и ждёт, донесёшь — встанет сама), «За руны» — встаёт сразу и ресурсов не берёт; цена — на странице постройки, «Отменить постройку» руны не вернёт. Так же у копии, сундуков, забора и моста.";
        }

        internal static string Keys()
        {
            return "ЛКМ — поставить, Shift+ЛКМ — поставить и оставить в руках, Esc — убрать\n"
                + "P — закрепить, стрелки — сдвинуть, с Shift — по 25 см\n"
                + "Q и E — повернуть, Shift+Q и Shift+E — выше и ниже";
        }

        internal static string NeighboursCaption()
        {
            return "По соседям: " + (NeighbourLevel.On ? "вкл" : "выкл");
        }

        internal static void ToggleNeighbours()
        {
            NeighbourLevel.On = !NeighbourLevel.On;
            Notice.Say(NeighbourLevel.On ? "Постройка встаёт на высоту пола построек в " + 20 + " м вокруг —\nближайшую, не дальше 8 м" : "Постройка встаёт по земле, как её несёшь");
            MenuTabs.Refresh();
        }

        internal static string SnapCaption()
        {
            return "Прилипание: " + (Snapping.On ? "вкл" : "выкл");
        }

        internal static void ToggleSnap()
        {
            Snapping.On = !Snapping.On;
            Notice.Say(Snapping.On ? "Постройка в руках цепляется к деталям рядом" : "Постройка встаёт, куда её несёшь");
            MenuTabs.Refresh();
        }

        internal static string ClearCaption()
        {
            // Three states: off while the flag is clear; otherwise full clearing where ClearsAll
            // holds, else undergrowth only.
            return "Разрушать: " + (!_clear ? "выкл" : ClearsAll ? "вкл" : "только подлесок");
        }

        internal static void ToggleClear()
        {
            // The notice below reads the flipped value, so it announces the state just chosen.
            _clear = !_clear;
            Notice.Say(!_clear ? "Под постройкой ничего не сносится" : ClearsAll ? "Под постройкой снесутся деревья и камни —\n«Отменить постройку» их не вернёт" : "Под постройкой уберётся подлесок:\nдеревья и камни сносить игрокам админ не разрешил");
            MenuTabs.Refresh();
        }
    }
}
