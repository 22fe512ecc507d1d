using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;

namespace Briledex.Core
{
    /// <summary>
    /// What is installed, in the one line that is said about it. It is computed from the loaded
    /// assemblies, so it cannot be left behind by a build script and it cannot lie.
    /// </summary>
    internal static class Build
    {
        /// <summary>
        /// Only assemblies whose name starts with this are counted as modules of the mod, and the
        /// prefix is cut off, so "Briledex.Core" is said as "Core".
        /// </summary>
        private const string Prefix = "Briledex.";
        private static string _here;
        /// <summary>
        /// The world the notice was last given in; a new ZNet instance means a new world and allows
        /// one more notice.
        /// </summary>
        private static ZNet _toldOn;

        /// <summary>This process's own line: the version, then each module of the mod with its commit.</summary>
        internal static string Here => _here ?? (_here = Pack());

        /// <summary>A packed line, as <see cref="Here"/> gives it, said in words: the version, then one build or the builds with their modules.</summary>
        internal static string Say(string packed)
        {
            if (string.IsNullOrEmpty(packed)) return "";
            // The version is everything before the first ": "; a line with no colon, or one
            // starting with it, is all commits and has no version.
            int colon = packed.IndexOf(": ", StringComparison.Ordinal);
            string head = colon > 0 ? packed.Substring(0, colon) : "";
            string body = colon > 0 ? packed.Substring(colon + 2) : packed;
            var order = new List<string>();
            var namesOfCommit = new Dictionary<string, List<string>>();
            foreach (string item in body.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The last space splits name from commit, so a module name may itself hold spaces;
                // an item with no space, or one starting with it, is skipped.
                int at = item.LastIndexOf(' ');
                if (at <= 0) continue;
                string name = item.Substring(0, at), commit = item.Substring(at + 1);
                // Modules sharing a commit are grouped under it, and the commits keep the order
                // they first appeared in.
                if (!namesOfCommit.TryGetValue(commit, out List<string> names))
                {
                    names = new List<string>();
                    namesOfCommit[commit] = names;
                    order.Add(commit);
                }
                names.Add(Called.TryGetValue(name, out string called) ? called : name);
            }
            string lead = head.Length > 0 ? head + ", " : "";
            // With no readable item, only the version is said, and that may be empty.
            if (order.Count == 0) return head;
            // One commit for every module: "2.0.1, сборка abc1234" with no module names.
            if (order.Count == 1) return lead + "сборка " + order[0];
            var groups = new List<string>();
            foreach (string commit in order)
                groups.Add(commit + " (" + string.Join(", ", namesOfCommit[commit]) + ")");
            // Several commits: "2.0.1, сборки abc1234 (ядро, игрок), def5678 (админка)".
            return lead + "сборки " + string.Join(", ", groups);
        }

        /// <summary>What number the half said before its commits, or nothing if it did not.</summary>
        internal static string VersionOf(string packed)
        {
            if (string.IsNullOrEmpty(packed)) return "";
            int colon = packed.IndexOf(": ", StringComparison.Ordinal);
            return colon > 0 ? packed.Substring(0, colon) : "";
        }

        /// <summary>Which of two dotted versions is newer — 1, -1, or 0 when equal, or when one of them is not a version at all.</summary>
        internal static int Compare(string mine, string theirs)
        {
            string[] left = (mine ?? "").Split('.'), right = (theirs ?? "").Split('.');
            for (int i = 0; i < 3; i++)
            {
                if (i >= left.Length || i >= right.Length) return 0;
                // A part that is not a number, such as "1-beta", makes the whole answer 0, so an
                // unreadable version is never reported as different.
                if (!int.TryParse(left[i], out int a) || !int.TryParse(right[i], out int b)) return 0;
                if (a != b) return a > b ? 1 : -1;
            }
            return 0;
        }

        /// <summary>The line to say when theirs is a different build, or nothing when it is the same one (or its number is not there).</summary>
        internal static string Differs(string serverPacked)
        {
            string theirs = VersionOf(serverPacked);
            // The server's number is compared with this client's constant; below zero means the
            // server is newer.
            int order = Compare(Plugin.Version, theirs);
            if (order < 0) return "На сервере мод новее — обнови: часть кнопок может работать не так";
            if (order > 0) return "На сервере мод старше: заходить это не мешает, но нового он ещё не умеет";
            return "";
        }

        /// <summary>
        /// Said once per world when the server runs another version: in English in the log,
        /// and in the chat.
        /// </summary>
        internal static void TellIfOther(string serverPacked)
        {
            ZNet world = ZNet.instance;
            string line = Differs(serverPacked);
            // Nothing is said outside a world, when the builds agree, or a second time in the same
            // world.
            if (world == null || line.Length == 0 || ReferenceEquals(world, _toldOn)) return;
            // Marked before speaking, so a failure in the chat line does not repeat the notice.
            _toldOn = world;
            string theirs = VersionOf(serverPacked);
            Plugin.Log.LogInfo("The server runs the mod " + theirs + ", this client " + Plugin.Version + ".");
            Chat.instance?.AddString("Briledex: у тебя мод " + Plugin.Version + ", на сервере " + theirs + ". " + line + ".");
        }

        /// <summary>The version, then each loaded module of the mod with its commit, Core first.</summary>
        private static string Pack()
        {
            var names = new List<string>();
            foreach (Assembly one in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name = one.GetName().Name;
                if (name == null || !name.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                names.Add(name.Substring(Prefix.Length) + " " + CommitOf(one));
            }
            // Core goes first and the rest in ordinal order, so the same modules always give the
            // same line on every machine.
            names.Sort((a, b) =>
            {
                bool core = a.StartsWith("Core ", StringComparison.Ordinal), other = b.StartsWith("Core ", StringComparison.Ordinal);
                if (core != other) return core ? -1 : 1;
                return string.CompareOrdinal(a, b);
            });
            return Plugin.Version + ": " + string.Join(", ", names);
        }

        private static string CommitOf(Assembly assembly)
        {
            string info = Attribute.GetCustomAttribute(assembly,
                typeof(AssemblyInformationalVersionAttribute)) is AssemblyInformationalVersionAttribute one
                ? one.InformationalVersion ?? "" : "";
            int plus = info.IndexOf('+');
            // No "+" or nothing after it means the commit is unknown, said as "?".
            if (plus < 0 || plus == info.Length - 1) return "?";
            string commit = info.Substring(plus + 1);
            // Cut to seven characters: "1.0.0+abcdef1234" gives "abcdef1".
            return commit.Length > 7 ? commit.Substring(0, 7) : commit;
        }

        /// <summary>What each module is called when the whole mod's version is said; anything not listed is said as it is.</summary>
        private static readonly Dictionary<string, string> Called = new Dictionary<string, string>
        {
            { "Core", "ядро" }, { "Player", "игрок" }, { "Admin", "админка" }, { "Dev", "отладка" }, { "Server", "сервер" }
        };
    }
}
