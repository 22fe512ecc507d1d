/*
 * Holds the road-building choices in static fields shared by two menu pages. Options that depend
 * on admin status or server rules have On properties, so a stored true only counts while it is
 * allowed. Width and torch spacing are typed text, parsed by Number and clamped. Order copies the
 * current state into a LongRoads.Order. Every toggle goes through Set, which applies the change,
 * raises Changed and refreshes the menus.
 */
using System;
using System.Globalization;
using Briledex.Core.Net;
using Briledex.Core.Ui;
using UnityEngine;

namespace Briledex.Core.Terrain
{
    // Road-building settings shared by the workbench and the long roads table.
    internal static class RoadSettings
    {
        /// <summary>
        /// The characters the two Input rows in AddTo accept.
        /// </summary>
        internal const string Digits = "0123456789";
        internal const string Decimals = "0123456789,.";
        internal const float DefaultWidth = 3f;
        internal const float MinWidth = 1f;
        internal const float MaxWidth = 8f;

        /// <summary>
        /// Holds the typed text that WidthOf reads through Text.
        /// </summary>
        internal static readonly MenuTabs.Shared Width = new MenuTabs.Shared();
        internal static readonly MenuTabs.Shared TorchStep = new MenuTabs.Shared();

        internal static bool Paved = true;

        internal static bool Smooth;
        internal static bool Clear;
        internal static int Torch;   // an index into Torches.Prefabs — 0 is none
        internal static bool Forever;    // admin only
        internal static bool GoRound = true;

        internal static bool Bridge;
        internal static bool BridgeRoof;

        internal static bool Solid;    // admin only

        /// <summary>
        /// Combines the stored choice with permission at each read, so a permission change takes
        /// effect without the toggle moving.
        /// </summary>
        internal static bool SmoothOn => Smooth && (Access.IsAdmin || Rules.PlayersLevel);
        internal static bool ClearOn => Clear && (Access.IsAdmin || Rules.PlayersClear);

        internal static bool ForeverOn => Forever && Access.IsAdmin;
        internal static bool SolidOn => Solid && Access.IsAdmin;

        internal static event Action Changed;

        /// <summary>
        /// Index 0 has a null prefab, so it means no torch.
        /// </summary>
        internal static bool TorchChosen => Torches.Prefabs[Torch] != null;
        internal static string TorchTitle => Torches.Names[Torch];

        /// <summary>
        /// Empty or unreadable text gives 3 before clamping to 1..8, so "12" becomes 8 and "2,5"
        /// becomes 2.5.
        /// </summary>
        internal static float WidthOf() =>
            Mathf.Clamp(Number(Width.Text, DefaultWidth), MinWidth, MaxWidth);

        /// <summary>
        /// The same rule applied to the torch step, with Torches' default and limits.
        /// </summary>
        internal static float SpacingOf() =>
            Mathf.Clamp(Number(TorchStep.Text, Torches.DefaultSpacing), Torches.MinSpacing, Torches.MaxSpacing);

        /// <summary>
        /// Takes the On values, so the order carries what is permitted at the moment of the call.
        /// </summary>
        internal static LongRoads.Order Order() => new LongRoads.Order
        {
            Width = WidthOf(), Paved = Paved, Smooth = SmoothOn, Clear = ClearOn,
            Round = GoRound, Torch = Torch, Spacing = SpacingOf(), Forever = ForeverOn,
            Bridge = Bridge, BridgeRoof = BridgeRoof, Solid = SolidOn
        };

        internal static string KindCaption() => Paved ? "Кладка: каменная" : "Кладка: земляная";
        internal static string SmoothCaption() => "Сглаживать: " + (Smooth ? "вкл" : "выкл");
        internal static string ClearCaption() => "Сносить: " + (Clear ? "вкл" : "выкл");
        internal static string RoundCaption() => "Обходить: " + (GoRound ? "вкл" : "выкл");
        internal static string TorchCaption() => "Факелы: " + TorchTitle;

        /// <summary>
        /// A non-admin sees the admin-only text whatever is stored.
        /// </summary>
        internal static string ForeverCaption() =>
            "Вечные факелы: " + (!Access.IsAdmin ? "только админу" : Forever ? "вкл" : "выкл");

        internal static string BridgeCaption() => "Над водой: " + (Bridge ? "мост" : "насыпь");
        internal static string BridgeRoofCaption() => "Крыша моста: " + (BridgeRoof ? "да" : "нет");
        internal static string SolidCaptionWithBridges() => "Неразрушаемые факелы и мосты: " + SolidWord();

        internal static string SolidCaptionTorches() => "Неразрушаемые факелы: " + SolidWord();

        private static string SolidWord() => !Access.IsAdmin ? "только админу" : Solid ? "да" : "нет";

        internal static void ToggleKind() => Set(() => Paved = !Paved);
        internal static void ToggleRound() => Set(() => GoRound = !GoRound);
        /// <summary>
        /// Cycles through the torch list and wraps back to 0.
        /// </summary>
        internal static void NextTorch() => Set(() => Torch = (Torch + 1) % Torches.Prefabs.Length);

        internal static void ToggleForever()
        {
            // A refusal leaves Forever unchanged and raises no Changed.
            if (!Access.IsAdmin) { Notice.Say("Вечные факелы ставит только админ"); return; }
            Set(() => Forever = !Forever);
        }

        internal static void ToggleBridge() => Set(() => Bridge = !Bridge);
        internal static void ToggleBridgeRoof() => Set(() => BridgeRoof = !BridgeRoof);

        internal static void ToggleSolid()
        {
            if (!Access.IsAdmin) { Notice.Say("Неразрушаемые факелы ставит только админ:\nтакой факел потом не убрать никому, кроме него"); return; }
            Set(() => Solid = !Solid);
            // This runs after the toggle, so the notice describes the new state.
            Notice.Say(Solid
                ? "Факелы и мосты дороги — неразрушаемые: ни удар, ни дождь, ни опора их не сломают,\nа молотом их разберёт только админ в режиме отладки"
                : "Факелы и мосты дороги — как всякая постройка");
        }

        internal static void ToggleSmooth()
        {
            // The permission check applies only when switching on; switching off is always
            // allowed.
            if (!Smooth && !Access.IsAdmin && !Rules.PlayersLevel)
            { Notice.Say("Сглаживание — это выравнивание земли,\nа его игрокам закрыл админ"); return; }
            Set(() => Smooth = !Smooth);
        }

        internal static void ToggleClear()
        {
            if (!Clear && !Access.IsAdmin && !Rules.PlayersClear)
            { Notice.Say("Сносить деревья и камни дорожкам игроков\nзапретил админ. Подлесок она убирает и так"); return; }
            Set(() => Clear = !Clear);
        }

        // The rows both pages share; `own` adds the page's own rows after the width, `water` the bridge toggles.
        internal static MenuTabs.Section AddTo(MenuTabs.Section section, Action<MenuTabs.Section> own = null, bool water = false)
        {
            // The width row comes first, then the page's own rows, then the shared toggles.
            section
                .Heading("Как класть").Input("Ширина, м", "3, если пусто", Decimals, 3, Width);
            own?.Invoke(section);
            section
                .Toggle(KindCaption, ToggleKind)
                .Toggle(SmoothCaption, ToggleSmooth)
                .Toggle(ClearCaption, ToggleClear)
                .Toggle(RoundCaption, ToggleRound);
            if (water)
                section.Toggle(BridgeCaption, ToggleBridge).Toggle(BridgeRoofCaption, ToggleBridgeRoof);
            // The cast gives the conditional a delegate type, which two bare method groups lack.
            section
                .Toggle(water ? (Func<string>)SolidCaptionWithBridges : SolidCaptionTorches, ToggleSolid);
            return section
                .Heading("Факелы").Toggle(TorchCaption, NextTorch).Toggle(ForeverCaption, ToggleForever)
                .Input("Шаг факелов, м", "10, если пусто", Digits, 2, TorchStep);
        }

        // One rule for both places: comma and dot are the same thing, and anything that is not a number is the default.
        internal static float Number(string typed, float fallback)
        {
            // Null counts as empty; the comma becomes a dot before invariant parsing, so "1,5"
            // gives 1.5, while "1,5.2" turns into "1.5.2" and falls back.
            typed = (typed ?? "").Trim().Replace(',', '.');
            if (typed.Length == 0
                || !float.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                || float.IsNaN(value) || float.IsInfinity(value))
                return fallback;
            return value;
        }

        private static void Set(Action change)
        {
            change();
            // Listeners and menus are updated only after the change is applied, so they read the
            // new values.
            Changed?.Invoke();
            MenuTabs.Refresh();
        }
    }
}
