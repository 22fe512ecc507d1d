using System.Collections.Generic;
using Briledex.Core.Sorting;
using Briledex.Core.Ui;
using UnityEngine;

namespace Briledex.Players.Sorting
{
    // The shelf names the server keeps: its own stand names and the ones chosen for
    // things. A client asks for them until the server answers, and holds the answer
    // for as long as it stays on the same connection.
    internal static class ShelfNews
    {
        // How often the answer is asked for again while it has not come.
        private const float AskEvery = 10f;

        // The routed RPC the handler was registered on.
        private static ZRoutedRpc _listening;

        // Which ZNet the answer was heard on: a new connection has to ask again.
        private static ZNet _heardOn;
        /// <summary>
        /// The bad-format warning is logged once per session, not on every packet.
        /// </summary>
        private static bool _toldBadPacket;

        /// <summary>
        /// Compared by reference to the current ZNet, so an answer from an earlier connection no
        /// longer counts.
        /// </summary>
        internal static bool Heard => _heardOn != null && (object)_heardOn == ZNet.instance;

        internal static void Tick()
        {
            var rpc = ZRoutedRpc.instance;
            var net = ZNet.instance;
            if (rpc == null || net == null) return;

            if (_listening != rpc)
            {
                _listening = rpc;
                // A new RPC object means a new connection; asking again does not wait for the old
                // timer.
                _askedAt = float.MinValue;

                // A new world must not act on the names heard in the previous one.
                if (ShelfBook.Set(null, null)) MenuTabs.Refresh();

                // Only clients listen; the server answers the request itself.
                if (!net.IsServer()) rpc.Register<ZPackage>("Briledex_Shelves", OnShelves);
            }

            // Asks at most once every ten seconds, and only with a local player in the world and
            // no answer yet.
            if (net.IsServer() || Heard || Player.m_localPlayer == null || Time.time - _askedAt < AskEvery) return;
            _askedAt = Time.time;
            rpc.InvokeRoutedRPC("Briledex_AskShelves");
        }

        private static void OnShelves(long sender, ZPackage pkg)
        {
            // Own and Choices are shared buffers, filled again on each answer; a packet that fails
            // to unpack changes nothing held.
            if (!ShelfBook.Unpack(pkg, Own, Choices))
            {
                if (!_toldBadPacket)
                    Plugin.Log.LogWarning("Shelves: the server sent them in a format this mod does not read.");
                _toldBadPacket = true;
                return;
            }

            // Worked out before _heardOn is set, since setting it makes Heard true.
            bool first = !Heard;
            _heardOn = ZNet.instance;
            bool changed = ShelfBook.Set(Own, Choices);

            // An answer the same as the one already held changes nothing.
            if (!changed && !first) return;

            // The first answer is logged even when it matches what is held, so each connection
            // logs its names once.
            Plugin.Log.LogInfo("Shelves: the server says " + ShelfBook.OwnCount + " of its own and " +
                ShelfBook.ChoiceCount + " chosen for things.");

            if (!changed) return;

            // What the sorting pass saw before the answer is wrong now, and so is the list it showed.
            SortPass.Recheck(true);
            MenuTabs.Refresh();
        }

        private static readonly List<KeyValuePair<int, string>> Own = new List<KeyValuePair<int, string>>();
        private static readonly List<KeyValuePair<string, int>> Choices = new List<KeyValuePair<string, int>>();

        // The first tick asks even with the clock not yet running.
        private static float _askedAt = float.MinValue;
    }
}
