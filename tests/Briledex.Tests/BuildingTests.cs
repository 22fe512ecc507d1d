using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Briledex.Core.Net;
using Xunit;

namespace Briledex.Tests
{
    /// <summary>The building jobs of «ПАНЕЛЬ ИГРОКА», each played by a client against the server.</summary>
    public class BuildingTests
    {
        private const string Me = "76561198000000001";

        /// <summary>A server whose players pay, with prices in runes and sharing on; the test player's wallet holds 100 runes.</summary>
        private static Run PricedServer(string dir = null)
        {
            dir ??= Run.Folder();
            Run.Config(dir, "briledex.server", "[Постройки игроков]\nВыкладывать = true\n[Цены]\nПостройка = 5\nВыложить на сервер = 4\nСундук = 3\n");
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "briledex-currency.txt"),
                "# briledex runes 2: id, balance, seconds towards the next, name, seconds played\n" + Me + "\t100\t0\tТест\t0\n");
            return Run.Server(dir);
        }

        /// <summary>A client folder with these builds saved in «Мои постройки»: name, category, part lines.</summary>
        private static string Library(params (string Name, string Category, string Parts)[] builds)
        {
            string dir = Run.Folder();
            string folder = Path.Combine(dir, "BepInEx", "config", "briledex-templates");
            Directory.CreateDirectory(folder);
            foreach (var build in builds)
            {
                File.WriteAllText(Path.Combine(folder, build.Name + ".txt"), "#name " + build.Name + "\n#category " + build.Category + "\n" + build.Parts + "\n");
            }
            return dir;
        }

        private static float Number(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The wood in the bag as the first `inv` listed it.</summary>
        private static int Wood(string said) => said.Substring(said.IndexOf("$item_wood")).Split('\n')
            .TakeWhile(l => l.StartsWith("$item_wood")).Sum(l => int.Parse(l.Trim().Substring("$item_wood x".Length)));

        [Fact]
        public void CopyTurnsLiftsPinsKeepsSavesAndIsUndoneWithItsGround()
        {
            using var server = Run.Server();
            string dir = Run.Folder();
            string said = Run.Client(server, @"wait 2
spawn Wood 100
open
click ПАНЕЛЬ ИГРОКА
click Сундуки
click Сколько: один
click Поставить пару
close
wait 0.2
key Attack
wait 0.5
walk 0 11
spawn Beech1 1 0 20
ground 0 22
open
click Постройки
type Радиус, м = 3
type Категория = Склады
enter Имя постройки = Ящики
click Выравнивание: нет
click Разрушать: выкл
type Дистанция проекции, м = 9
enter Радиус, м = 3
close
wait 0.2
key E
key Shift+E
key P
key UpArrow
key Shift+Attack
wait 0.5
pieces 12
key Escape
wait 0.2
ground 0 22
open
click Отменить постройку
click Отменить постройку
wait 0.5
ground 0 22
pieces 30
inv
click Выравнивание: кругом
click Выравнивание: квадратом
click Прилипание: выкл
type Дистанция проекции, м =
enter Радиус, м = 3
close
walk 0 1.3
wait 0.5
key Attack
wait 0.5
pieces 30", dir);
            Assert.Contains("Copied 2 pieces within 3 м.", said);
            // E turned the pair 22.5°, P pinned it 9 m ahead and the up arrow moved it a metre on.
            Assert.Matches(@"piece_chest_wood\(Clone\) -0\.7 [\d.]+ 21\.3\npiece_chest_wood\(Clone\) 0\.7 [\d.]+ 20\.7", said);
            Assert.Contains("Build clearing (undergrowth only) removed: Beech1", said);
            // Shift kept the copy in the hand (its ghosts are pieces without a clone), Esc put it away.
            Assert.Matches(@"In hand: «копия», 2 pieces\.[\s\S]*In hand: «копия», 2 pieces\.", said);
            Assert.Matches(@"\npiece_chest_wood -0\.7 ", said);
            Assert.Contains("notice: Проекция убрана", said);
            // The pad under it was levelled, and the second press of undo gave the ground and the wood back.
            var ground = Regex.Matches(said, @"(?m)^ground ([\d.]+)$").Select(m => m.Groups[1].Value).ToList();
            Assert.NotEqual(ground[0], ground[1]);
            Assert.Equal(ground[0], ground[2]);
            Assert.Contains("Убрать «копия»: 2 детали?", said);
            Assert.Contains("notice: Убрано: 2 детали", said);
            Assert.Equal(80, Wood(said));
            // Snapping pulled the next copy, held 12.3 m out, onto the pair's edge.
            Assert.Matches(@"piece_chest_wood\(Clone\) -0\.8 [\d.]+ 12\.0\n", said);
            string saved = File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "briledex-templates", "Ящики.txt"));
            Assert.Contains("#name Ящики\n#category Склады\n", saved);
            Assert.Equal(2, Regex.Matches(saved, @"^piece_chest_wood;", RegexOptions.Multiline).Count);
        }

        [Fact]
        public void PlacingPaysFromTheBagChestsOrRunesAndThePauseHoldsFreeBuilds()
        {
            using var server = PricedServer();
            string said = Run.Client(server, @"wait 2
spawn Wood 5
open
click ПАНЕЛЬ ИГРОКА
click Сундуки
click Поставить сундук
close
wait 0.2
key Attack
wait 1.5
spawn Wood 20
wait 2
walk 0 11
open
click Постройки
type Радиус, м = 3
click Копировать за руны
close
wait 0.2
key Attack
wait 0.5
open
click Мои постройки
click Пустышка
click За руны
close
wait 0.2
key Attack
wait 1
pieces 30
inv
walk 0 9.5
key Use
spawn Wood 30
close
walk 0 0
open
click Сундуки
click Сколько: один
click Поставить пару
close
face 90
wait 0.2
key Attack
wait 0.5
open
click Постройки
click Отменить постройку
click Отменить постройку
wait 0.5
close
face 0
walk 0 9.5
key Use
inv", Library(("Пустышка", "Разное", "no_such_piece;0;0;0;0;0;0;1")));
            // A short bag: the chest waits, says what it lacks, and goes up by itself once the wood is there.
            Assert.Contains("notice: Не хватает: item_wood 5\nв сумке, а сундуков до 20 м нет\nпроекция ждёт", said);
            Assert.Contains("«сундук» has its resources now and goes up.", said);
            // The copy for runes is paid by the server from the wallet; a build of which nothing went up is refunded.
            Assert.Contains("Paid 5 runes for «копия», 95 left.", said);
            Assert.Matches(@"piece_chest_wood\(Clone\) 0\.0 [\d.]+ 22\.0", said);
            Assert.Contains("Asked the runes back for «Пустышка»", said);
            Assert.Equal(15, Wood(said));
            server.WaitFor(@"Runes: 5 back to «Тест» \(" + Me + @"\) for «Пустышка»: it did not happen\.", 5);
            // The bag's 15 fall short of a pair: the chest in reach gives the other 5, and the undo puts them back in it.
            Assert.Contains("notice: Построено: 2 детали\nиз сумки и 1 сундука: item_wood 20", said);
            Assert.Contains("notice: Убрано: 2 детали\nресурсы — обратно в сундуки и под ноги", said);
            Assert.Equal("30", Regex.Matches(said, @"\$item_wood x(\d+)").Last().Groups[1].Value);

            // Free builds with a pause between them: the server lets the first go up and holds the next.
            string paused = Run.Folder();
            Run.Config(paused, "briledex.server", "[Постройки игроков]\nПлатно = false\n[Пределы игроков]\nПауза построек = 1\n");
            using var free = Run.Server(paused);
            said = Run.Client(free, @"wait 2
open
click ПАНЕЛЬ ИГРОКА
click Забор
type Радиус, м = 4
click Обнести забором
close
wait 0.3
key Attack
wait 1
walk 30 0
open
click Обнести забором
close
wait 0.3
key Attack
wait 1
close");
            Assert.Contains("Built «забор 4 м»: 16 pieces", said);
            Assert.Matches("notice: Следующая постройка — через 5\\d с\nпауза между постройками — 1 мин", said);
            free.WaitFor(@"Build asked by «Тест» \(" + Me + @"\): yes\.[\s\S]*: no, \d+ s of the pause left\.", 5);
        }

        [Fact]
        public void MyBuildsAreListedPlacedRenamedMovedAndDeleted()
        {
            using var server = PricedServer();
            string dir = Library(("Пол", "Полы", "wood_floor;0;0;0;0;0;0;1"), ("Ящик", "Склады", "piece_chest_wood;0;0;0;0;0;0;1"));
            string said = Run.Client(server, @"wait 2
spawn Wood 20
open
click ПАНЕЛЬ ИГРОКА
click Мои постройки
screen
click Пол
click Поставить
close
wait 0.2
key Attack
wait 0.5
open
click Постройки
click По соседям: выкл
click Мои постройки
click Пол
click За руны
close
walk 0 11
wait 0.3
key Attack
wait 0.5
pieces 30
open
click Мои постройки
click Пол
enter Имя = Ящик
enter Имя = Настил
enter Категория = склады
click Назад
screen
click Ящик
click Удалить
click Удалить
screen", dir);
            Assert.Matches(@"Полы\n\s*\[Пол\]\n\s*1\n\s*Склады\n\s*\[Ящик\]", said);
            // Placed for wood first, then for the server's price with «По соседям» on: the second
            // floor, 11 m on where the ground is higher, stands at the first one's height.
            Assert.Contains("«Пол» paid: Wood 2, all from the bag.", said);
            Assert.Contains("Paid 5 runes for «Пол», 95 left.", said);
            var floors = Regex.Matches(said, @"wood_floor\(Clone\) 0\.0 ([\d.]+) (\d+)\.0").Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToList();
            Assert.Equal(new[] { floors[0].Split(' ')[0] + " 11", floors[0].Split(' ')[0] + " 22" }, floors);
            Assert.Contains("notice: Постройка «Ящик» уже есть", said);
            Assert.Contains("notice: «Пол» теперь «Настил»", said);
            // A category typed in another case joins the one there is.
            Assert.Contains("notice: «Настил» теперь в «Склады»", said);
            Assert.Matches(@"Склады\n\s*\[Настил\]\n\s*\[Ящик\]", said);
            Assert.Contains("notice: Удалить «Ящик»?\nНажми ещё раз", said);
            Assert.Contains("notice: «Ящик» удалена", said);
            string folder = Path.Combine(dir, "BepInEx", "config", "briledex-templates");
            Assert.Equal(new[] { "Настил.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName));
            Assert.Contains("#name Настил\n#category Склады\n", File.ReadAllText(Path.Combine(folder, "Настил.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "deleted", "Ящик.txt")));
        }

        [Fact]
        public void BuildsArePutOnTheServerAndPlacedFromIt()
        {
            string dir = Run.Folder();
            string shared = Path.Combine(dir, "BepInEx", "config", "briledex-templates-shared");
            Directory.CreateDirectory(shared);
            File.WriteAllText(Path.Combine(shared, "Пара.txt"), "#name Пара\n#category Склады\n#players yes\n#price 7\n"
                + "piece_chest_wood;-0.8;0;0;0;0;0;1\npiece_chest_wood;0.8;0;0;0;0;0;1\n");
            // Another player's published build under the name this player's «Ящик» would get.
            File.WriteAllText(Path.Combine(shared, "Ящик (Тест).txt"), "#name Ящик (Тест)\n#category Разное\n#players yes\n#from 76561198000000999\n"
                + "piece_chest_wood;0;0;0;0;0;0;1\n");
            using var server = PricedServer(dir);
            string said = Run.Client(server, @"wait 2
spawn Wood 20
open
click ПАНЕЛЬ ИГРОКА
click Мои постройки
click Башня
click Выложить на сервер
wait 0.5
click Назад
click Ящик
click Выложить на сервер
wait 0.5
click Постройки сервера
wait 0.5
screen
click Пара
screen
click Поставить
wait 0.5
close
wait 0.2
key Attack
wait 0.5
open
click За руны
wait 0.5
close
walk 0 11
wait 0.2
key Attack
wait 0.5
pieces 30
inv", Library(("Башня", "Дома", "wood_pole2;0;0;0;0;0;0;1\nwood_pole2;0;2;0;0;0;0;1"), ("Ящик", "Разное", "piece_chest_wood;0;0;0;0;0;0;1")));
            // Stored hidden under the player's name, paid; the clashing one refused and paid back.
            Assert.Contains("notice: «Башня (Тест)» отправлена на сервер: 2 детали\nигроки увидят её, когда админ её откроет", said);
            Assert.Contains("#from " + Me, File.ReadAllText(Path.Combine(shared, "Башня (Тест).txt")));
            Assert.Contains("notice: На сервере уже есть «Ящик (Тест)» —\nназови свою иначе", said);
            server.WaitFor(@"Runes: 4 back to «Тест» \(" + Me + @"\) for «Ящик»", 5);
            Assert.Matches(@"\[Башня \(Тест\) · ждёт админа\][\s\S]*Склады\n\s*\[Пара\]", said);
            Assert.Contains("«Поставить» — за ресурсы; «За руны» — 7 рун", said);
            // From the server: once for the bag's wood, once for the build's own price.
            Assert.Contains("«Пара» paid: Wood 20, all from the bag.", said);
            Assert.Contains("Paid 7 runes for «Пара», 89 left.", said);
            Assert.Equal(4, Regex.Matches(said, @"piece_chest_wood\(Clone\) ").Count);
            Assert.DoesNotContain("$item_wood", said);
        }

        [Fact]
        public void ChestsOfEachKindOneOrAPairForWoodOrRunes()
        {
            using var server = PricedServer();
            string said = Run.Client(server, @"wait 2
spawn Wood 20
open
click ПАНЕЛЬ ИГРОКА
click Сундуки
screen
click Сколько: один
click Поставить пару
close
wait 0.2
key Attack
wait 0.5
open
click Сундук: деревянный
click Сундук: укреплённый
click Сколько: пара
click За руны
close
walk 0 3
wait 0.2
key Attack
wait 0.5
pieces 30
inv", Run.Folder());
            Assert.Contains("«За руны» — 3 руны за сундук, пара — вдвое; ресурсов не берёт", said);
            Assert.Contains("«пара сундуков» paid: Wood 20, all from the bag.", said);
            Assert.Contains("notice: В руках: сундук, чёрный металл, за руны", said);
            Assert.Contains("Paid 3 runes for «сундук», 97 left.", said);
            Assert.Matches(@"piece_chest_wood\(Clone\) -0\.8 [\d.]+ 11\.0\npiece_chest_wood\(Clone\) 0\.8 [\d.]+ 11\.0\npiece_chest_blackmetal\(Clone\) 0\.0 [\d.]+ 14\.0", said);
            Assert.DoesNotContain("$item_wood", said);
        }

        [Fact]
        public void AFenceRingIsBuiltLevelledAndUndoneAndABridgeLaidWithinItsLength()
        {
            string dir = Run.Folder();
            Run.Config(dir, "briledex.server", "[Пределы игроков]\nМост = 30\n");
            using var server = Run.Server(dir);
            string said = Run.Client(server, @"wait 2
spawn Wood 300
ground 0 5
open
click ПАНЕЛЬ ИГРОКА
click Забор
type Радиус, м = 5
click Помост: выкл
click Крыша: выкл
click Выравнивание: выкл
click Обнести забором
close
wait 0.5
open
click Забор
screen
close
wait 0.2
key Attack
wait 1
ground 0 5
pieces 8
open
click Отменить постройку
click Отменить постройку
wait 0.5
ground 0 5
click Мост
type Ширина, секций по 2 м = 1
type Подъём настила, м = 1
type Отступ конца, м = 0
click Крыша: вкл
click Начать мост
close
walk 0 40
wait 0.5
key Attack
wait 0.5
walk 0 20
ground 0 20
wait 0.5
key Attack
wait 1
pieces 30");
            Assert.Matches(@"Кольцо в руках: 16 кольев\n\s*Перепад земли под линией — [\d.]+ м: ляжет в один уровень", said);
            Assert.Contains("Built «забор 5 м»: 112 pieces", said);
            string fence = said.Substring(0, said.IndexOf("Убрать «забор"));
            Assert.Equal(16, Regex.Matches(fence, @"stake_wall\(Clone\) ").Count);
            Assert.Equal(16, Regex.Matches(fence, @"wood_floor\(Clone\) ").Count);
            Assert.Equal(32, Regex.Matches(fence, @"wood_roof\(Clone\) ").Count);
            var ground = Regex.Matches(said, @"(?m)^ground ([\d.]+)$").Select(m => m.Groups[1].Value).ToList();
            Assert.NotEqual(ground[0], ground[1]);
            Assert.Equal(ground[0], ground[2]);
            Assert.Contains("notice: Убрано: 112 деталей", said);
            // Past the server's 30 m nothing is built; from where it started to where the player stands, it is.
            Assert.Contains("notice: Далеко: 40 м, можно до 30 м", said);
            Assert.Contains("Bridge at the click: 20.0 m from (0.0, 32.0, 0.0) to (0.0, ", said);
            // One lane, its deck a metre over the higher end.
            float deck = Number(ground[3]) + 1f;
            var floors = Regex.Matches(said.Substring(fence.Length), @"wood_floor\(Clone\) (-?[\d.]+) ([\d.]+) ").ToList();
            Assert.Equal(11, floors.Count);
            Assert.All(floors, m => Assert.True(m.Groups[1].Value == "0.0" && System.Math.Abs(Number(m.Groups[2].Value) - deck) < 0.06f, m.Value));
            Assert.DoesNotContain("wood_roof_top", said);
        }

        /// <summary>A build body the client can't read still answers the waiting request, with nothing.</summary>
        [Fact]
        public void AnUnreadableBuildBodyAnswersTheFetchWithNull()
        {
            ZRoutedRpc before = ZRoutedRpc.instance;
            ZRoutedRpc.instance = new ZRoutedRpc();
            try
            {
                bool answered = false;
                string text = "unset";
                Assert.True(ServerBuildList.Fetch("Башня", t => { answered = true; text = t; }));
                ZRoutedRpc.instance.InvokeRoutedRPC(ZDOMan.GetSessionID(), "Briledex_BuildBody", new ZPackage());
                Assert.True(answered);
                Assert.Null(text);
                Assert.Null(ServerBuildList.Fetching);
            }
            finally
            {
                ZRoutedRpc.instance = before;
            }
        }
    }
}
