/*
 * Describes each number the server lets an admin set (its group, section, keys, wording, range and
 * default) as a Limit, and keeps each one as a static instance of Limits. A Limit's Value is
 * whatever Rules.LimitOf returns for it. Say turns a number into sentence text by checking, in
 * order, the zero wording, the price phrase, the counted-noun forms and finally the unit. A
 * Condition names another setting key and the values it must have for the limit to apply. The
 * Prices and All arrays list the instances, and WorldResourceRate reads the world's own resource
 * rate, falling back to a default.
 */
using System;
using BepInEx.Configuration;

namespace Briledex.Core.Net
{
// What must be true before a setting applies — a key and the values it may
// have.
internal sealed class Condition
{
	/// <summary>
	/// The setting key checked, such as "players_road" for the road and paving limits.
	/// </summary>
	internal readonly string Key;
	internal readonly string[] Values;

	/// <summary>
	/// Values comes from params, so a call with only a key gets an empty array, not null.
	/// </summary>
	internal Condition(string key, params string[] values)
	{
		Key = key;
		Values = values;
	}
}

// A number the server sets for players or prices, with its range, wording
// and default.
internal sealed class Limit
{
	internal readonly string Key;
	internal readonly string Group;
	internal readonly string Section;
	internal readonly string ConfigKey;
	internal readonly string Name;
	internal readonly string Title;
	internal readonly string About;
	internal readonly string Unit;
	internal readonly int Min;
	internal readonly int Max;
	/// <summary>
	/// Taken from the constructor's value argument. Value and Say never read it, while
	/// WorldResourceRate falls back to ResourceRate.Default.
	/// </summary>
	internal readonly int Default;
	// What 0 means, when 0 means something that is not "none".
	internal readonly string Zero;
	// The three forms a counted noun takes, for 1, for 2–4 and for 5–20.
	internal readonly string[] Forms;
	// The setting that must hold for this one to apply.
	internal readonly Condition When;
	// What the runes are paid for, when the value is a price.
	internal readonly string Per;

	/// <summary>
	/// The trailing arguments are optional and positional in the order zero, when, per, forms, so
	/// SortZones passes null for when and per to reach forms.
	/// </summary>
	internal Limit(string group, string section, string key, string configKey, string name,
		string title, string about, string unit, int min, int max, int value, string zero = null,
		Condition when = null, string per = null, string[] forms = null)
	{
		Forms = forms;
		Group = group;
		Section = section;
		Key = key;
		ConfigKey = configKey;
		Name = name;
		Title = title;
		About = about;
		Unit = unit;
		Min = min;
		Max = max;
		Default = value;
		Zero = zero;
		When = when;
		Per = per;
	}

	/// <summary>
	/// Nothing is stored here: each read calls Rules.LimitOf with this instance.
	/// </summary>
	internal int Value { get { return Rules.LimitOf(this); } }

	// How the value reads in a sentence, so "до 64 м" reads as metres.
	internal string Say(int value)
	{
		// Checked first, so a price of 0, or any negative number, reads as its Zero text rather
		// than as runes. With Zero null, 0 falls through to the later branches.
		if (value <= 0 && Zero != null) return Zero;
		// Every price limit below sets Per, so prices read as the Runes wording for the number, a
		// space, then the phrase. For example, Say(5) on PriceChest gives the wording for 5 runes
		// followed by the per-chest phrase.
		if (Per != null) return Ui.Words.Runes(value) + " " + Per;
		// Only SortZones sets Forms, so Say(4) there gives "4 " plus whichever of the three forms
		// Plural picks for 4.
		if (Forms != null) return value + " " + Ui.Words.Plural(value, Forms[0], Forms[1], Forms[2]);
		// The literals match Percent and Minutes. Say(150) on ResourceRate gives "150%", 20 on a
		// minute limit gives "20 мин", and any other unit, such as metres, gives "до 64 м".
		return Unit == "%" ? value + Unit : Unit == "мин" ? value + " " + Unit : "до " + value + " " + Unit;
	}
}

// Every player limit and price the server sets, in the groups they are
// shown under.
internal static class Limits
{
	// What the units after a number are spelled as everywhere below.
	internal const string Metres = "м";
	/// <summary>
	/// Say compares Unit with the literal "мин", so changing this constant alone would move minute
	/// limits into the "до" wording.
	/// </summary>
	internal const string Minutes = "мин";

	// The groups the limits are shown under.
	internal const string PlayersGroup = "Пределы игроков";
	internal const string RunesGroup = "Руны";
	internal const string PricesGroup = "Цены";
	internal const string WorldGroup = "Мир";

	/// <summary>
	/// Say compares Unit with the literal "%" as well, so the two must stay equal.
	/// </summary>
	internal const string Percent = "%";
	/// <summary>
	/// Price limits pass the same text as Unit, but Say never reaches the unit branch for them
	/// because each one sets Per.
	/// </summary>
	internal const string RunesUnit = "рун";

	internal const int MaxPrice = 100000;
	/// <summary>
	/// The zero wording of prices where 0 means nothing is charged in runes.
	/// </summary>
	private const string Free = "без рун";

	// The world's own resource rate from its modifiers, or the default when
	// it has none.
	internal static int WorldResourceRate()
	{
		var zones = ZoneSystem.instance;
		// A missing ZoneSystem, an absent key or a rate that is not positive all give
		// ResourceRate.Default, 100. The !(rate > 0F) form also rejects NaN, since every
		// comparison with NaN is false.
		if (zones == null || !zones.GetGlobalKey(GlobalKeys.ResourceRate, out float rate) || !(rate > 0F))
			return ResourceRate.Default;
		// Math.Round on the widened float rounds halves to even: 150.5 becomes 150, and 250.6
		// becomes 251.
		return (int)Math.Round(rate);
	}

	/// <summary>
	/// Searches Prices only, not All, and returns the first entry with a matching Key, or null.
	/// PriceOf("players_copy_radius") is null even though that key is in All.
	/// </summary>
	internal static Limit PriceOf(string key)
	{
		foreach (var price in Prices)
			if (price.Key == key) return price;
		return null;
	}

	/// <summary>
	/// Passes the literal "м" rather than Metres; the two are equal, so Say still gives the "до"
	/// wording.
	/// </summary>
	internal static readonly Limit Copy = new Limit(
		PlayersGroup, "Постройки", "players_copy_radius", "Копирование",
		"Копирование игрокам", "Копирование",
		"Столько охватывают «Копировать» и «Скопировать» у игрока, и берут они только его детали.",
		"м", 1, 64, 20);

	internal static readonly Limit Level = new Limit(
		PlayersGroup, "Рельеф", "players_level_radius", "Выравнивание",
		"Выравнивание игрокам", "Выравнивание",
		"Самая большая площадка «Рельефа» у игрока, и под его постройкой тоже.",
		"м", 1, 64, 64, null, new Condition("players_level", "1"));

	/// <summary>
	/// RoadLength and PavingRadius share the players_road gate with PriceRoad and PricePaving.
	/// </summary>
	internal static readonly Limit RoadLength = new Limit(
		PlayersGroup, "Рельеф", "players_road_length", "Дорожка",
		"Дорожка игрокам", "Дорожка",
		"Самая длинная дорожка у игрока за раз. Длиннее — кусками: " +
		"Shift+ЛКМ кладёт и ведёт дальше от конца, и «Продолжить от конца».",
		Metres, 10, 500, 200, null, new Condition("players_road", "1"));

	internal static readonly Limit PavingRadius = new Limit(
		PlayersGroup, "Рельеф", "players_paving_radius", "Мощение",
		"Мощение игрокам", "Мощение",
		"Самый большой круг «Замостить круг» у игрока.", Metres, 2, 32, 32, null,
		new Condition("players_road", "1"));

	internal static readonly Limit Repair = new Limit(
		PlayersGroup, "Функции", "players_repair_radius", "Починка",
		"Починка игрокам", "Починка",
		"Так далеко чинит и заправляет «Починить» у игрока.", Metres, 1, 200, 32);

	internal static readonly Limit MarksRadius = new Limit(
		PlayersGroup, "Функции", "players_marks_radius", "Отметки на карте",
		"Отметки на карте", "Отметки на карте",
		"Так далеко вокруг себя «Отмечать» в «Функциях» ищет жилы, спавнеры, пещеры и склепы, чтобы поставить метку на карте. Держит всех, и админа тоже.", Metres, 1, 100, 15);

	internal static readonly Limit Chests = new Limit(
		PlayersGroup, "Постройки", "players_chest_radius", "Сундуки рядом",
		"Сундуки для построек игроков", "Сундуки рядом",
		"Так далеко от игрока платная постройка добирает ресурсы из сундуков, пока это разрешено в «Настройках».", Metres, 1, 64, 20,
		null, new Condition("players_chests", "1"));

	/// <summary>
	/// Unlike the price limits, which need players_pay "1", this pause applies under players_pay
	/// "0". A value of 0 minutes reads as its Zero text.
	/// </summary>
	internal static readonly Limit BuildPause = new Limit(
		PlayersGroup, "Постройки", "players_build_pause", "Пауза построек",
		"Пауза между постройками игроков", "Пауза между постройками",
		"Бесплатную постройку игрок ставит не чаще; 0 — без паузы. Платные паузы не ждут: за них платит сумка.", Minutes, 0, 1440, 0,
		"без паузы", new Condition("players_pay", "0"));

	/// <summary>
	/// Min is 0 and Zero is set, so Say(0) gives its Zero text instead of "до 0 м".
	/// </summary>
	internal static readonly Limit BridgeLength = new Limit(
		PlayersGroup, "Постройки", "players_bridge_length", "Мост",
		"Мост игрокам", "Мост",
		"Самый длинный мост у игрока; 0 — игрокам нельзя. Ресурсы, руны и пауза — как у любой постройки.", Metres, 0, 120, 120,
		"нельзя");

	internal static readonly Limit SortZones = new Limit(
		PlayersGroup, "Зоны сортировки", "players_sort_zones", "Зоны сортировки",
		"Зоны сортировки игрокам", "Зоны сортировки",
		"Столько зон сортировки может поставить игрок; 0 — игрокам нельзя. Вписанного в чужую зону это не касается, админа тоже.", "зон", 0, 32, 4, "нельзя",
		null, null, new[] { "зона", "зоны", "зон" });

	internal static readonly Limit SortRadius = new Limit(
		PlayersGroup, "Зоны сортировки", "players_sort_radius", "Размер зоны сортировки",
		"Размер зоны сортировки игрокам", "Размер зоны сортировки",
		"Самая большая зона сортировки у игрока: радиус круга или половина стороны квадрата. Сундуки внутри разбираются раз в секунду.", Metres, 4, 64, 32);

	/// <summary>
	/// The range starts at 1 minute, while RuneIdle's starts at 0 and has Zero text for it.
	/// </summary>
	internal static readonly Limit RuneMinutes = new Limit(
		RunesGroup, "Руны", "runes_minutes", "Минут на руну",
		"Руна за игру", "Руна за игру",
		"Столько минут в мире приносят игроку одну руну. Остаток переносится: полчаса сегодня и полчаса завтра — тоже руна.", Minutes, 1, 1440, 60);

	internal static readonly Limit RuneIdle = new Limit(
		RunesGroup, "Руны", "runes_idle_minutes", "Минут без дела",
		"Простой без рун", "Простой без рун",
		"Кто столько минут ничего не делает — не ходит, не строит, не ест, не дерётся, — рун не получает, пока не займётся делом. Баланс и начатая руна остаются, никого не выгоняет. 0 — простой не считается.",
		Minutes, 0, 1440, 20, "не считается");

	internal static readonly Limit PriceBuild = new Limit(
		PricesGroup, "Постройки", "price_build", "Постройка",
		"Цена постройки за руны", "Постройка за руны",
		"Столько рун стоит постройка, поставленная панелью за руны, — из «Моих построек», из «Построек сервера», копией, забором и мостом: игрок нажал «За руны», и постройка встаёт сразу, без ресурсов. За ресурсы своих рун постройка не стоит. Вместе с ценой за размер; обе 0 — за руны не поставить.", "рун", 0, MaxPrice, 0,
		"только за размер", new Condition("players_pay", "1"), "за постройку");

	internal static readonly Limit PriceBuild100 = new Limit(
		PricesGroup, "Постройки", "price_build_100", "Постройка за сотню деталей",
		"Цена постройки за руны, за размер", "Постройка за руны, за размер",
		"Добавка к цене постройки за руны за каждые начатые 100 деталей: 1–100 деталей — одна сотня, 101–200 — две. Большая постройка стоит дороже малой.", "рун", 0, MaxPrice, 0,
		"без надбавки за размер", new Condition("players_pay", "1"), "за каждые начатые 100 деталей");

	internal static readonly Limit PriceSave = new Limit(
		PricesGroup, "Постройки", "price_save", "Скопировать",
		"Цена сохранения постройки", "Скопировать",
		"Столько рун стоит «Скопировать»: постройка ложится в «Мои постройки» игрока.", "рун", 0, MaxPrice, 0, Free, null, "за сохранённую постройку");
	internal static readonly Limit PriceShare = new Limit(
		PricesGroup, "Постройки", "price_share", "Выложить на сервер",
		"Цена выкладки на сервер", "Выложить на сервер",
		"Столько рун игрок платит, выкладывая свою постройку на сервер, пока это разрешено в «Настройках». Не принял сервер — руны вернутся.", "рун", 0, MaxPrice, 0,
		Free, new Condition("players_share", "1"), "за выложенную постройку");

	internal static readonly Limit PriceChest = new Limit(
		PricesGroup, "Сундуки", "price_chest", "Сундук",
		"Цена сундука за руны", "Сундук за руны",
		"Столько рун стоит сундук из «Сундуков», поставленный за руны; пара — два. 0 — за руны не поставить; за ресурсы своих рун сундук не стоит.", "рун", 0, MaxPrice, 0, "за руны не поставить", new Condition("players_pay", "1"), "за сундук");
	internal static readonly Limit PriceLevel = new Limit(
		PricesGroup, "Рельеф", "price_level", "Выравнивание",
		"Цена выравнивания", "Выравнивание",
		"Столько рун стоит площадка «Рельефа», и выравнивание под постройкой тоже — и за ресурсы, и сверх цены постройки за руны.", "рун", 0, MaxPrice, 0, Free, new Condition("players_level", "1"), "за площадку");
	internal static readonly Limit PriceRoad = new Limit(
		PricesGroup, "Рельеф", "price_road", "Дорожка",
		"Цена дорожки", "Дорожка",
		"Столько рун стоит дорожка за каждые начатые 10 м: до 10 м — одна десятка, 11–20 м — две. Факелы вдоль неё — ресурсами, по правилу «Оплата построек».", "рун", 0, MaxPrice, 0, Free, new Condition("players_road", "1"), "за каждые начатые 10 м дорожки");

	internal static readonly Limit PricePaving = new Limit(
		PricesGroup, "Рельеф", "price_paving", "Мощение",
		"Цена мощения", "Мощение",
		"Столько рун стоит «Замостить круг».", "рун", 0, MaxPrice, 0, Free, new Condition("players_road", "1"), "за мощение");
	internal static readonly Limit PriceRepair = new Limit(
		PricesGroup, "Функции", "price_repair", "Починить",
		"Цена починки", "Починить",
		"Столько рун стоит нажатие «Починить», если есть что чинить или заправлять. Топливо — отдельно, по правилу «Починка и заправка».", "рун", 0, MaxPrice, 0, Free, null, "за нажатие");

	/// <summary>
	/// Its Default is what WorldResourceRate returns when the world gives no usable rate. Unit is
	/// Percent, so Say(500) gives "500%".
	/// </summary>
	internal static readonly Limit ResourceRate = new Limit(
		WorldGroup, "Мир", "world_resource_rate", "Ставка ресурсов",
		"Ставка ресурсов мира", "Ставка ресурсов",
		"Сколько даёт мир, в процентах от обычного: 100 — как в игре, 500 — впятеро. Дерево, камень, руда, собранное, мёд и добыча с тварей — до полной стопки за раз; плавильни и бочки быстрее не становятся. Число не из меню мира игра считает читом для достижений.", Percent, 25, 1000, 100);

	/// <summary>
	/// Static fields initialise in textual order, so this array and All must stay below the
	/// instances they list, or they would hold nulls. PriceOf searches this array.
	/// </summary>
	internal static readonly Limit[] Prices = {
		PriceBuild,
		PriceBuild100,
		PriceSave,
		PriceShare,
		PriceChest,
		PriceLevel,
		PriceRoad,
		PricePaving,
		PriceRepair,
	};

	/// <summary>
	/// Holds every Limit declared in this class, each once. A new instance must be added here to be
	/// included when All is iterated.
	/// </summary>
	internal static readonly Limit[] All =
	{
		Copy, Level, RoadLength, PavingRadius, Repair, MarksRadius, Chests, BuildPause,
		BridgeLength, SortZones, SortRadius, RuneMinutes, RuneIdle,
		PriceBuild, PriceBuild100, PriceSave, PriceShare, PriceChest, PriceLevel, PriceRoad, PricePaving, PriceRepair, ResourceRate,
	};
}
}
