using System;
using Briledex.Core;
using Briledex.Core.Net;
using HarmonyLib;
using UnityEngine;

namespace Briledex.Server;

/// <summary>
/// Keeps the world's resource rate key in step with the rule.
/// </summary>
internal sealed class WorldRates
{
    /// <summary>How often, at most, the world is looked at, in seconds.</summary>
    private const float Every = 30f;

    /// <summary>How long a world has been there before it is looked at, in seconds.</summary>
    private const float Settle = 5f;

    private readonly PlayerRules _rules;

    private float _seenAt = -1;
    private float _lookedAt = -1;

    internal WorldRates(PlayerRules rules)
    {
        _rules = rules;

        // A changed rule is looked at on the next tick.
        _rules.Changed += () => _lookedAt = -1;
    }

    internal static string Describe() =>
        "Resource rate: the rule world_resource_rate goes into the world as the game's own key, and 100 takes the key off.";

    internal void Tick()
    {
        var net = ZNet.instance;
        var zones = ZoneSystem.instance;
        // Only a server with a world has a key to keep; clients and the menu do nothing.
        if (net == null || !net.IsServer() || zones == null || ZNet.World == null)
        {
            // No world to look at: the wait starts over once there is one.
            _seenAt = -1;
            return;
        }

        var now = Time.realtimeSinceStartup;
        // The first tick with a world starts the Settle wait; later ticks keep that start.
        _seenAt = _seenAt < 0 ? now : _seenAt;
        if (now - _seenAt < Settle)
        {
            return;
        }

        // A negative _lookedAt means never looked, or a rule changed, so the check runs at once.
        if (_lookedAt >= 0 && now - _lookedAt < Every)
        {
            return;
        }

        // Marked before the work, so a world already in step is not looked at again for Every
        // seconds.
        _lookedAt = now;

        var wanted = _rules.LimitOf(Limits.ResourceRate);
        var current = zones.GetGlobalKey(GlobalKeys.ResourceRate, out var rate);
        // The default rule is shown by having no key at all, not by a key holding the default.
        if (wanted == Limits.ResourceRate.Default)
        {
            if (!current)
            {
                return;
            }

            zones.RemoveGlobalKey(GlobalKeys.ResourceRate);
            Plugin.Log.LogInfo("Resource rate: the game's own again, the world's key taken off.");
            return;
        }

        // The key is compared rounded, so a stored 99.6 counts as 100 and is not written again.
        if (current && Mathf.RoundToInt(rate) == wanted)
        {
            return;
        }

        zones.SetGlobalKey(GlobalKeys.ResourceRate, wanted);
        Plugin.Log.LogInfo("Resource rate: " + wanted + "% (was " + (current ? Mathf.RoundToInt(rate) + "%" : "the game's own") + ").");
    }
}

/// <summary>What a world is made with when there isn't one yet, if a seed is set in the config.</summary>
[HarmonyPatch(typeof(World), "GenerateSeed")]
internal static class WorldSeed
{
    private const int Longest = 10;

    /// <summary>The seed setting, bound from the plugin's config.</summary>
    private static BepInEx.Configuration.ConfigEntry<string> _seed;

    /// <summary>Binds the seed setting in the given config.</summary>
    internal static void Bind(BepInEx.Configuration.ConfigFile config)
    {
        _seed = config.Bind("Мир", "Сид", "",
            "С каким сидом создать мир, если его ещё нет. Пусто — случайный, как у игры. Существующий мир не трогается никогда: сид берётся только в миг создания. Обнулить мир на той же карте — отложить папку мира и перезапустить. До десяти знаков.");
    }

    internal static string Describe() => "World seed: " +
        (Wanted(out var seed) ? "a new world is made with «" + seed + "» from the config" : "a new world gets a random one, as the game's") + "; a world that exists keeps its own.";

    /// <returns>Whether the config holds a seed the game can be given.</returns>
    private static bool Wanted(out string seed)
    {
        // A missing config entry reads as empty, and surrounding spaces are not part of the seed.
        seed = (_seed?.Value ?? "").Trim();
        if (seed.Length == 0)
        {
            return false;
        }

        // Longer seeds are refused rather than cut, so the world never gets a seed unlike the one
        // written.
        if (seed.Length <= Longest)
        {
            return true;
        }

        Plugin.Log.LogWarning("World seed: «" + seed + "» is longer than the game's " + Longest + " letters — a random one instead.");
        return false;
    }

    /// <summary>
    /// Returning false skips the game's own GenerateSeed and hands it our seed; true lets it make a
    /// random one.
    /// </summary>
    private static bool Prefix(ref string __result)
    {
        if (!Wanted(out var seed))
        {
            return true;
        }

        __result = seed;
        Plugin.Log.LogInfo("World seed: creating with «" + seed + "» from config.");
        return false;
    }
}
