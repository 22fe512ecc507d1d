/*
 * Holds the server's rule settings on a client: flags for what players may do, a server build
 * string, and numeric limits. Driver.Update calls Tick every frame. Tick registers the handler
 * once per ZRoutedRpc instance, and while nothing has been heard and a local player exists, it
 * asks again every AskEvery seconds. OnRules unpacks the key/value packet, stores the values,
 * marks them as heard on the current ZNet, logs them, and shows a notice for each value that
 * differs from the last packet. Until the rules are heard, each getter returns a fixed default
 * instead of its field.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Briledex.Core.Net
{
    /// <summary>
    /// What the server says about how this one plays.
    /// </summary>
    internal static class Rules
    {
        /// <summary>
        /// These keys are sent as strings. The flag values are compared in OnRules against "0" or
        /// "1".
        /// </summary>
        internal const string PlayersPayKey = "players_pay";
        internal const string PlayersShareKey = "players_share";
        internal const string PlayersRepairPayKey = "players_repair_pay";
        internal const string PlayersChestsKey = "players_chests";
        internal const string PlayersLevelKey = "players_level";
        internal const string PlayersRoadKey = "players_road";
        internal const string PlayersClearKey = "players_clear";
        internal const string ServerBuildKey = "server_build";

        /// <summary>
        /// The shape of the packet, for the day it has to change and check what it reads.
        /// </summary>
        private const int Format = 1;

        /// <summary>
        /// How often a player with no rules asks again.
        /// </summary>
        private const float AskEvery = 10f;

        /// <summary>
        /// Records the ZNet the rules arrived on. Once ZNet.instance is a different object, Heard
        /// turns false again and every getter falls back to its default.
        /// </summary>
        private static ZNet _heardOn;

        private static bool _playersPay = true;

        private static bool _playersShare;

        private static bool _playersRepairPay = true;

        private static bool _playersChests;

        private static bool _playersLevel = true;

        private static bool _playersRoad = true;

        private static bool _playersClear;

        private static string _serverBuild;

        /// <summary>
        /// What the server sets the limits to, by the key each is stored under.
        /// </summary>
        private static readonly Dictionary<string, int> LimitValues = new Dictionary<string, int>();

        /// <summary>
        /// Records the ZRoutedRpc the handler was registered on, so a new instance gets registered
        /// again.
        /// </summary>
        private static ZRoutedRpc _listening;

        /// <summary>
        /// float.MinValue makes Time.time minus this value enormous, so the first ask is never held
        /// back.
        /// </summary>
        private static float _askedAt = float.MinValue;

        /// <summary>
        /// Never reset, so the bad-format warning is logged at most once per run.
        /// </summary>
        private static bool _toldBadPacket;

        /// <summary>
        /// That the word actually reached us. Until it does we carry on as though the server never speaks.
        /// </summary>
        internal static bool Heard
        {
            get { return _heardOn != null && _heardOn == ZNet.instance; }
        }

        /// <summary>
        /// Whether players pay for what they build.
        /// </summary>
        internal static bool PlayersPay
        {
            // True until the rules are heard, so players pay by default. The same holds for repair
            // pay, levelling and roads.
            get { return !Heard || _playersPay; }
        }

        internal static bool PaysForBuilds
        {
            // An admin goes by Access.AdminPays and ignores the server's player rule.
            get { return Access.IsAdmin ? Access.AdminPays : PlayersPay; }
        }

        /// <summary>
        /// Whether a player may put a build up on the server and share it with the rest.
        /// </summary>
        internal static bool PlayersShare
        {
            // False until the rules are heard. Chests and clearing work the same way.
            get { return Heard && _playersShare; }
        }

        internal static bool PlayersRepairPay
        {
            get { return !Heard || _playersRepairPay; }
        }

        internal static bool PlayersChests
        {
            get { return Heard && _playersChests; }
        }

        internal static bool PlayersLevel
        {
            get { return !Heard || _playersLevel; }
        }

        internal static bool PlayersRoad
        {
            get { return !Heard || _playersRoad; }
        }

        internal static bool PlayersClear
        {
            get { return Heard && _playersClear; }
        }

        internal static string ServerBuild
        {
            get { return Heard ? _serverBuild : null; }
        }

        /// <summary>
        /// What a limit is now set to: the server's word, or the default until it speaks.
        /// </summary>
        internal static int LimitOf(Limit limit)
        {
            // The default applies both when nothing has been heard and when the server's packet
            // lacked this limit's key.
            return Heard && LimitValues.TryGetValue(limit.Key, out int value) ? value : limit.Default;
        }

        /// <summary>
        /// Every limit as it now stands, by key.
        /// </summary>
        internal static string DescribeLimits()
        {
            List<string> parts = new List<string>();
            foreach (Limit limit in Limits.All)
            {
                // Each part reads as the key, a space, then the current value, and the parts are
                // joined with ", ".
                parts.Add(limit.Key + " " + LimitOf(limit));
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// A limit as text, read against that limit's bounds, or null if it is not one.
        /// </summary>
        internal static int? ReadLimit(Limit limit, string text)
        {
            // The text is parsed as an invariant-culture integer, and both bounds are inclusive.
            // With a Min of 1 and a Max of 50, "50" gives 50 while "0", "51" or "abc" give null.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                || value < limit.Min
                || value > limit.Max)
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Sends one setting to the server to keep, for it to judge and put back out to everyone.
        /// </summary>
        internal static void Set(string key, string value)
        {
            // If there is no RPC instance yet, nothing is sent.
            ZRoutedRpc.instance?.InvokeRoutedRPC("Briledex_SetRule", key, value);
        }

        /// <summary>
        /// The settings as the packet carries them, in the order they were handed over.
        /// </summary>
        internal static ZPackage Pack(IDictionary<string, string> values)
        {
            ZPackage package = new ZPackage();
            package.Write(Format);
            package.Write(values.Count);
            foreach (KeyValuePair<string, string> entry in values)
            {
                package.Write(entry.Key);
                package.Write(entry.Value);
            }

            return package;
        }

        /// <summary>
        /// The settings the packet carries, or null if it is one this mod does not know.
        /// </summary>
        internal static Dictionary<string, string> Unpack(ZPackage pkg)
        {
            try
            {
                if (pkg.ReadInt() != Format)
                {
                    return null;
                }

                int count = pkg.ReadInt();
                // A count below 0 or above 256 rejects the packet before any dictionary is
                // allocated.
                if (count < 0 || count > 256)
                {
                    return null;
                }

                Dictionary<string, string> values = new Dictionary<string, string>(count);
                for (int n = 0; n < count; n++)
                {
                    string key = pkg.ReadString();
                    // A repeated key keeps the value read last.
                    values[key] = pkg.ReadString();
                }

                return values;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Starts listening for the server's word, then goes and asks for it once a player is in the world.
        /// </summary>
        internal sealed class Driver : MonoBehaviour
        {
            private void Update()
            {
                Tick();
            }
        }

        private static void Tick()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            ZNet net = ZNet.instance;
            // Only a client asks. The server and a game with no network do nothing here.
            if (routed == null || net == null || net.IsServer())
            {
                return;
            }

            // A new RPC instance means a new session. The handler is registered on it, and the
            // timer is reset so the first ask goes out at once.
            if (_listening != routed)
            {
                routed.Register<ZPackage>("Briledex_Rules", OnRules);
                _listening = routed;
                _askedAt = float.MinValue;
            }

            // Asking stops as soon as rules are heard, and waits while no local player exists.
            if (Heard || Player.m_localPlayer == null || Time.time - _askedAt < AskEvery)
            {
                return;
            }

            _askedAt = Time.time;
            routed.InvokeRoutedRPC("Briledex_AskRules");
        }

        private static void OnRules(long sender, ZPackage pkg)
        {
            Dictionary<string, string> values = Unpack(pkg);
            if (values == null)
            {
                if (!_toldBadPacket)
                {
                    // The message says players pay because the getters keep their defaults while
                    // nothing is heard.
                    Plugin.Log.LogWarning("The server sent rules in a format this mod does not read; players pay.");
                }

                _toldBadPacket = true;
                return;
            }

            // The old values are kept only if rules were already heard. A null means this is the
            // first packet, so no notice is shown for that flag.
            bool? heardPay = Heard ? _playersPay : (bool?)null;
            bool? heardShare = Heard ? _playersShare : (bool?)null;
            bool? heardRepair = Heard ? _playersRepairPay : (bool?)null;
            bool? heardChests = Heard ? _playersChests : (bool?)null;
            bool? heardLevel = Heard ? _playersLevel : (bool?)null;
            bool? heardRoad = Heard ? _playersRoad : (bool?)null;
            bool? heardClear = Heard ? _playersClear : (bool?)null;
            // Taken before any field changes. If nothing was heard yet it holds the defaults, but
            // those are never compared, because limit notices need wasHeard.
            Dictionary<string, int> heardLimits = new Dictionary<string, int>();
            foreach (Limit limit in Limits.All)
            {
                heardLimits[limit.Key] = LimitOf(limit);
            }

            bool wasHeard = Heard;

            // The pay, repair, level and road flags are true unless their value is exactly "0".
            // Share, chests and clear are true only for exactly "1". For example, "yes" makes pay
            // true and share false.
            _playersPay = !values.TryGetValue(PlayersPayKey, out string pay) || pay != "0";
            _playersShare = values.TryGetValue(PlayersShareKey, out string share) && share == "1";
            _playersRepairPay = !values.TryGetValue(PlayersRepairPayKey, out string repair) || repair != "0";
            _playersChests = values.TryGetValue(PlayersChestsKey, out string chests) && chests == "1";
            _playersLevel = !values.TryGetValue(PlayersLevelKey, out string level) || level != "0";
            _playersRoad = !values.TryGetValue(PlayersRoadKey, out string road) || road != "0";
            _playersClear = values.TryGetValue(PlayersClearKey, out string clear) && clear == "1";
            // A missing or empty build string is stored as null.
            _serverBuild = values.TryGetValue(ServerBuildKey, out string build) && build.Length > 0 ? build : null;
            // Called before _heardOn is set, with the newly stored build string.
            Build.TellIfOther(_serverBuild);
            // The limits are cleared and every known limit is refilled, so a limit missing from
            // the packet falls back to its default instead of keeping an old value.
            LimitValues.Clear();
            foreach (Limit limit in Limits.All)
            {
                // Text that is unreadable or out of bounds falls back to the default, just as a
                // missing key does.
                LimitValues[limit.Key] = values.TryGetValue(limit.Key, out string text) ? ReadLimit(limit, text) ?? limit.Default : limit.Default;
            }

            // Set before the log line, because DescribeLimits and LimitOf read the stored values
            // only when Heard is true.
            _heardOn = ZNet.instance;

            Plugin.Log.LogInfo("Rules from the server: players "
                + (_playersPay ? "pay for" : "do not pay for") + " their builds, "
                + (_playersChests ? "from the bag and the chests nearby, " : "from the bag only, ")
                + (_playersShare ? "may put builds on the server, " : "may not put builds on the server, ")
                + (_playersLevel ? "may level the ground, " : "may not level the ground, ")
                + (_playersRoad ? "may lay roads, " : "may not lay roads, ")
                + (_playersClear ? "may take out trees and rocks, " : "take out only undergrowth, ")
                + (_playersRepairPay ? "and pay for fuel when mending" : "and get fuel free when mending")
                + "; limits: " + DescribeLimits() + ".");

            // A notice appears only when an earlier value exists and differs from the new one. The
            // first packet therefore shows no notices.
            if (heardPay.HasValue && heardPay.Value != _playersPay)
            {
                Ui.Notice.Say(_playersPay ? "Постройки игрокам теперь за ресурсы из сумки" : "Постройки игрокам теперь даром");
            }

            if (heardShare.HasValue && heardShare.Value != _playersShare)
            {
                Ui.Notice.Say(_playersShare ? "Игрокам теперь можно выкладывать постройки на сервер" : "Выкладывать постройки на сервер теперь может только админ");
            }

            if (heardRepair.HasValue && heardRepair.Value != _playersRepairPay)
            {
                Ui.Notice.Say(_playersRepairPay ? "Топливо при починке теперь из сумки" : "Топливо при починке теперь даром");
            }

            if (heardLevel.HasValue && heardLevel.Value != _playersLevel)
            {
                Ui.Notice.Say(_playersLevel ? "Игрокам теперь можно ровнять землю" : "Ровнять землю теперь может только админ");
            }

            if (heardRoad.HasValue && heardRoad.Value != _playersRoad)
            {
                Ui.Notice.Say(_playersRoad ? "Игрокам теперь можно класть дорожки" : "Класть дорожки теперь может только админ");
            }

            if (heardClear.HasValue && heardClear.Value != _playersClear)
            {
                Ui.Notice.Say(_playersClear ? "Дорожки, заборы и постройки игроков\nтеперь сносят деревья и камни на пути" : "Дорожки, заборы и постройки игроков\nтеперь убирают только подлесок");
            }

            if (heardChests.HasValue && heardChests.Value != _playersChests)
            {
                Ui.Notice.Say(_playersChests ? "Чего нет в сумке, постройка теперь берёт\nиз сундуков рядом" : "Постройки игрокам теперь только из сумки,\nсундуки рядом не трогаются");
            }

            // Limit notices appear only when the snapshot held server values rather than defaults.
            if (wasHeard)
            {
                foreach (Limit limit in Limits.All)
                {
                    if (heardLimits[limit.Key] != LimitOf(limit))
                    {
                        Ui.Notice.Say(limit.Name + " теперь " + limit.Say(LimitOf(limit)));
                    }
                }
            }

            // The menu is refreshed after every packet that unpacked successfully.
            Ui.MenuTabs.Refresh();
        }
    }
}
