using Xunit;

namespace Briledex.Tests
{
    public class StartTests
    {
        [Fact]
        public void AClientJoinsTheServerAndSeesThePlayerPanel()
        {
            using var server = Run.Server();
            Assert.Contains("Briledex Server 2.0.0 loaded.", server.Out);
            string client = Run.Client(server, "wait 2\nopen\nclick ПАНЕЛЬ ИГРОКА\nscreen");
            server.WaitFor("«Тест» \\(76561198000000001\\) joined", 5);
            Assert.Contains("Briledex Core 2.0.1 (protocol 1) loaded, with a screen.", client);
            Assert.Contains("[Мои постройки]", client);
            Assert.Contains("Постройки: платно, из сумки и сундуков до 20 м", client);
        }
    }
}
