/*
 * Shows floating text labels over marked chests near the local player, but only inside the sort
 * zone the player stands in. Tick runs a scan at most every LookEvery seconds and only when
 * FrameTurn grants a turn. Look collects nearby pieces, keeps the chests inside the zone and
 * within Reach that carry a mark other than Unmarked, and sorts them nearest first. Show then
 * fills a reusable pool of TextMesh labels from the front, and Hide deactivates the rest. _shown,
 * set only by Hide, tells Face and Caption how many pool entries are live. Face must be called
 * separately to turn those labels toward the camera.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Briledex.Core.Ui;

namespace Briledex.Players.Sorting
{
    internal static class ChestLabels
    {
        /// <summary>
        /// Label colours, chosen in Show: PrivateInk for private chests, HeldInk for held shelf
        /// chests and ShelfInk for other shelf chests.
        /// </summary>
        private static readonly Color ShelfInk = new Color(1.0f, 0.85f, 0.45f);
        private static readonly Color PrivateInk = new Color(0.65f, 0.8f, 1.0f);
        private static readonly Color HeldInk = new Color(0.6f, 0.95f, 0.65f);
        /// <summary>
        /// Seconds between scans in Tick.
        /// </summary>
        private const float LookEvery = 0.5f;
        /// <summary>
        /// Distance limit from the player to a chest's own position; the piece query uses a radius
        /// 10% larger, 44, and each chest is then rechecked against 40.
        /// </summary>
        private const float Reach = 40.0f;
        /// <summary>
        /// Cap on labels per scan; only the nearest 96 marked chests get one.
        /// </summary>
        private const int Most = 96;
        /// <summary>
        /// Height at which the label sits above the chest's position.
        /// </summary>
        private const float Lift = 0.3f;
        private const int FontSize = 48;
        /// <summary>
        /// WorldHeight divided by the font size gives the label scale: for a dynamic font, 1.44 /
        /// 48 = 0.03 per unit.
        /// </summary>
        private const float WorldHeight = 1.44f;
        private static bool _on = true;
        /// <summary>
        /// Count of active labels, all at the front of Pool; written only by Hide.
        /// </summary>
        private static int _shown;
        /// <summary>
        /// Marked chests found in the last scan that got no label, either past the cap or because
        /// no mesh could be made.
        /// </summary>
        private static int _missed;
        private static float _lookedAt;
        private static bool _toldNoFont;
        /// <summary>
        /// The last logged counts start at -1 so that the first scan always logs.
        /// </summary>
        private static int _toldShown = -1;
        private static int _toldMissed = -1;
        /// <summary>
        /// Caches the text and colour last written to the mesh, so unchanged values are not
        /// reassigned; Ink starts clear so the first Show always sets a colour.
        /// </summary>
        private sealed class Label
        {
            internal TextMesh Mesh;
            internal string Said;
            internal Color Ink = Color.clear;
        }
        /// <summary>
        /// One candidate chest per scan, with its distance, mark and hold flag.
        /// </summary>
        private struct Seen
        {
            internal Container Chest;
            internal float Far;
            internal int Mark;
            internal bool Held;
        }
        /// <summary>
        /// Orders candidates by ascending distance so the cap in Look keeps the nearest ones.
        /// </summary>
        private sealed class ByFar : IComparer<Seen>
        {
            public int Compare(Seen a, Seen b)
            {
                return a.Far.CompareTo(b.Far);
            }
        }
        private static readonly ByFar Nearest = new ByFar();
        private static readonly List<Label> Pool = new List<Label>();
        private static readonly List<Seen> Found = new List<Seen>();
        /// <summary>
        /// Reused between scans; Clear keeps the capacity, so the list is not rebuilt each time.
        /// </summary>
        private static readonly List<Piece> Pieces = new List<Piece>(1024);
        /// <summary>
        /// Menu caption; with 5 labels shown and 2 missed, the count reads 5 of 7.
        /// </summary>
        internal static string Caption()
        {
            if (!_on) return "Подписи: выкл";
            if (_missed > 0) return "Подписи: вкл (" + _shown + " из " + (_shown + _missed) + ")";
            if (_shown <= 0) return "Подписи: вкл";
            return "Подписи: вкл (" + _shown + ")";
        }
        /// <summary>
        /// Turning off hides every label at once through Hide(0); turning on shows nothing until
        /// the next scan.
        /// </summary>
        internal static void Toggle()
        {
            _on = !_on;
            if (!_on) Hide(0);
            Notice.Say(_on ? "Подписи над сундуками с полками — видны" : "Подписи над сундуками — спрятаны");
            MenuTabs.Refresh();
        }
        internal static void Tick()
        {
            // _lookedAt moves only when a scan actually runs, so a refused frame turn is retried
            // on the next call.
            if (Time.time - _lookedAt < LookEvery || !FrameTurn.Take()) return;
            _lookedAt = Time.time;
            long began = FrameTurn.Started();
            Look();
            FrameTurn.Done("the chest labels", began);
        }
        /// <summary>
        /// Copies the camera's rotation onto each live label so the text faces the view plane; only
        /// the first _shown pool entries are touched.
        /// </summary>
        internal static void Face()
        {
            if (_shown == 0) return;
            GameCamera camera = GameCamera.instance;
            if (camera == null) return;
            Quaternion aim = camera.transform.rotation;
            for (int i = 0; i < _shown; i++)
            {
                TextMesh m = Pool[i].Mesh;
                if (m != null) m.transform.rotation = aim;
            }
        }
        private static void Look()
        {
            Player player = Player.m_localPlayer;
            // zone is null when labels are off, there is no local player or ZoneBook.Near finds
            // none; every label is then hidden and the miss count cleared.
            Core.Sorting.SortZone zone = _on && player != null ? ZoneBook.Near(player.transform.position) : null;
            if (zone == null)
            {
                Hide(0);
                _missed = 0;
                return;
            }
            Vector3 at = player.transform.position;
            Pieces.Clear();
            Piece.GetAllPiecesInRadius(at, Reach * 1.1f, Pieces);
            Found.Clear();
            foreach (Piece piece in Pieces)
            {
                Container chest = ChestParts.Of(piece);
                if (chest == null) continue;
                Vector3 spot = chest.transform.position;
                // The zone test uses only the horizontal x and z coordinates.
                if (!zone.Inside(spot.x, spot.z)) continue;
                float far = Vector3.Distance(spot, at);
                if (far > Reach) continue;
                ZNetView view = Building.Stock.ViewOf(chest);
                int mark = ChestMarks.Of(view);
                // Private chests and chests with a shelf both pass; only Unmarked is skipped.
                if (mark == ChestMarks.Unmarked) continue;
                Found.Add(new Seen{ Chest = chest, Far = far, Mark = mark,
                    Held = mark >= 0 && ChestMarks.IsHeld(view) });
            }
            Found.Sort(Nearest);
            int want = Mathf.Min(Found.Count, Most);
            int shown = 0;
            // shown counts only successes, so live labels stay packed at the front: if Show fails
            // at slot 0, the next chest tries slot 0 again.
            for (int i = 0; i < want; i++)
            {
                if (Show(shown, Found[i])) shown++;
            }
            Hide(shown);
            // Covers both cap and failure losses; for example, 100 found and 96 shown leaves 4
            // missed.
            _missed = Found.Count - shown;
            // Logs only when the counts change, so repeated identical scans stay quiet.
            if (shown == _toldShown && _missed == _toldMissed) return;
            _toldShown = shown;
            _toldMissed = _missed;
            Plugin.Log.LogInfo("Chest labels: " + shown + " over marked chests"
                + (shown > 0 ? ", first at " + Pool[0].Mesh.transform.position.ToString("0.#") : "")
                + (_missed > 0 ? ", " + _missed + " marked chests left without one" : "") + ".");
        }
        /// <summary>
        /// Grows the pool up to index at and recreates a mesh whose object is gone; returns false
        /// only when NewMesh can't build one for lack of a font.
        /// </summary>
        private static bool Show(int at, Seen seen)
        {
            while (Pool.Count <= at) Pool.Add(new Label());
            Label label = Pool[at];
            if (label.Mesh == null)
            {
                label.Mesh = NewMesh();
                label.Said = null;
                label.Ink = Color.clear;
            }
            if (label.Mesh == null) return false;
            label.Mesh.transform.position = seen.Chest.transform.position + Vector3.up * Lift;
            string text = Words(seen);
            // Skips reassigning identical text so the mesh is not rebuilt on every scan.
            if (text != label.Said)
            {
                label.Mesh.text = text;
                label.Said = text;
            }
            Color ink = seen.Mark == ChestMarks.Private ? PrivateInk : (seen.Held ? HeldInk : ShelfInk);
            if (label.Ink != ink)
            {
                label.Mesh.color = ink;
                label.Ink = ink;
            }
            if (!label.Mesh.gameObject.activeSelf) label.Mesh.gameObject.SetActive(true);
            return true;
        }
        private static void Hide(int from)
        {
            for (int i = from; i < Pool.Count; i++)
            {
                TextMesh m = Pool[i].Mesh;
                if (m != null && m.gameObject.activeSelf) m.gameObject.SetActive(false);
            }
            _shown = from;
        }
        /// <summary>
        /// First line is the shelf name, or the private word; second line is total units, then used
        /// and total slots. Stacks of 20, 50 and 5 in a 5x4 inventory give 75 · 3/20. With a
        /// zero-slot inventory only the units are shown, and with no inventory only the name.
        /// </summary>
        private static string Words(Seen seen)
        {
            string name = seen.Mark == ChestMarks.Private ? "личный" : Core.Sorting.Shelves.Name(seen.Mark);
            Inventory inventory = seen.Chest.GetInventory();
            if (inventory == null) return name;
            int units = 0;
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null) continue;
                units += item.m_stack;
            }
            int holds = inventory.GetWidth() * inventory.GetHeight();
            return name + "\n" + (holds > 0 ? units + " · " + items.Count + "/" + holds : units.ToString());
        }
        /// <summary>
        /// Returns null, with a warning logged once, when Theme has no font. Otherwise the object
        /// starts inactive so it stays hidden until Show activates it. A non-dynamic font's own
        /// size sets the scale, clamped to at least 1 to avoid dividing by zero.
        /// </summary>
        private static TextMesh NewMesh()
        {
            Font font = Theme.Font;
            if (font == null)
            {
                if (!_toldNoFont) Plugin.Log.LogWarning("Chest labels: no font to write with.");
                _toldNoFont = true;
                return null;
            }
            GameObject go = new GameObject("Briledex chest label");
            TextMesh mesh = go.AddComponent<TextMesh>();
            mesh.font = font;
            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = font.material;
            if (font.dynamic) mesh.fontSize = FontSize;
            mesh.anchor = TextAnchor.LowerCenter;
            mesh.alignment = TextAlignment.Center;
            mesh.richText = false;
            go.transform.localScale = Vector3.one * (WorldHeight / (font.dynamic ? FontSize : Mathf.Max(font.fontSize, 1)));
            go.SetActive(false);
            return mesh;
        }
    }
}
