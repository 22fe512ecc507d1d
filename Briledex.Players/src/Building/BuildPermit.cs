using System;
using System.Collections;

using UnityEngine;

using Briledex.Core.Net;
using Briledex.Core.Ui;

// Asks the server whether a build may start now, under the pause it sets between builds.
namespace Briledex.Players.Building
{
    internal static class BuildPermit
    {
        // How long to wait for an answer that will never come back.
        private const float Patience = 10f;
        /// <summary>
        /// _asked is the id of the pending ask and zero means none; _counter only grows, so every
        /// ask gets a fresh id.
        /// </summary>
        private static int _counter, _asked;
        private static float _askedAt;
        private static Action _go, _refused;
        private static ZRoutedRpc _listening;

        // Only where the server has the mod and the pause between builds is above zero.
        internal static bool Needed
        {
            get { return Rules.Heard && Limits.BuildPause.Value > 0; }
        }

        internal static bool Waiting
        {
            // Turns false once Patience has passed, even before GiveUp has cleared the ask.
            get { return _asked != 0 && Time.time - _askedAt < Patience; }
        }

        // `go` runs when the server allows the build; `refused` when it holds the build or does not answer in time.
        internal static void Ask(Action go, Action refused = null)
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null)
            {
                if (refused != null) refused();
                return;
            }

            // The answer handler is registered once per routed RPC instance; a different instance
            // gets it again.
            if (!ReferenceEquals(routed, _listening))
            {
                routed.Register<int, bool, int>("Briledex_BuildAnswer", OnAnswer);
                _listening = routed;
            }

            // A new ask replaces any pending one; the old ask's answer and timer then see a
            // different id and do nothing.
            _asked = ++_counter;
            _askedAt = Time.time;
            _go = go;
            _refused = refused;
            routed.InvokeRoutedRPC("Briledex_AskBuild", _asked);
            Plugin.Instance.StartCoroutine(GiveUp(_asked));
        }

        private static void OnAnswer(long sender, int ask, bool yes, int wait)
        {
            // Answers to an ask that was replaced, timed out or already answered are dropped.
            if (ask != _asked) return;

            // Callbacks are taken and the state is cleared before either runs, so a callback that
            // calls Ask again starts clean.
            Action go = _go, refused = _refused;
            _asked = 0;
            _go = null;
            _refused = null;

            if (yes)
            {
                if (go != null) go();
                return;
            }

            Plugin.Log.LogInfo("The server held the build: " + wait + " s of the pause left.");
            Notice.Say("Следующая постройка — через " + Duration(wait) + "\n"
                + "пауза между постройками — " + Limits.BuildPause.Say(Limits.BuildPause.Value));
            if (refused != null) refused();
        }

        private static IEnumerator GiveUp(int ask)
        {
            yield return new WaitForSeconds(Patience);
            // Nothing to do where the ask was answered or replaced within the wait.
            if (ask != _asked) yield break;

            Action refused = _refused;
            _asked = 0;
            _go = null;
            _refused = null;
            Notice.Say("Сервер не ответил, можно ли строить — нажми ещё раз");
            if (refused != null) refused();
        }

        private static string Duration(int seconds)
        {
            // 125 gives "2 мин 5 с", 60 gives "1 мин", 45 gives "45 с".
            int minutes = seconds / 60;
            int rest = seconds % 60;
            if (minutes == 0) return rest + " с";
            if (rest == 0) return minutes + " мин";
            return minutes + " мин " + rest + " с";
        }
    }
}
