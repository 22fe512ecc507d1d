/*
 * Checks the player panel and Core's patches in play, in two ways. Most tests start a server with
 * Run.Server, replay a scripted client session with Run.Client, and assert on the text that
 * session prints. The others host Core in this process through LoadCore, build the game objects
 * they need by hand, and advance frames with Frames.Step or the Until helper. Server settings and
 * saved books are written into a fresh Run.Folder before Run.Server starts, so the server reads
 * them at its start. Tests that create Unity objects destroy them in a finally block, so later
 * tests in the same process do not find them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Briledex.Core.Net;
using Briledex.Core.Placement;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Briledex.Tests
{
    /// <summary>The «ПАНЕЛЬ ИГРОКА» menu, «Информация», the server's weather and wind, and Core's patches in play.</summary>
    public class MenuTests
    {
        [Fact]
        public void ThePanelShowsLivePagesKeepsTypedTextAndHandsTheCraftingPanelBack()
        {
            using var server = Run.Server();
            // The Информация page is screened twice, three seconds apart, and the Постройки radius
            // is typed before leaving that page, so both live refresh and kept text can be checked
            // from one session.
            string client = Run.Client(server, @"wait 1
open
click ПАНЕЛЬ ИГРОКА
click Постройки
type Радиус, м = 5
click Информация
screen
wait 3
screen
click Постройки
screen
click Копировать
click Создать
screen
click ПАНЕЛЬ ИГРОКА
click Забор
click Обнести забором
close
wait 0.2
key Attack
wait 0.5
screen");
            // One clock line is expected for each of the two screens taken on Информация, and the
            // two must differ, so the page redraws while it stays open.
            var times = Regex.Matches(client, @"Время: день \d+, \d\d:\d\d").Select(m => m.Value).ToList();
            Assert.Equal(2, times.Count);
            Assert.NotEqual(times[0], times[1]);
            // The radius field still shows the 5 typed before the switch to Информация, so typed
            // text outlives a change of page.
            Assert.Contains("«10, если пусто: 5»", client);
            // Копировать used the kept 5 m radius, and no pieces were spawned within it, so it
            // reports that there is nothing to copy.
            Assert.Contains("notice: В радиусе 5 м нет твоих построек", client);
            // The game's craft tab shows its own page again.
            Assert.Matches(@"\[Создать\] \(off\)\n *\[Улучшить\]\n *\[ПАНЕЛЬ ИГРОКА\]\n *\[Сделать\]\n", client);
            // The ring placed short of wood waits, and the corner says what it lacks.
            Assert.Contains("notice: Не хватает: item_wood 256", client);
            // The fence stays on the waiting list with its full wood cost, because the session
            // spawned no wood.
            Assert.Contains("  Ждёт ресурсы: «забор 20 м»\n  item_wood — 256", client);
        }

        [Fact]
        public void InformationSaysRunesTheSheetThePlaceTheWorldAndTheRules()
        {
            string dir = Run.Folder();
            // These settings are free building, a 12 m copy limit, one rune per minute of play,
            // idleness after one minute, and repair at 3 runes. They appear again below as the
            // page's lines.
            Run.Config(dir, "briledex.server", "[Постройки игроков]\nПлатно = false\n[Пределы игроков]\nКопирование = 12\n"
                + "[Руны]\nМинут на руну = 1\nМинут без дела = 1\n[Цены]\nПочинить = 3\n");
            // The sheet sets health 40, stamina 80 and eitr 30, and leaves carry weight at -1, the
            // game's own value.
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "briledex-stats.txt"),
                "# briledex stats 1: id, health, stamina, eitr, carry weight, name; -1 is the game's own\n76561198000000001\t40\t80\t30\t-1\tТест\n");
            string client;
            string seed;
            using (var server = Run.Server(dir))
            {
                // The seed is read from the server's log, so the client's line and the copy notice
                // can be compared to it exactly.
                seed = Regex.Match(server.Out, @"world «Dedicated» \(seed (\w+)\)").Groups[1].Value;
                // The 72 s wait is more than a minute of play, so the second screen shows the
                // first rune earned and the idle minute.
                client = Run.Client(server, "wait 2\nopen\nclick ПАНЕЛЬ ИГРОКА\nscreen\nclick Скопировать сид\nwait 72\nscreen");
                // These waits run inside the using block, while the server and its output still
                // exist.
                server.WaitFor(@"«Тест» \(76561198000000001\) \+1, now 1\.", 1);
                server.WaitFor(@"«Тест» \(76561198000000001\) has done nothing for 1 min", 1);
            }
            Assert.Contains("Биом: Луга", client);
            Assert.Contains("Мир «Dedicated», сид " + seed + "\n", client);
            Assert.Contains("notice: Сид скопирован: " + seed, client);
            Assert.Contains("В мире 1 игрок: Тест", client);
            Assert.Matches(@"Мод на сервере: 2\.0\.1", client);
            Assert.Matches(@"Постройки: даром, без паузы\n *Копирование до 12 м", client);
            Assert.Matches(@"Цены в рунах: \n *Починить — 3 руны за нажатие\n", client);
            Assert.Contains("здоровье без еды 40 (у игры 25)", client);
            // Carry weight was left at -1, so the game's own 300 is shown next to the sheet's
            // other numbers.
            Assert.Contains("Сейчас, с едой и поясом: здоровье 40, выносливость 80, эйтр 30, вес 300", client);
            Assert.Contains("У тебя 0 рун — следующая примерно через 1 мин игры.", client);
            Assert.Contains("У тебя 1 руна. Сейчас они стоят: ты 1 мин ничего не делал.", client);
            string config = Path.Combine(dir, "BepInEx", "config");
            // The earned rune and the character row are also written to disk, not only shown on
            // screen.
            Assert.Matches(@"\n76561198000000001\t1\t\d+\tТест\t\d+", File.ReadAllText(Path.Combine(config, "briledex-currency.txt")));
            Assert.Matches(@"\n76561198000000001\tТест\t\d+\t\d+\t\d+", File.ReadAllText(Path.Combine(config, "briledex-characters.txt")));
        }

        [Fact]
        public void WeatherAndWindAnAdminSetsAreHeldByTheClientsEnvMan()
        {
            string dir = Run.Folder();
            // The admin list goes under save before the server starts, so this id is an admin from
            // its first connection.
            Directory.CreateDirectory(Path.Combine(dir, "save"));
            File.WriteAllText(Path.Combine(dir, "save", "adminlist.txt"), "76561198000000009\n");
            using var server = Run.Server(dir);
            // This test is the admin's game: Core as the host loads it, joined to the server.
            LoadCore();
            // The EnvMan is made by hand so that Core's weather and wind drivers have a target to
            // set.
            var env = new GameObject("_Env").AddComponent<EnvMan>();
            try
            {
                using var admin = new Caller(server, "76561198000000009");
                // A few frames, so Core's drivers listen on the new connection.
                int from = Time.frameCount;
                Until(() => Time.frameCount > from + 5, 1);
                Weather.Ask("Rain");
                Wind.Ask(true, 90f, 0.5f);
                // Until steps frames while it polls, so the answers arriving over the connection
                // are handled within the 10 s limit.
                Until(() => env.GetEnvironmentOverride() == "Rain" && env.m_debugWind, 10);
                Assert.Equal((90f, 0.5f), (env.m_debugWindAngle, env.m_debugWindIntensity));
                server.WaitFor("Weather for everyone: Rain, set by «Админ»", 1);
                // The game turning its wind is undone: the server's is held.
                env.SetDebugWind(10f, 1f);
                Until(() => env.m_debugWindAngle == 90f, 1);

                // An empty weather name and wind turned off clear both overrides.
                Weather.Ask("");
                Wind.Ask(false, 0f, 0f);
                Until(() => env.GetEnvironmentOverride() == null && !env.m_debugWind, 10);
            }
            finally
            {
                Object.DestroyImmediate(env.gameObject);
            }
        }

        [Fact]
        public void AHeldBuildKeepsTheHandsAndEscapeAndATypedFieldMutesTheGameKeys()
        {
            using var server = Run.Server();
            // A chest stands 2 m ahead. Use and Attack are pressed while the fence ring is held,
            // then Attack again after a pause, then Escape with the ring held, and last Escape and
            // Attack while a text field is being typed in.
            string client = Run.Client(server, @"spawn piece_chest_wood 1 0 2
open
click ПАНЕЛЬ ИГРОКА
click Забор
click Обнести забором
close
wait 0.2
key Use
screen
key Attack
pieces 3
wait 0.5
key Attack
pieces 3
open
click Обнести забором
close
wait 0.2
key Escape
screen
open
click Постройки
type Радиус, м = 5
key Escape
key Attack
pieces 3
screen");
            // The chest under the ring was neither opened nor hit; once the hands were free, a blow landed.
            Assert.DoesNotContain("[Улучшить]", client.Substring(0, client.IndexOf("piece_chest_wood(Clone) 0.0 32.1 2.0\n")));
            Assert.Contains("piece_chest_wood(Clone) 0.0 32.1 2.0\n", client);
            // Two listings are at 80%: one after the blow, and the last after Attack pressed in
            // the typed field. That last one is unchanged, so the blow was muted.
            Assert.Equal(2, Regex.Matches(client, @"piece_chest_wood\(Clone\) 0\.0 32\.1 2\.0 80%").Count);
            // Esc put the ring away, and the menu stayed shut.
            Assert.Contains("notice: Проекция убрана", client);
            // No «Меню» shows that Escape only put the ring away and did not open the game menu.
            Assert.DoesNotContain("Меню", client);
            // Typing, Esc did not close the window.
            Assert.Contains("«10, если пусто: 5»", client.Substring(client.LastIndexOf("80%")));
        }

        [Fact]
        public void ASolidPieceTakesNoDamageAndStaysAndAForeverFireNeverRunsOut()
        {
            LoadCore();
            // A ZNet and a ZNetScene are made so that GetPrefab resolves and each instance gets a
            // ZNetView with a ZDO.
            var net = new GameObject("_ZNet").AddComponent<ZNet>();
            var scene = new GameObject("_Scene").AddComponent<ZNetScene>();
            var made = new System.Collections.Generic.List<GameObject>();
            // Every instance is recorded in made, so the finally block can destroy all of them.
            GameObject Make(string prefab)
            {
                made.Add(Object.Instantiate(scene.GetPrefab(prefab), Vector3.zero, Quaternion.identity));
                return made[^1];
            }
            try
            {
                GameObject solid = Make("wood_floor"), plain = Make("wood_floor"), forever = Make("fire_pit"), fire = Make("fire_pit");
                Solid.Mark(solid);
                forever.GetComponent<ZNetView>().GetZDO().Set(Core.Terrain.Torches.ForeverKey, true);
                // ApplyDamage reports false for the piece marked Solid and true for the plain one,
                // and only the plain floor loses health.
                Assert.False(solid.GetComponent<WearNTear>().ApplyDamage(50f));
                Assert.True(plain.GetComponent<WearNTear>().ApplyDamage(50f));
                Assert.Equal((1f, 0.5f), (solid.GetComponent<WearNTear>().GetHealthPercentage(), plain.GetComponent<WearNTear>().GetHealthPercentage()));
                Assert.False(solid.GetComponent<Piece>().CanBeRemoved());
                Assert.True(plain.GetComponent<Piece>().CanBeRemoved());

                // Both fires get only a little fuel, so the plain one runs out within the 40
                // one-second steps that follow.
                forever.GetComponent<Fireplace>().SetFuel(0.01f);
                fire.GetComponent<Fireplace>().SetFuel(0.01f);
                for (int i = 0; i < 40; i++) Frames.Step(1f);
                Assert.True(forever.GetComponent<Fireplace>().IsBurning());
                Assert.False(fire.GetComponent<Fireplace>().IsBurning());
            }
            finally
            {
                made.ForEach(Object.DestroyImmediate);
                Object.DestroyImmediate(net.gameObject);
                Object.DestroyImmediate(scene.gameObject);
            }
        }

        /// <summary>Core in this process, loaded once as the host loads it into a player's game.</summary>
        private static void LoadCore()
        {
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
            // The config path is set only if it is unset, so the first test that calls this keeps
            // its folder.
            BepInEx.Paths.ConfigPath ??= Path.Combine(Run.Folder(), "BepInEx", "config");
            // A Plugin is added only when none exists yet, so Core loads once per process and the
            // tests that host it share it.
            if (Object.FindObjectsByType<Core.Plugin>(FindObjectsSortMode.None).Length == 0) new GameObject("core").AddComponent<Core.Plugin>();
        }

        /// <summary>Runs the in-process game's frames until the condition holds.</summary>
        private static void Until(Func<bool> done, int seconds)
        {
            // Each pass sleeps 20 ms of real time and steps 0.02 s of game time. The limit is
            // wall-clock seconds, and the helper throws once they pass.
            for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(20))
            {
                if (DateTime.UtcNow > until) throw new Xunit.Sdk.XunitException("not reached in " + seconds + " s");
                Frames.Step(0.02f);
            }
        }
    }
}
