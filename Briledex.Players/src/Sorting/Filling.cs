using System;
using System.Collections.Generic;
using Briledex.Core.Sorting;
using UnityEngine;

namespace Briledex.Players.Sorting
{
    /// <summary>
    /// One pass of an area's fill: the stations the kinds name, taken from the
    /// area's own boxes.
    /// </summary>
    sealed class Filling
    {
        /// <summary>Most given in one pass.</summary>
        internal const int MostPerPass = 24;
        internal const string Wood = "Wood";
        internal const string CoalName = "Coal";

        internal Func<string, Vector3, bool> Take;
        internal Func<GameObject, int, Vector3, int> PutAway;
        internal int Kinds;
        /// <summary>The coal to keep in stock; 0 — no limit.</summary>
        internal int CoalKeep;
        /// <summary>The coal in the area's own boxes at the round's start.</summary>
        internal int CoalStock;
        /// <summary>Put into kilns in this pass, not yet back in the boxes.</summary>
        internal int CoalComing;
        /// <summary>A kiln was made to wait: the stock was already there.</summary>
        internal bool CoalHeld;
        /// <summary>The chests could not all be counted: what a kiln may go on needs counting them.</summary>
        internal bool CoalUnsure;

        // What one pass met, and what it gave and took off.
        internal int Smelters, Kilns, Cooking, Fires, Torches;
        internal int Given, Taken;
        /// <summary>Done items with no room to put them away.</summary>
        internal int Full;
        // What the minute's line is summed from: the passes, and what nobody
        // would keep.
        internal int GivenSinceSaid, TakenSinceSaid;
        internal int MadeSinceSaid, MadeDropped;
        // What a pass may do: feed stations, and clear done items.
        internal bool Feeds = true;
        internal bool Clears = true;

        // Waits and routes fold repeats in a dictionary, not in duplicate list
        // entries.
        private readonly Dictionary<string, int> _ways = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly SortedDictionary<string, SortedSet<string>> _lacking =
            new SortedDictionary<string, SortedSet<string>>(StringComparer.Ordinal);

        // Keys for the station kinds.
        private const string SmelterKey = "smelters";
        private const string KilnKey = "kilns";
        private const string CookingKey = "cooking";
        private const string FireKey = "fires";
        private const string TorchKey = "torches";

        // Stand-ins for any ore and anything raw, never an item's name.
        private const string AnyOre = "ore";
        private const string AnyRaw = "raw";

        internal void Begin(int kinds, int coalKeep)
        {
            // Only the station kinds FillKinds.All covers are kept; any other bits in kinds are
            // dropped, so On never answers for them.
            Kinds = kinds & FillKinds.All;
            CoalKeep = coalKeep;
            // CoalStock is reset to 0 here, and CoalUnsure to false, so both must be set again
            // after Begin for the round, or a kiln goes on as though the boxes held no coal.
            CoalHeld = CoalUnsure = false;
            CoalStock = CoalComing = 0;
            Smelters = Kilns = Cooking = Fires = Torches = Given = Taken = Full = 0;
            Feeds = Clears = true;
            // The sets are emptied rather than removed, so a station kind keeps its key; Lacks and
            // Waiting skip empty sets.
            foreach (SortedSet<string> set in _lacking.Values)
            {
                set.Clear();
            }
        }

        internal bool On(int kind)
        {
            return (Kinds & kind) != 0;
        }

        /// <summary>
        /// The cap counts feeds only; taking done items off is not held back by it. Given is never
        /// lowered during a pass, so once spent a pass stays spent.
        /// </summary>
        bool Spent
        {
            get { return Given >= MostPerPass; }
        }

        internal void Feed(ChestParts.Parts parts, int round)
        {
            // Round 0 feeds smelters, kilns and cooking stations; any later round feeds fires and
            // torches only, so one part is never fed twice in the same pass.
            if (round == 0)
            {
                if (parts.Smelter != null)
                {
                    FeedSmelter(parts.Smelter);
                }
                if (parts.Cooking != null)
                {
                    FeedCooking(parts.Cooking);
                }
            }
            else if (parts.Fire != null)
            {
                FeedFire(parts.Fire);
            }
        }

        // A fire burning wood is a fire; any other fuel makes it a torch.
        void FeedFire(Fireplace fire)
        {
            if (fire.m_infiniteFuel || fire.m_fuelItem == null)
            {
                return;
            }
            string fuel = ZoneSupply.NameOf(fire.m_fuelItem.gameObject);
            // Only the fuel named exactly "Wood" makes a fire; every other fuel, torch or not,
            // counts and is switched as a torch.
            int kind = fuel == Wood ? FillKinds.Fires : FillKinds.Torches;
            string stations = kind == FillKinds.Fires ? FireKey : TorchKey;
            // Counted before the checks below, so Found reports the station even when feeding is
            // off, its kind is off or the pass is spent.
            if (kind == FillKinds.Fires) Fires++; else Torches++;
            if (!Feeds || !On(kind) || Spent)
            {
                return;
            }
            ZNetView view = ZoneFill.ViewOf(fire);
            // Fuel is rounded up: a store of 4.2 counts as 5, so with a maximum of 5 nothing more
            // goes in.
            if (view == null || Mathf.CeilToInt(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f)) >= fire.m_maxFuel)
            {
                return;
            }
            if (!Take(fuel, fire.transform.position))
            {
                Lack(stations, fuel);
                return;
            }
            // Ownership is taken before the RPC that changes the station's state.
            ZoneFill.Own(view);
            view.InvokeRPC("RPC_AddFuel");
            Gave(fuel, stations);
        }

        void FeedSmelter(Smelter smelter)
        {
            ZNetView view = ZoneFill.ViewOf(smelter);
            if (view == null)
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            if (MakesCoal(smelter))
            {
                Kilns++;
                // A queue already at the station's ore maximum takes nothing and is not reported
                // as lacking.
                if (!Feeds || !On(FillKinds.Kilns) || Spent || zdo.GetInt(ZDOVars.s_queued, 0) >= smelter.m_maxOre)
                {
                    return;
                }
                if (CoalKeep > 0 && CoalUnsure)
                {
                    // What a kiln may go on is unknown, so it goes on nothing.
                    return;
                }
                // With a limit of 100, a stock of 97 and 3 already put in this pass, 97 + 3 = 100
                // reaches it, so the kiln waits and CoalHeld is set.
                if (CoalKeep > 0 && CoalStock + CoalComing >= CoalKeep)
                {
                    // The stock and what is coming already reach the limit.
                    CoalHeld = true;
                    return;
                }
                if (Load(smelter, view, KilnKey))
                {
                    // Each load is one unit on its way to becoming coal, so the next kiln in the
                    // same pass sees it in the limit check.
                    CoalComing++;
                    return;
                }
                // Every input the kiln takes is named as lacking, since none of them could be
                // taken.
                foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                {
                    if (conversion != null && conversion.m_from != null)
                    {
                        Lack(KilnKey, ZoneSupply.NameOf(conversion.m_from.gameObject));
                    }
                }
                return;
            }
            // Only a smelter that burns coal is fed.
            if (smelter.m_fuelItem == null || ZoneSupply.NameOf(smelter.m_fuelItem.gameObject) != CoalName)
            {
                return;
            }
            // Counted before Feeds: a station met while feeding is off is
            // still counted.
            Smelters++;
            if (Feeds)
            {
                int queued = zdo.GetInt(ZDOVars.s_queued, 0);
                if (On(FillKinds.Ore) && !Spent && queued < smelter.m_maxOre)
                {
                    if (Load(smelter, view, SmelterKey))
                    {
                        // Raised so the fuel step below sees the queue with the ore just loaded.
                        queued++;
                    }
                    else
                    {
                        Lack(SmelterKey, AnyOre);
                    }
                }
                // The fuel check is separate from the ore one: a smelter with a full queue can
                // still be given coal, and one whose ore is lacking still gets it.
                if (!On(FillKinds.Coal) || Spent || smelter.m_maxFuel <= 0)
                {
                    return;
                }
                // No room for one more.
                if (zdo.GetFloat(ZDOVars.s_fuel, 0f) > smelter.m_maxFuel - 1)
                {
                    return;
                }
                if (!Take(CoalName, smelter.transform.position))
                {
                    Lack(SmelterKey, CoalName);
                    return;
                }
                ZoneFill.Own(view);
                view.InvokeRPC("RPC_AddFuel");
                Gave(CoalName, SmelterKey);
            }
        }

        // Puts in the first thing the station takes that the boxes have.
        bool Load(Smelter smelter, ZNetView view, string stations)
        {
            foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
            {
                if (conversion == null || conversion.m_from == null)
                {
                    continue;
                }
                string name = ZoneSupply.NameOf(conversion.m_from.gameObject);
                // Conversions are tried in the station's own order, so an earlier input in the
                // boxes always wins over a later one.
                if (Take(name, smelter.transform.position))
                {
                    ZoneFill.Own(view);
                    view.InvokeRPC("RPC_AddOre", name, false);
                    Gave(name, stations);
                    return true;
                }
            }
            return false;
        }

        // A kiln is a smelter that makes coal.
        internal static bool MakesCoal(Smelter smelter)
        {
            foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
            {
                if (conversion != null && conversion.m_to != null && ZoneSupply.NameOf(conversion.m_to.gameObject) == CoalName)
                {
                    return true;
                }
            }
            return false;
        }

        void FeedCooking(CookingStation cooking)
        {
            Cooking++;
            // Counted before the kind is checked: a station is counted while
            // its kind is off.
            if (!On(FillKinds.Food) || cooking.m_slots == null)
            {
                return;
            }
            ZNetView view = ZoneFill.ViewOf(cooking);
            if (view == null)
            {
                return;
            }
            ZDO zdo = view.GetZDO();

            // Done items come off; the first free slot may take a raw one.
            bool busy = false;
            // free is the first slot the station can take a raw item into: an empty one, or one
            // just cleared in this pass.
            int free = -1;
            for (int i = 0; i < cooking.m_slots.Length; i++)
            {
                string slot = zdo.GetString("slot" + i, "");
                // An empty string is read as an empty slot; slot names are compared with Length,
                // not with any one value.
                if (slot.Length == 0)
                {
                    if (free < 0)
                    {
                        free = i;
                    }
                    continue;
                }
                if (!IsDone(cooking, slot))
                {
                    busy = true;
                    continue;
                }
                // A done item that could not be put away stays in its slot, and that slot is not
                // taken as free.
                if (Clears && TakeOff(cooking, view, i, slot) && free < 0)
                {
                    free = i;
                }
            }

            // Fuel goes in only while something cooks.
            bool refilled = false;
            // Raw items are added only into a slot the scan found free, and only one per pass per
            // station.
            if (Feeds && free >= 0 && !Spent)
            {
                foreach (CookingStation.ItemConversion conversion in cooking.m_conversion)
                {
                    if (conversion == null || conversion.m_from == null)
                    {
                        continue;
                    }
                    string name = ZoneSupply.NameOf(conversion.m_from.gameObject);
                    if (Take(name, cooking.transform.position))
                    {
                        ZoneFill.Own(view);
                        view.InvokeRPC("RPC_AddItem", name, false);
                        Gave(name, CookingKey);
                        refilled = true;
                        break;
                    }
                }
                if (!refilled)
                {
                    Lack(CookingKey, AnyRaw);
                }
            }

            // Fuel goes in only when something is cooking: a raw item was just added, or a slot
            // holds one not yet done. A station of nothing but done items or empty slots gets no
            // fuel.
            if (!Feeds || !cooking.m_useFuel || cooking.m_fuelItem == null || (!refilled && !busy) || Spent)
            {
                return;
            }
            string fuel = ZoneSupply.NameOf(cooking.m_fuelItem.gameObject);
            if (zdo.GetFloat(ZDOVars.s_fuel, 0f) > cooking.m_maxFuel - 1)
            {
                return;
            }
            if (!Take(fuel, cooking.transform.position))
            {
                Lack(CookingKey, fuel);
                return;
            }
            ZoneFill.Own(view);
            view.InvokeRPC("RPC_AddFuel");
            Gave(fuel, CookingKey);
        }

        // Done is what the station makes, or what it burns.
        static bool IsDone(CookingStation cooking, string name)
        {
            if (cooking.m_overCookedItem != null && ZoneSupply.NameOf(cooking.m_overCookedItem.gameObject) == name)
            {
                return true;
            }
            foreach (CookingStation.ItemConversion conversion in cooking.m_conversion)
            {
                if (conversion != null && conversion.m_to != null && ZoneSupply.NameOf(conversion.m_to.gameObject) == name)
                {
                    return true;
                }
            }
            return false;
        }

        bool TakeOff(CookingStation cooking, ZNetView view, int slot, string name)
        {
            // Without the item database or a prefab under this name, nothing is put away and the
            // slot is left as it is.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab == null)
            {
                return false;
            }
            ZoneFill.Own(view);
            // Put away first, slot cleared after: if the item has no room, the slot keeps it, so
            // nothing is lost.
            if (PutAway(prefab, 1, cooking.transform.position) < 1)
            {
                Full++;
                return false;
            }
            // the vanilla pulling apart, minus the inventory it would have gone into
            ZDO zdo = view.GetZDO();
            // The same slot key is set twice, first as a string and then as a float.
            zdo.Set("slot" + slot, "");
            zdo.Set("slot" + slot, 0f);
            zdo.Set("slotstatus" + slot, 0);
            zdo.Set(ZDOVars.s_cheatedQueued + slot, false);
            // Sent to everybody so every client stops showing the item in this slot.
            view.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, "");
            Taken++;
            return true;
        }

        /// <summary>Counts made items, put away or dropped.</summary>
        internal void NoteMade(int units, bool kept)
        {
            if (kept)
            {
                MadeSinceSaid += units;
            }
            else
            {
                MadeDropped += units;
            }
        }

        void Lack(string stations, string item)
        {
            SortedSet<string> things;
            if (!_lacking.TryGetValue(stations, out things))
            {
                things = new SortedSet<string>(StringComparer.Ordinal);
                _lacking[stations] = things;
            }
            things.Add(item);
        }

        void Gave(string item, string stations)
        {
            Given++;
            // "|" separates item and station kind; Ways splits at the first one, so an item name
            // must not hold "|".
            string key = item + "|" + stations;
            int count;
            _ways.TryGetValue(key, out count);
            _ways[key] = count + 1;
        }

        /// <summary>A pass is done: sum it. What is summed waits to be told once.</summary>
        internal void EndPass()
        {
            // Only added, never cleared here; ClearMinute resets these sums and the route counts
            // once the minute's line has been told.
            GivenSinceSaid += Given;
            TakenSinceSaid += Taken;
        }

        internal bool Quiet
        {
            get { return GivenSinceSaid + TakenSinceSaid + MadeSinceSaid + MadeDropped == 0; }
        }

        internal bool HasWays
        {
            get { return _ways.Count > 0; }
        }

        internal void ClearMinute()
        {
            GivenSinceSaid = TakenSinceSaid = MadeSinceSaid = MadeDropped = 0;
            _ways.Clear();
        }

        // The stations the last pass met, in words.
        internal string Found()
        {
            string stations = Count(Smelters, "плавилен") + Count(Kilns, "угольных печей") + Count(Cooking, "кухонь") + Count(Fires, "костров") + Count(Torches, "факелов");
            // Count leaves a ", " after each part and nothing for a zero; the trim takes off the
            // last one, and with no stations at all the result is empty.
            return stations.TrimEnd(',', ' ');
        }
        static string Count(int count, string what)
        {
            return count <= 0 ? "" : what + " " + count + ", ";
        }
        // The same counts, in English.
        internal string Counted()
        {
            return "smelters " + Smelters + ", kilns " + Kilns + ", cooking " + Cooking + ", fires " + Fires + ", torches " + Torches;
        }
        internal string Lacks()
        {
            string lacks = "";
            foreach (KeyValuePair<string, SortedSet<string>> entry in _lacking)
            {
                if (entry.Value.Count == 0)
                {
                    continue;
                }
                string stations = StationsWord(entry.Key);
                // The first letter is raised so each line starts with a capital; StationsWord
                // never returns an empty string, so stations[0] always exists.
                lacks += (lacks.Length > 0 ? "\n" : "") + char.ToUpperInvariant(stations[0]) + stations.Substring(1) + ": " + Things(entry.Value, true);
            }
            return lacks;
        }

        // What is lacking, in English.
        internal string Waiting()
        {
            string lacks = "";
            foreach (KeyValuePair<string, SortedSet<string>> entry in _lacking)
            {
                if (entry.Value.Count > 0)
                {
                    lacks += (lacks.Length == 0 ? "; waiting — " : "; ") + entry.Key + ": " + Things(entry.Value, false);
                }
            }
            return lacks;
        }

        // Where the feeds went, the busiest first.
        internal string Ways(bool words)
        {
            List<KeyValuePair<string, int>> busiest = new List<KeyValuePair<string, int>>(_ways);
            busiest.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b)
            {
                return b.Value.CompareTo(a.Value);
            });
            List<string> ways = new List<string>(busiest.Count);
            foreach (KeyValuePair<string, int> entry in busiest)
            {
                int cut = entry.Key.IndexOf('|');
                string item = entry.Key.Substring(0, cut);
                string stations = entry.Key.Substring(cut + 1);
                ways.Add(words
                    ? ZoneFill.TitleOf(item) + " в " + StationsWord(stations) + " — " + entry.Value
                    : item + " → " + stations + " " + entry.Value);
            }
            return string.Join(", ", ways.ToArray());
        }

        // The last minute's sums, in one line.
        internal string Minute()
        {
            return GivenSinceSaid + " put into stations"
                + (_ways.Count > 0 ? " (" + Ways(false) + ")" : "")
                + ", " + TakenSinceSaid + " done taken off, "
                + MadeSinceSaid + " made put away"
                + (MadeDropped > 0 ? ", " + MadeDropped + " made and dropped for want of room" : "")
                + " in the last minute";
        }

        static string Things(SortedSet<string> things, bool words)
        {
            List<string> shown = new List<string>(things.Count);
            foreach (string name in things)
            {
                shown.Add(name == AnyOre ? (words ? "руда" : "any ore")
                    : (name == AnyRaw ? (words ? "сырое, что они готовят" : "anything raw")
                    : (words ? ZoneFill.TitleOf(name) : name)));
            }
            return string.Join(", ", shown.ToArray());
        }

        static string StationsWord(string stations)
        {
            if (stations == SmelterKey)
            {
                return "плавильни";
            }
            if (stations == KilnKey)
            {
                return "угольные печи";
            }
            if (stations == CookingKey)
            {
                return "кухни";
            }
            if (stations == FireKey)
            {
                return "костры";
            }
            // Anything that is not one of the four keys above reads as torches.
            return "факелы";
        }
    }
}
