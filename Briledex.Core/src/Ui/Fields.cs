using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Briledex.Core.Ui
{
/// <summary>
/// The fields of a page that can be typed into, dressed in the game's own look.
    /// </summary>
    /// <remarks>
    /// <see cref="Typing"/> tells whether one of them has the focus, so that a key typed into a
    /// field can be left to it.
    /// </remarks>
    internal static class Fields
    {
        private static readonly List<TMP_InputField> Live = new List<TMP_InputField>();
        private static int _askedFrame = -1;
        private static bool _typing;
        private static bool _told;
        /// <summary>The field's words a little smaller than the label of the game's button.</summary>
        private const float TextScale = 0.8f;

        /// <summary>Whether some field is being typed into — worked out once a frame, however often it is asked.</summary>
        internal static bool Typing
        {
            get
            {
                // The first ask in a frame walks the list; every other ask that frame returns the
                // same answer.
                if (_askedFrame == Time.frameCount) return _typing;
                _askedFrame = Time.frameCount;
                _typing = false;
                for (int i = Live.Count - 1; i >= 0; i--)
                {
                    TMP_InputField field = Live[i];
                    // Destroyed fields compare equal to null in Unity and are dropped here;
                    // walking backwards keeps the removal safe.
                    if (field == null) Live.RemoveAt(i);
                    else if (field.isFocused) _typing = true;
                }
                return _typing;
            }
        }

        /// <summary>What a page's fields are made of, taken from one of the game's own buttons.</summary>
        internal static Look LookOf(InventoryGui gui, Transform details)
        {
            var look = new Look();
            // Every page's fields copy the label of the game's craft button; if there is none, the
            // Look defaults stay.
            TMP_Text label = gui.m_craftButton.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                look.Font = label.font;
                look.Material = label.fontSharedMaterial;
                look.Size = label.fontSize;
                look.Ink = label.color;
            }
            look.Backing = BackingOf(details);
            // The look is logged once, the first time it is taken.
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogInfo("Fields wear " + (look.Font != null ? look.Font.name : "TextMeshPro's default font")
                    + " at " + look.Size + " on " + (look.Backing != null ? look.Backing.name : "a plain dark box") + ".");
            }
            return look;
        }

        /// <summary>
        /// The first sprite with "background" in its name under the description pane, else the
        /// pane's own; with none, the field is a plain dark box.
        /// </summary>
        private static Sprite BackingOf(Transform details)
        {
            if (details == null) return null;
            foreach (Image image in details.GetComponentsInChildren<Image>(true))
                if (image.sprite != null && image.sprite.name.Contains("background")) return image.sprite;
            Image panel = details.GetComponent<Image>();
            return panel != null ? panel.sprite : null;
        }

        /// <summary>
        /// One typed field of a page, in the game's font and colours, holding the entry's text;
        /// Enter applies it.
        /// </summary>
        internal static TMP_InputField Make(Transform parent, MenuTabs.Entry entry, Look look)
        {
            GameObject input = TMP_DefaultControls.CreateInputField(new TMP_DefaultControls.Resources { inputField = look.Backing });
            input.name = "Briledex " + (entry.Caption ?? entry.Hint) + " field";
            input.transform.SetParent(parent, false);
            // A sprite is shown in its own colours; with none, the box is black at half opacity.
            input.GetComponent<Image>().color = look.Backing != null ? Color.white : new Color(0, 0, 0, 0.5f);

            var field = input.GetComponent<TMP_InputField>();
            if (look.Font != null) field.fontAsset = look.Font;
            field.pointSize = look.Size * TextScale;
            foreach (TMP_Text text in input.GetComponentsInChildren<TMP_Text>(true))
            {
                if (look.Material != null) text.fontSharedMaterial = look.Material;
                text.alignment = TextAlignmentOptions.Left;
            }
            field.textComponent.color = look.Ink;
            if (field.placeholder is TMP_Text hint)
            {
                hint.text = entry.Hint;
                hint.fontStyle = FontStyles.Normal;
                hint.color = new Color(look.Ink.r, look.Ink.g, look.Ink.b, 0.45f);
            }
            field.customCaretColor = true;
            field.caretColor = look.Ink;
            field.selectionColor = new Color(look.Ink.r, look.Ink.g, look.Ink.b, 0.3f);
            field.characterLimit = entry.Limit;
            if (entry.Accepts != null)
                field.onValidateInput = (string text, int index, char added) =>
                    entry.Accepts.IndexOf(added) >= 0 ? added : '\0';

            // Set without notifying, so loading the entry's own text does not write it back
            // through onValueChanged.
            field.SetTextWithoutNotify(entry.Text);

            // Registered so Typing sees its focus; it stays until the field is destroyed.
            Live.Add(field);
            field.onValueChanged.AddListener(typed => entry.Text = typed);
            field.onSubmit.AddListener(typed =>
            {
                // A bare entry is kept as typed text but is not applied on Enter.
                if (entry.IsBare) return;
                Widgets.Announce(entry.Caption);
                entry.Apply(typed);
            });
            return field;
        }

        internal sealed class Look
        {
            internal TMP_FontAsset Font;
            internal Material Material;
            internal Sprite Backing;
            internal float Size = 20f;
            internal Color Ink = Theme.Ink;
        }
    }
}
