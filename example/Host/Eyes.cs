// The player's eyes and hands on the client's screen: what the canvases show, as lines, and a press of a button or
// typing into a field, passed on the way Unity's event system passes a click or a key.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    internal static class Eyes
    {
        /// <summary>
        /// What is on screen now, a line a thing, indented two spaces a level: a button as [caption] ("(off)" after
        /// it when it can't be pressed), a field as «label: text», other words as they are.
        /// </summary>
        internal static string Screen()
        {
            var lines = new StringBuilder();
            var shown = Shown().ToList();
            string last = null;
            for (int i = 0; i < shown.Count; i++)
            {
                var (go, depth) = shown[i];
                var button = go.GetComponent<Button>();
                var field = go.GetComponent<TMP_InputField>();
                string line = button != null ? "[" + Caption(button) + "]" + (button.interactable ? "" : " (off)")
                    : field != null ? "«" + (Labels(field).FirstOrDefault(l => l.Length > 0) ?? "") + ": " + field.text + "»"
                    : Words(go.GetComponent<Graphic>());
                // Left out: empty words, a shadow pass saying what the text over it says, and the name of a field
                // without a hint standing next (said with the field).
                bool names = i + 1 < shown.Count && shown[i + 1].Go.transform.parent == go.transform.parent
                    && shown[i + 1].Go.GetComponent<TMP_InputField>() is TMP_InputField next && Labels(next).First().Length == 0;
                if (string.IsNullOrEmpty(line) || button == null && field == null && (line == last || names)) continue;
                last = line;
                string indent = new string(' ', 2 * depth);
                lines.Append(indent).Append(line.Replace("\n", "\n" + indent)).Append('\n');
            }
            return lines.ToString();
        }

        /// <summary>Presses the shown button whose caption is «caption», else the first one that starts with it.</summary>
        internal static bool Click(string caption)
        {
            var buttons = Shown().Select(s => s.Go.GetComponent<Button>()).Where(b => b != null && b.interactable).ToList();
            Button hit = buttons.FirstOrDefault(b => Caption(b) == caption) ?? buttons.FirstOrDefault(b => Caption(b).StartsWith(caption));
            if (hit == null) return false;
            // A press takes the selection, so a field typed into before is left.
            EventSystem.current?.SetSelectedGameObject(hit.gameObject);
            Handle(hit.onClick.Invoke);
            return true;
        }

        /// <summary>
        /// Types «text» over what the shown field named «label» (its hint, or the words just before it) holds, a key
        /// at a time through the field's own check; null leaves its words. «submit» then presses Enter.
        /// </summary>
        internal static bool Type(string label, string text, bool submit)
        {
            var fields = Shown().Select(s => s.Go.GetComponent<TMP_InputField>()).Where(f => f != null && f.interactable).ToList();
            TMP_InputField field = fields.FirstOrDefault(f => Labels(f).Contains(label))
                ?? fields.FirstOrDefault(f => Labels(f).Any(l => l.Length > 0 && l.StartsWith(label)));
            if (field == null) return false;
            EventSystem.current?.SetSelectedGameObject(field.gameObject);
            Handle(() =>
            {
                if (text == null) return;
                // All of it selected and deleted, then each key as the field takes it.
                field.text = "";
                foreach (char key in text)
                {
                    char taken = field.onValidateInput != null ? field.onValidateInput(field.text, field.text.Length, key) : key;
                    if (taken != '\0' && (field.characterLimit <= 0 || field.text.Length < field.characterLimit)) field.text += taken;
                }
            });
            if (!submit) return true;
            Handle(() => field.onSubmit.Invoke(field.text));
            // Enter ends the typing, as TextMeshPro does.
            EventSystem.current?.SetSelectedGameObject(null);
            return true;
        }

        /// <summary>Every shown object under the top canvases, in sibling order; a button's or field's own parts are not walked.</summary>
        private static IEnumerable<(GameObject Go, int Depth)> Shown()
        {
            return Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                .Where(c => c.transform.parent == null || c.transform.parent.GetComponentInParent<Canvas>() == null)
                .OrderBy(c => c.sortingOrder).SelectMany(c => Under(c.transform, 0));
        }

        private static IEnumerable<(GameObject, int)> Under(Transform parent, int depth)
        {
            foreach (Transform child in parent)
            {
                if (!child.gameObject.activeSelf) continue;
                yield return (child.gameObject, depth);
                if (child.GetComponent<Button>() != null || child.GetComponent<TMP_InputField>() != null) continue;
                foreach (var inner in Under(child, depth + 1)) yield return inner;
            }
        }

        private static string Caption(Button button)
        {
            return button.GetComponentsInChildren<Graphic>().Select(Words).FirstOrDefault(w => !string.IsNullOrEmpty(w)) ?? "";
        }

        /// <summary>A field's names: its hint, then the words just before it.</summary>
        private static IEnumerable<string> Labels(TMP_InputField field)
        {
            yield return Words(field.placeholder) ?? "";
            Transform before = null;
            foreach (Transform sibling in field.transform.parent)
            {
                if (sibling == field.transform) break;
                if (sibling.gameObject.activeSelf) before = sibling;
            }
            yield return (before != null ? Words(before.GetComponent<Graphic>()) : null) ?? "";
        }

        private static string Words(Graphic graphic)
        {
            string words = graphic is TMP_Text tmp ? tmp.text : graphic is Text text ? text.text : null;
            return words == null ? null : Regex.Replace(words, "<[^>]*>", "");
        }

        // Unity's event system logs what a handler throws and goes on; so does the host.
        private static void Handle(Action act)
        {
            try
            {
                act();
            }
            catch (Exception e)
            {
                System.Console.WriteLine("[Error  : Unity] " + e);
            }
        }
    }
}
