// Stands in for the game's prefab table: ZNetScene's m_prefabs and GetPrefab, and the
// ObjectDB's items, recipes and status effects. A small world: the items, pieces, stations, plants,
// rocks, creatures and places the plugins name, one line each, made once on first use. A prefab is an asset,
// as in Unity: active, so GetComponentInChildren finds its parts, but outside the scene (not listed
// in GameObject.All) and never woken; Instantiate makes the live copy.
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public partial class ZNetScene
{
    public List<GameObject> m_prefabs => Prefabs.All;

    /// <summary>
    /// A name outside the table that Prefabs.Make builds gives null here, even where the game has a
    /// prefab of that name, since this stub holds only the small set of objects listed there.
    /// </summary>
    public GameObject GetPrefab(string name) => Prefabs.Get(name);

    public GameObject GetPrefab(int hash) => Prefabs.ByHash.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public bool HasPrefab(int hash) => Prefabs.ByHash.ContainsKey(hash);
}

internal static class Prefabs
{
    private const Heightmap.Biome Fields = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
    private static List<GameObject> _all;
    private static Dictionary<int, GameObject> _byHash;

    internal static List<GameObject> All
    {
        get
        {
            Make();
            return _all;
        }
    }

    internal static Dictionary<int, GameObject> ByHash
    {
        get
        {
            Make();
            return _byHash;
        }
    }

    internal static GameObject Get(string name) => ByHash.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;

    private static void Make()
    {
        if (_all != null) return;
        _all = new List<GameObject>();
        _byHash = new Dictionary<int, GameObject>();
        // Items: type, stack, names.
        Items(ItemType.Material, 50, "Wood Stone Resin Coal Flint LeatherScraps");
        Items(ItemType.Material, 30, "CopperOre TinOre Copper Tin");
        Items(ItemType.Material, 20, "RawMeat NeckTail");
        Items(ItemType.Material, 100, "CarrotSeeds TurnipSeeds BeechSeeds");
        Items(ItemType.Material, 10, "MeadBaseHealthMinor MeadBaseStaminaMinor");
        Items(ItemType.Consumable, 10, "MeadHealthMinor MeadStaminaMinor");
        Items(ItemType.Consumable, 50, "Honey Raspberry Blueberries Mushroom Carrot Turnip");
        Items(ItemType.Consumable, 20, "CookedMeat NeckTailGrilled");
        Items(ItemType.Trophy, 20, "TrophyBoar");
        Items(ItemType.Tool, 1, "Hammer Hoe Cultivator");
        Items(ItemType.Torch, 1, "Torch");
        // Pieces: name, the box it fills (x, y, z), cost.
        Piece("wood_floor", 2f, 0.5f, 2f, "Wood:2");
        Piece("wood_pole", 0.25f, 1f, 0.25f, "Wood:1");
        Piece("wood_pole2", 0.25f, 2f, 0.25f, "Wood:1");
        Piece("wood_beam", 2f, 0.25f, 0.25f, "Wood:1");
        Piece("wood_stair", 2f, 2f, 2f, "Wood:2");
        Piece("wood_roof", 2f, 1.5f, 2f, "Wood:2");
        Piece("wood_roof_top", 2f, 1f, 2f, "Wood:2");
        Piece("wood_wall_roof", 2f, 1f, 0.25f, "Wood:2");
        Piece("stake_wall", 2f, 2f, 0.5f, "Wood:4");
        Piece("stone_floor_2x2", 2f, 0.5f, 2f, "Stone:6");
        Piece("sign", 1f, 0.5f, 0.1f, "Wood:1");
        Piece("piece_cartographytable", 2f, 1f, 1f, "Wood:10 Copper:2");
        // Stations and chests: name, what they hold or take and make, cost.
        Chest("piece_chest_wood", 5, 2, "Wood:10");
        Chest("piece_chest_blackmetal", 8, 4, "Wood:10 Tin:6");
        Chest("piece_chest", 6, 4, "Wood:10 Tin:2");
        GameObject cart = Chest("Cart", 6, 3, "Wood:20 Copper:6");
        cart.GetComponent<Container>().m_wagon = cart.AddComponent<Vagon>();
        Station("piece_workbench", false, "Wood:10");
        Station("piece_cauldron", true, "Tin:10");
        Piece("guard_stone", 0.5f, 2f, 0.5f, "Stone:5 Wood:5 Resin:5").AddComponent<PrivateArea>();
        Fire("fire_pit", "Wood", 10f, 3000f, "Stone:5 Wood:2");
        Fire("piece_groundtorch_wood", "Resin", 4f, 10000f, "Wood:2 Resin:2");
        Fire("piece_groundtorch", "Resin", 6f, 20000f, "Tin:2 Resin:2");
        Fire("piece_groundtorch_green", "Resin", 6f, 20000f, "Tin:2 Resin:2");
        Fire("piece_groundtorch_blue", "Resin", 6f, 20000f, "Tin:2 Resin:2");
        Smelter("smelter", "Coal", 10, 20, 30f, "CopperOre>Copper TinOre>Tin", "Stone:25");
        Smelter("charcoal_kiln", null, 25, 0, 15f, "Wood>Coal", "Stone:20");
        Cooking("piece_cookingstation", 2, "RawMeat>CookedMeat:25 NeckTail>NeckTailGrilled:20", "Coal", "Wood:2");
        Barrel("fermenter", 2400f, "MeadBaseHealthMinor>MeadHealthMinor:6 MeadBaseStaminaMinor>MeadStaminaMinor:6", "Wood:30 Copper:5");
        Hive("piece_beehive", "Honey", 4, 1200f, "Wood:10");
        // Crops and bushes: what is picked, how many, minutes to bear again (0: gone once picked).
        Pick("Pickable_Carrot", "Carrot", 1, 0f);
        Pick("Pickable_Turnip", "Turnip", 1, 0f);
        Pick("RaspberryBush", "Raspberry", 1, 300f);
        Pick("BlueberryBush", "Blueberries", 1, 300f);
        Solid("Beech1").AddComponent<TreeBase>();
        Solid("rock4_copper").AddComponent<MineRock5>().m_dropItems = Drops("CopperOre Stone");
        Solid("MineRock_Tin").AddComponent<MineRock>().m_dropItems = Drops("TinOre Stone");
        // The cultivator's op: tills the ground round where it is put.
        New("cultivate", "Default").AddComponent<TerrainOp>();
        // Saplings: what they grow into, seconds, on tilled ground only, cost.
        Sapling("sapling_carrot", "Pickable_Carrot", 4000f, true, "CarrotSeeds:1");
        Sapling("sapling_turnip", "Pickable_Turnip", 4000f, true, "TurnipSeeds:1");
        Sapling("Beech_Sapling", "Beech1", 3000f, false, "BeechSeeds:1");
        // Creatures: name, health, what they eat, seconds to tame.
        Creature("Boar", 10f, "Raspberry Blueberries Mushroom Carrot Turnip", 1800f);
        Creature("Wolf", 80f, "RawMeat NeckTail CookedMeat", 1800f);
        Creature("Lox", 1000f, "Carrot Turnip", 3000f);
        Body<Player>("Player", 25f, "character");
        Body<Character>("Greydwarf", 40f, "character");
        // Places the map marks name: a location's spawner, a nest, a crypt and a cave.
        New("Spawner_Boar", "Default").AddComponent<CreatureSpawner>().m_creaturePrefab = Get("Boar");
        Solid("Spawner_GreydwarfNest").AddComponent<SpawnArea>().m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = Get("Greydwarf") });
        New("Crypt2", "Default").AddComponent<Location>().m_discoverLabel = "$location_forestcrypt";
        New("TrollCave02", "Default").AddComponent<Location>().m_discoverLabel = "$location_forestcave";
        _all.ForEach(go => Asset(go));
    }

    /// <summary>Fills a new ObjectDB: the items of the table, the recipes and the status effects.</summary>
    internal static void FillObjectDB(ObjectDB db)
    {
        db.m_items = All.FindAll(p => p.GetComponent<ItemDrop>() != null);
        // Recipes: item, amount, station, cost.
        db.m_recipes.Add(Recipe("MeadBaseHealthMinor", 1, "piece_cauldron", "Honey:10 Blueberries:5 Raspberry:10"));
        db.m_recipes.Add(Recipe("MeadBaseStaminaMinor", 1, "piece_cauldron", "Honey:10 Raspberry:10 Mushroom:10"));
        // The harpoon's pull, whose rope line the traps copy.
        var rope = new GameObject("fx_Harpooned");
        rope.SetActive(false);
        rope.AddComponent<LineRenderer>();
        rope.AddComponent<LineConnect>();
        Asset(rope);
        var pull = new SE_Harpooned { name = "Harpooned" };
        pull.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = rope } };
        db.m_StatusEffects.Add(pull);
    }

    private static ItemDrop Drop(string name) => Get(name).GetComponent<ItemDrop>();

    // The word key a piece is named by: "$piece_chest_wood" for piece_chest_wood, "$piece_wood_floor" for wood_floor.
    private static string PieceName(string name) => "$" + (name.StartsWith("piece_") ? "" : "piece_") + name.ToLowerInvariant();

    // "Wood:2 Stone:1"
    private static Piece.Requirement[] Cost(string cost)
    {
        return Array.ConvertAll(cost.Split(' '), c => new Piece.Requirement { m_resItem = Drop(c.Split(':')[0]), m_amount = int.Parse(c.Split(':')[1]) });
    }

    private static DropTable Drops(string items)
    {
        var table = new DropTable();
        foreach (var item in items.Split(' ')) table.m_drops.Add(new DropTable.DropData { m_item = Get(item) });
        return table;
    }

    private static Recipe Recipe(string item, int amount, string station, string cost)
    {
        return new Recipe
        {
            name = "Recipe_" + item, m_item = Drop(item), m_amount = amount, m_resources = Cost(cost),
            m_craftingStation = Get(station).GetComponent<CraftingStation>(),
        };
    }

    /// <summary>A template: off while its parts go on, so nothing wakes; it becomes an asset (see the top) once the table is made.</summary>
    private static GameObject New(string name, string layer)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        _all.Add(go);
        _byHash[name.GetStableHashCode()] = go;
        return go;
    }

    private static void Asset(GameObject go)
    {
        go.SetActiveQuiet(true);
        foreach (var part in go.GetComponentsInChildren<Transform>(true)) GameObject.All.Remove(part.gameObject);
    }

    private static Transform Child(GameObject go, string name, Vector3 at, string tag = "Untagged")
    {
        var child = new GameObject(name) { tag = tag };
        child.transform.SetParent(go.transform, false);
        child.transform.localPosition = at;
        return child.transform;
    }

    private static void Items(ItemType type, int stack, string names)
    {
        foreach (var name in names.Split(' ')) Item(name, type, stack);
    }

    private static void Item(string name, ItemType type, int stack)
    {
        var go = New(name, "item");
        go.AddComponent<SphereCollider>().radius = 0.2f;
        go.AddComponent<Rigidbody>();
        var data = go.AddComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = go;
        data.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_maxStackSize = stack,
        };
    }

    /// <summary>A built piece: a box collider on the piece layer, snap points on its corners.</summary>
    private static GameObject Piece(string name, float x, float y, float z, string cost)
    {
        var go = New(name, "piece");
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(x, y, z);
        box.center = new Vector3(0f, y / 2f, 0f);
        for (int i = 0; i < 8; i++) Child(go, "_snappoint", new Vector3((i & 1) == 0 ? -x / 2f : x / 2f, (i & 2) == 0 ? 0f : y, (i & 4) == 0 ? -z / 2f : z / 2f), "snappoint");
        var piece = go.AddComponent<Piece>();
        piece.m_name = PieceName(name);
        piece.m_resources = Cost(cost);
        go.AddComponent<WearNTear>();
        return go;
    }

    private static GameObject Chest(string name, int w, int h, string cost)
    {
        var go = Piece(name, 1.5f, 1f, 1f, cost);
        var chest = go.AddComponent<Container>();
        chest.m_name = PieceName(name);
        chest.m_width = w;
        chest.m_height = h;
        return go;
    }

    private static void Station(string name, bool needsFire, string cost)
    {
        var station = Piece(name, 2f, 1f, 1f, cost).AddComponent<CraftingStation>();
        station.m_name = PieceName(name);
        station.m_craftRequireFire = needsFire;
    }

    private static void Fire(string name, string fuel, float max, float secPerFuel, string cost)
    {
        var fire = Piece(name, 0.5f, 1.5f, 0.5f, cost).AddComponent<Fireplace>();
        fire.m_fuelItem = Drop(fuel);
        fire.m_maxFuel = max;
        fire.m_secPerFuel = secPerFuel;
    }

    // "CopperOre>Copper TinOre>Tin"
    private static void Smelter(string name, string fuel, int maxOre, int maxFuel, float secPer, string makes, string cost)
    {
        var go = Piece(name, 2f, 3f, 2f, cost);
        var smelter = go.AddComponent<Smelter>();
        smelter.m_fuelItem = fuel != null ? Drop(fuel) : null;
        smelter.m_maxOre = maxOre;
        smelter.m_maxFuel = maxFuel;
        smelter.m_secPerProduct = secPer;
        smelter.m_outputPoint = Child(go, "output", new Vector3(0f, 0.5f, 1.5f));
        foreach (var pair in makes.Split(' ')) smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop(pair.Split('>')[0]), m_to = Drop(pair.Split('>')[1]) });
    }

    // "RawMeat>CookedMeat:25": raw, cooked, seconds
    private static void Cooking(string name, int slots, string makes, string burnt, string cost)
    {
        var go = Piece(name, 1.5f, 1f, 0.5f, cost);
        var cooking = go.AddComponent<CookingStation>();
        cooking.m_slots = new Transform[slots];
        for (int i = 0; i < slots; i++) cooking.m_slots[i] = Child(go, "slot" + i, new Vector3(i * 0.3f - 0.15f, 1f, 0f));
        cooking.m_overCookedItem = Drop(burnt);
        foreach (var made in makes.Split(' '))
        {
            string[] part = made.Split('>', ':');
            cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop(part[0]), m_to = Drop(part[1]), m_cookTime = float.Parse(part[2]) });
        }
    }

    // "MeadBaseHealthMinor>MeadHealthMinor:6": base, drink, bottles
    private static void Barrel(string name, float seconds, string makes, string cost)
    {
        var go = Piece(name, 1f, 1.5f, 1f, cost);
        var barrel = go.AddComponent<Fermenter>();
        barrel.m_fermentationDuration = seconds;
        barrel.m_roofCheckPoint = Child(go, "roofcheck", new Vector3(0f, 1.6f, 0f));
        barrel.m_outputPoint = Child(go, "output", new Vector3(0f, 0.5f, 1f));
        foreach (var made in makes.Split(' '))
        {
            string[] part = made.Split('>', ':');
            barrel.m_conversion.Add(new Fermenter.ItemConversion { m_from = Drop(part[0]), m_to = Drop(part[1]), m_producedItems = int.Parse(part[2]) });
        }
    }

    private static void Hive(string name, string honey, int max, float secPerUnit, string cost)
    {
        var go = Piece(name, 1f, 1.5f, 1f, cost);
        var hive = go.AddComponent<Beehive>();
        hive.m_honeyItem = Drop(honey);
        hive.m_maxHoney = max;
        hive.m_secPerUnit = secPerUnit;
        hive.m_coverPoint = Child(go, "cover", new Vector3(0f, 1.6f, 0f));
        hive.m_spawnPoint = Child(go, "spawn", new Vector3(0f, 0.5f, 1f));
    }

    private static void Pick(string name, string item, int amount, float respawnMinutes)
    {
        var go = New(name, "piece_nonsolid");
        go.AddComponent<SphereCollider>().radius = 0.5f;
        var pick = go.AddComponent<Pickable>();
        pick.m_itemPrefab = Get(item);
        pick.m_amount = amount;
        pick.m_respawnTimeMinutes = respawnMinutes;
    }

    private static GameObject Solid(string name)
    {
        var go = New(name, "static_solid");
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(1.5f, 3f, 1.5f);
        box.center = new Vector3(0f, 1.5f, 0f);
        return go;
    }

    private static void Sapling(string name, string grown, float seconds, bool tilled, string cost)
    {
        var go = Piece(name, 0.3f, 0.5f, 0.3f, cost);
        var plant = go.AddComponent<Plant>();
        plant.m_grownPrefabs = new[] { Get(grown) };
        plant.m_growTime = seconds;
        plant.m_needCultivatedGround = tilled;
        plant.m_biome = Fields;
    }

    private static T Body<T>(string name, float health, string layer) where T : Character
    {
        var go = New(name, layer);
        var body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 1f, 0f);
        go.AddComponent<Rigidbody>();
        var character = go.AddComponent<T>();
        character.m_name = "$enemy_" + name.ToLowerInvariant();
        character.m_health = health;
        return character;
    }

    private static void Creature(string name, float health, string eats, float tamingTime)
    {
        var go = Body<Character>(name, health, "character").gameObject;
        var ai = go.AddComponent<MonsterAI>();
        foreach (var food in eats.Split(' ')) ai.m_consumeItems.Add(Drop(food));
        go.AddComponent<Tameable>().m_tamingTime = tamingTime;
    }
}
