/*
 * Checks the server's admin calls and guards from outside, over a Caller. A Caller joins with a
 * Steam id, sends named RPCs, and collects the answer RPCs it was given. Package, Next and Count
 * read those answers in the order they arrived, and WaitFor matches the server's log.
 * Caller.MakeAdmin grants admin while the connection stays open, so one connection is checked both
 * refused and allowed. Config and saved books are written into Run.Folder before Run.Server,
 * because the server reads them at its start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Briledex.Core.Net;
using UnityEngine;
using Xunit;

namespace Briledex.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// This id is not an admin until Caller.MakeAdmin adds it.
        /// </summary>
        private const string AdminId = "76561198000000009";
        private const string PlayerId = "76561198000000002";

        [Fact]
        public void AnAdminsRuleIsWrittenToldToClientsAndQueuedForTheSiteAndAnythingElseRefused()
        {
            string dir = Run.Folder();
            using var server = Run.Server(dir);
            // This caller collects Rules broadcasts, so the Package calls below can read them.
            using var caller = new Caller(server, AdminId, Rpc.Rules);
            caller.Send(Rpc.AskRules);
            var rules = Rules.Unpack(caller.Package(Rpc.Rules));
            Assert.Equal(7 + 23 + 1, rules.Count);
            Assert.Equal("1", rules["players_pay"]);
            // A new server starts with players paying and a build price of 0.
            Assert.Equal("0", rules["price_build"]);

            caller.Send(Rpc.SetRule, "players_pay", "0");
            // The first change is sent before MakeAdmin, so the log shows it refused and the value
            // stays at 1.
            server.WaitFor("Rule players_pay = 0 asked by «Админ» \\(" + AdminId + "\\), who is not an admin — refused", 5);
            Caller.MakeAdmin(dir, AdminId);
            // The next three fail in three ways: a value that is not 1 or 0, a price past 100000,
            // and an unknown rule name. The last two changes are valid.
            caller.Send(Rpc.SetRule, "players_pay", "yes");
            caller.Send(Rpc.SetRule, "price_build", "100001");
            caller.Send(Rpc.SetRule, "server_build", "1");
            caller.Send(Rpc.SetRule, "players_pay", "0");
            caller.Send(Rpc.SetRule, "price_build", "25");
            // The predicate skips Rules packages sent before the final change, and waits for the
            // one that has price_build at 25.
            rules = Rules.Unpack(caller.Package(Rpc.Rules, p => Rules.Unpack(p)["price_build"] == "25"));
            Assert.Equal("0", rules["players_pay"]);
            server.WaitFor("Site rules: price_build = 25 changed in the game, for the site", 5);
            Assert.Contains("Site rules: players_pay = 0 changed in the game, for the site", server.Out);
            Assert.Contains("players_pay = yes is neither 1 nor 0 — refused", server.Out);
            Assert.Contains("price_build = 100001 is not a whole number from 0 to 100000 — refused", server.Out);
            Assert.Contains("server_build is not a rule this server knows — refused", server.Out);
            // Accepted changes are written to the server's cfg under its own section keys, false
            // for players_pay and 25 for the build price.
            string config = File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "briledex.server.cfg"));
            Assert.Contains("Платно = false", config);
            Assert.Contains("Постройка = 25", config);
        }

        [Fact]
        public void ServerOnlyNamesFromAClientAreDroppedAndABurstOverTheBudgetIsDroppedAndSaidOnce()
        {
            using var server = Run.Server();
            using var caller = new Caller(server, AdminId, Rpc.Ledger);
            // A client sending Rules, which only the server may send, is dropped and logged with
            // who sent it.
            caller.Send(Rpc.Rules, Rules.Pack(new Dictionary<string, string> { ["players_pay"] = "0" }));
            server.WaitFor("Briledex_Rules sent by a client, as if it were the server, was dropped: «Админ» \\(" + AdminId + "\\)", 5);

            // Twenty-five asks go out at once, then comes a 2 s pause, then five more.
            for (int i = 0; i < 30; i++)
            {
                caller.Send(Rpc.AskLedger);
                // A pause after the first 25, long enough for about one more.
                if (i == 24) caller.Run(2f);
            }
            caller.Run(1f);
            // Ten at once, then one a second; whoever asked is told, as no admin.
            Assert.InRange(caller.Count(Rpc.Ledger), 11, 12);
            RuneLedger.UnpackLedger(caller.Package(Rpc.Ledger), out var outcome);
            Assert.Equal(RuneLedger.Outcome.NotAdmin, outcome);
            Assert.Contains("Throttle: Briledex_AskLedger from «Админ» (" + AdminId + ") dropped, faster than a player could: 10 at once, then one a second. The next ones this minute are only counted.", server.Out);
            // The throttle speaks once per sender and name, and later drops that minute are only
            // counted.
            Assert.Single(Regex.Matches(server.Out, "Throttle: .* dropped"));
        }

        [Fact]
        public void TheConfigGivesTheNewWorldItsSeedItsListingAndTheResourceRateKeptAsTheRuleGoes()
        {
            string dir = Run.Folder();
            // The seed and the 150% resource rate apply when the world is created, and the server
            // list option turns the Steam answer on.
            Run.Config(dir, "briledex.server", "[Мир]\nСид = Brile12345\nСтавка ресурсов = 150\n\n[Список серверов]\nПоказывать = true\n");
            using var server = Run.Server(dir);
            Assert.Contains("World seed: creating with «Brile12345» from config.", server.Out);
            Assert.Contains("ZNet: world «Dedicated» (seed Brile12345)", server.Out);
            Assert.Contains("Server list: the Steam answer is on", server.Out);
            // The rate may be logged some time after the start, hence the 15 s wait.
            server.WaitFor("Resource rate: 150% \\(was the game's own\\)", 15);
            string client = Run.Client(server, "open\nclick ПАНЕЛЬ ИГРОКА\nclick Информация\nscreen");
            Assert.Contains("Мир «Dedicated», сид Brile12345", client);
            Assert.Contains("Ресурсы: 150% от обычного", client);

            Caller.MakeAdmin(dir, AdminId);
            using var caller = new Caller(server, AdminId);
            // Setting 100 takes the world's key off, giving the game's own rate again rather than
            // a stored 100%.
            caller.Send(Rpc.SetRule, "world_resource_rate", "100");
            server.WaitFor("Resource rate: the game's own again, the world's key taken off", 5);
        }

        /// <summary>Books the server could not read at its start are read again, or left whole, when an admin then changes them.</summary>
        [Fact]
        public void FilesLockedAtTheStartAreNotWrittenOverByTheNextChange()
        {
            string dir = Run.Folder();
            string config = Path.Combine(dir, "BepInEx", "config");
            var books = new Dictionary<string, string>
            {
                ["briledex-currency.txt"] = "# briledex runes 2: id, balance, seconds towards the next, name, seconds played\n" + PlayerId + "\t5\t0\tТест\t0\n",
                ["briledex-stats.txt"] = "76561198000000003\t200\t-1\t-1\t-1\tДругой\n",
                ["briledex-zones.txt"] = SortingTests.Zone() + "\n"
            };
            // FileShare.None keeps each book locked, so the server fails to read all three at its
            // start.
            var locks = new List<FileStream>();
            foreach (var book in books)
            {
                File.WriteAllText(Path.Combine(config, book.Key), book.Value);
                locks.Add(new FileStream(Path.Combine(config, book.Key), FileMode.Open, FileAccess.ReadWrite, FileShare.None));
            }
            Caller.MakeAdmin(dir, AdminId);
            using var server = Run.Server(dir);
            server.WaitFor("Runes: could not read", 10);
            server.WaitFor("Player stats: could not read", 10);
            Assert.Contains("Sorting zones: could not read", server.Out);
            // The locks are released before any change, so the server can read the books again at
            // that point.
            locks.ForEach(l => l.Dispose());

            using var caller = new Caller(server, AdminId, Rpc.GrantAnswer, Rpc.SetStatsAnswer);
            // The wallet held 5 in the file. An answer balance of 8 shows the book was read again
            // before the grant, not started empty.
            caller.Send(Rpc.GrantRunes, RuneLedger.PackGrant(PlayerId, 3));
            caller.Send(Rpc.SetStats, StatSheets.PackSet(PlayerId, new StatSheets.Sheet { Hp = 150 }));
            caller.Send(Rpc.PutZone, "0.0,40.0,8.0,0,0.0,Склад,0," + AdminId + ",,0,0,0");
            RuneLedger.UnpackAnswer(caller.Package(Rpc.GrantAnswer), out var grantSays, out _, out _, out _, out int balance);
            StatSheets.UnpackAnswer(caller.Package(Rpc.SetStatsAnswer), out var setSays, out _, out _, out _, out _);
            Assert.Equal((RuneLedger.Outcome.Done, 8, StatSheets.Outcome.Done), (grantSays, balance, setSays));
            server.WaitFor("Sorting zones: «Склад»", 5);
            Assert.Contains(PlayerId + "\t8\t", File.ReadAllText(Path.Combine(config, "briledex-currency.txt")));
            // The other player's row in the stats book survives the write for PlayerId.
            Assert.Contains("76561198000000003\t200\t", File.ReadAllText(Path.Combine(config, "briledex-stats.txt")));
            // The zones book keeps its exact text after the new zone, so it was not written over.
            Assert.Equal(books["briledex-zones.txt"], File.ReadAllText(Path.Combine(config, "briledex-zones.txt")));
        }

        [Fact]
        public void AnAdminsCallsAreDoneAndTheSameCallsFromAnotherAreRefused()
        {
            string dir = Run.Folder();
            string config = Path.Combine(dir, "BepInEx", "config");
            File.WriteAllText(Path.Combine(config, "briledex-currency.txt"),
                "# briledex runes 2: id, balance, seconds towards the next, name, seconds played\n" + PlayerId + "\t5\t0\tТест\t0\n");
            string shared = Path.Combine(config, "briledex-templates-shared");
            Directory.CreateDirectory(shared);
            File.WriteAllText(Path.Combine(shared, "Дом.txt"), "#name Дом\n#category Жильё\n#from " + PlayerId + "\nwood_wall;0;0;0;0;0;0;1\n");
            using var server = Run.Server(dir);
            // The player's client runs in the background for about 9 s. Its output is checked at
            // the end for what he was told.
            var player = Task.Run(() => Run.Client(server, "wait 9\nscreen", null, PlayerId));
            // The calls wait for the join, so the player's wallet can be listed as online.
            server.WaitFor("«Тест» \\(" + PlayerId + "\\) joined", 20);
            using var caller = new Caller(server, AdminId, Rpc.Ledger, Rpc.GrantAnswer, Rpc.StatsLedger, Rpc.SetStatsAnswer, Rpc.Places, Rpc.EditBuildAnswer, Rpc.Wind,
                Rpc.SkipTimeAnswer, Rpc.Weather);
            var home = ServerBuilds.PackEdit("Дом", ServerBuilds.Edit.Publish, "");

            // Not an admin: each call gets its refusal, and nothing changes.
            caller.Send(Rpc.AskLedger);
            caller.Send(Rpc.GrantRunes, RuneLedger.PackGrant(PlayerId, 3));
            caller.Send(Rpc.AskStatsLedger);
            caller.Send(Rpc.SetStats, StatSheets.PackSet(PlayerId, new StatSheets.Sheet { Hp = 150 }));
            caller.Send(Rpc.AskPlaces, PlaceList.PackAsk("StartTemple"));
            caller.Send(Rpc.SetWeather, "Rain");
            caller.Send(Rpc.SetWind, Wind.Pack(true, 90f, 0.5f));
            caller.Send(Rpc.SkipTime, 5f);
            caller.Send(Rpc.EditBuild, home);
            RuneLedger.UnpackLedger(caller.Package(Rpc.Ledger), out var ledgerSays);
            RuneLedger.UnpackAnswer(caller.Package(Rpc.GrantAnswer), out var grantSays, out _, out _, out _, out _);
            StatSheets.UnpackLedger(caller.Package(Rpc.StatsLedger), out var statsSay);
            StatSheets.UnpackAnswer(caller.Package(Rpc.SetStatsAnswer), out var setSays, out _, out _, out _, out _);
            PlaceList.UnpackAnswer(caller.Package(Rpc.Places), out var placesSay, out _);
            ServerBuilds.UnpackEditAnswer(caller.Package(Rpc.EditBuildAnswer), out var editSays, out _, out _, out _);
            // The time-skip answer is cast from its first element, and every outcome is compared
            // by name to NotAdmin.
            Assert.All(new object[] { ledgerSays, grantSays, statsSay, setSays, placesSay, editSays, (WorldClock.Outcome)caller.Next(Rpc.SkipTimeAnswer)[0] },
                said => Assert.Equal("NotAdmin", said.ToString()));
            server.WaitFor("Wind asked by «Админ» \\(" + AdminId + "\\), who is not an admin — refused", 5);
            Assert.Contains("Weather «Rain» asked by «Админ» (" + AdminId + "), who is not an admin — refused", server.Out);
            // Refused weather and wind send nothing to anyone.
            Assert.Equal(0, caller.Count(Rpc.Weather) + caller.Count(Rpc.Wind));
            // The file has no #players line, so the refused publish left it as written. Hide adds
            // that line later.
            Assert.DoesNotContain("#players", File.ReadAllText(Path.Combine(shared, "Дом.txt")));

            Caller.MakeAdmin(dir, AdminId);
            // Runes: the ledger, a grant the player is told of, one past the most, one to no wallet, one below none.
            caller.Send(Rpc.AskLedger);
            var wallet = RuneLedger.UnpackLedger(caller.Package(Rpc.Ledger), out ledgerSays).Single(r => r.Id == PlayerId);
            Assert.Equal((RuneLedger.Outcome.Done, 5, true), (ledgerSays, wallet.Balance, wallet.Online));
            // Each grant is checked in turn. 3 on 5 gives 8. 10001 is past the most. An unknown id
            // has no wallet. -100 takes only the 8 there, so it moves -8 and leaves 0.
            foreach (var (id, runes) in new[] { (PlayerId, 3), (PlayerId, 10001), ("76561198000000077", 1), (PlayerId, -100) })
            {
                caller.Send(Rpc.GrantRunes, RuneLedger.PackGrant(id, runes));
            }
            var grants = new List<string>();
            for (int i = 0; i < 4; i++)
            {
                // Answers are read in the order the grants were sent.
                RuneLedger.UnpackAnswer(caller.Package(Rpc.GrantAnswer), out grantSays, out _, out _, out int moved, out int balance);
                grants.Add(grantSays + " " + moved + " " + balance);
            }
            Assert.Equal(new[] { "Done 3 8", "BadAmount 0 0", "NoWallet 0 0", "Done -8 0" }, grants);
            Assert.Contains(PlayerId + "\t0\t", File.ReadAllText(Path.Combine(config, "briledex-currency.txt")));

            // Stats: once the player is in with the part that lays them, set, kept in the file, pushed to him and
            // listed; a health of 0 is refused.
            StatSheets.Row row = null;
            // The loop asks again every half second until the player's row is online and marked
            // modded, and fails after 10 s.
            for (var until = DateTime.UtcNow.AddSeconds(10); row == null || !row.Online || !row.Modded; caller.Run(0.5f))
            {
                Assert.True(DateTime.UtcNow < until, "the player has no character");
                caller.Send(Rpc.AskStatsLedger);
                row = StatSheets.UnpackLedger(caller.Package(Rpc.StatsLedger), out statsSay).SingleOrDefault();
            }
            // A health of 0 is sent first and refused as BadNumber, so the answers are read in
            // that order.
            caller.Send(Rpc.SetStats, StatSheets.PackSet(PlayerId, new StatSheets.Sheet { Hp = 0 }));
            caller.Send(Rpc.SetStats, StatSheets.PackSet(PlayerId, new StatSheets.Sheet { Hp = 150, Carry = 400 }));
            caller.Send(Rpc.AskStatsLedger);
            StatSheets.UnpackAnswer(caller.Package(Rpc.SetStatsAnswer), out setSays, out _, out _, out _, out _);
            Assert.Equal(StatSheets.Outcome.BadNumber, setSays);
            StatSheets.UnpackAnswer(caller.Package(Rpc.SetStatsAnswer), out setSays, out _, out string named, out _, out bool told);
            Assert.Equal((StatSheets.Outcome.Done, "Тест", true), (setSays, named, told));
            row = StatSheets.UnpackLedger(caller.Package(Rpc.StatsLedger), out statsSay).Single();
            Assert.Equal((PlayerId, 150, 400), (row.Id, row.Sheet.Hp, row.Sheet.Carry));
            // Fields left unset are written as -1, and only health and carry weight carry the new
            // numbers.
            Assert.Contains(PlayerId + "\t150\t-1\t-1\t400\tТест", File.ReadAllText(Path.Combine(config, "briledex-stats.txt")));

            // Places: the world's start temple, and none of a kind it has not.
            caller.Send(Rpc.AskPlaces, PlaceList.PackAsk("StartTemple"));
            caller.Send(Rpc.AskPlaces, PlaceList.PackAsk("Crypt4"));
            // This world's start temple is at the origin. Crypt4 gives an empty list, not a
            // refusal.
            Assert.Equal(new[] { Vector2.zero }, PlaceList.UnpackAnswer(caller.Package(Rpc.Places), out placesSay, out _));
            Assert.Empty(PlaceList.UnpackAnswer(caller.Package(Rpc.Places), out placesSay, out _));

            // Weather and wind for everyone; a weather the mod does not know is refused.
            caller.Send(Rpc.SetWeather, "Hail");
            caller.Send(Rpc.SetWeather, "Rain");
            // An angle of 450 is taken down by 360 to 90, and a power of 2 is held to 1, as the
            // wind read back below shows.
            caller.Send(Rpc.SetWind, Wind.Pack(true, 450f, 2f));
            Assert.Equal("Rain", caller.Next(Rpc.Weather)[0]);
            Wind.Unpack(caller.Package(Rpc.Wind), out bool on, out float angle, out float power);
            Assert.Equal((true, 90f, 1f), (on, angle, power));
            Assert.Contains("Weather «Hail» asked by «Админ» (" + AdminId + ") is not one of ours — refused.", server.Out);

            // Time: five game hours on, and no number refused.
            caller.Send(Rpc.SkipTime, float.NaN);
            caller.Send(Rpc.SkipTime, 5f);
            Assert.Equal(WorldClock.Outcome.NoNumber, (WorldClock.Outcome)caller.Next(Rpc.SkipTimeAnswer)[0]);
            var moved5 = caller.Next(Rpc.SkipTimeAnswer);
            Assert.Equal((WorldClock.Outcome.Moved, 5f), ((WorldClock.Outcome)moved5[0], (float)moved5[1]));
            Assert.InRange((float)moved5[3], 5f / 24f, 6f / 24f);

            // Build edits, one after another on the same file, then one of a build that is not there.
            var edits = new List<string>();
            // Each edit is awaited before the next one is sent. Later edits use the name left by
            // the rename, and the closing Delete of the old name finds no build.
            foreach (var (name, edit, value) in new[] { ("Дом", ServerBuilds.Edit.Publish, ""), ("Дом", ServerBuilds.Edit.Rename, "Изба"),
                ("Изба", ServerBuilds.Edit.Move, "Склад"), ("Изба", ServerBuilds.Edit.Replace, "wood_wall;0;0;0;0;0;0;1\nwood_floor;0;2;0;0;0;0;1\n"),
                ("Изба", ServerBuilds.Edit.Hide, ""), ("Дом", ServerBuilds.Edit.Delete, "") })
            {
                caller.Send(Rpc.EditBuild, ServerBuilds.PackEdit(name, edit, value));
                ServerBuilds.UnpackEditAnswer(caller.Package(Rpc.EditBuildAnswer), out editSays, out _, out _, out string detail);
                edits.Add(edit + " " + editSays + " " + detail);
            }
            Assert.Equal(new[] { "Publish Done Дом", "Rename Done Изба", "Move Done Склад", "Replace Done 2", "Hide Done Изба", "Delete NoSuchBuild " }, edits);
            string kept = File.ReadAllText(Directory.GetFiles(shared, "*.txt").Single());
            // The header lines are sorted ahead of the rows, so the check ignores line order
            // within each group. The single file left holds the rename, the move, the hide and the
            // two new rows.
            Assert.Equal("#name Изба|#category Склад|#from " + PlayerId + "|#players no|wood_wall;0;0;0;0;0;0;1|wood_floor;0;2;0;0;0;0;1", string.Join("|", kept.Split('\n').Where(l => l.Length > 0).OrderBy(l => l[0] != '#')));
            caller.Send(Rpc.EditBuild, ServerBuilds.PackEdit("Изба", ServerBuilds.Edit.Delete, ""));
            ServerBuilds.UnpackEditAnswer(caller.Package(Rpc.EditBuildAnswer), out editSays, out _, out _, out _);
            Assert.Equal(ServerBuilds.EditResult.Done, editSays);
            Assert.Empty(Directory.GetFiles(shared, "*.txt"));

            // The player heard of both grants, of the numbers set, and of the weather and wind.
            string seen = player.Result;
            Assert.Contains("Админ выдал тебе 3 руны. Всего: 8", seen);
            Assert.Contains("Админ забрал у тебя 8 рун. Осталось: 0", seen);
            Assert.Contains("Админ задал твоему персонажу: здоровье 150, вес 400", seen);
            Assert.Contains("Weather from the server: Rain.", seen);
            Assert.Contains("Wind from the server: 90° at 1.00.", seen);
        }
    }
}
