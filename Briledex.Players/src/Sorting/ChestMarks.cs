/*
 * Reads and writes a chest's sorting marks, which are kept on its ZDO as a private flag, a stored
 * shelf number and hold, supply and collect flags. Of and the Is methods read them, and Text and
 * Put turn them into comma-separated words and back. Arm stores a chosen mark in _armed. While a
 * mark is armed, the Interact prefix sends the local player's E press to Apply instead of opening
 * the chest. Apply passes hold, supply, collect and trap marks to their own handlers and writes
 * shelf, private or unmarked itself, then disarms unless Shift is held. The hover postfix
 * describes the marks and what E would do, and showing the inventory GUI disarms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using Briledex.Core;
using Briledex.Core.Sorting;
using Briledex.Core.Ui;

namespace Briledex.Players.Sorting
{
    internal static class ChestMarks
    {
        /// <summary>
        /// Shelves are indices from 0 up; negative values are special marks. Hold through Release
        /// exist only as armed actions, while Of returns Unmarked, Private or the decoded stored
        /// shelf.
        /// </summary>
        internal const int Unmarked = -1;
        internal const int Private = -2;
        internal const int Hold = -3;
        internal const int Supply = -4;
        internal const int Collect = -5;
        internal const int Trap = -6;
        internal const int Release = -7;
        private static int _armed = Nothing;
        /// <summary>
        /// int.MinValue marks "nothing armed" and cannot collide with any mark, including Unmarked.
        /// </summary>
        private const int Nothing = int.MinValue;
        private const string ShelfWord = "shelf=";
        private const string PrivateWord = "private";
        private const string HoldWord = "hold";
        private const string SupplyWord = "supply";
        private const string CollectWord = "collect";
        private const string TrapWord = "trap";
        internal static bool Armed
        {
            get { return _armed != Nothing; }
        }
        internal static int ArmedMark
        {
            get { return _armed; }
        }
        /// <summary>
        /// The private flag wins over any stored shelf; a missing or invalid view counts as
        /// Unmarked.
        /// </summary>
        internal static int Of(ZNetView view)
        {
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return Unmarked;
            if (zdo.GetBool("briledex_private", false)) return Private;
            return Shelves.FromStored(zdo.GetInt("briledex_sort", 0));
        }
        /// <summary>
        /// Each of these flag readers returns false for a null or invalid view.
        /// </summary>
        internal static bool IsSupply(ZNetView view)
        {
            return view != null && view.IsValid() && view.GetZDO().GetBool("briledex_supply", false);
        }
        internal static bool IsCollect(ZNetView view)
        {
            return view != null && view.IsValid() && view.GetZDO().GetBool("briledex_collect", false);
        }
        internal static bool IsHeld(ZNetView view)
        {
            return view != null && view.IsValid() && view.GetZDO().GetBool("briledex_hold", false);
        }
        /// <summary>
        /// Builds words in a fixed order: private or shelf, hold only together with a shelf, then
        /// supply, collect and trap. Shelf 3 held with supply gives shelf=3,hold,supply. Returns
        /// null when nothing is set.
        /// </summary>
        internal static string Text(ZNetView view)
        {
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return null;
            List<string> m = new List<string>();
            int shelf = Of(view);
            if (shelf == Private) m.Add(PrivateWord);
            else if (shelf >= 0)
            {
                m.Add(ShelfWord + shelf.ToString(CultureInfo.InvariantCulture));
                if (zdo.GetBool("briledex_hold", false)) m.Add(HoldWord);
            }
            if (zdo.GetBool("briledex_supply", false)) m.Add(SupplyWord);
            if (zdo.GetBool("briledex_collect", false)) m.Add(CollectWord);
            if (Briledex.Players.Hunting.Traps.IsTrap(view)) m.Add(TrapWord);
            return m.Count <= 0 ? null : String.Join(",", m.ToArray());
        }
        /// <summary>
        /// Parses words written by Text. Unknown words are skipped. A shelf number must be plain
        /// digits, since NumberStyles.None rejects signs and spaces, and must fall in [0,
        /// Shelves.Most); the last valid one wins. Private or trap drops the shelf, and trap also
        /// drops supply and collect, so private,shelf=2,hold sets only private. Only flags that end
        /// up true are written; existing ones are never cleared. Returns false when nothing is left
        /// to set.
        /// </summary>
        internal static bool Put(ZNetView view, string marks)
        {
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || String.IsNullOrEmpty(marks)) return false;
            int shelf = Unmarked;
            bool personal = false;
            bool hold = false;
            bool supply = false;
            bool collect = false;
            bool trap = false;
            foreach (string word in marks.Split(','))
            {
                if (word == PrivateWord) personal = true;
                else if (word == HoldWord) hold = true;
                else if (word == SupplyWord) supply = true;
                else if (word == CollectWord) collect = true;
                else if (word == TrapWord) trap = true;
                else
                {
                    int asked;
                    if (!word.StartsWith(ShelfWord, StringComparison.Ordinal)) continue;
                    if (!int.TryParse(word.Substring(ShelfWord.Length), NumberStyles.None, CultureInfo.InvariantCulture, out asked)) continue;
                    if (asked < 0 || asked >= Core.Sorting.Shelves.Most) continue;
                    shelf = asked;
                }
            }
            if (personal || trap) shelf = Unmarked;
            if (trap) supply = collect = false;
            if (!personal && shelf < 0 && !supply && !collect && !trap) return false;
            if (trap) Briledex.Players.Hunting.Traps.Put(zdo);
            if (personal) zdo.Set("briledex_private", true);
            if (shelf >= 0) zdo.Set("briledex_sort", Shelves.ToStored(shelf));
            if (shelf >= 0 && hold) zdo.Set("briledex_hold", true);
            if (supply) zdo.Set("briledex_supply", true);
            if (collect) zdo.Set("briledex_collect", true);
            return true;
        }
        [HarmonyPatch(typeof(Container), "Interact")]
        private static class MarkInsteadOfOpening
        {
            /// <summary>
            /// Intercepts only the local player's plain interaction while a mark is armed. If Apply
            /// declines, the chest opens normally; otherwise the original Interact is skipped and
            /// reported as handled.
            /// </summary>
            private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
            {
                if (!Armed || hold || character == null || character != Player.m_localPlayer) return true;
                if (!Apply(__instance)) return true;
                __result = true;
                return false;
            }
        }
        /// <summary>
        /// Any negative mark other than Private and Hold reads as no shelf; shelves are shown by
        /// name in angle quotes.
        /// </summary>
        internal static string Say(int mark)
        {
            if (mark == Private) return "личный";
            if (mark == Hold) return "не для наполнения";
            if (mark < 0) return "без полки";
            return "\u00ab" + Shelves.Name(mark) + "\u00bb";
        }
        /// <summary>
        /// Arming the mark that is already armed disarms instead, so the same menu choice toggles.
        /// Shelf indices and Private fall through to the last message.
        /// </summary>
        internal static void Arm(int mark)
        {
            if (_armed == mark)
            {
                Disarm();
                Notice.Say("Выбор снят: сундуки открываются как обычно");
                return;
            }
            _armed = mark;
            Notice.Say(
                (mark == Unmarked ? "Открой сундук (E) — полка с него снимется" :
                mark == Hold ? "Открой сундук (E) — наполнение перестанет из него брать, а у такого — снова начнёт" :
                mark == Supply ? "Открой сундук (E) — станции рядом будут брать из него, а у такого — перестанут" :
                mark == Collect ? "Открой сундук (E) — станции рядом будут сдавать в него, а у такого — перестанут" :
                mark == Trap ? "Открой сундук (E) — он станет капканом, а капкан — снова сундуком" :
                mark == Release ? "Открой капкан (E) — он отпустит пойманного зверя" :
                "Открой сундук (E) — он станет " + Say(mark)) + ".\nС зажатым Shift — и следующие за ним"
            );
            MenuTabs.Refresh();
        }
        /// <summary>
        /// Refreshes the menu only when something was actually armed.
        /// </summary>
        internal static void Disarm()
        {
            if (!Armed) return;
            _armed = Nothing;
            MenuTabs.Refresh();
        }
        /// <summary>
        /// Returns false only when there is no player or no valid view, letting the chest open
        /// normally. A chest the player may not open is still consumed with a message, so it does
        /// not open either.
        /// </summary>
        private static bool Apply(Container chest)
        {
            Player player = Player.m_localPlayer;
            ZNetView view = Building.Stock.ViewOf(chest);
            if (player == null || view == null || !view.IsValid()) return false;
            if (!Building.Stock.Opens(chest, player.GetPlayerID()))
            {
                player.Message(MessageHud.MessageType.Center, "Этот сундук тебе не открыть — и пометить нельзя");
                return true;
            }
            int mark = _armed;
            if (mark == Hold) return ApplyHold(chest, view, player);
            if (mark == Supply || mark == Collect) return ApplyRole(chest, view, player, mark == Supply);
            // Trap and Release go to Traps; a shelf mark on an existing trap is refused.
            if (mark == Trap || mark == Release)
            {
                if (mark == Trap) Briledex.Players.Hunting.Traps.Toggle(chest, view, player);
                else Briledex.Players.Hunting.Traps.Release(chest, view, player);
                if (!ZInput.GetKey(KeyCode.LeftShift, true) && !ZInput.GetKey(KeyCode.RightShift, true)) Disarm();
                return true;
            }
            if (mark >= 0 && Briledex.Players.Hunting.Traps.IsTrap(view))
            {
                player.Message(MessageHud.MessageType.Center, "Капкан полкой не станет. Сначала сними капкан в «Капканах»");
                if (!ZInput.GetKey(KeyCode.LeftShift, true) && !ZInput.GetKey(KeyCode.RightShift, true)) Disarm();
                return true;
            }
            // Ownership is claimed before the ZDO is written.
            view.ClaimOwnership();
            ZDO zdo = view.GetZDO();
            // Writing all three keys makes marks exclusive: a shelf clears private, private stores
            // 0 as the shelf, and Unmarked also clears hold.
            zdo.Set("briledex_private", mark == Private);
            if (mark == Unmarked) zdo.Set("briledex_hold", false);
            zdo.Set("briledex_sort", mark >= 0 ? Shelves.ToStored(mark) : 0);
            player.Message(MessageHud.MessageType.Center, mark == Unmarked ? "Сундук без полки" : "Сундук — " + Say(mark));
            Plugin.Log.LogInfo("Sorting: a chest at " + chest.transform.position.ToString("F0")
                + (mark >= 0 ? " marked " + Shelves.Name(mark) : mark == Private ? " marked private" : " has its shelf taken off") + ".");
            // Asks the sort pass to re-evaluate now that a chest's shelf changed.
            SortPass.Recheck(true);
            // Holding either Shift keeps the mark armed so the next chests can be marked in a row.
            if (!ZInput.GetKey(KeyCode.LeftShift, true) && !ZInput.GetKey(KeyCode.RightShift, true)) Disarm();
            return true;
        }
        /// <summary>
        /// Hold only flips on chests that have a shelf; private and unmarked chests get an
        /// explanation and nothing is written.
        /// </summary>
        private static bool ApplyHold(Container chest, ZNetView view, Player player)
        {
            int shelf = Of(view);
            if (shelf < 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    shelf == Private ? "Личный сундук наполнение и так не трогает" : "Сначала дай сундуку полку: наполнение берёт только из сундуков с полками");
            }
            else
            {
                view.ClaimOwnership();
                bool now = !IsHeld(view);
                view.GetZDO().Set("briledex_hold", now);
                player.Message(MessageHud.MessageType.Center, now ? "Сундук не для наполнения — полка прежняя" : "Сундук снова для наполнения");
                Plugin.Log.LogInfo("Sorting: a chest at " + chest.transform.position.ToString("F0")
                    + (now ? " is not for filling now." : " is for filling again."));
            }
            if (!ZInput.GetKey(KeyCode.LeftShift, true) && !ZInput.GetKey(KeyCode.RightShift, true)) Disarm();
            return true;
        }
        /// <summary>
        /// Toggles the supply or collect flag independently of any shelf; traps are refused.
        /// </summary>
        private static bool ApplyRole(Container chest, ZNetView view, Player player, bool supply)
        {
            if (Briledex.Players.Hunting.Traps.IsTrap(view))
            {
                player.Message(MessageHud.MessageType.Center, "Капкан не станет сундуком подачи или сбора. Сначала сними капкан в «Капканах»");
                if (!ZInput.GetKey(KeyCode.LeftShift, true) && !ZInput.GetKey(KeyCode.RightShift, true)) Disarm();
                return true;
            }
            string word = supply ? "briledex_supply" : "briledex_collect";
            view.ClaimOwnership();
            ZDO zdo = view.GetZDO();
            bool on = !zdo.GetBool(word, false);
            zdo.Set(word, on);
            player.Message(MessageHud.MessageType.Center,
                supply ? (on ? "Сундук подачи: станции в его зоне берут из него" : "Подача с сундука снята")
                       : (on ? "Сундук сбора: станции в его зоне сдают в него" : "Сбор с сундука снят"));
            Plugin.Log.LogInfo("Station chests: a chest at " + chest.transform.position.ToString("F0")
                + (on ? " is for " : " is no longer for ") + (supply ? "supply." : "collecting."));
            if (!ZInput.GetKey(KeyCode.LeftShift, true) && !ZInput.GetKey(KeyCode.RightShift, true)) Disarm();
            return true;
        }

        [HarmonyPatch(typeof(Container), "GetHoverText")]
        private static class ShelfInHover
        {
            /// <summary>
            /// Adds the mark lines only when the game produced hover text of its own.
            /// </summary>
            private static void Postfix(Container __instance, ref string __result)
            {
                string line = HoverLine(__instance);
                if (line != null && !string.IsNullOrEmpty(__result)) __result += "\n" + line;
            }
        }
        /// <summary>
        /// Assembles up to four lines: shelf with hold note, station role, trap state from Traps,
        /// and, while armed, what pressing E would do to this chest. Each action line reflects the
        /// chest's current state, such as offering to remove supply when it is already on.
        /// </summary>
        private static string HoverLine(Container chest)
        {
            ZNetView view = Building.Stock.ViewOf(chest);
            int mark = Of(view);
            bool held = mark >= 0 && IsHeld(view);
            string shelf = mark == Unmarked ? null : "Полка: " + Say(mark) + (held ? " · не для наполнения" : "");
            bool supply = IsSupply(view);
            bool collect = IsCollect(view);
            string role = supply && collect ? "Станциям: подача и сбор" : supply ? "Станциям: подача" : collect ? "Станциям: сбор" : null;
            string marked = shelf == null ? role : role == null ? shelf : shelf + "\n" + role;
            string trap = Briledex.Players.Hunting.Traps.HoverLine(view, chest);
            if (trap != null) marked = marked == null ? trap : marked + "\n" + trap;
            if (!Armed) return marked;
            string say = _armed == Unmarked ? "[E] снять полку"
                : _armed == Hold ? (held ? "[E] снова для наполнения" : "[E] не для наполнения")
                : _armed == Supply ? (supply ? "[E] снять подачу" : "[E] сделать сундуком подачи")
                : _armed == Collect ? (collect ? "[E] снять сбор" : "[E] сделать сундуком сбора")
                : _armed == Trap ? (trap != null ? "[E] снять капкан" : "[E] сделать капканом")
                : _armed == Release ? (trap == null ? "[E] — это не капкан" : (Briledex.Players.Hunting.Traps.HeldBy(view).IsNone() ? "[E] — капкан никого не держит" : "[E] отпустить зверя"))
                : "[E] сделать " + Say(_armed);
            return marked == null ? say : marked + "\n" + say;
        }

        /// <summary>
        /// Any opening of the inventory GUI disarms, including a chest opened normally because
        /// Apply declined it.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Show")]
        private static class LetGoOnOpening
        {
            private static void Postfix()
            {
                Disarm();
            }
        }
    }
}
