using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Briledex.Core.Ui
{
    /// <summary>
    /// Words in the bottom left corner, under the hotkey bar. Every saying is asked a few times a
    /// second; an empty answer is silence, and with nothing to say the corner is hidden.
    /// </summary>
    internal static class Corner
    {
        /// <summary>Checked often enough, not every frame.</summary>
        private const float Every = 0.25f;
        /// <summary>
        /// Font size of the corner's words, in canvas units.
        /// </summary>
        private const int Size = 20;
        private const float Width = 520f;
        /// <summary>Between the bottom of the hotkey bar and the words, in canvas units.</summary>
        private const float Gap = 10f;
        /// <summary>How far below the bar the game's own message may end and still be stepped under.</summary>
        private const float FurthestBelow = 170f;
        /// <summary>The game's own colour for its headings (Color32(255, 199, 89)).</summary>
        private const string HeadInk = "#FFC759";

        /// <summary>
        /// Asked in the order they were added; that order is the order of the lines on screen.
        /// </summary>
        private static readonly List<Func<string>> Sayers = new List<Func<string>>();
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Kinds of failure already logged, by type and message, so a saying failing every check is
        /// logged once.
        /// </summary>
        private static readonly HashSet<string> Troubles = new HashSet<string>();
        private static GameObject _root;
        private static Text _text;
        private static HotkeyBar _bar;
        private static string _shown;
        private static float _at;
        /// <summary>
        /// The placement is logged once only, on the first check that gets that far.
        /// </summary>
        private static bool _told;
        private static bool _toldNoBar;

        /// <summary>Adds a line of words: each is asked every time the corner is checked, and an empty answer is silence rather than an empty line.</summary>
        internal static void Add(Func<string> says)
        {
            Sayers.Add(says);
        }

        /// <summary>Words in the game's own heading colour.</summary>
        internal static string Head(string words)
        {
            return "<color=" + HeadInk + ">" + Plain(words) + "</color>";
        }

        /// <summary>Words with no markup of their own: a &lt; or &gt; in them becomes ‹ or ›, so rich text does not take them for a tag.</summary>
        internal static string Plain(string words)
        {
            return (words ?? "").Replace('<', '‹').Replace('>', '›');
        }

        private static void Tick()
        {
            // Unscaled time, so a paused or slowed game still checks four times a second.
            if (Time.unscaledTime < _at) return;
            _at = Time.unscaledTime + Every;
            // Sayers are not even asked while the corner is covered.
            string words = Covered() ? null : Gather();
            if (string.IsNullOrEmpty(words))
            {
                // An empty or covered corner only hides; the built object is kept for later.
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }
            // Built lazily on the first words; if the canvas is gone, this check shows nothing and
            // the next one tries again.
            if (_root == null && !Build()) return;
            // The text is set only when it changed, so the layout is not rebuilt four times a
            // second.
            if (words != _shown)
            {
                _shown = words;
                _text.text = words;
            }
            // Placed on every check, since the hotkey bar and the game's message can move or
            // resize.
            bool seen = Place();
            if (_root.activeSelf != seen) _root.SetActive(seen);
        }

        /// <summary>No player, no interface, or a window of the game over the corner.</summary>
        private static bool Covered()
        {
            return Player.m_localPlayer == null || Root.Canvas == null || Hud.instance == null || !Hud.instance.IsVisible()
                || InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || StoreGui.IsVisible();
        }

        /// <summary>All the sayings that have something to say, a blank line between them; a saying that fails is logged once per kind of failure.</summary>
        private static string Gather()
        {
            string all = null;
            foreach (Func<string> sayer in Sayers)
            {
                string said;
                try
                {
                    said = sayer();
                }
                catch (Exception e)
                {
                    // Same type and message count as the same failure; a new message is logged
                    // again.
                    if (Troubles.Add(e.GetType().Name + ": " + e.Message))
                        Plugin.Log.LogError("A line of the corner could not be said: " + e);
                    continue;
                }
                if (!string.IsNullOrEmpty(said)) all = all == null ? said : all + "\n\n" + said;
            }
            return all;
        }

        private static bool Build()
        {
            if (Root.Canvas == null) return false;
            _root = new GameObject("corner", typeof(RectTransform));
            _root.transform.SetParent(Root.Canvas, false);
            var frame = (RectTransform)_root.transform;
            frame.anchorMin = Vector2.zero;
            frame.anchorMax = Vector2.zero;
            // The pivot is the top left, so the position set in Place is where the first line
            // starts, and words grow downward.
            frame.pivot = new Vector2(0f, 1f);
            frame.sizeDelta = new Vector2(Width, 40f);

            _text = Widgets.Label(_root.transform, "words", "", Size, TextAnchor.UpperLeft);
            _text.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Height overflows instead of clipping, so any number of lines shows under the 40-unit
            // frame.
            _text.verticalOverflow = VerticalWrapMode.Overflow;
            _text.supportRichText = true;
            RectTransform area = _text.rectTransform;
            area.anchorMin = Vector2.zero;
            area.anchorMax = Vector2.one;
            area.offsetMin = Vector2.zero;
            area.offsetMax = Vector2.zero;

            Outline outline = _text.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            // Cleared so the next check writes its words into the new text even if they equal the
            // old ones.
            _shown = null;
            return true;
        }

        /// <summary>
        /// Puts the words under the left edge of the hotkey bar and its slots, and above the game's
        /// own message there when that reaches down to them. False when it would be off the screen.
        /// </summary>
        private static bool Place()
        {
            // Looked up once and kept; searching includes inactive children.
            if (_bar == null) _bar = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
            if (_bar == null)
            {
                if (!_toldNoBar) Plugin.Log.LogWarning("Corner: no hotkey bar in the game's interface — its words are not shown.");
                _toldNoBar = true;
                return false;
            }

            float left = float.MaxValue, bottom = float.MaxValue;
            Reach(_bar.transform as RectTransform, ref left, ref bottom);
            foreach (Transform slot in _bar.transform)
                Reach(slot as RectTransform, ref left, ref bottom);
            // Neither the bar nor any slot is a RectTransform, so there is nowhere to put the
            // words.
            if (left == float.MaxValue) return false;

            // Gaps are in canvas units and turned into screen units with the canvas scale: a gap
            // of 10 at scale 1.5 is 15 pixels.
            float scale = _root.transform.lossyScale.y;
            float top = bottom - Gap * scale;
            float message = float.MaxValue;
            TMP_Text said = MessageHud.instance != null ? MessageHud.instance.m_messageText : null;
            if (said != null)
            {
                said.rectTransform.GetWorldCorners(Corners);
                foreach (Vector3 corner in Corners)
                    message = Mathf.Min(message, corner.y);
                // The message is stepped under only when its bottom lies below the planned top and
                // within 170 units of the bar's bottom; 4 units are kept clear.
                if (message < top && message > bottom - FurthestBelow * scale) top = message - 4f * scale;
            }

            _root.transform.position = new Vector3(left, top, 0f);
            // The top must be inside the screen's height and the left edge inside its width, or
            // the corner is hidden.
            bool seen = left >= 0f && left < Screen.width && top > 0f && top <= Screen.height;
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogInfo("Corner: words under the hotkey bar at (" + Px(left) + ", " + Px(top) + ") of a screen "
                    + Screen.width + "x" + Screen.height + " — the bar's left edge " + Px(left) + " and its bottom " + Px(bottom)
                    + " with " + _bar.transform.childCount + " slots, the game's own words there down to "
                    + (message == float.MaxValue ? "nothing found" : Px(message)) + ", our canvas scaled "
                    + scale.ToString("0.###", CultureInfo.InvariantCulture) + (seen ? "." : " — off the screen, not shown."));
            }
            return seen;
        }

        private static void Reach(RectTransform rect, ref float left, ref float bottom)
        {
            if (rect == null) return;
            // World corners of a screen-space canvas are in pixels, so these sums are screen
            // positions.
            rect.GetWorldCorners(Corners);
            foreach (Vector3 corner in Corners)
            {
                left = Mathf.Min(left, corner.x);
                bottom = Mathf.Min(bottom, corner.y);
            }
        }

        private static string Px(float value)
        {
            return value.ToString("0", CultureInfo.InvariantCulture);
        }

        internal sealed class Driver : MonoBehaviour
        {
            private void Update() { Tick(); }
        }
    }
}
