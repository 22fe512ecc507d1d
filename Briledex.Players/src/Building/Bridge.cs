using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Briledex.Core;
using Briledex.Core.Builds;
using Briledex.Core.Placement;
using Briledex.Core.Ui;
using Briledex.Players.Terrain;
using UnityEngine;

namespace Briledex.Players.Building
{
    /// <summary>
    /// The bridge, for crossing rivers. A player picks the start and walks to the other
    /// bank: the piece rides the line from the start toward the player, the walkway level
    /// with the higher of the two ends plus the lift, and legs reach down to the ground.
    /// </summary>
    internal static class Bridge
    {
        static bool _roof = true;

        static Held _held;

        internal static Briledex.Core.Ui.MenuTabs.Entry Width, Lift, Gap;

        internal const string Digits = "0123456789", Decimals = "0123456789.,";

        // What players are told.
        const string Closed = "Мосты игрокам закрыты — так решил админ";
        const string Label = "мост";

        // The menu's defaults and limits.
        const int DefaultWidth = 2;
        const int MostWidth = 8;
        const float MostLift = 16f;
        const float DefaultGap = 4f;
        const float MostGap = 20f;

        // Reach and how often the survey is redone while the piece stands still —
        // the ground can arrive late.
        const float MostLength = 120f;
        const float LeastLength = 4f;
        const float SurveyEvery = 0.25f;

        /// <summary>One bridge being marked out: the start and where the far end is.</summary>
        sealed class Held
        {
            public Vector3 Start;
            public Projection Hand;
            public Transform Frame;                        // the whole piece, turned to the far end's bearing.
            public Quaternion Facing = Quaternion.identity;
            public Briledex.Core.Builds.BridgeLayout.Result Plan;

            // The span's length and the deck's height.
            public float Length, Deck;
            public int Width;
            public string Problem;
            public string Key;

            // The pieces to build, written out by Express in the hand's coordinates, as Builder places them.
            public readonly List<Part> Parts = new List<Part>();
            public List<GameObject> Ghosts = new List<GameObject>();

            // The sizes the ghosts were last built for — they are rebuilt only when they change.
            public readonly List<Briledex.Core.Builds.BridgeLayout.Piece> Shown =
                new List<Briledex.Core.Builds.BridgeLayout.Piece>();

            // What the last survey laid out.
            public readonly List<Briledex.Core.Builds.BridgeLayout.Piece> Laid =
                new List<Briledex.Core.Builds.BridgeLayout.Piece>();

            // The ghosts currently shown as not standing.
            public readonly HashSet<GameObject> Red = new HashSet<GameObject>();

            // The Parts are written for these sizes and this turn — so they are written again
            // only when one of them changed, not on every frame of the hold.
            public int Version, ExpressedVersion = -1;
            public Vector3 ExpressedAt;
            public Quaternion ExpressedTurn;
            public float SurveyedAt = float.MinValue;
            public string Note = "";
        }

        /// <summary>The bridge's half of <see cref="Builder.Hold"/>.</summary>
        sealed class Work : Builder.IPrepare
        {
            readonly Held _held;

            public Work(Held held) { _held = held; }

            /// <summary>
            /// The bridge never asks the builder to level ground.
            /// </summary>
            public bool Levels => false;

            public string Note => _held.Note;

            // The last survey's problem, if any.
            public string Refusal(Projection hand) => _held.Problem;

            // Nothing to prepare: the pieces are already in the Parts.
            public System.Collections.IEnumerator Run(Projection hand, IList<Part> parts,
                                                      Action<Briledex.Players.Terrain.GroundUndo.Step> ground)
            {
                // Nothing to yield: the Parts are already written by Express before the build
                // runs.
                yield break;
            }
        }

        /// <summary>May the player have a bridge at all.</summary>
        static bool Allowed =>
            Access.IsAdmin ||
            Briledex.Core.Net.Limits.BridgeLength.Value > 0;

        /// <summary>The longest bridge allowed: the server's limit for players, the full reach for admins.</summary>
        static float MostLengthNow() =>
            Access.IsAdmin ? MostLength : Mathf.Min(MostLength, Briledex.Core.Net.Limits.BridgeLength.Value);

        internal static string Now()
        {
            // The static is read once, so a Start in between cannot swap the hold halfway through
            // the check.
            Held held = _held;
            bool here = held != null && held.Hand != null &&
                        Briledex.Core.Placement.Projection.Current == held.Hand;
            // Empty unless this bridge's projection is the one currently held.
            return !here ? "" : "Мост в руках: " + State(held);
        }

        internal static string About() =>
            !Allowed
                ? "Мосты игрокам закрыты — так решил админ."
                : AboutText();

        static string AboutText()
        {
            StringBuilder about = new StringBuilder(
                "«Начать мост» — начало там, где стоишь; иди на другой берег, конец — позади тебя на отступ.\n" +
                "Настил — вровень с высшим концом и выше на подъём; опоры — до земли, лестницы — с обоих концов.\n" +
                "ЛКМ — построить, P — закрепить конец, стрелки — сдвиг, Esc — отмена. Красный мост не устоит.");

            if (!Access.IsAdmin)
                about.Append("\nДо ").Append(Metres(MostLengthNow())).Append(" м, ").Append(
                    Briledex.Core.Net.Rules.PlayersPay
                        ? "за ресурсы из сумки" +
                          (Briledex.Core.Net.Rules.PlayersChests ? " и сундуков рядом" : "")
                        : "даром");
            else if (Briledex.Core.Net.Rules.PaysForBuilds)
                about.Append("\nЗа ресурсы из сумки").Append(Briledex.Core.Net.Rules.PlayersChests ? " и сундуков рядом" : "")
                    .Append(": ").Append(Access.AdminPaysWhy);

            return about.ToString();
        }

        static string State(Held held)
        {
            // The problem is lowercased at its first letter to read on after "Мост в руках: ".
            if (held.Problem != null) return Lower(held.Problem);
            if (held.Plan == null) return "мост ещё не размечен";
            return Metres(held.Length) + " м, " + Legs(held.Plan.Piers) + ", устоит" +
                   (held.Plan.Hanging ? "; лестница не достаёт до земли" : "");
        }

        internal static string RoofCaption() => "Крыша: " + (_roof ? "вкл" : "выкл");

        internal static void ToggleRoof()
        {
            _roof = !_roof;
            Notice.Say(_roof ? "Мост крытый: балки, столбы и крыша\nнад настилом и лестницами"
                             : "Мост открытый: настил, опоры и лестницы");
            MenuTabs.Refresh();
        }

        internal static void Start() => Start(false);

        internal static void StartForRunes() => Start(true);

        static void Start(bool forRunes)
        {
            Player player = Player.m_localPlayer;
            ZNetScene scene = ZNetScene.instance;
            if (player == null || scene == null)
            {
                Notice.Say("Сначала зайди в мир");
                return;
            }

            if (!Allowed)
            {
                Notice.Say(Closed);
                return;
            }

            // The deck needs this prefab, so a game without it is refused before any hold is made.
            if (scene.GetPrefab("wood_floor") == null)
            {
                Notice.Say("В этой игре нет деревянного пола");
                Plugin.Log.LogWarning("Bridge: no prefab wood_floor in this game.");
                return;
            }

            // The start is taken where the player stands at the moment of the call and never moves
            // afterwards.
            Held held = new Held { Start = player.transform.position };
            held.Ghosts = Builder.Hold(held.Parts, Label, 0f, 0f,
                hand => Setup(hand, held), true, null, new Work(held), false, forRunes);
            _held = held;

            Notice.Say("Начало моста — здесь. Иди на другой берег\nЛКМ — построить, P — закрепить конец, Esc — отмена");
            MenuTabs.Refresh();
        }

        /// <summary>Bridging aims by the bearing from the start to the player — never by camera.</summary>
        static void Setup(Projection hand, Held held)
        {
            held.Hand = hand;
            // Parented without keeping world position, so the frame starts at the root's local
            // origin until Hang places it.
            held.Frame = new GameObject("Briledex bridge").transform;
            held.Frame.SetParent(hand.Root, false);

            hand.Aim = (Player player, out Vector3 at, out float yaw) => AimAt(held, player, out at, out yaw);
            hand.NoTurning = "Мост смотрит с начала на конец — поворачивать нечего";
            hand.Resize = (_, __) => Notice.Say("Ширина и подъём — в полях раздела «Мост»");

            // The original Place is captured before it is replaced, so Click can still finish
            // through it; calling hand.Place from inside Click would call Click again.
            System.Action<Projection, bool> place = hand.Place;

            // The click and the redraw, the click around what it did before.
            hand.Place = (Projection clicked, bool keep) => Click(clicked, held, place);
            hand.Redraw = drawn => Redraw(drawn, held);
        }

        /// <summary>The end from the start to wherever the player stands, kept off the start.</summary>
        static bool AimAt(Held held, Player player, out Vector3 at, out float yaw)
        {
            Vector3 here = player.transform.position;
            Vector3 away = new Vector3(here.x - held.Start.x, 0f, here.z - held.Start.z);
            float distance = away.magnitude;

            float gap = GapOf();
            // With the player no farther than the gap from the start (gap 4, player 3 m off), the
            // end would fall on or behind the start, so the bearing is unknown; the 0.01 keeps the
            // division below away from a near-zero distance.
            if (distance <= gap + 0.01f)
            {
                // Standing on the start: there is no bearing yet, and the piece waits where
                // the bridge is to stand until there is one.
                at = new Vector3(held.Start.x, here.y, held.Start.z);
                yaw = player.transform.eulerAngles.y;
                return true;
            }

            // On the bearing, the gap short of the player.
            away /= distance;
            // The end sits the gap short of the player along the bearing: start at x 0, player at
            // x 10, gap 4 puts the end at x 6. Height is the player's own, not the start's.
            at = new Vector3(held.Start.x + away.x * (distance - gap), here.y, held.Start.z + away.z * (distance - gap));
            // Atan2(x, z) measures yaw from +z, matching Unity's forward, so a player due +x of
            // the start gives 90°.
            yaw = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
            return true;
        }

        static void Redraw(Projection hand, Held held)
        {
            // A hold replaced by a newer Start, or one with no frame yet, is ignored.
            if (_held != held || held.Frame == null) return;

            // While a gauge asks, neither the turn nor the survey changes; only Hang and Express
            // below keep running.
            if (!Asking())
            {
                // While a gauge asks, the bridge stays as it was when the question was put.
                Face(held, hand.Root.position);

                // Surveyed four times a second, or as soon as the boxes changed.
                if (Time.time - held.SurveyedAt >= SurveyEvery || KeyNow() != held.Key)
                    Survey(held, hand.Root.position);
            }

            // Every frame: the piece is laid from its start along its turn...
            Hang(held);

            // ...and the parts follow it.
            Express(held);
        }

        /// <summary>A click builds, like every other piece — except while the gauge asks.</summary>
        static void Click(Projection hand, Held held, System.Action<Projection, bool> place)
        {
            if (_held != held || held.Frame == null) return;

            // While a build runs or a gauge asks, the click goes straight through without a new
            // survey.
            if (Builder.Running || Asking())
            {
                place(hand, false);
                return;
            }

            // Surveyed again at the very moment of the click — the far end may have rolled
            // since the last frame the throttle allowed.
            Face(held, hand.Root.position);
            Hang(held);
            Survey(held, hand.Root.position);
            Express(held);

            Briledex.Core.Builds.BridgeLayout.Result plan = held.Plan;
            // The note is left empty for a plan that does not stand.
            held.Note = plan == null || !plan.Stands ? ""
                : "мост " + Metres(held.Length) + " м, " + Legs(plan.Piers) +
                  (plan.Hanging ? "\nлестница не достала до земли: не хватило ступеней" : "");

            // What is built is logged — and so is why nothing builds when nothing can stand.
            if (held.Problem == null && plan != null)
            {
                Plugin.Log.LogInfo("Bridge at the click: " +
                                   held.Length.ToString("0.0", CultureInfo.InvariantCulture) + " m from " + held.Start.ToString("F1") +
                                   " to " + hand.Root.position.ToString("F1") + ", " +
                                   held.Width.ToString() + (held.Width == 1 ? " lane" : " lanes") + (_roof ? ", roofed" : ", open") +
                                   ", deck at " + held.Deck.ToString("0.0", CultureInfo.InvariantCulture) +
                                   ", legs at " + string.Join(",", plan.Legs) + " m, treads " + plan.NearTreads + " and " +
                                   plan.FarTreads + (plan.Hanging ? " (a flight short of the ground)" : "") +
                                   ", " + held.Parts.Count + " pieces.");
            }
            else if (plan != null && plan.UnloadedAt < 0 && !plan.Stands)
            {
                Plugin.Log.LogInfo("Bridge refused: nothing to stand on from " + plan.GapFrom + " m to " + plan.GapTo +
                                   " m of " + held.Length.ToString("0.0", CultureInfo.InvariantCulture) +
                                   " m, deck at " + held.Deck.ToString("0.0", CultureInfo.InvariantCulture) + ".");
            }

            place(hand, false);
        }

        /// <summary>While either gauge is waiting for an answer.</summary>
        static bool Asking() =>
            Charges.Waiting || BuildPermit.Waiting;

        /// <summary>The turn used for the whole piece: from the start toward the end,
        ///  kept as it was while the two stand in the same place.</summary>
        static void Face(Held held, Vector3 end)
        {
            Vector3 away = new Vector3(end.x - held.Start.x, 0f, end.z - held.Start.z);
            if (away.sqrMagnitude > 0.0001f)
                held.Facing = Quaternion.LookRotation(away.normalized, Vector3.up);
        }

        /// <summary>Lays the piece from its start, along its turn.</summary>
        static void Hang(Held held)
        {
            // Touched only when the piece is out of place.
            Transform frame = held.Frame;
            // The transform is written only when it has drifted, so a still bridge is not moved
            // every frame.
            if ((frame.position - held.Start).sqrMagnitude > 1e-8f || frame.rotation != held.Facing)
                frame.SetPositionAndRotation(held.Start, held.Facing);
        }

        /// <summary>Measures the span and lays the bridge out over the ground.</summary>
        static void Survey(Held held, Vector3 end)
        {
            held.SurveyedAt = Time.time;
            held.Key = KeyNow();

            held.Length = new Vector2(end.x - held.Start.x, end.z - held.Start.z).magnitude;
            held.Width = WidthOf();
            // The deck rides the higher end plus the lift: ends at 30 and 32 with lift 1.5 give a
            // deck at 33.5.
            held.Deck = Mathf.Max(held.Start.y, end.y) + LiftOf();
            held.Plan = null;
            held.Problem = null;
            held.Laid.Clear();

            float mostLength = MostLengthNow();
            // The access check comes first, so a bridge turned off mid-hold reports that rather
            // than a length problem.
            if (!Allowed)
                held.Problem = Closed; // turned off after the start was taken.
            else if (held.Length < LeastLength)
                held.Problem = "Отойди дальше: мост — от " + Metres(LeastLength) + " м";
            else if (held.Length > mostLength)
                held.Problem = "Далеко: " + Metres(held.Length) + " м, можно до " + Metres(mostLength) + " м";
            else
            {
                ZoneSystem zones = ZoneSystem.instance;
                Vector3 start = held.Start;
                Quaternion facing = held.Facing;

                // start and facing are copied into locals, so every ground sample of this survey
                // lies on one line even if Facing changes later. A false return marks ground with
                // no known height.
                held.Plan = BridgeLayout.Lay(
                    held.Length, held.Width, _roof, held.Deck, start.y,
                    (float across, float along, out float height) =>
                    {
                        height = 0f;
                        return zones != null &&
                               zones.GetGroundHeight(start + facing * new Vector3(across, 0f, along), out height);
                    },
                    held.Laid);

                // Unloaded ground is reported before standing, since a gap over unloaded ground
                // says nothing about whether the bridge holds.
                if (held.Plan.UnloadedAt >= 0)
                    held.Problem = "Земля не прогружена на " + held.Plan.UnloadedAt + " м — пройди вдоль будущего моста";
                else if (!held.Plan.Stands)
                    held.Problem = "Не устоит: с " + held.Plan.GapFrom + " по " + held.Plan.GapTo +
                                   " м не на что опереться";
            }

            Sync(held);
        }

        /// <summary>Brings the ghosts in line with the plan — keeping every one that can be kept.</summary>
        static void Sync(Held held)
        {
            // When the layout matches what is shown, no ghost is made or destroyed; only the red
            // state below is refreshed.
            if (!Same(held.Laid, held.Shown))
            {
                // Ghosts already standing are reused by prefab; only what is missing is made.
                Dictionary<string, Stack<GameObject>> spare = new Dictionary<string, Stack<GameObject>>();
                foreach (GameObject ghost in held.Ghosts)
                {
                    if (ghost == null) continue;
                    Stack<GameObject> stack;
                    if (!spare.TryGetValue(ghost.name, out stack)) spare[ghost.name] = stack = new Stack<GameObject>();
                    stack.Push(ghost);
                }

                ZNetScene scene = ZNetScene.instance;
                held.Ghosts.Clear();
                held.Parts.Clear();
                foreach (Briledex.Core.Builds.BridgeLayout.Piece piece in held.Laid)
                {
                    GameObject ghost = null;
                    Stack<GameObject> stack;
                    if (spare.TryGetValue(piece.Prefab, out stack) && stack.Count > 0)
                        ghost = stack.Pop();
                    else
                    {
                        GameObject prefab = scene != null ? scene.GetPrefab(piece.Prefab) : null;
                        if (prefab != null) ghost = Ghosts.Make(prefab, held.Frame);
                    }

                    if (ghost != null)
                    {
                        // Local to the frame — Express pushes it out to its parts.
                        ghost.transform.localPosition = new Vector3(piece.Across, piece.Up, piece.Along);
                        ghost.transform.localRotation = Quaternion.Euler(0f, piece.Yaw, 0f);
                    }

                    // A null ghost is still added, so Ghosts, Parts and Laid keep the same index
                    // for the same piece.
                    held.Ghosts.Add(ghost);
                    held.Parts.Add(new Part { Prefab = piece.Prefab });
                }

                // What was not kept goes — a survey that fails must not leave the old bridge standing.
                foreach (Stack<GameObject> stack in spare.Values)
                    foreach (GameObject ghost in stack)
                    {
                        held.Red.Remove(ghost);
                        UnityEngine.Object.Destroy(ghost);
                    }

                held.Shown.Clear();
                held.Shown.AddRange(held.Laid);
                // The bump makes Express rewrite the Parts even if the frame has not moved.
                held.Version++;
            }

            // A bridge that cannot stand shows red.
            bool nothingHolds = held.Plan != null && held.Plan.UnloadedAt < 0 && !held.Plan.Stands;
            foreach (GameObject ghost in held.Ghosts)
            {
                // Only ghosts whose red state differs are touched; reused ghosts keep their
                // highlight, and Red records which ones carry it.
                if (ghost == null || held.Red.Contains(ghost) == nothingHolds) continue;
                ghost.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(nothingHolds);
                if (nothingHolds) held.Red.Add(ghost);
                else held.Red.Remove(ghost);
            }
        }

        /// <summary>Comparing what is laid against what is already shown — every survey
        ///  that lands on the same sizes is the same bridge, and its ghosts stand.</summary>
        static bool Same(List<Briledex.Core.Builds.BridgeLayout.Piece> a, List<Briledex.Core.Builds.BridgeLayout.Piece> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                // Prefab and yaw must match exactly; positions may differ by up to 1 mm and still
                // count as the same bridge.
                if (a[i].Prefab != b[i].Prefab || a[i].Yaw != b[i].Yaw) return false;
                if (Mathf.Abs(a[i].Across - b[i].Across) > 0.001f ||
                    Mathf.Abs(a[i].Up - b[i].Up) > 0.001f ||
                    Mathf.Abs(a[i].Along - b[i].Along) > 0.001f) return false;
            }
            return true;
        }

        /// <summary>The laid pieces out in the hand's coordinates — the piece's frame with its rotation.</summary>
        static void Express(Held held)
        {
            // Re-expressed only when the lane or the frame moved — see ExpressedVersion above.
            Vector3 at = held.Frame.localPosition;
            Quaternion turn = held.Frame.localRotation;
            // Nothing is rewritten while the version and the frame's local position and turn are
            // unchanged, so a still hold costs nothing per frame.
            if (held.ExpressedVersion == held.Version && at == held.ExpressedAt && turn == held.ExpressedTurn) return;
            held.ExpressedVersion = held.Version;
            held.ExpressedAt = at;
            held.ExpressedTurn = turn;

            // Both counts bound the loop, so Parts and Shown of different lengths never index past
            // either.
            for (int i = 0; i < held.Parts.Count && i < held.Shown.Count; i++)
            {
                Briledex.Core.Builds.BridgeLayout.Piece piece = held.Shown[i];
                // Local offsets are turned by the frame's rotation and added to its position:
                // offset (0, 0, 5) under a 90° turn lands 5 m along +x.
                Vector3 position = at + turn * new Vector3(piece.Across, piece.Up, piece.Along);
                Quaternion rotation = turn * Quaternion.Euler(0f, piece.Yaw, 0f);

                Part part = held.Parts[i];
                part.X = position.x;
                part.Y = position.y;
                part.Z = position.z;
                part.Qx = rotation.x;
                part.Qy = rotation.y;
                part.Qz = rotation.z;
                part.Qw = rotation.w;
            }
        }

        /// <summary>What the last survey was for — the boxes, the roof and the reach.</summary>
        static string KeyNow() =>
            WidthOf().ToString() + "|" + LiftOf().ToString("0.00", CultureInfo.InvariantCulture) +
            (_roof ? "|r|" : "||") + MostLengthNow().ToString();

        /// <summary>What the width box says — the default width when it says nothing readable.</summary>
        static int WidthOf() =>
            Mathf.Clamp(Mathf.RoundToInt(Number(Width?.Text, DefaultWidth)), 1, MostWidth);

        /// <summary>What the lift box says.</summary>
        static float LiftOf() => Mathf.Clamp(Number(Lift?.Text, 0f), 0f, MostLift);

        /// <summary>What the gap box says — how far the end stays short of the player.</summary>
        static float GapOf() => Mathf.Clamp(Number(Gap?.Text, DefaultGap), 0f, MostGap);

        static float Number(string typed, float fallback)
        {
            // A comma is turned into a point and the text is parsed with the invariant culture, so
            // "1,5" and "1.5" both read 1.5.
            string text = (typed ?? "").Trim().Replace(',', '.');
            float value;
            return text.Length > 0 && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Zero piers read as "без опор" rather than a number with a plural.
        /// </summary>
        static string Legs(int piers) => piers == 0 ? "без опор" : piers + " " + Words.Plural(piers, "опора", "опоры", "опор");

        /// <summary>
        /// Whole metres only: 4.5 rounds to 4 by Unity's banker's rounding.
        /// </summary>
        static string Metres(float metres) => Mathf.RoundToInt(metres).ToString(CultureInfo.InvariantCulture);

        static string Lower(string words) => string.IsNullOrEmpty(words) ? words : char.ToLowerInvariant(words[0]) + words.Substring(1);
    }
}
