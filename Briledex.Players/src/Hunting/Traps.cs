/*
 * Turns marked chests into traps that, while the local player is near, put a piece of the chest's
 * food on the ground as bait, catch a wild tameable creature that comes to it, and hold that
 * creature on a short rope around the chest. Tick drives the cycle: about once a second Scan
 * rebuilds the list of marked chests within 160 m of the player and Lure widens the food-search
 * range of wild creatures near bait, and every half second Pass visits each trap whose chest ZDO
 * this client owns, to watch a catch, make a new catch or put out bait. Lasting trap state lives
 * in the chest's ZDO under the hashed keys declared at the end of the class, so every client can
 * read it. Timers and counters that need not be shared live in the local Memories dictionary,
 * keyed by chest ZDOID and pruned on each scan. Hold runs apart from Tick and pulls a caught body
 * back inside its rope, and the string methods build hover text and lists from the same ZDO keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Briledex.Players.Sorting;
using BepInEx.Configuration;
using UnityEngine;

namespace Briledex.Players.Hunting
{
    /// <summary>
    /// «Капканы»: сундук, помеченный капканом, выкладывает рядом приманку
    /// из той еды, что в нём лежит. Дикого приручаемого зверя, пришедшего
    /// к приманке, он ловит и держит на короткой верёвке. Если включён
    /// рычажок, сундук ещё и кормит пойманного, и тот так приручается.
    /// </summary>
    internal static class Traps
    {
        /// <summary>Метка капкана в ZDO сундука.</summary>
        internal const string MarkKey = "briledex_trap";

        /// <summary>Рычажок «Кормить пойманного».</summary>
        private static ConfigEntry<bool> _feed;

        /// <summary>Пойман — id зверя.</summary>
        private const string CatchName = "briledex_trap_catch";

        /// <summary>Приманка — id сунутого в капкан куска.</summary>
        private const string BaitName = "briledex_trap_bait";

        /// <summary>Отпущенный зверь — этот капкан его сразу снова не ловит.</summary>
        private const string FreedName = "briledex_trap_freed";

        /// <summary>Длина верёвки от сундука, м.</summary>
        private const string RopeName = "briledex_trap_rope";

        /// <summary>До каких пор капкан отдыхает.</summary>
        private const string RestName = "briledex_trap_rest";

        /// <summary>Как часто ищем капканы вокруг и подманиваем зверей, с.</summary>
        private const float ScanEvery = 1f;

        /// <summary>Как часто Pass делает главку, с.</summary>
        private const float PassEvery = 0.5f;

        /// <summary>Радиус вокруг игрока, в котором ищем капканы, м.</summary>
        private const float ScanReach = 160f;

        /// <summary>На каком расстоянии от сундука лежит приманка, м.</summary>
        private const float BaitAside = 1.3f;

        /// <summary>Зверь ближе стольки к приманке — пойман, м.</summary>
        private const float CatchReach = 3f;

        /// <summary>Сколько после того, как приманку видели, ещё ловим у её места, с.</summary>
        private const float EatenLately = 4f;

        /// <summary>Откуда зверь чует приманку, м.</summary>
        internal const float LureReach = 12f;

        /// <summary>Самая короткая и самая длинная верёвка, м.</summary>
        private const float RopeMin = 2f;

        /// <summary>
        /// Catch clamps every stored rope into RopeMin..RopeMax, and RopeOf also falls back to
        /// RopeMax when the chest view is invalid or the key was never written.
        /// </summary>
        private const float RopeMax = 4f;

        /// <summary>Насколько дальше верёвки зверь уже сорвался, м.</summary>
        private const float BreakAway = 8f;

        /// <summary>Как долго капкан отдыхает после отпущенного зверя, с.</summary>
        internal const float RestSeconds = 30f;

        /// <summary>Не чаще, чем раз в столько кладём приманку, с.</summary>
        private const float BaitEvery = 5f;

        /// <summary>Раз в сколько секунд кормим пойманного, с.</summary>
        private const float FeedEvery = 10f;

        /// <summary>
        /// Сколько раз подряд зверя нет в ZDO, прежде чем объявить
        /// капкан пустым.
        /// </summary>
        private const int GoneAfter = 6;

        /// <summary>Дальше которого голоса капкана игрок не слышит, м.</summary>
        private const float SayReach = 64f;

        /// <summary>Игрок ближе стольки подобрал бы предмет, м.</summary>
        private const float PickupGuard = 4f;

        /// <summary>Когда в последний раз смотрели, кто вокруг.</summary>
        private static float _scanAt;

        /// <summary>Когда в последний раз делали главку.</summary>
        private static float _passAt;

        /// <summary>Список зверей и их еды, собранный один раз.</summary>
        private static string _diets;

        /// <summary>Капканы в округе.</summary>
        internal static IReadOnlyList<Trap> Found => InReach;

        /// <summary>Сундук — капкан?</summary>
        internal static bool IsTrap(ZNetView view)
        {
            // A chest counts as a trap only while its view is valid and the mark flag in its ZDO
            // is true; Toggle turns the flag to false rather than removing it.
            return view != null && view.IsValid() && view.GetZDO().GetBool(MarkHash, false);
        }

        /// <summary>Капкан ещё в округе?</summary>
        private static bool Listed(ZDOID id)
        {
            // Linear search over the traps from the last Scan; Scan calls it once for each
            // remembered id to decide which memories to forget.
            foreach (Trap trap in InReach)
            {
                if (trap.Id == id)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>Заводит рычажок в настройках.</summary>
        internal static void Bind(ConfigFile config)
        {
            // The setting defaults to off, so a caught creature is only held, not fed, until the
            // player switches it on; FeedsHeld reads the live value each time, so a change applies
            // at once.
            _feed = config.Bind("Капканы", "Кормить пойманного", false,
                "Капкан кормит пойманного зверя из своего сундука, когда тот "
                + "голоден, — и дикий так приручается. Меняется в игре: «Капканы».");
        }

        /// <summary>Сундук кормит пойманного — и рычажок меняют в игре, без перезапуска.</summary>
        internal static bool FeedsHeld => _feed != null && _feed.Value;

        /// <summary>Переключает рычажок из игры.</summary>
        internal static void SetFeed(bool on)
        {
            // Before Bind has run there is no entry, and the call does nothing.
            if (_feed != null)
            {
                _feed.Value = on;
            }
        }

        /// <summary>Записать метку капкана на ссылку.</summary>
        internal static void Put(ZDO zdo) => zdo.Set(MarkHash, true);

        /// <summary>Кого держит сундук — его ZDOID или <see cref="ZDOID.None"/>.</summary>
        internal static ZDOID HeldBy(ZNetView view)
        {
            if (view == null || !view.IsValid())
            {
                return ZDOID.None;
            }

            // Returns ZDOID.None when nothing is caught, because Toggle and Free write None into
            // the key instead of removing it.
            return view.GetZDO().GetZDOID(CatchHash);
        }

        /// <summary>Длина верёвки.</summary>
        internal static float RopeOf(ZNetView view)
        {
            if (view == null || !view.IsValid())
            {
                return RopeMax;
            }

            // Example: a creature caught 2.2 m from the chest was given a 2.7 m rope by Catch, and
            // 2.7 is what comes back here.
            return view.GetZDO().GetFloat(RopeHash, RopeMax);
        }

        /// <summary>
        /// Раз в секунду ищем капканы и подманиваем зверей, раз в полсекунды
        /// обходим капканы.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // Without a local player or any of the network singletons nothing can be scanned or
            // owned, so the cached traps go to the spare stack and all per-trap memory is cleared.
            if (player == null || ZNet.instance == null || ZNetScene.instance == null
                || ZDOMan.instance == null)
            {
                if (InReach.Count > 0)
                {
                    Drop();
                }

                return;
            }

            float now = Time.time;

            // Scan and Lure run at most once per ScanEvery second and only on a frame where
            // FrameTurn.Take returns true; when it returns false _scanAt is not advanced, so the
            // next frame tries again.
            if (now >= _scanAt && FrameTurn.Take())
            {
                _scanAt = now + ScanEvery;
                // The mark from FrameTurn.Started is handed back to FrameTurn.Done together with a
                // label once both steps are finished.
                long since = FrameTurn.Started();
                Scan(player);
                Lure();
                FrameTurn.Done("the traps' look round", since);
            }

            // Pass has its own half-second throttle and does not wait on FrameTurn, so it always
            // works on the list the last Scan left, which can be up to a second old.
            if (now < _passAt)
            {
                return;
            }

            _passAt = now + PassEvery;
            Pass(player);
        }

        /// <summary>Держит пойманного на верёвке: дальше её не отпускает.</summary>
        internal static void Hold()
        {
            for (int i = 0; i < InReach.Count; i++)
            {
                Trap trap = InReach[i];
                // Traps whose chest or view was lost since the last Scan are skipped, not removed;
                // the next Scan rebuilds the list.
                if (trap.Chest == null || trap.View == null || !trap.View.IsValid())
                {
                    continue;
                }

                Character beast = Beast(trap.View.GetZDO().GetZDOID(CatchHash));
                // A dead creature, one attached to something or one standing on a ship is left
                // alone, so the rope does not fight those movements.
                if (beast == null || beast.IsDead() || beast.IsAttached()
                    || beast.GetStandingOnShip() != null)
                {
                    continue;
                }

                // тянуть тело может только тот, кто им правит
                ZNetView view = beast.GetComponent<ZNetView>();
                // Moving a Rigidbody only sticks on the client that owns the creature's ZDO, so
                // other clients skip it.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    continue;
                }

                Rigidbody body = beast.GetComponent<Rigidbody>();
                if (body == null)
                {
                    continue;
                }

                // Only horizontal distance counts: the offset drops y, so a creature on a slope or
                // ledge is never pulled up or down.
                Vector3 pivot = trap.Chest.transform.position;
                Vector3 at = body.position;
                Vector3 off = new Vector3(at.x - pivot.x, 0f, at.z - pivot.z);
                float rope = RopeOf(trap.View);
                float far = off.magnitude;
                // The 0.01 m guard avoids dividing by a near-zero length when the body sits on the
                // pivot, a case that is inside any rope anyway.
                if (far <= rope || far < 0.01f)
                {
                    continue;
                }

                Vector3 outward = off / far;
                // Example: rope 3 m and body 5 m east of the chest gives outward (1,0,0), and the
                // body is set 3 m east of the chest at its own height.
                body.position = new Vector3(pivot.x + outward.x * rope, at.y, pivot.z + outward.z * rope);

                // от сундука дальше не бежит — к нему и вбок можно
                Vector3 velocity = body.linearVelocity;
                // Only the outward part of the velocity is removed: velocity (2,0,1) with outward
                // (1,0,0) gives away = 2 and a new velocity of (0,0,1), so the creature can still
                // move sideways or back toward the chest.
                float away = Vector3.Dot(velocity, outward);
                if (away > 0f)
                {
                    body.linearVelocity = velocity - outward * away;
                }
            }
        }

        /// <summary>Сделать сундук капканом — или снова сундуком.</summary>
        internal static void Toggle(Container chest, ZNetView view, Player player)
        {
            // Toggle switches on the mark flag: a marked chest is unmarked and every trap key
            // reset, while an unmarked chest is marked only after the wagon, shelf and
            // station-role checks pass.
            ZDO zdo = view.GetZDO();
            Vector3 at = chest.transform.position;
            if (zdo.GetBool(MarkHash, false))
            {
                ZDOID held = zdo.GetZDOID(CatchHash);
                // The name is read before the catch key is cleared, because NameOf needs the held
                // id to find the body or its ZDO.
                string him = held.IsNone() ? null : NameOf(held);
                // Ownership is claimed first so this client owns the ZDO it is about to write.
                view.ClaimOwnership();
                zdo.Set(MarkHash, false);
                zdo.Set(CatchHash, ZDOID.None);
                zdo.Set(BaitHash, ZDOID.None);
                zdo.Set(FreedHash, ZDOID.None);
                // Zero is the value RestLeft reads as no rest at all.
                zdo.Set(RestHash, 0L);
                player.Message(MessageHud.MessageType.Center, him == null
                    ? "Капкан снят — это снова сундук"
                    : "Капкан снят — «" + him + "» отпущен");
                Plugin.Log.LogInfo("Traps: the trap at " + Where(at) + " is a chest again"
                    + (him != null ? ", and let " + held + " go." : "."));
                return;
            }

            // The refusals run in order wagon, shelf, station role; the first that matches tells
            // the player why and leaves the chest unmarked.
            if (chest.m_wagon != null)
            {
                player.Message(MessageHud.MessageType.Center,
                    "Повозка капканом не станет: уехала бы вместе со зверем");
                return;
            }

            // ChestMarks.Of returning zero or more is taken as the chest carrying a shelf.
            if (ChestMarks.Of(view) >= 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    "У сундука полка — капканом он не станет. Сначала «Снять полку» в «Полках»");
                return;
            }

            if (ChestMarks.IsSupply(view) || ChestMarks.IsCollect(view))
            {
                player.Message(MessageHud.MessageType.Center,
                    "Сундук подачи или сбора капканом не станет. Сначала сними роль в «Зоне станций»");
                return;
            }

            view.ClaimOwnership();
            zdo.Set(MarkHash, true);
            // Holds counts food any tameable creature eats, so the message tells the player
            // whether bait can go out right away or food must be added first.
            player.Message(MessageHud.MessageType.Center, Holds(chest.GetInventory()) > 0
                ? "Сундук — капкан. Приманку выложит сам"
                : "Сундук — капкан. Положи в него еду для зверей");
            Plugin.Log.LogInfo("Traps: a chest at " + Where(at) + " is a trap now.");
        }

        /// <summary>Отпустить пойманного зверя.</summary>
        internal static void Release(Container chest, ZNetView view, Player player)
        {
            ZDO zdo = view.GetZDO();
            // Release acts only on a marked chest that holds a creature, and each refusal is
            // reported to the player.
            if (!zdo.GetBool(MarkHash, false))
            {
                player.Message(MessageHud.MessageType.Center, "Это не капкан");
                return;
            }

            ZDOID held = zdo.GetZDOID(CatchHash);
            if (held.IsNone())
            {
                player.Message(MessageHud.MessageType.Center, "Капкан никого не держит");
                return;
            }

            string him = NameOf(held);
            view.ClaimOwnership();
            // Free clears the catch, records the creature as freed and starts the RestSeconds
            // pause, during which Pass neither puts out bait nor catches.
            Free(zdo, held);
            player.Message(MessageHud.MessageType.Center, "«" + him + "» отпущен. Капкан отдохнёт "
                + Mathf.RoundToInt(RestSeconds) + " с");
            Plugin.Log.LogInfo("Traps: the trap at " + Where(chest.transform.position)
                + " let " + held + " (" + him + ") go.");
        }

        /// <summary>Один круг: какие капканы в округе.</summary>
        private static void Scan(Player player)
        {
            // KnowFoods runs first so PutBait has the food set ready; after its first success it
            // returns at once.
            KnowFoods();
            Pieces.Clear();
            // Pieces is cleared first so only pieces found in this round are examined.
            Piece.GetAllPiecesInRadius(player.transform.position, ScanReach, Pieces);

            // старые записи — в запас, чтобы не собирать их заново каждый круг
            foreach (Trap old in InReach)
            {
                // Old records go to the spare stack and are popped again below, so a steady set of
                // traps reuses the same Trap objects from round to round.
                SpareTraps.Push(old);
            }

            InReach.Clear();
            foreach (Piece piece in Pieces)
            {
                Container chest = Briledex.Players.Sorting.ChestParts.Of(piece);
                if (chest == null)
                {
                    continue;
                }

                ZNetView view = Briledex.Players.Building.Stock.ViewOf(chest);
                if (!IsTrap(view))
                {
                    continue;
                }

                // A recycled Trap keeps its old fields until they are overwritten here, and all
                // three are.
                Trap trap = SpareTraps.Count > 0 ? SpareTraps.Pop() : new Trap();
                trap.Chest = chest;
                trap.View = view;
                // Id is the chest ZDO's uid, the same key Memories and StateOf use.
                trap.Id = view.GetZDO().m_uid;
                InReach.Add(trap);
            }

            // из памяти вон всё, за чем здесь больше никто не смотрит
            Forgotten.Clear();
            // Ids are collected into Forgotten first because a Dictionary cannot be changed while
            // its keys are being enumerated.
            foreach (ZDOID id in Memories.Keys)
            {
                if (!Listed(id))
                {
                    Forgotten.Add(id);
                }
            }

            foreach (ZDOID id in Forgotten)
            {
                Memories.Remove(id);
            }
        }

        /// <summary>Ушли далеко — капканов рядом больше нет.</summary>
        private static void Drop()
        {
            // Drop clears Chest and View before recycling, since the list stays empty until the
            // player and network are back.
            foreach (Trap trap in InReach)
            {
                trap.Chest = null;
                trap.View = null;
                SpareTraps.Push(trap);
            }

            InReach.Clear();
            // Memories is emptied too, so bait timers and miss counters start over when traps come
            // back into reach.
            Memories.Clear();
        }

        /// <summary>
        /// Подманить: дикий зверь ближе LureReach к капкану и знает его
        /// приманку — ищет уже и её, и на неё идёт.
        /// </summary>
        private static void Lure()
        {
            foreach (Trap trap in InReach)
            {
                if (trap.View == null || !trap.View.IsValid())
                {
                    continue;
                }

                ZDO zdo = trap.View.GetZDO();
                // A trap that already holds a creature lures nothing.
                if (!zdo.GetZDOID(CatchHash).IsNone())
                {
                    continue;
                }

                ZDOID baitId = zdo.GetZDOID(BaitHash);
                // Luring needs bait whose ZDO still exists; FoodOf turns its prefab into the
                // item's shared name, the name consume items are compared by.
                ZDO bait = baitId.IsNone() ? null : ZDOMan.instance.GetZDO(baitId);
                string food = bait == null ? null : FoodOf(bait);
                if (food == null)
                {
                    continue;
                }

                Vector3 lures = bait.GetPosition();
                foreach (Character beast in Character.GetAllCharacters())
                {
                    // Creatures whose search range already reaches LureReach are skipped, so this
                    // only ever raises the range, never lowers it.
                    if (!Wild(beast, out MonsterAI ai) || ai.m_consumeSearchRange >= LureReach)
                    {
                        continue;
                    }

                    // CatchReach squared times 16 is (3 × 4)² = 144, so only creatures within 12 m
                    // of the bait, the same as LureReach, are considered.
                    if ((beast.transform.position - lures).sqrMagnitude
                        > CatchReach * CatchReach * 16f)
                    {
                        continue;
                    }

                    if (Eats(ai, food))
                    {
                        // The widened m_consumeSearchRange stays on the creature; nothing in this
                        // class sets it back.
                        ai.m_consumeSearchRange = LureReach;
                    }
                }
            }
        }

        /// <summary>Звери, что уже сидят в петле — второй капкан их не ловит.</summary>
        private static readonly HashSet<ZDOID> HeldNow = new HashSet<ZDOID>();

        /// <summary>
        /// Всё по капканам за одну главку: найти зверя в петле и следить
        /// за ним, потом выложить — или подобрать — приманку.
        /// </summary>
        private static void Pass(Player player)
        {
            // HeldNow is rebuilt from every trap in reach, including traps owned by other clients,
            // before any trap acts, so Nearest never picks a creature another listed trap already
            // holds.
            HeldNow.Clear();
            foreach (Trap trap in InReach)
            {
                ZDOID caught = trap.View != null && trap.View.IsValid()
                    ? trap.View.GetZDO().GetZDOID(CatchHash) : ZDOID.None;
                if (!caught.IsNone())
                {
                    HeldNow.Add(caught);
                }
            }

            foreach (Trap trap in InReach)
            {
                // капканом правит только хозяин его ZDO
                if (trap.Chest == null || trap.View == null || !trap.View.IsValid()
                    || !trap.View.IsOwner() || !IsTrap(trap.View))
                {
                    continue;
                }

                ZDO zdo = trap.View.GetZDO();
                if (!Memories.TryGetValue(trap.Id, out Memory memory))
                {
                    // Memory is created on a trap's first pass here and lives until Scan or Drop
                    // forgets it.
                    Memories[trap.Id] = memory = new Memory();
                }

                ZDOID heldId = zdo.GetZDOID(CatchHash);
                if (!heldId.IsNone())
                {
                    // A trap with a catch only watches it: it neither baits nor catches a second
                    // creature.
                    Watch(trap, zdo, heldId, memory, player);
                    continue;
                }

                // While resting after a release the trap does nothing, and its bait and freed keys
                // stay as they are.
                if (Resting(zdo))
                {
                    continue;
                }

                ZDOID baitId = zdo.GetZDOID(BaitHash);
                ZDO bait = baitId.IsNone() ? null : ZDOMan.instance.GetZDO(baitId);
                // Each sighting of the bait ZDO refreshes where and when it was last seen; the
                // catch test below uses these remembered values, not the current ZDO.
                if (bait != null)
                {
                    memory.BaitSpot = bait.GetPosition();
                    memory.BaitSeen = Time.time;
                    memory.BaitMissing = 0;
                }
                else if (!baitId.IsNone() && ++memory.BaitMissing >= 2)
                {
                    // съели, подобрали или сложили с другой кучей
                    zdo.Set(BaitHash, ZDOID.None);
                    // The bait must be missing on two passes in a row, about one second apart,
                    // before its key is cleared; a single miss is reset as soon as the ZDO is seen
                    // again.
                    baitId = ZDOID.None;
                    Plugin.Log.LogInfo("Traps: the bait of the trap at " + Where(trap.Chest.transform.position)
                        + " is gone — eaten, picked up or stacked into another.");
                }

                // A creature within CatchReach of where the bait was last seen is caught up to
                // EatenLately 4 s after that sighting, so one that just ate the bait is still
                // caught; BaitSeen starts at -999, so a trap that never had bait catches nothing,
                // and the creature this trap last freed is skipped.
                if (Time.time - memory.BaitSeen <= EatenLately
                    && Nearest(memory.BaitSpot, zdo.GetZDOID(FreedHash)) is Character beast)
                {
                    Catch(trap, zdo, beast, player);
                    continue;
                }

                // New bait goes out only when there is none, at least BaitEvery 5 s after the last
                // attempt, and while nobody has the chest open.
                if (baitId.IsNone() && Time.time - memory.BaitAt >= BaitEvery
                    && !trap.Chest.IsInUse())
                {
                    PutBait(trap, zdo, memory);
                }
            }
        }

        /// <summary>Пойман кто-то: цел ли он, не сорвался ли.</summary>
        private static void Watch(Trap trap, ZDO zdo, ZDOID held, Memory memory, Player player)
        {
            // The catch is kept as long as the creature's ZDO exists, even when its body is not
            // loaded near this client.
            ZDO beastZdo = ZDOMan.instance.GetZDO(held);
            if (beastZdo == null)
            {
                // записи нет — ждём несколько раз, прежде чем считать капкан пустым
                if (++memory.Missing < GoneAfter)
                {
                    return;
                }

                // Missing counts consecutive passes without the ZDO; with GoneAfter 6 and a pass
                // every 0.5 s the catch is dropped after about 3 s, and the counter is reset for
                // the next catch.
                memory.Missing = 0;
                // Clearing the catch without Free means no rest and no freed record, so the trap
                // can bait again on its next pass.
                zdo.Set(CatchHash, ZDOID.None);
                Plugin.Log.LogInfo("Traps: " + held + " is gone off the trap at "
                    + Where(trap.Chest.transform.position) + " — killed or taken away.");
                return;
            }

            memory.Missing = 0;
            // Distance is horizontal and taken from the ZDO position, so it works without a loaded
            // body.
            float far = Flat(beastZdo.GetPosition() - trap.Chest.transform.position);
            float rope = RopeOf(trap.View);
            // Example: with a 4 m rope the creature still counts as held up to 12 m away; Hold
            // keeps an owned body inside the rope, so a gap beyond that means no client pulled it
            // back.
            if (far <= rope + BreakAway)
            {
                if (FeedsHeld)
                {
                    Feed(trap, held, memory);
                }

                return; // зверь в петле — тело его не везём
            }

            string him = NameOf(held);
            // A break-away goes through Free, so the trap rests RestSeconds and will not catch the
            // same creature straight away.
            Free(zdo, held);
            Plugin.Log.LogInfo("Traps: " + held + " (" + him + ") broke away from the trap at "
                + Where(trap.Chest.transform.position) + ", "
                + far.ToString("0", CultureInfo.InvariantCulture)
                + " m off — nobody who runs it held it.");
            // Say shows the message only if the local player is within SayReach of the chest.
            Say(player, trap, "«" + him + "» сорвался с капкана");
        }

        /// <summary>
        /// Кормит пойманного зверя из сундука, когда он голоден: кладёт
        /// кусок его еды ему под ноги.
        /// </summary>
        private static void Feed(Trap trap, ZDOID held, Memory memory)
        {
            // Feeding waits at least FeedEvery 10 s between attempts and is skipped while the
            // chest is open.
            if (Time.time - memory.FedAt < FeedEvery || trap.Chest.IsInUse())
            {
                return;
            }

            Character beast = Beast(held);
            if (beast == null || beast.IsDead())
            {
                return;
            }

            Tameable tame = beast.GetComponent<Tameable>();
            MonsterAI ai = beast.GetComponent<MonsterAI>();
            // Only a tameable, hungry creature with a consume list is fed; one that is not hungry
            // takes nothing from the chest.
            if (tame == null || ai == null || ai.m_consumeItems == null || !tame.IsHungry())
            {
                return;
            }

            Vector3 here = beast.transform.position;
            // No food is dropped when ZoneTames.FoodLies returns true for the creature's spot or a
            // player is within 4 m of it.
            if (ZoneTames.FoodLies(ai, here) || Player.IsPlayerInRange(here, 4f))
            {
                return;
            }

            Inventory inv = trap.Chest.GetInventory();
            ItemDrop.ItemData piece = null;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // The first stack whose shared name this creature eats is used; stacks without a
                // drop prefab cannot be spawned and are passed over.
                if (item?.m_dropPrefab != null && Eats(ai, item.m_shared.m_name))
                {
                    piece = item;
                    break;
                }
            }

            if (piece == null)
            {
                return;
            }

            GameObject prefab = piece.m_dropPrefab;
            // Prefab and cheated flag are copied before removal, because the item may no longer be
            // in the inventory afterwards.
            bool cheated = piece.m_cheated;
            // FedAt is set before RemoveItem, so even a failed removal waits the full 10 s before
            // the next try.
            memory.FedAt = Time.time;
            if (!inv.RemoveItem(piece, 1))
            {
                return;
            }

            // The piece is dropped at the creature's own position, so it does not have to walk to
            // eat.
            ZoneTames.Drop(prefab, here, cheated);
            Plugin.Log.LogInfo("Traps: the trap at " + Where(trap.Chest.transform.position)
                + " fed " + held + " (" + NameOf(beast) + ") " + ZoneSupply.NameOf(prefab) + ".");
        }

        /// <summary>Самый близкий дикий зверь, на ком ещё нет петли, близко к приманке.</summary>
        private static Character Nearest(Vector3 spot, ZDOID freed)
        {
            Character found = null;
            // The search starts at CatchReach squared, so nothing farther than 3 m qualifies, and
            // each closer find tightens the bound.
            float best = CatchReach * CatchReach;
            foreach (Character beast in Character.GetAllCharacters())
            {
                if (!Wild(beast, out _))
                {
                    continue;
                }

                // Distance here is squared and fully three-dimensional, unlike the horizontal rope
                // checks.
                float d = (beast.transform.position - spot).sqrMagnitude;
                if (d > best)
                {
                    continue;
                }

                ZDOID id = beast.GetZDOID();
                // Creatures without a network id, the one this trap last freed, and any already in
                // HeldNow are passed over.
                if (id.IsNone() || id == freed || HeldNow.Contains(id))
                {
                    continue;
                }

                found = beast;
                best = d;
            }

            return found;
        }

        /// <summary>Зверь схвачен.</summary>
        private static void Catch(Trap trap, ZDO zdo, Character beast, Player player)
        {
            ZDOID id = beast.GetZDOID();
            // The rope is the horizontal distance at catch time plus 0.5 m, clamped to 2–4 m: a
            // creature at 2.2 m gets 2.7 m, at 1 m gets 2 m, at 3.8 m gets 4 m.
            float rope = Mathf.Clamp(Flat(
                    beast.transform.position - trap.Chest.transform.position) + 0.5f,
                RopeMin, RopeMax);
            zdo.Set(CatchHash, id);
            zdo.Set(RopeHash, rope);
            // Adding the id to HeldNow at once stops a later trap in the same pass from catching
            // the same creature.
            HeldNow.Add(id);

            string him = NameOf(beast);
            Plugin.Log.LogInfo("Traps: the trap at " + Where(trap.Chest.transform.position)
                + " caught " + id + " (" + him + ", level " + beast.GetLevel()
                + ") on a " + rope.ToString("0.0", CultureInfo.InvariantCulture) + " m rope.");
            Say(player, trap, "Капкан поймал: «" + him + "»");
        }

        /// <summary>Выкладывает кусок корма из сундука, рядом с ним.</summary>
        private static void PutBait(Trap trap, ZDO zdo, Memory memory)
        {
            Inventory inv = trap.Chest.GetInventory();
            ItemDrop.ItemData piece = null;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Bait is the first item whose prefab name is in Foods, food that some tameable
                // creature eats, whatever creatures are actually nearby.
                if (item?.m_dropPrefab != null
                    && Foods.Contains(ZoneSupply.NameOf(item.m_dropPrefab)))
                {
                    piece = item;
                    break;
                }
            }

            if (piece == null)
            {
                return; // еды нет — пустой капкан
            }

            Vector3 spot = BaitSpot(trap.Chest);
            // приманку подберёт игра и сунет игроку в сумку
            memory.PlayerNear = Player.IsPlayerInRange(spot, PickupGuard);
            if (memory.PlayerNear)
            {
                return;
            }

            // ручной зверь съест её первым
            memory.PetNear = PetNear(piece, spot);
            if (memory.PetNear)
            {
                return;
            }

            GameObject prefab = piece.m_dropPrefab;
            bool cheated = piece.m_cheated;
            // BaitAt is set before the removal, so a failed RemoveItem still holds off the next
            // attempt for BaitEvery.
            memory.BaitAt = Time.time;
            if (!inv.RemoveItem(piece, 1))
            {
                return;
            }

            // The copy appears 0.3 m above the spot with a random yaw.
            GameObject copy = UnityEngine.Object.Instantiate(prefab, spot + Vector3.up * 0.3f,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ItemDrop drop = copy.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null)
            {
                // The spawned item is forced to a stack of one, matching the single piece removed
                // from the chest.
                drop.m_itemData.m_stack = 1;
            }

            // ItemDrop.OnCreateNew receives the cheated flag of the removed item.
            ItemDrop.OnCreateNew(copy, cheated);

            ZNetView view = copy.GetComponent<ZNetView>();
            // If the copy has no valid network view its id is not recorded and the bait key stays
            // empty.
            if (view == null || !view.IsValid())
            {
                return;
            }

            // Storing the bait's uid in the chest ZDO lets later passes, Lure and other clients'
            // StateOf find it.
            zdo.Set(BaitHash, view.GetZDO().m_uid);
            memory.BaitSpot = spot;
            memory.BaitSeen = Time.time;
            memory.BaitMissing = 0;
            Plugin.Log.LogInfo("Traps: the trap at " + Where(trap.Chest.transform.position)
                + " put down " + ZoneSupply.NameOf(prefab) + ".");
        }

        /// <summary>Где класть приманку — сбоку от сундука, где не мешают стены.</summary>
        private static Vector3 BaitSpot(Container chest)
        {
            Transform t = chest.transform;
            Vector3 pivot = t.position;
            // Sides are tried in order front, back, right, left; if the chest is tilted so an axis
            // is close to vertical its flat part is tiny and that side is skipped.
            foreach (Vector3 side in new[]
            {
                t.forward, -t.forward, t.right, -t.right
            })
            {
                Vector3 flat = new Vector3(side.x, 0f, side.z);
                if (flat.sqrMagnitude < 0.01f)
                {
                    continue;
                }

                Vector3 spot = pivot + flat.normalized * BaitAside;
                // A 0.3 m sphere 0.5 m above the spot is tested against the Blockers layers, and
                // the first free side wins.
                if (!Physics.CheckSphere(spot + Vector3.up * 0.5f, 0.3f, Blockers))
                {
                    return spot;
                }
            }

            // If every side is blocked the bait still goes in front of the chest, BaitAside 1.3 m
            // out.
            return pivot + t.forward * BaitAside;
        }

        /// <summary>Стены, которые не дают разложить приманку.</summary>
        private static int Blockers => _blockers == 0
            ? _blockers = LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece", "vehicle")
            : _blockers;

        /// <summary>
        /// Zero marks the mask as not built yet; the Blockers getter fills it on first use.
        /// </summary>
        private static int _blockers;

        /// <summary>Ручной зверь рядом съел бы эту приманку.</summary>
        private static bool PetNear(ItemDrop.ItemData food, Vector3 spot)
        {
            // Matching goes by the item's shared name, as Eats compares.
            string name = food.m_shared.m_name;
            foreach (Character beast in Character.GetAllCharacters())
            {
                if (beast == null || beast.IsDead() || !beast.IsTamed())
                {
                    continue;
                }

                MonsterAI ai = beast.GetComponent<MonsterAI>();
                if (ai == null || ai.m_consumeItems == null)
                {
                    continue;
                }

                // A tamed creature counts as near when the spot lies within its consume search
                // range plus 1 m; a 10 m range gives 11 m.
                float reach = ai.m_consumeSearchRange + 1f;
                if ((beast.transform.position - spot).sqrMagnitude > reach * reach)
                {
                    continue;
                }

                if (Eats(ai, name))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Отпускает зверя.</summary>
        private static void Free(ZDO zdo, ZDOID held)
        {
            // Three writes go together: the catch is cleared, the creature is stored as freed so
            // Nearest skips it, and the rest deadline is set.
            zdo.Set(CatchHash, ZDOID.None);
            zdo.Set(FreedHash, held);
            // The deadline is in network-time ticks because it sits in the shared ZDO and other
            // clients' RestLeft read it; 30 s is 300,000,000 ticks of 100 ns.
            zdo.Set(RestHash, ZNet.instance.GetTime().Ticks
                + TimeSpan.FromSeconds(RestSeconds).Ticks);
        }

        /// <summary>Капкан ещё отдыхает после отпущенного зверя.</summary>
        private static bool Resting(ZDO zdo)
        {
            return RestLeft(zdo) > 0f;
        }

        /// <summary>
        /// Сколько капкан ещё отдыхает, с, или 0f.
        /// </summary>
        private static float RestLeft(ZDO zdo)
        {
            // Zero means no rest was ever set, or Toggle cleared it.
            long until = zdo.GetLong(RestHash, 0L);
            if (until == 0L || ZNet.instance == null)
            {
                return 0f;
            }

            float left = (float)TimeSpan.FromTicks(until - ZNet.instance.GetTime().Ticks).TotalSeconds;
            // Only a remaining time above 0 and at most 60 s, twice RestSeconds, counts; a passed
            // deadline or one farther ahead gives 0 and the trap works again.
            return left > 0f && left <= RestSeconds * 2f ? left : 0f;
        }

        /// <summary>Дикий приручаемый зверь, которого капкан может поймать.</summary>
        private static bool Wild(Character character, out MonsterAI ai)
        {
            ai = null;
            // Players, dead creatures, tamed ones and bosses are never caught.
            if (character == null || character.IsPlayer() || character.IsDead()
                || character.IsTamed() || character.IsBoss())
            {
                return false;
            }

            // кого нельзя приручить, того капкан не ловит
            if (character.GetComponent<Tameable>() == null)
            {
                return false;
            }

            ai = character.GetComponent<MonsterAI>();
            // A catchable creature also needs a MonsterAI with at least one consume item, because
            // bait and feeding both go by that list.
            return ai != null && ai.m_consumeItems != null && ai.m_consumeItems.Count > 0;
        }

        /// <summary>Ест ли зверь предмет с этим общим именем.</summary>
        private static bool Eats(MonsterAI ai, string sharedName)
        {
            foreach (ItemDrop consume in ai.m_consumeItems)
            {
                // Null entries are skipped, and names are compared by exact string equality.
                if (consume != null && consume.m_itemData != null
                    && consume.m_itemData.m_shared.m_name == sharedName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Общее имя предмета, что лежит приманкой, или null.</summary>
        private static string FoodOf(ZDO bait)
        {
            // The bait ZDO's prefab hash is resolved through ZNetScene; a prefab without ItemDrop
            // gives null, and Lure then skips that trap.
            GameObject prefab = ZNetScene.instance.GetPrefab(bait.GetPrefab());
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null)
            {
                return null;
            }

            return drop.m_itemData.m_shared.m_name;
        }

        /// <summary>Имена предметов, которые едят приручаемые звери.</summary>
        private static readonly HashSet<string> Foods = new HashSet<string>(
            StringComparer.Ordinal);

        /// <summary>
        /// Чем кормят приручаемых — собирается один раз.
        /// </summary>
        private static void KnowFoods()
        {
            // A non-empty Foods is the done flag, so if the prefab list yields no food the scan is
            // repeated on the next call.
            if (Foods.Count > 0 || ZNetScene.instance == null
                || ZNetScene.instance.m_prefabs == null)
            {
                return;
            }

            int beasts = 0;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Tameable>() == null)
                {
                    continue;
                }

                MonsterAI ai = prefab.GetComponent<MonsterAI>();
                if (ai == null || ai.m_consumeItems == null)
                {
                    continue;
                }

                beasts++;
                foreach (ItemDrop food in ai.m_consumeItems)
                {
                    if (food != null)
                    {
                        // Names come from ZoneSupply.NameOf on the food's game object, the same
                        // function PutBait and Holds apply to inventory drop prefabs, so both
                        // sides match.
                        Foods.Add(ZoneSupply.NameOf(food.gameObject));
                    }
                }
            }

            if (Foods.Count > 0)
            {
                Plugin.Log.LogInfo("Traps: " + beasts
                    + " creatures that can be tamed eat " + Foods.Count
                    + " kinds of food — what a trap is baited with.");
            }
        }

        /// <summary>Сколько в инвентаре еды, которую едят приручаемые звери.</summary>
        internal static int Holds(Inventory inventory)
        {
            KnowFoods();
            // Whole stacks are added: two matching stacks of 5 and 3 give 8.
            int n = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item?.m_dropPrefab != null
                    && Foods.Contains(ZoneSupply.NameOf(item.m_dropPrefab)))
                {
                    n += item.m_stack;
                }
            }

            return n;
        }

        /// <summary>Кому какая еда — кормных зверей может не быть вовсе.</summary>
        internal static string Diets()
        {
            // Once built, the text is cached and the scene is not read again.
            if (_diets != null)
            {
                return _diets;
            }

            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null || Localization.instance == null)
            {
                // The empty result is not cached, so a later call can build the list once the
                // scene and localization exist.
                return "";
            }

            // звери с одним именем сводятся в одну строку
            SortedDictionary<string, SortedSet<string>> byName
                = new SortedDictionary<string, SortedSet<string>>(StringComparer.Ordinal);
            List<string> lines = new List<string>();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Tameable>() == null)
                {
                    continue;
                }

                MonsterAI ai = prefab.GetComponent<MonsterAI>();
                Character beast = prefab.GetComponent<Character>();
                if (ai == null || beast == null || ai.m_consumeItems == null
                    || ai.m_consumeItems.Count == 0)
                {
                    continue;
                }

                string name = Localization.instance.Localize(beast.m_name);
                bool noName = string.IsNullOrWhiteSpace(name);
                SortedSet<string> foods = new SortedSet<string>(StringComparer.Ordinal);
                // Creatures sharing a localized name share one food set; a creature with a blank
                // name gets a throwaway set, so it appears in the log lines but not in the
                // returned text.
                if (!noName && !byName.TryGetValue(name, out foods))
                {
                    byName[name] = foods = new SortedSet<string>(StringComparer.Ordinal);
                }

                List<string> menu = new List<string>();
                foreach (ItemDrop consume in ai.m_consumeItems)
                {
                    if (consume == null || consume.m_itemData == null)
                    {
                        continue;
                    }

                    string food = Localization.instance.Localize(consume.m_itemData.m_shared.m_name);
                    foods.Add(food);
                    // Log lines keep per-prefab detail with each item's object name, while the
                    // returned text keeps only localized food names.
                    menu.Add(food + " (" + consume.name + ")");
                }

                lines.Add(name + " (" + prefab.name + "): " + string.Join(", ", menu.ToArray()));
            }

            List<string> named = new List<string>();
            foreach (KeyValuePair<string, SortedSet<string>> kind in byName)
            {
                named.Add(kind.Key + " — " + string.Join(", ", new List<string>(kind.Value).ToArray()));
            }

            // SortedDictionary yields names in ordinal order, each with its foods sorted the same
            // way, one name per line.
            _diets = named.Count > 0
                ? string.Join("\n", named.ToArray())
                : "Игра не назвала ни одного зверя, которого можно приручить";
            foreach (string line in lines)
            {
                Plugin.Log.LogInfo("Traps: " + line + ".");
            }

            return _diets;
        }

        /// <summary>Имя зверя со звёздами уровня.</summary>
        internal static string NameOf(Character beast)
        {
            string named = Localization.instance != null
                ? Localization.instance.Localize(beast.m_name) : beast.m_name;
            if (string.IsNullOrWhiteSpace(named))
            {
                named = "зверь";
            }

            // Level 1 shows no stars, level 3 shows two.
            int level = beast.GetLevel() - 1;
            return level > 0 ? named + " " + new string('★', level) : named;
        }

        /// <summary>Имя зверя по ZDOID, даже если его тела рядом нет.</summary>
        internal static string NameOf(ZDOID id)
        {
            // A loaded body gives the name with level stars; otherwise the ZDO's prefab gives the
            // plain name without level.
            Character beast = Beast(id);
            if (beast != null)
            {
                return NameOf(beast);
            }

            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            GameObject prefab = zdo != null && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            Character character = prefab != null ? prefab.GetComponent<Character>() : null;
            if (character == null)
            {
                return "зверь";
            }

            string named = Localization.instance != null
                ? Localization.instance.Localize(character.m_name) : character.m_name;
            return string.IsNullOrWhiteSpace(named) ? "зверь" : named;
        }

        /// <summary>Что сейчас делает капкан — для подсказки и списка.</summary>
        internal static string StateOf(ZNetView view, Container chest)
        {
            ZDO zdo = view.GetZDO();
            ZDOID held = zdo.GetZDOID(CatchHash);
            // States are checked in a fixed order: holding, resting, bait on the ground, no food,
            // waiting for a player, waiting for a pet, then putting out bait.
            if (!held.IsNone())
            {
                return HoldingSays(held, chest);
            }

            float left = RestLeft(zdo);
            if (left > 0f)
            {
                return "отдыхает ещё " + Mathf.CeilToInt(left)
                    + " с — зверя только что отпустили";
            }

            ZDOID baitId = zdo.GetZDOID(BaitHash);
            ZDO bait = baitId.IsNone() || ZDOMan.instance == null
                ? null : ZDOMan.instance.GetZDO(baitId);
            // Food is counted with Holds, the same test PutBait uses to pick bait.
            int meat = chest != null ? Holds(chest.GetInventory()) : 0;
            if (bait != null)
            {
                string food = FoodOf(bait);
                string says = "приманка лежит" + (food != null && Localization.instance != null
                        ? ": " + Localization.instance.Localize(food) : "");
                return meat > 0 ? says + ", в сундуке ещё " + meat
                    : says + ", в сундуке больше нет";
            }

            if (meat == 0)
            {
                return "нет еды для зверей — положи её в сундук";
            }

            // Memory exists only for traps this client's Pass has handled as owner, so on other
            // clients both waiting lines are skipped.
            if (Memories.TryGetValue(zdo.m_uid, out Memory guard) && guard.PlayerNear)
            {
                return "ждёт: рядом игрок — игра подобрала бы приманку ему в сумку, отойди";
            }

            if (guard != null && guard.PetNear)
            {
                return "ждёт: рядом ручной зверь, он съел бы приманку";
            }

            // Only the ZDO owner puts out bait, so other clients report that another player does
            // it.
            return view.IsOwner()
                ? "выкладывает приманку"
                : "приманку выкладывает другой игрок рядом с ним";
        }

        /// <summary>Тело зверя по ZDOID, если оно загружено.</summary>
        internal static Character Beast(ZDOID id)
        {
            if (id.IsNone() || ZNetScene.instance == null)
            {
                return null;
            }

            // FindInstance only finds bodies loaded in the scene; a creature far away gives null.
            GameObject instance = ZNetScene.instance.FindInstance(id);
            return instance != null ? instance.GetComponent<Character>() : null;
        }

        /// <summary>Что капкан говорит о пойманном.</summary>
        private static string HoldingSays(ZDOID held, Container chest)
        {
            string says = "держит «" + NameOf(held) + "»";
            Character beast = Beast(held);
            Tameable tame = beast != null ? beast.GetComponent<Tameable>() : null;
            ZNetView view = beast != null ? beast.GetComponent<ZNetView>() : null;
            if (tame == null || view == null || !view.IsValid())
            {
                return says;
            }

            if (beast.IsTamed())
            {
                says += " — приручён";
            }
            else if (tame.m_tamingTime > 0f)
            {
                // Progress is 1 − left/total from the creature's ZDO: 600 s total with 450 s left
                // gives 25%; a missing key reads as the full time, and under 1% nothing is shown.
                float leftNow = view.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime);
                float done = 1f - leftNow / tame.m_tamingTime;
                if (done >= 0.01f)
                {
                    says += " — приручается: "
                        + Mathf.FloorToInt(done * 100f) + "%";
                }
            }

            // Feed stock is described only while feeding is switched on and a chest is given.
            if (!FeedsHeld || chest == null)
            {
                return says;
            }

            MonsterAI ai = beast.GetComponent<MonsterAI>();
            int eats = 0;
            if (ai != null && ai.m_consumeItems != null)
            {
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
                {
                    // Counts only food this creature eats, by shared name, unlike Holds, which
                    // counts food any tameable creature eats.
                    if (item?.m_dropPrefab != null && Eats(ai, item.m_shared.m_name))
                    {
                        eats += item.m_stack;
                    }
                }
            }

            return says + (eats > 0 ? "; кормит, еды в сундуке " + eats
                : "; кормить нечем — в сундуке нет его еды");
        }

        /// <summary>Строка капкана в подсказке сундука, или null, если это не капкан.</summary>
        internal static string HoverLine(ZNetView view, Container chest)
        {
            // Null tells the caller to add no line for an unmarked chest.
            return IsTrap(view) ? "Капкан: " + StateOf(view, chest) : null;
        }

        /// <summary>Какие капканы рядом кого держат.</summary>
        internal static string Holding()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "";
            }

            List<string> lines = new List<string>();
            // Uses the list from the last Scan and lists only traps that hold a creature.
            foreach (Trap trap in InReach)
            {
                if (trap.Chest == null || trap.View == null || !trap.View.IsValid())
                {
                    continue;
                }

                ZDOID held = trap.View.GetZDO().GetZDOID(CatchHash);
                if (!held.IsNone())
                {
                    lines.Add("Капкан в " + Metres(player, trap) + " держит «" + NameOf(held) + "»");
                }
            }

            return string.Join("\n", lines.ToArray());
        }

        /// <summary>Капканы рядом, ближние первыми, и что каждый делает.</summary>
        internal static string Near()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "";
            }

            List<Trap> alive = new List<Trap>();
            foreach (Trap trap in InReach)
            {
                if (trap.Chest != null && trap.View != null && trap.View.IsValid())
                {
                    alive.Add(trap);
                }
            }

            if (alive.Count == 0)
            {
                return "Рядом капканов нет";
            }

            Vector3 here = player.transform.position;
            // Traps are sorted by squared distance from the player, nearest first.
            alive.Sort((a, b) => (a.Chest.transform.position - here).sqrMagnitude
                .CompareTo((b.Chest.transform.position - here).sqrMagnitude));
            List<string> lines = new List<string>();
            for (int i = 0; i < alive.Count; i++)
            {
                // At most 8 traps are listed: with 11 in reach, 8 lines follow and the ninth reads
                // "и ещё 3".
                if (i == 8)
                {
                    lines.Add("и ещё " + (alive.Count - 8));
                    break;
                }

                Trap trap = alive[i];
                lines.Add(Metres(player, trap) + " — " + StateOf(trap.View, trap.Chest));
            }

            return string.Join("\n", lines.ToArray());
        }

        /// <summary>На сколько метров от игрока.</summary>
        private static string Metres(Player player, Trap trap)
        {
            // Rounded to whole metres with invariant digits.
            return Mathf.RoundToInt(Vector3.Distance(player.transform.position, trap.Chest.transform.position))
                .ToString(CultureInfo.InvariantCulture) + " м";
        }

        /// <summary>Сообщение игроку, если он недалеко от капкана.</summary>
        private static void Say(Player player, Trap trap, string words)
        {
            if (Vector3.Distance(player.transform.position, trap.Chest.transform.position) <= SayReach)
            {
                player.Message(MessageHud.MessageType.Center, words);
            }
        }

        /// <summary>
        /// Ширина без высоты.
        /// </summary>
        private static float Flat(Vector3 off)
        {
            // Horizontal length only: an offset of (3, 10, 4) gives 5.
            return new Vector2(off.x, off.z).magnitude;
        }

        /// <summary>Точка для журнала: x и z.</summary>
        private static string Where(Vector3 at)
        {
            // Whole-number x and z, height left out.
            return "(" + at.x.ToString("0", CultureInfo.InvariantCulture)
                + ", " + at.z.ToString("0", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>Хэш метки капкана.</summary>
        private static readonly int MarkHash = "briledex_trap".GetStableHashCode();

        /// <summary>Хэш ключа.</summary>
        private static readonly KeyValuePair<int, int> CatchHash = ZDO.GetHashZDOID(CatchName);

        /// <summary>Хэш ключа.</summary>
        private static readonly KeyValuePair<int, int> BaitHash = ZDO.GetHashZDOID(BaitName);

        /// <summary>Хэш ключа.</summary>
        private static readonly KeyValuePair<int, int> FreedHash = ZDO.GetHashZDOID(FreedName);

        /// <summary>Хэш ключа.</summary>
        private static readonly int RopeHash = RopeName.GetStableHashCode();

        /// <summary>Хэш ключа.</summary>
        private static readonly int RestHash = RestName.GetStableHashCode();

        /// <summary>Капканы в округе.</summary>
        private static readonly List<Trap> InReach = new List<Trap>();

        /// <summary>Отслужившие записи — Scan берёт их снова.</summary>
        private static readonly Stack<Trap> SpareTraps = new Stack<Trap>();

        /// <summary>Постройки вокруг игрока.</summary>
        private static readonly List<Piece> Pieces = new List<Piece>();

        /// <summary>Что помнит каждый капкан.</summary>
        private static readonly Dictionary<ZDOID, Memory> Memories = new Dictionary<ZDOID, Memory>();

        /// <summary>Капканы, которых больше нет в округе.</summary>
        private static readonly List<ZDOID> Forgotten = new List<ZDOID>();

        /// <summary>Капкан рядом.</summary>
        internal sealed class Trap
        {
            /// <summary>Сундук капкана.</summary>
            internal Container Chest;

            /// <summary>ZNetView сундука.</summary>
            internal ZNetView View;

            /// <summary>ZDOID сундука.</summary>
            internal ZDOID Id;
        }

        /// <summary>Что капкан помнит о своей приманке и звере.</summary>
        private sealed class Memory
        {
            /// <summary>Где лежит приманка, когда её положили и когда видели.</summary>
            internal Vector3 BaitSpot;
            /// <summary>
            /// -999 lets the first BaitEvery check pass at once, so a new trap puts bait out on its
            /// first free pass.
            /// </summary>
            internal float BaitAt = -999f;
            /// <summary>
            /// -999 keeps the EatenLately catch window closed until bait has been seen.
            /// </summary>
            internal float BaitSeen = -999f;

            /// <summary>
            /// Consecutive passes with a bait id set but no bait ZDO; two of them clear the bait.
            /// </summary>
            internal int BaitMissing;
            /// <summary>
            /// Consecutive passes without the caught creature's ZDO; reaching GoneAfter clears the
            /// catch.
            /// </summary>
            internal int Missing;
            /// <summary>
            /// Set by PutBait when a tamed creature that eats the chosen food is near the spot;
            /// read by StateOf.
            /// </summary>
            internal bool PetNear;

            /// <summary>
            /// Set by PutBait when a player is within PickupGuard of the spot; read by StateOf.
            /// </summary>
            internal bool PlayerNear;

            /// <summary>Когда кормили в последний раз.</summary>
            internal float FedAt = -999f;
        }
    }
}
