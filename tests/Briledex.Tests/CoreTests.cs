using System.IO;
using Briledex.Core.Ui;
using Host;
using UnityEngine;
using Xunit;

namespace Briledex.Tests
{
    public class CoreTests
    {
        [Fact]
        public void CoreWithAScreenPutsTheRegisteredTabsIntoTheCraftingPanel()
        {
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
            BepInEx.Paths.ConfigPath = Path.Combine(Run.Folder(), "BepInEx", "config");
            MenuTabs.Add("ПРОБА").Add("Страница", null).Block("Слова", () => "сказано");
            var core = new GameObject("core").AddComponent<Core.Plugin>();
            Assert.NotNull(core.GetComponent<Core.Ui.CraftTabs.Driver>());

            Window.Build();
            Window.Open(true);
            Frames.Step(0.02f);
            Assert.True(Eyes.Click("ПРОБА"));
            Frames.Step(0.3f);
            string screen = Eyes.Screen();
            Assert.Contains("[Страница]", screen);
            Assert.Contains("сказано", screen);
        }
    }
}
