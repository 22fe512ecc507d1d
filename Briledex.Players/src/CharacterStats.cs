using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Globalization;
using System.Text;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;
using Briledex.Core;
using Briledex.Core.Net;
using Briledex.Core.Ui;

namespace Briledex.Players
{
    /// <summary>
    /// client half of the per-character sheet: asks the server for it, keeps it per ZNet, and lays
    /// it onto the local body whenever that body changes
    /// </summary>
    internal static class CharacterStats
    {
        /// <summary>
        /// seconds between asks while no sheet has been heard on the current ZNet
        /// </summary>
        private const float AskEvery = 10f;

        // first ask of a session, back dated so the next sweep
        // asks straight away instead of waiting the window out
        private static float _askedAt = float.MinValue;
        // the rpc listened on, and the ZNet the sheet arrived on
        private static ZRoutedRpc _listening;
        private static ZNet _heardOn;
        // which body the sheet is laid onto
        private static Player _laidOn;

        // so a server that sends the numbers in a format this mod does not read
        // is said of once, not at every sheet
        private static bool _toldBadPacket;

        // the sheet only counts for the ZNet that sent it
        private static bool Heard => _heardOn != null && _heardOn == ZNet.instance;

        // the sheet that counts right now, or none
        private static StatSheets.Sheet Now => Heard ? _sheet : null;

        // the game's own numbers, off the character's prefab, for the Информация page to compare
        // against — each field read on its own, none of ours touched
        private static Player Prefab
        {
            // null before the scene exists or when it has no "Player" prefab; callers then skip
            // laying or leave the game's numbers out of the page
            get
            {
                var scene = ZNetScene.instance;
                var prefab = scene != null ? scene.GetPrefab("Player") : null;
                return prefab != null ? prefab.GetComponent<Player>() : null;
            }
        }

        /// <summary>
        /// runs every frame; order matters: register first, then wait for a body, then ask or lay
        /// </summary>
        internal static void Tick()
        {
            var rpc = ZRoutedRpc.instance;
            var znet = ZNet.instance;
            // no body of ours on a server: its numbers are the server's to set
            if (rpc == null || znet == null || znet.IsServer()) { return; }

            // a new ZRoutedRpc means a new connection, so the handler is registered on it and the
            // ask clock is reset so it asks at once
            if (_listening != rpc)
            {
                rpc.Register<ZPackage>("Briledex_MyStats", OnSheet);
                _listening = rpc;
                _askedAt = float.MinValue;
            }

            var player = Player.m_localPlayer;
            // no body of ours: asked as soon as one comes, and the sheet already heard
            // is laid onto that new body
            if (player == null) { return; }

            // still unheard on this ZNet: asks at most once every AskEvery seconds, e.g. asked at
            // 3s, the next ask is not before 13s
            if (!Heard)
            {
                if (Time.time - _askedAt < AskEvery) { return; }
                _askedAt = Time.time;
                rpc.InvokeRoutedRPC("Briledex_AskMyStats");
                return;
            }

            // a body the sheet has not been laid onto yet gets it now
            if (player != _laidOn && _sheet.Any) { Lay(player); }
        }

        /// <summary>
        /// -1 in a field means the server sets nothing there; Any is read as "sets at least one"
        /// </summary>
        private static StatSheets.Sheet _sheet = new StatSheets.Sheet();

        /// <summary>
        /// a sheet that cannot be unpacked leaves the last good one in place
        /// </summary>
        private static void OnSheet(long sender, ZPackage pkg)
        {
            var laid = StatSheets.UnpackSheet(pkg);
            if (laid == null)
            {
                if (!_toldBadPacket)
                {
                    Plugin.Log.LogWarning("The server sent the character's numbers in a format this mod does not read.");
                }
                // set either way so only the first bad packet is logged for the session
                _toldBadPacket = true;
                return;
            }

            // the first sheet on a ZNet is compared against an empty sheet, so a first sheet that
            // sets something is always laid and announced
            var first = !Heard;
            var old = first ? new StatSheets.Sheet() : _sheet;

            // stored and bound to this ZNet before the Same check, so a repeat of the same sheet
            // still counts as heard
            _sheet = laid;
            _heardOn = ZNet.instance;

            // unchanged numbers: nothing laid, logged or shown again
            if (laid.Same(old)) { return; }

            var player = Player.m_localPlayer;
            // with no body yet, Tick lays the sheet once one appears, since _laidOn will differ
            if (player != null) { Lay(player); }

            Plugin.Log.LogInfo("Character stats from the server: " + StatSheets.Describe(laid) + ".");

            if (player != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, first
                    ? "Твоему персонажу здесь задано: " + StatSheets.Say(laid)
                    : laid.Any
                        ? "Админ задал твоему персонажу: " + StatSheets.Say(laid)
                        : "Админ вернул твоему персонажу числа игры");
            }

            MenuTabs.Refresh();
        }

        // lays the sheet onto a body, the game's own numbers wherever the sheet sets none
        private static void Lay(Player player)
        {
            // without the prefab there is nothing to fall back to for unset fields, so the body is
            // left as it is and _laidOn stays unset for a later try
            var prefab = Prefab;
            if (prefab == null) { return; }

            // every field is written, so a field the server stops setting goes back to the game's
            // value rather than keeping the old one
            player.m_baseHP = _sheet.Hp != StatSheets.Unset ? _sheet.Hp : prefab.m_baseHP;
            player.m_baseStamina = _sheet.Stamina != StatSheets.Unset ? _sheet.Stamina : prefab.m_baseStamina;
            player.m_maxCarryWeight = _sheet.Carry != StatSheets.Unset ? _sheet.Carry : prefab.m_maxCarryWeight;

            _laidOn = player;
        }

        // eitr added on top of what the game's food gives, for our own body only and
        // only while the player is on the server the sheet came from
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class EitrOnTop
        {
            /// <summary>
            /// only positive eitr is added; 0 and -1 leave the food's value as the game reckons it
            /// </summary>
            private static void Postfix(Player __instance, ref float eitr)
            {
                var sheet = Now;
                if (sheet != null && sheet.Eitr > 0 && __instance == Player.m_localPlayer)
                {
                    eitr += sheet.Eitr;
                }
            }
        }

        // the Информация page reads this: the character's numbers as the server set them,
        // against the game's own — "" when the server set nothing, so the page says nothing
        internal static string About()
        {
            var sheet = Now;
            // "" is what the page takes as "nothing to say"
            if (sheet == null || !sheet.Any) { return ""; }

            var prefab = Prefab;
            var text = new StringBuilder("Админ задал твоему персонажу на этом сервере:");

            if (sheet.Hp != StatSheets.Unset)
            {
                text.Append("\nздоровье без еды ").Append(sheet.Hp)
                    .Append(prefab != null ? " (у игры " + Round(prefab.m_baseHP) + ")" : "");
            }
            if (sheet.Stamina != StatSheets.Unset)
            {
                text.Append("\nвыносливость без еды ").Append(sheet.Stamina)
                    .Append(prefab != null ? " (у игры " + Round(prefab.m_baseStamina) + ")" : "");
            }
            if (sheet.Eitr != StatSheets.Unset)
            {
                text.Append("\nэйтр сверх еды +").Append(sheet.Eitr);
            }
            if (sheet.Carry != StatSheets.Unset)
            {
                text.Append("\nпереносимый вес без пояса ").Append(sheet.Carry)
                    .Append(prefab != null ? " (у игры " + Round(prefab.m_maxCarryWeight) + ")" : "");
            }

            // what the body has now, with the food and belt on it, read back off the game
            var player = Player.m_localPlayer;
            if (player != null)
            {
                text.Append("\nСейчас, с едой и поясом: здоровье ").Append(Round(player.GetMaxHealth()))
                    .Append(", выносливость ").Append(Round(player.GetMaxStamina()))
                    .Append(", эйтр ").Append(Round(player.GetMaxEitr()))
                    .Append(", вес ").Append(Round(player.GetMaxCarryWeight()));
            }

            return text.ToString();
        }

        /// <summary>
        /// invariant culture so the numbers read the same whatever the system locale
        /// </summary>
        private static string Round(float value)
        {
            return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
        }
    }

    // a charge: what a thing costs in runes, asked of the server before the thing goes ahead

    internal sealed class Charge
    {
        // what the charge is called in the messages
        internal readonly string Label;

        // (what, how many, what it comes to by the client's own reckoning)
        private readonly List<Item> _items = new List<Item>();

        internal Charge(string label) { Label = label; }

        /// <summary>
        /// units of 0 or less add nothing; the estimate is widened to long before multiplying so
        /// large counts do not wrap
        /// </summary>
        internal Charge Add(Limit price, int units)
        {
            if (units > 0)
            {
                _items.Add(new Item { Key = price.Key, Units = units, Estimate = (long)price.Value * units });
            }
            return this;
        }

        // a finished build, charged by its pieces: the server's own price when one is known,
        // otherwise the build price plus its price per started hundred pieces
        internal Charge AddServerBuild(string name, int pieces, int own)
        {
            // own below 0 means the server price is not known; e.g. 250 pieces is 3 started
            // hundreds, so PriceBuild + 3 × PriceBuild100
            var estimate = own >= 0
                ? own
                : Limits.PriceBuild.Value + (long)Limits.PriceBuild100.Value * ((pieces + 99) / 100);
            _items.Add(new Item { Key = "build:" + name, Units = pieces, Estimate = estimate });
            return this;
        }

        // what the client thinks it comes to by its own reading of the costs; capped at int
        // since the UI carries a cost as an int
        internal int Cost
        {
            get
            {
                long total = 0;
                foreach (var item in _items) { total += item.Estimate; }
                // a sum past int.MaxValue is shown as int.MaxValue
                return (int)System.Math.Min(total, int.MaxValue);
            }
        }

        /// <summary>
        /// what the server is sent: key and units only, never the estimate, so the price is the
        /// server's to reckon
        /// </summary>
        internal List<KeyValuePair<string, int>> Keys()
        {
            var keys = new List<KeyValuePair<string, int>>(_items.Count);
            foreach (var item in _items) { keys.Add(new KeyValuePair<string, int>(item.Key, item.Units)); }
            return keys;
        }

        private sealed class Item
        {
            internal string Key;
            internal int Units;
            // units × the client's reading of its cost
            internal long Estimate;
        }
    }

    /// <summary>
    /// one charge in flight at a time; an answer is matched to its ask by number
    /// </summary>
    internal static class Charges
    {
        /// <summary>
        /// seconds an ask may wait for an answer before it is given up
        /// </summary>
        private const float Patience = 10f;

        // what an ask is called — the next one always its own
        private static int _counter;
        // the one paid for in flight, and when it was asked
        private static int _asked;
        private static float _askedAt;
        private static Charge _charge;
        private static Action<int> _go;
        // told when the thing does not go ahead
        private static Action<bool> _refused;

        private static ZRoutedRpc _listening;

        // an ask older than the patience no longer holds this one up — otherwise a lost datagram would leave
        // the ride, the build and the map refusing until the next launch
        internal static bool Waiting => _asked != 0 && Time.time - _askedAt < Patience;

        // pays for a charge, then runs the thing — or says no. asPlayer lets an admin pay the way a
        // player would; without it an admin's charge costs nothing. refused is told true when the server
        // said no, false when nothing could be asked or the server did not answer.
        internal static void Pay(Charge charge, Action<int> go, Action<bool> refused = null, bool asPlayer = false)
        {
            // a charge the client reckons at zero or less is never sent; go gets receipt 0,
            // meaning nothing to refund
            if ((Access.IsAdmin && !asPlayer) || charge.Cost <= 0)
            {
                go(0);
                return;
            }

            var rpc = ZRoutedRpc.instance;
            if (rpc == null) { if (refused != null) { refused(false); } return; }

            // a second charge while one is in flight is turned away, not queued
            if (Waiting) { Notice.Say("Жду, что скажет сервер про руны"); if (refused != null) { refused(false); } return; }

            if (rpc != _listening)
            {
                rpc.Register<int, bool, int, int>("Briledex_PayAnswer", OnAnswer);
                _listening = rpc;
            }

            // the counter is pre-incremented so a receipt is never 0, which stands for "nothing
            // paid"
            _asked = ++_counter;
            _askedAt = Time.time;
            _charge = charge;
            _go = go;
            _refused = refused;

            rpc.InvokeRoutedRPC("Briledex_Pay", Payments.PackPay(_asked, charge.Label, charge.Keys()));
            // the timeout is tied to this ask's number, so a later ask is not cancelled by it
            Plugin.Instance.StartCoroutine(GiveUp(_asked));
        }

        // asks the runes back for a charge whose work did not happen; receipt 0 means nothing was paid
        internal static void Refund(int receipt, string label)
        {
            if (receipt == 0) { return; }
            ZRoutedRpc.instance?.InvokeRoutedRPC("Briledex_Refund", receipt);
            Plugin.Log.LogInfo("Asked the runes back for «" + label + "» (ask " + receipt + "): it did not happen.");
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                "Руны за «" + label + "» возвращаются: не вышло");
        }

        // what the server charges for, for the Информация page — null when it charges for nothing at all
        internal static string List()
        {
            var lines = new List<string>();
            foreach (var limit in Limits.Prices)
            {
                if (limit.Value > 0) { lines.Add(limit.Title + " — " + limit.Say(limit.Value)); }
            }
            return lines.Count > 0 ? string.Join("\n", lines.ToArray()) : null;
        }

        private static void OnAnswer(long sender, int ask, bool yes, int cost, int balance)
        {
            // not the one asked about: only a charge that went through means something — the server,
            // after this ask had been given up on, took the runes for the work, and the client has to
            // say that work never happened, so they come back. A refused or zero-cost answer about an
            // ask already given up is noise.
            if (ask != _asked)
            {
                // the server took runes for work the client has dropped, so they are asked back
                if (yes && cost > 0)
                {
                    ZRoutedRpc.instance?.InvokeRoutedRPC("Briledex_Refund", ask);
                    Plugin.Log.LogInfo("The server took " + cost + " runes for ask " + ask + " after it was given up — asked them back.");
                }
                return;
            }

            var charge = _charge;
            var go = _go;
            var refused = _refused;
            // cleared before calling go or refused, so either callback may start a new Pay
            _asked = 0;
            _charge = null;
            _go = null;
            _refused = null;

            if (yes)
            {
                if (cost > 0)
                {
                    Plugin.Log.LogInfo("Paid " + cost + " runes for «" + charge.Label + "», " + balance + " left.");
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                        "−" + Words.Runes(cost) + " за «" + charge.Label + "». Осталось " + balance);
                }
                // go receives the receipt to refund with if the work fails, or 0 when nothing was
                // taken
                go(cost > 0 ? ask : 0);
            }
            else
            {
                Plugin.Log.LogInfo("Not enough runes for «" + charge.Label + "»: " + cost + " asked, " + balance + " held.");
                Notice.Say("Не хватает рун: «" + charge.Label + "» стоит " + Words.Runes(cost) + ", а у тебя " + balance);
                if (refused != null) { refused(true); }
            }
        }

        private static System.Collections.IEnumerator GiveUp(int ask)
        {
            yield return new WaitForSeconds(Patience);
            // already answered or superseded: the answer path has dealt with it
            if (ask != _asked) { yield break; }
            var refused = _refused;
            _asked = 0;
            _charge = null;
            _go = null;
            _refused = null;
            Notice.Say("Сервер не ответил про руны — нажми ещё раз");
            if (refused != null) { refused(false); }
        }
    }
}
