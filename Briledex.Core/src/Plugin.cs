using Briledex.Core.Ui;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace Briledex.Core
{
    /// <summary>
    /// The plugin: starts the parts of the mod, the ones with words on screen only where there is a screen.
    /// </summary>
    [BepInPlugin(Guid, "Briledex Core", "2.0.1")]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>The BepInEx id.</summary>
        internal const string Guid = "briledex.core";
        /// <summary>The name said about the mod.</summary>
        internal const string Title = "Briledex Core";
        /// <summary>The mod's own number, the same in every part of it; a machine with another one is told, not refused.</summary>
        internal const string Version = "2.0.1";
        /// <summary>The protocol number said in the log.</summary>
        internal const int Protocol = 1;

        internal static ManualLogSource Log { get; private set; }
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            // These four run on every machine, dedicated servers included, since they need no
            // screen.
            gameObject.AddComponent<Placement.Projection.Driver>();
            gameObject.AddComponent<Net.Rules.Driver>();
            gameObject.AddComponent<Net.Weather.Driver>();
            gameObject.AddComponent<Net.Wind.Driver>();
            // The crafting tabs and the words under the hotkey bar need a screen.
            if (!Headless.Yes)
            {
                gameObject.AddComponent<CraftTabs.Driver>();
                gameObject.AddComponent<Corner.Driver>();
            }
            // Patching comes after the drivers are in place, so a patch that fires early finds
            // them already added.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll();
            Log.LogInfo("Briledex Core " + Version + " (protocol " + Protocol + ") loaded, " + (Headless.Yes ? "headless" : "with a screen") + ".");
        }

        private void OnDestroy()
        {
            // Null when Awake failed before patching; the patches are removed with this plugin's
            // id only.
            _harmony?.UnpatchSelf();
        }
    }
}
