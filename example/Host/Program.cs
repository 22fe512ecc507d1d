// The start: stands in for valheim_server.exe and valheim.exe with BepInEx. It does the host's part
// and no more: loads the plugins meant for its program, makes the game's objects, runs frames, and
// (as a player's game) takes the player's hands and eyes as typed lines.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace Host
{
    internal static class Program
    {
        internal const float Frame = 0.02f;

        private static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "server" && args[0] != "client"))
            {
                System.Console.Error.WriteLine("usage: Host server DIR [--port P] | client DIR [--name N] [--id STEAMID] [--server HOST:PORT] [+game args]");
                return 2;
            }
            bool server = args[0] == "server";
            string dir = Path.GetFullPath(args[1]);
            string Option(string name, string fallback)
            {
                int at = Array.LastIndexOf(args, name);
                return at > 0 && at + 1 < args.Length ? args[at + 1] : fallback;
            }
            Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            Utils.SetSaveDataPath(Path.Combine(dir, "save"));
            SystemInfo.graphicsDeviceType = server ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.Vulkan;

            // BepInEx's chainloader loads the plugins before the game makes its objects.
            LoadPlugins(server ? "valheim_server.exe" : "valheim.exe");
            string[] address = Option("--server", "127.0.0.1:2456").Split(':');
            Scene.Start(server, address[0], int.Parse(server ? Option("--port", "2456") : address[1]),
                Option("--name", "Игрок"), Option("--id", "76561198000000001"));

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (true)
            {
                Frames.Step(Frame);
                Thread.Sleep((int)(Frame * 1000));
                // A piped client ends with its input; the server runs until told to quit.
                if (lines.IsCompleted && !server) break;
                if (!lines.TryTake(out string line)) continue;
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") break;
                try
                {
                    Hands.Do(line, server, Frame);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("! " + e.Message);
                }
            }
            Frames.Quit();
            return 0;
        }

        /// <summary>BepInEx's part: each plugin for this program, after the ones it depends on, as a component on its own object.</summary>
        internal static void LoadPlugins(string program)
        {
            var found = new Dictionary<string, Type>();
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "Briledex.*.dll"))
            {
                foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                {
                    var plugin = type.GetCustomAttribute<BepInPlugin>();
                    if (plugin != null && type.GetCustomAttributes<BepInProcess>().Any(p => p.ProcessName == program))
                    {
                        found[plugin.GUID] = type;
                    }
                }
            }
            var loaded = new HashSet<string>();
            void Load(string guid)
            {
                if (!loaded.Add(guid)) return;
                foreach (var needs in found[guid].GetCustomAttributes<BepInDependency>())
                {
                    if (found.ContainsKey(needs.DependencyGUID)) Load(needs.DependencyGUID);
                }
                new GameObject(guid).AddComponent(found[guid]);
            }
            foreach (string guid in found.Keys.OrderBy(g => g)) Load(guid);
        }
    }
}
