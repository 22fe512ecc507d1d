/*
 * Holds a copied build's text and counts, plus a static hook that stays null until something
 * assigns it.
 */
using System;

namespace Briledex.Core.Builds;

internal static class Copies
{
	internal sealed class Copy
	{
		internal string Text;
		internal int Pieces;
		internal int Marked;
		internal float Radius;
	}

	internal static Func<string, string, string, string, Copy> Around;
}
