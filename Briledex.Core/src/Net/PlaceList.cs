/*
 * Builds and reads the two packets of a place query: a request that names one kind, and an answer
 * that carries an outcome, the kind echoed back and a list of 2D points. Every packet starts with
 * Format, and a reader that finds another number there returns null. Both sides cap the point
 * count at Most.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Briledex.Core.Net
{
    /// <summary>
    /// Asks the server for the places of one kind, and carries its answer back.
    /// </summary>
    internal static class PlaceList
    {
        /// <summary>
        /// Written first in every packet. Each reader compares it before reading anything else.
        /// </summary>
        internal const int Format = 1;

        /// <summary>
        /// Caps the point count on both sides. A list of 5000 points writes only its first 4000,
        /// and a received count of 9000 is clamped so that only 4000 pairs are read.
        /// </summary>
        internal const int Most = 4000;

        internal const int LongestKind = 64;

        internal enum Outcome : int
        {
            Done = 0,

            NotAdmin = 1,
        }

        internal static ZPackage PackAsk(string kind)
        {
            ZPackage package = new ZPackage();
            package.Write(Format);
            package.Write(kind ?? "");
            return package;
        }

        internal static string UnpackAsk(ZPackage package)
        {
            if (package.ReadInt() != Format)
            {
                return null;
            }

            string kind = package.ReadString();
            // The kind is accepted only if it is non-empty and at most LongestKind characters
            // long. Anything else gives null, the same as a wrong Format.
            return !string.IsNullOrEmpty(kind) && kind.Length <= LongestKind ? kind : null;
        }

        internal static ZPackage PackAnswer(Outcome outcome, string kind, IList<Vector2> places)
        {
            ZPackage package = new ZPackage();
            package.Write(Format);
            package.Write((int)outcome);
            package.Write(kind ?? "");
            // A null list writes a count of 0 and no pairs.
            int count = places == null ? 0 : Mathf.Min(places.Count, Most);
            package.Write(count);
            for (int n = 0; n < count; n++)
            {
                package.Write(places[n].x);
                package.Write(places[n].y);
            }

            return package;
        }

        internal static List<Vector2> UnpackAnswer(ZPackage package, out Outcome outcome, out string kind)
        {
            // These defaults are what a caller holds when the Format check fails and null comes
            // back.
            outcome = Outcome.NotAdmin;
            kind = "";
            if (package.ReadInt() != Format)
            {
                return null;
            }

            outcome = (Outcome)package.ReadInt();
            kind = package.ReadString();
            // A negative count becomes 0, which gives an empty list.
            int count = Mathf.Clamp(package.ReadInt(), 0, Most);
            List<Vector2> places = new List<Vector2>(count);
            for (int n = 0; n < count; n++)
            {
                // C# evaluates the arguments left to right, so x is read before y, matching the
                // order PackAnswer wrote them.
                places.Add(new Vector2(package.ReadSingle(), package.ReadSingle()));
            }

            return places;
        }
    }
}
