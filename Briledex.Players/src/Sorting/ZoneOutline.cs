using System.Collections.Generic;
using UnityEngine;
using Briledex.Players.Terrain;

namespace Briledex.Players.Sorting
{ internal sealed class ZoneOutline
  { private const int CirclePoints = 72;
    private const int MostSidePoints = 32;
    private const float AboveGround = 0.2f, Refresh = 0.5f;
    private static readonly Color Ink = new Color(0.45f, 0.85f, 1f, 0.9f);
    private readonly LineRenderer _line;
    private float _z, _radius, _angle, _when;
    private bool _square;
    /// <summary>
    /// Marks the outline as never drawn, so the first Draw never matches the cached zone.
    /// </summary>
    private float _x = float.MaxValue;
    private ZoneOutline(Transform root, Material material, Color ink)
    { GameObject line = new GameObject("sorting zone edge");
      line.transform.SetParent(root, false);
      line.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
      _line = line.AddComponent<LineRenderer>();
      _line.sharedMaterial = material;
      _line.useWorldSpace = true;
      // Joins the last edge point back to the first to close the shape.
      _line.loop = true;
      _line.alignment = LineAlignment.View;
      _line.widthMultiplier = 0.35f;
      _line.startColor = ink;
      _line.endColor = ink;
      _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      _line.receiveShadows = false;
      _line.positionCount = 0; }
    internal static ZoneOutline On(Transform root) => On(root, Ink);
    internal static ZoneOutline On(Transform root, Color ink)
    { Material material = PadMarks.Material();
      // Null when no material is available; callers must handle a null outline.
      if (material == null) return null;
      return new ZoneOutline(root, material, ink); }
    // Redrawn only when the zone moves or every half second (the ground
    // height is probed per point, so a per-frame redraw is not free).
    internal void Draw(Core.Sorting.SortZone zone, float fallbackHeight)
    { if (zone.X == _x && zone.Z == _z && zone.Radius == _radius
          && zone.Angle == _angle && zone.Square == _square
          && Time.time - _when < Refresh) return;
      bool fresh = _x == float.MaxValue;
      _x = zone.X; _z = zone.Z; _radius = zone.Radius;
      _angle = zone.Angle; _square = zone.Square;
      // The first draw backdates the timer by a random part of the half second, so several
      // outlines refresh in different frames instead of all at once.
      _when = fresh ? Time.time - Random.value * Refresh : Time.time;
      // A square gets one point per unit of radius on each side, between 1 and 32, e.g. radius 5.3
      // gives 6 a side and 24 points; a circle always gets 72.
      int count = zone.Square
        ? 4 * Mathf.Clamp(Mathf.CeilToInt(zone.Radius), 1, MostSidePoints)
        : CirclePoints;
      _line.positionCount = count;
      for (int i = 0; i < count; i++)
      { Vector3 point;
        zone.EdgePoint(i, count, out float x, out float z);
        point = new Vector3(x, fallbackHeight, z);
        // Without a zone system or a ground hit the point stays at fallbackHeight.
        if (ZoneSystem.instance != null
            && ZoneSystem.instance.GetGroundHeight(point, out float height))
          point.y = height;
        // Lifted a little so the line is not buried in the ground.
        point.y += AboveGround;
        _line.SetPosition(i, point); } }
  }

  // Stock across the sort zone: units per name over the chests and the
  // work areas, taking single units from untaken chests, and putting units
  // back onto shelves and into chests.
  internal static class ZoneSupply
  {
    private const int AnyShelf = int.MinValue;  // any chest with a shelf mark
    private const int AnyChest = int.MinValue + 1;  // any chest, marks ignored

    internal static int Chests { get; private set; }  // untaken chests found
    internal static int Held { get; private set; }   // held chests found

    private static readonly Dictionary<string, List<Container>> Holders
      = new Dictionary<string, List<Container>>(System.StringComparer.Ordinal);
    private static readonly Stack<List<Container>> SpareLists
      = new Stack<List<Container>>();
    private static readonly Dictionary<string, int> Counted
      = new Dictionary<string, int>(System.StringComparer.Ordinal);
    private static readonly Dictionary<GameObject, string> Names
      = new Dictionary<GameObject, string>();
    private static readonly List<Container> Candidates = new List<Container>();
    private static readonly HashSet<Container> InCandidates = new HashSet<Container>();
    private static readonly List<Container> OwnEmpty = new List<Container>();
    private static readonly List<Container> MiscHolding = new List<Container>();
    private static readonly List<Container> MiscEmpty = new List<Container>();

    // Presence and locations, both per scan: the chests first (held ones
    // cannot be taken), then the work areas (counted only, never taken).
    internal static void Index(List<Container> bins, List<Container> busy)
    {
      // Lists are cleared and kept for reuse, so a scan does not allocate a new list per name.
      foreach (List<Container> holders in Holders.Values)
      { holders.Clear(); SpareLists.Push(holders); }
      Holders.Clear();
      Counted.Clear();
      Held = Chests = 0;
      foreach (Container chest in bins)
      { if (chest == null) continue;
        // Held chests still add to the stock count but never enter Holders, so InStock can exceed
        // what Take can reach.
        bool held = ChestMarks.IsHeld(Building.Stock.ViewOf(chest));
        if (held) Held++; else Chests++;
        foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
        { if (item?.m_dropPrefab == null) continue;
          string name = NameOf(item.m_dropPrefab);
          Count(name, item.m_stack);
          if (held) continue;
          if (!Holders.TryGetValue(name, out List<Container> holders))
          { holders = SpareLists.Count > 0
              ? SpareLists.Pop() : new List<Container>();
            Holders[name] = holders; }
          // A chest's items are read one after another, so checking only the last entry is enough
          // to list a chest once even when it holds several stacks of the name.
          if (holders.Count == 0 || holders[holders.Count - 1] != chest)
            holders.Add(chest); } }
      // Without work areas only the chests are counted.
      if (busy == null) return;
      foreach (Container table in busy)
      { if (table == null) continue;
        foreach (ItemDrop.ItemData item in table.GetInventory().GetAllItems())
        { if (item?.m_dropPrefab == null) continue;
          Count(NameOf(item.m_dropPrefab), item.m_stack); } }
    }

    private static void Count(string name, int units)
    { Counted.TryGetValue(name, out int total);
      // A Take against a stale count cannot push the total below zero.
      Counted[name] = System.Math.Max(0, total + units); }  // never below zero

    internal static int InStock(string name)
      => Counted.TryGetValue(name, out int total) ? total : 0;

    internal static int Available(string name)
    { if (!Holders.TryGetValue(name, out List<Container> holders)) return 0;
      int total = 0;
      foreach (Container chest in holders)
      { if (chest == null || chest.IsInUse()) continue;
        foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
          if (item?.m_dropPrefab != null && NameOf(item.m_dropPrefab) == name)
            total += item.m_stack; }
      return total; }

    internal static bool Take(string name) => Take(name, out _);

    // Removes one unit from an untaken chest in the zone.
    internal static bool Take(string name, out bool cheated)
    { cheated = false;
      if (!Holders.TryGetValue(name, out List<Container> holders)) return false;
      for (int i = 0; i < holders.Count; i++)
      { Container chest = holders[i]; ItemDrop.ItemData found = null;
        if (chest != null && !chest.IsInUse())
          foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
            if (item?.m_dropPrefab != null && NameOf(item.m_dropPrefab) == name)
            { found = item; break; }
        // A chest that is in use, destroyed or no longer holds the name is dropped from the list
        // until the next Index, and i steps back so the next chest is not skipped.
        if (found == null) { holders.RemoveAt(i--); continue; }
        ZNetView view = Building.Stock.ViewOf(chest);
        if (view == null || !view.IsValid()) continue;
        // This client claims the chest's data before changing it.
        view.ClaimOwnership();
        // Read before RemoveItem, since taking the last unit can remove the item itself.
        bool was = found.m_cheated;
        if (chest.GetInventory().RemoveItem(found, 1))
        { Count(name, -1); cheated = was; return true; } }
      return false; }

    // Puts units back into the zone's chests, the item's own shelf first,
    // then «Разное» chests. Nothing moves unless the whole amount fits;
    // true when all of it landed.
    internal static bool PutAway(List<Container> bins, GameObject prefab, int amount,
                                 bool cheated = false)
    { ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
      if (drop == null || amount <= 0 || bins == null) return false;
      GatherShelves(bins, drop);
      int room = 0;
      foreach (Container chest in Candidates) room += Room(chest, drop);
      // Checked before anything moves, so a short fit leaves every chest untouched.
      if (room < amount) return false;
      int left = Fill(prefab, drop, amount, cheated);
      // Only the units that landed are counted.
      Count(NameOf(prefab), amount - left);
      return left <= 0; }

    // Made items: the own shelf and «Разное» chests first, then any marked
    // shelf holding the name, then any other marked shelf. Whatever fits is
    // put away; the count put away is returned.
    internal static int PutAwayMade(List<Container> bins, GameObject prefab, int amount)
    { ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
      if (drop == null || amount <= 0 || bins == null) return 0;
      GatherShelves(bins, drop);
      string name = drop.m_itemData.m_shared.m_name;
      Gather(bins, AnyShelf, name, true);
      Gather(bins, AnyShelf, name, false);
      int put = amount - Fill(prefab, drop, amount, false);
      Count(NameOf(prefab), put);
      return put; }

    // Puts units into the given chests, those already holding the item
    // first; with whole, nothing lands unless the whole amount fits.
    // Returns the count put in.
    internal static int PutInto(List<Container> chests, GameObject prefab, int amount, bool whole,
                                bool cheated = false)
    { ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
      if (drop == null || amount <= 0 || chests == null) return 0;
      string name = drop.m_itemData.m_shared.m_name;
      ClearCandidates();
      Gather(chests, AnyChest, name, true);
      Gather(chests, AnyChest, name, false);
      if (whole)
      { int room = 0;
        foreach (Container chest in Candidates) room += Room(chest, drop);
        if (room < amount) return 0; }
      return amount - Fill(prefab, drop, amount, cheated); }

    // Orders the chests of the item's own shelf, holding the name first,
    // then the empty ones, then the «Разное» chests the same way; chests of
    // another shelf are skipped.
    private static void GatherShelves(List<Container> bins, ItemDrop drop)
    { int shelf = Core.Sorting.ShelfOf.Item(drop.m_itemData);
      string name = drop.m_itemData.m_shared.m_name;
      ClearCandidates();
      OwnEmpty.Clear(); MiscHolding.Clear(); MiscEmpty.Clear();
      foreach (Container chest in bins)
      { if (chest == null || chest.IsInUse()
            || InCandidates.Contains(chest)) continue;
        ZNetView view = Building.Stock.ViewOf(chest);
        if (view == null || !view.IsValid()) continue;
        int holds = ChestMarks.Of(view);
        bool own = holds == shelf;
        // «Разное» (Misc) takes anything; any other mark that is not this item's shelf belongs to another shelf.
        if (!own && holds != Core.Sorting.Shelves.Misc) continue;  // a chest of another shelf
        bool holding = chest.GetInventory().ContainsItemByName(name);
        InCandidates.Add(chest);
        if (own) (holding ? Candidates : OwnEmpty).Add(chest);
        else (holding ? MiscHolding : MiscEmpty).Add(chest); }
      Candidates.AddRange(OwnEmpty);
      Candidates.AddRange(MiscHolding);
      Candidates.AddRange(MiscEmpty); }

    private static void ClearCandidates()
    { Candidates.Clear(); InCandidates.Clear(); }

    // Fills the gathered candidates in order, a stack at a time; returns
    // the units that fit nowhere.
    private static int Fill(GameObject prefab, ItemDrop drop, int amount, bool cheated)
    { int left = amount;
      // At least 1, so a zero max stack cannot give a zero slice and loop forever.
      int maxStack = System.Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
      foreach (Container chest in Candidates)
      { int fits = System.Math.Min(left, Room(chest, drop));
        if (fits <= 0) continue;
        // Candidates only ever hold chests whose view was valid when gathered.
        Building.Stock.ViewOf(chest).ClaimOwnership();
        Inventory inventory = chest.GetInventory();
        while (fits > 0)
        { int slice = System.Math.Min(fits, maxStack);
          // A failed add stops this chest; the units not added stay in left for the next one.
          if (!(cheated ? AddCheated(inventory, prefab, drop, slice)
                        : inventory.AddItem(prefab, slice))) break;
          fits -= slice;
          left -= slice; }
        if (left <= 0) break; }
      return left; }

    // Adds a clone of the item's defaults, marked as cheated.
    private static bool AddCheated(Inventory inventory, GameObject prefab,
                                   ItemDrop drop, int amount)
    { ItemDrop.ItemData item = drop.m_itemData.Clone();
      item.m_dropPrefab = prefab;
      item.m_stack = System.Math.Min(amount, item.m_shared.m_maxStackSize);
      item.m_worldLevel = (byte)Game.m_worldLevel;
      item.m_cheated = true;
      return inventory.AddItem(item); }

    private static void Gather(List<Container> bins, int shelf,
                               string name, bool holding)
    { // shelf: AnyShelf = any marked chest, AnyChest = any chest, else that shelf
      // Appends in bins order and skips chests already gathered, so earlier passes stay ahead;
      // AnyShelf takes any mark of zero or more, AnyChest ignores marks.
      foreach (Container chest in bins)
      { if (chest == null || chest.IsInUse()
            || InCandidates.Contains(chest)) continue;
        ZNetView view = Building.Stock.ViewOf(chest);
        if (view == null || !view.IsValid()) continue;
        if (shelf != AnyChest)
        { int marked = ChestMarks.Of(view);
          if (shelf == AnyShelf ? marked < 0 : marked != shelf) continue; }
        if (chest.GetInventory().ContainsItemByName(name) != holding) continue;
        Candidates.Add(chest);
        InCandidates.Add(chest); } }

    private static int Room(Container chest, ItemDrop drop)
    { Inventory inventory = chest.GetInventory();
      ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
      // Free room in existing stacks plus whole empty slots, e.g. 30 left on a partial stack and 2
      // empty slots at a max stack of 50 give 130.
      return inventory.FindFreeStackSpace(shared.m_name, Game.m_worldLevel)
        + inventory.GetEmptySlots() * System.Math.Max(1, shared.m_maxStackSize); }

    // Caches the prefab names.
    internal static string NameOf(GameObject prefab)
    { if (!Names.TryGetValue(prefab, out string name))
        Names[prefab] = name = prefab.name;
      return name; }
  }
}
