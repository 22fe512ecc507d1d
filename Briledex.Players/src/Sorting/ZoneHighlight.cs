/*
 * Keeps a ground line around each highlighted zone, keyed by zone id. Toggle creates or destroys a
 * holder object carrying a ZoneOutline and tells the player. Tick redraws each line at the local
 * player's height and collects the ids whose zone or holder is gone into a list. PutOutGone then
 * removes those ids, so Lits is never changed while it is being enumerated.
 */
using System.Collections.Generic;
using Briledex.Core.Sorting;
using Briledex.Core.Ui;
using UnityEngine;

namespace Briledex.Players.Sorting
{
    // Подсветка периметра зоны: линия по её краям, включается и выключается по зоне.
    internal static class ZoneHighlight
    {
        /// <summary>
        /// Pairs the holder object with its outline; destroying Root is how a highlight is removed.
        /// </summary>
        private sealed class Lit
        {
            internal GameObject Root;
            internal ZoneOutline Outline;
        }

        private static readonly Dictionary<int, Lit> Lits = new Dictionary<int, Lit>();
        /// <summary>
        /// Ids gathered during enumeration of Lits and cleared after they are removed.
        /// </summary>
        private static readonly List<int> Gone = new List<int>();

        internal static bool IsOn(SortZone zone)
        {
            return zone != null && Lits.ContainsKey(zone.Id);
        }

        // Нажатие на вкладке «Моя зона»: включает или выключает линию по её периметру.
        internal static void Toggle(SortZone zone)
        {
            if (zone == null) return;

            if (Lits.ContainsKey(zone.Id))
            {
                PutOut(zone.Id);
                Notice.Say("Подсветка зоны «" + ZoneBook.Title(zone) + "» убрана");
                MenuTabs.Refresh();
                return;
            }

            // If no outline can be made, nothing is stored and the tab is not refreshed.
            Lit lit = Light(zone.Id);
            if (lit == null)
            {
                Notice.Say("Зону нечем нарисовать: не нашёлся материал для линии");
                return;
            }

            Lits[zone.Id] = lit;
            Notice.Say("Зона «" + ZoneBook.Title(zone) + "» подсвечена:\nеё край — голубая линия по земле");
            MenuTabs.Refresh();
        }

        // Рисует края на высоте игрока. Пропала зона или её линия — подсветка гаснет.
        internal static void Tick()
        {
            if (Lits.Count == 0) return;

            if (!ZoneBook.Heard)
            {
                // Зон больше не слышно — гаснут все подсветки.
                foreach (int id in Lits.Keys) Gone.Add(id);
                PutOutGone();
                return;
            }

            Player player = Player.m_localPlayer;
            // Without a local player there is no height to draw at, so the lines stay as they are.
            if (player == null) return;

            foreach (KeyValuePair<int, Lit> kv in Lits)
            {
                SortZone zone = ZoneBook.Find(kv.Key);
                // A holder destroyed elsewhere also counts as gone, because Unity compares
                // destroyed objects equal to null.
                if (zone == null || kv.Value.Root == null)
                    Gone.Add(kv.Key);
                else
                    kv.Value.Outline.Draw(zone, player.transform.position.y);
            }

            PutOutGone();
        }

        private static Lit Light(int id)
        {
            // The id in the name tells the holders apart in the scene.
            GameObject root = new GameObject("Briledex zone highlight " + id);
            ZoneOutline outline = ZoneOutline.On(root.transform);
            if (outline != null)
                return new Lit { Root = root, Outline = outline };

            // The empty holder is destroyed so a failed attempt leaves nothing behind.
            Object.Destroy(root);
            return null;
        }

        private static void PutOut(int id)
        {
            Lit lit;
            if (!Lits.TryGetValue(id, out lit)) return;

            // The entry is removed even when its holder no longer exists.
            if (lit.Root != null) Object.Destroy(lit.Root);
            Lits.Remove(id);
        }

        private static void PutOutGone()
        {
            if (Gone.Count == 0) return;

            foreach (int id in Gone) PutOut(id);
            Gone.Clear();

            // Вкладка «Моя зона» могла остаться открытой: пометка подсветки снимается сразу.
            MenuTabs.Refresh();
        }
    }
}
