/*
 * Keeps one wind setting on the server, changed only by admins through a routed call and sent to
 * players. Tick must be called repeatedly: each time a new ZRoutedRpc instance appears it
 * registers the ask and set handlers on it. OnSet checks the sender through Senders, bounds the
 * values, stores them, applies them to the server's own EnvMan, then broadcasts the new state.
 * OnAsk answers with whatever is stored, which starts as off with zero angle and power.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using Briledex.Core.Net;

namespace Briledex.Server
{
    // The wind an admin sets is kept by the server and sent to every player; a player who asks
    // gets the current setting.
    internal sealed class SharedWind
    {
        private bool _on;
        private float _angle;
        private float _power;
        private ZRoutedRpc _listening;

        internal static string Describe()
        {
            return "Wind: what an admin sets reaches every player; the world's own until one does.";
        }

        /// <summary>
        /// Registers only when the instance differs from the last one seen, so every new instance
        /// gets its handlers exactly once.
        /// </summary>
        internal void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _listening) return;
            _listening = rpc;
            rpc.Register("Briledex_AskWind", new Action<long>(OnAsk));
            rpc.Register<ZPackage>("Briledex_SetWind", new Action<long, ZPackage>(OnSet));
        }

        private void OnAsk(long sender)
        {
            // The reply goes to the peer Senders.SenderPeer gives, not to the sender argument;
            // when it gives 0 nothing is sent.
            long peer = Senders.SenderPeer();
            if (peer != 0) ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Briledex_Wind",
                Briledex.Core.Net.Wind.Pack(_on, _angle, _power));
        }

        private void OnSet(long sender, ZPackage pkg)
        {
            bool on;
            float angle, power;
            if (!Briledex.Core.Net.Wind.Unpack(pkg, out on, out angle, out power)) return;
            string who;
            if (!Senders.FromAdmin(out who)) { Plugin.Log.LogWarning("Wind asked by " + who + ", who is not an admin — refused."); return; }
            Briledex.Core.Net.Wind.Bound(ref angle, ref power);
            // An unchanged setting only answers the asker: off matching off counts as equal
            // whatever the angle, while on needs both values approximately equal after Bound.
            if (on == _on && (!on || (Mathf.Approximately(angle, _angle) && Mathf.Approximately(power, _power))))
            {
                OnAsk(sender);
                return;
            }
            _on = on;
            // When off, angle and power are stored as zero, so later comparisons and packs see 0,
            // 0.
            _angle = on ? angle : 0f;
            _power = on ? power : 0f;
            Plugin.Log.LogInfo("Wind for everyone: " + (on ? angle.ToString("F0") + "° at " + power.ToString("F2") : "the world's own")
                + ", set by " + who + ".");
            EnvMan env = EnvMan.instance;
            if (env != null)
            {
                if (on) env.SetDebugWind(angle, power);
                else if (env.m_debugWind) env.ResetDebugWind();
            }
            // Target 0 sends the new state to every player, not only the one who set it.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, "Briledex_Wind", Briledex.Core.Net.Wind.Pack(_on, _angle, _power));
        }
    }
}
