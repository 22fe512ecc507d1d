using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Briledex.Core.Ui
{
    /// <summary>
    /// Builds window pieces as copies of the game's own buttons.
    /// </summary>
    internal static class GameLook
    {
        /// <summary>
        /// A copy of «source», named «Briledex caption», put under «parent». The copy gets fresh click listeners:
        /// first the caption is announced, then «onClick» runs. It has no navigation, is interactable and active,
        /// and shows «caption».
        /// </summary>
        /// <remarks>«UnityEngine.Object.Instantiate» is how «source» is copied and how «parent» gets there.</remarks>
        internal static Button Copy(Button source, Transform parent, string caption, UnityAction onClick)
        {
            Button b = Object.Instantiate(source, parent);
            b.name = "Briledex " + caption;
            // The log key is the original's name, not the copy's, so each game button is described
            // once however many copies are made.
            LeaveUnselected(b, source.name);
            // A fresh event drops every listener the original carried, so the copy never fires the
            // game's own click action.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(() => Widgets.Announce(caption));
            b.onClick.AddListener(onClick);
            b.interactable = true;
            b.gameObject.SetActive(true);
            Caption(b, caption);
            return b;
        }

        /// <summary>
        /// Turns off navigation on «selectable». The first time a source name is seen, its navigation,
        /// transition and colours are logged.
        /// </summary>
        internal static void LeaveUnselected(Selectable selectable, string from)
        {
            // HashSet.Add returns false for a name already seen; duplicates skip the log line.
            if (ToldOf.Add(from))
                Plugin.Log.LogInfo("Buttons: «" + from + "» came with " + Describe(selectable) + ".");

            // With mode None, arrow keys and controllers never move focus onto or off this
            // control.
            selectable.navigation = new Navigation { mode = Navigation.Mode.None };
        }

        private static readonly HashSet<string> ToldOf = new HashSet<string>();

        private static string Describe(Selectable selectable)
        {
            ColorBlock c = selectable.colors;
            Graphic tint = selectable.targetGraphic;

            return "navigation " + selectable.navigation.mode
                 + ", transition " + selectable.transition
                 + ", tinting " + (tint != null ? "«" + tint.name + "»" : "nothing")
                 + ", normal " + Hex(c.normalColor)
                 + ", highlighted " + Hex(c.highlightedColor)
                 + ", pressed " + Hex(c.pressedColor)
                 + ", selected " + Hex(c.selectedColor)
                 + ", fade " + c.fadeDuration.ToString("0.##", CultureInfo.InvariantCulture) + " s";
        }

        private static string Hex(Color color)
        {
            // RGBA keeps alpha, so opaque white shows as #FFFFFFFF.
            return "#" + ColorUtility.ToHtmlStringRGBA(color);
        }

        /// <summary>The first caption under «button» carries «caption».</summary>
        internal static TMP_Text Caption(Button button, string caption)
        {
            // Passing true also finds captions on inactive children.
            TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
            if (text == null)
            {
                Plugin.Log.LogWarning("The copied button \"" + caption + "\" has no TextMeshPro caption.");
                // A copy without a caption still works as a button; callers get null instead.
                return null;
            }
            text.text = caption;
            return text;
        }
    }
}
