/*
 * Serves an admin rune panel over routed RPCs. Tick registers two handlers: one answers a ledger
 * request with every wallet row, and the other applies a signed grant to one wallet. Each handler
 * works out the calling peer and answers non-admins with NotAdmin. A grant is range-checked before
 * Runes.Grant runs. When a grant moves runes, the wallet's owner is also told, if that owner is a
 * known peer other than the caller.
 */
using System.Collections.Generic;
using System.Linq;
using Briledex.Core.Net;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Briledex.Server
{
    /// <summary>
    /// Admin grants. The panel asks, the server checks that the sender is an admin,
    /// gives or takes runes, and answers with what moved.
    /// </summary>
    internal sealed class RuneGrants
    {
        private readonly Runes _runes;
        /// <summary>
        /// Holds the routed RPC instance that already has the handlers. Tick compares against it by
        /// reference, so the same instance is skipped and a new one is registered again.
        /// </summary>
        private ZRoutedRpc _listening;

        internal RuneGrants(Runes runes)
        {
            _runes = runes;
        }

        internal static string Describe()
        {
            return "Rune grants: an admin sees every wallet and gives or takes up to " + RuneLedger.MostGrant + " runes a press, never below none.";
        }

        /// <summary>
        /// Meant to be called repeatedly. It does nothing until ZRoutedRpc.instance exists, then
        /// registers once per distinct instance.
        /// </summary>
        internal void Tick()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null || ReferenceEquals(routed, _listening)) return;

            _listening = routed;
            routed.Register("Briledex_AskLedger", OnAsk);
            routed.Register<ZPackage>("Briledex_GrantRunes", OnGrant);
        }

        private void OnAsk(long sender)
        {
            // The peer comes from Senders, not from the sender argument. Zero means no peer was
            // resolved, and the request is dropped with no answer.
            long source = Senders.SenderPeer();
            if (source == 0) return;

            string who;
            if (!Senders.FromAdmin(out who))
            {
                Plugin.Log.LogWarning("Runes: " + who + " asked for the ledger and is no admin — refused.");
                ZRoutedRpc.instance.InvokeRoutedRPC(source, "Briledex_Ledger", RuneLedger.PackLedger(RuneLedger.Outcome.NotAdmin, null));
                return;
            }

            List<RuneLedger.Row> rows = _runes.Ledger();
            // An oversized ledger is only logged here; the full list is still handed to
            // PackLedger.
            if (rows.Count > RuneLedger.MostRows)
            {
                Plugin.Log.LogWarning("Runes: the ledger for " + who + " is one package: " + (rows.Count - RuneLedger.MostRows) + " wallets did not fit in it.");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(source, "Briledex_Ledger", RuneLedger.PackLedger(RuneLedger.Outcome.Done, rows));
        }

        private void OnGrant(long sender, ZPackage pkg)
        {
            long source = Senders.SenderPeer();
            string id;
            int amount;
            // An unknown peer or an unreadable package is dropped with no answer.
            if (source == 0 || !RuneLedger.UnpackGrant(pkg, out id, out amount)) return;

            string who;
            if (!Senders.FromAdmin(out who))
            {
                Plugin.Log.LogWarning("Runes: " + who + " tried to move " + amount + " runes of " + id + " and is no admin — refused.");
                Answer(source, RuneLedger.Outcome.NotAdmin, id, null, 0, 0);
                return;
            }
            // Accepted amounts are -10000 to -1 and 1 to 10000; zero is answered as BadAmount too.
            if (amount == 0 || amount > RuneLedger.MostGrant || amount < -RuneLedger.MostGrant)
            {
                Answer(source, RuneLedger.Outcome.BadAmount, id, null, 0, 0);
                return;
            }

            int moved;
            int balance;
            string name;
            long playerPeer;
            // False means id has no wallet. The moved count can differ from the amount asked, and
            // the log line then records both.
            if (!_runes.Grant(id, amount, out moved, out balance, out name, out playerPeer))
            {
                Plugin.Log.LogInfo("Runes: " + who + " asked to move runes of " + id + ", which has no wallet here.");
                Answer(source, RuneLedger.Outcome.NoWallet, id, null, 0, 0);
                return;
            }

            Plugin.Log.LogInfo("Runes: " + who + (moved >= 0 ? " gave " + moved + " to" : " took " + -moved + " from") + " «" + name + "» (" + id + ")" + (moved != amount ? ", asked " + amount : "") + ", now " + balance + ".");
            Answer(source, RuneLedger.Outcome.Done, id, name, moved, balance);

            // Skipping the owner when it equals source avoids sending the admin a second message
            // about the same move.
            if (moved != 0 && playerPeer != 0 && playerPeer != source)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(playerPeer, "Briledex_RunesGranted", RuneLedger.PackGranted(moved, balance));
            }
        }

        private static void Answer(long to, RuneLedger.Outcome outcome, string id, string name, int moved, int balance)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(to, "Briledex_GrantAnswer", RuneLedger.PackAnswer(outcome, id, name, moved, balance));
        }
    }
}
