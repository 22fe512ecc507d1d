using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Briledex.Core.Net
{
    /// <summary>
    /// The server's builds as a player holds them, and how a player gets the one he asks for.
    /// </summary>
    internal static class ServerBuildList
    {
        /// <summary>
        /// How long the set is trusted without asking again, in case a change along the way was dropped.
        /// </summary>
        private const float Stale = 60f;

        /// <summary>
        /// How long a request for one build is waited on, after which the next is allowed.
        /// </summary>
        private const float Patience = 20f;

        /// <summary>
        /// Asked at most this often, so a stuck change cannot send a packet a frame.
        /// </summary>
        private const float AskAtMost = 3f;

        /// <summary>
        /// One shared empty list, handed out before the server speaks; never to be added to.
        /// </summary>
        private static readonly List<ServerBuilds.Entry> None = new List<ServerBuilds.Entry>();

        private static ZRoutedRpc _listening;

        private static ZNet _heardOn;

        /// <summary>
        /// May be the shared None until a set arrives; Apply finds nothing in it, so it is never
        /// edited.
        /// </summary>
        private static List<ServerBuilds.Entry> _builds = None;

        private static int _revision;

        private static bool _forAdmin;

        private static bool _changed;

        /// <summary>
        /// MinValue makes the first Refresh see the set as stale and ask at once.
        /// </summary>
        private static float _heardAt = float.MinValue;

        private static float _askedAt = float.MinValue;

        private static string _fetching;

        private static float _fetchedAt;

        private static Action<string> _done;

        private static bool _toldBadPacket;

        /// <summary>
        /// True once the server has said what its builds are, from this world and not a glimpse of the last.
        /// </summary>
        internal static bool Heard
        {
            // Tied to the ZNet instance, so a set from an earlier world is not shown in the next.
            get { return _heardOn != null && _heardOn == ZNet.instance; }
        }

        /// <summary>
        /// What the server holds: nothing before it has spoken.
        /// </summary>
        internal static IReadOnlyList<ServerBuilds.Entry> Builds
        {
            get { return Heard ? _builds : None; }
        }

        /// <summary>
        /// Whether what was heard is an admin's list.
        /// </summary>
        internal static bool AdminList
        {
            get { return Heard && _forAdmin; }
        }

        /// <summary>
        /// The build the set has under a name, or null.
        /// </summary>
        internal static ServerBuilds.Entry Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            foreach (ServerBuilds.Entry b in Builds)
            {
                // Names match without regard to case, the same as the server answer is matched in
                // OnBody.
                if (string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return b;
                }
            }

            return null;
        }

        /// <summary>
        /// Called now and then, asks for the set once it is missing or out of date.
        /// </summary>
        internal static void Refresh()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            ZNet net = ZNet.instance;
            if (routed == null || net == null || net.IsServer())
            {
                return;
            }

            Listen(routed);

            // The server tells us when it changes, so while nothing has been said the held set stands.
            // Asked for all the same now and then, in case that word was lost.
            if (Heard && !_changed && Time.time - _heardAt < Stale)
            {
                return;
            }

            // Keeps to one ask every 3 seconds at most, even while the set stays stale or changed.
            if (Time.time - _askedAt < AskAtMost)
            {
                return;
            }

            _askedAt = Time.time;
            routed.InvokeRoutedRPC("Briledex_AskBuilds", ServerBuilds.PackAsk());
        }

        /// <summary>
        /// Marks what is held as out of date, so the next glimpse asks again.
        /// </summary>
        internal static void Forget()
        {
            _changed = true;
            _askedAt = float.MinValue;
        }

        /// <summary>
        /// Applies an edit to what is held, so the list shows it before the server's new set arrives.
        /// </summary>
        internal static void Apply(ServerBuilds.Edit edit, string name, string detail)
        {
            // An unknown name changes nothing locally, but the set is still marked out of date
            // below.
            ServerBuilds.Entry build = Find(name);
            if (build != null)
            {
                switch (edit)
                {
                    case ServerBuilds.Edit.Publish:
                        build.Published = true;
                        break;
                    case ServerBuilds.Edit.Hide:
                        build.Published = false;
                        break;
                    case ServerBuilds.Edit.Rename:
                        build.Name = detail;
                        break;
                    case ServerBuilds.Edit.Move:
                        build.Category = detail;
                        break;
                    case ServerBuilds.Edit.Delete:
                        _builds.Remove(build);
                        break;
                    case ServerBuilds.Edit.Replace:
                        // Only a plain run of digits is taken; a sign or space leaves the count as
                        // it was.
                        if (int.TryParse(detail, NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int pieces))
                        {
                            build.Pieces = pieces;
                        }

                        break;
                }

                // Re-sorted by category then name, as a rename or move may put an entry out of
                // place.
                _builds.Sort((a, b) =>
                {
                    int byCategory = string.Compare(a.Category, b.Category, StringComparison.OrdinalIgnoreCase);
                    return byCategory != 0 ? byCategory : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                });
            }

            // The local edit is a guess; asking again soon lets the server's set replace it.
            Forget();
        }

        /// <summary>
        /// Asks the server for one build's pieces. The answer, or null if there is none, reaches the
        /// callback given. False if a request is already out.
        /// </summary>
        internal static bool Fetch(string name, Action<string> done)
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null)
            {
                return false;
            }

            // A request more than 20 seconds old is given up on and another may go out, dropping
            // the old callback.
            if (_fetching != null && Time.time - _fetchedAt < Patience)
            {
                return false;
            }

            Listen(routed);
            _fetching = name;
            _fetchedAt = Time.time;
            _done = done;
            routed.InvokeRoutedRPC("Briledex_GetBuild", ServerBuilds.PackGet(name));
            return true;
        }

        /// <summary>
        /// The build a request is out for, if one is still waited on.
        /// </summary>
        internal static string Fetching
        {
            // After the 20 seconds it reads as null even though the request was never answered.
            get { return _fetching != null && Time.time - _fetchedAt < Patience ? _fetching : null; }
        }

        /// <summary>
        /// Registers the handlers once per session and drops any request still out.
        /// </summary>
        private static void Listen(ZRoutedRpc routed)
        {
            if (routed == _listening)
            {
                return;
            }

            // Done once per RPC instance, since a new session brings a new instance with no
            // handlers.
            routed.Register<ZPackage>("Briledex_Builds", OnBuilds);
            routed.Register<ZPackage>("Briledex_BuildBody", OnBody);
            routed.Register<ZPackage>("Briledex_BuildsChanged", OnChanged);
            _listening = routed;
            _askedAt = float.MinValue;
            // A request out on the old session would never be answered, so it is dropped with its
            // callback.
            _fetching = null;
            _done = null;
        }

        private static void OnBuilds(long sender, ZPackage pkg)
        {
            List<ServerBuilds.Entry> builds = ServerBuilds.UnpackList(pkg, out int revision, out bool forAdmin);
            if (builds == null)
            {
                if (!_toldBadPacket)
                {
                    Plugin.Log.LogWarning("The server sent its builds in a format this mod does not read.");
                }

                _toldBadPacket = true;
                return;
            }

            // The whole set is replaced, undoing any local edits from Apply.
            _builds = builds;
            _revision = revision;
            _forAdmin = forAdmin;
            _changed = false;
            _heardOn = ZNet.instance;
            _heardAt = Time.time;
            Plugin.Log.LogInfo("Server builds: " + builds.Count + " heard (revision " + revision + (forAdmin ? ", an admin's list" : "") + ").");
            Ui.MenuTabs.Refresh();
        }

        /// <summary>
        /// The server says its builds have changed, to everyone, so a player holding an older set asks again.
        /// </summary>
        private static void OnChanged(long sender, ZPackage pkg)
        {
            if (!ServerBuilds.UnpackChanged(pkg, out int revision))
            {
                return;
            }

            // A revision already held leaves the set as it is.
            if (Heard && revision == _revision)
            {
                return;
            }

            _changed = true;
            Ui.MenuTabs.Refresh();
        }

        private static void OnBody(long sender, ZPackage pkg)
        {
            if (!ServerBuilds.UnpackBody(pkg, out string name, out string text))
            {
                // A packet that cannot be read still ends the request, answering the callback with
                // null.
                text = null;
                name = _fetching;
            }

            // Goes to no one if it names a build nothing is asking for.
            if (_fetching == null || !string.Equals(_fetching, name, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Cleared before the call, so the callback may start a new Fetch.
            Action<string> done = _done;
            _fetching = null;
            _done = null;
            done?.Invoke(text);
        }
    }
}
