/*
 * Builds the rows and actions of a menu tab for sorting zones and chest shelves. Rows lists a
 * status line, buttons that start placing a new round or square zone, recheck and chest-label
 * toggles, then every zone split into the player's own and the rest. Each per-zone action goes
 * through Chosen, which reads the tile key picked in Zones and looks the id up in ZoneBook. Edits
 * never touch the held zone: a changed Copy is sent through ZoneWire. ShelfRows builds a separate
 * list that arms a shelf mark for ChestMarks, and deleting or leaving a zone takes two presses
 * tracked in static fields.
 */
using System.Collections.Generic;
using System.Globalization;
using Briledex.Core.Sorting;
using Briledex.Core.Ui;
using UnityEngine;
using static Briledex.Core.Ui.MenuTabs;

namespace Briledex.Players.Sorting
{
    // The "Разбор" tab: сундук-зоны and everything that builds or searches them.
    internal static class SortPage
    {
        /// <summary>
        /// Section whose ChosenKey names the open tile; while it is null, Chosen returns null and
        /// every zone action reports the zone as gone.
        /// </summary>
        internal static Section Zones;


        /// <summary>
        /// Rows with a null key are headings; a third string argument is shown beside the caption,
        /// which is how the group counts appear.
        /// </summary>
        internal static IReadOnlyList<Row> Rows()
        {
            // The status line comes from Now on each rebuild, so it reflects where the player
            // stood when the menu was last refreshed.
            List<Row> rows = new List<Row> { new Row(Now(), null, (string)null) };

            rows.Add(new Row("Новая зона", null, (string)null));
            rows.Add(new Row("Круг", "new:circle", ZoneProjection.NewCircle));
            rows.Add(new Row("Квадрат", "new:square", ZoneProjection.NewSquare));
            rows.Add(Row.Note("Как ставить зону", "ЛКМ — поставить, Esc — убрать из рук\nShift+E — больше, Shift+Q — меньше, по 1 м\nQ и E — повернуть квадрат\nP — закрепить на месте; стрелки двигают закреплённую, с Shift — по 25 см"));

            rows.Add(new Row("Разбор", null, (string)null));
            // The caption switches while SortPass.Rechecking is set, so the refresh in Recheck
            // shows the pass as running.
            rows.Add(new Row(SortPass.Rechecking ? "Перепроверяю…" : "Перепроверить", "recheck", Recheck));
            rows.Add(new Row(ChestLabels.Caption(), "labels", ChestLabels.Toggle));

            List<SortZone> mine = new List<SortZone>();
            List<SortZone> crew = new List<SortZone>();
            // ZoneBook.Mine puts each zone in exactly one of the two lists, keeping the order of
            // ZoneBook.All; an empty list gets no heading at all.
            foreach (SortZone zone in ZoneBook.All) (ZoneBook.Mine(zone) ? mine : crew).Add(zone);

            if (mine.Count > 0)
            {
                rows.Add(new Row("Мои зоны", null, mine.Count.ToString(CultureInfo.InvariantCulture)));
                foreach (SortZone zone in mine) rows.Add(Tile(zone));
            }

            if (crew.Count > 0)
            {
                // When ZoneBook.Me is non-empty, the second group is worded as zones the player
                // was added to; otherwise it gets a neutral heading.
                rows.Add(new Row(ZoneBook.Me.Length > 0 ? "Меня вписали" : "Зоны", null,
                    crew.Count.ToString(CultureInfo.InvariantCulture)));
                foreach (SortZone zone in crew) rows.Add(Tile(zone));
            }

            return rows;
        }


        internal static string Empty()
        {
            return "Зон пока нет";
        }


        /// <summary>
        /// Shared by Tile and Chosen: zone 7 gets key "zone:7" and Chosen parses the 7 back, so the
        /// two must keep the same prefix.
        /// </summary>
        private const string ZoneKey = "zone:";


        private static Row Tile(SortZone zone)
        {
            // A tile has no action of its own; picking it only sets the section's chosen key for
            // Chosen.
            return new Row(ZoneBook.Title(zone), ZoneKey + zone.Id, (string)null);
        }


        // What is true where the player stands — nothing else can say that for him.
        private static string Now()
        {
            // Checks run in order: no zone data from the server, no local player, a zone Driving
            // reports at the player's position, then one Near reports, which is shown as handled
            // by someone else.
            if (!ZoneBook.Heard) return "Сервер не держит зон сортировки";
            Player player = Player.m_localPlayer;
            if (player == null) return "Сейчас: не в мире";

            SortZone here = ZoneBook.Driving(player.transform.position);
            if (here != null) return "Сейчас: разбираешь «" + ZoneBook.Title(here) + "»";
            SortZone near = ZoneBook.Near(player.transform.position);
            if (near == null) return "Сейчас: ты вне зон";
            return "Сейчас: «" + ZoneBook.Title(near) + "» разбирает другой";
        }


        private static void Recheck()
        {
            SortPass.Recheck(false);
            Notice.Say("Перепроверяю сундуки зоны");
            // The refresh makes the recheck row at once show its in-progress caption.
            MenuTabs.Refresh();
        }


        // ---------------------------------------------------------------- the open zone


        // The zone this page is about, told from its tile.
        private static SortZone Chosen()
        {
            string key = Zones?.ChosenKey;
            // Heading, "new:", "shelf:" and other keys fail the prefix check, so only zone tiles
            // resolve to a zone.
            if (key == null || !key.StartsWith(ZoneKey, System.StringComparison.Ordinal)) return null;
            int id;
            // "zone:12" becomes ZoneBook.Find(12); a key such as "zone:x" fails to parse and gives
            // null, as does an id ZoneBook no longer finds.
            return int.TryParse(key.Substring(ZoneKey.Length), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out id) ? ZoneBook.Find(id) : null;
        }


        // ---------------------------------------------------------------- what the zone is called now

        // For the input's default text in `Подписать`.
        internal static string ChosenName()
        {
            SortZone zone = Chosen();
            // Gives an empty default when no zone is open or its name is null.
            return zone?.Name ?? "";
        }


        // For the input's default text in `Задать`.
        internal static string ChosenRadius()
        {
            SortZone zone = Chosen();
            // The radius is written as a whole number in invariant culture, matching what Resize
            // accepts.
            return zone == null ? "" : zone.Radius.ToString("0", CultureInfo.InvariantCulture);
        }


        // What the open zone holds.
        internal static string Info()
        {
            // The text has four parts: shape, owner and members, where the player is relative to
            // it, and who sorts it.
            SortZone zone = Chosen();
            if (zone == null) return "Этой зоны на сервере уже нет";

            // A square's side is twice the radius, so radius 8 reads as a 16 m side.
            string shape = zone.Square
                ? "квадрат, сторона " + (2f * zone.Radius).ToString("0") + " м"
                : "круг радиусом " + zone.Radius.ToString("0") + " м";

            string crew = "хозяин " + ZoneBook.NameOf(zone.Owner);
            if (zone.Members.Count > 0)
            {
                List<string> shown = new List<string>();
                foreach (string id in zone.Members) shown.Add(ZoneBook.NameOf(id));
                crew += "; вписаны: " + string.Join(", ", shown.ToArray());
            }

            Player player = Player.m_localPlayer;
            string where = "";
            if (player != null)
            {
                // Distance is taken on the x/z plane from the centre, ignoring height: an offset
                // of 3 and 4 reads as 5 m.
                Vector3 pos = player.transform.position;
                where = zone.Inside(pos.x, pos.z) ? "\nТы в ней"
                    : "\nДо неё " + Mathf.RoundToInt(new Vector2(pos.x - zone.X, pos.z - zone.Z).magnitude)
                        .ToString(CultureInfo.InvariantCulture) + " м";
            }

            string watch;
            // The live SortPass status is shown only when the zone has Drive set and is the one
            // Driving returns at the player's position; Drive alone gives a generic line, and no
            // Drive says someone else or nobody sorts it.
            if (zone.Drive && player != null && ZoneBook.Driving(player.transform.position) == zone)
                watch = SortPass.Status();
            else if (zone.Drive) watch = "Разбирается, пока ты рядом";
            else watch = "Сейчас её разбирает другой игрок — или никто: разбирает тот, кто рядом";

            return "«" + ZoneBook.Title(zone) + "»: " + shape + "\n" + crew + where + "\n" + watch;
        }


        // ---------------------------------------------------------------- editing it


        internal static void Rename(string typed)
        {
            SortZone zone = Editable();
            if (zone == null) return;
            // The name is cleaned before comparing, so typed text that cleans down to the current
            // name only draws a notice and nothing is sent.
            string name = SortZone.CleanName(typed);
            if (name == zone.Name) { Notice.Say("Зона и так так называется"); return; }
            SortZone copy = zone.Copy();
            copy.Name = name;
            ZoneWire.Put(copy);
        }


        internal static void Resize(string typed)
        {
            SortZone zone = Editable();
            if (zone == null) return;
            // NumberStyles.None rejects signs, spaces and decimals: "12" passes, while " 12", "-5"
            // and "12.5" fail; MinRadius and MaxRadius are both allowed.
            int radius;
            if (!int.TryParse(typed, NumberStyles.None, CultureInfo.InvariantCulture, out radius)
                || radius < SortZone.MinRadius || radius > SortZone.MaxRadius)
            { Notice.Say("Радиус — от 4 до 64 м"); return; }
            SortZone copy = zone.Copy();
            copy.Radius = radius;
            ZoneWire.Put(copy);
        }


        // ---------------------------------------------------------------- find the zone


        internal static string HighlightCaption()
        {
            return ZoneHighlight.IsOn(Chosen()) ? "Убрать подсветку" : "Подсветить";
        }


        internal static void Highlight()
        {
            SortZone zone = Chosen();
            if (zone == null) { Notice.Say("Этой зоны на сервере уже нет"); return; }
            ZoneHighlight.Toggle(zone);
        }


        internal static string ShapeCaption()
        {
            // The ?? binds before ?:, so no open zone counts as not square and shows the circle
            // caption.
            return Chosen()?.Square ?? false ? "Форма: квадрат" : "Форма: круг";
        }


        internal static void ToggleShape()
        {
            SortZone zone = Editable();
            if (zone == null) return;
            SortZone copy = zone.Copy();
            copy.Square = !zone.Square;
            if (!copy.Square) copy.Angle = 0f; // a round one holds no turn
            ZoneWire.Put(copy);
        }


        internal static void Move()
        {
            SortZone zone = Editable();
            if (zone == null) return;
            // Needs edit rights; the zone is handed to ZoneProjection.Move instead of being edited
            // here.
            ZoneProjection.Move(zone);
        }


        // ---------------------------------------------------------------- who is in it


        internal static void Invite(string typed)
        {
            SortZone zone = Editable();
            if (zone == null) return;
            // Blank input is refused; the trimmed name goes out with the zone id.
            if (string.IsNullOrWhiteSpace(typed)) { Notice.Say("Впиши имя, под которым игрок в игре"); return; }
            ZoneWire.Invite(zone.Id, typed.Trim());
        }


        internal static void Strike(string typed)
        {
            // Uses Chosen instead of Editable because a member may strike themselves without edit
            // rights.
            SortZone zone = Chosen();
            if (zone == null) { Notice.Say("Этой зоны на сервере уже нет"); return; }
            string name = (typed ?? "").Trim();
            foreach (string id in zone.Members)
            {
                // A member matches on display name, ignoring case, or on the exact raw id; the
                // first match is the one struck.
                if (string.Equals(ZoneBook.NameOf(id), name, System.StringComparison.OrdinalIgnoreCase)
                    || id == name)
                {
                    if (!ZoneBook.MayEdit(zone) && id != ZoneBook.Me)
                    {
                        Notice.Say("Выписывает хозяин зоны или админ, а себя — каждый сам");
                        return;
                    }
                    ZoneWire.Strike(zone.Id, id);
                    return;
                }
            }
            // Null input counts as empty, which gets its own prompt instead of the not-listed
            // message.
            Notice.Say(name.Length == 0 ? "Впиши имя того, кого выписать" : "«" + name + "» в этой зоне не вписан");
        }


        /// <summary>
        /// Deadline in Time.time seconds for the second press; float.MinValue means nothing is
        /// armed.
        /// </summary>
        private static float _dropArmedUntil = float.MinValue;
        /// <summary>
        /// Id of the zone the first press was made for, so a second press on another zone only
        /// re-arms.
        /// </summary>
        private static int _dropArmedFor = 0;
        private const float DropPatience = 5f;


        internal static string DropCaption()
        {
            SortZone zone = Chosen();
            // With no open zone the delete caption is shown; Drop then reports the zone as gone.
            return zone == null || ZoneBook.MayEdit(zone) ? "Удалить зону" : "Выйти из зоны";
        }


        internal static void Drop()
        {
            SortZone zone = Chosen();
            if (zone == null) { Notice.Say("Этой зоны на сервере уже нет"); return; }
            bool leaving = !ZoneBook.MayEdit(zone);

            // A press at t=10 arms until 15; a press on the same zone at 13 (or exactly 15) acts,
            // one at 16 arms again.
            if (_dropArmedFor != zone.Id || Time.time > _dropArmedUntil)
            {
                _dropArmedFor = zone.Id;
                _dropArmedUntil = Time.time + DropPatience;
                Notice.Say(leaving
                    ? "Нажми ещё раз, чтобы выйти из зоны «" + ZoneBook.Title(zone) + "»"
                    : "Нажми ещё раз, чтобы удалить зону «" + ZoneBook.Title(zone)
                      + "».\nСундуки и их полки останутся");
                return;
            }

            // Disarming first means a later press starts the confirmation over; a member who may
            // not edit leaves by striking ZoneBook.Me, an editor drops the whole zone.
            _dropArmedUntil = float.MinValue;
            if (leaving) ZoneWire.Strike(zone.Id, ZoneBook.Me);
            else ZoneWire.Drop(zone.Id);
        }


        private static SortZone Editable()
        {
            // Common gate for edits: null with a notice when the zone is gone or the player lacks
            // edit rights.
            SortZone zone = Chosen();
            if (zone == null) { Notice.Say("Этой зоны на сервере уже нет"); return null; }
            if (ZoneBook.MayEdit(zone)) return zone;
            Notice.Say("Зону меняет её хозяин или админ");
            return null;
        }


        // ---------------------------------------------------------------- the shelf


        internal static IReadOnlyList<Row> ShelfRows()
        {
            List<Row> rows = new List<Row> { new Row("Выбери полку, потом E на сундуке", null, (string)null) };

            // Built-in shelves take marks 0 up to Length−1 and keys like "shelf:3"; the server's
            // own shelves follow under their own ids.
            for (int mark = 0; mark < Core.Sorting.Shelves.BuiltIn.Length; mark++)
            {
                // The loop variable is shared by every pass, so each lambda captures its own copy;
                // without it every row would arm the last value.
                int chosen = mark;
                rows.Add(new Row(ShelfCaption(Core.Sorting.Shelves.Name(mark), mark), "shelf:" + mark,
                    () => ChestMarks.Arm(chosen)));
            }

            if (ShelfBook.OwnCount > 0)
            {
                rows.Add(new Row("Полки сервера", null, ShelfBook.OwnCount.ToString(CultureInfo.InvariantCulture)));
                foreach (KeyValuePair<int, string> shelf in ShelfBook.Own)
                {
                    int chosen = shelf.Key;
                    rows.Add(new Row(ShelfCaption(shelf.Value, chosen), "shelf:" + chosen,
                        () => ChestMarks.Arm(chosen)));
                }
            }

            rows.Add(new Row("Особые", null, (string)null));
            rows.Add(new Row(ShelfCaption("Личный", ChestMarks.Private), "private",
                () => ChestMarks.Arm(ChestMarks.Private)));
            rows.Add(new Row(ShelfCaption("Не для наполнения", ChestMarks.Hold), "hold",
                () => ChestMarks.Arm(ChestMarks.Hold)));
            rows.Add(new Row(ShelfCaption("Снять полку", ChestMarks.Unmarked), "unmark", () => ChestMarks.Arm(ChestMarks.Unmarked)));

            // The note appears only once ShelfNews.Heard is set, and its wording depends on
            // whether the server has any own shelves or item choices.
            if (ShelfNews.Heard) rows.Add(Row.Note("С сайта",
                ShelfBook.OwnCount + ShelfBook.ChoiceCount > 0
                    ? "Своих полок сервера: " + ShelfBook.OwnCount
                      + ". Предметов, которым полку выбрали на сайте: " + ShelfBook.ChoiceCount
                      + " — остальные кладёт сам мод."
                    : "Своих полок у сервера нет, и на сайте никому полку не выбирали: всё кладёт сам мод."));
            return rows;
        }


        private static string ShelfCaption(string name, int mark)
        {
            // Non-negative marks count chests via MarkedOn, Hold uses SortPass.Held, and any other
            // negative mark shows no count.
            int have = mark >= 0 ? SortPass.MarkedOn(mark) : mark == ChestMarks.Hold ? SortPass.Held : 0;
            string label = have > 0 ? name + " · " + have : name;
            // A count of 3 gives "name · 3", and the mark currently armed in ChestMarks also gets
            // a selected suffix.
            return ChestMarks.Armed && ChestMarks.ArmedMark == mark ? label + " (выбрана)" : label;
        }
    }
}
