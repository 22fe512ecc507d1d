using UnityEngine;
using UnityEngine.Rendering;

namespace Briledex.Core
{
/// <summary>
    /// Is there anything to draw on?
    /// </summary>
    /// <remarks>
    /// A dedicated server starts this game with -batchmode -nographics: then there is no window,
    /// no canvas and no button, yet every code in this mod runs in it too — RPCs, events, the
    /// parts of the mod that have nothing to draw.
    /// </remarks>
    internal static class Headless
    {
        private static bool? _yes;
        /// <summary>
        /// Worked out once and kept; the graphics device type does not change while the process
        /// runs.
        /// </summary>
        internal static bool Yes => _yes ?? (_yes = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null).Value;
    }
}
