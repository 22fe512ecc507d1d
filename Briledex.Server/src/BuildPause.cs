using System.Collections.Generic;
using Briledex.Core.Net;
using UnityEngine;

namespace Briledex.Server;

/// <summary>
///     Пауза между постройками: клиент перед постройкой спрашивает у
///     сервера, прошла ли пауза. Сервер помнит, когда каждый строил
///     последний раз, и отвечает «да» или «нет» с числом секунд до конца
///     паузы. Админов пауза не держит.
/// </summary>
internal sealed class BuildPause
{
    internal BuildPause(PlayerRules rules)
    {
        _rules = rules;
    }

    /// <summary>
    ///     С главного потока: подписаться на вопросы клиентов, как только
    ///     появился ZRoutedRpc, а на новый — заново.
    /// </summary>
    internal void Tick()
    {
        // A new ZRoutedRpc instance (a new session) needs the handler registered again; the same
        // instance must not get it twice.
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null || rpc == _listening)
            return;

        _listening = rpc;
        rpc.Register<int>("Briledex_AskBuild", OnAsk);
    }

    private void OnAsk(long sender, int ask)
    {
        // The sender is found through Senders, not the sender argument; those calls probably read
        // the RPC now being handled.
        bool admin = Senders.FromAdmin(out string name);
        string host = Senders.SenderHost();
        // The limit is in minutes; for example 2 becomes 120 seconds.
        float pause = _rules.LimitOf(Limits.BuildPause) * 60f;
        float now = Time.realtimeSinceStartup;

        int wait = 0;
        // A sender with an empty host is never paused and never recorded, and 0 or less turns the
        // pause off.
        if (!admin && pause > 0f && !string.IsNullOrEmpty(host)
            && _lastBuild.TryGetValue(host, out float last))
        {
            // Rounded up: with 0.2 s left the answer is 1 s, never 0, until the pause has really
            // passed.
            wait = Mathf.Max(0, Mathf.CeilToInt(last + pause - now));
        }

        bool ok = wait == 0;
        // Only a yes starts a new pause; a refused ask does not push the end further away.
        if (ok && !admin && !string.IsNullOrEmpty(host))
            _lastBuild[host] = now;

        // The ask number is sent back so the client can match the answer to its question.
        ZRoutedRpc.instance.InvokeRoutedRPC(
            sender,
            "Briledex_BuildAnswer",
            ask,
            ok,
            wait
        );

        Plugin.Log.LogInfo(
            "Build asked by " + name + (admin ? " (admin)" : "") + ": "
            + (ok ? "yes" : "no, " + wait + " s of the pause left") + "."
        );
    }

    private readonly PlayerRules _rules;
    private ZRoutedRpc _listening;

    // Когда каждый последний раз строил — по хосту соединения. Только
    // в памяти: после рестарта забывается.
    private readonly Dictionary<string, float> _lastBuild =
        new Dictionary<string, float>();
}
