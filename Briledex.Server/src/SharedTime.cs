/*
 * Lets an admin move the world clock forward or back by a bounded number of game hours through a
 * routed RPC and answers the sender with the outcome. Tick registers the handler once per RPC
 * instance; OnSkip checks rights, the number and that a clock exists, then clamps, applies and
 * reports the actual move.
 */
using System;

namespace Briledex.Server
{
    internal sealed class SharedTime
    {
        private const float MaxHours = 240f;

        private ZRoutedRpc _listening;

        internal static string Describe()
        {
            return "World time: an admin moves it by up to " + Hours(MaxHours) +
                   " game hours either way, never below the world's start.";
        }

        internal void Tick()
        {
            var rpc = ZRoutedRpc.instance;
            // Registers again only when a new RPC instance appears.
            if (rpc == null || rpc == _listening) return;
            _listening = rpc;
            rpc.Register<float>("Briledex_SkipTime", OnSkip);
        }

        private static void OnSkip(long sender, float hours)
        {
            bool admin = Senders.FromAdmin(out var who);
            if (!admin)
            {
                Plugin.Log.LogWarning("World time moved by " + Hours(hours) + " game hours, asked by " +
                                      who + ", who is not an admin — refused.");
                Answer(Core.Net.WorldClock.Outcome.NotAdmin, 0f);
                return;
            }
            // NaN and infinities are refused before clamping, which could not bound them.
            if (float.IsNaN(hours) || float.IsInfinity(hours))
            {
                Plugin.Log.LogWarning("World time: " + who + " asked to move it by no number — refused.");
                Answer(Core.Net.WorldClock.Outcome.NoNumber, 0f);
                return;
            }
            var net = ZNet.instance;
            double perHour = Core.Net.WorldClock.SecondsPerHour();
            // A seconds-per-hour of zero or less would make the move and the reported hours
            // meaningless.
            if (net == null || perHour <= 0d)
            {
                Plugin.Log.LogWarning("World time: " + who + " asked to move it, and there is no world up " +
                                      "to count a day by.");
                Answer(Core.Net.WorldClock.Outcome.NoClock, 0f);
                return;
            }
            // Clamped here too: a modified client must not move the clock any further.
            hours = Math.Max(-MaxHours, Math.Min(MaxHours, hours));
            double was = net.GetTimeSeconds();
            // Never below zero: at 100 s with 50 s per hour, asking -10 hours sets 0 s and reports
            // a move of -2 hours.
            double now = Math.Max(0d, was + hours * perHour);
            net.SetNetTime(now);
            float moved = (float)((now - was) / perHour);
            Plugin.Log.LogInfo("World time moved by " + Hours(moved) + " game hours (" +
                               (now - was).ToString("0", System.Globalization.CultureInfo.InvariantCulture) +
                               " s, a game hour being " +
                               perHour.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) +
                               " s), now day " + Core.Net.WorldClock.DayAt(now) +
                               ", by " + who + ".");
            Answer(Core.Net.WorldClock.Outcome.Moved, moved);
        }

        /// <summary>
        /// Answers the current RPC sender with the outcome, the hours moved and the day and GoneAt
        /// at the present time, or 0 s when no world is up.
        /// </summary>
        private static void Answer(Core.Net.WorldClock.Outcome outcome, float hours)
        {
            var peer = Senders.SenderPeer();
            if (peer == 0L) return;
            var net = ZNet.instance;
            double seconds = net != null ? net.GetTimeSeconds() : 0d;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Briledex_SkipTimeAnswer",
                (int)outcome, hours, Core.Net.WorldClock.DayAt(seconds), Core.Net.WorldClock.GoneAt(seconds));
        }

        private static string Hours(float hours)
        {
            return hours.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
