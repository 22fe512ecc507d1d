using System.Collections.Generic;
using Briledex.Core.Net;
using Briledex.Core.Placement;
using Briledex.Core.Ui;
using UnityEngine;

namespace Briledex.Players.Building
{
    /// <summary>The «Сундуки» page: one chest of the game's own kinds, or a pair side by side,
    /// into the hand. It goes through Builder as plain parts, so the resource bill and the
    /// server's chest price for runes are Builder's own.</summary>
    internal static class Chests
    {
        // The game's chest pieces, in the order the kind toggle walks them.
        private static readonly string[] Prefabs = { "piece_chest_wood", "piece_chest", "piece_chest_blackmetal" };
        private static readonly string[] Names = { "деревянный", "укреплённый", "чёрный металл" };

        // Half a chest's width when its colliders gave no width, so a pair never stands in one place.
        private const float Half = 0.5f;

        private static int _kind;
        private static bool _pair;

        internal static string KindCaption() { return "Сундук: " + Names[_kind]; }
        internal static string ModeCaption() { return "Сколько: " + (_pair ? "пара" : "один"); }
        internal static string PlaceCaption() { return "Поставить " + (_pair ? "пару" : "сундук"); }

        internal static void NextKind()
        {
            _kind = (_kind + 1) % Prefabs.Length;
            MenuTabs.Refresh();
        }

        internal static void ToggleMode()
        {
            _pair = !_pair;
            MenuTabs.Refresh();
        }

        internal static void Place() { Put(false); }

        internal static void PlaceForRunes() { Put(true); }

        /// <summary>How high a chest's pivot stands over its base, so the base sits on the
        /// ground the way the game's own placing puts it.</summary>
        internal static float Lift(GameObject chest)
        {
            return Footing.PivotAboveBase(chest);
        }

        internal static string About()
        {
            string about = "Сундук встаёт основанием на землю; пара — два рядом, бок к боку, и ставятся вместе";
            // A build that nobody pays for costs nothing either way, so prices are not told then.
            if (!Rules.PaysForBuilds)
                return about + "\nПостройки сейчас даром — сундуки тоже";
            int price = Limits.PriceChest.Value;
            return about + "\n«Поставить» — за ресурсы из сумки" + (Rules.PlayersChests ? " и сундуков рядом" : "")
                 + "\n«За руны» — " + (price > 0
                     ? Words.Runes(price) + " за сундук, пара — вдвое; ресурсов не берёт"
                     : "не поставить: цены на сервере нет");
        }

        private static void Put(bool forRunes)
        {
            ZNetScene scene = ZNetScene.instance;
            if (Player.m_localPlayer == null || scene == null)
            {
                Notice.Say("Сначала зайди в мир");
                return;
            }
            // Only one held build runs at a time.
            if (Builder.Running)
            {
                Notice.Say("Подожди: ещё строится прошлая постройка");
                return;
            }
            GameObject chest = scene.GetPrefab(Prefabs[_kind]);
            if (chest == null)
            {
                Notice.Say("Сундука «" + Names[_kind] + "» в этой игре нет");
                Plugin.Log.LogWarning("Chests: no prefab " + Prefabs[_kind] + " in this game.");
                return;
            }

            float lift = Lift(chest);
            var parts = new List<Part>();
            if (_pair)
            {
                // Side to side: the first one's right edge and the second one's left edge meet
                // under the pivot of the pair.
                Footing.Span span = Footing.Measure(chest);
                parts.Add(new Part { Prefab = Prefabs[_kind], X = -Mathf.Max(span.MaxX, Half), Y = lift, Qw = 1 });
                parts.Add(new Part { Prefab = Prefabs[_kind], X = Mathf.Max(-span.MinX, Half), Y = lift, Qw = 1 });
            }
            else
                parts.Add(new Part { Prefab = Prefabs[_kind], Y = lift, Qw = 1 });

            string label = _pair ? "пара сундуков" : "сундук";
            // Checked before holding, so nothing is held that the server will not sell.
            string refusal = forRunes ? Builder.RunesRefusal(parts, false, label) : null;
            if (refusal != null)
            {
                Notice.Say(refusal);
                return;
            }
            Builder.Hold(parts, label, forRunes: forRunes);
            Notice.Say("В руках: " + label + ", " + Names[_kind] + (forRunes ? ", за руны" : "")
                     + "\nЛКМ — поставить, Shift+ЛКМ — и ещё, Esc — убрать\n"
                     + "Q и E — повернуть, P — закрепить");
        }
    }
}
