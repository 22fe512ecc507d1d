using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Reflection.Emit;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace Briledex.Players
{
    // servers that are not in the game's list, put into it from a desktop shortcut: the shortcut says
    // +briledex_favorite followed by a host and a port (203.0.113.10:2456), and this puts that one into
    // the favourites the way the list's own Add does — the file, and the window's list if it is already built
    internal static class Favorites
    {
        // the command-line switch the address follows
        private const string Argument = "+briledex_favorite";

        // a host and a port, nothing more
        private static readonly Regex Address = new Regex(@"^([A-Za-z0-9.-]{1,253}):(\d{1,5})$");

        // the command line is read once a launch, and what came of it is said once at the menu
        private static bool _taken;
        /// <summary>
        /// null when there is nothing to say; Tick clears it once said or once in a world
        /// </summary>
        private static string _toSay;

        internal static void Tick()
        {
            if (_toSay == null) { return; }

            // already in a world: nothing to say
            if (ZNet.instance != null) { _toSay = null; return; }

            // nothing of the game's for us to say over, no message box handy, or one already up:
            // hold until the menu is what the player sees
            var startup = FejdStartup.instance;
            // the popup is shown only over a visible main menu
            if (startup == null || startup.m_mainMenu == null || !startup.m_mainMenu.activeInHierarchy) { return; }
            if (!UnifiedPopup.IsAvailable() || UnifiedPopup.IsVisible()) { return; }

            var words = _toSay;
            _toSay = null;
            UnifiedPopup.Push(new WarningPopup("Избранное", words, UnifiedPopup.Pop));
        }

        // the command line is read once the game's start menu has started
        [HarmonyPatch(typeof(FejdStartup), "Start")]
        private static class AtTheMenu
        {
            private static void Postfix()
            {
                try
                {
                    Favorites.Take();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Favourites: " + e);
                }
            }
        }

        // the window's own favourites list, found once; a miss falls back to the file alone
        private static readonly FieldInfo WindowsList = AccessTools.Field(typeof(ServerListGui), "m_favoriteServersList");

        private static void Take()
        {
            // Start can run again on each return to the menu; the arguments are only handled the
            // first launch
            if (_taken) { return; }
            _taken = true;

            var args = System.Environment.GetCommandLineArgs();
            var said = new List<string>();
            // every occurrence of the switch is handled, so a shortcut may add several servers
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] != Argument) { continue; }
                if (i + 1 >= args.Length)
                {
                    Plugin.Log.LogWarning("Favourites: +briledex_favorite came last, with no address after it.");
                    continue;
                }
                var line = Put(args[i + 1]);
                if (line != null) { said.Add(line); }
            }
            if (said.Count > 0) { _toSay = string.Join("\n", said); }
        }

        private static string Put(string given)
        {
            // a trailing slash is allowed; the pattern has no scheme or path, and port 0 or above
            // 65535 is refused after parsing
            var match = Address.Match((given ?? "").Trim().TrimEnd('/'));
            int port;
            if (!match.Success || !int.TryParse(match.Groups[2].Value, out port) || port < 1 || port > 65535)
            {
                Plugin.Log.LogWarning("Favourites: «" + given + "» after +briledex_favorite is not a host and a port, left alone.");
                return null;
            }
            // lowercased so the stored host matches however the shortcut spelled it
            var host = match.Groups[1].Value.ToLowerInvariant();
            var shown = host + ":" + port;
            var wanted = new ServerJoinDataDedicated(host, (ushort)port);

            // the window's favourites once it has built them, otherwise a list of ours on the
            // same file, just for this
            var list = ListOfTheWindow();
            var alone = list == null;
            // our own list on the favourites file, disposed in finally; the window's list is not
            // ours to dispose
            if (alone) { list = new LocalServerList(null, ServerListGui.GetServerListLocations("favorite")); }
            try
            {
                // no duplicate entry; the host is compared without case
                if (Holds(list, wanted))
                {
                    Plugin.Log.LogInfo("Favourites: " + shown + " is there already.");
                    return "Сервер " + shown + " уже в избранном.";
                }
                list.Add(new ServerJoinData(wanted));
                var result = list.Save();
                if (result != SaveStatusCode.Succeess)
                {
                    Plugin.Log.LogError("Favourites: " + shown + " was not saved: " + result + ".");
                    return "Не вышло добавить " + shown + " в избранное: игра не записала список (" + result + ").";
                }
                Plugin.Log.LogInfo("Favourites: " + shown + " added, into " + (alone ? "the list's file" : "the server window's list") + ".");
                return "Сервер " + shown + " добавлен в избранное — он в «Присоединиться» → «Избранное».";
            }
            finally
            {
                if (alone)
                {
                    list.Dispose();
                }
            }
        }

        private static LocalServerList ListOfTheWindow()
        {
            // inactive windows count too, since the join window may exist hidden
            var window = UnityEngine.Object.FindFirstObjectByType<ServerListGui>(FindObjectsInactive.Include);
            if (window == null) { return null; }
            if (WindowsList == null)
            {
                Plugin.Log.LogWarning("Favourites: the server window keeps its favourites elsewhere in this game; the file is written, and the window, made already, shows the server from the next launch.");
                return null;
            }
            return WindowsList.GetValue(window) as LocalServerList;
        }

        private static bool Holds(LocalServerList list, ServerJoinDataDedicated wanted)
        {
            for (var i = 0; i < list.Count; i++)
            {
                var known = list[i];
                if (known.m_type != ServerJoinDataType.Dedicated) { continue; }
                var held = known.Dedicated;
                if (held.m_port == wanted.m_port && string.Equals(held.m_host, wanted.m_host, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }
    }
}
