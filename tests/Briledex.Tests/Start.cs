using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Briledex.Core.Net;
using UnityEngine;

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

    /// <summary>
    /// The admin's game, whose Admin module this project does not have: joined from the test process to the
    /// child-process server with the stand-in network, it sends routed calls packed with Core's packers and
    /// keeps what comes back, by name.
    /// </summary>
    internal sealed class Caller : IDisposable
    {
        private readonly List<(string Name, object[] Args)> _heard = new List<(string, object[])>();
        private readonly Splatform.IUser _user = Splatform.PlatformManager.DistributionPlatform.LocalUser;

        /// <summary>Joined as «Админ» with that id, keeping the answers of those names; only those, so that a
        /// Core plugin in this process keeps hearing the rest.</summary>
        internal Caller(Run server, string id, params string[] packages)
        {
            ZNet.Join("127.0.0.1", server.Port, "Админ", id);
            // A Core plugin another test left alive registers its handlers on the new routed RPC at its
            // first frame; ours go on after it.
            Frames.Step(0.02f);
            foreach (string name in packages)
            {
                // Two answers are plain values, not a package.
                if (name == Rpc.SkipTimeAnswer) ZRoutedRpc.instance.Register<int, float, int, float>(name, (_, a, b, c, d) => _heard.Add((name, new object[] { a, b, c, d })));
                else if (name == Rpc.Weather) ZRoutedRpc.instance.Register<string>(name, (_, env) => _heard.Add((name, new object[] { env })));
                else ZRoutedRpc.instance.Register<ZPackage>(name, (_, p) => _heard.Add((name, new object[] { p.GetArray() })));
            }
        }

        internal static void MakeAdmin(string dir, string id)
        {
            Directory.CreateDirectory(Path.Combine(dir, "save"));
            File.WriteAllText(Path.Combine(dir, "save", "adminlist.txt"), "Steam_" + id + "\n");
        }

        internal void Send(string name, params object[] args) => ZRoutedRpc.instance.InvokeRoutedRPC(name, args);

        /// <summary>Frames for that long, so what is on its way arrives.</summary>
        internal void Run(float seconds)
        {
            for (float gone = 0f; gone < seconds; gone += 0.02f)
            {
                Frames.Step(0.02f);
                Thread.Sleep(20);
            }
        }

        internal int Count(string name) => _heard.Count(h => h.Name == name);

        /// <summary>The first answer of that name not taken yet (that <paramref name="when"/> likes), waited for.</summary>
        internal object[] Next(string name, Func<object[], bool> when = null, int seconds = 10)
        {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Run(0.02f))
            {
                int at = _heard.FindIndex(h => h.Name == name && (when == null || when(h.Args)));
                if (at < 0) continue;
                object[] args = _heard[at].Args;
                _heard.RemoveAt(at);
                return args;
            }
            throw new Xunit.Sdk.XunitException("no " + name + " came");
        }

        internal ZPackage Package(string name, Func<ZPackage, bool> when = null, int seconds = 10)
            => new ZPackage((byte[])Next(name, a => when == null || when(new ZPackage((byte[])a[0])), seconds)[0]);

        public void Dispose()
        {
            UnityEngine.Object.DestroyImmediate(ZNet.instance.gameObject);
            UnityEngine.Object.DestroyImmediate(Game.instance.gameObject);
            Splatform.PlatformManager.DistributionPlatform.LocalUser = _user;
        }
    }
}
