using UnityEngine;
using UnityEngine.UI;

namespace Briledex.Core.Ui
{
    // A label hung in the middle of the screen and taken down again.
    //
    // One of them is shared by every plugin: there is one screen, and a new
    // message replaces the last one rather than being left beside it.
    internal sealed class Notice : MonoBehaviour
    {
        // How long a few words stay up, the longest they stay, how much
        // longer each letter keeps them, and how long they take to fade.
        const float Holds = 2.5f;
        /// <summary>
        /// Example: 40 letters × 0.045 = 1.8 s, raised to 2.5, then the 0.8 s fade is added, for
        /// 3.3 s. Anything past 200 letters reaches the 9 s cap.
        /// </summary>
        const float HoldsLongest = 9f;
        const float HoldsALetter = 0.045f;
        const float Fades = 0.8f;

        // The width of the label, and the text's size; text that needs more
        // lines is set smaller (SizeFor).
        const float Width = 1100f;
        const int Size = 44;
        /// <summary>
        /// From 44 the size drops by 6 for each line past two, but never below 26.
        /// </summary>
        const int SmallestSize = 26, SizeStep = 6;

        // How many letters one line takes before the next one has to be
        // started.
        const int LettersALine = 46;

        // Shared, like the room the words are put into: two things ask over
        // each other, and what one of them said must not be left up for the
        // other.
        static Notice _live;
        Text _text, _shadow;
        float _left;

        public static void Say(string words)
        {
            if (Root.Canvas == null)
            {
                Plugin.Log.LogWarning("Nowhere to say it — no canvas: " + words);
                return;
            }
            // Made on first use and then reused, so later messages overwrite this one.
            if (_live == null) _live = Build();
            // Null is treated as an empty message.
            words = words ?? "";
            int size = SizeFor(words);
            _live._text.text = words;
            _live._shadow.text = words;
            // A baked font keeps its own size, so both passes are resized only for a dynamic one.
            if (_live._text.font != null && _live._text.font.dynamic)
            {
                _live._text.fontSize = size;
                _live._shadow.fontSize = size;
            }
            _live._left = Mathf.Clamp(words.Length * HoldsALetter, Holds, HoldsLongest) + Fades;
            // Shown again here because Update hides it when time runs out.
            _live.gameObject.SetActive(true);
            _live.Paint(1f);
        }

        // Set smaller the more lines the words take, counting a line too long
        // for the width as more than one.
        static int SizeFor(string words)
        {
            int lines = 0;
            foreach (string line in words.Split(new[] { '\n' }))
                lines += 1 + line.Length / LettersALine;
            // Example: 1 or 2 lines stay at 44, 3 lines give 38, and 5 lines give 26. From 6 lines
            // on the size stays at 26.
            return Mathf.Max(SmallestSize, Size - SizeStep * Mathf.Max(0, lines - 2));
        }

        static Notice Build()
        {
            GameObject go = new GameObject("notice", typeof(RectTransform));
            go.transform.SetParent(Root.Canvas, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(Width, 120f);
            Notice n = go.AddComponent<Notice>();
            // A shadow pass behind the text, so it reads over whatever the
            // picture happens to be; alignment is the label's, so the two
            // overlay exactly whatever the text does.
            n._shadow = Whole(Widgets.Label(go.transform, "shadow", "", Size, TextAnchor.MiddleCenter));
            // Shifted 3 right and 3 down from the text.
            Stretch(n._shadow.rectTransform, new Vector2(3f, -3f));
            n._shadow.color = new Color(0f, 0f, 0f, 0.85f);
            n._text = Whole(Widgets.Label(go.transform, "text", "", Size, TextAnchor.MiddleCenter));
            Stretch(n._text.rectTransform, Vector2.zero);
            return n;
        }

        // A line too long for the width wraps onto as many lines as it needs,
        // centred, and the height grows to hold them.
        static Text Whole(Text label)
        {
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }

        static void Stretch(RectTransform rect, Vector2 shift)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = shift;
            rect.offsetMax = shift;
        }

        void Update()
        {
            if (_left <= 0f) return;
            // Unscaled time, so the notice still fades and comes down while the game's time scale
            // is zero.
            _left -= Time.unscaledDeltaTime;
            if (_left <= 0f) { gameObject.SetActive(false); return; }
            // Full alpha until the last 0.8 s, then a straight fall to zero.
            Paint(_left >= Fades ? 1f : _left / Fades);
        }

        // The shadow's own alpha is part of it, so the fade walks both
        // passes together.
        void Paint(float alpha)
        {
            Color t = _text.color; _text.color = new Color(t.r, t.g, t.b, alpha);
            // 0.85 is the shadow's full alpha from Build, scaled down with the text's.
            Color s = _shadow.color; _shadow.color = new Color(s.r, s.g, s.b, 0.85f * alpha);
        }
    }
}
