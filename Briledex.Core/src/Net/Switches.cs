/*
 * Declares seven player building switches, each holding a key, a section, a title, a description,
 * labels for its two states, a default and an optional condition. The switches are grouped under
 * their section names, and All lists them in display order. Each switch is built by a static
 * initializer, so their order in the text matters where one reads another.
 */
using Briledex.Core.Ui;

namespace Briledex.Core.Net
{
    /// One thing a player's building may be switched between one way and the other. <see cref="Default"/>
    /// is the way it stands before anyone says otherwise.
    internal sealed class Switch
    {
        internal readonly string Key;
        internal readonly string Section;
        internal readonly string Title;
        internal readonly string About;
        internal readonly string On;
        internal readonly string Off;
        internal readonly bool Default;
        /// <summary>
        /// Null unless a condition is passed in; Chests is the only switch here that sets one.
        /// </summary>
        internal readonly Condition When;

        /// <summary>
        /// The arguments run section before key, unlike the field order above. The argument value
        /// becomes Default, and when may be left out.
        /// </summary>
        internal Switch(string section, string key, string title, string about, string on, string off, bool value, Condition when = null)
        {
            Section = section; Key = key; Title = title; About = about; On = on; Off = off; Default = value; When = when;
        }
    }

    /// Every switch, in the order they are shown.
    internal static class Switches
    {
        /// <summary>
        /// Pay must stay above Chests. Static field initializers run in text order, and Chests
        /// reads Pay.Key. With Pay moved below, Pay would still be null at that point and type
        /// setup would throw.
        /// </summary>
        internal static readonly Switch Pay = new Switch(
            "Постройки", "players_pay", "Оплата построек",
            "Постройки, копии и сундуки из панели игрок ставит за ресурсы из сумки, сразу за всё, или без ресурсов. Админ после «Активировать» платит, только если сам включил «Ресурсы админа».",
            "платно", "даром", true);

        /// <summary>
        /// The condition is built from Pay's key and the value "1", tying this switch to Pay's
        /// setting.
        /// </summary>
        internal static readonly Switch Chests = new Switch(
            "Постройки", "players_chests", "Ресурсы из сундуков",
            "Чего не хватает в сумке для платной постройки, игрок добирает из сундуков рядом — тех, что открыл бы сам: общих и своих личных, не в чужом обереге. Как далеко — «Сундуки рядом» в «Пределах игроков». Что постройка вернёт, уходит обратно в те же сундуки.",
            "из сумки и сундуков", "только из сумки", true, new Condition(Pay.Key, new[] { "1" }));

        internal static readonly Switch Share = new Switch(
            "Постройки", "players_share", "Выкладка построек на сервер",
            "Могут ли игроки выкладывать свои постройки на сервер. Постройка игрока приходит скрытой, с его ником в имени, и все её увидят, когда админ откроет её.",
            "игрокам можно", "только админу", false);

        internal static readonly Switch Level = new Switch(
            "Рельеф", "players_level", "Выравнивание игрокам",
            "Может ли игрок ровнять землю: «Выровнять круг» и «Выровнять квадрат» в «Рельефе» и «Выравнивание» под своей постройкой. Откатить своё можно всегда. Админ после «Активировать» ровняет всегда. Как далеко — «Выравнивание» в «Пределах игроков».",
            "можно", "нельзя", true);

        internal static readonly Switch Road = new Switch(
            "Рельеф", "players_road", "Дорожки игрокам",
            "Может ли игрок класть дорожки и мостить круги в «Дорожках» — со сглаживанием, пока ему можно ровнять, и с факелами за ресурсы, как постройки. Откатить своё можно всегда. Админ после «Активировать» кладёт всегда. Как далеко — «Дорожка» и «Мощение» в «Пределах игроков».",
            "можно", "нельзя", true);

        internal static readonly Switch Clear = new Switch(
            "Рельеф", "players_clear", "Снос у игроков",
            "Сносят ли дорожка и забор игрока, и его постройка с «Разрушать», деревья, пни, брёвна и голые камни на пути. Подлесок, грибы и ветки убираются и так, руду, гнёзда и ягодники дорожка обходит. Снесённое откат не вернёт; в чужом обереге не сносится ничего.",
            "сносят", "не сносят", false);

        internal static readonly Switch RepairPay = new Switch(
            "Функции", "players_repair_pay", "Починка и заправка",
            "Откуда «Починить» у игрока берёт топливо для факелов, костров и печей: из его сумки или даром. Чинит всегда даром, как молот.",
            "топливо из сумки", "даром", true);

        /// <summary>
        /// All holds the same instances as the fields above, so it must come after every one of
        /// them. A switch declared below it would still be null when the array is filled, and a
        /// switch left out is not listed.
        /// </summary>
        internal static readonly Switch[] All = { Pay, Chests, Share, Level, Road, Clear, RepairPay };
    }
}
