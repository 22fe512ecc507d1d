using System;
using System.Collections.Generic;
using System.Reflection;
using Briledex.Core;
using Briledex.Core.Net;
using UnityEngine;

namespace Briledex.Server;

/// <summary>
/// A call of ours, from a client, faster than a player could press a button.
/// </summary>
internal static class Throttle
{
    /// <summary>What one of ours is allowed, and how it is paid for.</summary>
    private sealed class Budget
    {
        internal readonly int Burst;
        internal readonly float Every;

        /// <summary>
        /// Whether the answer is large, so asking is also refused while too much is still on its way to that client.
        /// </summary>
        internal readonly bool Big;

        internal Budget(int burst, float every, bool big = false)
        {
            Burst = burst;
            Every = every;
            Big = big;
        }

        internal string Say() => Burst + " at once, then one " + (Every == 1f ? "a second" : "per " + Every + " s");
    }

    /// <summary>What one client has spent of one method's budget.</summary>
    private sealed class Bucket
    {
        internal float Tokens;
        internal float At;
        internal float SaidAt = float.NegativeInfinity;

        /// <summary>Refused since one last said so — the next to say so counts them instead of writing them, so a burst is one line and a figure.</summary>
        internal int Unsaid;

        /// <summary>Who it is, as last written to the log.</summary>
        internal string Who;
    }

    private struct Key : IEquatable<Key>
    {
        internal readonly long Peer;
        internal readonly int Method;

        internal Key(long peer, int method)
        {
            Peer = peer;
            Method = method;
        }

        public bool Equals(Key other) => Peer == other.Peer && Method == other.Method;
        public override bool Equals(object obj) => obj is Key other && Equals(other);
        /// <summary>
        /// Multiply by 31 before adding the method, so the same peer's methods land on different
        /// hashes.
        /// </summary>
        public override int GetHashCode() => Peer.GetHashCode() * 31 + Method;
    }

    /// <summary>The most, in bytes, that may be on its way to a client before a big ask is refused.</summary>
    private const int MaxBacklog = 1 << 20;

    /// <summary>What a call of ours without a budget of its own is allowed.</summary>
    private static readonly Budget Common = new Budget(10, 1f);

    private static readonly Dictionary<int, Budget> Budgets = new Dictionary<int, Budget>
    {
        [Rpc.AskBuilds.GetStableHashCode()] = new Budget(10, 1f, big: true),
        [Rpc.GetBuild.GetStableHashCode()] = new Budget(10, 1f, big: true),
        [Rpc.PutBuild.GetStableHashCode()] = new Budget(5, 10f),
    };

    /// <summary>Every call of the mod's own, by hash, with its name.</summary>
    private static readonly Dictionary<int, string> Ours = Named();

    private static readonly Dictionary<Key, Bucket> Buckets = new Dictionary<Key, Bucket>();

    /// <summary>When everything stale was last let go.</summary>
    private static float _sweptAt;

    /// <summary>How often, at most, a refusal is written to the log and stale buckets are let go.</summary>
    private const float TellEvery = 60f;

    internal static bool Limits(int method) => Ours.ContainsKey(method);

    internal static bool Allow(ZNetPeer peer, int method) => Allow(peer, method, Time.realtimeSinceStartup);

    internal static bool Allow(ZNetPeer peer, int method, float now)
    {
        Sweep(now);

        var budget = BudgetOf(method);
        // A missing peer falls into one shared bucket under uid 0 for each method.
        var key = new Key(peer?.m_uid ?? 0, method);
        if (!Buckets.TryGetValue(key, out var bucket))
        {
            // A new bucket starts full, so a first burst of Burst calls passes at once.
            bucket = new Bucket { Tokens = budget.Burst, At = now };
            Buckets.Add(key, bucket);
        }

        // Rate is checked before backlog, so a big ask refused for backlog has still spent its
        // token.
        if (!Take(bucket, budget, now))
        {
            Dropped(bucket, peer, method, "faster than a player could: " + budget.Say(), now);
            return false;
        }

        // A method whose answer is big is also refused while too much is still on its way to that client.
        var backlog = budget.Big ? Backlog(peer) : 0;
        // Only Big budgets read the send queue; the rest have backlog 0 and never fail here.
        if (backlog > MaxBacklog)
        {
            Dropped(bucket, peer, method, "while " + (backlog / 1024) + " KB are still on their way to it", now);
            return false;
        }

        return true;
    }

    internal static string Describe() =>
        "Throttle: a call of ours from a client — " + Common.Say() + "; " + Rpc.PutBuild + " " + BudgetOf(Rpc.PutBuild.GetStableHashCode()).Say() +
        "; " + Rpc.AskBuilds + " and " + Rpc.GetBuild + " not while over " + MaxBacklog / 1024 + " KB are on their way to that client.";

    /// <returns>Whether there was a token to spend, paid for from the time since it was last spent.</returns>
    private static bool Take(Bucket bucket, Budget budget, float now)
    {
        // Refill is paid from the time since the last call: with Burst 5 and Every 10, 25 s idle
        // after spending all five gives 2.5 tokens, and the sum is capped at Burst.
        bucket.Tokens = Math.Min(budget.Burst, bucket.Tokens + (now - bucket.At) / budget.Every);
        // At moves on even when the call is refused, so refused calls still pay for the time they
        // covered.
        bucket.At = now;
        // A fractional token is not enough: 0.5 left means a refusal until another half of Every
        // has passed.
        if (bucket.Tokens < 1f)
        {
            return false;
        }

        bucket.Tokens -= 1f;
        return true;
    }

    /// <summary>A refusal to answer, kept to one line a minute and a count of the rest.</summary>
    private static void Dropped(Bucket bucket, ZNetPeer peer, int method, string why, float now)
    {
        // Within a minute of the last line, a refusal is only counted; SaidAt starts at minus
        // infinity so the first one is always written.
        if (now - bucket.SaidAt < TellEvery)
        {
            bucket.Unsaid++;
            return;
        }

        // Who is kept so that Sweep can name the sender later without the peer.
        bucket.Who = Senders.Who(peer);
        Plugin.Log.LogWarning("Throttle: " + Ours[method] + " from " + bucket.Who + " dropped, " + why +
            (bucket.Unsaid > 0 ? "; " + bucket.Unsaid + " more since the last word" : "") + ". The next ones this minute are only counted.");
        bucket.SaidAt = now;
        bucket.Unsaid = 0;
    }

    /// <summary>Lets a client's bucket go once it is over and refilled — otherwise there is one of them per client that has ever asked.</summary>
    private static void Sweep(float now)
    {
        // Sweeping runs at most once per TellEvery, whatever the call rate, and _sweptAt starts at
        // zero.
        if (now - _sweptAt < TellEvery)
        {
            return;
        }

        _sweptAt = now;
        List<Key> gone = null;
        foreach (var pair in Buckets)
        {
            var bucket = pair.Value;
            // Counts left unsaid for a minute are written here, so a burst that stops still gets
            // its figure in the log.
            if (bucket.Unsaid > 0 && now - bucket.SaidAt >= TellEvery)
            {
                Plugin.Log.LogWarning("Throttle: " + bucket.Unsaid + " more " + Ours[pair.Key.Method] + " from " + bucket.Who + " dropped in the last minute.");
                bucket.SaidAt = now;
                bucket.Unsaid = 0;
            }

            var budget = BudgetOf(pair.Key.Method);
            // Nothing spent on it for as long as a whole burst takes to refill.
            if (bucket.Unsaid == 0 && now - bucket.At >= budget.Burst * budget.Every)
            {
                gone ??= new List<Key>();
                gone.Add(pair.Key);
            }
        }

        // Keys are removed after the loop, since a Dictionary cannot be changed while it is being
        // enumerated.
        if (gone != null)
        {
            foreach (var key in gone)
            {
                Buckets.Remove(key);
            }
        }
    }

    private static Budget BudgetOf(int method) => Budgets.TryGetValue(method, out var budget) ? budget : Common;

    /// <summary>How much is still queued to be sent to that client.</summary>
    private static int Backlog(ZNetPeer peer) => peer?.m_socket == null ? 0 : peer.m_socket.GetSendQueueSize();

    /// <summary>
    /// The method numbers that are the mod's own, by the names in <see cref="Rpc"/> themselves — added to, there, once, not mirrored here.
    /// </summary>
    private static Dictionary<int, string> Named()
    {
        var named = new Dictionary<int, string>();
        foreach (var field in typeof(Rpc).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // Only string constants count; their stable hashes are the method numbers Allow is
            // given.
            if (field.IsLiteral && field.FieldType == typeof(string))
            {
                var name = (string)field.GetRawConstantValue();
                named[name.GetStableHashCode()] = name;
            }
        }

        return named;
    }
}
