using System;
using UnityEngine;
using UnityEngine.UI;

namespace Briledex.Core.Ui
{
    internal static class Widgets
    {
        // Raised by Announce with the caption of a button pressed on someone
        // else's behalf. Nothing raises it on its own.
        public static event Action<string> Pressed;

        public static void Announce(string caption)
        {
            // Copied first, so a handler removed between the check and the call cannot leave it
            // null.
            Action<string> heard = Pressed;
            if (heard != null) heard(caption);
        }

        public static Text Label(Transform parent, string name, string text, int size, TextAnchor anchor)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            go.transform.SetParent(parent, false);
            Text t = go.GetComponent<Text>();
            t.font = Theme.Font;
            t.text = text;
            t.color = Theme.Ink;
            t.alignment = anchor;
            // Labels take no clicks, so a press reaches whatever is beneath them.
            t.raycastTarget = false;
            // A baked font's sizes are fixed at the editor's render size, so we
            // only set this where it is a runtime atlas.
            if (t.font != null && t.font.dynamic) t.fontSize = size;
            return t;
        }

        // Fixes both the width and the height.
        public static void Size(GameObject go, float width, float height)
        {
            // Reuses an existing LayoutElement, so calling again overwrites sizes set earlier.
            LayoutElement layout = go.GetComponent<LayoutElement>()
                ?? go.AddComponent<LayoutElement>();
            layout.preferredWidth = width;
            layout.preferredHeight = height;
            layout.minWidth = width;
            layout.minHeight = height;
        }

        // Fixes the height and leaves the width to the layout.
        public static void Height(GameObject go, float height)
        {
            LayoutElement layout = go.GetComponent<LayoutElement>()
                ?? go.AddComponent<LayoutElement>();
            // -1 leaves a LayoutElement value unset, so the layout decides the width.
            layout.preferredWidth = -1;
            layout.minWidth = -1;
            layout.preferredHeight = height;
            layout.minHeight = height;
        }

        // Fixes the width and leaves the height to the layout.
        public static void Width(GameObject go, float width)
        {
            LayoutElement layout = go.GetComponent<LayoutElement>()
                ?? go.AddComponent<LayoutElement>();

            layout.preferredWidth = width;
            layout.minWidth = width;
            layout.preferredHeight = -1;
            layout.minHeight = -1;
        }
    }
}
