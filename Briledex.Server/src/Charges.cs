using System;
using System.Collections.Generic;
using Briledex.Core.Builds;
using Briledex.Core.Net;
using UnityEngine;

namespace Briledex.Server;

/// <summary>
///     Плата рунами: клиент не тратит сам — он просит сервер списать руны
///     за постройку или покупку и идёт дальше только на «да». В ответе —
///     остаток рун.
///
///     Если дело не состоялось, клиент просит плату назад; сервер
///     возвращает её, если с платы прошло не больше <see cref="KeepFor"/>.
/// </summary>
internal sealed class Charges
{
    internal Charges(PlayerRules rules, Runes runes)
    {
        _rules = rules;
        _runes = runes;
    }

    /// <summary>
    ///     С главного потока: подписаться на просьбы клиентов, как только
    ///     появился ZRoutedRpc, а на новый — заново.
    /// </summary>
    internal void Tick()
    {
        if (ZRoutedRpc.instance == null
            || ZRoutedRpc.instance == _listening)
        {
            return;
        }

        _listening = ZRoutedRpc.instance;
        ZRoutedRpc.instance.Register<ZPackage>("Briledex_Pay", OnPay);
        ZRoutedRpc.instance.Register<int>("Briledex_Refund", OnRefund);
    }

    /// <summary>
    /// The first argument is ignored; the sender and player come from Senders so the payer is the
    /// connection, not the package.
    /// </summary>
    private void OnPay(long _, ZPackage pkg)
    {
        long sender = Senders.SenderPeer();
        string playerId = Senders.SenderHost();

        // Bad package, unknown peer or empty player id: nothing is answered, and the client gets
        // no reply.
        if (!Payments.UnpackPay(pkg, out int ask, out string label, out var items)
            || sender == 0L || string.IsNullOrEmpty(playerId))
        {
            return;
        }

        string name = Senders.SenderName();
        // The price comes from server limits and shared files; item prices the client sends are
        // not used.
        int cost = CostOf(items);

        // Ничего не стоит — «да» без списания, в ответе просто остаток.
        if (cost == 0)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Briledex_PayAnswer", ask, true, 0, _runes.BalanceOf(playerId, name));
            return;
        }

        // On a refusal, left still carries the balance, so the client learns how many runes it
        // has.
        if (!_runes.Spend(sender, playerId, name, cost, out int left))
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Briledex_PayAnswer", ask, false, cost, left);
            Plugin.Log.LogInfo(
                "Runes: «" + name + "» (" + playerId + ") has " + left
                + ", «" + label + "» costs " + cost + " — refused."
            );
            return;
        }

        // Old entries are cleared only on a paid charge, so the table holds at most the last ten
        // minutes of payments.
        Forget();
        // A repeated ask number from the same player replaces the earlier entry, so only the last
        // one can be refunded.
        _paid[KeyOf(playerId, ask)] = new Paid
        {
            Name = name,
            Label = label,
            Cost = cost,
            At = Time.realtimeSinceStartup
        };

        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Briledex_PayAnswer", ask, true, cost, left);
        Plugin.Log.LogInfo(
            "Runes: «" + name + "» (" + playerId + ") paid " + cost
            + " for «" + label + "», now " + left + "."
        );
    }

    private void OnRefund(long _, int ask)
    {
        long sender = Senders.SenderPeer();
        string playerId = Senders.SenderHost();
        if (sender == 0L || string.IsNullOrEmpty(playerId))
            return;

        string key = KeyOf(playerId, ask);
        if (!_paid.TryGetValue(key, out Paid paid))
            return;

        // Removed before the time check, so each payment is refunded at most once, and late asks
        // still clear the entry.
        _paid.Remove(key);
        if (Time.realtimeSinceStartup - paid.At > KeepFor)
            return;

        _runes.Give(sender, playerId, paid.Cost);
        Plugin.Log.LogInfo(
            "Runes: " + paid.Cost + " back to «" + paid.Name
            + "» (" + playerId + ") for «" + paid.Label + "»: it did not happen."
        );
    }

    /// <summary>
    ///     Сколько стоит заказ — по ценам сервера, а не клиента.
    /// </summary>
    private int CostOf(List<KeyValuePair<string, int>> items)
    {
        // Summed in long and capped at int.MaxValue, so large counts cannot wrap to a negative
        // price.
        long cost = 0L;
        foreach (KeyValuePair<string, int> item in items)
        {
            // "build:<имя>" — постройка: её цена считается отдельно.
            if (item.Key.StartsWith("build:", StringComparison.Ordinal))
            {
                cost += ServerBuildCost(
                    item.Key.Substring("build:".Length),
                    item.Value
                );

                continue;
            }

            Limit limit = Limits.PriceOf(item.Key);
            if (limit != null)
                cost += (long)_rules.LimitOf(limit) * item.Value;
        }

        return (int)Math.Min(cost, int.MaxValue);
    }

    /// <summary>
    ///     Цена постройки: нашлась в общей папке и у неё своя цена — эта
    ///     цена; иначе база плюс надбавка за каждую начатую сотню частей,
    ///     а число частей берётся из файла, если он нашёлся.
    /// </summary>
    private long ServerBuildCost(string name, int pieces)
    {
        BuildFiles.Heading heading = SharedFolder.FindByName(SharedBuilds.Folder, name);
        if (heading != null)
        {
            // A set price in the file counts once, whatever piece count the client sent.
            int? price = SharedFolder.Price(heading);
            if (price != null)
                return price.Value;

            // The file's piece count replaces the client's.
            pieces = heading.Pieces;
        }

        // Each started hundred counts: 250 pieces gives 3, so base + 3 × per-hundred price; 0
        // pieces adds nothing.
        return _rules.LimitOf(Limits.PriceBuild)
               + (long)_rules.LimitOf(Limits.PriceBuild100) * ((pieces + 99) / 100);
    }

    /// <summary>
    ///     Убрать платы старше <see cref="KeepFor"/>: так таблица не пухнет.
    /// </summary>
    private void Forget()
    {
        float now = Time.realtimeSinceStartup;
        List<string> gone = null;
        foreach (KeyValuePair<string, Paid> pair in _paid)
        {
            if (now - pair.Value.At > KeepFor)
                (gone ??= new List<string>()).Add(pair.Key);
        }

        if (gone == null)
            return;

        foreach (string key in gone)
            _paid.Remove(key);
    }

    private static string KeyOf(string playerId, int ask)
    {
        // Invariant culture keeps the key the same across server locales; player id plus ask
        // separates one player's payments.
        return playerId + "/" + ask.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private sealed class Paid
    {
        internal string Name, Label;
        internal int Cost;
        internal float At;
    }

    /// <summary>
    ///     Сколько секунд после платы её ещё можно вернуть: десять минут.
    /// </summary>
    private const float KeepFor = 600f;

    private readonly PlayerRules _rules;
    private readonly Runes _runes;
    private ZRoutedRpc _listening;
    private readonly Dictionary<string, Paid> _paid =
        new Dictionary<string, Paid>();
}
