/*
 * Runs ground work against a live server and reads back what it prints: levelling and roads that a
 * client buys with runes through the player panel, an admin's long roads and road nets sent as
 * routed calls, and the road-net planner's search and tree called directly. Client scripts print
 * `ground X Z` heights and inventory lines, which Heights and regexes pick apart. The server's own
 * heights come from Ground, which sends it the same command. News waits for the next long-road or
 * road-net package whose decoded text matches a pattern. Each server is set up by writing config,
 * wallet or admin files into a fresh folder before Run.Server starts it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Briledex.Core.Net;
using Briledex.Server;
using UnityEngine;
using Xunit;
using static Briledex.Server.RoadNetPlan;

namespace Briledex.Tests
{
    public class GroundTests
    {
        /// <summary>
        /// Admin is the only id AdminServer writes to adminlist.txt. Player holds the wallet in
        /// PayingServer and acts as the refused caller in the long-road test.
        /// </summary>
        private const string Admin = "76561198000000009";
        private const string Player = "76561198000000001";

        /// <summary>Every height a `ground X Z` line printed, in order.</summary>
        private static float[] Heights(string printed) =>
            Regex.Matches(printed, @"^ground (-?[\d.]+)", RegexOptions.Multiline)
                .Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>The server's ground height at a point, as its own `ground X Z` prints it.</summary>
        private static float Ground(Run server, float x, float z)
        {
            // The number of heights already printed is counted first, so the answer is the first
            // line that appears after this call.
            int seen = Heights(server.Out).Length;
            server.Say("ground " + x + " " + z);
            // Polls up to 100 times at 100 ms, about ten seconds. If no new line came, indexing at
            // `seen` throws and fails the test.
            for (int wait = 0; wait < 100 && Heights(server.Out).Length <= seen; wait++) System.Threading.Thread.Sleep(100);
            return Heights(server.Out)[seen];
        }

        /// <summary>A server whose player pays runes for the ground: the wallet holds that many.</summary>
        private static Run PayingServer(int runes)
        {
            string dir = Run.Folder();
            // Prices in runes for each job. A road is charged by started tens of metres, so 24 m
            // at price 1 costs 3, as the road test checks.
            Run.Config(dir, "briledex.server", "[Цены]\nВыравнивание = 2\nДорожка = 1\nМощение = 3\n");
            // One tab-separated wallet line under the header, in the order that header names, so
            // the player starts with exactly `runes`.
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "briledex-currency.txt"),
                "# briledex runes 2: id, balance, seconds towards the next, name, seconds played\n" + Player + "\t" + runes + "\t0\tТест\t0\n");
            return Run.Server(dir);
        }

        [Fact]
        public void LevellingPaysStopsAtAWardAndIsTakenBackStepByStep()
        {
            // Six runes cover the circle (2) and the square (2), leaving the 2 the square's
            // message reports. The third circle, at the ward, is paid and then given back.
            using var server = PayingServer(6);
            string client = Run.Client(server, @"wait 2
ground 0 11
ground 11 0
open
click ПАНЕЛЬ ИГРОКА
click Рельеф
type Радиус, м = 5
click Выровнять круг
close
key Attack
wait 1
ground 0 11
ground 0 20
open
type Высота над водой, м = 4,5
click Выровнять квадрат
close
face 90
key Attack
wait 1
ground 11 0
ground 15 3
spawn guard_stone 1 40 40
walk 40 20
face 0
open
click Выровнять круг
close
key Attack
wait 1
open
click Откатить
ground 11 0
ground 0 11
click Откатить
ground 0 11
click Откатить");
            // Before; the circle at the feet (32 m), the ground past its slope untouched; the square
            // at 4.5 m over the water; taken back one step, then the other.
            Assert.Equal(new[] { 32.69f, 33.57f, 32f, 33.15f, 34.5f, 34.5f, 33.57f, 32f, 32.69f }, Heights(client));
            // Tracing the nine heights: 32 is the circle's 2 m over water at 30 and 34.5 the
            // square's 4.5 m. The first undo restores (11,0) to 33.57 while (0,11) stays 32, and
            // the second restores 32.69.
            Assert.Contains("Выровнено кругом радиусом 5 м, на 2 м над водой", client);
            Assert.Contains("Выровнено квадратом 10×10 м, на 4,5 м над водой", client);
            Assert.Contains("−2 руны за «площадка квадратом». Осталось 2", client);
            Assert.Contains("Выравнивание задевает чужой оберег", client);
            // The ward spawned at (40,40) lies within reach of a 5 m circle at (40,20), so nothing
            // is levelled and the server logs the refund.
            Assert.Contains("Руны за «площадка кругом» возвращаются", client);
            server.WaitFor("2 back to «Тест» .* for «площадка кругом»", 5);
            Assert.Contains("Откат: выравнивание", client);
            // Only two steps were recorded because the refused circle added none, so the third
            // undo has nothing left.
            Assert.Contains("Откатывать нечего", client);
        }

        [Fact]
        public void RoadsAreLaidPaidLitContinuedPavedAndTakenBack()
        {
            // Twenty runes: 3 for the first leg leaves 17, 2 for the second leaves 15, and the
            // paving's 3 ends at 8.
            using var server = PayingServer(20);
            string client = Run.Client(server, @"wait 2
spawn Wood 10
spawn Resin 10
open
click ПАНЕЛЬ ИГРОКА
click Дорожки
click Сглаживать: выкл
click Факелы: нет
type Шаг факелов, м = 12
click Начать дорожку
close
walk 24 0
key Shift+Attack
wait 1
walk 36 0
key Attack
wait 1
pieces 50
inv
walk 130 0
open
click Продолжить от конца
click Начать дорожку
close
ground 150 0
walk 400 0
key Attack
walk 170 0
key Attack
wait 1
ground 150 0
open
type Радиус мощения, м = 50
click Замостить круг
close
key Attack
wait 1
open
click Откатить
click Откатить
click Откатить
click Откатить
ground 150 0
pieces 50
inv");
            // 24 m is three started tens, 12 m two; five torches of 2 wood and 2 resin, the sixth unpaid.
            Assert.Contains("Дорожка 24 м, ширина 3 м, сглажена, факелов: 5, не хватило ресурсов ещё на 1", client);
            Assert.Contains("−3 руны за «дорожка». Осталось 17", client);
            Assert.Contains("−2 руны за «дорожка». Осталось 15", client);
            // Counted as placed pieces, so the unpaid sixth torch left no piece behind.
            Assert.Equal(5, Regex.Matches(client, @"^piece_groundtorch_wood\(Clone\)", RegexOptions.Multiline).Count);
            // The previous road ended at x 36 and the player stands at x 130, so 130 − 36 = 94 m.
            Assert.Contains("Начало — в конце прошлой дорожки, до него 94 м", client);
            // The click at x 400 is 270 m from the start at 130, past the 200 m limit. The later
            // click at 170 is within it.
            Assert.Contains("Далеко: 270 м, можно до 200", client);
            // Over the water the road is raised a metre over it, and given back with the rest.
            Assert.Equal(new[] { 29.98f, 31f, 29.98f }, Heights(client));
            // The 50 m typed for paving is laid as 32 m.
            Assert.Contains("Мощение кругом радиусом 32 м", client);
            Assert.Contains("Мощение радиусом 32 м готово", client);
            Assert.Contains("−3 руны за «мощение». Осталось 8", client);
            Assert.Contains("Откат: дорожка, факелов убрано: 5", client);
            // After four undos the bag again holds 10 wood and 10 resin, so the torches' cost came
            // back with the road.
            Assert.Matches(@"\$item_wood x10\s+\$item_resin x10", client);
        }

        /// <summary>The next news of that name (a long road's or a road net's) that matches, as "id news text", waited for.</summary>
        private static string News(Caller caller, string name, string pattern, int seconds) =>
            Said(name, caller.Package(name, p => Regex.IsMatch(Said(name, p), pattern), seconds));

        /// <summary>
        /// Any name other than Rpc.LongRoadNews is read as road-net news. Of the values each Hear
        /// gives out, only the id, kind and text are kept.
        /// </summary>
        private static string Said(string name, ZPackage p)
        {
            if (name == Rpc.LongRoadNews)
            {
                LongRoads.Hear(p, out int road, out LongRoads.News news, out string text, out _, out _, out _);
                return road + " " + news + " " + text;
            }
            RoadNets.Hear(p, out int net, out RoadNets.News said, out string told, out _, out _);
            return net + " " + said + " " + told;
        }

        /// <summary>A server (its world made from a known seed) that counts <see cref="Admin"/> as admin.</summary>
        private static Run AdminServer()
        {
            string dir = Run.Folder();
            // A fixed seed gives a known world, so the stone, altar and forge counts and the spawn
            // in the road-net report stay the same from run to run.
            Run.Config(dir, "briledex.server", "[Мир]\nСид = Briledex\n");
            Directory.CreateDirectory(Path.Combine(dir, "save"));
            File.WriteAllText(Path.Combine(dir, "save", "adminlist.txt"), Admin + "\n");
            return Run.Server(dir);
        }

        /// <summary>
        /// A road along the x axis at z 0. Width, paving, smoothing and torch spacing match the
        /// "ширина 4 м, сглажена" the done message reports.
        /// </summary>
        private static LongRoads.Order Road(int id, float x0, float x1) => new LongRoads.Order
        {
            Id = id, From = new Vector3(x0, 0f, 0f), To = new Vector3(x1, 0f, 0f), Width = 4f, Paved = true, Smooth = true, Torch = 1, Spacing = 20f,
        };

        [Fact]
        public void AnAdminsLongRoadIsLaidPieceByPieceStoppedAndTakenBackAndOthersAreRefused()
        {
            using var server = AdminServer();
            // A non-admin sends all five requests. Each answer is awaited by its own pattern, so
            // their arrival order does not matter. The two stops are answered only in the server
            // log.
            using (var player = new Caller(server, Player, Rpc.LongRoadNews, Rpc.RoadNetNews))
            {
                player.Send("Briledex_LongRoad", Road(1, 0f, 250f).Pack());
                player.Send("Briledex_LongRoadUndo", 1);
                player.Send("Briledex_RoadNet", new RoadNets.Ask { Id = 2, Lay = true }.Pack());
                player.Send("Briledex_LongRoadStop", 1);
                player.Send("Briledex_RoadNetStop", 2);
                Assert.Equal("1 Failed Длинные дорожки сервер кладёт только админу", News(player, Rpc.LongRoadNews, "^1 Failed", 10));
                Assert.Equal("1 Refused Откатывать дорожки сервера может только админ", News(player, Rpc.LongRoadNews, "^1 Refused", 10));
                Assert.Equal("2 Refused Сеть дорог сервер кладёт только админу", News(player, Rpc.RoadNetNews, "^2 Refused", 10));
                server.WaitFor("Long road 1: a stop asked by .*, who is not an admin — refused", 5);
                server.WaitFor("Road net: a stop asked by .*, who is not an admin — refused", 5);
            }

            // Over the water at x 150 the road is raised a metre over it, and the undo gives it back.
            float before = Ground(server, 150, 0);
            using var admin = new Caller(server, Admin, Rpc.LongRoadNews);
            admin.Send("Briledex_LongRoad", Road(7, 0f, 250f).Pack());
            // Waiting for the 100 of 250 m progress first shows the road is reported while it is
            // being laid, not only when it is done.
            News(admin, Rpc.LongRoadNews, "^7 Progress .* 100 из 250 м", 30);
            Assert.Equal("7 Done Дорожка 250 м готова, ширина 4 м, сглажена, факелов: 26", News(admin, Rpc.LongRoadNews, "^7 (Done|Failed|Stopped)", 30));
            float after = Ground(server, 150, 0);
            admin.Send("Briledex_LongRoadUndo", 7);
            Assert.Equal("7 Undone Откат: дорожка сервера — 5 зон, факелов убрано: 26", News(admin, Rpc.LongRoadNews, "^7 Undone", 10));
            // Heights at x 150: 29.98 before, 31 once the road is raised a metre over water at 30,
            // and 29.98 again after the undo.
            Assert.Equal(new[] { 29.98f, 31f, 29.98f }, new[] { before, after, Ground(server, 150, 0) });

            // A road stopped after its first piece: an undo waits for the stop.
            admin.Send("Briledex_LongRoad", Road(8, 300f, 2300f).Pack());
            News(admin, Rpc.LongRoadNews, "^8 Progress .* из 2000 м", 30);
            // The undo arrives while the 2000 m road is still being laid, so it is answered
            // UndoLater. Only after the Stopped news does a second undo come back Undone.
            admin.Send("Briledex_LongRoadUndo", 8);
            admin.Send("Briledex_LongRoadStop", 8);
            News(admin, Rpc.LongRoadNews, "^8 UndoLater", 10);
            Assert.StartsWith("8 Stopped Укладка остановлена:", News(admin, Rpc.LongRoadNews, "^8 (Stopped|Done)", 30));
            admin.Send("Briledex_LongRoadUndo", 8);
            News(admin, Rpc.LongRoadNews, "^8 Undone", 10);
        }

        [Fact]
        public void AnAdminsRoadNetIsCountedThenLaidFromTheSpawnAndStopped()
        {
            using var server = AdminServer();
            using var admin = new Caller(server, Admin, Rpc.RoadNetNews);
            // Without Lay the ask only counts and reports. Roads gives the template every road of
            // the net is laid with.
            var ask = new RoadNets.Ask { Id = 5, Roads = new LongRoads.Order { Width = 3f, Paved = true, Smooth = true, Spacing = 20f } };
            admin.Send("Briledex_RoadNet", ask.Pack());
            Assert.Matches(@"^5 Report Материк: .* км². Камней: 3, алтарей: 1, кузниц: 0, спавн: есть.\nСеть — .* км по прямой, дорог \d",
                News(admin, Rpc.RoadNetNews, "^5 (Report|Refused)", 30));

            // The circle at the spawn goes down first, levelled to the temple's middle.
            float before = Ground(server, 15, 0);
            // The same ask with Lay set starts laying: five circles, the first at StartTemple.
            ask.Lay = true;
            admin.Send("Briledex_RoadNet", ask.Pack());
            News(admin, Rpc.RoadNetNews, @"^5 Taken Сеть: дорог \d+ .*, кругов 5", 60);
            server.WaitFor(@"Road net ring 1/5 \(StartTemple\) done: a circle of 20 m", 30);
            admin.Send("Briledex_RoadNetStop", 5);
            Assert.StartsWith("5 Stopped Сеть дорог остановлена:", News(admin, Rpc.RoadNetNews, "^5 (Stopped|Done)", 30));
            // The stop came after the first ring, so the spawn's ground stays levelled at 32, down
            // from 34.09.
            Assert.Equal(new[] { 34.09f, 32f }, new[] { before, Ground(server, 15, 0) });
        }

        [Fact]
        public void RoadNetPlanFindsTheCheapestWayRoundAWallAndTiesTheMarksInTheShortestTree()
        {
            // Ten by ten cells of 8 m, flat; a wall down column 5 with one gap at the top row.
            var field = new Field(10, 10, 8f, 0f, 0f);
            System.Array.Fill(field.Cost, 1f);
            // Cells are 8 m, so column 5 covers x 40 to 48. Rows 0 to 8 are blocked, leaving row 9
            // (z 72 to 80) as the only gap.
            for (int row = 0; row < 9; row++) field.Cost[field.At(5, row)] = float.MaxValue;
            var search = new Search(field);
            Way way = search.Find(new Spot(4f, 4f), new Spot(76f, 4f));
            Assert.True(way.Found);
            // The start (4,4) and the goal (76,4) both lie in row 0. Any way through must reach z
            // above 72, which is 68 m up and 68 m back down, hence more than 2 × 68.
            Assert.Contains(way.Path, spot => spot.Z > 72f);
            Assert.DoesNotContain(way.Path, spot => field.Cell(spot.X, spot.Z, out int c, out int r) && field.Cost[field.At(c, r)] == float.MaxValue);
            Assert.True(way.Metres > 2 * 68f);

            field.Cost[field.At(5, 9)] = float.MaxValue;
            way = search.Find(new Spot(4f, 4f), new Spot(76f, 4f));
            Assert.False(way.Found);
            // With the gap closed, the search reaches only columns 0 to 4: 5 × 10 = 50 cells.
            Assert.Equal(50, way.Reached);
            // (44,4) lies in a blocked wall cell, so a search from it reaches nothing.
            Assert.Equal(0, search.Find(new Spot(44f, 4f), new Spot(4f, 4f)).Reached);

            // Four marks: the tree joins each to its nearest, and laying grows from the hub, every road
            // after both its circles.
            var spots = new List<Spot> { new Spot(0f, 0f), new Spot(100f, 0f), new Spot(0f, 30f), new Spot(100f, 40f) };
            // Lengths: 0–2 is 30, 0–1 100, 1–3 40, 2–3 about 100.5, 0–3 about 107.7, 1–2 about
            // 104.4. The shortest tree totals 170, and its expected order is that of growing from
            // mark 0 by the shortest link out.
            List<Link> tree = Tree(spots);
            Assert.Equal(new[] { (0, 2), (0, 1), (1, 3) }, tree.Select(l => (System.Math.Min(l.A, l.B), System.Math.Max(l.A, l.B))));
            // Stages start at mark 3, then mark 1, then link 2 (1–3) once both its circles are
            // laid. Mark 0 and link 1 follow, then mark 2 and link 0. In each stage, −1 stands for
            // the side that stage does not use.
            List<Stage> order = RoadNetPlan.Order(spots, tree, 3, mark => false);
            Assert.Equal(new[] { (3, -1), (1, -1), (-1, 2), (0, -1), (-1, 1), (2, -1), (-1, 0) }, order.Select(s => (s.Mark, s.Edge)));
        }
    }
}
