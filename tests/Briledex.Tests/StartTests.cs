/*
 * Starts the server host, plays a scripted client on a background task, checks the server's log
 * for the join and peer while it runs, then the client's printed screen.
 */
using System.Threading.Tasks;
using Xunit;

namespace Briledex.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task AClientJoinsTheServerAndSeesThePlayerPanel()
        {
            using var server = Run.Server();
            Assert.Contains("Briledex Server 2.0.0 loaded.", server.Out);
            // Run.Client blocks until the client quits, so it runs on a task to let the server be
            // queried meanwhile.
            Task<string> client = Task.Run(() => Run.Client(server, "wait 3\nopen\nclick ПАНЕЛЬ ИГРОКА\nscreen"));
            server.WaitFor("«Тест» \\(76561198000000001\\) joined", 60);
            server.Say("wait 1");
            server.Say("peers");
            server.WaitFor(@"peer «Тест» 76561198000000001 at 0\.0 \d+\.\d 0\.0, character \d+:\d+", 10);
            string screen = await client;
            Assert.Contains("Briledex Core 2.0.1 (protocol 1) loaded, with a screen.", screen);
            Assert.Contains("[Мои постройки]", screen);
            Assert.Contains("Постройки: платно, из сумки и сундуков до 20 м", screen);
        }
    }
}
