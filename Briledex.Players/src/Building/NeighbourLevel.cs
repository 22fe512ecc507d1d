namespace Briledex.Players.Building;

using System.Collections.Generic;
using Briledex.Core.Placement;
using UnityEngine;

// Lifts or lowers a held build so that its own lowest floor meets the nearest floor already
// built around it.
internal static class NeighbourLevel
{
    // How far out, in XZ, a built floor still counts.
    internal const float Reach = 20f;

    // A built floor further than this above or below the build's own is not met.
    private const float MostRise = 8f;

    // How often, in seconds, the floors nearby are gathered again.
    private const float Regather = 0.5f;

    // Moving this far in XZ from where they were gathered gathers them again at once.
    private const float Slack = 12f;

    internal static bool On;
    private static float _gatheredAt = float.NegativeInfinity;
    private static Projection _gatheredFor;
    private static Vector3 _gatheredWhere;
    private static readonly List<Piece> Found = new List<Piece>();
    private static readonly List<Vector3> Floors = new List<Vector3>();

    // A piece is a floor when its prefab's name holds "floor".
    internal static bool IsFloor(string prefab)
    {
        return prefab != null && prefab.IndexOf("floor", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // The lowest floor the build itself puts down, or nothing when it has none.
    internal static float OwnFloor(IList<Part> parts)
    {
        float lowest = float.PositiveInfinity;
        foreach (Part part in parts)
        {
            if (!part.Skip && IsFloor(part.Prefab) && part.Y < lowest)
            {
                lowest = part.Y;
            }
        }

        return float.IsPositiveInfinity(lowest) ? 0f : lowest;
    }

    internal static void Level(Projection hand, float own)
    {
        if (!On || hand.Root == null)
        {
            return;
        }

        Transform root = hand.Root;
        Vector3 at = root.position;
        // Floors are gathered again when the held build changes, every Regather seconds, or after
        // moving more than Slack.
        if (!ReferenceEquals(_gatheredFor, hand) || Time.time - _gatheredAt > Regather || Utils.DistanceXZ(at, _gatheredWhere) > Slack)
        {
            _gatheredFor = hand;
            _gatheredAt = Time.time;
            _gatheredWhere = at;
            Gather(at);
        }

        // Where the build's own floor stands now; the closest built floor within reach and
        // within MostRise of it is the one it's moved to.
        float placed = at.y - hand.Lift + own;
        // Only floors strictly closer than MostRise count, and the nearest in height wins.
        float best = MostRise;
        float found = float.NaN;
        foreach (Vector3 floor in Floors)
        {
            if (Utils.DistanceXZ(floor, at) > Reach)
            {
                continue;
            }

            float miss = Mathf.Abs(floor.y - placed);
            if (miss < best)
            {
                best = miss;
                found = floor.y;
            }
        }

        if (float.IsNaN(found))
        {
            return;
        }

        // Moved so that its own floor lands exactly on the one found, with the lift kept.
        root.position = new Vector3(at.x, found - own + hand.Lift, at.z);
    }

    private static void Gather(Vector3 at)
    {
        Floors.Clear();
        Found.Clear();

        // Gathered wide, then only floors within HalfSquare in XZ are kept.
        const float HalfSquare = 32f;
        const float HalfLong = Reach;
        // The search radius reaches the corner of a 32 by 20 rectangle, √(32² + 20²) ≈ 37.7. Only
        // the XZ distance of 32 filters here, and Level() narrows it to Reach.
        Piece.GetAllPiecesInRadius(at, Mathf.Sqrt((HalfSquare * HalfSquare) + (HalfLong * HalfLong)), Found);
        foreach (Piece piece in Found)
        {
            // Entries found can be destroyed objects, which Unity compares equal to null.
            if (piece == null)
            {
                continue;
            }

            Vector3 centre = piece.transform.position;
            if (Utils.DistanceXZ(centre, at) > HalfSquare || !IsFloor(Utils.GetPrefabName(piece.gameObject)))
            {
                continue;
            }

            Floors.Add(centre);
        }
    }
}
