// Stands in for Valheim's built pieces and the world's things: Piece (cost, creator, snap points),
// WearNTear (health), Container and Vagon, the stations (Fireplace, Smelter, CookingStation,
// Fermenter, Beehive, CraftingStation), Pickable and Plant, PrivateArea and ShieldGenerator, Cover,
// EffectList, the trees and rocks with their drop tables, and the components only looked for by type.
// Each station keeps its state in its ZDO and runs on game time (ZNet.GetTime), as the game's do.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>What the world's things share: game time between updates kept in a ZDO, finding and removing an object's record.</summary>
internal static class Things
{
    internal static readonly int LastTime = "lastTime".GetStableHashCode();

    internal static long Now => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;

    /// <summary>Seconds since the time kept under the key, which then becomes now.</summary>
    internal static float Elapsed(ZDO zdo, int key)
    {
        long now = Now;
        long last = zdo.GetLong(key, now);
        zdo.Set(key, now);
        return Mathf.Max(0f, (float)((now - last) / (double)TimeSpan.TicksPerSecond));
    }

    internal static ZNetView ViewOf(Component part) => part.GetComponent<ZNetView>() ?? part.GetComponentInParent<ZNetView>();

    /// <summary>Destroys the object and its record.</summary>
    internal static void Remove(GameObject go)
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else UnityEngine.Object.Destroy(go);
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    private ZNetView m_nview;
    private bool _invalidPlacement;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Ghosts have no record and are not pieces of the world.
        if (m_nview != null && m_nview.IsValid()) s_allPieces.Add(this);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
        {
            if (Vector3.Distance(piece.transform.position, p) < radius) pieces.Add(piece);
        }
    }

    /// <summary>The children tagged "snappoint".</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            if (transform.GetChild(i).tag == "snappoint") points.Add(transform.GetChild(i));
        }
    }

    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
        {
            if (Vector3.Distance(piece.transform.position, point) < radius)
            {
                piece.GetSnapPoints(points);
                pieces.Add(piece);
            }
        }
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator".GetStableHashCode(), 0L) : 0L;

    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("creator", uid);
        m_nview.GetZDO().Set("creatorPlatformUserID", platformUserID.ToString());
    }

    /// <summary>A chest with something in it stays.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved()
    {
        var chest = GetComponentInChildren<Container>();
        return chest == null || chest.GetInventory() == null || chest.GetInventory().GetAllItems().Count == 0;
    }

    // Nothing is drawn; the ghost only keeps whether it is shown as misplaced.
    public void SetInvalidPlacementHeightlight(bool enabled) => _invalidPlacement = enabled;

    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private float Health => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;

    public float GetHealthPercentage() => Mathf.Clamp01(Health / m_health);

    /// <summary>Takes damage off its health; at none left the piece falls.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage)
    {
        if (m_nview == null || !m_nview.IsValid() || Health <= 0f) return false;
        m_nview.GetZDO().Set("health", Health - damage);
        if (Health <= 0f) Things.Remove(gameObject);
        return true;
    }

    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || Health >= m_health) return false;
        m_nview.GetZDO().Set("health", m_health);
        return true;
    }
}

public class Container : MonoBehaviour, Interactable, Hoverable
{
    public enum PrivacySetting
    {
        Private, Public,
    }

    public string m_name = "";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public Vagon m_wagon;
    public ZNetView m_rootObjectOverride;
    private ZNetView m_nview;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;

    /// <summary>Opens the chest in the inventory window, unless it is someone else's private one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        var piece = GetComponentInParent<Piece>();
        var player = character as Player;
        if (m_privacy == PrivacySetting.Private && piece != null && player != null && piece.GetCreator() != player.GetPlayerID())
        {
            player.Message(MessageHud.MessageType.Center, "Это чужой сундук");
            return true;
        }
        InventoryGui.instance?.Show(this);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string name = Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
        return name + (m_inventory.GetAllItems().Count == 0 ? " (пусто)" : "") + "\n[E] Открыть";
    }
}

/// <summary>A cart: in use while its chest is open (nobody pulls carts here).</summary>
public class Vagon : MonoBehaviour
{
    public bool InUse()
    {
        var chest = GetComponentInChildren<Container>();
        return chest != null && chest.IsInUse();
    }
}

public class Fireplace : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public float m_startFuel = 1f;
    public float m_secPerFuel = 3000f;
    public bool m_infiniteFuel;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = Things.ViewOf(this);
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) SetFuel(m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private float Fuel => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    private void Update() => UpdateFireplace();

    /// <summary>Burns fuel by the game time passed, unless the fire never runs out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        float dt = Things.Elapsed(m_nview.GetZDO(), Things.LastTime);
        if (!m_infiniteFuel) SetFuel(Fuel - dt / m_secPerFuel);
    }

    public bool IsBurning() => m_infiniteFuel || Fuel > 0f;

    public void SetFuel(float fuel)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
    }

    public void AddFuel(float fuel) => SetFuel(Fuel + fuel);

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) AddFuel(1f);
    }
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    private static readonly int s_spawnOre = "SpawnOre".GetStableHashCode();

    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public EffectList m_produceEffects = new EffectList();
    public Transform m_outputPoint;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = Things.ViewOf(this);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private ZDO Zdo => m_nview.GetZDO();

    private float Fuel => Zdo.GetFloat(ZDOVars.s_fuel, 0f);

    private int Queued => Zdo.GetInt(ZDOVars.s_queued, 0);

    private bool Fuelled => m_fuelItem == null || Fuel >= m_fuelPerProduct;

    private void Update() => UpdateSmelter();

    /// <summary>One ore of the queue becomes its product every m_secPerProduct of game time, while fuel lasts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        float acc = Zdo.GetFloat(ZDOVars.s_accTime, 0f) + Things.Elapsed(Zdo, ZDOVars.s_startTime);
        while (acc >= m_secPerProduct && Queued > 0 && Fuelled)
        {
            acc -= m_secPerProduct;
            string ore = Zdo.GetString("item0", "");
            for (int i = 1; i < Queued; i++) Zdo.Set("item" + (i - 1), Zdo.GetString("item" + i, ""));
            Zdo.Set(ZDOVars.s_queued, Queued - 1);
            if (m_fuelItem != null) Zdo.Set(ZDOVars.s_fuel, Fuel - m_fuelPerProduct);
            // What comes out is held until the ore changes or the update ends, then dropped at once.
            if (ore != Zdo.GetString(s_spawnOre, "")) Flush();
            Zdo.Set(s_spawnOre, ore);
            Zdo.Set(ZDOVars.s_spawnAmount, Zdo.GetInt(ZDOVars.s_spawnAmount, 0) + 1);
        }
        Zdo.Set(ZDOVars.s_accTime, Queued > 0 && Fuelled ? acc : 0f);
        Flush();
    }

    private void Flush()
    {
        int amount = Zdo.GetInt(ZDOVars.s_spawnAmount, 0);
        Zdo.Set(ZDOVars.s_spawnAmount, 0);
        if (amount > 0) Spawn(Zdo.GetString(s_spawnOre, ""), amount);
    }

    /// <summary>Drops the product of this ore beside the smelter.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(string ore, int stack)
    {
        var made = m_conversion.Find(c => c.m_from != null && c.m_from.name == ore);
        if (made?.m_to == null) return;
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + transform.forward;
        m_produceEffects.Create(at, transform.rotation);
        ItemDrop.DropItem(made.m_to.m_itemData, stack, at, transform.rotation);
    }

    private void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || Queued >= m_maxOre || !m_conversion.Exists(c => c.m_from != null && c.m_from.name == name)) return;
        Zdo.Set("item" + Queued, name);
        Zdo.Set(ZDOVars.s_queued, Queued + 1);
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner() && m_fuelItem != null && Fuel < m_maxFuel) Zdo.Set(ZDOVars.s_fuel, Fuel + 1f);
    }
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    private ZNetView m_nview;
    // What each slot shows; nothing is drawn.
    private string[] _shown;

    private void Awake()
    {
        _shown = new string[m_slots.Length];
        m_nview = Things.ViewOf(this);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
    }

    private ZDO Zdo => m_nview.GetZDO();

    private void Update() => UpdateCooking();

    /// <summary>Raw items cook into their product after m_cookTime; a product left as long again burns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        float dt = Things.Elapsed(Zdo, ZDOVars.s_startTime);
        if (m_useFuel)
        {
            float fuel = Zdo.GetFloat(ZDOVars.s_fuel, 0f);
            if (fuel <= 0f) return;
            Zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - dt / m_secPerFuel));
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = Zdo.GetString("slot" + i, "");
            if (item.Length == 0) continue;
            float time = Zdo.GetFloat("slot" + i, 0f) + dt;
            var raw = m_conversion.Find(c => c.m_from != null && c.m_from.name == item);
            var cooked = m_conversion.Find(c => c.m_to != null && c.m_to.name == item);
            if (raw != null && time > raw.m_cookTime) SetSlot(i, raw.m_to.name, 2);
            else if (raw == null && cooked != null && m_overCookedItem != null && time > cooked.m_cookTime) SetSlot(i, m_overCookedItem.name, 3);
            else Zdo.Set("slot" + i, time);
        }
    }

    private void SetSlot(int slot, string item, int status)
    {
        Zdo.Set("slot" + slot, item);
        Zdo.Set("slot" + slot, 0f);
        Zdo.Set("slotstatus" + slot, status);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, item);
    }

    private void RPC_AddItem(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || !m_conversion.Exists(c => c.m_from != null && c.m_from.name == name)) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (Zdo.GetString("slot" + i, "").Length == 0)
            {
                SetSlot(i, name, 1);
                Zdo.Set(ZDOVars.s_cheatedQueued + i, cheated);
                return;
            }
        }
    }

    private void RPC_AddFuel(long sender)
    {
        float fuel = Zdo.GetFloat(ZDOVars.s_fuel, 0f);
        if (m_nview.IsOwner() && m_useFuel && fuel < m_maxFuel) Zdo.Set(ZDOVars.s_fuel, fuel + 1f);
    }

    private void RPC_SetSlotVisual(long sender, int slot, string item) => _shown[slot] = item;
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_roofCheckPoint;
    public Transform m_outputPoint;
    public EffectList m_tapEffects = new EffectList();
    public EffectList m_spawnEffects = new EffectList();
    private ZNetView m_nview;
    private float _slowAt;

    private void Awake()
    {
        m_nview = Things.ViewOf(this);
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
    }

    private void Update()
    {
        if (Time.time < _slowAt) return;
        _slowAt = Time.time + 2f;
        SlowUpdate();
    }

    /// <summary>A brew out in the rain does not ferment: its start moves on by the time it stood uncovered.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SlowUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float dt = Things.Elapsed(zdo, Things.LastTime);
        Vector3 roof = m_roofCheckPoint != null ? m_roofCheckPoint.position : transform.position;
        Cover.GetCoverForPoint(roof, out float cover, out bool underRoof);
        if (zdo.GetInt(ZDOVars.s_content, 0) != 0 && cover < 0.7f)
        {
            zdo.Set(ZDOVars.s_startTime, zdo.GetLong(ZDOVars.s_startTime, 0L) + (long)(dt * TimeSpan.TicksPerSecond));
        }
    }

    private void RPC_AddItem(long sender, int hash, bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        if (!m_nview.IsOwner() || zdo.GetInt(ZDOVars.s_content, 0) != 0
            || !m_conversion.Exists(c => c.m_from != null && c.m_from.name.GetStableHashCode() == hash)) return;
        zdo.Set(ZDOVars.s_content, hash);
        zdo.Set(ZDOVars.s_startTime, Things.Now);
        zdo.Set(ZDOVars.s_cheatedQueued, cheated);
    }
}

public class Beehive : MonoBehaviour
{
    private static readonly int s_product = "product".GetStableHashCode();

    public ItemDrop m_honeyItem;
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_maxCover = 0.25f;
    public Transform m_coverPoint;
    public Transform m_spawnPoint;
    public EffectList m_spawnEffect = new EffectList();
    private ZNetView m_nview;

    private void Awake() => m_nview = Things.ViewOf(this);

    /// <summary>In its biome and under open sky, the bees make one level of honey every m_secPerUnit.</summary>
    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float dt = Things.Elapsed(zdo, Things.LastTime);
        Cover.GetCoverForPoint(m_coverPoint != null ? m_coverPoint.position : transform.position, out float cover, out bool underRoof);
        int level = zdo.GetInt(ZDOVars.s_level, 0);
        if ((Heightmap.FindBiome(transform.position) & m_biome) == 0 || cover > m_maxCover || level >= m_maxHoney) return;
        float product = zdo.GetFloat(s_product, 0f) + dt;
        int made = Mathf.Min(m_maxHoney - level, Mathf.FloorToInt(product / m_secPerUnit));
        zdo.Set(ZDOVars.s_level, level + made);
        zdo.Set(s_product, product - made * m_secPerUnit);
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire;
    private float _inUseUntil;

    // This world has no station extensions.
    public int GetLevel(bool checkExtensions = true) => 1;

    /// <summary>Usable under a roof and, where it needs one, beside a burning fire.</summary>
    public bool CheckUsable(Player player, bool showMessage)
    {
        Cover.GetCoverForPoint(transform.position + Vector3.up, out float cover, out bool underRoof);
        if (m_craftRequireRoof && cover < 0.7f) return false;
        if (!m_craftRequireFire) return true;
        foreach (var fire in FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
        {
            if (fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) < 2f) return true;
        }
        return false;
    }

    public void PokeInUse() => _inUseUntil = Time.time + 1f;
}

public class Pickable : MonoBehaviour
{
    private static readonly int s_picked = "picked".GetStableHashCode();
    private static readonly int s_pickedTime = "picked_time".GetStableHashCode();

    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    /// <summary>Minutes until it bears again; 0 for a crop, which is gone once picked.</summary>
    public float m_respawnTimeMinutes;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
    }

    public bool GetPicked() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_picked, false);

    public void SetPicked(bool picked)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(s_picked, picked);
        m_nview.GetZDO().Set(s_pickedTime, Things.Now);
        if (picked && m_respawnTimeMinutes <= 0f) Things.Remove(gameObject);
    }

    private void RPC_SetPicked(long sender, bool picked) => SetPicked(picked);

    private void Update()
    {
        if (m_respawnTimeMinutes > 0f && GetPicked() && m_nview.IsOwner()
            && (Things.Now - m_nview.GetZDO().GetLong(s_pickedTime, 0L)) / (double)TimeSpan.TicksPerSecond >= m_respawnTimeMinutes * 60f)
        {
            SetPicked(false);
        }
    }
}

public class Plant : MonoBehaviour
{
    public enum Status
    {
        Healthy, WrongBiome, NotCultivated, TooHot, TooCold,
    }

    private static readonly int s_plantTime = "plantTime".GetStableHashCode();

    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growTime = 3000f;
    public float m_growRadius = 0.5f;
    public float m_attachDistance;
    public bool m_needCultivatedGround;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    private ZNetView m_nview;
    private float _lookedAt;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsOwner() && m_nview.GetZDO().GetLong(s_plantTime, 0L) == 0L) m_nview.GetZDO().Set(s_plantTime, Things.Now);
    }

    /// <summary>
    /// The game's plant also reports no open sky and too little room within its grow radius; this
    /// stub checks only biome, cultivated ground, heat and cold, so m_growRadius is never read and
    /// a plant under a roof or crowded by others still counts as Healthy.
    /// </summary>
    public Status GetStatus()
    {
        Vector3 at = transform.position;
        Heightmap.Biome biome = Heightmap.FindBiome(at);
        if ((biome & m_biome) == 0) return Status.WrongBiome;
        Heightmap ground = Heightmap.FindHeightmap(at);
        if (m_needCultivatedGround && (ground == null || !ground.IsCultivated(at))) return Status.NotCultivated;
        if (!m_tolerateHeat && biome == Heightmap.Biome.AshLands && !ShieldGenerator.IsInsideShield(at)) return Status.TooHot;
        if (!m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain) && !ShieldGenerator.IsInsideShield(at)) return Status.TooCold;
        return Status.Healthy;
    }

    /// <summary>A healthy plant grows into one of its grown prefabs once m_growTime of game time has passed.</summary>
    private void Update()
    {
        if (Time.time - _lookedAt < 1f || m_nview == null || !m_nview.IsOwner() || m_grownPrefabs.Length == 0) return;
        _lookedAt = Time.time;
        // Here growth comes after exactly m_growTime seconds, unlike the game's plant, which draws
        // its time at random between a minimum and a maximum grow time.
        if ((Things.Now - m_nview.GetZDO().GetLong(s_plantTime, 0L)) / (double)TimeSpan.TicksPerSecond < m_growTime || GetStatus() != Status.Healthy) return;
        Instantiate(m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)], transform.position, transform.rotation);
        Things.Remove(gameObject);
    }
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) s_allAreas.Add(this);
    }

    private void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>The ward is set up in its owner's name.</summary>
    public void Setup(string name)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("creatorName", name);
    }

    private bool HaveLocalAccess()
    {
        var piece = GetComponent<Piece>();
        return piece == null || Player.m_localPlayer != null && piece.GetCreator() == Player.m_localPlayer.GetPlayerID();
    }

    /// <summary>False where a ward the local player does not own covers the point (or the circle round it).</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // Unlike the game's wards, which grant access to their permitted players, count only when
        // switched on, and flash or message on refusal, here only the creator of the ward's Piece
        // has access, every registered ward counts, and flash and wardCheck are ignored.
        return s_allAreas.TrueForAll(a => a.HaveLocalAccess() || Vector3.Distance(a.transform.position, point) >= a.m_radius + radius);
    }

    public static bool InsideFactionArea(Vector3 point, Character.Faction faction)
    {
        return s_allAreas.Exists(a => a.m_ownerFaction == faction && Vector3.Distance(a.transform.position, point) < a.m_radius);
    }
}

public class ShieldGenerator : MonoBehaviour
{
    private static readonly List<ShieldGenerator> s_generators = new List<ShieldGenerator>();

    public float m_radius = 30f;

    private void Awake()
    {
        var view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) s_generators.Add(this);
    }

    private void OnDestroy() => s_generators.Remove(this);

    public static bool IsInsideShield(Vector3 point) => s_generators.Exists(g => Vector3.Distance(g.transform.position, point) < g.m_radius);
}

/// <summary>How much of the sky over a point is shut off: rays cast up over the upper half sphere.</summary>
public static class Cover
{
    private static Vector3[] _rays;

    // What shuts off the sky: built and solid things, not the ground or creatures.
    private static int Roofs => LayerMask.GetMask("Default", "static_solid", "piece");

    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        if (_rays == null)
        {
            var rays = new List<Vector3> { Vector3.up };
            for (int i = 0; i < 8; i++)
            {
                rays.Add(Quaternion.Euler(-60f, i * 45f, 0f) * Vector3.forward);
                rays.Add(Quaternion.Euler(-30f, i * 45f, 0f) * Vector3.forward);
            }
            _rays = rays.ToArray();
        }
        Vector3 from = startPos + Vector3.up * offset;
        int hit = 0;
        foreach (var ray in _rays)
        {
            if (Physics.Raycast(from, ray, 30f, Roofs)) hit++;
        }
        coverPercentage = hit / (float)_rays.Length;
        underRoof = Physics.Raycast(from, Vector3.up, 30f, Roofs);
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Makes each enabled effect where asked.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        // The scale and variant arguments are ignored here, while the game's effect list chooses
        // effects by variant and can scale them.
        var made = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (effect.m_enabled && effect.m_prefab != null) made.Add(UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot, baseParent));
        }
        return made.ToArray();
    }
}

public enum DestructibleType
{
    Default, Tree,
}

public class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public GameObject m_spawnWhenDestroyed;
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

/// <summary>The line of a rope effect, thinner as it stretches.</summary>
public class LineConnect : MonoBehaviour
{
    public bool m_dynamicThickness = true;
    public float m_minDistance = 6f;
    public float m_maxDistance = 30f;
    public float m_thicknessPower = 0.2f;
    public float m_minThickness = 0.2f;
    public float m_maxThickness = 0.8f;
}

// Looked for by type only.
public class TreeBase : MonoBehaviour
{
}

public class TreeLog : MonoBehaviour
{
}

public class Gibber : MonoBehaviour
{
}

public class TombStone : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class Valkyrie : MonoBehaviour
{
}

public class Vegvisir : MonoBehaviour
{
}

public class Demister : MonoBehaviour
{
}

public class GuidePoint : MonoBehaviour
{
}

public class LightLod : MonoBehaviour
{
}

public class LightFlicker : MonoBehaviour
{
}

public class WispSpawner : MonoBehaviour
{
}

public class ZSFX : MonoBehaviour
{
}

public class Windmill : MonoBehaviour
{
}

public class Room : MonoBehaviour
{
}

public class DungeonGenerator : MonoBehaviour
{
}
