using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using UnityEngine;
using Briledex.Core.Net;
using Briledex.Core.Ui;

namespace Briledex.Players
{
    // whose turn a frame is, and how long the slow passes take

    internal static class FrameTurn
    {
        // a pass that takes longer than this is counted as slow
        private const double SlowMs = 8;
        // a place's slow passes are told once a minute at most, with how many there were
        // since the last word and the longest of them
        private const float TellEvery = 60f;

        /// <summary>
        /// -1 so the first frame, frameCount 0 included, is always taken
        /// </summary>
        private static int _taken = -1;

        // true once a frame: the first caller of a frame takes it
        internal static bool Take()
        {
            var frame = UnityEngine.Time.frameCount;
            if (_taken == frame) { return false; }
            _taken = frame;
            return true;
        }

        private sealed class Slow
        {
            internal int Count;
            internal double Longest;
            internal float ToldAt = float.MinValue;
        }

        private static readonly Dictionary<string, Slow> Slows = new Dictionary<string, Slow>();

        internal static long Started()
        {
            return Stopwatch.GetTimestamp();
        }

        internal static void Done(string what, long started)
        {
            // stopwatch ticks to milliseconds; e.g. 80 000 ticks at 10 MHz is 8 ms, which counts
            // as slow
            var ms = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            if (ms < SlowMs) { return; }

            Slow slow;
            if (!Slows.TryGetValue(what, out slow))
            {
                slow = new Slow();
                Slows[what] = slow;
            }
            slow.Count++;
            if (ms > slow.Longest) { slow.Longest = ms; }

            // within the minute the pass is only counted; the next word reports the count and
            // longest, then resets them
            if (UnityEngine.Time.time - slow.ToldAt < TellEvery) { return; }
            Plugin.Log.LogInfo("Slow: " + what + " took " + ms.ToString("0") + " ms"
                + (slow.Count > 1 ? " — " + slow.Count + " passes over " + SlowMs.ToString("0")
                    + " ms since the last word, the longest " + slow.Longest.ToString("0") + " ms" : "") + ".");
            slow.ToldAt = UnityEngine.Time.time;
            slow.Count = 0;
            slow.Longest = 0;
        }
    }
}
