using BepInEx.Configuration;
using HarmonyLib;

namespace Briledex.Server
{
    /// <summary>
    /// Lets the server answer Steam's server list.
    ///
    /// The game only turns its server-list answer on for a server started with <b>-public 1</b>. With the
    /// config entry on — off by default — this calls
    /// <c>SteamGameServer.SetAdvertiseServerActive(true)</c> right after the game has registered a server
    /// that was not made public, so it shows in the lists with no password; the whitelist still decides who
    /// may enter. The entry takes effect when the server restarts.
    /// </summary>
    [HarmonyPatch(typeof(ZSteamMatchmaking), nameof(ZSteamMatchmaking.RegisterServer))]
    internal static class SteamListing
    {
        private static ConfigEntry<bool> _listed;

        internal static void Bind(ConfigFile config)
        {
            // Section and key are the names stored in the config file; renaming them drops the
            // values users already set.
            _listed = config.Bind("Список серверов", "Показывать", false,
                "Отвечать списку серверов игры без пароля: имя, версия и число игроков видны в "
                + "«Избранном», а сам сервер — во вкладке «Сообщество» у всех. Пускает по-прежнему "
                + "вайтлист. Действует с перезапуска сервера.");
        }

        /// <summary>One line for the boot log — whether this server asks to be listed.</summary>
        internal static string Describe()
        {
            return "Server list: " + (Listed
                ? "the server answers it with no password, as a listed one; the whitelist lets in whom it lets in"
                : "the game's own — answered only with -public 1");
        }

        private static bool Listed
        {
            // Off until Bind has run.
            get { return _listed != null && _listed.Value; }
        }

        /// <summary>
        /// Runs right after <c>RegisterServer</c>. Skipped when the server is public already — the game's
        /// own flag turned the answer on.
        /// </summary>
        private static void Postfix(bool publicServer)
        {
            // Harmony fills publicServer by matching RegisterServer's parameter name, so this name
            // must stay the same.
            if (!Listed || publicServer) return;
            // A Steam failure is only logged and never reaches the game's own registration.
            try
            {
                Steamworks.SteamGameServer.SetAdvertiseServerActive(true);
                Plugin.Log.LogInfo("Server list: the Steam answer is on — name, version and players are seen "
                    + "in the game's list; no password, the whitelist as before.");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Server list: Steam would not turn the answer on: " + e.Message);
            }
        }
    }
}
