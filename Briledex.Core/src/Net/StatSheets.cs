using System;
using System.Collections.Generic;

namespace Briledex.Core.Net
{
    /// The four numbers an admin may hand a player: health, stamina, eitr, carry weight. A number left
    /// at <see cref="Unset"/> is no number at all — the game's own is kept.
    internal static class StatSheets
    {
        /// <summary>
        /// Checked first by every reader here; any other number gives null or false.
        /// </summary>
        private const int Format = 1;

        /// What a field holds when it is not given: leave it be.
        internal const int Unset = -1;

        /// No number above this is taken.
        internal const int Most = 100000;

        /// Rows a ledger answer carries at most.
        internal const int MostRows = 500;

        internal static bool Valid(Sheet sheet)
        {
            // Health needs at least 1 and the rest at least 0, while Unset passes for every field.
            // For example, Hp 0 fails, Stamina 0 passes and Carry 100001 fails.
            return sheet != null && Fits(sheet.Hp, LeastHp) && Fits(sheet.Stamina, 0) && Fits(sheet.Eitr, 0) && Fits(sheet.Carry, 0);
        }

        /// Health is at least one.
        internal const int LeastHp = 1;

        /// <summary>
        /// Unset is -1, which lies below every least, so it needs its own test.
        /// </summary>
        private static bool Fits(int value, int least) { return value == Unset || (value >= least && value <= Most); }

        /// The numbers in words, for the message an admin reads back.
        internal static string Say(Sheet sheet)
        {
            // A null sheet and a sheet with every field unset both read as the one phrase.
            if (sheet == null || !sheet.Any) return "всё как у игры";
            List<string> parts = new List<string>();
            if (sheet.Hp != Unset) parts.Add("здоровье " + sheet.Hp);
            if (sheet.Stamina != Unset) parts.Add("выносливость " + sheet.Stamina);
            if (sheet.Eitr != Unset) parts.Add("эйтр +" + sheet.Eitr);
            if (sheet.Carry != Unset) parts.Add("вес " + sheet.Carry);
            return string.Join(", ", parts.ToArray());
        }

        /// Every figure, for the log.
        internal static string Describe(Sheet sheet)
        {
            // There is no null check here, so a null sheet throws.
            return "hp " + Num(sheet.Hp) + ", stamina " + Num(sheet.Stamina) + ", eitr " + Num(sheet.Eitr) + ", carry " + Num(sheet.Carry);
        }

        /// <summary>
        /// The invariant culture keeps the log the same under any system locale.
        /// </summary>
        private static string Num(int value) { return value == Unset ? "-" : value.ToString(System.Globalization.CultureInfo.InvariantCulture); }

        internal static ZPackage PackSheet(Sheet sheet)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            Write(pkg, sheet);
            return pkg;
        }

        /// Null when the package is not one to read; unset fields come back unset.
        internal static Sheet UnpackSheet(ZPackage pkg)
        {
            try { return pkg.ReadInt() == Format ? Read(pkg) : null; }
            catch (Exception) { return null; }
        }

        /// Every player in the ledger, with the sheet each holds; at most <see cref="MostRows"/>.
        internal static ZPackage PackLedger(Outcome outcome, IList<Row> rows)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write((int)outcome);
            // Rows past MostRows are dropped, and the count written matches the rows that follow
            // it.
            int count = rows == null ? 0 : Math.Min(rows.Count, MostRows);
            pkg.Write(count);
            for (int i = 0; i < count; i++)
            {
                Row row = rows[i];
                pkg.Write(row.Id ?? "");
                pkg.Write(row.Name ?? "");
                pkg.Write(row.Online);
                pkg.Write(row.Modded);
                pkg.Write(row.You);
                // A null sheet goes out as all unset so every row carries exactly four numbers.
                Write(pkg, row.Sheet ?? new Sheet());
            }
            return pkg;
        }

        /// Null when the package is not one to read or the count is out of reason.
        internal static List<Row> UnpackLedger(ZPackage pkg, out Outcome outcome)
        {
            outcome = Outcome.Done;
            try
            {
                if (pkg.ReadInt() != Format) return null;
                outcome = (Outcome)pkg.ReadInt();
                int count = pkg.ReadInt();
                // The same cap the writer applies; a larger count means the package is not one to
                // read.
                if (count < 0 || count > MostRows) return null;
                List<Row> rows = new List<Row>(count);
                for (int i = 0; i < count; i++)
                    rows.Add(new Row
                    {
                        Id = pkg.ReadString(),
                        Name = pkg.ReadString(),
                        Online = pkg.ReadBool(),
                        Modded = pkg.ReadBool(),
                        You = pkg.ReadBool(),
                        Sheet = Read(pkg),
                    });
                return rows;
            }
            catch (Exception) { return null; }
        }

        internal static ZPackage PackSet(string id, Sheet sheet)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(id ?? "");
            Write(pkg, sheet);
            return pkg;
        }

        internal static bool UnpackSet(ZPackage pkg, out string id, out Sheet sheet)
        {
            id = null; sheet = null;
            try
            {
                if (pkg.ReadInt() != Format) return false;
                id = pkg.ReadString();
                sheet = Read(pkg);
                return true;
            }
            catch (Exception) { return false; }
        }

        internal static ZPackage PackAnswer(Outcome outcome, string id, string name, Sheet sheet, bool told)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write((int)outcome);
            pkg.Write(id ?? "");
            pkg.Write(name ?? "");
            // A null sheet is written as all unset so that the reader's four reads stay in step.
            Write(pkg, sheet ?? new Sheet());
            pkg.Write(told);
            return pkg;
        }

        internal static bool UnpackAnswer(ZPackage pkg, out Outcome outcome, out string id, out string name, out Sheet sheet, out bool told)
        {
            outcome = Outcome.Done; id = null; name = null; sheet = null; told = false;
            try
            {
                if (pkg.ReadInt() != Format) return false;
                outcome = (Outcome)pkg.ReadInt();
                id = pkg.ReadString();
                name = pkg.ReadString();
                sheet = Read(pkg);
                told = pkg.ReadBool();
                return true;
            }
            catch (Exception) { return false; }
        }

        private static void Write(ZPackage pkg, Sheet sheet)
        {
            // This order must match Read field for field: Hp, Stamina, Eitr, Carry.
            pkg.Write(sheet.Hp);
            pkg.Write(sheet.Stamina);
            pkg.Write(sheet.Eitr);
            pkg.Write(sheet.Carry);
        }

        private static Sheet Read(ZPackage pkg)
        {
            return new Sheet { Hp = pkg.ReadInt(), Stamina = pkg.ReadInt(), Eitr = pkg.ReadInt(), Carry = pkg.ReadInt() };
        }

        /// Health, stamina, eitr and carry weight — or left <see cref="Unset"/>, for the numbers to stand
        /// as they are.
        internal sealed class Sheet
        {
            internal int Hp = Unset;
            internal int Stamina = Unset;
            internal int Eitr = Unset;
            internal int Carry = Unset;

            internal bool Any { get { return Hp != Unset || Stamina != Unset || Eitr != Unset || Carry != Unset; } }

            internal bool Same(Sheet other)
            {
                return other != null && Hp == other.Hp && Stamina == other.Stamina && Eitr == other.Eitr && Carry == other.Carry;
            }

            internal Sheet Copy()
            {
                return new Sheet { Hp = Hp, Stamina = Stamina, Eitr = Eitr, Carry = Carry };
            }
        }

        /// What the server knows of a player: his id and name, whether he is on now, whether he runs
        /// the mod, whether this is who asks, and the sheet he stands at.
        internal sealed class Row
        {
            internal string Id;
            internal string Name;
            internal bool Online;
            internal bool Modded;
            internal bool You;
            internal Sheet Sheet = new Sheet();
        }

        internal enum Outcome
        {
            Done,
            NotAdmin,
            BadNumber,
        }
    }
}
