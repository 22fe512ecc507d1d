using System;
using System.Collections.Generic;

namespace Briledex.Core.Net
{
    /// <summary>
    /// Players' runes, end to end: how everyone's are listed, and an admin giving some.
    /// </summary>
    internal static class RuneLedger
    {
        /// <summary>
        /// A reader that meets another format returns null or false instead of reading on.
        /// </summary>
        private const int Format = 1;

        /// <summary>
        /// Most runes an admin gives at once.
        /// </summary>
        internal const int MostGrant = 10000;

        /// <summary>
        /// Most names a list of runes carries, so a bad packet cannot make a huge one.
        /// </summary>
        internal const int MostRows = 2000;

        /// <summary>
        /// One player's runes, named and timed.
        /// </summary>
        internal sealed class Row
        {
            internal string Id;

            internal string Name;

            internal int Balance;

            /// <summary>
            /// How many runes until the next point.
            /// </summary>
            internal int ToNext;

            /// <summary>
            /// Packed as a long, eight bytes.
            /// </summary>
            internal long Played;

            internal bool Online;

            internal bool Away;
        }

        internal enum Outcome
        {
            Done,
            NotAdmin,
            NoWallet,
            BadAmount
        }

        /// <summary>
        /// The list of everyone's runes, as the server packs it.
        /// </summary>
        internal static ZPackage PackLedger(Outcome outcome, IList<Row> rows)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write((int)outcome);
            // Packing stops at 2000 rows, the same cap the reader refuses beyond.
            int count = rows == null ? 0 : Math.Min(rows.Count, MostRows);
            pkg.Write(count);
            for (int n = 0; n < count; n++)
            {
                Row row = rows[n];
                pkg.Write(row.Id ?? "");
                pkg.Write(row.Name ?? "");
                pkg.Write(row.Balance);
                pkg.Write(row.ToNext);
                pkg.Write(row.Played);
                pkg.Write(row.Online);
                pkg.Write(row.Away);
            }

            return pkg;
        }

        internal static List<Row> UnpackLedger(ZPackage pkg, out Outcome outcome)
        {
            // Starts as Done, so a caller must check for a null list rather than trust the outcome
            // alone.
            outcome = Outcome.Done;
            try
            {
                if (pkg.ReadInt() != Format)
                {
                    return null;
                }

                // Cast as it comes; a number outside the enum is kept, not refused.
                outcome = (Outcome)pkg.ReadInt();
                int count = pkg.ReadInt();
                // A negative count, or one over 2000, throws the whole list away.
                if (count < 0 || count > MostRows)
                {
                    return null;
                }

                List<Row> rows = new List<Row>(count);
                for (int n = 0; n < count; n++)
                {
                    // Fields are read in just the order PackLedger writes them; a change on one
                    // side must match the other.
                    rows.Add(new Row
                    {
                        Id = pkg.ReadString(),
                        Name = pkg.ReadString(),
                        Balance = pkg.ReadInt(),
                        ToNext = pkg.ReadInt(),
                        Played = pkg.ReadLong(),
                        Online = pkg.ReadBool(),
                        Away = pkg.ReadBool()
                    });
                }

                return rows;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A gift of runes to one player.
        /// </summary>
        internal static ZPackage PackGrant(string id, int runes)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(id ?? "");
            // Not checked against MostGrant or for sign here; the receiver has to judge the
            // amount.
            pkg.Write(runes);
            return pkg;
        }

        internal static bool UnpackGrant(ZPackage pkg, out string id, out int runes)
        {
            id = null;
            runes = 0;
            try
            {
                if (pkg.ReadInt() != Format)
                {
                    return false;
                }

                id = pkg.ReadString();
                // Any int is passed through, negative or over MostGrant.
                runes = pkg.ReadInt();
                return true;
            }
            catch (Exception)
            {
                // A cut-short packet leaves id null, so a caller must check the result before
                // using it.
                return false;
            }
        }

        /// <summary>
        /// What came of a gift, for the one who gave it: how many runes moved and where the balance stands.
        /// </summary>
        internal static ZPackage PackAnswer(Outcome outcome, string id, string name, int moved, int balance)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write((int)outcome);
            pkg.Write(id ?? "");
            pkg.Write(name ?? "");
            pkg.Write(moved);
            pkg.Write(balance);
            return pkg;
        }

        internal static bool UnpackAnswer(ZPackage pkg, out Outcome outcome, out string id, out string name, out int moved, out int balance)
        {
            // On failure outcome stays Done, so only the return value says whether anything was
            // read.
            outcome = Outcome.Done;
            id = null;
            name = null;
            moved = 0;
            balance = 0;
            try
            {
                if (pkg.ReadInt() != Format)
                {
                    return false;
                }

                outcome = (Outcome)pkg.ReadInt();
                id = pkg.ReadString();
                name = pkg.ReadString();
                moved = pkg.ReadInt();
                balance = pkg.ReadInt();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Word to a player that runes were given: how many moved and where the balance stands.
        /// </summary>
        internal static ZPackage PackGranted(int moved, int balance)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(moved);
            pkg.Write(balance);
            return pkg;
        }

        internal static bool UnpackGranted(ZPackage pkg, out int moved, out int balance)
        {
            moved = 0;
            balance = 0;
            try
            {
                if (pkg.ReadInt() != Format)
                {
                    return false;
                }

                moved = pkg.ReadInt();
                balance = pkg.ReadInt();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
