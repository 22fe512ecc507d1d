/*
 * Adds station behaviour to chest sorting and keeps the zone list the server holds. StationClock
 * runs before the game's smelter, cooking, tame and fermenter updates, and on objects this client
 * owns it pulls stored times that lie ahead of network time back to now, logging each object once.
 * StationHighlight picks up to sixteen assigned chests near the player once a second and draws
 * their reach on the ground every Tick. StationOutput intercepts a smelter's drop and puts the
 * product into zone bins or station chests, letting the game drop only what is left. StationPage
 * supplies menu captions and switches, and ZoneBook asks the server for zones every ten seconds
 * until a list arrives, then answers position queries from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Briledex.Core;
using Briledex.Core.Sorting;
using Briledex.Core.Ui;
using HarmonyLib;
using UnityEngine;

namespace Briledex.Players.Sorting
{
    /// <summary>
    /// Harmony prefixes that each work on the synced object of one station before its own update,
    /// and write only when this client owns that object.
    /// </summary>
    internal static class StationClock
    {
        /// <summary>
        /// Ids already logged. Nothing clears this set, so an object is reported at most once even
        /// if its clock is rewound again later.
        /// </summary>
        private static readonly HashSet<ZDOID> Told = new HashSet<ZDOID>();

        // A start time ahead of game time means the clock went back:
        // start over from now, and say how far back it was
        private static bool Rewound(ZDO model, out double seconds)
        {
            // Network time in ticks, so it can be compared directly with the long values stored on
            // the object.
            long gameTime = ZNet.instance.GetTime().Ticks;
            // A missing start time defaults to now, which gives zero seconds and is not a rewind.
            long startedAt = model.GetLong(ZDOVars.s_startTime, gameTime);
            // Computed before the test so the out value is always set. Example: a start time
            // stored 50 s of ticks ahead gives seconds = 50 and a rewind.
            seconds = (startedAt - gameTime) / (double)TimeSpan.TicksPerSecond;
            if (startedAt <= gameTime)
            {
                return false;
            }
            // Overwriting the start with now makes the following update count from the current
            // time, not from the future reading.
            model.Set(ZDOVars.s_startTime, gameTime);
            return true;
        }

        // said once per object
        private static void Say(ZNetView view, string what)
        {
            // HashSet.Add returns false for an id already seen, which is what keeps the log line
            // to one per object.
            if (Told.Add(view.GetZDO().m_uid))
            {
                Plugin.Log.LogInfo("Station clock: " + Utils.GetPrefabName(view.gameObject) + " " + what + ".");
            }
        }

        /// <summary>
        /// Only the owner should write the object's data, and Rewound reads ZNet.instance, so all
        /// four checks must hold before any patch touches the object.
        /// </summary>
        private static bool Ours(ZNetView view)
        {
            return view != null && view.IsValid() && view.IsOwner() && ZNet.instance != null;
        }

        [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
        private static class Smelters
        {
            /// <summary>
            /// Harmony fills ___m_nview from the patched instance's m_nview field.
            /// </summary>
            private static void Prefix(ZNetView ___m_nview)
            {
                if (!Ours(___m_nview))
                {
                    return;
                }
                ZDO model = ___m_nview.GetZDO();
                double back;
                if (Rewound(model, out back))
                {
                    Say(___m_nview, "found the world's clock " + back.ToString("0", CultureInfo.InvariantCulture)
                        + " s back — not counted");
                }
                // Besides the start time, a smelter keeps an accumulated time; a negative value is
                // reset to zero. Example: -30 logs "owed 30 s" and sets it to 0.
                float owed = model.GetFloat(ZDOVars.s_accTime, 0f);
                if (owed < 0)
                {
                    model.Set(ZDOVars.s_accTime, 0f);
                    Say(___m_nview, "owed " + (-owed).ToString("0", CultureInfo.InvariantCulture)
                        + " s to a clock that went back — let off");
                }
            }
        }

        [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
        private static class Kitchens
        {
            /// <summary>
            /// Only the start time is checked here; no accumulated time is read for cooking
            /// stations.
            /// </summary>
            private static void Prefix(ZNetView ___m_nview)
            {
                if (!Ours(___m_nview))
                {
                    return;
                }
                double back;
                if (Rewound(___m_nview.GetZDO(), out back))
                {
                    Say(___m_nview, "found the world's clock " + back.ToString("0", CultureInfo.InvariantCulture)
                        + " s back — not counted");
                }
            }
        }

        [HarmonyPatch(typeof(Tameable), "IsHungry")]
        private static class Tames
        {
            private static void Prefix(ZNetView ___m_nview)
            {
                if (!Ours(___m_nview))
                {
                    return;
                }
                // fed := game time - tame last feeding < hungry duration.
                // When the clock went back, game time reads far less, the
                // test comes out fed, and the creature stops eating until
                // the forward clock reaches the old reading. Feed it "now",
                // and say it didn't happen.
                ZDO model = ___m_nview.GetZDO();
                long gameTime = ZNet.instance.GetTime().Ticks;
                // A missing value reads as 0, which is never ahead of game time, so a creature
                // never fed is left alone.
                long fedAt = model.GetLong(ZDOVars.s_tameLastFeeding, 0L);
                if (fedAt <= gameTime)
                {
                    return;
                }
                model.Set(ZDOVars.s_tameLastFeeding, gameTime);
                // The logged amount is how far ahead the old feeding time was, in whole seconds.
                Say(___m_nview, "was fed " + ((fedAt - gameTime) / (double)TimeSpan.TicksPerSecond
                    ).ToString("0", CultureInfo.InvariantCulture) + " s ahead of a clock that went back — fed from now");
            }
        }

        [HarmonyPatch(typeof(Fermenter), "SlowUpdate")]
        private static class Barrels
        {
            /// <summary>
            /// Runs before each slow update of the barrel and only on the owner.
            /// </summary>
            private static void Prefix(ZNetView ___m_nview)
            {
                if (!Ours(___m_nview))
                {
                    return;
                }
                ZDO model = ___m_nview.GetZDO();
                // an empty barrel has nothing brewing
                if (model.GetInt(ZDOVars.s_content, 0) == 0)
                {
                    // Returning early leaves an empty barrel's start time as it is, even if it
                    // lies ahead.
                    return;
                }
                double back;
                if (Rewound(model, out back))
                {
                    Say(___m_nview, "found the world's clock " + back.ToString("0", CultureInfo.InvariantCulture)
                        + " s back — its brew starts over from now");
                }
            }
        }
    }

    // An assigned station's chests lit with lines on the ground: orange
    // around the bin it takes from, green around the bin it puts into,
    // yellow where both are one bin.
    internal static class StationHighlight
    {
        // orange (supply) and green (collect), and where both
        // work on one bin
        private static readonly Color SupplyInk = new Color(1f, 0.6f, 0.2f, 0.9f);
        /// <summary>
        /// Alpha 0.9 on all three inks keeps the ground lines slightly see-through.
        /// </summary>
        private static readonly Color CollectInk = new Color(0.45f, 0.95f, 0.45f, 0.9f);
        private static readonly Color BothInk = new Color(1f, 0.9f, 0.3f, 0.9f);

        // how far from the player a chest is lit
        private const float Around = 64f;
        // above this only the nearest chests are lit
        private const int Most = 16;
        /// <summary>
        /// Seconds between picks; the chosen outlines are still drawn on every Tick.
        /// </summary>
        private const float PickEvery = 1f;

        /// <summary>
        /// One lit chest: the outline's root object, the outline itself, its own copy of the
        /// chest's area, the ground height and the role bits it was coloured for.
        /// </summary>
        private sealed class Lit
        {
            internal GameObject Root;
            internal ZoneOutline Outline;
            internal readonly SortZone Area = new SortZone();
            internal float Y;
            internal int Role;
        }

        /// <summary>
        /// Role bits are OR'd: supply alone is 1, collect alone is 2, both give 3 and the yellow
        /// ink.
        /// </summary>
        private const int SupplyRole = 1;
        private const int CollectRole = 2;
        private static bool _on;
        /// <summary>
        /// Keyed by the chest; entries whose chest or root Unity has destroyed are found on Tick
        /// and dropped.
        /// </summary>
        private static readonly Dictionary<Container, Lit> Lits = new Dictionary<Container, Lit>();
        /// <summary>
        /// Reused buffer for the chests chosen by the last pick, to avoid a new list each second.
        /// </summary>
        private static readonly List<StationChests.Assigned> Picked = new List<StationChests.Assigned>();
        /// <summary>
        /// Chests to put out, gathered while enumerating Lits and removed afterwards, because a
        /// Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<Container> Gone = new List<Container>();
        /// <summary>
        /// float.MinValue makes the first Tick after start or after Toggle pick at once.
        /// </summary>
        private static float _pickedAt = float.MinValue;
        /// <summary>
        /// The player position of the current pick; Far measures from it while sorting.
        /// </summary>
        private static Vector3 _from;

        // What the menu button says now
        internal static string Caption()
        {
            // While on, the caption adds how many chests are lit, e.g. three outlines give " (3)".
            return _on ? "Убрать подсветку" + (Lits.Count > 0 ? " (" + Lits.Count + ")" : "") : "Подсветить сундуки";
        }

        internal static void Toggle()
        {
            _on = !_on;
            // Forces a fresh pick on the next Tick, so turning on shows outlines without waiting a
            // second.
            _pickedAt = float.MinValue;
            if (!_on)
            {
                // Turning off destroys every outline object, not just hides them.
                PutOutAll();
            }
            Notice.Say(_on ? "Зоны сундуков рядом — линией по земле:\n"
                               + "подача — оранжевая, сбор — зелёная, оба сразу — жёлтая"
                           : "Подсветка сундуков убрана");
            // Refreshes the menu so the button shows the new Caption.
            MenuTabs.Refresh();
        }

        /// <summary>
        /// Must be called every frame to keep the lines visible; it does nothing while off or with
        /// no local player.
        /// </summary>
        internal static void Tick()
        {
            if (!_on)
            {
                return;
            }
            Player who = Player.m_localPlayer;
            if (who == null)
            {
                return;
            }
            // Example: a pick at 10.0 s leaves 10.0 to 10.99 s drawing the same set; at 11.0 s the
            // set is chosen again.
            if (Time.time - _pickedAt >= PickEvery)
            {
                _pickedAt = Time.time;
                Pick(who.transform.position);
            }
            foreach (KeyValuePair<Container, Lit> given in Lits)
            {
                // A destroyed Unity object compares equal to null, so this catches chests broken
                // or unloaded since the pick.
                if (given.Key == null || given.Value.Root == null)
                {
                    Gone.Add(given.Key);
                    continue;
                }
                // The outline is redrawn from the stored copy of the area, so a chest that
                // vanished mid-second is not read.
                given.Value.Outline.Draw(given.Value.Area, given.Value.Y);
            }
            PutOutGone();
        }

        /// <summary>
        /// Chooses chests within 64 m of the player on the ground plane, comparing squared
        /// distances so no square root is needed. Example: 50 m east and 40 m north gives 2500 +
        /// 1600 = 4100, above 4096, so that chest is skipped.
        /// </summary>
        private static void Pick(Vector3 at)
        {
            _from = at;
            Picked.Clear();
            foreach (StationChests.Assigned given in StationChests.Found)
            {
                if (given.Chest == null)
                {
                    continue;
                }
                float dx = given.Area.X - at.x;
                float dz = given.Area.Z - at.z;
                if (dx * dx + dz * dz > Around * Around)
                {
                    continue;
                }
                Picked.Add(given);
            }
            // Only with more than 16 candidates are they sorted nearest first and the rest
            // dropped.
            if (Picked.Count > Most)
            {
                Picked.Sort((a, b) => Far(a).CompareTo(Far(b)));
                Picked.RemoveRange(Most, Picked.Count - Most);
            }
            // Outlines of chests that are out of reach or no longer assigned are queued for
            // removal.
            foreach (Container gone in Lits.Keys)
            {
                if (!IsPicked(gone))
                {
                    Gone.Add(gone);
                }
            }
            PutOutGone();
            foreach (StationChests.Assigned given in Picked)
            {
                // Example: a chest that both supplies and collects wants 1 | 2 = 3.
                int want = (given.Supply ? SupplyRole : 0) | (given.Collect ? CollectRole : 0);
                Lit got;
                if (Lits.TryGetValue(given.Chest, out got) && got.Role != want)
                {
                    // the chest's role changed since the last
                    // pass — scrap the one it lit with, light another
                    PutOut(given.Chest);
                    got = null;
                }
                // A new outline is made for a chest not yet lit or one whose role was just
                // cleared.
                if (got == null)
                {
                    got = Light(want);
                    if (got == null)
                    {
                        // If an outline cannot be made, this pick stops; chests later in Picked
                        // stay unlit until the next pick tries again.
                        return;
                    }
                    Lits[given.Chest] = got;
                }
                // The area is copied field by field on every pick, so a changed reach, shape or
                // angle shows within a second.
                got.Area.X = given.Area.X;
                got.Area.Z = given.Area.Z;
                got.Area.Radius = given.Area.Radius;
                got.Area.Square = given.Area.Square;
                got.Area.Angle = given.Area.Angle;
                got.Y = given.Y;
            }
        }

        /// <summary>
        /// Squared horizontal distance from the pick position; enough for ordering, and cheaper
        /// than the distance itself.
        /// </summary>
        private static float Far(StationChests.Assigned chest)
        {
            float dx = chest.Area.X - _from.x;
            float dz = chest.Area.Z - _from.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// A linear scan by reference; Picked holds at most 16 chests.
        /// </summary>
        private static bool IsPicked(Container chest)
        {
            foreach (StationChests.Assigned given in Picked)
            {
                if (ReferenceEquals(given.Chest, chest))
                {
                    return true;
                }
            }
            return false;
        }

        private static Lit Light(int role)
        {
            GameObject root = new GameObject("Briledex station chest reach");
            // Picks the ink from the role bits: 3 is yellow, 1 orange, anything else green.
            Color ink = role == (SupplyRole | CollectRole) ? BothInk
                        : role == SupplyRole ? SupplyInk : CollectInk;
            ZoneOutline outline = ZoneOutline.On(root.transform, ink);
            if (outline == null)
            {
                // Without an outline the empty root would stay in the scene, so it is destroyed
                // here.
                UnityEngine.Object.Destroy(root);
                return null;
            }
            return new Lit { Root = root, Outline = outline, Role = role };
        }

        private static void PutOut(Container chest)
        {
            Lit lit;
            if (!Lits.TryGetValue(chest, out lit))
            {
                return;
            }
            // The root may already be gone with its chest; destroying is skipped then, but the
            // entry is still removed.
            if (lit.Root != null)
            {
                UnityEngine.Object.Destroy(lit.Root);
            }
            Lits.Remove(chest);
        }

        private static void PutOutGone()
        {
            if (Gone.Count == 0)
            {
                return;
            }
            foreach (Container chest in Gone)
            {
                PutOut(chest);
            }
            Gone.Clear();
        }

        /// <summary>
        /// Keys are copied into Gone first so the removals happen outside the enumeration.
        /// </summary>
        private static void PutOutAll()
        {
            foreach (Container chest in Lits.Keys)
            {
                Gone.Add(chest);
            }
            PutOutGone();
        }
    }

    [HarmonyPatch(typeof(Smelter), "Spawn")]
    internal static class StationOutput
    {
        // When the whole run was put away, the game's drop is not made
        // and the drop's effect runs here instead, where the smelter stands.
        private static bool Prefix(Smelter __instance, string ore, ref int stack)
        {
            // Nothing to place: the game's own drop runs unchanged.
            if (__instance == null || stack <= 0)
            {
                return true;
            }
            // If the ore's product is not known, nothing is put away and the game drops as usual.
            GameObject made = Made(__instance, ore);
            if (made == null)
            {
                return true;
            }
            Vector3 at = __instance.transform.position;
            // The zone whose area contains the smelter, if any; zone bins come before station
            // chests.
            SortZone held = ZoneBook.Holding(at);
            int put;
            if (held != null)
            {
                // a zone's own bins first; what cannot go falls
                // to the ground
                put = ZoneSupply.PutAwayMade(SortPass.BinsFor(held.Id)
                                             ?? SortPass.BinsOf(held, PlayerId()), made, stack);
                // Kept and dropped amounts are noted apart. Example: a stack of 10 with 7 put away
                // notes 7 kept and 3 not kept.
                if (put > 0)
                {
                    ZoneFill.NoteMade(put, kept: true);
                }
                if (put < stack)
                {
                    ZoneFill.NoteMade(stack - put, kept: false);
                }
            }
            else
            {
                // Outside zones the station's collect chests take the product; a negative count
                // means they did not handle it and the game drops the whole stack.
                put = StationChests.PutMade(__instance, made, stack);
                if (put < 0)
                {
                    return true;
                }
            }
            // Everything was put away: the production effect plays at the smelter and the game's
            // drop is skipped.
            if (put >= stack)
            {
                __instance.m_produceEffects.Create(at, __instance.transform.rotation, null, 1f, -1);
                return false;
            }
            // Partial store: the game drops only the remainder. Example: 10 made, 7 put, the game
            // spawns 3.
            stack -= put;
            return true;
        }

        // What this ore makes
        private static GameObject Made(Smelter smelter, string ore)
        {
            // The first conversion whose source name matches the ore wins, and a conversion with
            // no source matches any ore. A match with no product ends the search with null.
            foreach (Smelter.ItemConversion given in smelter.m_conversion)
            {
                if (given == null || (given.m_from != null && ZoneSupply.NameOf(given.m_from.gameObject) != ore))
                {
                    continue;
                }
                return given.m_to != null ? given.m_to.gameObject : null;
            }
            return null;
        }
        // Who a station's own draw counts for: the local player,
        // or the player of the loaded profile.
        private static long PlayerId()
        {
            if (Player.m_localPlayer != null)
            {
                return Player.m_localPlayer.GetPlayerID();
            }
            // With no local player the loaded profile is used, and with neither the id is 0.
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            return profile != null ? profile.GetPlayerID() : 0L;
        }
    }

    // The page for station chests: the two roles in one tile each,
    // the lighting switch, and the station settings.
    internal static class StationPage
    {
        internal const string Digits = "0123456789";

        internal static string About()
        {
            return "Станции вне зон сортировки берут из сундуков подачи и сдают в сундуки сбора — те, в чьей зоне стоят.\n"
                   + "Выбери роль плиткой, потом E на сундуке; с Shift — и на следующих. E на сундуке с этой ролью её снимает.\n"
                   + "Внутри зон сортировки станциями ведает «Настройка зоны».";
        }

        /// <summary>
        /// The tile shows it is chosen only while a chest mark is armed and the armed mark is
        /// supply.
        /// </summary>
        internal static string SupplyTile()
        {
            return "Сундук подачи" + (Chosen(ChestMarks.Supply) ? " (выбрано)" : "");
        }

        internal static string CollectTile()
        {
            return "Сундук сбора" + (Chosen(ChestMarks.Collect) ? " (выбрано)" : "");
        }

        /// <summary>
        /// Both conditions are needed: an unarmed ChestMarks may still hold a previous mark.
        /// </summary>
        private static bool Chosen(int wanted)
        {
            return ChestMarks.Armed && ChestMarks.ArmedMark == wanted;
        }

        /// <summary>
        /// Arms the supply mark; the player then applies it with E on a chest, as About describes.
        /// </summary>
        internal static void ArmSupply()
        {
            ChestMarks.Arm(ChestMarks.Supply);
        }

        internal static void ArmCollect()
        {
            ChestMarks.Arm(ChestMarks.Collect);
        }

        // The chests' lighting — lands on the tile's caption
        internal static string HighlightCaption()
        {
            return StationHighlight.Caption();
        }

        internal static void ToggleHighlight()
        {
            StationHighlight.Toggle();
        }

        // What «Забирать» means, said where it is switched
        internal static string FillMeans()
        {
            // The text follows the current switch, so it is read again after every toggle.
            if (!StationChests.Fills)
            {
                return "Сейчас выключено: из сундуков подачи ничего не берётся.";
            }
            return "Сейчас идёт: плавильни берут руду и уголь, печи и костры — дрова,"
                   + " кухни — сырое и топливо, факелы — топливо, пустые бочки —"
                   + " основу, голодные звери — еду под ноги.";
        }

        // A two-word label that says what push does, not what the
        // setting then is
        internal static string FillCaption()
        {
            return StationChests.Fills ? "Выключить" : "Включить";
        }

        /// <summary>
        /// Flips the switch, logs and announces the new state, then refreshes the menu so both the
        /// caption and FillMeans change.
        /// </summary>
        internal static void ToggleFill()
        {
            StationChests.SetFill(!StationChests.Fills);
            Plugin.Log.LogInfo("Station chests: filling " + (StationChests.Fills ? "on." : "off."));
            Notice.Say(StationChests.Fills ? "Станции берут из сундуков подачи" : "Из сундуков подачи ничего не берётся");
            MenuTabs.Refresh();
        }

        internal static string CollectMeans()
        {
            if (!StationChests.Collects)
            {
                return "Сейчас выключено: сделанное печами падает у них, как у игры;"
                       + " кухням сырое не кладём — готовое сгорело бы; мёд ждёт в ульях,"
                       + " медовуха — в бочках.";
            }
            return "Сейчас идёт: что сделали плавильни и печи, готовое с кухонь,"
                   + " мёд из ульев и медовуха из бочек — в сундуки сбора.";
        }

        internal static string CollectCaption()
        {
            return StationChests.Collects ? "Выключить" : "Включить";
        }

        internal static void ToggleCollect()
        {
            // Same order as ToggleFill: set, log, notify, refresh.
            StationChests.SetCollect(!StationChests.Collects);
            Plugin.Log.LogInfo("Station chests: collecting " + (StationChests.Collects ? "on." : "off."));
            Notice.Say(StationChests.Collects ? "Сделанное — в сундуки сбора" : "В сундуки сбора ничего не кладётся");
            MenuTabs.Refresh();
        }

        // The reach — the value it keeps now
        internal static string ReachSays()
        {
            // Reports the stored reach in metres and adds the shape when it is square.
            return "Сейчас " + StationChests.Reach + " м вокруг сундука" + (StationChests.Square ? ", квадратом" : "")
                   + ": станция дальше этот сундук не видит. Меряется по земле, высота — не в счёт.";
        }

        internal static void SetReach(string typed)
        {
            // A null entry is treated as empty, which fails the parse below.
            typed = (typed ?? "").Trim();
            int value;
            // NumberStyles.None accepts digits only: a sign, spaces inside, or separators all
            // fail. Both range bounds are inclusive.
            if (!int.TryParse(typed, NumberStyles.None, CultureInfo.InvariantCulture, out value)
                || value < StationChests.MinReach || value > StationChests.MaxReach)
            {
                Notice.Say("Зона станций — от " + StationChests.MinReach + " до " + StationChests.MaxReach + " м");
                return;
            }
            // Only a valid value reaches the setting; a rejected one leaves the reach unchanged
            // and just tells the allowed range.
            StationChests.SetReach(value);
            Plugin.Log.LogInfo("Station chests: the reach is " + value + " m.");
            Notice.Say("Станции видят сундуки в " + value + " м от них");
            MenuTabs.Refresh();
        }

        internal static string ShapeMeans()
        {
            return StationChests.Square
                ? "Сейчас квадрат, повёрнутый, как стоит сундук: у стены он ложится вдоль дома."
                : "Сейчас круг вокруг сундука.";
        }

        internal static string ShapeCaption()
        {
            return StationChests.Square ? "Сделать кругом" : "Сделать квадратом";
        }

        internal static void ToggleShape()
        {
            StationChests.SetSquare(!StationChests.Square);
            Plugin.Log.LogInfo("Station chests: the reach is a " + (StationChests.Square ? "square." : "circle."));
            Notice.Say(StationChests.Square ? "Зона сундука — квадрат по сундуку" : "Зона сундука — круг");
            MenuTabs.Refresh();
        }

        internal static string CoalSays()
        {
            int keep = StationChests.CoalKeep;
            // Zero or less means no coal limit.
            if (keep <= 0)
            {
                return "Сейчас без предела: печи сожгут все дрова сундуков подачи.";
            }
            return "Сейчас " + keep + ": угольные печи получают дрова, пока в сундуках сбора угля меньше"
                   + " — с тем, что уже в печах. Печи без сундука сбора дров не получают: уголь некуда сложить.";
        }

        internal static void SetCoal(string typed)
        {
            typed = (typed ?? "").Trim();
            int value;
            // The empty check comes first; a sign is refused by NumberStyles.None, so 0 is the
            // lowest value accepted and GardenKinds.MostLimit the highest.
            if (typed.Length == 0 || !int.TryParse(typed, NumberStyles.None, CultureInfo.InvariantCulture, out value)
                || value > GardenKinds.MostLimit)
            {
                Notice.Say("«Угля на складе»: число от 0 до " + GardenKinds.MostLimit + "; 0 — без предела");
                return;
            }
            // Zero is stored as is; CoalSays reads it back as no limit.
            StationChests.SetCoalKeep(value);
            Plugin.Log.LogInfo("Station chests: the kilns keep to " + (value > 0 ? value + " coal." : "no coal limit."));
            Notice.Say(value > 0 ? "Печи держат угля " + value : "Предела угля нет");
            MenuTabs.Refresh();
        }
    }

    // The zone list the way sorting needs it: as the server holds it.
    internal static class ZoneBook
    {
        // a request is sent this often while no list has come
        private const float AskEvery = 10f;

        // the list, and the world it came from: a list heard in
        // another world is not this world's
        private static readonly List<SortZone> NoZones = new List<SortZone>();
        /// <summary>
        /// Replaced whole on every list from the server; callers reach it only through All, which
        /// gives the empty NoZones until a list for this world has come.
        /// </summary>
        private static readonly List<SortZone> Zones = new List<SortZone>();
        /// <summary>
        /// Zone ids mapped to the names the server gave; refilled with each list.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>();
        /// <summary>
        /// The ZNet current when the list arrived. Heard compares by reference, so once
        /// ZNet.instance is another object the old list counts as not heard.
        /// </summary>
        private static ZNet _heardOn;
        /// <summary>
        /// Time of the last request; float.MinValue lets the first request go out at once.
        /// </summary>
        private static float _askedAt = float.MinValue;
        /// <summary>
        /// This client's id as the server sent it; compared with zone owners in Mine.
        /// </summary>
        private static string _me = "";
        /// <summary>
        /// The RPC object the handlers were registered on; a different one means they must be
        /// registered again.
        /// </summary>
        private static ZRoutedRpc _listening;

        // saying that a packet was not read is said once, not refreshed
        private static bool _toldBadPacket;
        /// <summary>
        /// The last logged summary line, so an unchanged list is not logged again.
        /// </summary>
        private static string _toldDriving;

        internal static bool Heard
        {
            get { return _heardOn != null && ReferenceEquals(_heardOn, ZNet.instance); }
        }

        internal static IReadOnlyList<SortZone> All
        {
            get { return Heard ? Zones : NoZones; }
        }

        internal static string Me
        {
            get { return Heard ? _me : ""; }
        }

        /// <summary>
        /// Raised once per list received, so callers can tell the list has changed by comparing it
        /// with a value they kept.
        /// </summary>
        internal static int Version { get; private set; }

        /// <summary>
        /// Linear search of the current list; null when no list is heard or no id matches.
        /// </summary>
        internal static SortZone Find(int id)
        {
            foreach (SortZone given in All)
            {
                if (given.Id == id)
                {
                    return given;
                }
            }
            return null;
        }

        // the name the server gave an id, or the id itself
        internal static string NameOf(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return "";
            }
            string name;
            // A name that is there but empty falls back to the id as well.
            if (Names.TryGetValue(id, out name) && name.Length > 0)
            {
                return name;
            }
            return id;
        }

        internal static bool Mine(SortZone zone)
        {
            // Me is empty until a list is heard, so before that no zone counts as this player's.
            return zone != null && Me.Length > 0 && zone.Owner == Me;
        }

        internal static bool MayEdit(SortZone zone)
        {
            return Mine(zone) || Access.IsAdmin;
        }

        // what to say it is — its name, or its shape and size
        internal static string Title(SortZone zone)
        {
            if (zone == null)
            {
                return "";
            }
            if (zone.Name.Length > 0)
            {
                return zone.Name;
            }
            // Unnamed zones are titled by shape and radius rounded to whole metres, e.g. a square
            // of 12.4 gives "Квадрат 12 м".
            return (zone.Square ? "Квадрат " : "Круг ") + zone.Radius.ToString("0") + " м";
        }
        /// <summary>
        /// The first zone with Drive set whose area is within SortZone.NearReach of the point; list
        /// order decides between several.
        /// </summary>
        internal static SortZone Driving(Vector3 at)
        {
            foreach (SortZone given in All)
            {
                if (given.Drive && given.Near(at.x, at.z, SortZone.NearReach))
                {
                    return given;
                }
            }
            return null;
        }

        // Any zone close by — the person's own or not.
        internal static SortZone Near(Vector3 at)
        {
            foreach (SortZone given in All)
            {
                if (given.Near(at.x, at.z, SortZone.NearReach))
                {
                    return given;
                }
            }
            return null;
        }

        /// <summary>
        /// The first zone whose area holds the point, judged by x and z only.
        /// </summary>
        internal static SortZone Holding(Vector3 at)
        {
            foreach (SortZone given in All)
            {
                if (given.Inside(at.x, at.z))
                {
                    return given;
                }
            }
            return null;
        }

        // Meant to be called often: the first call after a load is what
        // registers, until then there is nobody to listen to.
        internal static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            ZNet net = ZNet.instance;
            // Does nothing on the server or before the RPC layer and ZNet exist.
            if (rpc == null || net == null || net.IsServer())
            {
                return;
            }
            // Registration is done once per RPC object; resetting _askedAt makes the first request
            // follow at once.
            if (!ReferenceEquals(_listening, rpc))
            {
                rpc.Register<ZPackage>("Briledex_Zones", OnZones);
                rpc.Register<int, int, string>("Briledex_ZoneAnswer", OnAnswer);
                _listening = rpc;
                _askedAt = float.MinValue;
            }
            // While no list is heard and a player is in the world, a request goes out every 10 s.
            // Example: asked at 5 s with no answer, asked again at 15 s.
            if (Heard || Player.m_localPlayer == null || Time.time - _askedAt < AskEvery)
            {
                return;
            }
            _askedAt = Time.time;
            rpc.InvokeRoutedRPC("Briledex_AskZones");
        }

        private static void OnZones(long sender, ZPackage pkg)
        {
            string me;
            List<SortZone> zones;
            Dictionary<string, string> names;
            // On a failed unpack the list held so far stays as it was.
            if (!ZoneWire.UnpackZones(pkg, out me, out zones, out names))
            {
                // the mod on the server speaks another version — said once
                if (!_toldBadPacket)
                {
                    Plugin.Log.LogWarning("Sorting: the server sent zones in a format this mod does not read.");
                }
                _toldBadPacket = true;
                return;
            }
            // The id, zones and names are all replaced before _heardOn is set, so Heard turns true
            // only with a complete list.
            _me = me;
            Zones.Clear();
            Zones.AddRange(zones);
            Names.Clear();
            foreach (KeyValuePair<string, string> given in names)
            {
                Names[given.Key] = given.Value;
            }
            _heardOn = ZNet.instance;
            Version++;
            // said once per change: the list arrives on every edit by
            // anyone
            List<string> driving = new List<string>();
            foreach (SortZone given in Zones)
            {
                if (given.Drive)
                {
                    driving.Add("«" + Title(given) + "»");
                }
            }
            // Example summary: two zones, one sorting and named Home, gives "2 zone(s), sorting
            // «Home»".
            string line = Zones.Count + " zone(s), sorting "
                          + (driving.Count > 0 ? string.Join(", ", driving.ToArray()) : "none");
            if (line != _toldDriving)
            {
                Plugin.Log.LogInfo("Sorting: the server says " + line + ".");
            }
            _toldDriving = line;
            MenuTabs.Refresh();
        }

        private static void OnAnswer(long sender, int outcome, int zoneId, string detail)
        {
            // The int is cast to the outcome enum; a null detail becomes empty so the messages
            // never join a null.
            Notice.Say(Words((ZoneWire.Outcome) outcome, zoneId, detail ?? ""));
        }

        // What the server answered about a zone, in the player's words.
        private static string Words(ZoneWire.Outcome outcome, int zoneId, string detail)
        {
            switch (outcome)
            {
                case ZoneWire.Outcome.Stored:
                    return "Зона «" + detail + "» поставлена";
                case ZoneWire.Outcome.Changed:
                    return "Зона «" + detail + "» изменена";
                case ZoneWire.Outcome.Removed:
                    return "Зона «" + detail + "» удалена";
                case ZoneWire.Outcome.Invited:
                    return "«" + detail + "» вписан в зону";
                case ZoneWire.Outcome.Struck:
                    return "«" + detail + "» выписан из зоны";
                case ZoneWire.Outcome.Closed:
                    return "Зоны сортировки игрокам закрыты — так решил админ";
                case ZoneWire.Outcome.TooMany:
                    // TooMany covers two limits: with no zone id it is the player's count of
                    // zones, with an id it is the members of that zone.
                    if (zoneId <= 0)
                    {
                        return "Зон у тебя уже столько, сколько можно игрокам: " + detail;
                    }
                    return "В зоне уже столько игроков, сколько можно: " + detail;
                case ZoneWire.Outcome.TooBig:
                    return "Зона больше, чем можно игрокам: до " + detail + " м";
                case ZoneWire.Outcome.Overlaps:
                    return "Зона налезает на «" + detail + "»:\nсундук не может разбираться в двух зонах";
                case ZoneWire.Outcome.NoSuchZone:
                    return "Этой зоны на сервере уже нет";
                case ZoneWire.Outcome.NotYours:
                    return "Зону меняет её хозяин или админ";
                case ZoneWire.Outcome.NoSuchPlayer:
                    return "«" + detail + "» нет на сервере:\nвписать можно того, кто сейчас в игре";
                case ZoneWire.Outcome.AlreadyThere:
                    return "«" + detail + "» уже в этой зоне";
                // Any outcome value not listed here, such as one from another version of the
                // server mod, gets this generic message.
                default:
                    return "Сервер не понял зону";
            }
        }
    }
}
