/*
 * Gathers the pieces within a radius of the local player through Copier.Take and sends them one of
 * three ways. They can go into the hand, optionally paid in runes; out as aligned blueprint text
 * for the caller; or into the saved builds after a save charge is paid. The radius comes from
 * typed text, capped at 64 m for an admin and at the server's copy limit for others. The hand and
 * save paths first check that a local player exists and that no earlier build is still running,
 * and they report an empty grab with a notice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using UnityEngine;

using Briledex.Core;
using Briledex.Core.Builds;
using static Briledex.Core.Builds.Copies;
using Briledex.Core.Net;
using Briledex.Core.Ui;

// Copy the pieces around a player into the hand, or save them as a build.
namespace Briledex.Players.Building
{
    internal static class Commands
    {
        /// <summary>
        /// No separator here, since RadiusOf reads only whole unsigned numbers.
        /// </summary>
        internal const string Digits = "0123456789";
        private const float DefaultRadius = 10f, MaxRadius = 64f;

        internal static MenuTabs.Entry Radius, Category;

        internal static string About()
        {
            string whose = Access.IsAdmin ? "чьи угодно детали до " + MaxRadius + " м" : "только свои детали, не дальше " + Metres(Limits.Copy.Value);
            return "Копировать — детали вокруг тебя сразу в руки. Скопировать — в «Мои постройки», под именем и в категорию.\n"
                + "Берётся " + whose + " от ног. Сундуки — с полками и ролями, без того, что в них лежит.";
        }

        // Copies the pieces around the player straight into the hand.
        internal static void CopyAndHold(string typed)
        {
            CopyInHand(typed, false);
        }

        // The same grab, paid in runes, with the radius typed in the box.
        internal static void CopyForRunes()
        {
            CopyInHand(Radius != null ? Radius.Text : null, true);
        }

        private static void CopyInHand(string typed, bool forRunes)
        {
            Player player;
            // Stops silently without a local player, or with a notice while an earlier build is
            // still running.
            if (!Ready(out player)) return;

            float radius = RadiusOf(typed);
            int unknown;
            // Pieces with no prefab come back only as a count in unknown; they go to the log, not
            // to the player.
            List<Part> copied = Copier.Take(player, radius, Access.IsAdmin, out unknown);
            if (copied.Count == 0)
            {
                Notice.Say(Nothing(radius));
                return;
            }

            if (unknown > 0) Plugin.Log.LogWarning("Copy: " + unknown + " pieces have no prefab to build from and were left out.");
            Plugin.Log.LogInfo("Copied " + copied.Count + " pieces within " + Metres(radius) + ".");

            // Checked before the pieces are held, so a player short on runes is not left holding a copy he cannot pay for.
            string refusal = forRunes ? Builder.RunesRefusal(copied, true, "копия", null) : null;
            if (refusal != null)
            {
                Notice.Say(refusal);
                return;
            }

            Builder.Hold(copied, "копия", 0f, 0f, null, true, null, null, false, forRunes);

            string warning = Builder.HandSays(copied.Count, forRunes, null, -1);
            // An empty warning adds no line, and Held adds a note only where the typed radius was
            // cut down.
            Notice.Say("Копия: " + Words.Pieces(copied.Count) + Shelved(copied) + Held(typed, radius) + (warning.Length > 0 ? "\n" + warning : "") + "\nЛКМ — поставить, Esc — отмена, P — закрепить" + Builder.HeightSaid());
        }

        // The copy as blueprint text, aligned, instead of left in the hand.
        internal static Copy TextAround(string typed, string name, string category, string author)
        {
            // Unlike the hand and save paths this skips Ready, so it runs even while a build is
            // going. It returns null with no player or an empty grab.
            Player player = Player.m_localPlayer;
            if (player == null) return null;

            float radius = RadiusOf(typed);
            int unknown;
            List<Part> copied = Copier.Take(player, radius, Access.IsAdmin, out unknown);
            if (copied.Count == 0) return null;
            if (unknown > 0) Plugin.Log.LogWarning("Copy for «" + name + "»: " + unknown + " pieces have no prefab to build from and were left out.");

            string why;
            List<Part> aligned = Blueprint.Align(copied, out why);
            Plugin.Log.LogInfo("Copied " + copied.Count + " pieces within " + Metres(radius) + " for «" + name + "»: " + why + ".");
            // Pieces and Marked count the grab as taken; only Text is written from the aligned
            // list.
            return new Copy { Text = Blueprint.Write(aligned, name, category, author), Pieces = copied.Count, Marked = Copier.Marked(copied), Radius = radius };
        }

        // The grab saved into «Мои постройки» under a name and category, paid for as a save.
        internal static void CopyAndSave(string name)
        {
            int unknown;
            Player player;
            if (!Ready(out player)) return;
            // The radius is read from the box here, not passed in as it is for CopyAndHold.
            float radius = RadiusOf(Radius != null ? Radius.Text : null);
            // Pieces are taken before payment, so the save holds what stood around the player when
            // the button was pressed.
            List<Part> parts = Copier.Take(player, radius, Access.IsAdmin, out unknown);
            if (parts.Count == 0)
            {
                Notice.Say(Nothing(radius));
                return;
            }

            string category = Templates.KnownCategory(Category != null ? Category.Text : null);
            string typed = Radius != null ? Radius.Text : null;

            // A blank name gives a fallback label, which is used for both the charge and any
            // refund; Templates.Save still gets the raw name.
            string label = string.IsNullOrWhiteSpace(name) ? "сохранение постройки" : name.Trim();
            // Save runs as the callback with the charge's receipt, which it needs in order to
            // refund on failure.
            Charges.Pay(new Charge(label).Add(Limits.PriceSave, 1), receipt => Save(parts, name, category, unknown, radius, typed, label, receipt), null, false);
        }

        // Writes the grab to «Мои постройки»; the charge is refunded where it cannot be written.
        private static void Save(List<Part> parts, string name, string category, int unknown, float radius, string typed, string label, int receipt)
        {
            Player player = Player.m_localPlayer;
            // The player may be gone by the time the charge completes; the receipt is then
            // refunded.
            if (player == null)
            {
                Charges.Refund(receipt, label);
                return;
            }

            try
            {
                string why;
                string path = Templates.Save(parts, name, category, player.GetPlayerName(), out why);
                // Find may return null, so the notice falls back to the file name without its
                // extension.
                BuildFiles.Heading saved = Templates.Find(path);
                if (unknown > 0) Plugin.Log.LogWarning("Save: " + unknown + " pieces have no prefab to build from and were left out.");

                Plugin.Log.LogInfo("Saved " + parts.Count + " pieces within " + Metres(radius) + " to " + path + " in «" + category + "»: " + why + ".");
                Notice.Say("Сохранено «" + (saved != null ? saved.Name : Path.GetFileNameWithoutExtension(path)) + "» в «" + category + "»: " + Words.Pieces(parts.Count) + Shelved(parts) + Held(typed, radius) + "\nОна в «Моих постройках»");
                MenuTabs.Refresh();
            }
            catch (Exception e)
            {
                // Any failure to write is logged with its message, and the receipt is refunded.
                Plugin.Log.LogError("Could not save the build: " + e.Message);
                Notice.Say("Не удалось сохранить — подробности в логе");
                Charges.Refund(receipt, label);
            }
        }

        internal static void Undo()
        {
            Builder.Undo();
        }

        private static bool Ready(out Player player)
        {
            player = Player.m_localPlayer;
            if (player == null) return false;
            if (Builder.Running)
            {
                Notice.Say("Подожди: ещё строится прошлая постройка");
                return false;
            }
            return true;
        }

        private static float RadiusOf(string typed)
        {
            float max = Access.IsAdmin ? MaxRadius : Limits.Copy.Value;
            // With a copy limit of 20: "15" gives 15 and "50" gives 20. Empty text, "0", "-5" or
            // "2.5" fail the unsigned whole-number parse or the floor of 1, and give the default
            // 10, cut to the limit where that is smaller.
            int asked; if (!int.TryParse((typed ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out asked) || asked < 1) return Mathf.Min(DefaultRadius, max);
            return Mathf.Min(asked, max);
        }

        // Only where the typed radius was cut down to the allowed one.
        private static string Held(string typed, float radius)
        {
            // Repeats the parse in RadiusOf: 30 typed under a 20 m cap adds the note, while
            // unreadable text or a value within the cap adds nothing.
            int asked; if (!int.TryParse((typed ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out asked) || asked <= radius) return "";
            return "\nигрокам — не дальше " + Metres(radius);
        }

        // Only where the grab took chests with shelves: the placed ones get the same.
        private static string Shelved(IList<Part> parts)
        {
            int had = Copier.Marked(parts);
            // With no marked chests in the grab, no line is added to the notice.
            if (had <= 0) return "";
            return "\nсундуков с полками: " + had + " — поставленные получат те же";
        }

        private static string Nothing(float radius)
        {
            return Access.IsAdmin ? "В радиусе " + Metres(radius) + " построек нет" : "В радиусе " + Metres(radius) + " нет твоих построек";
        }

        private static string Metres(float radius)
        {
            // Rounded to whole metres for display only.
            return Mathf.RoundToInt(radius) + " м";
        }
    }
}
