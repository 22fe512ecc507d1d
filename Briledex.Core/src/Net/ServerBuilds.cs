using System;
using System.Collections.Generic;

namespace Briledex.Core.Net
{
    /// The player's messages about building on the server: put a build up, ask what is up, take one,
    /// and an admin's edits to what is kept.
    internal static class ServerBuilds
    {
        /// Biggest package a build list may travel in.
        internal const int MaxBytes = 400 * 1024;

        /// <summary>
        /// Every package opens with this number. A reader that finds another number gives up rather
        /// than misread the fields, so both sides must carry the same value.
        /// </summary>
        private const int Format = 2;

        /// Biggest a player's own build may be.
        internal const int MaxPlayerPieces = 3000;

        /// Unanswered offers one player may have open at once.
        internal const int MaxPending = 5;

        /// A build coming in from a player.
        internal static ZPackage PackPut(string text)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(text ?? "");
            return pkg;
        }

        internal static string UnpackPut(ZPackage pkg)
        {
            // A read past the end throws. The catch makes a short or foreign package come back as
            // null, the same as a wrong format.
            try { return pkg.ReadInt() == Format ? pkg.ReadString() : null; }
            catch (Exception) { return null; }
        }

        internal static ZPackage PackAnswer(Result result, string name, int pieces, bool submitted)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write((int)result);
            pkg.Write(name ?? "");
            pkg.Write(pieces);
            pkg.Write(submitted);
            return pkg;
        }

        internal static bool UnpackAnswer(ZPackage pkg, out Result result, out string name, out int pieces, out bool submitted)
        {
            // The outs are set before reading so a false return still leaves defined values, with
            // Unreadable as the result.
            result = Result.Unreadable; name = ""; pieces = 0; submitted = false;
            try
            {
                if (pkg.ReadInt() != Format) return false;
                result = (Result)pkg.ReadInt();
                name = pkg.ReadString();
                pieces = pkg.ReadInt();
                submitted = pkg.ReadBool();
                return true;
            }
            catch (Exception) { return false; }
        }

        internal static ZPackage PackAsk()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            return pkg;
        }

        internal static bool UnpackAsk(ZPackage pkg)
        {
            try { return pkg.ReadInt() == Format; }
            catch (Exception) { return false; }
        }

        /// Every build is a row of words and of whole numbers. The order is the one given; rows that
        /// would not fit under <see cref="MaxBytes"/> are left out, and <paramref name="cut"/> is how many.
        /// The prices come last, in their own package.
        internal static ZPackage PackList(int revision, bool forAdmin, IList<Entry> builds, out int cut)
        {
            ZPackage rows = new ZPackage();
            ZPackage prices = new ZPackage();
            int kept = 0;
            foreach (Entry b in builds)
            {
                // Checked before each row is written. Rows stop once the two packages together
                // pass MaxBytes less 4096 bytes, which leaves headroom for the header.
                if (rows.Size() + prices.Size() > MaxBytes - 4096) break;
                rows.Write(b.Name ?? "");
                rows.Write(b.Category ?? "");
                rows.Write(b.Author ?? "");
                rows.Write(b.Pieces);
                rows.Write(b.Published);
                rows.Write(b.Submitted);
                rows.Write(b.Mine);
                // Prices go into a package of their own so that a reader can take the rows alone;
                // UnpackList reads prices only when bytes remain.
                prices.Write(b.Price);
                kept++;
            }
            // Rows stop at the first one that does not fit, so cut counts the tail. For example,
            // 120 builds with 100 kept gives a cut of 20.
            cut = builds.Count - kept;
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(revision);
            pkg.Write(forAdmin);
            // This is the count of rows actually written, not builds.Count, and the reader reads
            // exactly this many rows.
            pkg.Write(kept);
            pkg.Write(rows);
            pkg.Write(prices);
            return pkg;
        }

        /// Null when the package is not one to read. The prices may be absent; then every row keeps -1.
        internal static List<Entry> UnpackList(ZPackage pkg, out int revision, out bool forAdmin)
        {
            revision = 0; forAdmin = false;
            try
            {
                if (pkg.ReadInt() != Format) return null;
                revision = pkg.ReadInt();
                forAdmin = pkg.ReadBool();
                int count = pkg.ReadInt();
                // Turns away a count from a damaged or foreign package before it is used to size
                // the list.
                if (count < 0 || count > 100000) return null;
                ZPackage rows = pkg.ReadPackage();
                List<Entry> entries = new List<Entry>(count);
                for (int i = 0; i < count; i++)
                    entries.Add(new Entry
                    {
                        Name = rows.ReadString(),
                        Category = rows.ReadString(),
                        Author = rows.ReadString(),
                        Pieces = rows.ReadInt(),
                        Published = rows.ReadBool(),
                        Submitted = rows.ReadBool(),
                        Mine = rows.ReadBool(),
                    });
                // Prices are read only when bytes remain after the rows. A package without them
                // still reads, and every row keeps -1.
                if (pkg.GetPos() < pkg.Size())
                {
                    ZPackage prices = pkg.ReadPackage();
                    // One price per row, in the same order as the rows. A prices package with
                    // fewer entries throws, and the whole list comes back null.
                    for (int i = 0; i < count; i++) entries[i].Price = prices.ReadInt();
                }
                return entries;
            }
            catch (Exception) { return null; }
        }

        /// One row of the list: what it is called, which kind it is, who put it up, how big, and the flags
        /// a row carries. <see cref="Price"/> is -1 for no price.
        internal sealed class Entry
        {
            internal string Name;
            internal string Category;
            internal string Author;
            internal int Pieces;
            internal bool Published;
            internal bool Submitted;
            internal bool Mine;
            /// <summary>
            /// -1 is the starting value so that rows read without prices count as having no price.
            /// </summary>
            internal int Price = -1;
        }

        /// A build asked for by name.
        internal static ZPackage PackGet(string name)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(name ?? "");
            return pkg;
        }

        internal static string UnpackGet(ZPackage pkg)
        {
            try { return pkg.ReadInt() == Format ? pkg.ReadString() : null; }
            catch (Exception) { return null; }
        }

        /// The build taken out, sent back with its name; the text is absent when there is none.
        internal static ZPackage PackBody(string name, string text)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(name ?? "");
            // The flag goes ahead of the text so that null and empty text stay apart on the wire.
            pkg.Write(text != null);
            if (text != null) pkg.Write(text);
            return pkg;
        }

        internal static bool UnpackBody(ZPackage pkg, out string name, out string text)
        {
            name = ""; text = null;
            try
            {
                if (pkg.ReadInt() != Format) return false;
                name = pkg.ReadString();
                if (pkg.ReadBool()) text = pkg.ReadString();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// An edit asked of a stored build, with the value it needs, if any.
        internal static ZPackage PackEdit(string name, Edit edit, string value)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(name ?? "");
            pkg.Write((int)edit);
            pkg.Write(value ?? "");
            return pkg;
        }

        internal static bool UnpackEdit(ZPackage pkg, out string name, out Edit edit, out string value)
        {
            // Publish is only what is left on failure, so the return value must be checked before
            // edit is acted on.
            name = ""; edit = Edit.Publish; value = "";
            try
            {
                if (pkg.ReadInt() != Format) return false;
                name = pkg.ReadString();
                // The number is cast as it comes, so a value outside Edit arrives unchanged.
                edit = (Edit)pkg.ReadInt();
                value = pkg.ReadString();
                return true;
            }
            catch (Exception) { return false; }
        }

        internal static ZPackage PackEditAnswer(EditResult result, Edit edit, string name, string detail)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write((int)result);
            pkg.Write((int)edit);
            pkg.Write(name ?? "");
            pkg.Write(detail ?? "");
            return pkg;
        }

        internal static bool UnpackEditAnswer(ZPackage pkg, out EditResult result, out Edit edit, out string name, out string detail)
        {
            result = EditResult.Unreadable; edit = Edit.Publish; name = ""; detail = "";
            try
            {
                if (pkg.ReadInt() != Format) return false;
                result = (EditResult)pkg.ReadInt();
                edit = (Edit)pkg.ReadInt();
                name = pkg.ReadString();
                detail = pkg.ReadString();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// Word that the list has changed, with its new revision.
        internal static ZPackage PackChanged(int revision)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(revision);
            return pkg;
        }

        internal static bool UnpackChanged(ZPackage pkg, out int revision)
        {
            revision = 0;
            try
            {
                if (pkg.ReadInt() != Format) return false;
                revision = pkg.ReadInt();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// What an editor asks of a stored build.
        internal enum Edit
        {
            /// <summary>
            /// These values travel as their position numbers, and the same holds for EditResult and
            /// Result. New members go at the end, and none may be reordered.
            /// </summary>
            Publish,
            Hide,
            Rename,
            Move,
            Delete,
            Replace,
        }

        internal enum EditResult
        {
            Done,
            NotAdmin,
            NoSuchBuild,
            NameTaken,
            FileTaken,
            Empty,
            Failed,
            Unreadable,
            TooBig,
            NoPieces,
        }

        internal enum Result
        {
            /// Nothing by this name before; the build is on the list now.
            Stored,
            Replaced,
            NotAdmin,
            TooBig,
            NoPieces,
            Failed,
            Unreadable,
            NotAllowed,
            NameTaken,
            /// Too many builds from this player are already waiting on an answer.
            TooMany,
            /// More pieces than a player's build may have.
            TooManyPieces,
        }
    }
}
