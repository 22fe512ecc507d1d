using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Briledex.Tests
{
    /// <summary>The host started as the README starts it, in a child process: a server, or a client fed a script.</summary>
    internal sealed class Run : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _out = new StringBuilder();
        internal readonly string Dir;
        internal int Port;

        private Run(string dir, params string[] args)
        {
            Dir = dir ?? Folder();
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            start.ArgumentList.Add(args[0]);
            start.ArgumentList.Add(Dir);
            for (int i = 1; i < args.Length; i++) start.ArgumentList.Add(args[i]);
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        internal string Out { get { lock (_out) return _out.ToString(); } }

        internal static string Folder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "briledex-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            return dir;
        }

        /// <summary>A config file in DIR/BepInEx/config, written before the start.</summary>
        internal static void Config(string dir, string plugin, string text) =>
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", plugin + ".cfg"), text);

        internal static Run Server(string dir = null)
        {
            var server = new Run(dir, "server", "--port", "0");
            server.WaitFor(@"Listening on 127\.0\.0\.1:(\d+)", 60, out Match port);
            server.Port = int.Parse(port.Groups[1].Value);
            return server;
        }

        /// <summary>A client that plays the script against the server and quits; what it printed.</summary>
        internal static string Client(Run server, string script, string dir = null, string id = "76561198000000001", params string[] extra)
        {
            var args = new System.Collections.Generic.List<string> { "client", "--server", "127.0.0.1:" + server.Port, "--name", "Тест", "--id", id };
            args.AddRange(extra);
            using var client = new Run(dir, args.ToArray());
            client._process.StandardInput.Write(script.Replace("\r", "") + "\nquit\n");
            client._process.StandardInput.Close();
            if (!client._process.WaitForExit(120000)) throw new TimeoutException(client.Out);
            client._process.WaitForExit();
            return client.Out;
        }

        /// <summary>A client left running against the server: the test says its lines and waits for what it prints.</summary>
        internal static Run Joined(Run server, string dir = null, string id = "76561198000000001", params string[] extra)
        {
            var args = new System.Collections.Generic.List<string> { "client", "--server", "127.0.0.1:" + server.Port, "--name", "Тест", "--id", id };
            args.AddRange(extra);
            return new Run(dir, args.ToArray());
        }

        internal void Say(string line) => _process.StandardInput.WriteLine(line);

        internal bool WaitFor(string pattern, int seconds) => WaitFor(pattern, seconds, out _);

        internal bool WaitFor(string pattern, int seconds, out Match match)
        {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(100))
            {
                match = Regex.Match(Out, pattern);
                if (match.Success) return true;
                if (_process.HasExited) break;
            }
            throw new Xunit.Sdk.XunitException("not seen: " + pattern + "\n" + Out);
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                try { Say("quit"); } catch (IOException) { }
                if (!_process.WaitForExit(20000)) _process.Kill(true);
            }
            _process.Dispose();
        }
    }
}
