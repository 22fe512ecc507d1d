using Briledex.Core.Ui;
using UnityEngine;

namespace Briledex.Core.Net
{
    /// The weather the server sets over its players. The names are the game's own weather names; the
    /// server is asked for it every few seconds until it answers.
    internal static class Weather
    {
        /// The weathers the panel shows, the game's own name for each and what a player reads.
        internal static readonly Option[] Options = {
            new Option("Ясно", "Clear"),
            new Option("Морось", "LightRain"),
            new Option("Дождь", "Rain"),
            new Option("Гроза", "ThunderStorm"),
            new Option("Туман", "Misty"),
            new Option("Снег", "Snow"),
            new Option("Метель", "SnowStorm"),
            new Option("Мгла", "Darklands_dark"),
        };

        /// How often, in seconds, the server is asked until it answers.
        private const float AskEvery = 10f;

        private static string _env = "";
        /// <summary>
        /// Starting at MinValue makes the first Tick ask at once.
        /// </summary>
        private static float _askedAt = float.MinValue;
        private static ZNet _heardOn;
        private static ZRoutedRpc _listening;
        private static EnvMan _checkedOn;
        private static string _checked;
        private static bool _usable;

        /// Whether the server has answered since this game last connected.
        internal static bool Heard {
            // Heard is tied to the ZNet instance it was heard on, so a new connection makes it
            // false without any reset.
            get { return _heardOn != null && _heardOn == ZNet.instance; }
        }

        /// What the server would have this player's game on — the game's own weather name, or empty when
        /// it has none set or has not answered.
        internal static string Env { get { return Heard ? _env : ""; } }

        /// Whether <paramref name="env"/> is one the panel shows — empty counts.
        internal static bool Known(string env)
        {
            // Empty means no weather is set, so it counts as known.
            if (string.IsNullOrEmpty(env)) return true;
            foreach (Option o in Options) if (o.Env == env) return true;
            return false;
        }

        /// What a weather name reads as in words — the list's name for it, or the name itself for one
        /// that is not here.
        internal static string Say(string env)
        {
            if (string.IsNullOrEmpty(env)) return "обычная";
            foreach (Option o in Options) if (o.Env == env) return o.Label.ToLowerInvariant();
            return env;
        }

        /// Whether this game knows the named weather at all.
        internal static bool Has(EnvMan man, string env)
        {
            // Null entries in the game's list are skipped.
            foreach (EnvSetup e in man.m_environments) if (e != null && e.m_name == env) return true;
            return false;
        }

        /// Asks the server to set the weather, or with nothing to clear it back to the game's own.
        internal static void Ask(string env)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC("Briledex_SetWeather", new object[] { env ?? "" });
        }

        /// The weather the server holds, for EnvMan to use in its place — null when it holds nothing, or
        /// when this game has no weather by that name.
        internal static string StandIn(EnvMan man)
        {
            string env = Env;
            if (env.Length == 0) return null;
            // The check is kept per EnvMan and name, so the warning is logged once per change
            // rather than every frame.
            if (_checkedOn != man || _checked != env)
            {
                _checkedOn = man; _checked = env;
                _usable = Has(man, env);
                if (!_usable) Plugin.Log.LogWarning("Weather: the server holds «" + env + "», and this game has no such weather; the world's own stays.");
            }
            return _usable ? env : null;
        }

        private static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            ZNet znet = ZNet.instance;
            // The server holds the weather itself, so only clients listen and ask.
            if (rpc == null || znet == null || znet.IsServer()) return;
            // Each connection brings a new rpc. The handler is registered again on it, and the
            // asking restarts at once.
            if (_listening != rpc) { rpc.Register<string>("Briledex_Weather", OnWeather); _listening = rpc; _askedAt = float.MinValue; }
            // Asks every AskEvery seconds until an answer comes, and only while a local player
            // exists.
            if (Heard || Player.m_localPlayer == null || Time.time - _askedAt < AskEvery) return;
            _askedAt = Time.time;
            rpc.InvokeRoutedRPC("Briledex_AskWeather");
        }

        private static void OnWeather(long sender, string env)
        {
            env = env ?? "";
            // said is null before the first answer of a connection, so connecting shows no notice.
            string said = Heard ? _env : null;
            _env = env; _heardOn = ZNet.instance;
            Plugin.Log.LogInfo("Weather from the server: " + (env.Length > 0 ? env : "the world's own") + ".");
            if (said != null && said != env)
                Notice.Say(env.Length > 0 ? "Погода на сервере: " + Say(env) : "Погода на сервере снова обычная");
            MenuTabs.Refresh();
        }

        /// A weather's label and its game name.
        internal sealed class Option
        {
            internal readonly string Label;
            internal readonly string Env;
            internal Option(string label, string env) { Label = label; Env = env; }
        }

        /// Keeps the server's weather asked for while in a world.
        internal sealed class Driver : MonoBehaviour
        {
            private void Update() { Tick(); }
        }
    }
}
