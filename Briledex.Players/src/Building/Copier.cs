using Briledex.Players.Sorting;
using System.Collections.Generic;
using UnityEngine;

namespace Briledex.Players.Building
{
    // lifts the surrounding pieces into a Part list, centred on the player and cut to the radius.
    // containers are read here because this is the only point that still holds the component.
    internal static class Copier
    {
        // unknown counts the pieces whose prefab is not in the scene - there is nothing to
        // rebuild them from and they are left out rather than faked
        internal static List<Part> Take(Player player, float radius, bool anyones, out int unknown)
        {
            unknown = 0;

            Vector3 anchor = player.transform.position;
            Quaternion inverse = Quaternion.Inverse(player.transform.rotation);
            long ownerId = player.GetPlayerID();

            List<Piece> found = new List<Piece>();
            Piece.GetAllPiecesInRadius(anchor, radius, found);

            List<Part> parts = new List<Part>(found.Count);

            foreach (Piece piece in found)
            {
                if (piece == null)
                {
                    continue;
                }
                // Comparing the creator with the player's ID keeps only the player's own pieces
                // unless anyones is set.
                if (!anyones && piece.GetCreator() != ownerId)
                {
                    continue;
                }

                string prefab = Utils.GetPrefabName(piece.gameObject);
                if (string.IsNullOrEmpty(prefab))
                {
                    continue;
                }
                // the copier cannot clone what it cannot name - leaving the piece out is better than
                // planting a stump in its place
                if (ZNetScene.instance.GetPrefab(prefab) == null)
                {
                    unknown++;
                    continue;
                }

                // The container may sit on a child object, so the lookup includes children; pieces
                // without one get null marks rather than an empty string.
                Container chest = piece.GetComponentInChildren<Container>();

                // Rotating the offset by the inverse of the player's rotation makes positions
                // relative to the player's facing, so a paste can be turned to face any direction.
                Vector3 localPosition = inverse * (piece.transform.position - anchor);
                // Left-multiplying by the inverse gives the piece's rotation in the player's
                // frame; it only pairs correctly with the position rotated by the same inverse.
                Quaternion localRotation = inverse * piece.transform.rotation;

                parts.Add(new Part
                {
                    Prefab = prefab,
                    X = localPosition.x,
                    Y = localPosition.y,
                    Z = localPosition.z,
                    Qx = localRotation.x,
                    Qy = localRotation.y,
                    Qz = localRotation.z,
                    Qw = localRotation.w,
                    Marks = chest != null ? ChestMarks.Text(Stock.ViewOf(chest)) : null
                });
            }

            // Centring has to run before sorting and after every part is collected, because the
            // bounds come from the whole set.
            Centre(parts);
            return Blueprint.BottomFirst(parts);
        }

        // how many of these parts carry a mark
        internal static int Marked(IList<Part> parts)
        {
            int count = 0;
            foreach (Part part in parts)
            {
                if (!string.IsNullOrEmpty(part.Marks))
                {
                    count++;
                }
            }
            return count;
        }

        // recentre horizontally around the bounds centre so the ghost sits over the aim point.
        // Y keeps the player's local origin, which IS the ground line when copied at the player,
        // so a pasted floor still lands on the floor
        private static void Centre(List<Part> parts)
        {
            if (parts.Count == 0)
            {
                return;
            }

            // Starting at the opposite extremes lets the first part set both bounds; the empty
            // list has already returned.
            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;

            foreach (Part part in parts)
            {
                minX = Mathf.Min(minX, part.X);
                maxX = Mathf.Max(maxX, part.X);
                minZ = Mathf.Min(minZ, part.Z);
                maxZ = Mathf.Max(maxZ, part.Z);
            }

            // The centre is the midpoint of the extremes, not the mean: parts at X = 0, 1 and 10
            // centre on 5.
            float centreX = (minX + maxX) * 0.5f;
            float centreZ = (minZ + maxZ) * 0.5f;

            foreach (Part part in parts)
            {
                part.X -= centreX;
                part.Z -= centreZ;
            }
        }
    }
}
