using System.Collections.Generic;
using System.Linq;
using System.Text;
using Briledex.Core;
using UnityEngine;

namespace Briledex.Players.Building;

/// <summary>
///     What a template costs, as prefab name -> count.
/// </summary>
internal sealed class Bill
{
    /// <summary>
    /// Counts are always positive: a prefab whose count would reach zero or below is removed, never
    /// stored.
    /// </summary>
    private readonly Dictionary<string, int> _pieces = new Dictionary<string, int>();

    internal bool IsEmpty => _pieces.Count == 0;

    internal void Add(string prefab, int count = 1)
    {
        // A zero count or a missing prefab name changes nothing.
        if (string.IsNullOrEmpty(prefab) || count == 0) return;
        _pieces.TryGetValue(prefab, out var was);
        var now = was + count;
        // Adding a negative count can take a prefab out entirely; for example 3 plus -5 removes
        // it.
        if (now > 0) _pieces[prefab] = now;
        else _pieces.Remove(prefab);
    }

    /// <summary>
    /// What this bill needs beyond other: each count minus what other has, so prefabs other covers
    /// fully drop out.
    /// </summary>
    internal Bill Less(Bill other)
    {
        var rest = new Bill();
        foreach (var piece in _pieces)
        {
            other._pieces.TryGetValue(piece.Key, out var has);
            rest.Add(piece.Key, piece.Value - has);
        }

        return rest;
    }

    /// <summary>
    ///     What a template costs now: the items the game itself charges for those pieces, by item.
    /// </summary>
    internal Dictionary<ItemDrop, int> Items()
    {
        var items = new Dictionary<ItemDrop, int>();
        var scene = ZNetScene.instance;
        var zone = ZoneSystem.instance;
        // Without the scene nothing can be priced, so the bill costs nothing.
        if (scene == null) return items;
        foreach (var piece in _pieces)
        {
            var prefab = scene.GetPrefab(piece.Key);
            var built = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (built == null) continue;
            // Pieces the world's global key makes free to build cost nothing and are left out.
            if (zone != null && zone.GetGlobalKey(built.FreeBuildKey())) continue;
            foreach (var resource in built.m_resources)
            {
                if (resource.m_resItem == null || resource.m_amount <= 0) continue;
                items.TryGetValue(resource.m_resItem, out var had);
                // Cost is per piece times pieces: 4 wood each for 3 pieces adds 12.
                items[resource.m_resItem] = had + resource.m_amount * piece.Value;
            }
        }

        return items;
    }

    /// <summary>What the player cannot cover with what is at hand. Empty when the whole sheet is in reach.</summary>
    internal List<KeyValuePair<string, int>> Missing(Stock stock)
    {
        var missing = new List<KeyValuePair<string, int>>();
        foreach (var pair in Items())
        {
            // Stock is counted by the item's shared name, not by the ItemDrop itself.
            var have = stock.Count(pair.Key.m_itemData.m_shared.m_name);
            if (have < pair.Value) missing.Add(new KeyValuePair<string, int>(Title(pair.Key), pair.Value - have));
        }

        return missing;
    }

    internal static string Line(List<KeyValuePair<string, int>> missing)
    {
        // Null, rather than an empty string, when nothing is missing.
        if (missing == null || missing.Count == 0) return null;
        var line = new StringBuilder();
        foreach (var lack in missing)
        {
            if (line.Length > 0) line.Append(", ");
            line.Append(lack.Key).Append(' ').Append(lack.Value);
        }

        return line.ToString();
    }

    /// <summary>The same thing as a readable line, for the report.</summary>
    internal string Shortfall(Stock stock)
    {
        return Line(Missing(stock));
    }

    /// <summary>Takes what the pieces cost from the stock, and says what it could not take.</summary>
    internal Receipt Take(Stock stock)
    {
        return stock.Take(Items());
    }

    /// <summary>
    ///     Gives back what the pieces cost: into the chests first, and what no chest has room for at the player feet.
    /// </summary>
    internal void Refund(Player player, Receipt receipt, out bool toChests, out bool toFeet)
    {
        var items = Items();
        // PutBack counts what the chests took out of the items, so the drops below cover only
        // the rest.
        toChests = receipt != null && receipt.PutBack(items, player.GetPlayerID()) > 0;
        toFeet = false;
        // One metre above the player so drops do not spawn in the ground.
        var feet = player.transform.position + Vector3.up;
        foreach (var pair in items)
        {
            if (pair.Value <= 0) continue;
            toFeet = true;
            // At least 1, so a zero max stack cannot loop forever.
            var stack = Mathf.Max(1, pair.Key.m_itemData.m_shared.m_maxStackSize);
            var remaining = pair.Value;
            // A cost of 120 with stacks of 50 drops 50, 50, then 20.
            while (remaining > 0)
            {
                var drop = pair.Key.m_itemData.Clone();
                drop.m_dropPrefab = pair.Key.gameObject;
                drop.m_worldLevel = Game.m_worldLevel;
                ItemDrop.DropItem(drop, Mathf.Min(remaining, stack), feet, Quaternion.identity);
                remaining -= stack;
            }
        }
    }

    internal string Describe()
    {
        var bill = new StringBuilder();
        foreach (var pair in Items())
        {
            if (bill.Length > 0) bill.Append(", ");
            bill.Append(pair.Key.name).Append(' ').Append(pair.Value);
        }

        // Never empty: an empty bill reads "nothing".
        return bill.Length > 0 ? bill.ToString() : "nothing";
    }

    private static string Title(ItemDrop item)
    {
        var tag = item.m_itemData.m_shared.m_name;
        // Falls back to the raw name tag before localisation exists.
        return Localization.instance == null ? tag : Localization.instance.Localize(tag);
    }
}
