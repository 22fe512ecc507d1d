/*
 * Previews a road or a round patch as lines draped over the current ground. A road is drawn from
 * the points of a RoadLine as a wide faint band, two edge lines at plus and minus half its width
 * and, when there is a blend, two bank-foot lines further out. A round patch instead reuses the
 * left edge and left foot as rings. Torch positions get short upright stakes from a pool that only
 * grows. Stale tracks a key for what is drawn: it returns true when the key changes or two seconds
 * pass, and records the new key as it does.
 */
using Briledex.Core.Terrain;
using UnityEngine;

namespace Briledex.Players.Terrain
{
    /// <summary>The path under the hoe: where it runs, how wide it will be, and where its torches will go.</summary>
    internal sealed class RoadMarks
    {
        private readonly Transform _root;
        private readonly LineRenderer _band;
        private readonly LineRenderer _left;
        private readonly LineRenderer _right;
        private readonly LineRenderer _leftFoot;
        private readonly LineRenderer _rightFoot;

        /// <summary>
        /// Key of the layout last reported stale, together with the time it was reported; null
        /// after Invalidate.
        /// </summary>
        private string _drawn;
        /// <summary>
        /// Pooled torch stakes. Those beyond the current post count are disabled, not destroyed.
        /// </summary>
        private readonly System.Collections.Generic.List<LineRenderer> _stakes = new System.Collections.Generic.List<LineRenderer>();
        private float _drawnWhen = float.MinValue;

        private static readonly Color Good = new Color(1f, 0.8f, 0.27f);
        private static readonly Color TooLong = new Color(1f, 0.3f, 0.25f);
        private static readonly Color Stake = new Color(1f, 0.55f, 0.15f, 0.95f);

        /// <summary>How often it redraws when nothing has changed, because the ground under it may have.</summary>
        private const float Refresh = 2f;
        /// <summary>
        /// Points per ring for round patches, one every 5 degrees.
        /// </summary>
        private const int RingPoints = 72;

        private RoadMarks(Transform root)
        {
            _root = root;
            // All five main lines lie flat on the ground; only stakes face the camera.
            _band = Line(root, "road band", true, false);
            _leftFoot = Line(root, "road left foot", true, false);
            _rightFoot = Line(root, "road right foot", true, false);
            _left = Line(root, "road left edge", true, false);
            _right = Line(root, "road right edge", true, false);
        }

        internal static RoadMarks On(Transform root)
        {
            return PadMarks.Material() == null ? null : new RoadMarks(root);
        }

        internal bool Stale(string key)
        {
            // Same key within two seconds means nothing to redraw. Otherwise the key and time are
            // stored at once, so an immediate second call with the same key returns false.
            if (key == _drawn && Time.time - _drawnWhen < Refresh)
            {
                return false;
            }
            _drawn = key;
            _drawnWhen = Time.time;
            return true;
        }

        /// <summary>
        /// Clearing the key makes the next Stale with any non-null key return true.
        /// </summary>
        internal void Invalidate() { _drawn = null; }

        internal void Road(RoadLine line, float half, float blend, bool tooLong, System.Collections.Generic.IList<RoadLine.Post> posts)
        {
            // Red when too long, otherwise amber. The band, edges and feet share the hue with
            // different alpha.
            Color colour = tooLong ? TooLong : Good;
            // The band follows the centre line at the full road width of half * 2, set slightly
            // lower than the edge lines (lift 0.15 against 0.2).
            Along(_band, line, 0f, half * 2f, 0.15f, Faded(colour, 0.3f));
            Along(_left, line, half, 0.25f, 0.2f, Faded(colour, 0.95f));
            Along(_right, line, -half, 0.25f, 0.2f, Faded(colour, 0.95f));

            // The foot of the bank on each side: only where there is a bank to blend.
            _leftFoot.enabled = blend > 0f;
            _rightFoot.enabled = blend > 0f;
            if (blend > 0f)
            {
                Along(_leftFoot, line, half + blend, 0.15f, 0.17f, Faded(colour, 0.4f));
                Along(_rightFoot, line, -(half + blend), 0.15f, 0.17f, Faded(colour, 0.4f));
            }
            Stakes(posts);
        }

        /// <summary>A round patch: a ring at its edge, and one at the foot of its bank where there is a blend.</summary>
        internal void Circle(Vector3 centre, float radius, float blend, System.Collections.Generic.IList<RoadLine.Post> posts)
        {
            // A patch has no band or right side, so the left edge and left foot are reused as
            // rings.
            _band.enabled = false;
            _right.enabled = false;
            _rightFoot.enabled = false;
            // Always the normal colour, since a patch is never marked too long.
            Ring(_left, centre, radius, 0.4f, Faded(Good, 0.85f));
            _leftFoot.enabled = blend > 0f;
            if (blend > 0f)
            {
                Ring(_leftFoot, centre, radius + blend, 0.25f, Faded(Good, 0.35f));
            }
            Stakes(posts);
        }

        internal void Hide()
        {
            _band.enabled = _left.enabled = _right.enabled = false;
            _leftFoot.enabled = _rightFoot.enabled = false;
            // null counts as zero posts, which disables every pooled stake.
            Stakes(null);
        }

        private static void Along(LineRenderer line, RoadLine road, float offset, float width, float lift, Color colour)
        {
            line.enabled = true;
            // Open lines, since the same renderers are switched between road lines and closed
            // rings.
            line.loop = false;
            line.widthMultiplier = width;
            line.startColor = colour;
            line.endColor = colour;
            line.positionCount = road.Count;
            for (int i = 0; i < road.Count; i++)
            {
                float x = road.XAt(i);
                float z = road.ZAt(i);

                // Across the direction of travel at this point, which the chord from the point before to the one after gives.
                if (offset != 0f)
                {
                    // The ends use a one-sided chord: at i = 0 it runs from point 0 to point 1.
                    // With a single point the chord is zero, normalized stays zero, and no offset
                    // is applied.
                    int previous = Mathf.Max(0, i - 1);
                    int next = Mathf.Min(road.Count - 1, i + 1);
                    Vector2 across = new Vector2(road.XAt(next) - road.XAt(previous), road.ZAt(next) - road.ZAt(previous)).normalized;
                    // Turns the direction (dx, dz) a quarter turn to (-dz, dx), so positive
                    // offsets go to the left of travel. Heading +z with offset 3 moves x by -3.
                    x -= across.y * offset;
                    z += across.x * offset;
                }
                line.SetPosition(i, OnGround(x, z, lift));
            }
        }

        private static void Ring(LineRenderer line, Vector3 centre, float radius, float width, Color colour)
        {
            line.enabled = true;
            line.loop = true;
            line.widthMultiplier = width;
            line.startColor = colour;
            line.endColor = colour;
            line.positionCount = RingPoints;
            for (int i = 0; i < RingPoints; i++)
            {
                float turn = i * Mathf.PI * 2f / RingPoints;
                line.SetPosition(i, OnGround(centre.x + Mathf.Cos(turn) * radius, centre.z + Mathf.Sin(turn) * radius, 0.15f));
            }
        }

        /// <summary>One thin line straight up from the ground at each torch it would put in.</summary>
        private void Stakes(System.Collections.Generic.IList<RoadLine.Post> posts)
        {
            int count = posts == null ? 0 : posts.Count;
            // The pool grows to the post count and is never shrunk.
            while (_stakes.Count < count)
            {
                _stakes.Add(Line(_root, "torch stake", false, true));
            }
            for (int i = 0; i < _stakes.Count; i++)
            {
                LineRenderer stake = _stakes[i];
                if (i >= count)
                {
                    stake.enabled = false;
                    continue;
                }
                Vector3 foot = OnGround(posts[i].X, posts[i].Z, 0f);
                stake.enabled = true;
                stake.positionCount = 2;
                stake.SetPosition(0, foot);
                // Each stake stands 1.5 m tall from the ground at its post.
                stake.SetPosition(1, foot + Vector3.up * 1.5f);
            }
        }

        private static Vector3 OnGround(float x, float z, float lift)
        {
            Vector3 point = new Vector3(x, 0f, z);
            // Where no ground height can be read, the point stays at y 0 before the lift is added.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float height))
            {
                point.y = height;
            }
            point.y += lift;
            return point;
        }

        /// <summary>
        /// Color is a struct, so only this copy's alpha changes.
        /// </summary>
        private static Color Faded(Color colour, float alpha) { colour.a = alpha; return colour; }

        private static LineRenderer Line(Transform root, string name, bool flat, bool stake)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root, false);
            if (flat)
            {
                go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            }
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = PadMarks.Material();
            line.useWorldSpace = true;
            // Flat lines lie face-up through the pitched transform; stakes face the camera.
            line.alignment = flat ? LineAlignment.TransformZ : LineAlignment.View;
            line.numCapVertices = flat ? 2 : 0;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.positionCount = 0;
            // Lines start hidden, and Along, Ring and Stakes enable them when used.
            line.enabled = false;
            if (stake)
            {
                // Only stakes get their width and colour here; the other lines get theirs on each
                // draw.
                line.widthMultiplier = 0.15f;
                line.startColor = Stake;
                line.endColor = Stake;
            }
            return line;
        }
    }
}
