using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Briledex.Core;
using Briledex.Core.Net;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Briledex.Server
{
    /// <summary>Rules for players on this server — switches and numbers, kept in the server's config, sent to whoever asks and to everyone when an admin changes one.</summary>
    internal sealed class PlayerRules
    {
        /// <summary>
        /// The routed RPC object these handlers were last registered on; compared by reference in
        /// Tick.
        /// </summary>
        private ZRoutedRpc _listening;

        /// <summary>
        /// Raised after every broadcast of the rules, whichever path caused it.
        /// </summary>
        internal event Action Changed;

        /// <summary>Switches a rule may name, by key — each bound in the server's config as one switch. Only these may be changed from the mod.</summary>
        private readonly Dictionary<string, ConfigEntry<bool>> _switches = new Dictionary<string, ConfigEntry<bool>>();

        /// <summary>Numbers a rule may name, by key — each bound in the server's config. Only these may be changed from the mod.</summary>
        private readonly Dictionary<string, ConfigEntry<int>> _limits = new Dictionary<string, ConfigEntry<int>>();

        /// <summary>Raised when an admin in the game changes a rule: its key and the value now in force.</summary>
        internal event Action<string, string> ChangedInGame;

        internal PlayerRules(ConfigEntry<bool> playersPay, ConfigEntry<bool> playersChests,
                             ConfigEntry<bool> playersShare, ConfigEntry<bool> playersLevel,
                             ConfigEntry<bool> playersRoad, ConfigEntry<bool> playersClear,
                             ConfigEntry<bool> playersRepairPay, ConfigFile config)
        {
            // These keys are what clients and admins send; renaming one refuses every set under
            // the old key.
            _switches["players_pay"] = playersPay;
            _switches["players_chests"] = playersChests;
            _switches["players_share"] = playersShare;
            _switches["players_level"] = playersLevel;
            _switches["players_road"] = playersRoad;
            _switches["players_clear"] = playersClear;
            _switches["players_repair_pay"] = playersRepairPay;
            foreach (Limit limit in Limits.All)
            {
                // Each limit is bound under its own group and config key, with its bounds and
                // meaning written into the config's description.
                _limits[limit.Key] = config.Bind(limit.Group, limit.ConfigKey, limit.Default,
                    limit.Title + ", " + limit.Unit + ": от " + limit.Min + " до " + limit.Max +
                    (limit.Zero != null ? "; 0 — " + limit.Zero : "") + ". " + limit.About +
                    " Меняется и из игры: «АДМИНКА» → «" + limit.Group + "», и на сайте.");
            }
        }

        /// <summary>Whether players may put builds on the server.</summary>
        internal bool PlayersShare { get { return _switches["players_share"].Value; } }

        /// <summary>What this limit now comes to on the server — the config's number held inside the limit's bounds, or its default when it is not bound.</summary>
        internal int LimitOf(Limit limit)
        {
            ConfigEntry<int> entry;
            // A hand-edited config value outside the bounds is clamped here, so the stored number
            // and the one in force can differ, e.g. Min 1, Max 10, stored 50, in force 10.
            return _limits.TryGetValue(limit.Key, out entry) ? Mathf.Clamp(entry.Value, limit.Min, limit.Max) : limit.Default;
        }

        /// <summary>
        /// RPCs exist only from the first session on — from then every one may ask. Once.
        /// </summary>
        internal void Tick()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null || routed == _listening) return;
            _listening = routed;
            // Rules are asked for and set on clients and server alike, unlike places, which only
            // the server answers.
            routed.Register("Briledex_AskRules", OnAsk);
            routed.Register<string, string>("Briledex_SetRule", OnSet);
            Plugin.Log.LogInfo("Rules for players: " + Describe() + ".");
        }

        /// <summary>Every rule and value as it now is on this server — switches as 1 or 0, limits as whole numbers.</summary>
        internal Dictionary<string, string> Values()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (KeyValuePair<string, ConfigEntry<bool>> entry in _switches)
                values[entry.Key] = entry.Value.Value ? "1" : "0";
            foreach (Limit limit in Limits.All)
                values[limit.Key] = LimitOf(limit).ToString(CultureInfo.InvariantCulture);
            return values;
        }

        /// <summary>
        /// Rules named by their keys, each set rather than toggled. The caller checks who asks before this is called; what it adopts is still only what those names say: a switch reads as nothing but 1 or 0, a limit as nothing but a whole number inside its own bounds.
        /// </summary>
        internal bool Apply(IEnumerable<KeyValuePair<string, string>> values, string from)
        {
            List<string> changed = new List<string>();
            foreach (KeyValuePair<string, string> entry in values)
            {
                string said, why;
                Outcome outcome = Set(entry.Key, entry.Value, out said, out why);
                // Only real changes are listed; a value equal to the one in force counts as Same
                // and is neither logged nor broadcast.
                if (outcome == Outcome.Changed) changed.Add(entry.Key + " " + entry.Value);
                else if (outcome == Outcome.Refused && why != null) Plugin.Log.LogWarning("Rule from " + from + ": " + why);
            }
            // With nothing changed there is no log line and no broadcast.
            if (changed.Count == 0) return false;
            Plugin.Log.LogInfo("Rules for players changed by " + from + " (" + string.Join(", ", changed.ToArray()) + "): " + Describe() + ".");
            Tell();
            return true;
        }

        private string Describe()
        {
            List<string> limits = new List<string>();
            foreach (Limit limit in Limits.All) limits.Add(limit.Key + " " + LimitOf(limit));
            return
                (_switches["players_pay"].Value ? "players pay for their builds" : "players build free") +
                (_switches["players_chests"].Value ? " (from the bag and the chests nearby)" : " (from the bag only)") +
                (_switches["players_share"].Value ? ", may put builds on the server" : ", may not put builds on the server") +
                (_switches["players_level"].Value ? ", may level the ground" : ", may not level the ground") +
                (_switches["players_road"].Value ? (_switches["players_clear"].Value ? ", may lay roads clearing their way" : ", may lay roads") : ", may not lay roads") +
                (_switches["players_repair_pay"].Value ? ", and pay for fuel when mending" : ", and get fuel free when mending") +
                "; limits: " + string.Join(", ", limits.ToArray());
        }

        private ZPackage Packet()
        {
            Dictionary<string, string> values = Values();
            // The build marker travels only in the packet; Values leaves it out, so it is never
            // treated as a rule.
            values["server_build"] = Build.Here;
            return Rules.Pack(values);
        }

        private void Tell()
        {
            // Peer 0 sends the rules to everyone; with no RPC object yet the broadcast is skipped,
            // but Changed still fires.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "Briledex_Rules", Packet());
            if (Changed != null) Changed();
        }

        /// <summary>
        /// Any peer may ask for the rules, with no admin check; reading is open and only setting is
        /// guarded.
        /// </summary>
        private void OnAsk(long sender) { ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Briledex_Rules", Packet()); }

        /// <summary>A name not among the rules is refused, a switch may be 1 or 0 and only 1 or 0, a limit only a whole number from its own bounds.</summary>
        private void OnSet(long sender, string key, string value)
        {
            string name;
            if (!Senders.FromAdmin(out name))
            {
                Plugin.Log.LogWarning("Rule " + key + " = " + value + " asked by " + name + ", who is not an admin — refused.");
                return;
            }
            string said, why;
            Outcome outcome = Set(key, value, out said, out why);
            // A Same outcome still logs and broadcasts here, unlike in Apply, but ChangedInGame
            // fires only on a real change.
            if (outcome == Outcome.Refused) { Plugin.Log.LogWarning("Rule asked by " + name + ": " + why); return; }
            Plugin.Log.LogInfo("Rules for players changed by " + name + ": " + Describe() + ".");
            Tell();
            if (outcome == Outcome.Changed && ChangedInGame != null) ChangedInGame(key, said);
        }

        /// <summary>Applies one rule by its key — switch or limit — and tells what ended up in force, or why it was refused when the name is none of the rules or the value is none of what is asked. Applying never tells the world — that is up to the caller.</summary>
        private Outcome Set(string key, string value, out string said, out string why)
        {
            said = null;
            why = null;
            if (key == null)
            {
                why = "a rule with no key — refused.";
                return Outcome.Refused;
            }
            ConfigEntry<bool> entry;
            if (_switches.TryGetValue(key, out entry))
            {
                // Only the exact strings "1" and "0" are accepted; "true" and " 1" are refused.
                if (value != "1" && value != "0")
                {
                    why = key + " = " + value + " is neither 1 nor 0 — refused.";
                    return Outcome.Refused;
                }
                said = value;
                bool asked = value == "1";
                // Said is set even when nothing changes, so the caller learns the value in force
                // either way.
                if (entry.Value == asked) return Outcome.Same;
                entry.Value = asked;
                return Outcome.Changed;
            }
            foreach (Limit limit in Limits.All)
            {
                if (limit.Key != key) continue;
                // ReadLimit decides whether the text is a whole number inside the bounds; a null
                // result means refusal.
                int? n = Rules.ReadLimit(limit, value);
                if (n == null)
                {
                    why = key + " = " + value + " is not a whole number from " + limit.Min + " to " + limit.Max + " — refused.";
                    return Outcome.Refused;
                }
                said = n.Value.ToString(CultureInfo.InvariantCulture);
                // The check is against the clamped value, so storing a number equal to the clamped
                // one is reported as Same and leaves an out-of-range config entry as it is.
                if (LimitOf(limit) == n.Value) return Outcome.Same;
                // The key is known to be bound because the limits were all bound from Limits.All
                // in the constructor.
                _limits[key].Value = n.Value;
                return Outcome.Changed;
            }
            why = key + " is not a rule this server knows — refused.";
            return Outcome.Refused;
        }

        private enum Outcome { Changed, Same, Refused }
    }
}
