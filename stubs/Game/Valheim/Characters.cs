// Stands in for Valheim's creatures: Character (health, level, tamed mark, kept in its ZDO),
// Humanoid (with a bag), Player (the local player, food, hover, use and a fist's blow, messages), MonsterAI (what a
// beast eats, and eating food that lies near), Tameable (hunger and taming over time) and the
// Interactable / Hoverable faces of things a player uses. No AI, no movement: the host moves bodies.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface Hoverable
{
    string GetHoverText();
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players, AnimalsVeg,
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public bool m_boss;
    public float m_health = 10f;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // A ghost or a copy without a record is no creature of the world.
        if (m_nview != null && m_nview.IsValid()) s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    /// <summary>Dungeons lie far above the world, as in the game.</summary>
    public static bool InInterior(Vector3 position) => position.y > 3000f;

    public bool IsPlayer() => this is Player;

    public bool IsBoss() => m_boss;

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    // Nothing in this world seats a character on a chair, bed or ship.
    public bool IsAttached() => false;

    /// <summary>The ship whose hull holds its feet, if any.</summary>
    public Ship GetStandingOnShip()
    {
        foreach (var ship in FindObjectsByType<Ship>(FindObjectsSortMode.None))
        {
            var hull = ship.GetComponentInChildren<Collider>();
            if (hull != null && hull.bounds.Contains(transform.position + Vector3.down * 0.1f)) return ship;
        }
        return null;
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public Vector3 GetCenterPoint()
    {
        var body = GetComponent<Collider>();
        return body != null ? body.bounds.center : transform.position;
    }

    public int GetLevel() => Valid ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;

    public float GetMaxHealth() => Valid ? m_nview.GetZDO().GetFloat("max_health", m_health) : m_health;

    public void SetMaxHealth(float health)
    {
        if (!Valid || GetMaxHealth() == health) return;
        m_nview.GetZDO().Set("max_health", health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealth() => Valid ? m_nview.GetZDO().GetFloat("health", GetMaxHealth()) : m_health;

    public void SetHealth(float health)
    {
        if (Valid) m_nview.GetZDO().Set("health", Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    public bool IsDead() => GetHealth() <= 0f;

    public bool IsTamed() => Valid && m_nview.GetZDO().GetBool("tamed", false);

    public void SetTamed(bool tamed)
    {
        if (Valid) m_nview.GetZDO().Set("tamed", tamed);
    }

    private bool Valid => m_nview != null && m_nview.IsValid();
}

public class Humanoid : Character
{
    public int m_inventoryWidth = 8;
    public int m_inventoryHeight = 4;
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
    }

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    /// <summary>One eaten food: what it gives while it lasts.</summary>
    public class Food
    {
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    /// <summary>The biome a player stands in.</summary>
    public struct BiomeSector
    {
        public Heightmap.Biome Biome;

        public string GetName()
        {
            string key = "$biome_" + Biome.ToString().ToLowerInvariant();
            return Localization.instance != null ? Localization.instance.Localize(key) : key;
        }
    }

    public static Player m_localPlayer;
    public static bool m_debugMode;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange = 2f;
    public float m_maxInteractDistance = 3f;
    public bool m_noPlacementCost;
    public List<Food> m_foods = new List<Food>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private float m_maxStamina;
    private float m_maxEitr;
    private GameObject m_hovering;
    private Vector3 m_moveDir;
    private bool m_attack;
    private bool m_autoRun;
    private readonly Collider[] _near = new Collider[64];

    protected override void Awake()
    {
        base.Awake();
        if (m_nview != null && m_nview.IsValid()) s_players.Add(this);
        m_inventory.m_onChanged += Learn;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Host hook: this body is the one this game plays, named after the loaded profile.</summary>
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null) SetPlayerID(profile.GetPlayerID(), profile.GetName());
    }

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("playerID", playerID);
        m_nview.GetZDO().Set("playerName", name);
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID".GetStableHashCode(), 0L) : 0L;

    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", "") : "";

    public static bool IsPlayerInRange(Vector3 point, float range) => s_players.Exists(p => Vector3.Distance(p.transform.position, point) < range);

    public bool NoCostCheat() => m_noPlacementCost;

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public GameObject GetHoverObject() => m_hovering;

    public Vector3 GetLookDir() => transform.forward;

    public BiomeSector GetCurrentBiomeData() => new BiomeSector { Biome = Heightmap.FindBiome(transform.position) };

    public bool IsSwimming() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel - 1.4f;

    public bool IsOnGround()
    {
        return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(transform.position, out float ground)
            && transform.position.y - ground < 0.1f && !IsSwimming();
    }

    // Nobody flies here: the debug fly mode is not part of this world.
    public bool IsDebugFlying() => false;

    public float GetMaxStamina() => m_maxStamina;

    public float GetMaxEitr() => m_maxEitr;

    public float GetMaxCarryWeight() => m_maxCarryWeight;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (var food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_moveDir = movedir;
        m_attack = attack;
        m_autoRun = autoRun;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        var thing = go != null ? go.GetComponentInParent<Interactable>() : null;
        thing?.Interact(this, hold, alt);
    }

    private void Update()
    {
        UpdateFood(Time.deltaTime);
        if (this != m_localPlayer) return;
        PickUp();
        m_hovering = FindHover();
        SetControls(Vector3.zero, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), ZInput.GetButtonDown("SecondaryAttack"),
            ZInput.GetButton("SecondaryAttack"), ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), false, false, false, false);
        if (ZInput.GetButtonDown("Use")) Interact(m_hovering, false, false);
        if (m_attack) Hit();
    }

    // An attack (no weapons here: a blow of 20) hits the nearest piece in front, within reach.
    private void Hit()
    {
        Vector3 eye = transform.position + Vector3.up;
        WearNTear best = null;
        for (int i = Physics.OverlapSphereNonAlloc(eye, m_maxInteractDistance, _near, -1) - 1; i >= 0; i--)
        {
            var piece = _near[i].GetComponentInParent<WearNTear>();
            Vector3 to = piece != null ? piece.transform.position - eye : Vector3.zero;
            if (piece != null && Vector3.Dot(to.normalized, transform.forward) > 0.3f
                && (best == null || to.magnitude < Vector3.Distance(best.transform.position, eye))) best = piece;
        }
        best?.ApplyDamage(20f);
    }

    private void UpdateFood(float dt)
    {
        m_foods.RemoveAll(f => (f.m_time -= dt) <= 0f);
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_maxEitr = eitr;
    }

    // Items lying within reach go into the bag.
    private void PickUp()
    {
        foreach (var drop in ItemDrop.s_instances.ToArray())
        {
            if (drop != null && Vector3.Distance(drop.transform.position, transform.position) < m_autoPickupRange
                && m_inventory.AddItem(drop.m_itemData.Clone()))
            {
                Things.Remove(drop.gameObject);
            }
        }
    }

    // The nearest thing to use or look at, within reach and in front.
    private GameObject FindHover()
    {
        Vector3 eye = transform.position + Vector3.up;
        int n = Physics.OverlapSphereNonAlloc(eye, m_maxInteractDistance, _near, -1, QueryTriggerInteraction.Collide);
        GameObject best = null;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var thing = _near[i].GetComponentInParent<Hoverable>() as Component ?? _near[i].GetComponentInParent<Interactable>() as Component;
            if (thing == null || thing.gameObject == gameObject) continue;
            Vector3 to = thing.transform.position - eye;
            if (Vector3.Dot(to.normalized, transform.forward) > 0.3f && to.magnitude < bestDistance)
            {
                best = thing.gameObject;
                bestDistance = to.magnitude;
            }
        }
        return best;
    }

    // A recipe is known once every one of its materials has been in the bag.
    private void Learn()
    {
        foreach (var item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe.m_item != null && Array.TrueForAll(recipe.m_resources, r => r.m_resItem == null || m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name)))
            {
                m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
            }
        }
    }
}

public class MonsterAI : MonoBehaviour
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeSearchRange = 5f;
    private float _lookedAt;

    // A hungry tame eats food it likes lying near, once a second.
    private void Update()
    {
        var tame = GetComponent<Tameable>();
        var view = GetComponent<ZNetView>();
        if (Time.time - _lookedAt < 1f || tame == null || view == null || !view.IsOwner() || !tame.IsHungry()) return;
        _lookedAt = Time.time;
        foreach (var drop in ItemDrop.s_instances.ToArray())
        {
            // A drop whose record is gone was eaten or picked up this frame and only waits to go.
            if (drop != null && drop.GetComponent<ZNetView>().IsValid() && Vector3.Distance(drop.transform.position, transform.position) <= m_consumeSearchRange
                && m_consumeItems.Exists(c => c != null && c.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name))
            {
                Things.Remove(drop.gameObject);
                tame.OnConsumedItem(drop);
                return;
            }
        }
    }
}

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    private ZNetView m_nview;
    private Character m_character;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    /// <summary>Hungry until first fed, then once m_fedDuration seconds of game time have passed since the last feeding.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsHungry()
    {
        long fed = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L) : 0L;
        return fed == 0L || ZNet.instance == null || (ZNet.instance.GetTime() - new DateTime(fed)).TotalSeconds > m_fedDuration;
    }

    public void OnConsumedItem(ItemDrop item)
    {
        if (m_nview != null && m_nview.IsValid() && ZNet.instance != null) m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    }

    // Fed and wild, it tames a little each frame; at zero time left it is tame.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_character == null || m_character.IsTamed() || IsHungry()) return;
        float left = m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) - Time.deltaTime;
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, left));
        if (left <= 0f) m_character.SetTamed(true);
    }
}
