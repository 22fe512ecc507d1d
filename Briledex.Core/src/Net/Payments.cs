using System;
using System.Collections.Generic;

namespace Briledex.Core.Net
{

// A payment request as it travels: what is asked, a label, and up to
// MaxItems items with their counts. Every count is clamped, so the worst a
// crafted client can do is ask.
internal static class Payments
{
	private const int Format = 1;

	internal const string ServerBuild = "build:";

	internal const int MaxItems = 16;
	internal const int MaxUnits = 100000;
	internal const int MaxLabel = 80;

	internal static ZPackage PackPay(int ask, string label,
		IList<KeyValuePair<string, int>> items)
	{
		var package = new ZPackage();
		package.Write(Format);
		package.Write(ask);
		package.Write(Clip(label));
		// Items past MaxItems are dropped silently when packing.
		int count = Math.Min(items.Count, MaxItems);
		package.Write(count);
		for (int i = 0; i < count; i++)
		{
			package.Write(items[i].Key);
			package.Write(items[i].Value);
		}
		return package;
	}

	internal static bool UnpackPay(ZPackage pkg, out int ask, out string label,
		out List<KeyValuePair<string, int>> items)
	{
		ask = 0;
		label = "";
		items = new List<KeyValuePair<string, int>>();
		try
		{
			if (pkg.ReadInt() != Format) return false;
			ask = pkg.ReadInt();
			label = Clip(pkg.ReadString());
			int count = pkg.ReadInt();
			// A count outside 0 to MaxItems rejects the whole package instead of trimming it.
			if (count < 0 || count > MaxItems) return false;
			for (int i = 0; i < count; i++)
			{
				string key = pkg.ReadString();
				int unit = pkg.ReadInt();
				// Counts are clamped, so -5 becomes 0 and 200000 becomes MaxUnits.
				items.Add(new KeyValuePair<string, int>(key, Math.Max(0, Math.Min(unit, MaxUnits))));
			}
			return true;
		}
		catch (Exception) { return false; }
	}

	// One line, at most MaxLabel characters.
	private static string Clip(string label)
	{
		// Null becomes empty, and line breaks become spaces so the label stays on one line.
		label = (label ?? "").Replace('\n', ' ').Replace('\r', ' ');
		return label.Length <= MaxLabel ? label : label.Substring(0, MaxLabel);
	}
}
}
