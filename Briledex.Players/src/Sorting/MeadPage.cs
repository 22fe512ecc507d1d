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
    // The mead orders of one zone: how many bottles of each mead the zone keeps
    // in stock. The page first lists the zones, then the meads of the one entered.
    internal static class MeadPage
    {
        internal static Section Section;

        /// <summary>
        /// Order row keys are "mead:" + zone id + ":" + base name; Chosen splits them at the first
        /// colon after the prefix.
        /// </summary>
        private const string Key = "mead:";
        /// <summary>
        /// Zone row keys only tell rows apart; entering a zone runs through the row's action, not
        /// Chosen.
        /// </summary>
        private const string ZoneKey = "zone:";

        /// <summary>
        /// Bit of SortZone.Fill that turns meads on for a zone.
        /// </summary>
        private const int MeadFill = FillKinds.Meads;
        private const int MaxKeep = MeadOrders.MostKeep;
        /// <summary>
        /// Limits how many different bases one zone can order; changing an existing order is still
        /// allowed at the cap.
        /// </summary>
        private const int MaxMeads = MeadOrders.MostKinds;

        // The zone whose list is shown; 0 is the list of zones.
        private static int _zone;

        internal static IReadOnlyList<Row> Rows()
        {
            var rows = new List<Row> { new Row(Now(), null, (string)null) };

            // A zone removed on the server while its list was open sends the page back to the list
            // of zones.
            Briledex.Core.Sorting.SortZone zone = _zone != 0 ? ZoneBook.Find(_zone) : null;
            if (zone == null)
            {
                _zone = 0;
                AddZones(rows);
                return rows;
            }

            rows.Add(new Row("Все зоны", ZoneKey + "all", () => Enter(0)));
            // The count is the number of ordered bases, not of bottles.
            rows.Add(new Row(ZoneBook.Title(zone), null,
                zone.Meads.Count > 0 ? "держим " + zone.Meads.Count : null));

            var drinks = ZoneMeads.All;
            if (drinks.Count == 0)
            {
                rows.Add(Row.Note("Медовухи", "Зайди в мир"));
                return rows;
            }

            // The meads this client knows the recipe of, and any that already has an order,
            // with its count shown.
            var me = Player.m_localPlayer;
            int listed = 0;
            foreach (var mead in drinks)
            {
                // A base with no order reads as 0.
                zone.Meads.TryGetValue(mead.Base, out int keep);
                // A base is hidden only when it has no order and the local player does not know
                // its recipe; an order stays visible after the recipe is lost.
                if (keep <= 0 && !ZoneMeads.Known(me, mead)) continue;

                rows.Add(new Row(mead.Title + (keep > 0 ? " — " + keep : ""),
                    Key + zone.Id + ":" + mead.Base, (string)null));
                listed++;
            }

            // An order of a base the game does not know is still listed by its name.
            foreach (var pair in zone.Meads)
            {
                // Bases the game knows were listed in the loop above; only unknown ones are added
                // here, so none appears twice.
                if (ZoneMeads.Of(pair.Key) != null) continue;

                rows.Add(new Row(pair.Key + " — " + pair.Value,
                    Key + zone.Id + ":" + pair.Key, (string)null));
                listed++;
            }

            // Counts both loops, so the note appears only when nothing at all was listed.
            if (listed == 0)
                rows.Add(Row.Note("Рецептов нет", "Рецептов основ медовух у тебя ещё нет"));

            return rows;
        }

        // The zones of the server: own ones first, then the others, each under a header with its count.
        private static void AddZones(List<Row> rows)
        {
            var mine = new List<Briledex.Core.Sorting.SortZone>();
            var seen = new List<Briledex.Core.Sorting.SortZone>();
            foreach (var zone in ZoneBook.All)
                (ZoneBook.Mine(zone) ? mine : seen).Add(zone);

            if (mine.Count > 0)
            {
                rows.Add(new Row("Мои зоны", null,
                    mine.Count.ToString(CultureInfo.InvariantCulture)));
                foreach (var zone in mine) rows.Add(Tile(zone));
            }

            if (seen.Count > 0)
            {
                rows.Add(new Row(ZoneBook.Me.Length > 0 ? "Меня вписали" : "Зоны",
                    null, seen.Count.ToString(CultureInfo.InvariantCulture)));
                foreach (var zone in seen) rows.Add(Tile(zone));
            }

            if (mine.Count + seen.Count == 0)
                rows.Add(Row.Note("Зон нет", Empty()));
        }

        private static Row Tile(Briledex.Core.Sorting.SortZone zone)
        {
            // Copied into a local so the row's action enters this zone and not one held by a
            // shared variable.
            int id = zone.Id;
            return new Row(ZoneBook.Title(zone), ZoneKey + id, () => Enter(id));
        }

        // Switches the page to a zone's list, or back to the zones with 0, and redraws it.
        private static void Enter(int zoneId)
        {
            _zone = zoneId;
            // Rows depend on _zone, so the page is redrawn to show the new list.
            MenuTabs.Refresh();
        }

        // Called when the window opens: it starts again from the list of zones.
        internal static void Opened() => _zone = 0;

        internal static string Empty() => "Зон пока нет: поставь её в «Зонах сортировки»";

        private static string Now()
        {
            if (!ZoneBook.Heard) return "Сервер не держит зон сортировки";

            var zone = Driving();
            if (zone == null) return "Медовухи варит тот, кто разбирает зону";

            if ((zone.Fill & MeadFill) == 0)
                return "В «" + ZoneBook.Title(zone) + "» медовухи выключены — «Настройка зоны»";

            return "Сейчас: медовухи «" + ZoneBook.Title(zone) + "» на тебе";
        }

        // The zone the local player stands in, if any.
        private static Briledex.Core.Sorting.SortZone Driving()
        {
            var local = Player.m_localPlayer;
            return local != null ? ZoneBook.Driving(local.transform.position) : null;
        }

        // The chosen order: the zone, and the base name after the zone's colon;
        // null if the key is not an order or the zone is not there any more.
        private static Briledex.Core.Sorting.SortZone Chosen(out string baseName)
        {
            baseName = null;
            var key = Section?.ChosenKey;
            if (key == null || !key.StartsWith(Key, StringComparison.Ordinal)) return null;

            var rest = key.Substring(Key.Length);
            int colon = rest.IndexOf(':');
            // A colon first or last leaves an empty zone id or base name; both are refused.
            if (colon <= 0 || colon == rest.Length - 1) return null;

            if (!int.TryParse(rest.Substring(0, colon),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int zoneId)) return null;

            baseName = rest.Substring(colon + 1);
            // The base name may itself contain colons, since only the first one splits the key.
            return ZoneBook.Find(zoneId);
        }

        internal static string Info()
        {
            var zone = Chosen(out string baseName);
            if (zone == null) return "Этой зоны на сервере уже нет";

            var mead = ZoneMeads.Of(baseName);
            zone.Meads.TryGetValue(baseName, out int keep);

            var ordered = keep > 0 ? "держим " + keep + " " + Bottles(keep) : "не варим";
            // The zone name is given only when there is more than one zone; otherwise the first
            // letter is capitalised instead.
            var text = ZoneBook.All.Count > 1
                ? "«" + ZoneBook.Title(zone) + "»: " + ordered
                : ordered.Substring(0, 1).ToUpperInvariant() + ordered.Substring(1);

            // An order for a base the game lacks can only be removed, by setting it to 0.
            if (mead == null)
                return text + "\nТакой основы в игре нет — сними заказ нулём";

            text += "\n" + Recipe(mead);

            if ((zone.Fill & MeadFill) == 0)
                text += "\nМедовухи выключены в «Настройке зоны»";
            else if (Driving() == zone && ZoneMeads.Brewing(zone.Id))
                text += Stands(zone, mead, keep);

            // With no recipe, Recipe already said the game does not brew this base, so no recipe
            // hint is added.
            if (mead.Recipe != null && !ZoneMeads.Known(Player.m_localPlayer, mead))
                text += "\nРецепт основы у тебя не открыт";

            if (!ZoneBook.MayEdit(zone)) text += "\nЗаказывает хозяин зоны или админ";
            return text;
        }

        // What is in stock and in barrels, how many barrels are still to brew, and why
        // a barrel cannot be set up, if the brewer said so.
        private static string Stands(Briledex.Core.Sorting.SortZone zone, ZoneMeads.Mead mead, int keep)
        {
            int stock = ZoneSupply.InStock(mead.Drink);
            // A negative count from ComingOf counts as none.
            int coming = Math.Max(0, ZoneMeads.ComingOf(zone.Id, mead.Drink));
            var text = "\nНа складе " + stock + (coming > 0 ? ", в бочках " + coming : "");
            if (keep > 0)
            {
                var wants = MeadPlan.BarrelsWanted(keep, stock, coming, mead.PerBarrel);
                text += wants > 0 ? " — ещё " + wants + " " + Briledex.Core.Ui.Words.Plural(wants, "бочка", "бочки", "бочек") : " — хватает";
            }
            string why = ZoneMeads.WhyNotOf(zone.Id, mead.Base);
            if (why != null) text += "\nНе ставится: " + why;
            return text;
        }

        // What the base is made of, in the order of the game's recipe.
        private static string Recipe(ZoneMeads.Mead mead)
        {
            var recipe = mead.Recipe;
            if (recipe == null) return "Основу игра не варит — только из сундуков";

            var parts = new List<string>();
            foreach (var stack in recipe.m_resources)
            {
                if (stack?.m_resItem == null) continue;
                // Amount for a single craft; items with no amount are left out.
                int amount = stack.GetAmount(1);
                if (amount > 0) parts.Add(ZoneFill.TitleOf(ZoneSupply.NameOf(stack.m_resItem.gameObject)) + " " + amount);
            }
            return "Основа: " + string.Join(", ", parts.ToArray());
        }

        // Ru plural forms of a bottle count.
        private static string Bottles(int n) => Briledex.Core.Ui.Words.Plural(n, "бутылка", "бутылки", "бутылок");

        // The count the field starts with, and the one sent to the server.
        internal static string ChosenKeep()
        {
            var zone = Chosen(out string baseName);
            // A gone zone or a base with no order both start the field at 0.
            return zone != null && zone.Meads.TryGetValue(baseName, out int keep)
                ? keep.ToString(CultureInfo.InvariantCulture) : "0";
        }

        internal static void SetKeep(string typed)
        {
            var zone = Chosen(out string baseName);
            if (zone == null) { global::Briledex.Core.Ui.Notice.Say("Этой зоны на сервере уже нет"); return; }

            if (!ZoneBook.MayEdit(zone))
            {
                global::Briledex.Core.Ui.Notice.Say("Заказывает хозяин зоны или админ");
                return;
            }

            typed = (typed ?? "").Trim();
            // An empty field is refused here, unlike the garden limits, because 0 already has a
            // meaning: stop brewing.
            if (typed.Length == 0
                || !int.TryParse(typed, NumberStyles.None, CultureInfo.InvariantCulture, out int keep)
                || keep > MaxKeep)
            {
                global::Briledex.Core.Ui.Notice.Say(
                    "«Держать на складе»: число от 0 до " + MaxKeep.ToString(CultureInfo.InvariantCulture) + "; 0 — не варить");
                return;
            }

            zone.Meads.TryGetValue(baseName, out int now);
            var drink = "«" + (ZoneMeads.Of(baseName)?.Title ?? baseName) + "»";
            if (keep == now)
            {
                global::Briledex.Core.Ui.Notice.Say(keep > 0 ? drink + " и так держим " + keep : drink + " и так не варим");
                return;
            }

            // The cap is checked only for a new base; raising, lowering or dropping an order
            // always passes.
            if (keep > 0 && now == 0 && zone.Meads.Count >= MaxMeads)
            {
                global::Briledex.Core.Ui.Notice.Say(
                    "Больше " + MaxMeads + " медовух одна зона не держит");
                return;
            }

            var changed = zone.Copy();
            // Zero removes the order rather than storing a 0.
            if (keep == 0) changed.Meads.Remove(baseName);
            else changed.Meads[baseName] = keep;

            ZoneWire.Put(changed);
            Plugin.Log.LogInfo("Meads: asked the server for zone " + zone.Id + " to keep " + MeadOrders.Say(changed.Meads) + ".");
        }
    }
}
