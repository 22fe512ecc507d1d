/*
 * Tests the server's site sync against a separate site process. The Site fixture writes the site's
 * input files, starts Site.dll on a free loopback port with a token, and waits for its "Site: "
 * line. It then starts a server that polls that site every 5 seconds. Because xunit shares one
 * fixture across the class, tests see state built up over successive sync rounds, not a fresh
 * start. Tests wait with Seen for text in files on either side, or for server log lines; the
 * wrong-token test starts its own extra server against the same site.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Briledex.Core.Net;
using Briledex.Core.Sorting;
using UnityEngine;
using Xunit;

namespace Briledex.Tests
{
    /// <summary>The server's seven site loops against the site stand-in (stubs/Site), one site and server for the class.</summary>
    public class SiteTests : IClassFixture<SiteTests.Site>
    {
        /// <summary>
        /// Both ids go into the site's permitted list and Admin also into its admins list; the
        /// server's lists are checked for them with the Steam_ and V_ prefixes.
        /// </summary>
        private const string Player = "76561198000000001";
        private const string Admin = "76561198000000002";

        private readonly Site _site;

        public SiteTests(Site site) => _site = site;

        /// <summary>The site stand-in with what a person put in its files, and a server pointed at it with the same token.</summary>
        public sealed class Site : IDisposable
        {
            internal readonly string Dir = Run.Folder();
            internal readonly int Port;
            internal readonly Run Server;
            private readonly Process _process;
            private readonly StringBuilder _out = new StringBuilder();

            public Site()
            {
                // 12345 is listed to be dropped: the access test expects it absent from
                // permittedlist.txt and one id reported as not a SteamID64.
                File.WriteAllText(In("permitted.txt"), Player + "\n" + Admin + "\n12345\n");
                File.WriteAllText(In("admins.txt"), Admin + "\n");
                File.WriteAllText(In("rules-values.txt"), "players_pay = 0\n");
                File.WriteAllText(In("shelves.txt"), "64 = Моё\n$item_wood = 64\n");
                // The jobs chain by name: 3 renames Tower to Башня, so 4 and 5 use the new name,
                // and the build test expects 5's price of -1 to come back as bad_price while 250
                // is stored.
                File.WriteAllText(In("build-jobs.json"), "[" +
                    "{\"id\": 1, \"kind\": \"put\", \"name\": \"Tower\", \"text\": \"#category Дома\\nwood_floor;0;0;0;0;0;0;1\\n\"}," +
                    "{\"id\": 2, \"kind\": \"publish\", \"name\": \"Tower\"}," +
                    "{\"id\": 3, \"kind\": \"rename\", \"name\": \"Tower\", \"value\": \"Башня\"}," +
                    "{\"id\": 4, \"kind\": \"price\", \"name\": \"Башня\", \"value\": \"250\"}," +
                    "{\"id\": 5, \"kind\": \"price\", \"name\": \"Башня\", \"value\": \"-1\"}]");
                // Binding to port 0 lets the OS pick a free port; the listener is stopped at once
                // so the site process can bind that number itself.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                Port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Site.dll"), Dir, "--port", Port.ToString(), "--token", "s3cret" })
                {
                    start.ArgumentList.Add(arg);
                }
                _process = Process.Start(start);
                // The handlers run on other threads while tests read Out, so appends and reads
                // share the lock on _out.
                _process.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
                _process.ErrorDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
                // The server starts only after the site has printed its start line, so its first
                // poll finds the site listening.
                Seen(() => Out, "Site: ");
                Server = Pointed("s3cret");
            }

            internal string Out { get { lock (_out) return _out.ToString(); } }

            internal string In(string name) => Path.Combine(Dir, name);

            /// <summary>A server whose [Сайт] keys point at this site, with the shortest interval.</summary>
            internal Run Pointed(string token)
            {
                string dir = Run.Folder();
                // Секунд = 5 keeps each sync round short enough for the tests' 20-second waits;
                // the token is passed in so the last test can point a server here with a wrong
                // one.
                Run.Config(dir, "briledex.server", "[Сайт]\nАдрес = http://127.0.0.1:" + Port + "/api/game/access\nТокен = " + token + "\nСекунд = 5\n");
                return Run.Server(dir);
            }

            public void Dispose()
            {
                // The server is disposed before the site is killed.
                Server.Dispose();
                _process.Kill();
                _process.Dispose();
            }
        }

        /// <summary>Waits until the text shows up in what read returns (a file, a log), running this process's frames when asked.</summary>
        private static void Seen(Func<string> read, string text, bool frames = false, int seconds = 20)
        {
            string now = "";
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(20))
            {
                if (frames) Frames.Step(0.02f);
                try { now = read(); } catch (IOException) { continue; }
                if (now.Contains(text)) return;
            }
            throw new Xunit.Sdk.XunitException("not seen: " + text + "\n" + now);
        }

        /// <summary>
        /// A missing file reads as "", so Seen keeps waiting rather than failing.
        /// </summary>
        private static Func<string> Text(string path) => () => File.Exists(path) ? File.ReadAllText(path) : "";

        [Fact]
        public void TheSitesListsBecomeThePermittedAndAdminFiles()
        {
            string save = Path.Combine(_site.Server.Dir, "save");
            Seen(Text(Path.Combine(save, "adminlist.txt")), "Steam_" + Admin);
            Seen(Text(Path.Combine(save, "permittedlist.txt")), "V_" + Player);
            Assert.DoesNotContain("12345", File.ReadAllText(Path.Combine(save, "permittedlist.txt")));
            _site.Server.WaitFor("Access lists: 1 ids from the site are not SteamID64s", 5);
        }

        [Fact]
        public void ARuleAndShelvesSetOnTheSiteReachTheServerAndAPlayer()
        {
            // Parentheses are escaped because WaitFor is given a regex; the rev number may be any
            // value.
            _site.Server.WaitFor("Rules for players changed by the site \\(rev \\d+\\) \\(players_pay 0\\)", 20);
            // players_pay = 0 should show as Платно = false, and the site's "64 = Моё" should show
            // as a shelf line in the shelves file.
            Seen(Text(Path.Combine(_site.Server.Dir, "BepInEx", "config", "briledex.server.cfg")), "Платно = false");
            Seen(Text(Path.Combine(_site.Server.Dir, "BepInEx", "config", "briledex-shelves.txt")), "shelf\t64\tМоё");
            Assert.Contains("\"catalog\"", File.ReadAllText(_site.In("rules.json")));
            string client = Run.Client(_site.Server, "wait 2\nopen\nclick ПАНЕЛЬ ИГРОКА\nclick Информация\nscreen\nclick Полки\nscreen", id: Player);
            Assert.Contains("Постройки: даром", client);
            Assert.Contains("[Моё]", client);
        }

        [Fact]
        public void AnAdminsRuleZoneWalletAndCountReachTheSite()
        {
            // Waiting until Admin is in the admin list first means the Caller below joins as an
            // admin.
            Seen(Text(Path.Combine(_site.Server.Dir, "save", "adminlist.txt")), "Steam_" + Admin);
            // This process joins as the admin's game would and sends what Core sends for a rule and a zone.
            using (new Caller(_site.Server, Admin))
            {
                Rules.Set("players_copy_radius", "30");
                ZoneWire.Put(new SortZone { X = 10f, Z = -20f, Radius = 8f, Name = "Кузня" });
                // Frames are stepped here because the Caller's sends run in this process.
                Seen(Text(_site.In("rules-values.txt")), "players_copy_radius = 30", true);
                Seen(Text(_site.In("zones.json")), "Кузня", true);
                Seen(Text(_site.In("wallets.json")), "\"" + Admin + "\"", true);
                Seen(Text(_site.In("status.json")), "\"online\": 1", true);
            }
            Assert.Contains("\"owner\": \"" + Admin + "\"", File.ReadAllText(_site.In("zones.json")));
        }

        [Fact]
        public void BuildJobsFromTheSiteAreDoneOnTheSharedBuildsAndAnswered()
        {
            // bad_price belongs to the last job, so once it appears the earlier answers are there
            // too.
            Seen(Text(_site.In("build-answers.json")), "\"bad_price\"");
            string answers = File.ReadAllText(_site.In("build-answers.json"));
            Assert.Contains("\"stored\"", answers);
            Assert.Contains("\"detail\": \"Башня\"", answers);
            string shared = Path.Combine(_site.Server.Dir, "BepInEx", "config", "briledex-templates-shared", "Башня.txt");
            Assert.Contains("#players yes", File.ReadAllText(shared));
            Assert.Contains("#price 250", File.ReadAllText(shared));
            Seen(Text(_site.In("builds.json")), "\"price\": 250");
        }

        [Fact]
        public void AWrongTokenIsWarnedAndNothingApplied()
        {
            // This extra server shares the site but has the wrong token; using disposes it when
            // the test ends.
            using var server = _site.Pointed("wrong");
            server.WaitFor("Access lists: the site turned the token down \\(401\\)", 20);
            server.WaitFor("Site rules: the site turned the token down", 5);
            // A refused token must leave no admin list at all, not even an empty one.
            Assert.False(File.Exists(Path.Combine(server.Dir, "save", "adminlist.txt")));
            Assert.DoesNotContain("changed by the site", server.Out);
        }
    }
}
