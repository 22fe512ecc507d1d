using System.Collections.Generic;
using Briledex.Core.Sorting;

namespace Briledex.Players.Hunting
{
    /// <summary>
    /// The rope a caught animal hangs on, drawn from the trap to it: the look is copied from the
    /// game's own harpoon rope (the LineRenderer and LineConnect in SE_Harpooned's start effects),
    /// one line per trap, its slack from the rope length Traps keeps for the held animal. Steady,
    /// not thrummed by the animal.
    /// </summary>
    static class TrapRope
    {
        /// <summary>
        /// This is the number of vertices along the rope. It also sizes Spots, so the two must stay
        /// equal.
        /// </summary>
        const int Points = 12;

        /// <summary>How far the rope dips at its most slack, as a share of half the distance</summary>
        const float MostSlack = 0.3f;

        /// <summary>How much of the rope's own length a taut rope's length is — where the slack ends</summary>
        const float TiedAt = 0.5f;

        static readonly UnityEngine.Color Hemp = new UnityEngine.Color(0.42f, 0.32f, 0.2f);

        // One rope per trap, its line reused while the animal hangs
        static readonly Dictionary<ZDOID, UnityEngine.LineRenderer> Lines
            = new Dictionary<ZDOID, UnityEngine.LineRenderer>();

        /// <summary>
        /// This holds the traps drawn this frame. Draw compares it with Lines to find ropes that
        /// should be hidden.
        /// </summary>
        static readonly HashSet<ZDOID> Drawn = new HashSet<ZDOID>();
        static readonly List<ZDOID> Gone = new List<ZDOID>();
        static readonly UnityEngine.Vector3[] Spots = new UnityEngine.Vector3[Points];

        /// <summary>
        /// The harpoon search runs at most once, even if it fails. After that a plain rope is used
        /// for the rest of the session.
        /// </summary>
        static bool _looked;
        static UnityEngine.LineRenderer _look;
        static LineConnect _connect;
        static UnityEngine.Material _plain;

        /// <summary>Draws a rope for every held trap — every frame the world is up</summary>
        internal static void Draw()
        {
            Drawn.Clear();
            IReadOnlyList<Traps.Trap> found = Traps.Found;
            for (int i = 0; i < found.Count; i++)
            {
                Traps.Trap trap = found[i];
                // A trap whose chest or ZDO view is gone is skipped. Its rope then gets hidden by
                // the sweep below.
                if (trap.Chest == null || trap.View == null || !trap.View.IsValid())
                    continue;

                // The animal this trap holds
                Character beast = Traps.Beast(Traps.HeldBy(trap.View));
                if (beast == null || beast.IsDead())
                    continue;

                UnityEngine.LineRenderer line = LineFor(trap.Id);
                // The rope is anchored half a metre above the chest's pivot.
                Shape(line, trap.Chest.transform.position + UnityEngine.Vector3.up * 0.5f,
                            beast.GetCenterPoint(), Traps.RopeOf(trap.View));
                if (!line.enabled)
                    line.enabled = true;
                Drawn.Add(trap.Id);
            }

            // A rope whose animal let go, or whose trap is gone: hide it, and drop one whose line is gone
            if (Lines.Count == Drawn.Count)
                return;
            Gone.Clear();
            foreach (KeyValuePair<ZDOID, UnityEngine.LineRenderer> held in Lines)
            {
                if (Drawn.Contains(held.Key))
                    continue;
                // A destroyed line is dropped from the map. A live line that is not needed is only
                // disabled so it can be reused.
                if (held.Value == null)
                    Gone.Add(held.Key);
                else if (held.Value.enabled)
                    held.Value.enabled = false;
            }
            // Entries are removed after the loop, because changing a Dictionary while enumerating
            // it throws.
            foreach (ZDOID gone in Gone)
                Lines.Remove(gone);
        }

        /// <summary>The line of one trap's rope, made on first need</summary>
        static UnityEngine.LineRenderer LineFor(ZDOID trap)
        {
            UnityEngine.LineRenderer line;
            // If a stored line was destroyed, Unity's null check sends this through and a new line
            // is made below.
            if (Lines.TryGetValue(trap, out line) && line != null)
                return line;

            Look();
            line = new UnityEngine.GameObject("briledex_trap_rope").AddComponent<UnityEngine.LineRenderer>();
            if (_look != null)
            {
                line.sharedMaterials = _look.sharedMaterials;
                line.widthCurve = _look.widthCurve;
                line.widthMultiplier = _look.widthMultiplier;
                line.colorGradient = _look.colorGradient;
                line.numCornerVertices = _look.numCornerVertices;
                line.numCapVertices = _look.numCapVertices;
                line.textureMode = _look.textureMode;
                line.alignment = _look.alignment;
                line.shadowCastingMode = _look.shadowCastingMode;
                line.receiveShadows = _look.receiveShadows;
            }
            else
            {
                // The game's look is not there (no harpoon prefab in it): a plain hanging rope
                if (_plain == null)
                {
                    // These shaders are tried in order, and the first one found is used. If
                    // neither exists, the line keeps its default material.
                    UnityEngine.Shader shader = UnityEngine.Shader.Find("Sprites/Default");
                    if (shader == null)
                        shader = UnityEngine.Shader.Find("Unlit/Color");
                    if (shader != null)
                        _plain = new UnityEngine.Material(shader) { color = Hemp };
                }
                if (_plain != null)
                    line.sharedMaterial = _plain;
                line.startColor = line.endColor = Hemp;
                line.widthMultiplier = 0.05f;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // The points are world positions, so the line's own transform never moves them.
            line.useWorldSpace = true;
            line.positionCount = Points;

            Lines[trap] = line;
            return line;
        }

        /// <summary>Copies the game harpoon's line look once — material, width, and how it thins with length</summary>
        static void Look()
        {
            if (_looked || ObjectDB.instance == null)
                return;
            _looked = true;
            // Only the first SE_Harpooned start effect that has a LineRenderer is copied.
            foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects)
            {
                SE_Harpooned pull = effect as SE_Harpooned;
                if (pull == null || pull.m_startEffects == null)
                    continue;
                foreach (EffectList.EffectData data in pull.m_startEffects.m_effectPrefabs)
                {
                    UnityEngine.LineRenderer line = data != null && data.m_prefab != null
                        ? data.m_prefab.GetComponentInChildren<UnityEngine.LineRenderer>(true) : null;
                    if (line == null)
                        continue;
                    _look = line;
                    _connect = data.m_prefab.GetComponentInChildren<LineConnect>(true);
                    Plugin.Log.LogInfo("Trap rope: the harpoon's line of " + pull.name + " (" + data.m_prefab.name
                        + ", " + (line.sharedMaterial != null ? line.sharedMaterial.name : "no material") + ").");
                    return;
                }
            }
            Plugin.Log.LogWarning("Trap rope: the game has no harpoon line to copy — a plain rope is drawn instead.");
        }

        /// <summary>The rope's shape between two ends and the animal's own rope length: dips with the length, bows down</summary>
        static void Shape(UnityEngine.LineRenderer line, UnityEngine.Vector3 from, UnityEngine.Vector3 to, float rope)
        {
            float dist = UnityEngine.Vector3.Distance(from, to);
            // The dip is full when dist ≤ rope/2 and zero when dist ≥ rope. For example, dist = 10
            // with a rope of 20 m or more gives a dip of up to 10/2 × 0.3 = 1.5 m.
            float slack = dist / 2f * (1f - Utils.LerpStep(rope / 2f, rope, dist)) * MostSlack;
            for (int i = 0; i < Points; i++)
            {
                float p = i / (float)(Points - 1);
                // v runs from 1 at the ends to 0 in the middle, so 1 − v² is a parabola. The ends
                // stay fixed and the deepest point is midway.
                float v = UnityEngine.Mathf.Abs(0.5f - p) * 2f;
                Spots[i] = UnityEngine.Vector3.Lerp(from, to, p) + UnityEngine.Vector3.down * (slack * (1f - v * v));
            }
            line.SetPositions(Spots);

            // The LineConnect's own widening: a stretched rope thinner than a short one
            if (_connect == null || !_connect.m_dynamicThickness)
                return;
            float fraction = UnityEngine.Mathf.Pow(
                Utils.LerpStep(_connect.m_minDistance, _connect.m_maxDistance, dist), _connect.m_thicknessPower);
            line.widthMultiplier = UnityEngine.Mathf.Lerp(_connect.m_maxThickness, _connect.m_minThickness, fraction);
        }
    }
}
