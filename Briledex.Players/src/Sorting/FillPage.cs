/*
 * Builds the text and actions of a fill screen for sorting areas: a list of rows, then status
 * lines and switches for the area the Section has chosen. Rows splits ZoneBook.All into the
 * player's own areas and the rest, and lists each group under a header that shows its count. Each
 * tile row carries a key made of ZoneKey plus the area id, and Chosen turns that key back into an
 * area for the per-area methods. The status getters give empty text unless the local player is
 * filling the chosen area now. Changes go out as an edited copy through ZoneWire.Put.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Briledex.Core.Sorting;
using Briledex.Core.Ui;
using static Briledex.Core.Ui.MenuTabs;
using UnityEngine;

namespace Briledex.Players.Sorting
{
    /// <summary>
    /// The Sorting list's "Наполнение" screen: the area to fill, what it is
    /// filled by, and a button for each kind it may fill.
    /// </summary>
    internal static class FillPage
    {
        /// <summary>
        /// Chosen reads ChosenKey through ?., so while this is null every per-area method acts as
        /// if the area no longer exists.
        /// </summary>
        internal static Section Section;

        /// <summary>
        /// Prefix of each tile key: area id 7 gives "fill:7", and Chosen strips the prefix to parse
        /// 7 again.
        /// </summary>
        const string ZoneKey = "fill:";

        internal static IReadOnlyList<Row> Rows()
        {
            // The first row says what is filled now.
            List<Row> rows = new List<Row> { new Row(Now(), null) };

            // Each area lands in exactly one group, chosen by ZoneBook.Mine, and keeps the order
            // it has in ZoneBook.All.
            List<SortZone> mine = new List<SortZone>();
            List<SortZone> rest = new List<SortZone>();
            foreach (SortZone zone in ZoneBook.All)
            {
                (ZoneBook.Mine(zone) ? mine : rest).Add(zone);
            }
            if (mine.Count > 0)
            {
                // Header rows have a null key, so choosing one gives Chosen nothing to parse.
                rows.Add(new Row("Мои зоны", null, mine.Count.ToString(CultureInfo.InvariantCulture)));
                foreach (SortZone zone in mine)
                {
                    rows.Add(Tile(zone));
                }
            }
            if (rest.Count > 0)
            {
                rows.Add(new Row(ZoneBook.Me.Length > 0 ? "Меня вписали" : "Зоны", null, rest.Count.ToString(CultureInfo.InvariantCulture)));
                foreach (SortZone zone in rest)
                {
                    rows.Add(Tile(zone));
                }
            }
            // With no areas at all, only the first status row is returned.
            return rows;
        }

        internal static string Empty()
        {
            return "Зон пока нет: поставь её в «Зонах сортировки»";
        }

        static Row Tile(SortZone zone)
        {
            return new Row(ZoneBook.Title(zone), ZoneKey + zone.Id.ToString(CultureInfo.InvariantCulture));
        }

        static string Now()
        {
            // This is checked before any position lookup, so until ZoneBook.Heard is set the row
            // only reports that there are no areas.
            if (!ZoneBook.Heard)
            {
                return "Сервер не держит зон сортировки";
            }
            Player me = Player.m_localPlayer;
            // With no local player, driving stays null and the general text is shown.
            SortZone driving = me != null ? ZoneBook.Driving(me.transform.position) : null;
            return driving == null ? "Наполняет тот, кто разбирает зону" : "Сейчас: наполняешь «" + ZoneBook.Title(driving) + "»";
        }

        static SortZone Chosen()
        {
            string key = Section?.ChosenKey;
            // Keys without the prefix, under ordinal comparison, are not tiles of this page and
            // give no area.
            if (key == null || !key.StartsWith(ZoneKey, StringComparison.Ordinal))
            {
                return null;
            }
            int id;
            // A suffix that does not parse, or an id that ZoneBook.Find no longer knows, gives
            // null, which callers report as the area being gone.
            return int.TryParse(key.Substring(ZoneKey.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                ? ZoneBook.Find(id)
                : null;
        }

        internal static string Info()
        {
            SortZone chosen = Chosen();
            if (chosen == null)
            {
                return "Этой зоны на сервере уже нет";
            }
            string info = "«" + ZoneBook.Title(chosen) + "» берёт из своих сундуков с полками — кроме личных и «не для наполнения»:";
            // One line per kind, in FillKinds.Order, each with its title and what it means.
            foreach (int kind in FillKinds.Order)
            {
                info += "\n" + FillKinds.Title(kind) + " — " + FillKinds.Means(kind);
            }
            if (!ZoneBook.MayEdit(chosen))
            {
                info += "\nНастраивает хозяин зоны или админ";
            }
            return info;
        }

        // The chosen area, if the player is filling it now; else none.
        static SortZone Filled()
        {
            SortZone chosen = Chosen();
            Player me = Player.m_localPlayer;
            // Status is shown only when the area driven at the player's current position is the
            // chosen one. Choosing an area elsewhere gives null here.
            return chosen != null && me != null && ZoneBook.Driving(me.transform.position) == chosen ? chosen : null;
        }

        internal static string ZoneNow()
        {
            SortZone chosen = Chosen();
            if (chosen == null)
            {
                return "Этой зоны на сервере уже нет";
            }
            if (Filled() == null)
            {
                // The player is not filling this area, so the text depends only on the area's
                // Drive flag.
                return chosen.Drive ? "Наполняется, пока ты рядом" : "Наполняет тот, кто разбирает зону, — сейчас не ты";
            }
            // Fill is a bit set of kinds, so 0 means no kind is switched on.
            return chosen.Fill == 0 ? "Наполнение выключено: включи, что наполнять" : "Сейчас наполняешь её ты — что было, ниже";
        }

        internal static string Stations()
        {
            SortZone filled = Filled();
            // Unlike Coal, Lacking and NoRoom, this one also stays empty when no kind is on.
            return filled == null || filled.Fill == 0 ? "" : ZoneFill.Stations(filled.Id);
        }

        internal static string Coal()
        {
            SortZone filled = Filled();
            return filled == null ? "" : ZoneFill.Coal(filled.Id);
        }

        internal static string Lacking()
        {
            SortZone filled = Filled();
            return filled == null ? "" : ZoneFill.Lacks(filled.Id);
        }

        internal static string NoRoom()
        {
            SortZone filled = Filled();
            return filled == null ? "" : ZoneFill.NoRoom(filled.Id);
        }

        internal static string Meads()
        {
            SortZone filled = Filled();
            // Only shown when the Meads bit is set. Hives and Tames below test their own bits the
            // same way.
            return filled == null || (filled.Fill & FillKinds.Meads) == 0 ? "" : ZoneMeads.Status(filled.Id);
        }

        internal static string Hives()
        {
            SortZone filled = Filled();
            return filled == null || (filled.Fill & FillKinds.Hives) == 0 ? "" : ZoneHives.Status(filled.Id);
        }

        internal static string Tames()
        {
            SortZone filled = Filled();
            return filled == null || (filled.Fill & FillKinds.Tames) == 0 ? "" : ZoneTames.Status(filled.Id);
        }

        internal static string Caption(int kind)
        {
            SortZone chosen = Chosen();
            // When no area is chosen, every kind reads as off.
            return FillKinds.Title(kind) + (chosen != null && (chosen.Fill & kind) != 0 ? ": вкл" : ": выкл");
        }

        internal static void Toggle(int kind)
        {
            SortZone zone = Chosen();
            if (zone == null)
            {
                Notice.Say("Этой зоны на сервере уже нет");
                return;
            }
            if (!ZoneBook.MayEdit(zone))
            {
                Notice.Say("Зону настраивает её хозяин или админ");
                return;
            }
            // The change is made on a copy, so the chosen area keeps its old Fill, and only what
            // ZoneWire.Put sends carries the change.
            SortZone copy = zone.Copy();
            // XOR flips only the kind's bit: Fill 0b0101 with kind 0b0100 gives 0b0001, and a
            // second toggle restores 0b0101.
            copy.Fill ^= kind;
            ZoneWire.Put(copy);
            Plugin.Log.LogInfo("Sorting: asked the server for zone " + zone.Id + " to fill " + FillKinds.Say(copy.Fill, copy.CoalKeep) + ".");
        }

        internal static string ChosenCoal()
        {
            // With no chosen area the field is blank instead of showing a number.
            return Chosen()?.CoalKeep.ToString(CultureInfo.InvariantCulture) ?? "";
        }

        internal static void SetCoal(string typed)
        {
            SortZone zone = Chosen();
            if (zone == null)
            {
                Notice.Say("Этой зоны на сервере уже нет");
                return;
            }
            if (!ZoneBook.MayEdit(zone))
            {
                Notice.Say("Зону настраивает её хозяин или админ");
                return;
            }
            // A null input becomes empty, and trimming lets " 40 " pass as 40.
            typed = (typed ?? "").Trim();
            int keep;
            // NumberStyles.None refuses signs and spaces inside, so "-5" and "+5" are rejected;
            // the range is 0 up to GardenKinds.MostLimit. A number too large for int also fails the
            // parse and gets the same message.
            if (typed.Length == 0 || !int.TryParse(typed, NumberStyles.None, CultureInfo.InvariantCulture, out keep) || keep > GardenKinds.MostLimit)
            {
                Notice.Say("«Угля на складе»: число от 0 до " + GardenKinds.MostLimit + "; 0 — без предела");
                return;
            }
            // An unchanged value sends nothing. For example, CoalKeep 0 and typed "0" only says
            // there is already no limit.
            if (keep == zone.CoalKeep)
            {
                Notice.Say(keep > 0 ? "Угля и так держим " + keep : "Предела угля и так нет");
                return;
            }
            SortZone copy = zone.Copy();
            // Only CoalKeep changes; the copy keeps the area's current Fill bits.
            copy.CoalKeep = keep;
            ZoneWire.Put(copy);
            Plugin.Log.LogInfo("Sorting: asked the server for zone " + zone.Id + " to fill " + FillKinds.Say(copy.Fill, copy.CoalKeep) + ".");
        }
    }
}
