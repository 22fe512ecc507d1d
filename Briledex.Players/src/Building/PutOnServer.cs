using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Briledex.Core;
using Briledex.Core.Builds;
using Briledex.Core.Net;
using Briledex.Core.Ui;
using UnityEngine;

namespace Briledex.Players.Building;

// Sends the chosen build's text to the server, once the player has paid the share charge,
// and waits for the server's answer. A build the server doesn't keep is refunded; no
// answer in time is reported.
internal static class PutOnServer
{
    /// <summary>
    /// Seconds to wait for the server's answer before reporting none.
    /// </summary>
    private const float Patience = 20f;

    private static ZRoutedRpc _listening;
    private static string _waitingFor;
    private static float _sentAt;
    private static int _receipt;

    // Puts given up on whose answers may still come, oldest first. The server answers puts in the
    // order they came, so a late answer is the oldest one's and not a newer put's.
    private static readonly Queue<(string Name, int Receipt)> _late = new Queue<(string Name, int Receipt)>();

    internal static void Put()
    {
        string path = Library.Section?.ChosenKey;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            Notice.Say("Выбери постройку в списке");
            return;
        }

        // A server without the mod's server part has nothing to take it.
        if (!Rules.Heard)
        {
            Notice.Say("На сервере нет нашей серверной части — выкладывать некуда");
            return;
        }

        // Only one put is awaited at a time. After Patience, a new put is allowed even without an
        // answer.
        if (_waitingFor != null && Time.time - _sentAt < Patience)
        {
            Notice.Say($"Ещё жду ответа сервера про «{_waitingFor}»");
            return;
        }

        string name;
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Could not read {path} to put it on the server: {e.Message}");
            Notice.Say("Не удалось прочитать файл постройки — подробности в логе");
            return;
        }

        // A build's name is its header's; one without is named after its file.
        Dictionary<string, string> headers = BuildText.Headers(text, out int pieces);
        if (!headers.TryGetValue("name", out name))
        {
            name = Path.GetFileNameWithoutExtension(path);
            // The header is added to the text that is sent, so the server sees the same name the
            // player is told.
            text = BuildText.WithHeader(text, "name", name);
        }

        // A build without a category of its own is given a default one.
        if (!headers.ContainsKey("category"))
        {
            text = BuildText.WithHeader(text, "category", "Разное");
        }

        if (pieces == 0)
        {
            Notice.Say($"В «{name}» нет ни одной детали");
            return;
        }

        // Measured before payment, so a build that can never be sent costs the player nothing.
        int bytes = Encoding.UTF8.GetByteCount(text);
        // At most 400 KB of UTF-8. The check is on the text with any added headers, since that is
        // what is sent.
        int most = 409600;
        if (bytes > most)
        {
            Notice.Say($"«{name}» слишком большая для одной отправки:\n{Kb(bytes)} КБ, а можно до {Kb(most)} КБ");
            return;
        }

        // An admin shares for free.
        var share = new Charge(name);
        if (!Access.IsAdmin && Rules.PlayersShare)
        {
            share.Add(Limits.PriceShare, 1);
        }

        // Send runs only once the charge is paid, with its receipt for a refund.
        Charges.Pay(share, receipt => Send(name, text, pieces, bytes, receipt), null, false);
    }

    private static void Send(string name, string text, int pieces, int bytes, int receipt)
    {
        if (ZRoutedRpc.instance == null)
        {
            Charges.Refund(receipt, name);   // nothing was sent
            return;
        }

        Listen();
        _waitingFor = name;
        _sentAt = Time.time;
        _receipt = receipt;
        // The state is set before invoking, so an answer that comes quickly finds its name and
        // receipt.
        ZRoutedRpc.instance.InvokeRoutedRPC("Briledex_PutBuild", ServerBuilds.PackPut(text));
        Plugin.Log.LogInfo($"Put «{name}» on the server: {pieces} pieces, {bytes} bytes.");
        Notice.Say($"Отправляю «{name}» на сервер");
        Plugin.Instance.StartCoroutine(Unanswered(name, _sentAt));
    }

    private static void Listen()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc == null || ReferenceEquals(rpc, _listening))
        {
            return;
        }

        // Registered once per ZRoutedRpc instance. A new instance registers afresh.
        rpc.Register<ZPackage>("Briledex_PutBuildAnswer", OnAnswer);
        _listening = rpc;
        // A put given up on in the earlier session is never answered in this one.
        _late.Clear();
    }

    private static void OnAnswer(long sender, ZPackage pkg)
    {
        // State is taken and cleared first, so the timeout coroutine sees the put as answered. A late
        // answer takes the given-up put's name and receipt, and the newer put still waits for its own.
        string name = _waitingFor;
        int receipt = _receipt;
        if (_late.Count > 0)
        {
            (name, receipt) = _late.Dequeue();
        }
        else
        {
            _waitingFor = null;
            _receipt = 0;
        }
        if (!ServerBuilds.UnpackAnswer(pkg, out ServerBuilds.Result result, out string answered, out int pieces, out bool submitted))
        {
            Plugin.Log.LogWarning("The server answered a put build in a format this mod does not read.");
            Notice.Say("Сервер не понял постройку: его серверная часть другой версии");
            Charges.Refund(receipt, name);   // we don't know what it made of it, so nobody pays for that
            return;
        }

        Plugin.Log.LogInfo($"The server on «{answered}»: {result}{(submitted ? ", a player's" : "")}.");
        Notice.Say(Said(result, answered, pieces, submitted));

        // Only a build the server kept is paid for; anything else is refunded.
        if (result != ServerBuilds.Result.Stored && result != ServerBuilds.Result.Replaced)
        {
            Charges.Refund(receipt, answered);
        }
    }

    private static string Said(ServerBuilds.Result result, string name, int pieces, bool submitted)
    {
        switch (result)
        {
            case ServerBuilds.Result.Stored:
                return submitted
                    ? $"«{name}» отправлена на сервер: {Words.Pieces(pieces)}\nигроки увидят её, когда админ её откроет"
                    : $"«{name}» теперь на сервере: {Words.Pieces(pieces)}";
            case ServerBuilds.Result.Replaced:
                return submitted
                    ? $"«{name}» на сервере заменена: {Words.Pieces(pieces)}\nона по-прежнему ждёт админа"
                    : $"«{name}» на сервере заменена: {Words.Pieces(pieces)}\nпрежняя лежит там в deleted";
            case ServerBuilds.Result.NotAllowed:
                return "Админ сервера не разрешил игрокам\nвыкладывать постройки";
            case ServerBuilds.Result.NotAdmin:
                return "Сервер не считает тебя админом — постройка не принята";
            case ServerBuilds.Result.NameTaken:
                return $"На сервере уже есть «{name}» —\nназови свою иначе";
            case ServerBuilds.Result.TooMany:
                return "Уже 5 твоих построек ждут админа —\nдождись, пока он их посмотрит";
            case ServerBuilds.Result.TooManyPieces:
                return $"В «{name}» {Words.Pieces(pieces)}, а игрокам\nможно выкладывать до {Words.Pieces(ServerBuilds.MaxPlayerPieces)}";
            case ServerBuilds.Result.TooBig:
                return $"Сервер не принял «{name}»: слишком большая";
            case ServerBuilds.Result.NoPieces:
                return $"Сервер не принял «{name}»: в ней нет деталей";
            case ServerBuilds.Result.Failed:
                return $"Сервер не смог записать «{name}» — подробности в его логе";
            case ServerBuilds.Result.Unreadable:
                return "Сервер не понял постройку: его серверная часть другой версии";
            default:
                return $"Сервер ответил про «{name}» непонятным: {(int)result}";
        }
    }

    private static IEnumerator Unanswered(string name, float sentAt)
    {
        yield return new WaitForSeconds(Patience);
        // Name and send time together tell this put from a later one of the same name.
        if (_waitingFor != name || !Mathf.Approximately(_sentAt, sentAt))
        {
            yield break;   // answered, or a newer put with its own wait behind it
        }

        // No refund is made here. The name and receipt wait for a late answer, which refunds a build
        // the server did not keep.
        _late.Enqueue((name, _receipt));
        _waitingFor = null;
        _receipt = 0;
        Plugin.Log.LogWarning($"No answer from the server on «{name}» in {Patience} s.");
        Notice.Say($"Сервер не ответил про «{name}»:\nвозможно, на нём старая серверная часть");
    }

    // Rounded up to whole kilobytes.
    private static string Kb(int bytes)
    {
        // 1025 bytes gives 2.
        return ((bytes + 1023) / 1024).ToString();
    }
}
