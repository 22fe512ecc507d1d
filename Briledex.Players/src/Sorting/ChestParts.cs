/*
 * Caches, per Piece, the chest, station and plant components found among its children, so repeated
 * scans skip the GetComponentInChildren lookups. Pieces with none of them share the single empty
 * Nothing entry. Before a new entry is added when the cache has reached _walkAt, destroyed pieces
 * are pruned and the threshold is reset.
 */
using System;
using System.Collections.Generic;

namespace Briledex.Players.Sorting
{
    internal static class ChestParts
    {
        private static readonly Parts Nothing = new Parts();
        private static readonly Dictionary<Piece, Parts> Known = new Dictionary<Piece, Parts>();
        private static readonly List<Piece> Dead = new List<Piece>();
        /// <summary>
        /// After a prune, the threshold becomes twice the survivors but at least 4096: 3000 left
        /// gives 6000, and 1000 left gives 4096.
        /// </summary>
        private static int _walkAt = 4096;
        internal sealed class Parts
        {
            internal Container Chest;
            internal Smelter Smelter;
            internal CookingStation Cooking;
            internal Fireplace Fire;
            internal Fermenter Barrel;
            internal CraftingStation Craft;
            internal Beehive Hive;
            internal Plant Plant;
            /// <summary>
            /// Counts only stations; a chest or plant alone does not make a piece a station.
            /// </summary>
            internal bool HasStation
            {
                get { return Smelter != null || Cooking != null || Fire != null || Barrel != null || Craft != null || Hive != null; }
            }
        }
        internal static Container Of(Piece piece)
        {
            return PartsOf(piece).Chest;
        }
        internal static Plant PlantOf(Piece piece)
        {
            return PartsOf(piece).Plant;
        }
        /// <summary>
        /// Returns null for pieces without any station, so callers can test for null.
        /// </summary>
        internal static Parts StationsOf(Piece piece)
        {
            Parts parts = PartsOf(piece);
            return parts.HasStation ? parts : null;
        }
        private static Parts PartsOf(Piece piece)
        {
            Parts cached;
            if (Known.TryGetValue(piece, out cached)) return cached;
            if (Known.Count >= _walkAt) Forget();
            Parts parts = new Parts
            {
                Chest = piece.GetComponentInChildren<Container>(),
                Smelter = piece.GetComponentInChildren<Smelter>(),
                Cooking = piece.GetComponentInChildren<CookingStation>(),
                Fire = piece.GetComponentInChildren<Fireplace>(),
                Barrel = piece.GetComponentInChildren<Fermenter>(),
                Craft = piece.GetComponentInChildren<CraftingStation>(),
                Hive = piece.GetComponentInChildren<Beehive>(),
                Plant = piece.GetComponentInChildren<Plant>(),
            };
            if (parts.Chest == null && !parts.HasStation && parts.Plant == null) parts = Nothing;
            Known[piece] = parts;
            return parts;
        }
        private static void Forget()
        {
            Dead.Clear();
            foreach (Piece piece in Known.Keys)
            {
                // Destroyed Unity objects compare equal to null while still being keys; they are
                // gathered first because the dictionary can't be changed while its keys are
                // enumerated.
                if (piece == null) Dead.Add(piece);
            }
            foreach (Piece gone in Dead) Known.Remove(gone);
            _walkAt = Math.Max(4096, Known.Count * 2);
        }
    }
}
