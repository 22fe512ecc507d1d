using System.IO;
using System.Text.RegularExpressions;
using Briledex.Core.Sorting;
using Xunit;

namespace Briledex.Tests
{
    /// <summary>
    /// The sorting jobs of the Player plugin against the server, each on a world set up with host lines: the zone
    /// a file on the server holds, chests, stations, crops, barrels, hives and beasts spawned, items put into chests.
    /// </summary>
    public class SortingTests
    {
        // A circle of 16 m round (0, 11), the player's, with these fill and garden bits, as Pack writes a zone.
        internal static string Zone(int fill = 0, int garden = 0) => "0.0,11.0,16.0,0,0.0,База,1,76561198000000001,,0," + fill + "," + garden;

        private int _step;

        /// <summary>A server whose config folder holds these files before it starts.</summary>
        private static Run Server(params string[] fileThenText)
        {
            string dir = Run.Folder();
            for (int i = 0; i < fileThenText.Length; i += 2) File.WriteAllText(Path.Combine(dir, "BepInEx", "config", fileThenText[i]), fileThenText[i + 1]);
            return Run.Server(dir);
        }

        /// <summary>Says the lines to the client and waits until it has done them; what it printed meanwhile.</summary>
        private string Do(Run client, string lines)
        {
            int from = client.Out.Length;
            string mark = "шаг " + ++_step;
            client.Say(lines.Replace("\r", "") + "\nclick " + mark);
            client.WaitFor("no button «" + mark + "»", 90);
            return client.Out.Substring(from);
        }

        // The chest at (x, 8), opened from 2 m south of it, with the items put in: "Wood 30, Coal 2".
        private static string Fill(int x, string items)
        {
            string lines = "close\nface 0\nwalk " + x + " 6\nkey Use";
            foreach (string item in items.Split(", ")) lines += "\nspawn " + item;
            return lines + "\nclose";
        }

        // E on the chest at (x, 8) with the mark of the row (a shelf, «Личный»…) armed; "Shift+Use" keeps it armed.
        private static string Mark(string row, int x, string key = "Use") => "open\nclick ПАНЕЛЬ ИГРОКА\nclick Полки\nclick " + row + "\nclose\nface 0\nwalk " + x + " 6\nkey " + key;

        private static string Chest(int x) => "close\nface 0\nwalk " + x + " 6\nkey Use\ninv\nclose";

        [Fact]
        public void ZonesArePutEditedSharedAndRefusedByTheServer()
        {
            using var server = Server("briledex.server.cfg", "[Пределы игроков]\nЗоны сортировки = 2\n");
            using var owner = Run.Joined(server);
            using var other = Run.Joined(server, null, "76561198000000002", "--name", "Второй");
            string put = Do(owner, @"wait 2
open
click ПАНЕЛЬ ИГРОКА
click Зоны сортировки
click Квадрат
close
key Shift+Q
key E
key Attack
wait 1.5
walk 0 30
open
click Круг
close
key Attack
wait 1.5
walk 0 100
open
click Круг
close
key Attack
wait 1.5
walk 0 200
open
click Круг
close
key Attack
wait 1.5
open");
            Assert.Contains("notice: Зона: сторона 30 м", put);
            Assert.Contains("notice: Зона «зона Тест» поставлена", put);
            Assert.Contains("notice: Зона налезает на «зона Тест»", put);
            Assert.Contains("notice: Зон у тебя уже столько, сколько можно игрокам: 2", put);
            Assert.Contains("«зона Тест» (2) put down by «Тест» (76561198000000001): a circle of 16 m at 0, 111", server.Out);

            string edit = Do(owner, @"click Квадрат 15 м
enter Имя зоны = Склад
wait 1.5
enter Радиус, м = 3
enter Радиус, м = 40
wait 1.5
screen
enter Радиус, м = 12
wait 1.5
click Форма: квадрат
wait 1.5
click Подсветить
enter Вписать игрока = Второй
wait 1.5
screen");
            Assert.Contains("«Склад»: квадрат, сторона 30 м", edit);
            Assert.Contains("notice: Радиус — от 4 до 64 м", edit);
            Assert.Contains("notice: Зона больше, чем можно игрокам: до 32 м", edit);
            Assert.Contains("notice: Зона «Склад» подсвечена", edit);
            Assert.Contains("notice: «Второй» вписан в зону", edit);
            Assert.Contains("«Склад»: круг радиусом 12 м\n", edit.Replace("\r", ""));
            Assert.Contains("хозяин Тест; вписаны: Второй", edit);

            // The one written in sees the zone among those shared with him, and leaves it with two presses.
            string shared = Do(other, @"wait 1
open
click ПАНЕЛЬ ИГРОКА
click Зоны сортировки
screen
click Склад
click Выйти из зоны
click Выйти из зоны
wait 1.5
screen");
            Assert.Contains("Меня вписали", shared);
            Assert.Contains("notice: Нажми ещё раз, чтобы выйти из зоны «Склад»", shared);
            Assert.Contains("«Второй» выписан из зоны", shared);

            string moved = Do(owner, @"click Перенести
close
walk 40 0
key Attack
wait 1.5
open
click Зоны сортировки
click Круг 16 м
click Удалить зону
click Удалить зону
wait 1.5
screen");
            Assert.Contains("notice: Нажми ещё раз, чтобы удалить зону «Круг 16 м»", moved);
            Assert.Contains("Зона «зона Тест» удалена", moved);
            Assert.Contains("«Склад» (1) changed by «Тест» (76561198000000001): a circle of 12 m at 40, 11", server.Out);
            Assert.Equal("40.0,11.0,12.0,0,0.0,Склад,1,76561198000000001,,0",
                File.ReadAllText(Path.Combine(server.Dir, "BepInEx", "config", "briledex-zones.txt")).Trim());
        }

        [Fact]
        public void ThePassPutsStacksOnTheirShelvesAndMarksShowOverAndOnTheChests()
        {
            using var server = Server("briledex-zones.txt", Zone(), "briledex-shelves.txt", "rev\t3\nshelf\t64\tЖелезо\nitem\t$item_copperore\t64\n");
            using var client = Run.Joined(server);
            string marks = Do(client, "wait 2\nspawn piece_chest_wood 1 -8 8\nspawn piece_chest_wood 1 -4 8\nspawn piece_chest_wood 1 0 8\n"
                + "spawn piece_chest_wood 1 4 8\nspawn piece_chest_wood 1 8 8\nspawn piece_chest_wood 1 12 8\nopen\nclick ПАНЕЛЬ ИГРОКА\nclick Полки\nscreen\n"
                + Mark("Дерево", 0) + "\n" + Fill(0, "CopperOre 5") + "\n"
                + Mark("Разное", -4, "Shift+Use") + "\nwalk -8 6\nkey Use\n"
                + Mark("Железо", -8) + "\n" + Mark("Личный", 8) + "\n" + Fill(8, "Wood 5") + "\n"
                + Mark("Не для наполнения", -4) + "\n" + Mark("Еда", 12) + "\n" + Mark("Снять полку", 12) + "\n"
                + "walk -4 6\nscreen\n" + Fill(4, "Wood 30, CopperOre 10, Stone 100") + "\nwait 5\n" + Fill(12, "Raspberry 5, Blueberries 5, Mushroom 5, Flint 5, Resin 5, LeatherScraps 5")
                + "\nopen\nclick ПАНЕЛЬ ИГРОКА\nclick Зоны сортировки\nclick Перепроверить\nwait 3\nscreen");
            Assert.Contains("Своих полок сервера: 1. Предметов, которым полку выбрали на сайте: 1", marks);
            Assert.Contains("[Железо]", marks);
            Assert.Equal(2, Regex.Matches(marks, "Center: Сундук — «Разное»").Count);
            Assert.Contains("Center: Сундук — «Железо»", marks);
            Assert.Contains("Center: Сундук — личный", marks);
            Assert.Contains("Center: Сундук без полки", marks);
            Assert.Contains("Полка: «Разное» · не для наполнения", marks);
            Assert.Contains("TopLeft: Сортировка: разложено", marks);
            // More stacks than one pass of its own moves, so the recheck has some left to move.
            Assert.Matches("notice: Перепроверено: переложено [1-9]", marks);
            Assert.Contains("[Подписи: вкл (4)]", marks);
            Assert.Contains("Chest labels: 4 over marked chests", marks);

            // What each chest holds now, from the source (x 4) and the one unmarked again (x 12) to the private one.
            string[] held = Do(client, string.Join("\nclick шкаф\n", Chest(4), Chest(0), Chest(-8), Chest(-4), Chest(8), Chest(12)))
                .Split("no button «шкаф»");
            Assert.DoesNotContain("$item", held[0]);
            Assert.Contains("$item_wood x30", held[1]);
            Assert.DoesNotContain("$item_copperore", held[1]);
            Assert.Contains("$item_copperore x15", held[2]);
            Assert.Contains("$item_raspberry x5", held[3]);
            Assert.Contains("$item_stone x50", held[3]);
            Assert.Contains("$item_wood x5", held[4]);
            Assert.DoesNotContain("$item", held[5]);

            string labels = Do(client, "open\nclick ПАНЕЛЬ ИГРОКА\nclick Зоны сортировки\nclick Подписи\nwait 1\nscreen\nclick База\nscreen");
            Assert.Contains("notice: Подписи над сундуками — спрятаны", labels);
            Assert.Contains("[Подписи: выкл]", labels);
            // The one private chest is all that is left alone: no comma after it.
            Assert.Contains("Не трогаются: 1 личных\n", labels.Replace("\r", ""));
        }

        [Fact]
        public void ZoneFillingWorksTheStationsHivesAndBeastsOfTheZoneFromItsShelfChests()
        {
            // Every kind on but the beasts (256), which the page switches on; 3 coal kept.
            using var server = Server("briledex-zones.txt", Zone(255) + ",100,100,100,3");
            using var client = Run.Joined(server);
            string set = Do(client, "wait 2\nspawn piece_chest_wood 1 0 8\nspawn piece_chest_wood 1 4 8\nspawn smelter 1 6 16\nspawn charcoal_kiln 1 -6 16\n"
                + "spawn piece_cookingstation 1 0 22\nspawn fire_pit 1 8 4\nspawn piece_groundtorch_wood 1 -8 4\nspawn piece_beehive 1 12 10\n"
                + "spawn Boar 2 -12 10\nspawn Lox 1 -10 20\n"
                + Mark("Разное", 0) + "\n" + Fill(0, "CopperOre 2, Coal 2, Wood 30, RawMeat 2, Raspberry 10") + "\n"
                + Mark("Материалы", 4) + "\n" + Mark("Не для наполнения", 4) + "\n" + Fill(4, "Resin 10")
                + "\nopen\nclick Настройка зоны\nclick База\nclick Звери: выкл\nwait 2");
            server.WaitFor("kilns to 3 coal, fires, meads, hives, tames", 10);
            // Game time for the smelter, the kiln, the kitchen and the hive to work, and for the beasts to get hungry.
            server.Say("skiptime 3000");
            string done = Do(client, "wait 6\nscreen\n" + Chest(0) + "\nclick шкаф\n" + Chest(4)
                + "\nopen\nenter Угля на складе = 5\nwait 1.5");
            Assert.Contains("В зоне плавилен 1, угольных печей 1, кухонь 1, костров 1, факелов 1", done);
            Assert.Contains("Берёт из 1 сундуков с полками, кроме 1 «не для наполнения»", done);
            Assert.Contains("item_copperore в плавильни — 2", done);
            Assert.Matches("item_wood в угольные печи — [1-9]", done);
            Assert.Contains("item_rawmeat в кухни — 2", done);
            // The kilns get wood only while the coal in the chests and still in them is short of what is kept.
            Assert.Matches("На складе \\d из 3, в печах ещё \\d — печи ждут, пока его возьмут", done);
            Assert.Contains("Факелы: item_resin", done);
            Assert.Matches("Из печей и плавилен убрано в сундуки: [1-9]", done);
            Assert.Contains("Ульев 1, мёда за минуту 2", done);
            Assert.Contains("Зверей 3, голодных", done);
            Assert.Contains("Нечем кормить 1: в сундуках зоны нет — item_carrot, item_turnip", done);
            // Beasts never fed are hungry: once the page turns them on, the second boar finds the portion
            // put down by the first lying within its reach.
            Assert.Matches("Tames «База» \\(1\\): 3, hungry 3, 1 with food lying by, 1 with nothing to eat in the chests", set + done);
            string[] chests = done.Split("no button «шкаф»");
            Assert.Contains("$item_copper x2", chests[0]);
            Assert.Contains("$item_cookedmeat x2", chests[0]);
            Assert.Contains("$item_honey x2", chests[0]);
            // A portion a feeding, so some of the ten berries are gone; how many depends on how often the boars got hungry.
            Assert.Matches(@"\$item_raspberry x[1-9]\b", chests[0]);
            Assert.Contains("$item_resin x10", chests[1]);
            server.WaitFor("kilns to 5 coal", 5);
        }

        [Fact]
        public void TheGardenReapsReplantsAndSowsUpToTheBedsAllowed()
        {
            // Every garden job on, at most 4 beds.
            using var server = Server("briledex-zones.txt", Zone(0, 15) + ",100,4");
            using var client = Run.Joined(server);
            // Two ripe carrots on tilled ground (the cultivator's), a turnip on bare ground, seeds in the chest.
            string done = Do(client, "wait 2\nspawn piece_chest_wood 1 0 8\nspawn cultivate 3 -8 16\nspawn Pickable_Carrot 2 -8 16\nspawn Pickable_Turnip 1 8 16\n"
                + Mark("Разное", 0) + "\n" + Fill(0, "CarrotSeeds 5, BeechSeeds 5")
                + "\nwait 12\nopen\nclick Огород\nclick База\nscreen\n" + Chest(0) + "\npieces 30\nopen\nenter Количество грядок = 6\nwait 1.5");
            server.WaitFor("changed by «Тест» \\(76561198000000001\\): a circle of 16 m at 0, 11, garden reap\\+replant\\+sow\\+trees, keep 100, seeds 100, beds 6", 5);
            Assert.Contains("beds 4: ripe 3, reaped 3, replanted 0, sown 1, growing 0, beds 4 (the cap holds), sowing piece_beech_sapling", done);
            Assert.Contains("replanted 2, sown 1, growing 1, beds 4 (the cap holds), sowing piece_sapling_carrot", done);
            Assert.Contains("Грядок в зоне 4 из 4 — больше не сажаем", done);
            Assert.Matches("sapling_carrot\\(Clone\\) -8\\.0 [\\d.]+ 16\\.0", done);
            Assert.Matches("sapling_carrot\\(Clone\\) -6\\.5 [\\d.]+ 16\\.0", done);
            Assert.Single(Regex.Matches(done, "Beech_Sapling\\(Clone\\)"));
            Assert.Contains("$item_carrot x2", done);
            Assert.Contains("$item_turnip x1", done);
            Assert.Contains("$item_carrotseeds x2", done);
            Assert.Contains("$item_beechseeds x4", done);
        }

        [Fact]
        public void MeadsAreOrderedPerZoneBrewedOrTakenFromTheChestsAndTapped()
        {
            using var server = Server("briledex-zones.txt", Zone(64));
            using var client = Run.Joined(server);
            // Two barrels and a cauldron by its fire under a roof of floors 3 m up; one barrel stands in the rain.
            Do(client, "wait 2\nspawn piece_chest_wood 1 0 8\nspawn fermenter 1 0 20\nspawn fermenter 1 1.5 20\nspawn fermenter 1 10 20\n"
                + "spawn piece_cauldron 1 -1.5 21.5\nspawn fire_pit 1 -1.5 20\n"
                + "spawn wood_floor 3 -2 18.5 3\nspawn wood_floor 3 -2 20 3\nspawn wood_floor 3 -2 21.5 3\n"
                + "spawn Honey 1\nspawn Blueberries 1\nspawn Raspberry 1\n"
                + Mark("Разное", 0) + "\n" + Fill(0, "MeadBaseHealthMinor 1, Honey 20, Blueberries 10, Raspberry 20")
                + "\nopen\nclick Медовухи\nclick База\nclick item_meadhealthminor\nenter Держать на складе = 12\nwait 3\nscreen");
            server.WaitFor("changed by «Тест» \\(76561198000000001\\): a circle of 16 m at 0, 11, filling meads, meads kept: MeadBaseHealthMinor 12", 10);
            server.Say("skiptime 3000");
            string done = Do(client, "wait 4\nscreen\n" + Chest(0));
            // Both roofed barrels filled (one base from the chest, one brewed at the cauldron), the one in the rain left.
            Assert.Contains("ready 0, empty 0, 1 without a roof; crafting stations 1; kept: MeadBaseHealthMinor 12", client.Out);
            Assert.Contains("barrels 3 — fermenting 0, ready 0, empty 2, 1 without a roof", done);
            Assert.Contains("На складе 12 — хватает", done);
            Assert.Contains("$item_honey x10", done);
            Assert.Contains("$item_blueberries x5", done);
            Assert.Contains("$item_meadhealthminor x10", done);
            Assert.Contains("$item_meadhealthminor x2", done);
            Assert.DoesNotContain("$item_meadbasehealthminor", done);
        }

        [Fact]
        public void StationChestsServeStationsOutsideZonesAndAClockGoneBackIsMended()
        {
            using var server = Server();
            // A world some time old, so that the beasts are hungry from the start.
            server.Say("skiptime 3000");
            using var client = Run.Joined(server);
            string set = Do(client, "wait 2\nspawn piece_chest_wood 1 0 8\nspawn piece_chest_wood 1 4 8\nspawn smelter 1 6 14\nspawn charcoal_kiln 1 -6 14\n"
                + "spawn piece_cookingstation 1 -6 20\nspawn piece_beehive 1 10 6\nspawn Boar 1 -8 26\nspawn fermenter 1 0 20\n"
                + "spawn wood_floor 3 -2 18.5 3\nspawn wood_floor 3 -2 20 3\nspawn wood_floor 3 -2 21.5 3\n"
                + "open\nclick ПАНЕЛЬ ИГРОКА\nclick Зона станций\nclick Сундук подачи\nclose\nface 0\nwalk 0 6\nkey Use\n"
                + "open\nclick Сундук сбора\nclose\nwalk 4 6\nkey Use\nscreen\n"
                + Fill(0, "CopperOre 3, Coal 3, Wood 5, RawMeat 2, Raspberry 5, MeadBaseHealthMinor 1")
                + "\nopen\nenter от 8 до 64 м = 30\nclick Сделать квадратом\nclick Подсветить сундуки\nwait 3\nscreen");
            Assert.Contains("Center: Сундук подачи: станции в его зоне берут из него", set);
            Assert.Contains("Center: Сундук сбора: станции в его зоне сдают в него", set);
            Assert.Contains("Станциям: сбор", set);
            Assert.Contains("notice: Зоны сундуков рядом — линией по земле", set);
            Assert.Contains("Сейчас 30 м вокруг сундука, квадратом", set);
            Assert.Contains("плавилен 1, угольных печей 1, кухонь 1, ульев 1, бочек 1", set);
            Assert.Contains("Зверей у сундуков подачи 1, голодных 0, еды за минуту 1", set);
            Assert.Contains("основ поставлено 1", set);
            string config = File.ReadAllText(Path.Combine(client.Dir, "BepInEx", "config", "briledex.player.cfg"));
            Assert.Contains("Радиус = 30", config);
            Assert.Contains("Квадрат = true", config);

            // The world's clock goes back (a save from before): what the stations, the beast and the barrel kept is ahead of it.
            server.Say("skiptime -2000");
            string back = Do(client, "wait 3");
            Assert.Matches("Station clock: Boar was fed 19\\d\\d s ahead of a clock that went back — fed from now", back);
            Assert.Matches("Station clock: fermenter found the world's clock 19\\d\\d s back — its brew starts over from now", back);
            Assert.Contains("Station clock: smelter found the world's clock", client.Out);
            Assert.Contains("Station clock: piece_cookingstation found the world's clock", client.Out);

            // Brewed from the mended start: ready 3000 s on; from the old one it would want 1000 s more.
            server.Say("skiptime 3000");
            string done = Do(client, "wait 4\n" + Chest(4));
            Assert.Contains("$item_copper x3", done);
            Assert.Contains("$item_coal x5", done);
            Assert.Contains("$item_cookedmeat x2", done);
            Assert.Contains("$item_honey x2", done);
            Assert.Contains("$item_meadhealthminor x6", done);
        }

        [Fact]
        public void ATurnedSquareZoneReachesToItsCornersForTheChestsInsideAndForOverlaps()
        {
            var square = new SortZone { Radius = 10f, Square = true, Angle = 45f };
            var circle = new SortZone { X = 14.5f, Radius = 4f };
            var other = new SortZone { X = 21f, Radius = 10f, Square = true };
            // Turned 45°, a corner lies 14.1 m out along x and a side 7.1 m out along the diagonal.
            Assert.True(square.Inside(13.9f, 0f));
            Assert.False(square.Inside(7.5f, 7.5f));
            Assert.True(SortZone.Overlap(square, circle));
            Assert.True(SortZone.Overlap(circle, square));
            Assert.True(SortZone.Overlap(square, other));
            square.Angle = 0f;
            Assert.False(SortZone.Overlap(circle, square));
            Assert.False(SortZone.Overlap(square, other));
            other.Angle = 45f;
            Assert.True(SortZone.Overlap(other, square));
        }
    }
}
