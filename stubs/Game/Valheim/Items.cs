// Stands in for Valheim's items: ItemDrop (an item lying in the world, with its ItemData and the
// data all copies share), Inventory (a grid of stacks), ObjectDB (the item, recipe and status
// effect tables), Recipe, DropTable and StatusEffect.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            Material, Consumable, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Shield,
            Helmet, Chest, Legs, Shoulder, Hands, Utility, Trinket, Customization, Ammo, AmmoNonEquipable,
            Attach_Atgeir, Tool, Torch, Trophy, Fish,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_cheated;
        public GameObject m_dropPrefab;

        // The shared data stays shared, as in the game.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    /// <summary>Every item lying in the world, for pickup and for animals that eat.</summary>
    internal static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        var view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) s_instances.Add(this);
        // A copy's reference to its own root points at the copy; the item comes from the prefab.
        m_itemData.m_dropPrefab = Prefabs.Get(Utils.GetPrefabName(gameObject)) ?? m_itemData.m_dropPrefab;
    }

    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>Lies still where it is, as a built piece does.</summary>
    public void MakePiece(bool destroyOnDrop) => Destroy(GetComponent<Rigidbody>());

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    /// <summary>A freshly made drop takes the world's level and the given cheat mark.</summary>
    public static void OnCreateNew(GameObject go, bool cheated)
    {
        var drop = go.GetComponent<ItemDrop>();
        if (drop != null)
        {
            drop.m_itemData.m_worldLevel = Game.m_worldLevel;
            drop.m_itemData.m_cheated = cheated;
        }
    }
}

/// <summary>A grid of width × height slots, one stack to a slot.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
    private readonly int _width;
    private readonly int _height;
    public string m_name;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        _width = w;
        _height = h;
    }

    public int GetWidth() => _width;

    public int GetHeight() => _height;

    public List<ItemDrop.ItemData> GetAllItems() => _items;

    public int GetEmptySlots() => _width * _height - _items.Count;

    public bool ContainsItem(ItemDrop.ItemData item) => _items.Contains(item);

    public bool ContainsItemByName(string name) => _items.Exists(i => i.m_shared.m_name == name);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var item in _items)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                n += item.m_stack;
            }
        }
        return n;
    }

    /// <summary>Room left on the stacks of this item at this world level.</summary>
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int n = 0;
        foreach (var item in _items)
        {
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel)
            {
                n += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
            }
        }
        return n;
    }

    /// <summary>Adds the whole amount of a prefab's item, or nothing when it does not fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_worldLevel = Game.m_worldLevel;
        if (FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize) < amount)
        {
            return false;
        }
        return AddItem(item);
    }

    /// <summary>Onto the item's stacks first, then into empty slots; what finds no room stays in m_stack.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int most = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (var have in _items)
        {
            if (item.m_stack > 0 && most > 1 && have.m_shared.m_name == item.m_shared.m_name
                && have.m_quality == item.m_quality && have.m_worldLevel == item.m_worldLevel)
            {
                int put = Math.Min(item.m_stack, most - have.m_stack);
                have.m_stack += Math.Max(0, put);
                item.m_stack -= Math.Max(0, put);
            }
        }
        while (item.m_stack > 0 && GetEmptySlots() > 0)
        {
            if (item.m_stack <= most)
            {
                _items.Add(item);
                Changed();
                return true;
            }
            var part = item.Clone();
            part.m_stack = most;
            item.m_stack -= most;
            _items.Add(part);
        }
        Changed();
        return item.m_stack == 0;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in _items.ToArray())
        {
            if (amount > 0 && item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality))
            {
                int take = Math.Min(amount, item.m_stack);
                amount -= take;
                RemoveItem(item, take);
            }
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!_items.Contains(item))
        {
            return false;
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            _items.Remove(item);
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => RemoveItem(item, item.m_stack);

    public void Changed() => m_onChanged?.Invoke();
}

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB _instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    /// <summary>Made on first use from the prefab table, on a server as in a player's game.</summary>
    public static ObjectDB instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
                Prefabs.FillObjectDB(_instance);
            }
            return _instance;
        }
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.Find(i => i.name.GetStableHashCode() == hash);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s.name.GetStableHashCode() == nameHash);
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;

    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + Math.Max(0, quality - 1);
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
    }

    public List<DropData> m_drops = new List<DropData>();

    public bool IsEmpty() => m_drops.Count == 0;
}

public class StatusEffect : UnityEngine.Object
{
    public Sprite m_icon;
    public EffectList m_startEffects = new EffectList();
}

public class SE_Harpooned : StatusEffect
{
}
