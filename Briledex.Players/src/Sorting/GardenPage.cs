using System;
using System.Collections.Generic;
using System.Globalization;
using Briledex.Core.Sorting;
using Briledex.Core.Ui;
using UnityEngine;
using UnityEngine.Events;
using static Briledex.Core.Ui.MenuTabs;

namespace Briledex.Players.Sorting
{
    // The garden settings of one zone: which garden options are on, and the limits
    // on beds, crops and seeds. Only the zone's owner or an admin may change them.
    internal static class GardenPage
    {
        /// <summary>
        /// Set from outside; while it is null, Chosen finds no zone and every per-zone answer on
        /// this page reads as if the zone were gone.
        /// </summary>
        internal static Section Section;

        /// <summary>
        /// Row keys start with this prefix so Chosen can tell a zone row from the header rows,
        /// which carry a null key.
        /// </summary>
        private const string ZoneKey = "garden:";

        internal static Entry Keep, Seeds;

        internal static IReadOnlyList<Row> Rows()
        {
            // The first row is always the status line, even when the server holds no zones.
            var rows = new List<Row>
            {
                new Row(Now(), null, (string)null)
            };

            // Own zones first, then the others, each group under a header with its count.
            var mine = new List<SortZone>();
            // Every zone lands in exactly one of the two lists, so the two header counts add up to
            // the number of zones.
            var seen = new List<SortZone>();
            foreach (var zone in ZoneBook.All)
                (ZoneBook.Mine(zone) ? mine : seen).Add(zone);

            if (mine.Count > 0)
            {
                rows.Add(new Row("Мои зоны", null, mine.Count.ToString(CultureInfo.InvariantCulture)));
                foreach (var zone in mine) rows.Add(Tile(zone));
            }

            if (seen.Count > 0)
            {
                // The second header says the player was added to these zones only when the local
                // player has a name of their own.
                rows.Add(new Row(ZoneBook.Me.Length > 0 ? "Меня вписали" : "Зоны",
                    null, seen.Count.ToString(CultureInfo.InvariantCulture)));
                foreach (var zone in seen) rows.Add(Tile(zone));
            }

            return rows;
        }

        internal static string Empty() => "Зон пока нет: поставь её в «Зонах сортировки»";

        // One zone, chosen by its key.
        private static Row Tile(SortZone zone) =>
            new Row(ZoneBook.Title(zone), ZoneKey + zone.Id, (string)null);

        // Whose garden is being worked: the zone the local player stands in, if any.
        private static string Now()
        {
            // Until the server has answered, no zone can be driven, so this is said before
            // anything else.
            if (!ZoneBook.Heard) return "Сервер не держит зон сортировки";
            var local = Player.m_localPlayer;
            var on = local != null ? ZoneBook.Driving(local.transform.position) : null;
            if (on == null) return "Огородом занят тот, кто разбирает зону";
            return "Сейчас: огород «" + ZoneBook.Title(on) + "» на тебе";
        }

        private static SortZone Chosen()
        {
            var key = Section?.ChosenKey;
            // Header rows and rows of other pages are not zones; a key without the prefix yields
            // null, not an error.
            if (key == null || !key.StartsWith(ZoneKey, StringComparison.Ordinal)) return null;

            // A zone removed on the server since the row was drawn also gives null here, through
            // Find.
            return !int.TryParse(key.Substring(ZoneKey.Length), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int id) ? null : ZoneBook.Find(id);
        }

        // The chosen zone's garden status, when the local player is the one driving it.
        internal static string ZoneNow()
        {
            var zone = Chosen();
            if (zone == null) return "Этой зоны на сервере уже нет";

            var local = Player.m_localPlayer;
            // Status is only read when the zone under the player is the chosen one; a garden seen
            // elsewhere says nothing about this zone.
            var on = local != null && ZoneBook.Driving(local.transform.position) == zone;
            var now = on ? Garden.Status(zone.Id) : null;
            // With no status and Drive off, another player is working the garden; with Drive on,
            // the text waits for the next five-second look.
            if (now == null && !zone.Drive)
                return "Огородом занят тот, кто разбирает зону, — сейчас не ты";
            return now ?? "Огород смотрится раз в 5 секунд, пока ты рядом";
        }

        // What the chosen zone does with its garden, told in plain words, and who may change it.
        internal static string About()
        {
            var zone = Chosen();
            if (zone == null) return "";

            // Each limit at 0 or below reads as no limit, matching GardenPlan.BedsWanted.
            var text = "«" + ZoneBook.Title(zone) + "»: засевается не больше " + Limit(zone.BedCap, "грядок") +
                ", каждой культуры — до " + Limit(zone.CropKeep, "на складе") +
                ", семян каждого вида — до " + Limit(zone.SeedKeep, "на складе") +
                ". Семена и урожай — в её сундуках с полками, кроме личных и «не для наполнения»:";

            foreach (var kind in GardenKinds.Order)
                text += "\n" + GardenKinds.Title(kind) + " — " + GardenKinds.Means(kind);

            text += "\nСемена — то, что ложится на полку «Семена». Огород смотрит только на склад: " +
                "меньше предела — сажает сразу всю недостачу, и семенные грядки тоже под то, " +
                "что ждёт посадки; ждёт урожай этих грядок, складывает его в сундуки и снова смотрит на склад. " +
                "Созревшее собирается всегда";

            // The editing hint is added only for players who may not change the zone, so owners
            // and admins never see it.
            if (!ZoneBook.MayEdit(zone)) text += "\nНастраивает хозяин зоны или админ";
            return text;
        }

        // 0 is what GardenPlan says without a limit; any other figure says what it is.
        private static string Limit(int limit, string what) =>
            limit <= 0 ? "без предела" : limit.ToString(CultureInfo.InvariantCulture) + " " + what;

        internal static string Caption(int kind)
        {
            var zone = Chosen();
            // Garden is a bit set and kind is one of its bits; a gone zone shows every option as
            // off.
            return GardenKinds.Title(kind) + (zone != null && (zone.Garden & kind) != 0 ? ": вкл" : ": выкл");
        }

        // A switch goes to the server with the zone's other numbers left as they stand.
        internal static void Toggle(int kind)
        {
            var held = Editable();
            if (held == null) return;

            // The switch is made on a copy, so the zone held here stays as the server last told it
            // until the server answers.
            var zone = held.Copy();
            // XOR flips only this option's bit; pressing the same option twice brings the zone
            // back to where it was.
            zone.Garden ^= kind;
            ZoneWire.Put(zone);
            Plugin.Log.LogInfo("Sorting: asked the server for zone " + held.Id + ": " + Says(zone) + ".");
        }

        internal static string ChosenKeep()
        {
            var zone = Chosen();
            return zone?.CropKeep.ToString(CultureInfo.InvariantCulture) ?? "";
        }

        internal static string ChosenSeeds()
        {
            var zone = Chosen();
            return zone?.SeedKeep.ToString(CultureInfo.InvariantCulture) ?? "";
        }

        internal static string ChosenBeds()
        {
            var zone = Chosen();
            return zone?.BedCap.ToString(CultureInfo.InvariantCulture) ?? "";
        }

        // All three limits are read together and one Put carries all three to the server.
        internal static void SetLimits(string beds)
        {
            var held = Editable();
            if (held == null) return;

            // The first bad field stops the call before anything is sent, so a partly valid form
            // never changes some of the limits and not the others.
            if (!Read(Keep?.Text, held.CropKeep, "Урожая на складе", out int harvest)) return;
            if (!Read(Seeds?.Text, held.SeedKeep, "Семян на складе", out int seeds)) return;
            if (!Read(beds, held.BedCap, "Количество грядок", out int grown))
                return;

            // If nothing differs, no Put is sent; the player is told the limits are already so.
            if (harvest == held.CropKeep && seeds == held.SeedKeep && grown == held.BedCap)
            {
                Notice.Say("Пределы огорода и так такие");
                return;
            }

            // The limits are written to a copy, as in Toggle, so the held zone changes only
            // through the server's answer.
            var zone = held.Copy();
            zone.CropKeep = harvest;
            zone.SeedKeep = seeds;
            zone.BedCap = grown;
            ZoneWire.Put(zone);
            Plugin.Log.LogInfo("Sorting: asked the server for zone " + held.Id + ": " + Says(zone) + ".");
        }

        // An empty field keeps the limit it had.
        private static bool Read(string typed, int now, string what, out int limit)
        {
            typed = (typed ?? "").Trim();
            // Set before parsing, so a blank field returns the current limit.
            limit = now;
            if (typed.Length == 0) return true;

            // NumberStyles.None allows no sign, spaces or separators, so only digits from 0 to
            // 100000 pass; "-5" and "1 000" are refused.
            if (int.TryParse(typed, NumberStyles.None, CultureInfo.InvariantCulture, out limit)
                && limit <= GardenKinds.MostLimit) return true;

            // TryParse leaves 0 in limit when it fails, so the current value is put back before
            // returning false.
            limit = now;
            Notice.Say("«" + what + "»: число от 0 до " + GardenKinds.MostLimit.ToString(CultureInfo.InvariantCulture) +
                "; 0 — без предела");
            return false;
        }

        private static string Says(SortZone zone) => GardenKinds.Say(zone.Garden, zone.CropKeep, zone.SeedKeep, zone.BedCap);

        // The chosen zone, if it still exists and the local player may change it.
        private static SortZone Editable()
        {
            var zone = Chosen();
            // Both refusals tell the player why, so callers just return on null.
            if (zone == null) { Notice.Say("Этой зоны на сервере уже нет"); return null; }
            if (ZoneBook.MayEdit(zone)) return zone;

            Notice.Say("Зону настраивает её хозяин или админ");
            return null;
        }
    }
}
