/*
 * Registers one player menu tab with sections for copying and placing builds, chests, fences,
 * bridges, sorting zones, station chests, traps, terrain levelling, roads and map and repair
 * functions, then runs their per-frame work. Awake first publishes the logger and instance, points
 * core hooks and road events at this plugin's handlers, and then builds each section with chained
 * MenuTabs calls whose delegates supply live text and run commands. Config-backed stores are bound
 * before the sections that show them, and Harmony patching comes last. The Unity message methods
 * forward to static Tick, Hold, Face and Draw methods every frame, and OnDestroy removes this
 * plugin's patches.
 */
using System;
using System.Collections.Generic;
using Briledex.Core.Builds;
using Briledex.Core.Ui;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Briledex.Core.Net;
using Briledex.Core.Sorting;
using Briledex.Core.Terrain;


namespace Briledex.Players
{
    /// <summary>
    /// BepInEx loads the core plugin before this one and skips this plugin when core is absent;
    /// BepInProcess limits loading to the named executable.
    /// </summary>
    [BepInPlugin(Guid, Title, "2.0.2")]
    [BepInDependency("briledex.core")]
    [BepInProcess("valheim.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the plugin id and as the Harmony instance id, so UnpatchSelf in OnDestroy
        /// removes only patches made under this id.
        /// </summary>
        internal const string Guid = "briledex.player";
        internal const string Title = "Briledex Player";

        /// <summary>
        /// Both properties are null until Awake runs and are assigned there before anything else,
        /// so any code that Awake reaches can already use them.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }
        internal static Plugin Instance { get; private set; }

        /// <summary>
        /// Kept so OnDestroy can undo the patches; it stays null if Awake throws before the Harmony
        /// instance is created.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Awake runs once. If any registration step throws, the remaining steps, including
        /// PatchAll, never run, so the game stays unpatched.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;

            // Every section below is added to this one tab. Each Add gets a title and a second
            // string naming its icon.
            MenuTabs.Tab player = MenuTabs.Add("ПАНЕЛЬ ИГРОКА");

            // Assigning delegates to static hooks in the core library lets core code call into
            // this plugin without referencing its types.
            Copies.Around = Players.Building.Commands.TextAround;

            Paving.Circle = Players.Terrain.Roads.PaveAt;
            Paving.Fence = Players.Building.Fence.StartAround;

            // Each builder call returns the section, so one chain adds its items in the order they
            // are written. Live and the Block delegates supply text that is produced by calls
            // rather than fixed strings.
            player
                .Add("Информация", "piece_cartographytable")
                    .Live()
                    .Block("Руны", Runes.About)
                    .Block("Персонаж", CharacterStats.About)
                    .Block("Где ты", InfoPage.Where)
                    .Block("Мир и сервер", InfoPage.World)
                    .Block("Правила сервера", InfoPage.Allowed)
                    .Action("Скопировать сид", InfoPage.CopySeed);

            // Called gives this section a string key. The out arguments let the builder store what
            // it creates for an input into the named static field, and a null in that position
            // stores nothing.
            player
                .Add("Постройки", "Hammer")
                    .Called("build-settings")
                    .Live()
                    .Strip(Building.Builder.Now)

                    .Heading("Копия")
                    .Field("Радиус, м", "10, если пусто", "Копировать",
                           Building.Commands.CopyAndHold, "0123456789", 2, out Building.Commands.Radius)
                    .Field("Имя постройки", "напр. Дом у реки", "Скопировать",
                           Building.Commands.CopyAndSave, null, 60, null)
                    .Input("Категория", "Разное, если пусто", null, 40, out Building.Commands.Category)
                    .Tile("Копировать за руны",
                          Building.Commands.CopyForRunes)

                    .Heading("Как ставится")
                    .Toggle(Building.Groundwork.Caption, Building.Groundwork.Next)
                    .Toggle(Building.BuildSettings.NeighboursCaption,
                            Building.BuildSettings.ToggleNeighbours)
                    .Toggle(Building.BuildSettings.SnapCaption, Building.BuildSettings.ToggleSnap)
                    .Toggle(Building.BuildSettings.ClearCaption, Building.BuildSettings.ToggleClear)
                    .Mark("admin-build-tiles")
                    .Input("Дистанция проекции, м", "11, если пусто; от 2 до 40",
                           "0123456789.,", 4, out Building.BuildSettings.Distance)
                    .Block("Что копируется", Building.Commands.About)
                    .Block("Что это значит", Building.BuildSettings.About)
                    .Block("Клавиши", Building.BuildSettings.Keys)

                    .Action("Отменить постройку", Building.Commands.Undo);

            // The finished section is kept in Library.Section. The Field calls here pass method
            // groups rather than out fields as their last argument, so the fields get their values
            // from those delegates.
            Building.Library.Section = player
                .Add("Мои постройки", "Wood")
                    .List(Building.Library.Rows,
                          "Пока пусто: «Скопировать»\nв «Постройках» сохраняет сюда")
                    .Block("Постройка", Building.Library.Info)
                    .Tile("Поставить", Building.Library.Place)
                    .Tile("За руны", Building.Library.PlaceForRunes)

                    .Heading("Имя и категория")
                    .Field("Имя", "новое имя", "Переназвать",
                           Building.Library.Rename, null, 60, Building.Library.ChosenName)
                    .Field("Категория", "напр. Дома", "Перенести",
                           Building.Library.Move, null, 40, Building.Library.ChosenCategory)

                    .Heading("Ещё")
                    .Tile("Выложить на сервер", Building.PutOnServer.Put)
                    .Tile("Удалить", Building.Library.Delete);

            // Like the personal library, but Empty is a delegate rather than a fixed string, so
            // the empty-list text can change.
            Building.ServerLibrary.Section = player
                .Add("Постройки сервера", "piece_workbench")
                    .Called("server-builds")
                    .List(Building.ServerLibrary.Rows, Building.ServerLibrary.Empty)
                    .Block("Постройка", Building.ServerLibrary.Info)
                    .Tile("Поставить", Building.ServerLibrary.Place)
                    .Tile("За руны", Building.ServerLibrary.PlaceForRunes);

            // The chest section reuses the builder status strip and the key help block from the
            // build settings.
            player
                .Add("Сундуки", "piece_chest_wood")
                    .Live()
                    .Strip(Building.Builder.Now)

                    .Heading("Какой и как")
                    .Toggle(Building.Chests.KindCaption, Building.Chests.NextKind)
                    .Toggle(Building.Chests.ModeCaption, Building.Chests.ToggleMode)
                    .Toggle(Building.Chests.PlaceCaption, Building.Chests.Place)
                    .Tile("За руны", Building.Chests.PlaceForRunes)

                    .Block("Как встаёт", Building.Chests.About)
                    .Block("Клавиши", Building.BuildSettings.Keys);

            // The strip joins the fence status and the builder status through Both, so an empty
            // status adds no blank line.
            player
                .Add("Забор", "stake_wall")
                    .Live()
                    .Strip(() => Both(Building.Fence.Now(), Building.Builder.Now()))

                    .Heading("Кольцо")
                    .Input("Радиус, м", "20, если пусто", "0123456789.,", 4,
                           out Building.Fence.Radius)
                    .Toggle(Building.Fence.WalkwayCaption, Building.Fence.ToggleWalkway)
                    .Toggle(Building.Fence.RoofCaption, Building.Fence.ToggleRoof)
                    .Toggle(Building.Fence.LevelCaption, Building.Fence.ToggleLevel)
                    .Action("Обнести забором", Building.Fence.Start)
                    .Action("Обнести забором за руны", Building.Fence.StartForRunes)
                    .Block("Как встаёт", Building.Fence.About)

                    .Action("Отменить постройку", Building.Commands.Undo);

            // Width, Lift and Gap receive their inputs through out, and undo shares
            // Building.Commands.Undo with the build and fence sections.
            player
                .Add("Мост", "wood_floor")
                    .Live()
                    .Strip(() => Both(Building.Bridge.Now(), Building.Builder.Now()))

                    .Heading("Размеры")
                    .Input("Ширина, секций по 2 м", "2, если пусто; до 8", "0123456789", 1,
                           out Building.Bridge.Width)
                    .Input("Подъём настила, м", "0, если пусто", "0123456789.,", 4,
                           out Building.Bridge.Lift)
                    .Input("Отступ конца, м", "4, если пусто", "0123456789.,", 4,
                           out Building.Bridge.Gap)
                    .Toggle(Building.Bridge.RoofCaption, Building.Bridge.ToggleRoof)
                    .Action("Начать мост", Building.Bridge.Start)
                    .Action("Начать мост за руны", Building.Bridge.StartForRunes)
                    .Block("Как класть", Building.Bridge.About)

                    .Action("Отменить постройку", Building.Commands.Undo);

            // The zone list section is stored in SortPage.Zones. The shelf list further down takes
            // its rows from the same SortPage class.
            Sorting.SortPage.Zones = player
                .Add("Зоны сортировки", "Cart")
                    .List(Sorting.SortPage.Rows, Sorting.SortPage.Empty)
                    .Live()
                    .Block("Зона", Sorting.SortPage.Info)
                    .Toggle(Sorting.SortPage.HighlightCaption, Sorting.SortPage.Highlight)
                    .Toggle(Sorting.SortPage.ShapeCaption, Sorting.SortPage.ToggleShape)
                    .Tile("Перенести", Sorting.SortPage.Move)

                    .Heading("Имя и размер")
                    .Field("Имя зоны", "напр. Склад", "Назвать",
                           Sorting.SortPage.Rename, null, 24, Sorting.SortPage.ChosenName)
                    .Field("Радиус, м", "у квадрата — от середины до края", "Задать",
                           Sorting.SortPage.Resize, "0123456789", 2, Sorting.SortPage.ChosenRadius)

                    .Heading("Кто в зоне")
                    .Field("Вписать игрока", "имя в игре", "Вписать",
                           Sorting.SortPage.Invite, null, 32, null)
                    .Field("Выписать игрока", "имя в игре", "Выписать",
                           Sorting.SortPage.Strike, null, 32, null)
                    .Button(Sorting.SortPage.DropCaption, Sorting.SortPage.Drop);

            // The chain stops after the heading on purpose: the loop below appends one toggle per
            // fill kind under it, and the chain then resumes on the stored section.
            Sorting.FillPage.Section = player
                .Add("Настройка зоны", "smelter")
                    .List(Sorting.FillPage.Rows, Sorting.FillPage.Empty)
                    .Live()
                    .Strip(Sorting.FillPage.ZoneNow)

                    .Heading("Что наполнять");

            // Since C# 5 a foreach variable is fresh on each pass, so each pair of lambdas
            // captures its own kind value instead of the last one.
            foreach (int chosen in FillKinds.Order)
                Sorting.FillPage.Section.Toggle(
                    () => Sorting.FillPage.Caption(chosen),
                    () => Sorting.FillPage.Toggle(chosen));

            // Continuing on Section places the coal field and the last-pass blocks after the
            // per-kind toggles.
            Sorting.FillPage.Section
                .Field("Угля на складе", "0 — без предела", "Задать",
                       Sorting.FillPage.SetCoal, "0123456789", 6, Sorting.FillPage.ChosenCoal)

                .Heading("Последний проход")
                .Block("Станции", Sorting.FillPage.Stations)
                .Block("Уголь", Sorting.FillPage.Coal)
                .Block("Нечем наполнить", Sorting.FillPage.Lacking)
                .Block("Некуда класть", Sorting.FillPage.NoRoom)
                .Block("Ульи", Sorting.FillPage.Hives)
                .Block("Медовухи", Sorting.FillPage.Meads)
                .Block("Звери", Sorting.FillPage.Tames)
                .Block("Что это значит", Sorting.FillPage.Info);

            // The garden section is built the same way as the fill section: a heading, then
            // toggles added in a loop, then the rest of the chain.
            Sorting.GardenPage.Section = player
                .Add("Огород", "Cultivator")
                    .List(Sorting.GardenPage.Rows, Sorting.GardenPage.Empty)
                    .Live()
                    .Strip(Sorting.GardenPage.ZoneNow)
                    .Heading("Что делать");

            // One caption and toggle pair per entry of GardenKinds.Order, in that order, each
            // capturing its own value.
            foreach (int chosen in GardenKinds.Order)
                Sorting.GardenPage.Section.Toggle(
                    () => Sorting.GardenPage.Caption(chosen),
                    () => Sorting.GardenPage.Toggle(chosen));

            // These Input calls pass both a method group and an out field, while the earlier Input
            // calls pass only the out field.
            Sorting.GardenPage.Section
                .Heading("Пределы")
                .Input("Урожая на складе", "каждой культуры, 0 — без предела", "0123456789", 6,
                       Sorting.GardenPage.ChosenKeep, out Sorting.GardenPage.Keep)
                .Input("Семян на складе", "каждого вида, 0 — без предела", "0123456789", 6,
                       Sorting.GardenPage.ChosenSeeds, out Sorting.GardenPage.Seeds)
                .Field("Количество грядок", "всего в зоне, 0 — без предела", "Задать",
                       Sorting.GardenPage.SetLimits, "0123456789", 6, Sorting.GardenPage.ChosenBeds)

                .Block("Как это устроено", Sorting.GardenPage.About);

            // OnOpen hands the builder a delegate, Opened, that it can call for this section.
            Sorting.MeadPage.Section = player
                .Add("Медовухи", "MeadHealthMinor")
                    .List(Sorting.MeadPage.Rows, Sorting.MeadPage.Empty)
                    .OnOpen(Sorting.MeadPage.Opened)
                    .Live()
                    .Block("Сейчас", Sorting.MeadPage.Info)
                    .Field("Держать на складе", "бутылок, 0 — не варить", "Задать",
                           Sorting.MeadPage.SetKeep, "0123456789", 4,
                           Sorting.MeadPage.ChosenKeep);

            // A plain list of shelves with a fixed empty text and no other controls.
            player
                .Add("Полки", "sign")
                    .List(Sorting.SortPage.ShelfRows, "Полок нет");

            // Config is this plugin's BepInEx configuration file. The station store is bound to it
            // before its section is built.
            Sorting.StationChests.Bind(Config);

            // Setting rows pair a description delegate with a caption and a toggle. Value rows
            // show a current-value delegate, a hint and a setter limited to the given characters
            // and length.
            player
                .Add("Зона станций", "piece_chest")
                    .Live()
                    .Strip(Sorting.StationChests.Now)
                    .Heading("Назначить сундук")
                    .Toggle(Sorting.StationPage.SupplyTile, Sorting.StationPage.ArmSupply)
                    .Toggle(Sorting.StationPage.CollectTile, Sorting.StationPage.ArmCollect)
                    .Toggle(Sorting.StationPage.HighlightCaption,
                            Sorting.StationPage.ToggleHighlight)
                    .Block("Как", Sorting.StationPage.About)

                    .Heading("Настройки")
                    .Setting("Наполнение", Sorting.StationPage.FillMeans,
                             Sorting.StationPage.FillCaption, Sorting.StationPage.ToggleFill)
                    .Setting("Сбор", Sorting.StationPage.CollectMeans,
                             Sorting.StationPage.CollectCaption,
                             Sorting.StationPage.ToggleCollect)
                    .Value("Зона станций", Sorting.StationPage.ReachSays, "от 8 до 64 м",
                           "Задать", Sorting.StationPage.SetReach, "0123456789", 2)
                    .Setting("Форма зоны", Sorting.StationPage.ShapeMeans,
                             Sorting.StationPage.ShapeCaption, Sorting.StationPage.ToggleShape)
                    .Value("Угля на складе", Sorting.StationPage.CoalSays, "0 — без предела",
                           "Задать", Sorting.StationPage.SetCoal, "0123456789", 6)

                    .Heading("Последний проход")
                    .Block("У сундуков", Sorting.StationChests.AtChests)
                    .Block("Уголь", Sorting.StationChests.Coal)
                    .Block("Нечем наполнить", Sorting.StationChests.Lacks)
                    .Block("Некуда класть", Sorting.StationChests.NoRoom)
                    .Block("Ульи", Sorting.StationChests.Hives)
                    .Block("Бочки", Sorting.StationChests.Barrels)
                    .Block("Звери", Sorting.StationChests.Tames);

            // The trap store is bound to the same configuration file before its section is added.
            Hunting.Traps.Bind(Config);

            player
                .Add("Капканы", "TrophyBoar")
                    .Live()
                    .Strip(Hunting.TrapPage.Now)
                    .Heading("Капкан")
                    .Tile("Поставить капкан", Hunting.TrapPage.Place)
                    .Toggle(Hunting.TrapPage.TrapTile, Hunting.TrapPage.ArmTrap)

                    .Heading("Пойманный зверь")
                    .Toggle(Hunting.TrapPage.ReleaseTile, Hunting.TrapPage.ArmRelease)
                    .Toggle(Hunting.TrapPage.FeedTile, Hunting.TrapPage.ToggleFeed)
                    .Block("Капканы рядом", Hunting.TrapPage.Near)
                    .Block("Кто что ест", Hunting.TrapPage.Diets)
                    .Block("Как работает", Hunting.TrapPage.About);

            // Both inputs are empty-allowed, and the height field also accepts a minus sign and
            // decimal separators.
            player
                .Add("Рельеф", "Hoe")
                    .Input("Радиус, м", "8, если пусто", "0123456789", 2,
                           out Terrain.Levelling.Radius)
                    .Input("Высота над водой, м", "где стоишь, если пусто",
                           "0123456789-.,", 6, out Terrain.Levelling.Height)
                    .Tile("Выровнять круг", Terrain.Levelling.Circle)
                    .Tile("Выровнять квадрат", Terrain.Levelling.Square)
                    .Block("Как это", Terrain.Levelling.About)
                    .Action("Откатить", Terrain.Levelling.TakeBack);

            // These subscriptions let the road code record or drop a road end when core finishes
            // or undoes a long road, and redraw when the shared road settings change.
            LongRoads.Ended += Terrain.Roads.RememberEnd;
            LongRoads.Undone += Terrain.Roads.ForgetEnd;
            RoadSettings.Changed += Terrain.Roads.Redraw;

            // The section is kept in a local because RoadSettings.AddTo must add to it before the
            // last block and action are appended.
            MenuTabs.Section roads = player
                .Add("Дорожки", "stone_floor_2x2")
                    .Live()
                    .Strip(Terrain.Roads.Now)
                    .Heading("Проложить")
                    .Tile("Начать дорожку", Terrain.Roads.Start)
                    .Tile("Продолжить от конца", Terrain.Roads.Continue)
                    .Field("Радиус мощения, м", "8, если пусто", "Замостить круг",
                           Terrain.Roads.Pave, "0123456789", 2, out Terrain.Roads.PavingRadius);

            // AddTo is given the section and a callback that adds this plugin's own bend input and
            // side toggle, plus a false flag.
            RoadSettings.AddTo(roads, own =>
                own.Input("Изгиб", "0 — прямо, 10 — полукругом", "0123456789,.", 4,
                          out Terrain.Roads.Bend)
                   .Toggle(Terrain.Roads.SideCaption, Terrain.Roads.ToggleSide), false);

            // These are appended after whatever AddTo added, so they end the road section.
            roads.Block("Как это", Terrain.Roads.About)
               .Action("Откатить", Terrain.Roads.TakeBack);

            // Map mark settings are bound before the functions section shows their toggle.
            Functions.MapMarks.Bind(Config);

            // The repair field passes null as its final argument, so nothing is stored for that
            // input.
            player
                .Add("Функции", "Torch")
                    .Heading("\u041f\u043e\u0447\u0438\u043d\u0438\u0442\u044c")
                    .Field("\u0420\u0430\u0434\u0438\u0443\u0441, \u043c", "20, \u0435\u0441\u043b\u0438 \u043f\u0443\u0441\u0442\u043e",
                           "\u041f\u043e\u0447\u0438\u043d\u0438\u0442\u044c", Functions.Repair.Run,
                           "0123456789", 3, null)
                    .Block("\u0427\u0442\u043e \u0434\u0435\u043b\u0430\u0435\u0442", Functions.Repair.About)

                    .Heading("\u041a\u0430\u0440\u0442\u0430")
                    .Toggle(Functions.MapMarks.Caption, Functions.MapMarks.Toggle)
                    .Block("\u0427\u0442\u043e \u043e\u0442\u043c\u0435\u0447\u0430\u0435\u0442\u0441\u044f", Functions.MapMarks.About);

            // Adds the builder's text delegate to Corner.
            Corner.Add(Building.Builder.CornerSays);

            // Patching with the Guid id keeps these patches separate from those of other plugins.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll();
            Log.LogInfo("Player tab registered.");
        }

        /// <summary>
        /// Joins two status texts and never returns null. For example, ("a", "b") gives "a\nb",
        /// (null, "b") gives "b", ("a", "") gives "a", and (null, null) gives "".
        /// </summary>
        private static string Both(string first, string second)
        {
            if (string.IsNullOrEmpty(first)) return second ?? "";
            if (string.IsNullOrEmpty(second)) return first;
            return first + "\n" + second;
        }

        /// <summary>
        /// Runs every frame whether or not the menu is open, calling each system's Tick in this
        /// fixed order.
        /// </summary>
        private void Update()
        {
            Runes.Tick();
            CharacterStats.Tick();
            Sorting.ZoneBook.Tick();
            Sorting.ShelfNews.Tick();
            Sorting.SortPass.Tick();
            Sorting.StationChests.Tick();
            Sorting.ChestLabels.Tick();
            Sorting.ZoneHighlight.Tick();
            Sorting.StationHighlight.Tick();
            Hunting.Traps.Tick();
            Functions.MapMarks.Tick();
            Favorites.Tick();
        }

        /// <summary>
        /// Called at the physics step rate, which can differ from the frame rate, so trap holding
        /// runs apart from the Update ticks.
        /// </summary>
        private void FixedUpdate()
        {
            Hunting.Traps.Hold();
        }

        /// <summary>
        /// Runs after every Update of the frame, so label facing and rope drawing use positions
        /// already moved this frame.
        /// </summary>
        private void LateUpdate()
        {
            Sorting.ChestLabels.Face();
            Hunting.TrapRope.Draw();
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that threw before the Harmony instance was created.
            _harmony?.UnpatchSelf();
        }
    }
}
