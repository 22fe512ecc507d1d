using System.Text;
using UnityEngine;

namespace Briledex.Core.Ui
{
    internal static class Theme
    {
        // Valheim's own serif face — the one its headings and buttons set in —
        // found by name across every font the game has loaded.
        static Font _font;
        static bool _said;

        static void Complain(Font[] fonts)
        {
            StringBuilder seen = new StringBuilder();
            int named = 0;
            foreach (Font f in fonts)
            {
                if (f == null) continue;
                // Counts the named fonts, so commas go only between names and "none" is given when
                // there are none.
                if (named++ > 0) seen.Append(", ");
                seen.Append(f.name);
            }
            Plugin.Log.LogWarning("AveriaSerifLibre-Bold is not loaded. Fonts this game has: " +
                (named == 0 ? "none" : seen.ToString()));
        }

        public static Font Font
        {
            get
            {
                // Once found, the font is kept. While nothing has been found, the search and the
                // warning run again on every read.
                if (_font != null) return _font;
                Font[] loaded = Resources.FindObjectsOfTypeAll<Font>();
                // The face by its name, then under a suffix an asset bundle gives
                // it, then its sans sibling; failing those, an OS font, and last
                // any dynamic font at all.
                _font = Named(loaded, "AveriaSerifLibre-Bold")
                    ?? Starting(loaded, "AveriaSerifLibre")
                    ?? Starting(loaded, "AveriaSansLibre")
                    ?? Font.CreateDynamicFontFromOSFont("Arial", 16)
                    ?? AnyDynamic(loaded);
                // Warns whenever the font used is not one of the Averia faces.
                if (_font == null || !_font.name.StartsWith("Averia")) Complain(loaded);
                Say("by name");
                return _font;
            }
        }

        static void Say(string whence)
        {
            // Logs the choice only once, however often Font is read.
            if (_said) return;
            _said = true;
            Plugin.Log.LogInfo("Font: " + (_font == null ? "none at all" : _font.name)
                + (_font != null && _font.dynamic ? " (dynamic)" : " (baked)") + " — " + whence + ".");
        }

        static Font Named(Font[] fonts, string name)
        {
            foreach (Font f in fonts)
                if (f != null && f.name == name) return f;
            return null;
        }

        static Font Starting(Font[] fonts, string startsWith)
        {
            foreach (Font f in fonts)
                if (f != null && f.name != null && f.name.StartsWith(startsWith)) return f;
            return null;
        }

        static Font AnyDynamic(Font[] fonts)
        {
            foreach (Font f in fonts)
                if (f != null && f.dynamic) return f;
            return null;
        }

        // The ink every label is drawn in.
        public static readonly Color Ink = new Color(0.9f, 0.85f, 0.75f, 1f);
    }
}
