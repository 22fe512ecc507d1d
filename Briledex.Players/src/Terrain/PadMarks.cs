/*
 * Draws a preview of a flattened pad as three closed outlines: the pad's edge laid on the current
 * ground, the slope foot at radius plus blend, also on the ground, and the edge floating at the
 * target height. Draw caches the ground heights under both ground outlines. It reads them again
 * only when the centre, size, blend, shape or yaw change, or when the half-second refresh runs
 * out. A change of target alone just moves the lines. Draw reports whether the middle or any edge
 * point lies too far from the target, and tints the height line red when it does. On yields null
 * when no shader is found.
 */
using Briledex.Core.Terrain;
using UnityEngine;

namespace Briledex.Players.Terrain
{
    /// <summary>The shape the pad is being flattened to: a disc, or a square on its side.</summary>
    internal sealed class PadMarks
    {
        /// <summary>
        /// A disc always uses this many outline points, one every 5 degrees.
        /// </summary>
        private const int CirclePoints = 72;
        /// <summary>Whole metres along one side, to keep the draw cost fixed whatever the size.</summary>
        private const int MostSidePoints = 64;
        /// <summary>
        /// Lift of the two ground outlines above the sampled ground, keeping them just over the
        /// surface rather than in it.
        /// </summary>
        private const float AboveGround = 0.15f;
        /// <summary>
        /// Seconds after which Draw reads the ground again, even for an unchanged shape.
        /// </summary>
        private const float Refresh = 0.5f;

        private static readonly Color Edge = new Color(1f, 0.8f, 0.27f, 0.85f);
        private static readonly Color Foot = new Color(1f, 0.8f, 0.27f, 0.35f);
        private static readonly Color Height = new Color(0.55f, 0.85f, 1f, 0.9f);
        private static readonly Color TooFar = new Color(1f, 0.3f, 0.25f, 0.95f);

        private readonly LineRenderer _edge;
        private readonly LineRenderer _foot;
        private readonly LineRenderer _height;

        /// <summary>
        /// Inputs of the last ground read. Draw compares the next call against them to decide
        /// whether the cached heights still apply.
        /// </summary>
        private float _drawnTarget;
        private float _drawnRadius;
        private float _drawnBlend;
        private float _drawnYaw;
        private float _drawnWhen;
        private bool _drawnSquare;
        /// <summary>
        /// Starts at float.MaxValue in x so the first Draw never matches and always reads the
        /// ground.
        /// </summary>
        private Vector3 _drawnAt = new Vector3(float.MaxValue, 0f, 0f);

        /// <summary>Where the pad's middle ground already is at its own centre -- the one cell lying under the middle of the shape.</summary>
        private float _middleGround = float.NaN;

        /// <summary>Each edge point's own ground, read again only when the shape changes.</summary>
        private float[] _edgeGround = new float[0];
        /// <summary>
        /// Ground heights along the slope-foot outline at radius plus blend. Either array may be
        /// longer than the current point count, and only its first Count entries are used.
        /// </summary>
        private float[] _footGround = new float[0];

        /// <summary>
        /// Last result of Draw, returned as it stands when a call is skipped as unchanged.
        /// </summary>
        private bool _tooFar;
        private PadMarks(Transform root)
        {
            // Both ground outlines are laid flat; the height line faces the camera.
            _edge = Line(root, "pad edge", 0.4f, Edge, true);
            _foot = Line(root, "slope foot", 0.25f, Foot, true);
            _height = Line(root, "pad height", 0.12f, Height, false);
        }

        internal static PadMarks On(Transform root)
        {
            // With no shader available no lines are created, so callers must handle a null result.
            return Material() == null ? null : new PadMarks(root);
        }

        /// <summary>
        /// Subtracting float.MinValue from the current time can never fall under Refresh, so the
        /// next Draw reads the ground again even for the same shape.
        /// </summary>
        internal void Invalidate() { _drawnWhen = float.MinValue; }

        internal void Hide()
        {
            _edge.positionCount = 0;
            _foot.positionCount = 0;
            _height.positionCount = 0;
            Invalidate();
        }

        internal bool Draw(Vector3 centre, float target, float radius, float blend, bool square, float yaw)
        {
            // Only x and z are compared; centre.y never affects the cache.
            bool sameShape = centre.x == _drawnAt.x && centre.z == _drawnAt.z
                && radius == _drawnRadius && blend == _drawnBlend
                && square == _drawnSquare && yaw == _drawnYaw
                && Time.time - _drawnWhen < Refresh;
            // Nothing moved and the target shifted by less than a centimetre, so the lines still
            // stand and the last verdict is reused.
            if (sameShape && Mathf.Abs(target - _drawnTarget) < 0.01f)
            {
                return _tooFar;
            }

            // The turn for yaw, worked out once and handed to every outline pass.
            Pad.Turned(yaw, out float cos, out float sin);
            if (!sameShape)
            {
                _drawnAt = centre;
                _drawnRadius = radius;
                _drawnBlend = blend;
                _drawnSquare = square;
                _drawnYaw = yaw;
                _drawnWhen = Time.time;
                // The costly step: one ground query at the centre plus one per point on each
                // outline, for example 1 + 72 + 72 for a disc.
                _middleGround = Ground(centre);
                _edgeGround = Read(_edgeGround, centre, radius, square, cos, sin);
                _footGround = Read(_footGround, centre, radius + blend, square, cos, sin);
            }

            _drawnTarget = target;
            // Only the centre and the edge decide too-far. The foot outline is drawn, but its
            // result is discarded.
            bool tooFar = Off(_middleGround, target);
            tooFar |= OnGround(_edge, _edgeGround, centre, radius, square, cos, sin, target);
            OnGround(_foot, _footGround, centre, radius + blend, square, cos, sin, target);
            AtHeight(_height, centre, radius, square, cos, sin, target);
            Color colour = tooFar ? TooFar : Height;
            _height.startColor = colour;
            _height.endColor = colour;
            _tooFar = tooFar;
            return tooFar;
        }

        /// <summary>The points along the outside: enough for a disc, a handful per side for a square.</summary>
        private static int Count(float radius, bool square)
        {
            // A square gets about one point per metre of side, the side being 2 * radius, clamped
            // to 1..64 per side. Radius 10 gives 4 * 20 = 80 points. Radius 40 would give 80 per
            // side, clamped to 64, so 256.
            return square ? 4 * Mathf.Clamp(Mathf.CeilToInt(2f * radius), 1, MostSidePoints) : CirclePoints;
        }

        private static float[] Read(float[] into, Vector3 centre, float radius, bool square, float cos, float sin)
        {
            int count = Count(radius, square);
            // The old array is kept when it is large enough, so repeated reads of the same shape
            // allocate nothing.
            if (into.Length < count)
            {
                into = new float[count];
            }
            float dx = 0f, dz = 0f;
            for (int i = 0; i < count; i++)
            {
                Corner(i, count, radius, square, out float across, out float ahead);
                Pad.Back(across, ahead, cos, sin, out dx, out dz);
                // Sampled at y 0, so only x and z pick the point. NaN marks ground that could not
                // be read.
                into[i] = Ground(new Vector3(centre.x + dx, 0f, centre.z + dz));
            }
            return into;
        }

        private static bool OnGround(LineRenderer line, float[] ground, Vector3 centre, float radius, bool square, float cos, float sin, float target)
        {
            int count = Count(radius, square);
            line.positionCount = count;
            bool offGround = false;
            float dx = 0f, dz = 0f;
            for (int i = 0; i < count; i++)
            {
                Corner(i, count, radius, square, out float across, out float ahead);
                Pad.Back(across, ahead, cos, sin, out dx, out dz);
                // Where the ground is unknown the point is drawn at the target height. Off ignores
                // NaN, so unknown ground never counts as too far.
                float height = float.IsNaN(ground[i]) ? target : ground[i];
                offGround |= Off(height, target);
                line.SetPosition(i, new Vector3(centre.x + dx, height + AboveGround, centre.z + dz));
            }
            return offGround;
        }

        private static void AtHeight(LineRenderer line, Vector3 centre, float radius, bool square, float cos, float sin, float target)
        {
            int count = Count(radius, square);
            line.positionCount = count;
            float dx = 0f, dz = 0f;
            for (int i = 0; i < count; i++)
            {
                Corner(i, count, radius, square, out float across, out float ahead);
                Pad.Back(across, ahead, cos, sin, out dx, out dz);
                // A small lift keeps the height line visible where the ground already sits at the
                // target.
                line.SetPosition(i, new Vector3(centre.x + dx, target + 0.05f, centre.z + dz));
            }
        }

        /// <summary>Whether this ground, where it is known, lies more than 8 m from the target.</summary>
        private static bool Off(float ground, float target)
        {
            return !float.IsNaN(ground) && Mathf.Abs(ground - target) > Pad.MaxShift;
        }

        /// <summary>A point on the outline around the middle. For a disc that is just its angle. For a square it goes round the four sides, so the points are spread evenly along the outline.</summary>
        private static void Corner(int i, int count, float radius, bool square, out float across, out float ahead)
        {
            if (!square)
            {
                float turn = i * Mathf.PI * 2f / count;
                across = Mathf.Cos(turn) * radius;
                ahead = Mathf.Sin(turn) * radius;
                return;
            }
            // Count is a multiple of four here, so each side gets count / 4 points. Step runs from
            // -1 up to just under 1, so each side starts at a corner and stops one step short of
            // the next. With count 80 and i 25: side 1, step 5 / 20 * 2 - 1 = -0.5, giving the
            // point (radius, -0.5 * radius).
            int side = count / 4;
            float step = ((float)(i % side) / side) * 2f - 1f;
            switch (i / side)
            {
                // The sides run from (-r, -r) to (r, -r), then up x = r, back along z = r, and
                // down x = -r. That makes one continuous loop in the unturned across/ahead axes
                // that callers then pass to Pad.Back.
                case 0: across = step * radius; ahead = -radius; break;
                case 1: across = radius; ahead = step * radius; break;
                case 2: across = -step * radius; ahead = radius; break;
                default: across = -radius; ahead = -step * radius; break;
            }
        }

        private static float Ground(Vector3 point)
        {
            // NaN when there is no ZoneSystem or it reports no height for the point.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float height) ? height : float.NaN;
        }

        private static LineRenderer Line(Transform root, string name, float width, Color colour, bool flat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root, false);
            // Pitched 90 degrees so that, with TransformZ alignment, flat lines lie face-up.
            // Camera-facing lines are unaffected by it.
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = _material;
            line.useWorldSpace = true;
            // Every line here is a closed outline.
            line.loop = true;
            line.alignment = flat ? LineAlignment.TransformZ : LineAlignment.View;
            line.widthMultiplier = width;
            line.startColor = colour;
            line.endColor = colour;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.positionCount = 0;
            return line;
        }

        /// <summary>
        /// Created once and shared by every line of both mark classes.
        /// </summary>
        private static Material _material;
        private static bool _toldNoShader;

        internal static Material Material()
        {
            if (_material != null)
            {
                return _material;
            }

            // The shaders are tried in order, and the first one found wins.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                shader = Shader.Find("Particles/Standard Unlit");
            }
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }
            if (shader == null)
            {
                // Warns only once. Later calls still retry the lookups, because nothing is cached
                // on failure.
                if (!_toldNoShader)
                {
                    Plugin.Log.LogWarning("No shader to draw the pad with: no Sprites/Default, Particles/Standard Unlit or Unlit/Color in this build.");
                }
                _toldNoShader = true;
                return null;
            }

            _material = new Material(shader);
            return _material;
        }
    }
}
