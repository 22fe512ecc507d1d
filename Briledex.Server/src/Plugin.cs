/*
 * A BepInEx plugin that runs only in the dedicated server process and requires the core plugin.
 * Awake builds PlayerRules from config entries first and then the other parts, many of which take
 * the rules or the Runes object. It applies Harmony patches, logs each part's description, and
 * starts polling coroutines that share one address, token and interval. Update ticks every part
 * each frame in a fixed order. Quit and destroy both save the runes.
 */
using Briledex.Core.Net;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Briledex.Server
{
    /// <summary>
    /// The same Guid names the Harmony instance, so its patches are told apart from other plugins'.
    /// </summary>
    [BepInPlugin(Guid, Title, "2.0.0")]
    [BepInDependency("briledex.core", BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("valheim_server.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "briledex.server";
        internal const string Title = "Briledex Server";

        /// <summary>
        /// Set first in Awake; static, so other classes log through Plugin.Log.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }

        private Harmony _harmony;

        private PlayerRules _rules;
        private SharedBuilds _builds;
        private BuildPause _pause;
        private Runes _runes;
        private Charges _charges;
        private RuneGrants _grants;
        private PlayerStats _stats;
        /// <summary>
        /// The only part built at field initialisation: it takes nothing from config or other
        /// parts.
        /// </summary>
        private readonly PlaceFinder _places = new PlaceFinder();
        private SharedWeather _weather;
        private SharedWind _wind;
        private SharedTime _time;
        private SortZones _zones;
        private SortShelves _shelves;
        private WorldRates _worldRates;
        private RoadJobs _roads;
        private RoadNet _roadNet;

        private void Awake()
        {
            Log = Logger;

            // Built first because BuildPause, Runes, Charges, SortZones and WorldRates take it,
            // and Config is passed on for further bindings.
            _rules = new PlayerRules(
                Config.Bind("Постройки игроков", "Платно", true,
                    "Игроки ставят постройки мода за ресурсы из сумки (true) или даром (false). Админ меняет это и из игры: «АДМИНКА» → «Настройки»."),
                Config.Bind("Постройки игроков", "Из сундуков", true,
                    "Чего нет в сумке, платная постройка игрока добирает из сундуков рядом, которые он открыл бы сам (true), или берёт только из сумки (false). Как далеко — [Пределы игроков] Сундуки рядом. Меняется и из игры: «АДМИНКА» → «Настройки», и на сайте."),
                Config.Bind("Постройки игроков", "Выкладывать", false,
                    "Игроки могут выкладывать свои постройки на сервер (true): они приходят скрытыми, и открывает их игрокам админ. Меняется и из игры: «АДМИНКА» → «Настройки»."),
                Config.Bind("Рельеф игроков", "Выравнивание", true,
                    "Игроки могут ровнять землю «Рельефом» и под своими постройками (true) или ровняет только админ (false). Как далеко — [Пределы игроков] Выравнивание. Меняется и из игры: «АДМИНКА» → «Настройки», и на сайте."),
                Config.Bind("Рельеф игроков", "Дорожки", true,
                    "Игроки могут класть дорожки и мостить круги в «Дорожках» (true) или кладёт только админ (false). Как далеко — [Пределы игроков] Дорожка и Мощение. Меняется и из игры: «АДМИНКА» → «Настройки», и на сайте."),
                Config.Bind("Рельеф игроков", "Снос", false,
                    "Дорожка игрока сносит деревья, пни, брёвна и голые камни на пути (true) или убирает только подлесок (false). Снесённое откат не вернёт. Меняется и из игры: «АДМИНКА» → «Настройки», и на сайте."),
                Config.Bind("Функции игроков", "Починка платно", true,
                    "«Починить» у игроков берёт топливо для факелов, костров и печей из сумки (true) или заправляет даром (false). Чинит всегда даром, как молот. Меняется и из игры: «АДМИНКА» → «Настройки»."),
                Config
            );
            // A lambda, so SharedBuilds reads PlayersShare each time and sees changes made after
            // start-up.
            _builds = new SharedBuilds(() => _rules.PlayersShare);
            _pause = new BuildPause(_rules);
            _runes = new Runes(_rules);
            _charges = new Charges(_rules, _runes);
            _grants = new RuneGrants(_runes);
            // PlayerStats takes the runes only to find names for players who are not connected.
            _stats = new PlayerStats(_runes);
            _weather = new SharedWeather();
            _wind = new SharedWind();
            _time = new SharedTime();
            _zones = new SortZones(_rules, _runes);
            _shelves = new SortShelves();
            _worldRates = new WorldRates(_rules);
            // Static binders that read their own entries from the same config.
            WorldSeed.Bind(Config);
            SteamListing.Bind(Config);
            _roads = new RoadJobs(this);
            _roadNet = new RoadNet(this, _roads);

            // UnpatchSelf in OnDestroy removes only the patches made under this id.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll();

            // Describe on _stats reads its file, so the stats file is loaded here, before any
            // player joins.
            Log.LogInfo(Throttle.Describe());
            Log.LogInfo(RuneGrants.Describe());
            Log.LogInfo(_stats.Describe());
            Log.LogInfo(SharedWeather.Describe());
            Log.LogInfo(SharedWind.Describe());
            Log.LogInfo(SharedTime.Describe());
            Log.LogInfo(_zones.Describe());
            Log.LogInfo(_shelves.Describe());
            Log.LogInfo(WorldRates.Describe());
            Log.LogInfo(WorldSeed.Describe());
            Log.LogInfo(SteamListing.Describe());
            Log.LogInfo(RoadJobs.Describe());
            Log.LogInfo(RoadNet.Describe());

            // Address, token and interval are bound once and shared by all seven coroutines.
            var url = Config.Bind("Сайт", "Адрес", "http://127.0.0.1:3002/api/game/access",
                "Где сайт отдаёт списки допуска и админов (GET, договор — в BriledexTwo/site/CLAUDE.md). Правила игроков ходят рядом: …/access, замененный на …/rules.");
            var token = Config.Bind("Сайт", "Токен", "",
                "GAME_TOKEN из .env сайта. Пусто — списки и правила на сервере с сайтом не сверяются.");
            var seconds = Config.Bind("Сайт", "Секунд", 15,
                "Как часто спрашивать сайт, от 5 до 600. Игра сама перечитывает списки раз в 10 секунд.");
            // Each coroutine runs on this MonoBehaviour, so all of them stop when the plugin
            // object is destroyed.
            StartCoroutine(new AccessLists(url, token, seconds).Run());
            StartCoroutine(new SiteRules(_rules, url, token, seconds).Run());
            StartCoroutine(new SiteRunes(_runes, url, token, seconds).Run());
            StartCoroutine(new SiteBuilds(url, token, seconds).Run());
            StartCoroutine(new SiteZones(_zones, url, token, seconds).Run());
            StartCoroutine(new SiteShelves(_shelves, url, token, seconds).Run());
            StartCoroutine(new SiteStatus(url, token, seconds).Run());

            Log.LogInfo("Briledex Server 2.0.0 loaded.");
        }

        private void Update()
        {
            // The parts are ticked in the order they were built, with rules first.
            _rules.Tick();
            _builds.Tick();
            _pause.Tick();
            _runes.Tick();
            _charges.Tick();
            _grants.Tick();
            // Registers the stats RPC handlers once the server's routed RPC exists.
            _stats.Tick();
            _places.Tick();
            _weather.Tick();
            _wind.Tick();
            _time.Tick();
            _zones.Tick();
            _shelves.Tick();
            _worldRates.Tick();
            _roads.Tick();
            _roadNet.Tick();
        }

        private void OnApplicationQuit()
        {
            // Null-conditional, so quitting after a failed Awake does not throw.
            _runes?.Save();
        }

        private void OnDestroy()
        {
            // The road jobs are shut down before the runes are saved and the patches removed.
            RoadJobs.Shutdown();
            _runes?.Save();
            _harmony?.UnpatchSelf();
        }
    }
}
