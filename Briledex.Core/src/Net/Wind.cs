using System;
using Briledex.Core.Ui;
using UnityEngine;

namespace Briledex.Core.Net
{
    /// The wind the server pushes over its players, held through EnvMan's own debug wind. The wind is
    /// an angle and a strength.
    internal static class Wind
    {
        private const int Format = 1;

        /// How often, in seconds, the server is asked until it answers.
        private const float AskEvery = 10f;

        /// The strength a wind is first set to.
        internal const int DefaultStrength = 5;

        /// The most a strength may be set to.
        internal const int MostStrength = 10;

        private static readonly string[] Compass = { "на север", "на северо-восток", "на восток", "на юго-восток", "на юг", "на юго-запад", "на запад", "на северо-запад" };

        private static bool _on;
        private static float _angle;
        private static float _power;
        private static float _askedAt = float.MinValue;

        private static ZNet _heardOn;
        private static ZRoutedRpc _listening;
        private static EnvMan _heldOn;

        /// Whether the server has answered since this game last connected.
        internal static bool Heard {
            get { return _heardOn != null && _heardOn == ZNet.instance; }
        }

        /// Whether EnvMan's wind is the one the server sent.
        internal static bool Held { get { return Heard && _on; } }

        /// The wind's angle in degrees. Only meaningful while <see cref="Heard"/>.
        internal static float Angle { get { return _angle; } }

        /// The strength of the wind, 0 to 1. Only meaningful while <see cref="Heard"/>.
        internal static float Power { get { return _power; } }

        /// The way a wind blows, as a point of the compass, its angle and its strength.
        internal static string Say(float angle, float power)
        {
            // The angle over 45 is rounded and wrapped into 0..8. For example, 350° gives 7.78,
            // which rounds to 8 and wraps to 0, north; 100° gives 2, east. A power of 0.5 reads as
            // strength 5. The degree figure wraps too, so 359.6 rounds to 360 and reads as 0.
            return Compass[(int)Mathf.Repeat(Mathf.Round(angle / 45f), 8f)] + " (" + Mathf.RoundToInt(angle) % 360 + "°), сила " + Mathf.RoundToInt(power * MostStrength);
        }

        internal static ZPackage Pack(bool on, float angle, float power)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(on);
            pkg.Write(angle);
            pkg.Write(power);
            return pkg;
        }

        internal static bool Unpack(ZPackage pkg, out bool on, out float angle, out float power)
        {
            on = false; angle = 0f; power = 0f;
            try
            {
                if (pkg.ReadInt() != Format) return false;
                on = pkg.ReadBool();
                angle = pkg.ReadSingle();
                power = pkg.ReadSingle();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// Wraps the angle into one turn and clamps the strength to 0..1; unreadable values fall back.
        internal static void Bound(ref float angle, ref float power)
        {
            // Turns NaN or infinity into 0°; anything else wraps, so -90 becomes 270.
            angle = float.IsNaN(angle) || float.IsInfinity(angle) ? 0f : Mathf.Repeat(angle, 360f);
            // Turns NaN or infinity into 0.5, and clamps the rest into 0..1.
            power = float.IsNaN(power) || float.IsInfinity(power) ? 0.5f : Mathf.Clamp01(power);
        }

        /// Asks the server to set its wind.
        internal static void Ask(bool on, float angle, float power)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC("Briledex_SetWind", Pack(on, angle, power));
        }

        private static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            ZNet znet = ZNet.instance;
            if (rpc == null || znet == null || znet.IsServer()) return;
            if (_listening != rpc) { rpc.Register<ZPackage>("Briledex_Wind", OnWind); _listening = rpc; _askedAt = float.MinValue; }
            // Runs every frame before the Heard test, so the wind is set again whenever the game
            // changes it.
            Hold(EnvMan.instance);
            if (Heard || Player.m_localPlayer == null || Time.time - _askedAt < AskEvery) return;
            _askedAt = Time.time;
            rpc.InvokeRoutedRPC("Briledex_AskWind");
        }

        private static void Hold(EnvMan man)
        {
            if (man == null) return;
            if (Held)
            {
                // Approximate comparison, so the wind is not set again each frame over float
                // rounding.
                if (man.m_debugWind && Mathf.Approximately(man.m_debugWindAngle, _angle) && Mathf.Approximately(man.m_debugWindIntensity, _power)) return;
                man.SetDebugWind(_angle, _power);
                _heldOn = man;
                return;
            }
            // Only a debug wind this class set on this same EnvMan is undone, so one set by
            // anything else is left alone.
            if (_heldOn != man) return;
            // Handed back — the wind is the world's again.
            if (man.m_debugWind) man.ResetDebugWind();
            _heldOn = null;
        }

        private static void OnWind(long sender, ZPackage pkg)
        {
            bool on;
            float angle, power;
            if (!Unpack(pkg, out on, out angle, out power)) return;
            // Bounded before it is stored, so Angle and Power always hold wrapped and clamped
            // values.
            Bound(ref angle, ref power);
            // Only a change is said: the first answer of a connection says nothing.
            string said = Heard ? (_on ? Say(_angle, _power) : "") : null;
            _on = on; _angle = angle; _power = power; _heardOn = ZNet.instance;
            string now = on ? Say(angle, power) : "";
            Plugin.Log.LogInfo("Wind from the server: " + (on ? angle.ToString("F0") + "° at " + power.ToString("F2") : "the world's own") + ".");
            if (said != null && said != now)
                Notice.Say(on ? "Ветер на сервере: " + now : "Ветер на сервере снова обычный");
            MenuTabs.Refresh();
        }

        /// Keeps the server's wind asked for and held on EnvMan while in a world.
        internal sealed class Driver : MonoBehaviour
        {
            private void Update() { Tick(); }
        }
    }
}
