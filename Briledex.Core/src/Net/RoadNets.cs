/*
 * Builds the packets for a road laid in the background. Ask carries a request (an id, two flags, a
 * position and a nested LongRoads.Order), while Say and Hear carry status updates tagged with the
 * same id. Each update holds a News value, a text, and done and total counters. Every packet
 * starts with Format. Hear catches any read failure and returns false, with its out values left at
 * their defaults.
 */
using System;
using UnityEngine;

namespace Briledex.Core.Net
{
    /// <summary>
    /// What the server says and hears about a road being laid in the background.
    /// </summary>
    internal static class RoadNets
    {
        internal const int Format = 1;

        /// <summary>
        /// These are sent as their int values, so the numbers themselves are the wire form that
        /// both ends must agree on.
        /// </summary>
        internal enum News : int
        {
            Report = 0,

            Taken = 1,

            Progress = 2,

            Done = 3,

            Stopped = 4,

            Refused = 5,
        }

        /// <summary>
        /// A road being taken, and where to put it.
        /// </summary>
        internal sealed class Ask
        {
            internal int Id;

            internal bool Lay;

            internal bool Mountains;

            internal Vector3 At;

            /// <summary>
            /// Starts as an empty order so a fresh Ask can be packed without setting it. Pack also
            /// swaps in an empty order if this is null.
            /// </summary>
            internal LongRoads.Order Roads = new LongRoads.Order();

            internal ZPackage Pack()
            {
                ZPackage package = new ZPackage();
                package.Write(Format);
                package.Write(Id);
                package.Write(Lay);
                package.Write(Mountains);
                package.Write(At);
                package.Write((Roads ?? new LongRoads.Order()).Pack());
                return package;
            }

            internal static Ask Read(ZPackage package)
            {
                if (package.ReadInt() != Format)
                {
                    return null;
                }

                // Object initializers run in textual order, so the fields are read in the same
                // sequence Pack wrote them: Id, Lay, Mountains, At.
                Ask ask = new Ask { Id = package.ReadInt(), Lay = package.ReadBool(), Mountains = package.ReadBool(), At = package.ReadVector3() };
                ask.Roads = LongRoads.Order.Read(package.ReadPackage());
                // If Order.Read gives null, the whole Ask is discarded.
                return ask.Roads == null ? null : ask;
            }
        }

        internal static ZPackage Say(int id, News news, string text, int done, int total)
        {
            ZPackage package = new ZPackage();
            package.Write(Format);
            package.Write(id);
            package.Write((int)news);
            package.Write(text ?? "");
            package.Write(done);
            package.Write(total);
            return package;
        }

        internal static bool Hear(ZPackage package, out int id, out News news, out string text, out int done, out int total)
        {
            // When Hear returns false, the out values are these defaults, with news set to
            // Refused.
            id = 0;
            news = News.Refused;
            text = "";
            done = 0;
            total = 0;
            try
            {
                if (package.ReadInt() != Format)
                {
                    return false;
                }

                id = package.ReadInt();
                // Casting to an enum does not check the value, so a number outside News comes
                // through unchanged.
                news = (News)package.ReadInt();
                text = package.ReadString();
                done = package.ReadInt();
                total = package.ReadInt();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
