/*
 * Keeps the client's copy of the server's rune ledger and turns it into menu text. On a client,
 * Tick registers the three handlers whenever the routed-RPC instance changes, then asks the server
 * every AskEvery seconds until an answer has arrived on the current ZNet. OnRunes stores the
 * balance, the realtime of the next rune and the idle flag, and OnPlayed stores the played seconds
 * with their arrival time; both tag the data with ZNet.instance, so a new connection starts out
 * unheard. About reads these fields on demand, so the countdown and the played time advance
 * between reports without new messages.
 */
using Briledex.Core;
using Briledex.Core.Net;
using Briledex.Core.Ui;
using BepInEx;
using UnityEngine;

namespace Briledex.Players
{
    /// <summary>
    /// Your runes: how many, and how long until the next one.
    /// The server counts and keeps them; this side asks and shows.
    /// </summary>
    internal static class Runes
    {
        /// <summary>
        /// Seconds of Time.time between asks while no answer has come on this connection.
        /// </summary>
        const float AskEvery = 10;

        /// <summary>
        /// At float.MinValue, Time.time minus it is never below AskEvery, so the first Tick after
        /// registering asks at once.
        /// </summary>
        static float _askedAt = float.MinValue;
        /// <summary>
        /// The routed-RPC instance the handlers were registered on; a different instance means
        /// registering again.
        /// </summary>
        static ZRoutedRpc _listening;
        /// <summary>
        /// Compared by reference in Heard, so an answer from an earlier ZNet never counts for the
        /// current one.
        /// </summary>
        static ZNet _heardOn;
        static int _balance;
        static float _nextAt;   // realtime
        static bool _away;

        /// <summary>
        /// True only after an answer on the current ZNet; a null ZNet never matches, so leaving a
        /// session makes this false.
        /// </summary>
        static bool Heard { get { return _heardOn != null && _heardOn == ZNet.instance; } }

        internal static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            ZNet net = ZNet.instance;

            // The server keeps the ledger itself: asking it would answer itself.
            if (rpc == null || net == null || net.IsServer())
            {
                return;
            }

            if (!ReferenceEquals(_listening, rpc))
            {
                rpc.Register<int, int, bool, bool>("Briledex_Runes", OnRunes);
                rpc.Register<int>("Briledex_Played", OnPlayed);
                rpc.Register<ZPackage>("Briledex_RunesGranted", OnGranted);
                _listening = rpc;
                _askedAt = float.MinValue; // the route died with the old rpc: ask again
            }

            // Asking stops once heard; until then it needs a local player and at least AskEvery
            // seconds since the last ask.
            if (Heard || Player.m_localPlayer == null || Time.time - _askedAt < AskEvery)
            {
                return;
            }

            _askedAt = Time.time;
            rpc.InvokeRoutedRPC("Briledex_AskRunes");
        }

        static void OnRunes(long sender, int balance, int toNext, bool earned, bool away)
        {
            // Worked out before the fields are overwritten: the first answer on a connection, or a
            // changed balance or idle flag, refreshes the menu, while a new toNext alone does not,
            // because About recomputes the minutes from _nextAt on every call.
            bool shown = !Heard || balance != _balance || away != _away;

            _heardOn = ZNet.instance;
            _balance = Mathf.Max(0, balance);
            // toNext is read as seconds from now: 90 at realtime 1000 gives 1090, which About
            // shows as ceil(90/60) = 2 minutes.
            _nextAt = Time.realtimeSinceStartup + Mathf.Max(0, toNext);
            _away = away;

            if (earned)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                    "+1 руна за " + Rate(Limits.RuneMinutes.Value) + " в мире. Всего: " + _balance, 0, null);
            }

            if (shown)
            {
                Briledex.Core.Ui.MenuTabs.Refresh();
            }
        }

        // The staff give and take runes after the fact: the player is told so.
        static void OnGranted(long sender, ZPackage pkg)
        {
            int amount, balance;

            // A package that does not unpack, or a zero amount, says nothing; a negative amount is
            // shown as runes taken, with its sign dropped.
            if (!RuneLedger.UnpackGranted(pkg, out amount, out balance) || amount == 0)
            {
                return;
            }

            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, amount > 0
                ? "Админ выдал тебе " + Words.Runes(amount) + ". Всего: " + balance
                : "Админ забрал у тебя " + Words.Runes(-amount) + ". Осталось: " + balance, 0, null);
        }

        static int _played;      // seconds, as the server counted them
        static float _playedAt;  // realtime of that report
        static ZNet _playedOn;

        static bool PlayedHeard { get { return _playedOn != null && _playedOn == ZNet.instance; } }

        /// <summary>
        /// Tracked apart from Heard: played time can be shown only if this report came on the
        /// current ZNet.
        /// </summary>
        static void OnPlayed(long sender, int seconds)
        {
            _played = Mathf.Max(0, seconds);
            _playedAt = Time.realtimeSinceStartup;
            _playedOn = ZNet.instance;
        }

        // What the menu says about the runes.
        internal static string About()
        {
            if (!Heard)
            {
                return "Сервер про руны не сказал: на нём нет Briledex.Server, или это одиночная игра.";
            }

            int idle = Limits.RuneIdle.Value;
            // Rounds up, so 30 s left reads as 1 minute; once _nextAt has passed, the value is
            // zero or less and the "any moment" text is used.
            int inMinutes = Mathf.CeilToInt((_nextAt - Time.realtimeSinceStartup) / 60f);

            string have = "У тебя " + _balance + " " + Words.Plural(_balance, "руна", "руны", "рун");

            string next = _away
                ? have + ". Сейчас они стоят: ты " + idle + " мин ничего не делал. Двинься или займись делом — счёт пойдёт снова."
                : have + (inMinutes > 0 ? " — следующая примерно через " + inMinutes + " мин игры." : " — следующая вот-вот.");

            return next
                + (PlayedHeard ? "\nНаиграно здесь: " + Duration(Played()) + "." : "")
                + "\nРуна — за " + Each(Limits.RuneMinutes.Value) + " в мире, остаток не пропадает."
                + (idle > 0 ? " " + idle + " мин без дела — рун нет, пока не займёшься делом." : "");
        }

        /// <summary>
        /// While idle, the last report stands as it is; otherwise the realtime since it is added,
        /// so 3600 reported 120 s ago reads 3720.
        /// </summary>
        static double Played() { return _played + (_away ? 0 : Time.realtimeSinceStartup - _playedAt); }

        static string Duration(double seconds)
        {
            // Whole minutes, cut down: 3720 s is 62 min, shown as 1 h 2 min; 3600 s shows only the
            // hours, and under 60 s gets the less-than-a-minute text.
            long minutes = (long)(seconds / 60);
            if (minutes < 1) { return "меньше минуты"; }
            if (minutes < 60) { return minutes + " мин"; }
            long rest = minutes % 60;
            return (minutes / 60) + " ч" + (rest > 0 ? " " + rest + " мин" : "");
        }

        static string Rate(int minutes)
        {
            // 60 minutes gets the word for an hour, other whole hours such as 120 give "2 ч", and
            // anything else stays in minutes, such as 90.
            if (minutes == 60) { return "час"; }
            return minutes % 60 == 0 ? (minutes / 60) + " ч" : minutes + " мин";
        }

        static string Each(int minutes)
        {
            // Builds on Rate, with its own wording for one minute and for one hour.
            if (minutes == 60) { return "каждый час"; }
            if (minutes == 1) { return "каждую минуту"; }
            return "каждые " + Rate(minutes);
        }
    }
}
