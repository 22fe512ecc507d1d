using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Briledex.Core;
using Briledex.Core.Placement;
using Briledex.Core.Ui;
using Briledex.Players.Terrain;
using UnityEngine;
using Net = Briledex.Core.Net;

namespace Briledex.Players.Building
{
    /// <summary>
    /// Keeps a single last build for undo and at most one build waiting in the world.
    /// </summary>
    internal static class Builder
    {
        // The same waits the old plugin used: a big build never lands in one
        // frame, and a pause between batches keeps it together under load.
        private const int AtOnce = 300;
        private const int PerBatch = 10;
        private const float BatchPause = 0.4f;
        private const float MostSeconds = 20f;
        private const float UndoConfirm = 5f;

        // A build waiting for resources keeps checking itself: once a second,
        private const float WaitNear = 64f;        // within this distance of where it waits,
        private const float WaitRetry = 10f;       // and after a try that failed, only this much later.

        private static Record _last;
        private static Waiting _waiting;
        private static List<KeyValuePair<string, int>> _missing;   // what the last refused try lacked
        private static string _missingWhere;

        // The proper build in the player's hand, kept with what the corner
        // shows about it.
        private static InHand _hand;

        private const int MostLines = 8;

        /// <summary>
        /// Running stays true while the build coroutine has not finished, including the finally
        /// block.
        /// </summary>
        internal static bool Running => _last != null && _last.Running;

        // A blueprint in the hand: its parts, and what it lacks, counted at
        // most once a second.
        private sealed class InHand
        {
            internal Projection Held;
            internal IList<Part> Parts;
            internal string Label;
            internal float CountAt;
            internal List<KeyValuePair<string, int>> Missing;
            internal string Where;
            internal float Rise;          // how far it was raised to stand its ground floor on the ground
            internal bool ForRunes;       // charged to runes only: no resources get picked
        }

        private enum Outcome
        {
            Going,     // resources to take; the build itself starts next
            Stopped,   // the ground work did not start: nothing is built
            Refused,   // refused: nothing is built
            Short,     // not enough resources -> wait in the world
            Asked,     // a question is pending: the resources are not taken yet
        }

        internal static string HeightSaid()
        {
            // The rise is shown only while this very projection is in the hand.
            float rise = _hand != null && ReferenceEquals(Projection.Current, _hand.Held) ? _hand.Rise : 0f;
            return (rise > 0f
                       ? "\nподнята на " + rise.ToString("0.#") + " м: нижний этаж — на земле"
                       : "")
                   + "\nQ и E — повернуть, Shift+E — выше, Shift+Q — ниже";
        }

        internal static List<GameObject> Hold(IList<Part> parts, string label, float turn = 0f,
                                              float lift = 0f, Action<Projection> setup = null,
                                              bool proper = false, string served = null,
                                              IPrepare prepare = null, bool onItsGround = false,
                                              bool forRunes = false)
        {
            // A blueprint saved with air under its ground floor is raised so
            // that floor stands on the ground.
            float rise = 0f;
            // The blueprint is raised only for a proper one without its own preparation, and not
            // when it comes back into the hand after a build.
            if (proper && prepare == null && !onItsGround)
            {
                rise = Blueprint.GroundRise(parts);
                if (rise > 0f) parts = Blueprint.Raised(parts, rise);
            }

            Projection held = Projection.Start(label, BuildSettings.Reach());
            held.Reach = BuildSettings.Reach;        // follows the setting while in hand
            held.Turn = turn;
            held.Lift = lift;
            _hand = new InHand { Held = held, Parts = parts, Label = label, Rise = rise, ForRunes = forRunes };

            var ghosts = new List<GameObject>(parts.Count);
            int missing = 0;
            foreach (Part part in parts)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(part.Prefab);
                // A null keeps ghosts in step with parts by index. Build and Refusal both rely on
                // that.
                if (prefab == null) { ghosts.Add(null); missing++; continue; }
                GameObject ghost = Ghosts.Make(prefab, held.Root);
                ghost.transform.localPosition = new Vector3(part.X, part.Y, part.Z);
                ghost.transform.localRotation = new Quaternion(part.Qx, part.Qy, part.Qz, part.Qw);
                if (part.Skip) ghost.SetActive(false);     // counted and built by nobody
                ghosts.Add(ghost);
            }

            if (missing > 0)
                Plugin.Log.LogWarning("«" + label + "»: " + missing + " pieces have no prefab in this game and will not be built.");
            Plugin.Log.LogInfo("In hand: «" + label + "», " + (parts.Count - missing) + " pieces" +
                               (rise > 0f ? ", raised " + rise.ToString("0.##", CultureInfo.InvariantCulture) + " m to stand its ground floor on the ground" : "") + ".");

            // A proper blueprint without a preparation of its own levels to
            // its neighbours, snaps, and shows the pad it would make.
            if (proper && prepare == null)
            {
                // The projection is set to the level of its neighbours,
                // measured from the blueprint's own floor.
                float ownFloor = NeighbourLevel.OwnFloor(parts);

                // Ownfloor is measured once, from the parts as they now stand, after any raise.
                held.Adjust = h => NeighbourLevel.Level(h, ownFloor);
                Snapping.Attach(held, ghosts);

                // The pad the ground would be levelled to, drawn under the
                // projection while levelling is on.
                PadMarks marks = null;
                held.Redraw = hand =>
                {
                    // Levelling can be turned on and off while the blueprint is in the hand, so
                    // the pad is hidden or drawn on every redraw.
                    if (!Groundwork.On) { marks?.Hide(); return; }
                    marks ??= Briledex.Players.Terrain.PadMarks.On(hand.Root);
                    if (marks == null) return;
                    Groundwork.Pad(parts, hand, out Vector3 at, out float radius, out bool square,
                                   out float yaw);
                    marks.Draw(at, at.y, radius, Briledex.Core.Terrain.Pad.BlendFor(radius), square, yaw);
                };
            }

            held.Place = (h, keep) =>
            {
                // Only one build goes up at a time.
                if (Running)
                {
                    Notice.Say("Подожди: ещё строится «" + _last.Label + "»");
                    return;
                }
                // Two asks running at once would be two questions: the server
                // answers one at a time.
                if (BuildPermit.Waiting || Charges.Waiting)
                {
                    Notice.Say("Жду, что скажет сервер");
                    return;
                }
                if (Player.m_localPlayer == null) return;

                // A preparation does its own ground work, so the pad shape is off.
                var shape = prepare != null ? Groundwork.Shape.None : Groundwork.Chosen;
                bool clear = proper && prepare == null && BuildSettings.Clears;
                Outcome outcome = TryPut(parts, h, ghosts, keep, setup, proper, label, shape, clear,
                                         served, null, prepare, forRunes, out string words);
                if (outcome == Outcome.Refused) { Notice.Say(words); return; }
                if (outcome == Outcome.Short) { Wait(parts, h, ghosts, keep, setup, proper, label, shape, clear, served, prepare, words); return; }
                // Going / Asked: the question or the ground work was started.
            };

            setup?.Invoke(held);
            return ghosts;
        }

        // ---- paying -------------------------------------------------------

        // Whether this build is charged, and from which level of the rules: a
        // player's is by «Постройки за игрока», an admin's by the admin
        // switch.
        private static bool Pays(Waiting waiting, Player player) =>
            waiting != null && waiting.AsPlayer
                ? Net.Rules.PlayersPay
                : Net.Rules.PaysForBuilds && !player.NoCostCheat();

        private static bool AsPlayer(Waiting waiting) =>
            waiting != null && waiting.AsPlayer || !Access.IsAdmin;

        // Tries everything at once: the ASK for the runes, the check on the
        // inventory, and the picking of THIS build's pieces. The outcome says
        // what happens next.
        private static Outcome TryPut(IList<Part> parts, Projection held, List<GameObject> ghosts, bool keep,
                                      Action<Projection> setup, bool proper, string label,
                                      Groundwork.Shape shape, bool clear, string served,
                                      Waiting waiting, IPrepare prepare,
                                      bool forRunes, out string why)
        {
            why = null;
            Player player = Player.m_localPlayer;

            // A preparation may refuse the spot before anything is asked.
            why = prepare?.Refusal(held);
            if (why != null) return Outcome.Refused;

            Bill bill = null;
            Stock stock = null;
            if (AsPlayer(waiting))
            {
                why = Refusal(parts, ghosts);
                if (why != null) return Outcome.Refused;
            }

            // Runes are offered only to a fresh placement. A waiting build always pays with
            // resources, even when it was put down for runes.
            bool runes = waiting == null && forRunes && Pays(waiting, player);
            if (runes)
            {
                // A build the server puts no price on cannot go for runes.
                if (ChargeOf(parts, proper, false, label, served, runes: true).Cost <= 0)
                {
                    why = RunesClosed(label);
                    return Outcome.Refused;
                }
            }
            else if (Pays(waiting, player))
            {
                // One bill for this exact build, in the prefabs the world has.
                bill = BillOf(parts);
                stock = Stock.Of(player);
                var missing = bill.Missing(stock);
                if (missing.Count > 0)
                {
                    why = "Не хватает: " + Bill.Line(missing) + stock.Counted();
                    Lacks(waiting, missing, stock.Where());
                    return Outcome.Short;
                }
            }

            Lacks(waiting, null, null);
            // The levelling price is counted only now, after the resource check. A preparation
            // decides for itself whether it levels.
            Charge charge = ChargeOf(parts, proper, prepare != null ? prepare.Levels : Levels(proper, shape), label, served, runes);
            // An admin build that does not pay as a player skips the server charge and goes
            // straight on, with the resources it was billed.
            if (runes || AsPlayer(waiting))
            {
                if (charge.Cost > 0)
                {
                    // While the server is being asked, WaitFor skips this build, so it cannot send
                    // a second ask.
                    if (waiting != null) waiting.Paying = true;   // the retry timer stands down
                    Charges.Pay(charge, receipt => Paid(parts, held, ghosts, keep, setup, proper, label,
                                                        shape, clear, served, waiting, prepare, runes, receipt),
                                answered => Unpaid(waiting, label, answered),
                                true);
                    // The ground work and the build start from Paid, once the answer comes.
                    // Nothing is taken from the inventory yet.
                    return Outcome.Asked;
                }
                // Nothing to charge: it goes straight on.
            }

            return Go(parts, held, ghosts, keep, bill, stock, setup, proper, label, shape, clear,
                      served, waiting, prepare, runes, 0);
        }

        // The answer came: the build starts, from where the runes were paid.
        private static void Paid(IList<Part> parts, Projection held, List<GameObject> ghosts, bool keep,
                                 Action<Projection> setup, bool proper, string label, Groundwork.Shape shape,
                                 bool clear, string served, Waiting waiting, IPrepare prepare, bool runes,
                                 int receipt)
        {
            if (waiting != null) waiting.Paying = false;
            Player player = Player.m_localPlayer;
            // The build counts as gone when a waiting one was dropped or replaced, or when the
            // hand no longer holds the projection that asked. The runes just paid are then handed
            // back, because nothing will be built.
            bool gone = waiting != null ? _waiting != waiting || waiting.Held.Root == null
                                        : !ReferenceEquals(Projection.Current, held);
            // While another build is running, this one cannot start, so the receipt is refunded as
            // well.
            if (gone || player == null || Running)
            {
                Charges.Refund(receipt, label);
                return;
            }

            Bill bill = null;
            Stock stock = null;
            // A rune payment takes no resources. Only a resource-paid build rechecks the inventory
            // here.
            if (!runes && Pays(waiting, player))
            {
                // The inventory may have changed while the server was being
                // asked: it is looked at again.
                bill = BillOf(parts);
                stock = Stock.Of(player);
                var missing = bill.Missing(stock);
                if (missing.Count > 0)
                {
                    Charges.Refund(receipt, label);
                    Lacks(waiting, missing, stock.Where());
                    // A build that was already waiting keeps waiting and retries on its own timer.
                    // Only a fresh placement is turned into a waiting one.
                    if (waiting == null)
                        Wait(parts, held, ghosts, keep, setup, proper, label, shape, clear, served, prepare,
                             "Не хватает: " + Bill.Line(missing) + stock.Counted());
                    return;
                }
            }

            Go(parts, held, ghosts, keep, bill, stock, setup, proper, label, shape, clear, served,
               waiting, prepare, runes, receipt);
        }

        private static void Lacks(Waiting waiting, List<KeyValuePair<string, int>> missing, string where)
        {
            if (waiting != null) { waiting.Missing = missing; waiting.Where = where; }
            else { _missing = missing; _missingWhere = where; }
        }

        // The answer came back without the runes: nothing is paid and nothing
        // is built — a waiting build stays in the world, trying again later.
        private static void Unpaid(Waiting waiting, string label, bool answered)
        {
            if (waiting == null) return;
            waiting.Paying = false;
            if (_waiting != waiting) return;
            if (answered)
                Forget(waiting, "«" + label + "» не встанет: не хватает рун\nпроекция убрана");
            else
                waiting.RetryAt = Time.time + WaitRetry;       // nobody answered: ask again later
        }

        // Resources are paid and the asks were answered: the ground work is
        // written down and the build starts.
        private static Outcome Go(IList<Part> parts, Projection held, List<GameObject> ghosts, bool keep,
                                  Bill bill, Stock stock, Action<Projection> setup, bool proper, string label,
                                  Groundwork.Shape shape, bool clear, string served, Waiting waiting,
                                  IPrepare prepare, bool runes, int receipt)
        {
            // A player's free proper build asks for the server's permit first.
            if (waiting == null && proper && bill == null && !runes && !Access.IsAdmin && BuildPermit.Needed)
            {
                BuildPermit.Ask(
                    () =>
                    {
                        // The permit's answer can come after the hand let go of the projection. In
                        // that case, or when the ground work does not start, the runes go back.
                        if (!ReferenceEquals(Projection.Current, held) ||
                            !PutUp(parts, held, ghosts, keep, null, null, setup, proper, label, shape,
                                   clear, served, prepare, receipt, false))
                        {
                            Charges.Refund(receipt, label);
                        }
                    },
                    () => Charges.Refund(receipt, label));
                return Outcome.Going;
            }

            if (PutUp(parts, held, ghosts, keep, bill, stock, setup, proper, label, shape, clear, served, prepare, receipt, runes))
            {
                // Only the build that is still the current wait clears the wait. Going on for any
                // other build leaves _waiting alone.
                if (waiting != null && _waiting == waiting)
                {
                    _waiting = null;
                    Plugin.Log.LogInfo("«" + waiting.Label + "» has its resources now and goes up.");
                }
                return Outcome.Going;
            }

            // Levelling refused to start: the runes are refunded, and a waiting build tries again
            // after WaitRetry.
            Charges.Refund(receipt, label);      // the ground work did not start either
            if (waiting != null) waiting.RetryAt = Time.time + WaitRetry;
            return Outcome.Stopped;
        }

        // Whether the ground is levelled under a proper build: a pad is
        // chosen and levelling is allowed.
        private static bool Levels(bool proper, Groundwork.Shape shape)
            => proper && shape != Groundwork.Shape.None && Briledex.Players.Terrain.Levelling.Allowed;

        // What a build is charged, counted by the parts that stand and have
        // a prefab in this game.
        private static Charge ChargeOf(IList<Part> parts, bool proper, bool levelled,
                                       string label, string served, bool runes)
        {
            int pieces = 0;
            foreach (Part part in parts)
                if (!part.Skip && ZNetScene.instance.GetPrefab(part.Prefab) != null) pieces++;
            // -1 means the server list has no own price for this build.
            int own = served != null ? Net.ServerBuildList.Find(served)?.Price ?? -1 : -1;
            return ChargeOf(pieces, proper, levelled, label, served, own, runes);
        }

        // For runes, a plain piece costs a chest price each, a proper build
        // the server's own price or one build and one per hundred pieces;
        // the levelling comes on top.
        private static Charge ChargeOf(int pieces, bool proper, bool levelled,
                                       string label, string served, int own, bool runes)
        {
            var charge = new Charge(label);
            if (!proper)
                return runes ? charge.Add(Net.Limits.PriceChest, pieces) : charge;
            if (runes && served != null)
                charge.AddServerBuild(served, pieces, own);
            else if (runes)
                charge.Add(Net.Limits.PriceBuild, 1).Add(Net.Limits.PriceBuild100, (pieces + 99) / 100);
            return levelled ? charge.Add(Net.Limits.PriceLevel, 1) : charge;
        }

        // The bill as the server names it, for dialogues the game draws
        // itself; "" when there is no bill.
        internal static string PriceSays(int pieces, string served = null, int own = -1)
        {
            if (Access.IsAdmin || !Net.Rules.PlayersPay) return "";
            int build = ChargeOf(pieces, true, false, "", served, own, runes: true).Cost;
            int level = Levels(true, Groundwork.Chosen) ? Net.Limits.PriceLevel.Value : 0;
            return "«Поставить» — за ресурсы" + (level > 0 ? " и " + Words.Runes(level) + " за выравнивание" : "") +
                   (build > 0
                       ? "; «За руны» — " + Words.Runes(build + level)
                       : "; за руны не поставить: цены на сервере нет");
        }

        // What the corner says about a proper build laid in the hand: its
        // charge, so placing one carries no surprises ("" = free).
        internal static string HandSays(int pieces, bool forRunes, string served = null, int own = -1)
        {
            // An admin sees a price only while «Ресурсы админа» is on; a player sees one only
            // while players pay.
            if (Access.IsAdmin ? !Access.AdminPays : !Net.Rules.PlayersPay) return "";
            int level = Levels(true, Groundwork.Chosen) ? Net.Limits.PriceLevel.Value : 0;
            if (!forRunes)
                return "за ресурсы" +
                       (level > 0 ? " и " + Words.Runes(level) + " за выравнивание" : "") +
                       ": не хватит — проекция встанет и подождёт";
            int build = ChargeOf(pieces, true, false, "", served, own, runes: true).Cost;
            if (build <= 0) return "за руны не поставить: цены на сервере нет";
            return "за руны — " + Words.Runes(build + level) + ": встанет сразу, ресурсов не возьмёт";
        }

        // The same refusal TryPut gives, without asking the server: the
        // dialogue turns the button off through it.
        internal static string RunesRefusal(IList<Part> parts, bool proper, string label,
                                            string served = null)
        {
            Player player = Player.m_localPlayer;
            // This leaves out the check for players that TryPut makes through Pays. It follows
            // only the admin switch and the cheat.
            if (player == null || !Net.Rules.PaysForBuilds || player.NoCostCheat()
                || ZNetScene.instance == null) return null;
            return ChargeOf(parts, proper, false, label, served, runes: true).Cost <= 0
                ? RunesClosed(label)
                : null;
        }

        private static string RunesClosed(string label) =>
            "За руны «" + label + "» не поставить: цены на сервере нет\n" +
            "только за ресурсы";

        // The resources are not there yet: the build keeps STANDING in the
        // world, telling what it lacks, and takes the resources out of the
        // inventory itself the moment they are there.
        private static void Wait(IList<Part> parts, Projection held, List<GameObject> ghosts, bool keep,
                                 Action<Projection> setup, bool proper, string label, Groundwork.Shape shape,
                                 bool clear, string served, IPrepare prepare, string why)
        {
            // Only one build waits at a time. A second short one is not placed, and the player is
            // told how to drop the first.
            if (_waiting != null)
            {
                Notice.Say(why + "\nуже ждёт ресурсы «" + _waiting.Label + "» — убрать её: «Отменить постройку»");
                return;
            }

            // The projection is let go from the hand and stays in the world as the waiting build.
            // A new hand projection is made below when the hand should keep its blueprint.
            held.Release();
            var waiting = new Waiting
            {
                Parts = parts, Held = held, Ghosts = ghosts, Setup = setup, Proper = proper,
                Label = label, Shape = shape, Clear = clear, Served = served, Prepare = prepare,
                Missing = _missing, Where = _missingWhere,
                // Who put it decides how it is paid for later.
                AsPlayer = !Access.IsAdmin,
            };
            _waiting = waiting;
            Plugin.Instance.StartCoroutine(WaitFor(waiting));

            Plugin.Log.LogInfo("«" + label + "» waits for its resources at " +
                               held.Root.position.ToString("F1") + ": " + why.Replace("\n", "; ") +
                               (AdminPays ? "; an admin who pays, by «Ресурсы админа»" : "") + ".");
            Notice.Say(why + "\nпроекция ждёт: хватит — построится сама" +
                       "\nчего не хватает — в углу экрана; убрать её — «Отменить постройку»" +
                       (AdminPays ? "\nты платишь сам: " + Access.AdminPaysWhy : ""));

            // The hand still holds a blueprint: it keeps waiting beside it.
            if (keep && Player.m_localPlayer != null)
                Hold(parts, label, held.Turn, held.Lift, setup, proper, served, prepare, onItsGround: true);
        }

        private static IEnumerator WaitFor(Waiting waiting)
        {
            var second = new WaitForSeconds(1f);
            while (_waiting == waiting)
            {
                yield return second;
                if (_waiting != waiting) yield break;
                // The projection was destroyed from outside, so the wait simply ends.
                if (waiting.Held.Root == null) { _waiting = null; yield break; }
                Player player = Player.m_localPlayer;
                // Every check that could start a second ask or build at once skips this tick, and
                // the wait stays.
                if (player == null || Running || BuildPermit.Waiting || Charges.Waiting
                    || waiting.Paying || Time.time < waiting.RetryAt) continue;

                bool free = !Pays(waiting, player);
                // Squared distances avoid a square root. Beyond 64 m only the bag is counted,
                // never the nearby chests.
                waiting.Far = (player.transform.position - waiting.Held.Root.position).sqrMagnitude
                              > WaitNear * WaitNear;

                if (waiting.Far)
                {
                    Lacks(waiting, free ? null : BillOf(waiting.Parts).Missing(Stock.BagOf(player)), "");
                    // The player is told only once per stretch of being far, and again only after
                    // coming close and leaving.
                    if (!waiting.ToldNear && (waiting.Missing == null || waiting.Missing.Count == 0))
                    {
                        waiting.ToldNear = true;
                        Notice.Say("На «" + waiting.Label + "» ресурсов хватает\nподойди к ней ближе " +
                                   (int)WaitNear + " м — построится сама");
                    }
                    continue;
                }
                waiting.ToldNear = false;

                // Near enough: the same try a placing makes. A free player
                // build would need a permit now: it is given up on.
                if (free && waiting.Proper && AsPlayer(waiting) && BuildPermit.Needed)
                {
                    Forget(waiting, "Постройки теперь даром, а между ними пауза:\n«" + waiting.Label +
                                    "» больше не ждёт — поставь её заново");
                    yield break;
                }
                // keep is false: a build that goes up from waiting never puts a new blueprint in
                // the hand.
                Outcome outcome = TryPut(waiting.Parts, waiting.Held, waiting.Ghosts, false, waiting.Setup,
                                         waiting.Proper, waiting.Label, waiting.Shape, waiting.Clear,
                                         waiting.Served, waiting, waiting.Prepare, false,
                                         out string words);
                if (outcome == Outcome.Refused)
                {
                    Forget(waiting, "«" + waiting.Label + "» не встанет: " + Lower(words) + "\nпроекция убрана");
                    yield break;
                }
                // Short / Asked / Going: keep waiting (Going clears the wait itself).
            }
        }

        private static void Forget(Waiting waiting, string why)
        {
            // The projection is dropped even when this build is no longer the current wait.
            if (_waiting == waiting) _waiting = null;
            waiting.Held.Drop();
            Plugin.Log.LogInfo("«" + waiting.Label + "» no longer waits for its resources: " + why.Replace("\n", " ") + ".");
            Notice.Say(why);
        }

        private static string Lower(string words) =>
            string.IsNullOrEmpty(words) ? words : char.ToLowerInvariant(words[0]) + words.Substring(1);

        // An admin who pays for builds with resources («Ресурсы админа»).
        private static bool AdminPays => Access.IsAdmin && Access.AdminPays;

        // What the corner shows: a waiting build, or what the one in hand
        // lacks, at most eight lines with the rest counted — null when there
        // is nothing to say.
        internal static string CornerSays() => Says(true);

        // What is waiting, as one whole sentence (the settings page shows it).
        internal static string Now() => Says(false) ?? "";

        private static string Says(bool corner)
        {
            Waiting waiting = _waiting;
            if (waiting != null && waiting.Held.Root != null) return WaitingSays(waiting, corner);

            InHand hand = _hand;
            Player player = Player.m_localPlayer;
            // Nothing is said unless the hand still holds the very projection this InHand was made
            // for.
            if (hand == null || player == null || !ReferenceEquals(Projection.Current, hand.Held) ||
                hand.Held.Root == null) return null;

            // The hand's own bill, counted once a second (one inventory pass).
            if (Time.time >= hand.CountAt)
            {
                hand.CountAt = Time.time + 1f;
                hand.Missing = null;
                // A build for runes, a free one or a cheat build lacks nothing, so Missing stays
                // null.
                if (Net.Rules.PaysForBuilds && !player.NoCostCheat() && !hand.ForRunes && ZNetScene.instance != null)
                {
                    Stock stock = Stock.Of(player);
                    hand.Missing = BillOf(hand.Parts).Missing(stock);
                    hand.Where = stock.Where();
                }
            }
            if (hand.Missing == null || hand.Missing.Count == 0) return null;

            string head = "«" + hand.Label + "» — не хватает:";
            var said = new StringBuilder(corner ? Corner.Head(head) : head);
            Lines(said, hand.Missing, corner);
            if (!string.IsNullOrEmpty(hand.Where)) said.Append('\n').Append(hand.Where);
            if (AdminPays) said.Append("\nты платишь сам: ").Append(Access.AdminPaysWhy);
            if (!corner) said.Append("\nПоставишь — проекция останется ждать и построится сама, когда хватит");
            return said.ToString();
        }

        private static string WaitingSays(Waiting waiting, bool corner)
        {
            var said = new StringBuilder(corner ? Corner.Head("Ждёт ресурсы: «" + waiting.Label + "»")
                                                : "Ждёт ресурсы: «" + waiting.Label + "»");
            if (waiting.Missing != null && waiting.Missing.Count > 0)
            {
                Lines(said, waiting.Missing, corner);
                if (waiting.Far)
                    said.Append("\nэто в сумке: ты дальше ").Append((int)WaitNear).Append(" м от неё, а встаёт она, когда ты рядом");
                else if (!string.IsNullOrEmpty(waiting.Where)) said.Append('\n').Append(waiting.Where);
            }
            else if (waiting.Far)
                said.Append("\nресурсов хватает — подойди к ней ближе ").Append((int)WaitNear).Append(" м, и встанет сама");
            else if (waiting.Paying)
                said.Append("\nплатятся руны");
            else if (Time.time < waiting.RetryAt)
                said.Append("\nпока не встала — пробую снова каждые ").Append((int)WaitRetry).Append(" с");

            // Whose rules it is paid by.
            if (waiting.AsPlayer && Access.IsAdmin)
                said.Append("\nпоставлена игроком — и с админкой платится, как у игрока");
            else if (AdminPays)
                said.Append("\nты платишь сам: ").Append(Access.AdminPaysWhy);

            said.Append(corner
                            ? "\n«Отменить постройку» — убрать её"
                            : "\nВстанет сама, когда ресурсов хватит, а ты будешь ближе " + (int)WaitNear +
                              " м. Убрать её — «Отменить постройку»");
            return said.ToString();
        }

        private static void Lines(StringBuilder said, List<KeyValuePair<string, int>> missing, bool corner)
        {
            for (int i = 0; i < missing.Count; i++)
            {
                // In the corner, MostLines items are shown and the rest only counted. Example: 11
                // missing items give 8 lines and "…и ещё 3".
                if (corner && i == MostLines)
                {
                    said.Append("\n…и ещё ").Append(missing.Count - i).Append(" — всё в «Постройках»");
                    break;
                }
                said.Append('\n').Append(Corner.Plain(missing[i].Key)).Append(" — ").Append(missing[i].Value);
            }
        }

        // One build put up: the ground levelled under it when it asks for
        // that, the resources taken, and the pieces placed over the next
        // frames. False when nothing is placed (the levelling did not start).
        private static bool PutUp(IList<Part> parts, Projection held, List<GameObject> ghosts, bool keep,
                                  Bill bill, Stock stock, Action<Projection> setup, bool proper, string label,
                                  Groundwork.Shape shape, bool clear, string served, IPrepare prepare,
                                  int receipt, bool forRunes)
        {
            if (Player.m_localPlayer == null) return false;

            GroundUndo.Step work = null;
            bool levelled = prepare == null && Levels(proper, shape);
            // Levelling comes before the resources are taken. If it does not start, false is
            // returned, and nothing has been taken yet.
            if (levelled)
            {
                Groundwork.Pad(parts, held, shape, out Vector3 at, out float radius, out bool square, out float yaw);
                if (!Levelling.Level(at, radius, square, yaw, "выравнивание под «" + label + "»", true, out work)) return false;
            }

            Receipt charged = null;
            if (bill != null)
            {
                charged = bill.Take(stock);
                Plugin.Log.LogInfo("«" + label + "» paid: " + bill.Describe() +
                                   (charged.FromChests ? "; out of " + charged.Describe() : ", all from the bag") + ".");
            }

            // A waiting build's projection was already let go; only the hand's own one is let go
            // here.
            if (ReferenceEquals(Projection.Current, held)) held.Release();
            Plugin.Instance.StartCoroutine(Build(parts, held, ghosts, keep, bill, charged, setup, proper,
                                                 levelled, clear, work, served, prepare, receipt, forRunes));
            return true;
        }

        private static Bill BillOf(IList<Part> parts)
        {
            var bill = new Bill();
            foreach (Part part in parts)
                if (!part.Skip && ZNetScene.instance.GetPrefab(part.Prefab) != null) bill.Add(part.Prefab, 1);
            return bill;
        }

        // Where each standing piece lands, for the clear under the build.
        private static List<Briledex.Core.Terrain.Clearing.Place> Places(IList<Part> parts, Vector3 origin, Quaternion turn)
        {
            var places = new List<Briledex.Core.Terrain.Clearing.Place>(parts.Count);
            foreach (Part part in parts)
            {
                if (part.Skip) continue;
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(part.Prefab) : null;
                if (prefab == null) continue;
                places.Add(Briledex.Core.Terrain.Clearing.PlaceOf(prefab, origin + turn * new Vector3(part.X, part.Y, part.Z),
                                          turn * new Quaternion(part.Qx, part.Qy, part.Qz, part.Qw)));
            }
            return places;
        }

        private static string Refusal(IList<Part> parts, List<GameObject> ghosts)
        {
            for (int i = 0; i < ghosts.Count; i++)
            {
                GameObject ghost = ghosts[i];
                // Skipped parts and parts without a prefab are not checked. The first part that
                // breaks a rule refuses the whole build.
                if (ghost == null || i < parts.Count && parts[i].Skip) continue;
                Vector3 spot = ghost.transform.position;
                // The game's own rules: no building in a no-build location,
                // and none inside someone else's ward.
                if (Location.IsInsideNoBuildLocation(spot)) return "Здесь игра не даёт строить";
                // The arguments ask the game for the ward check on this spot with a zero radius.
                if (!PrivateArea.CheckAccess(spot, 0f, true, false)) return "Постройка задевает чужой оберег";
            }
            return null;
        }

        // The build itself: the preparation and the clear first, then the
        // pieces in batches, and then what did not go up handed back.
        private static IEnumerator Build(IList<Part> parts, Projection held, List<GameObject> ghosts, bool keep,
                                         Bill paid, Receipt receipt, Action<Projection> setup, bool proper,
                                         bool levelled, bool clear, GroundUndo.Step ground, string served,
                                         IPrepare prepare, int runes, bool forRunes)
        {
            var record = new Record { Label = held.Label, Running = true, Paid = paid, Receipt = receipt, Ground = ground };
            Record before = _last;
            _last = record;
            // A new build disarms a pending second press of undo, so the earlier build is never
            // taken down by mistake.
            _undoArmedUntil = -1f;
            Transform root = held.Root;
            Vector3 origin = root.position;
            Quaternion turn = root.rotation;
            Player player = Player.m_localPlayer;
            long creator = player != null ? player.GetPlayerID() : 0;
            var platform = Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID;
            string owner = Game.instance.GetPlayerProfile().GetName();
            // Builds of up to AtOnce parts go in one batch; larger ones are split so the pauses
            // add up to about MostSeconds. Example: 1000 parts give ceil(1000 * 0.4 / 20) = 20 per
            // batch, 50 batches and 49 pauses of 0.4 s, about 19.6 s; 350 parts give ceil(7) = 7,
            // raised to PerBatch = 10.
            int batch = parts.Count <= AtOnce ? parts.Count : Mathf.Max(PerBatch, Mathf.CeilToInt(parts.Count * BatchPause / MostSeconds));
            int inBatch = 0;
            int unknown = 0;
            var built = new Bill();                    // what went up: the rest is given back
            bool unbuiltToChests = false, unbuiltToFeet = false;
            int cleared = 0;                           // things the round cleared out under it
            int marked = 0;                            // chests given their marks

            try
            {
                // A preparation runs first; its ground work is what an undo
                // takes back.
                if (prepare != null)
                {
                    GroundUndo.Step made = null;
                    // The preparation reports its ground step through the callback. No step means
                    // nothing was levelled.
                    yield return prepare.Run(held, parts, step => made = step);
                    record.Ground = made;
                    levelled = made != null;
                }

                // Clean first, under the build: what stands where the pieces
                // will go is cleared before anything is placed.
                if (clear)
                {
                    cleared = Briledex.Core.Terrain.Clearing.Under(Places(parts, origin, turn), BuildSettings.ClearsAll, Access.IsAdmin);
                    // One frame for the cleared things to go before the
                    // pieces are placed.
                    if (cleared > 0) yield return null;
                }

                for (int i = 0; i < parts.Count; i++)
                {
                    // A cancel stops the placing at the next part. What stands is taken down after
                    // the finally block.
                    if (record.Cancelled) break;
                    Part part = parts[i];
                    if (part.Skip)
                    {
                        if (i < ghosts.Count && ghosts[i] != null) UnityEngine.Object.Destroy(ghosts[i]);
                        continue;     // counted and built by nobody
                    }
                    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(part.Prefab) : null;
                    if (prefab == null) { unknown++; continue; }

                    Vector3 pos = origin + turn * new Vector3(part.X, part.Y, part.Z);
                    Quaternion rot = turn * new Quaternion(part.Qx, part.Qy, part.Qz, part.Qw);
                    GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
                    go.GetComponent<Piece>()?.SetCreator(creator, platform);
                    // A ward is set up in the player's name.
                    go.GetComponent<PrivateArea>()?.Setup(owner);

                    var view = go.GetComponent<ZNetView>();
                    // Only pieces with a valid network view are recorded. Anything else is neither
                    // undoable nor counted as built, so it is refunded.
                    if (view != null && view.IsValid())
                    {
                        record.Pieces.Add(view.GetZDO().m_uid);
                        record.Prefabs.Add(part.Prefab);
                        built.Add(part.Prefab, 1);
                    }
                    // The part's own chest marks go onto the chest the moment
                    // it stands.
                    if (!string.IsNullOrEmpty(part.Marks))
                    {
                        var chest = go.GetComponentInChildren<Container>();
                        if (chest != null && Sorting.ChestMarks.Put(Stock.ViewOf(chest), part.Marks)) marked++;
                    }
                    if (i < ghosts.Count && ghosts[i] != null) UnityEngine.Object.Destroy(ghosts[i]);

                    // No pause after the last part, so a build that fits in one batch never waits
                    // at all.
                    if (++inBatch >= batch && i < parts.Count - 1)
                    {
                        inBatch = 0;
                        yield return new WaitForSeconds(BatchPause);
                    }
                }
            }
            finally
            {
                record.Running = false;
                // Whatever ghosts are left standing go too — and the unbuilt
                // rest is given back.
                if (root != null) UnityEngine.Object.Destroy(root.gameObject);

                // Paid minus what went up is handed back. This runs even when the coroutine is
                // stopped midway.
                Bill spare = paid?.Less(built);
                if (spare != null && !spare.IsEmpty && Player.m_localPlayer != null)
                {
                    spare.Refund(Player.m_localPlayer, record.Receipt, out unbuiltToChests, out unbuiltToFeet);
                    Plugin.Log.LogInfo("«" + record.Label + "»: handed back for what did not go up: " + spare.Describe() + Where(unbuiltToChests, unbuiltToFeet) + ".");
                }
            }

            if (record.Cancelled)
            {
                // A cancelled build is taken down again, its resources back
                // with it.
                int taken = TakeDown(record, out _, out bool takenToChests, out bool takenToFeet);
                // The cancelled build is not kept: the one before it becomes the undo target
                // again.
                _last = before;
                Plugin.Log.LogInfo("«" + record.Label + "» stopped and taken down: " + taken + " pieces.");
                Notice.Say("Постройка остановлена и убрана" + Handed(unbuiltToChests || takenToChests, unbuiltToFeet || takenToFeet) + GroundBack(record));
                yield break;
            }

            // When nothing went up, the runes are refunded and the earlier build stays the undo
            // target. The resources were already returned in finally.
            if (record.Pieces.Count == 0)
            {
                // Not one piece went up: the runes are given back.
                _last = before;
                Charges.Refund(runes, record.Label);
            }
            if (unknown > 0) Plugin.Log.LogWarning("«" + record.Label + "»: " + unknown + " pieces skipped, no prefab.");
            Plugin.Log.LogInfo("Built «" + record.Label + "»: " + record.Pieces.Count + " pieces at " + origin.ToString("F1") +
                               (paid != null ? ", paid" : ", free") + (clear ? ", " + cleared + " things taken out under it" : "") +
                               (marked > 0 ? ", " + marked + " chests given their marks" : "") + ".");
            // The new chests are sorted into their compartments straight away.
            if (marked > 0) Sorting.SortPass.Recheck(true);   // straight into their compartments

            string note = prepare?.Note;
            if (keep && Player.m_localPlayer != null)
                Hold(parts, record.Label, held.Turn, held.Lift, setup, proper, served, prepare, onItsGround: true, forRunes);
            else
                Notice.Say("Построено: " + Words.Pieces(record.Pieces.Count) + (levelled ? "\nземля под ней выровнена" : "") +
                           (cleared > 0 ? "\nснесено под ней: " + cleared : "") +
                           (marked > 0 ? "\nсундуков с метками: " + marked : "") +
                           (string.IsNullOrEmpty(note) ? "" : "\n" + note) +
                           (paid != null ? "\n" + From(receipt) + ": " + Spent(paid) : ""));
        }

        private static string From(Receipt receipt)
        {
            if (receipt == null || !receipt.FromChests) return "из сумки";
            string chests = receipt.Chests + " " + Words.Plural(receipt.Chests, "сундука", "сундуков", "сундуков");
            return receipt.FromBag ? "из сумки и " + chests : "из " + chests;
        }

        private static string Handed(bool toChests, bool toFeet)
        {
            if (toChests && toFeet) return "\nресурсы — обратно в сундуки и под ноги";
            if (toChests) return "\nресурсы — обратно в сундуки";
            return toFeet ? "\nресурсы — под ногами" : "";
        }

        private static string Where(bool toChests, bool toFeet)
        {
            if (toChests && toFeet) return ", into the chests it came from and at the feet";
            if (toChests) return ", into the chests it came from";
            return toFeet ? ", at the feet" : "";
        }

        private static string GroundBack(Record record)
        {
            if (record.Ground == null) return "";
            string words = GroundUndo.TakeBack(record.Ground);
            record.Ground = null;
            return "\n" + (words ?? "Земля под ней — как была");
        }

        // One word list of what a build cost, for the confirmation.
        private static string Spent(Bill paid)
        {
            var said = new StringBuilder();
            int shown = 0;
            foreach (KeyValuePair<ItemDrop, int> item in paid.Items())
            {
                // Four items at most, then an ellipsis.
                if (shown == 4) { said.Append(", …"); break; }
                if (shown++ > 0) said.Append(", ");
                string name = item.Key.m_itemData.m_shared.m_name;
                said.Append(Localization.instance != null ? Localization.instance.Localize(name) : name)
                    .Append(' ').Append(item.Value);
            }
            return said.ToString();
        }

        // The undo: a waiting build is dropped, a running one stopped, and
        // the last finished one taken down on a second press.
        private static float _undoArmedUntil = -1f;

        internal static void Undo()
        {
            // While a build waits for resources, the command drops that one
            // instead: nothing of it is built.
            if (_waiting != null)
            {
                Forget(_waiting, "«" + _waiting.Label + "» больше не ждёт ресурсов: проекция убрана");
                return;
            }
            if (_last == null)
            {
                Notice.Say("Отменять нечего");
                return;
            }
            // The first press on a running build only asks it to stop. The Build coroutine does
            // the taking down.
            if (_last.Running) { _last.Cancelled = true; return; }

            // The first press only arms the undo for UndoConfirm seconds. A second press within
            // that time takes the build down.
            if (Time.time > _undoArmedUntil)
            {
                _undoArmedUntil = Time.time + UndoConfirm;
                Notice.Say("Убрать «" + _last.Label + "»: " + Words.Pieces(_last.Pieces.Count) + "?\nНажми ещё раз");
                return;
            }
            _undoArmedUntil = -1f;

            Record record = _last;
            int taken = TakeDown(record, out int away, out bool toChests, out bool toFeet);
            Plugin.Log.LogInfo("«" + record.Label + "» taken down: " + taken + " pieces, " + away + " not loaded here.");
            Notice.Say("Убрано: " + Words.Pieces(taken) + Handed(toChests, toFeet) + (away > 0
                           ? "\nещё " + away + " далеко — подойди и нажми снова"
                           : GroundBack(record)));
            // Pieces that are not loaded here stay in the record, so a later press near them can
            // finish. Only then is the record let go and the ground restored.
            if (away == 0) _last = null;
        }

        private static int TakeDown(Record record, out int away, out bool toChests, out bool toFeet)
        {
            away = 0;
            toChests = toFeet = false;
            int took = 0;
            // Every piece taken down of a paid build is given back — into the
            // chests it came from, or at the feet.
            Bill paid = record.Paid != null ? new Bill() : null;
            // Walking backwards keeps the indices valid while entries are removed. Pieces and
            // Prefabs stay paired by index.
            for (int i = record.Pieces.Count - 1; i >= 0; i--)
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(record.Pieces[i]) : null;
                var view = go != null ? go.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid()) { away++; continue; }  // not loaded here: taken on a later press
                // The piece is claimed first so this client may destroy it.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
                // Only the pieces taken down on this press are refunded, so a second press never
                // pays the same piece twice.
                paid?.Add(record.Prefabs[i], 1);
                record.Pieces.RemoveAt(i);
                record.Prefabs.RemoveAt(i);
                took++;
            }
            if (paid != null && !paid.IsEmpty && Player.m_localPlayer != null)
            {
                paid.Refund(Player.m_localPlayer, record.Receipt, out toChests, out toFeet);
                Plugin.Log.LogInfo("«" + record.Label + "»: handed back for what was taken down: " + paid.Describe() + Where(toChests, toFeet) + ".");
            }
            return took;
        }

        internal interface IPrepare
        {
            bool Levels { get; }                                  // whether the ground is levelled under it
            string Refusal(Projection held);                      // like TryPut's own, before anything is asked
            IEnumerator Run(Projection held, IList<Part> parts, Action<GroundUndo.Step> ground);
            string Note { get; }                                  // the confirmation's last line
        }

        // What one build did: its pieces, what was paid and where from, and
        // the ground work under it.
        private sealed class Record
        {
            internal string Label;
            internal Bill Paid;
            internal Receipt Receipt;                 // where the paid resources came from (null: a free build)
            internal readonly List<ZDOID> Pieces = new();
            internal readonly List<string> Prefabs = new();
            internal GroundUndo.Step Ground;          // the ground work, kept with the structures
            internal bool Running, Cancelled;
        }
        // A build in the world waiting for the resources it asked for: its own
        // data, kept so the moment the bill is covered (and the server agrees)
        // it goes up by the same path as the in-hand one.
        private sealed class Waiting
        {
            internal IList<Part> Parts;
            internal Projection Held;          // its own standing projection, never the player's hand
            internal List<GameObject> Ghosts;
            internal Action<Projection> Setup;
            internal bool Proper;
            internal string Label;
            internal Groundwork.Shape Shape;
            internal bool Clear;
            internal string Served;
            internal bool ToldNear;
            internal bool Paying;              // its runes are being asked: left alone
            internal float RetryAt;
            internal IPrepare Prepare;
            internal List<KeyValuePair<string, int>> Missing;  // what it last lacked
            internal string Where;
            internal bool Far;                 // outside WaitNear from it: in the bag, not nearby
            internal bool AsPlayer;
        }
    }
}
