using System;
using System.Collections.Generic;

namespace Briledex.Core.Sorting;

// Which shelf an item goes on: the shelf the player chose for it if there is one, otherwise
// the one the rules settle by its name and type. Raw produce is learnt from the cooking
// stations' conversions once the prefabs are loaded.
internal static class ShelfOf
{
    /// <summary>
    /// Keyed by the item's shared name; it holds only answers found after the kitchens were learnt.
    /// </summary>
    private static readonly Dictionary<string, int> Answers =
        new Dictionary<string, int>(StringComparer.Ordinal);
    private readonly static HashSet<string> Raw = new HashSet<string>(StringComparer.Ordinal);

    private static bool _learnt;

    internal static bool Learnt
    {
        get { Learn(); return _learnt; }
    }

    internal static int Item(ItemDrop.ItemData item)
    {
        // A player's choice always comes before the rules and is never cached.
        var chosen = ShelfBook.ChosenFor(item.m_shared.m_name);
        return chosen >= 0 ? chosen : ByItself(item);
    }

    // The shelf an item goes on by itself, with the player's choice left out of it.
    internal static int ByItself(ItemDrop.ItemData item)
    {
        var key = item.m_shared.m_name;
        if (Answers.TryGetValue(key, out var known))
            return known;

        // Raw produce is learnt lazily, once the prefabs are there.
        Learn();
        // A named key comes first, then raw produce, then the item type.
        var shelf = ShelfRules.Known(key);
        if (shelf < 0 && Raw.Contains(key))
            shelf = Shelves.Food;
        if (shelf < 0)
            shelf = ShelfRules.ByKind(KindOf(item.m_shared.m_itemType));

        // Only caches once we can tell raw produce from everything else, so an
        // early call cannot pin something like a mushroom to the wrong shelf for good.
        if (_learnt)
            Answers[key] = shelf;
        return shelf;
    }

    private static void Learn()
    {
        if (_learnt) return;
        var scene = ZNetScene.instance;
        // Returns without setting the flag, so a later call tries again once the prefabs are
        // loaded.
        if (scene == null || scene.m_prefabs == null || scene.m_prefabs.Count == 0) return;

        foreach (var go in scene.m_prefabs)
        {
            var station = go != null ? go.GetComponent<CookingStation>() : null;
            if (station == null || station.m_conversion == null) continue;
            foreach (var conversion in station.m_conversion)
            {
                if (conversion?.m_from != null)
                    Raw.Add(conversion.m_from.m_itemData.m_shared.m_name);
            }
        }

        // This is set only once, so prefabs added afterwards are not learnt.
        _learnt = true;
        Plugin.Log.LogInfo($"Sorting: {Raw.Count} raw foods learnt from the kitchens.");
    }

    private static ShelfRules.Kind KindOf(ItemDrop.ItemData.ItemType type)
    {
        return type switch
        {
            ItemDrop.ItemData.ItemType.Material => ShelfRules.Kind.Material,
            ItemDrop.ItemData.ItemType.Consumable or ItemDrop.ItemData.ItemType.Fish => ShelfRules.Kind.Food,
            ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
                or ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Bow
                or ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                or ItemDrop.ItemData.ItemType.Attach_Atgeir or ItemDrop.ItemData.ItemType.AmmoNonEquipable => ShelfRules.Kind.Weapon,
            ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest
                or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder
                or ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Hands
                or ItemDrop.ItemData.ItemType.Trinket or ItemDrop.ItemData.ItemType.Customization => ShelfRules.Kind.Armour,
            ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.Torch => ShelfRules.Kind.Tool,
            ItemDrop.ItemData.ItemType.Trophy => ShelfRules.Kind.Trophy,
            _ => ShelfRules.Kind.Other,
        };
    }
}
