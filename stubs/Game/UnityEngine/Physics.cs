// Stand-in for UnityEngine's physics queries and colliders (Physics, Collider, BoxCollider,
// SphereCollider, CapsuleCollider, MeshCollider, RaycastHit, QueryTriggerInteraction). Nothing
// moves: the queries test their shape against the live colliders, each a box that is axis-aligned
// in the world after its transform, or a sphere. The terrain is no collider here: a ray whose mask
// takes the "terrain" layer also meets the ground height that ZoneSystem gives.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        /// <summary>The world box the collider fills (a sphere's box for a sphere).</summary>
        public Bounds bounds
        {
            get
            {
                Vector3 middle = Middle;
                return new Bounds(middle, Reach(middle) * 2f);
            }
        }

        // A box collider's local centre and size; a round one's centre and radius.
        internal virtual Vector3 Centre => Vector3.zero;

        internal virtual Vector3 Size => Vector3.zero;

        internal virtual float Radius => -1f;

        internal Vector3 Middle => transform.position + transform.rotation * Scaled(Centre);

        /// <summary>World radius, or -1 for a box.</summary>
        internal float Round
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Radius < 0f ? -1f : Radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        /// <summary>Half the world box's size.</summary>
        internal Vector3 Reach(Vector3 middle)
        {
            float r = Round;
            if (r >= 0f)
            {
                return new Vector3(r, r, r);
            }
            Vector3 h = Scaled(Size * 0.5f);
            Quaternion q = transform.rotation;
            return Abs(q * new Vector3(h.x, 0f, 0f)) + Abs(q * new Vector3(0f, h.y, 0f)) + Abs(q * new Vector3(0f, 0f, h.z));
        }

        /// <summary>The point of the collider nearest to p (p itself when inside).</summary>
        internal Vector3 Nearest(Vector3 p)
        {
            Vector3 c = Middle;
            float r = Round;
            if (r >= 0f)
            {
                Vector3 off = p - c;
                float d = off.magnitude;
                return d <= r ? p : c + off * (r / d);
            }
            Vector3 e = Reach(c);
            return new Vector3(Mathf.Clamp(p.x, c.x - e.x, c.x + e.x), Mathf.Clamp(p.y, c.y - e.y, c.y + e.y), Mathf.Clamp(p.z, c.z - e.z, c.z + e.z));
        }

        private Vector3 Scaled(Vector3 v)
        {
            Vector3 s = transform.lossyScale;
            return new Vector3(v.x * s.x, v.y * s.y, v.z * s.z);
        }

        internal static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        internal override Vector3 Centre => center;

        internal override Vector3 Size => size;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        internal override Vector3 Centre => center;

        internal override float Radius => radius;
    }

    /// <summary>Taken as a sphere: the plugins read only its centre and radius.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        internal override Vector3 Centre => center;

        internal override float Radius => radius;
    }

    /// <summary>Taken as its mesh's box.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override Vector3 Centre => sharedMesh != null ? (sharedMesh.bounds.min + sharedMesh.bounds.max) * 0.5f : Vector3.zero;

        internal override Vector3 Size => sharedMesh != null ? sharedMesh.bounds.extents * 2f : Vector3.zero;
    }

    public static class Physics
    {
        // Past this a ray looks for the ground no further.
        private const float GroundReach = 1000f;

        public static bool CheckSphere(Vector3 position, float radius, int layerMask)
        {
            return Any(layerMask, QueryTriggerInteraction.UseGlobal, c => (c.Nearest(position) - position).magnitude <= radius);
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // The distance from a point sliding along the segment to a convex shape is convex in
            // the slide, so a ternary search finds its least value.
            return Any(layerMask, queryTriggerInteraction, c =>
            {
                float low = 0f, high = 1f;
                for (int i = 0; i < 40; i++)
                {
                    float a = low + (high - low) / 3f, b = high - (high - low) / 3f;
                    if (Apart(c, start + (end - start) * a) <= Apart(c, start + (end - start) * b))
                    {
                        high = b;
                    }
                    else
                    {
                        low = a;
                    }
                }
                return Apart(c, start + (end - start) * low) <= radius;
            });
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Any(layermask, queryTriggerInteraction, c => BoxMeets(c, center, halfExtents, orientation));
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            return OverlapSphereNonAlloc(position, radius, results, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length)
                {
                    break;
                }
                if (Apart(c, position) <= radius)
                {
                    results[count++] = c;
                }
            }
            return count;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        /// <summary>The nearest collider or ground met within maxDistance; a ray that starts inside
        /// a collider does not meet it.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float length = direction.magnitude;
            if (length <= 0f)
            {
                return false;
            }
            Vector3 d = direction * (1f / length);
            float best = float.PositiveInfinity;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                float t = Enter(c, origin, d);
                if (t >= 0f && t <= maxDistance && t < best)
                {
                    best = t;
                }
            }
            int terrain = LayerMask.NameToLayer("terrain");
            if (terrain >= 0 && ((1 << terrain) & layerMask) != 0 && ZoneSystem.instance != null)
            {
                best = Mathf.Min(best, Ground(origin, d, Mathf.Min(maxDistance, GroundReach)));
            }
            if (float.IsPositiveInfinity(best))
            {
                return false;
            }
            hitInfo.point = origin + d * best;
            return true;
        }

        private static float Apart(Collider c, Vector3 p)
        {
            return (c.Nearest(p) - p).magnitude;
        }

        private static bool Any(int mask, QueryTriggerInteraction triggers, System.Func<Collider, bool> meets)
        {
            foreach (Collider c in Candidates(mask, triggers))
            {
                if (meets(c))
                {
                    return true;
                }
            }
            return false;
        }

        // The live colliders are those on the live game objects, so nothing has to be registered.
        // Triggers count unless the query says Ignore, as with Unity's default settings.
        private static List<Collider> Candidates(int mask, QueryTriggerInteraction triggers)
        {
            var found = new List<Collider>();
            foreach (GameObject go in GameObject.All)
            {
                if (!go.activeInHierarchy || ((1 << go.layer) & mask) == 0)
                {
                    continue;
                }
                foreach (Component part in go.Components)
                {
                    if (part is Collider c && c.enabled && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                    {
                        found.Add(c);
                    }
                }
            }
            return found;
        }

        private static bool BoxMeets(Collider c, Vector3 center, Vector3 half, Quaternion turn)
        {
            Vector3 middle = c.Middle;
            float r = c.Round;
            if (r >= 0f)
            {
                // The sphere's centre in the box's own frame, clamped into the box.
                Vector3 l = Quaternion.Inverse(turn) * (middle - center);
                Vector3 k = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
                return (l - k).magnitude <= r;
            }
            // Separating axes of the world box and the turned box: their faces and edge crossings.
            Vector3 e = c.Reach(middle);
            Vector3[] world = { new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f) };
            Vector3[] own = { turn * world[0], turn * world[1], turn * world[2] };
            var axes = new List<Vector3>(world);
            axes.AddRange(own);
            foreach (Vector3 a in world)
            {
                foreach (Vector3 b in own)
                {
                    axes.Add(new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x));
                }
            }
            Vector3 gap = center - middle;
            foreach (Vector3 axis in axes)
            {
                if (axis.sqrMagnitude < 1e-8f)
                {
                    continue;
                }
                Vector3 s = Collider.Abs(axis);
                float mine = e.x * s.x + e.y * s.y + e.z * s.z;
                float theirs = half.x * Mathf.Abs(Dot(own[0], axis)) + half.y * Mathf.Abs(Dot(own[1], axis)) + half.z * Mathf.Abs(Dot(own[2], axis));
                if (Mathf.Abs(Dot(gap, axis)) > mine + theirs)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>How far along the ray it enters the collider; -1 if it misses or starts inside.</summary>
        private static float Enter(Collider c, Vector3 o, Vector3 d)
        {
            Vector3 m = c.Middle;
            float r = c.Round;
            if (r >= 0f)
            {
                Vector3 off = o - m;
                float b = Dot(off, d), q = off.sqrMagnitude - r * r;
                if (q <= 0f || b > 0f || b * b < q)
                {
                    return -1f;
                }
                return -b - Mathf.Sqrt(b * b - q);
            }
            Vector3 e = c.Reach(m);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] from = { o.x - m.x, o.y - m.y, o.z - m.z }, way = { d.x, d.y, d.z }, half = { e.x, e.y, e.z };
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(way[i]) < 1e-9f)
                {
                    if (Mathf.Abs(from[i]) > half[i])
                    {
                        return -1f;
                    }
                    continue;
                }
                float t1 = (-half[i] - from[i]) / way[i], t2 = (half[i] - from[i]) / way[i];
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
            }
            return near > 0f && near <= far ? near : -1f;
        }

        /// <summary>Where the ray first goes below the ground, found in half-metre steps and then
        /// halved down; infinity if it stays above, or starts below.</summary>
        private static float Ground(Vector3 o, Vector3 d, float reach)
        {
            float above = 0f;
            if (Height(o) <= 0f)
            {
                return float.PositiveInfinity;
            }
            for (float t = 0.5f; above < reach; t += 0.5f)
            {
                t = Mathf.Min(t, reach);
                if (Height(o + d * t) <= 0f)
                {
                    float below = t;
                    for (int i = 0; i < 20; i++)
                    {
                        float mid = (above + below) * 0.5f;
                        if (Height(o + d * mid) <= 0f)
                        {
                            below = mid;
                        }
                        else
                        {
                            above = mid;
                        }
                    }
                    return below;
                }
                above = t;
            }
            return float.PositiveInfinity;
        }

        private static float Height(Vector3 p)
        {
            return p.y - ZoneSystem.instance.GetGroundHeight(p);
        }

        private static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }
    }
}
