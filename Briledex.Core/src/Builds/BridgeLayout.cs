/*
 * Lays out a wooden bridge as a flat list of prefab pieces in coordinates relative to the bridge:
 * across from the centre line, up from origin, and along from the near end. Lay drives the work.
 * It samples ground along the centre line, has PlanLegs choose leg probes, and then adds the deck,
 * leg poles, two stair flights and, if roofed, the roof. Flight and Cover both read and write the
 * shared Result, and Cover depends on the tread counts the flights leave there, so the flights
 * must run first. The caller's ground callback supplies every height, and the finished list is
 * stably sorted bottom-up.
 */
using System;
using System.Collections.Generic;

namespace Briledex.Core.Builds;

internal static class BridgeLayout
{
	/// <summary>
	/// Prefab names written into Piece.Prefab. PolePrefab serves both leg poles and roof columns,
	/// while RailPrefab is only the short post at each roofed leg.
	/// </summary>
	internal const string DeckPrefab = "wood_floor";
	internal const string PolePrefab = "wood_pole2";
	internal const string StairPrefab = "wood_stair";
	internal const string BeamPrefab = "wood_beam";
	internal const string RailPrefab = "wood_pole";
	internal const string SlopePrefab = "wood_roof";
	internal const string RidgePrefab = "wood_roof_top";
	internal const string GablePrefab = "wood_wall_roof";

	/// <summary>
	/// Grid step. Deck tiles, sections and stair rows are laid this far apart, and each pole piece
	/// is counted as covering this much height.
	/// </summary>
	internal const float Module = 2f;

	/// <summary>
	/// Probe spacing along the bridge. With 1, probe i sits at along i, which is why leg indices
	/// are passed straight on as along coordinates.
	/// </summary>
	private const int Probe = 1;

	/// <summary>Half of a pole, from the centre to its end.</summary>
	private const float PoleHalf = 1f;

	/// <summary>Down of one tread.</summary>
	private const float StairDrop = 1f;
	/// <summary>Rise of one tread.</summary>
	private const float StairRise = 1f;
	/// <summary>
	/// Horizontal step between treads. Flight samples ground half a run (0.987) past each tread,
	/// and Cover divides by this run to find the drop under stair columns.
	/// </summary>
	private const float StairRun = 1.974f;
	/// <summary>
	/// Flights stop at this many treads. A flight that reaches the limit without meeting ground
	/// marks the result Hanging.
	/// </summary>
	private const int MostTreads = 9;

	/// <summary>
	/// Offsets above the deck floor used by Cover: beams at 1, rails at 0.5, posts at 2, the ridge
	/// of a one-wide roof at 3 and the lowest slope row at 3.
	/// </summary>
	private const float BeamRise = 1f;
	private const float RailRise = 0.5f;
	private const float RoofPostRise = 2f;
	private const float NarrowRidgeRise = 3f;
	private const float SlopeRise = 3f;

	private const float RoofBite = 0.5f;

	/// <summary>
	/// Cross spacing of roof columns in ColumnsAcross, and the preferred leg spacing for roofed
	/// bridges 3 or 4 wide.
	/// </summary>
	private const float ColumnSpacing = 4f;
	/// <summary>
	/// Span allowed where the ground is at or above deck level, that is, SpanFor of zero height.
	/// </summary>
	internal const float MaxFreeSpan = 16f;

	/// <summary>
	/// Tallest leg PlanLegs will seat at an intermediate probe. SpanFor returns 0 above this
	/// height.
	/// </summary>
	internal const float MaxLegHeight = 14f;

	/// <summary>
	/// Preferred leg spacing, in probe steps, for unroofed or narrow bridges.
	/// </summary>
	private const float PreferredSpacing = 6f;

	/// <summary>
	/// The first LegHeights entry not below height picks the matching LegSpans entry. Height 5
	/// selects 6 and gives 10, height 14 gives 2, and anything over 14 gives 0, which no jump can
	/// meet.
	/// </summary>
	internal static float SpanFor(float height)
	{
		if (height <= 0f) return MaxFreeSpan;
		for (int i = 0; i < LegHeights.Length; i++)
			if (height <= LegHeights[i]) return LegSpans[i];
		return 0f;
	}

	/// <summary>
	/// Roofed bridges 3 or 4 wide prefer legs 4 apart, and those 5 or wider 2 apart. All other
	/// bridges use 6.
	/// </summary>
	internal static float SpacingFor(bool roofed, int width)
	{
		if (!roofed || width < 3) return PreferredSpacing;
		return width < 5 ? ColumnSpacing : Module;
	}

	/// <summary>
	/// Returns early with an empty list and UnloadedAt set at the first probe the ground callback
	/// cannot answer. For example, length 10 gives 6 sections at along 0 to 10 and 11 probes at
	/// along 0 to 10.
	/// </summary>
	internal static Result Lay(
		float length, int width, bool roofed,
		float deck, float origin,
		GroundAt ground, List<Piece> into)
	{
		// The list is reused: it is cleared first, so an early return leaves it empty.
		into.Clear();
		var result = new Result();
		width = Math.Max(1, width);

		int sections = (int)Math.Floor(length / Module) + 1;
		result.Sections = sections;
		int probes = (sections - 1) * 2 / Probe + 1;

		var heights = new float[probes];
		var seats = new bool[probes];
		for (int i = 0; i < probes; i++)
		{
			if (!ground(0f, i, out heights[i]))
			{
				result.UnloadedAt = i;
				return result;
			}
			// Legs may stand on either end and on every odd probe, which lies midway between deck
			// sections.
			seats[i] = i == 0 || i == probes - 1 || i % 2 == 1;
		}
		PlanLegs(heights, seats, deck, SpacingFor(roofed, width), result);

		// Deck and ground heights are absolute, while pieces are placed relative to origin, so
		// each height is shifted by origin.
		float floor = deck - origin;
		// Width 3 gives half 2, placing tiles at -2, 0 and 2, and edge 3, placing side pieces
		// flush with the outer tile edges.
		float half = (width - 1) * .5f * Module;
		float edge = width * Module / 2f;
		int last = sections - 1;

		for (int s = 0; s < sections; s++)
		for (int a = 0; a < width; a++)
			Add(into, DeckPrefab, a * Module - half, floor, s * Module);

		foreach (int leg in result.Legs)
		foreach (float across in new[] { -edge, edge })
		{
			// Each side of a leg reads its own ground and falls back to the centre probe's height
			// when that spot cannot be read.
			float drop = deck - GroundUnder(ground, across, leg, heights[leg / Probe]);
			// A drop of 1 or less needs no pole. Otherwise ceil(drop/2) pieces stack down from the
			// floor, so drop 5 gives poles centred 1, 3 and 5 below the floor.
			if (drop <= PoleHalf) continue;
			int steps = (int)Math.Ceiling(drop / Module);
			for (int i = 0; i < steps; i++)
				Add(into, PolePrefab, across, floor - PoleHalf - i * Module, leg);
		}

		// The near flight runs toward negative along with yaw 180, and the far flight runs past
		// the last section.
		result.NearTreads = Flight(into, ground, deck, floor, width, half,   0f, -1, result);
		result.FarTreads  = Flight(into, ground, deck, floor, width, half, last * Module, +1, result);

		if (roofed)
			Cover(into, ground, heights, deck, origin, floor, width, half, edge, last, result);

		Sort(into);
		return result;
	}

	/// <summary>
	/// A greedy walk from probe 0. From each leg it takes the farthest reachable seat within
	/// prefer, or else the farthest reachable one at all. A seat is reachable when the jump fits
	/// the shorter span of the two leg heights. Example: deck 10, flat ground 8, 11 probes and
	/// prefer 6 step from 0 to 5 and then to 10.
	/// </summary>
	internal static void PlanLegs(
		float[] ground, bool[] seats, float deck, float prefer, Result result)
	{
		result.Legs.Clear();
		result.Legs.Add(0);

		int last = ground.Length - 1;
		// A single probe leaves leg 0 standing, and no probes leaves Stands false.
		if (last <= 0)
		{
			result.Stands = ground.Length != 0;
			return;
		}

		int leg = 0;
		while (leg < last)
		{
			int firm = -1;
			int reach = -1;
			for (int at = leg + 1; at <= last; at++)
			{
				bool edge = at == last;
				if (!edge && !seats[at]) continue;
				// The end probe skips the seat and height filters, but SpanFor still returns 0
				// above 14, so a too-tall end fails the span check.
				if (!edge && Height(ground, deck, at) > MaxLegHeight) continue;
				float span = Math.Min(SpanFor(Height(ground, deck, leg)),
					SpanFor(Height(ground, deck, at)));
				int jump = at - leg;
				if (jump > span) continue;

				reach = at;
				if (jump <= prefer) firm = at;
			}

			int chosen = firm >= 0 ? firm : reach;
			// When no leg fits, the gap runs from the current leg to the next usable seat, or to
			// the end. The end is still added so that Legs closes.
			if (chosen < 0)
			{
				result.GapFrom = leg;
				result.GapTo = last;
				for (int at = leg + 1; at < last; at++)
					if (seats[at] && Height(ground, deck, at) <= MaxLegHeight)
					{
						result.GapTo = at;
						break;
					}
				result.Legs.Add(last);
				result.Stands = false;
				return;
			}

			leg = chosen;
			result.Legs.Add(leg);
		}
		result.Stands = true;
	}

	private static float Height(float[] ground, float deck, int at)
	{
		return Math.Max(0f, deck - ground[at]);
	}

	private static float GroundUnder(GroundAt ground, float across, float along, float fallback)
	{
		return ground(across, along, out float height) ? height : fallback;
	}

	/// <summary>
	/// Lays rows of treads outward, each 1 lower and 1.974 further out, until the ground half a run
	/// ahead is within 0.5 of the tread; one more tread is then laid. Deck 10 over flat ground 7
	/// gives drops 1 to 4 and returns 4. The flight stops at one tread if the ground is already
	/// there, and returns without setting Hanging if the ground cannot be read.
	/// </summary>
	private static int Flight(List<Piece> into, GroundAt ground, float deck, float floor,
		int width, float half, float from, float sense, Result result)
	{
		float yaw = sense > 0 ? 0f : 180f;
		int treads = 0;
		bool ended = false;

		for (int i = 0; i < MostTreads; i++)
		{
			float along = 2f + i * StairRun;
			float drop = StairDrop + i * StairRise;
			for (int a = 0; a < width; a++)
				Add(into, StairPrefab, a * Module - half, floor - drop, from + sense * along, yaw);
			treads++;
			if (ended) break;

			if (!ground(0f, from + sense * (along + .987f), out float under)) return treads;
			if (deck - drop - .5f > under) continue;
			if (i == 0) return treads;

			ended = true;
		}

		// Only a flight that ran out of treads while still above ground is marked Hanging.
		if (!ended) result.Hanging = true;
		return treads;
	}

	/// <summary>
	/// Here rise is the deck floor height. The slope and ridge rows and the columns on the treads
	/// extend the roof over both stair flights.
	/// </summary>
	private static void Cover(
		List<Piece> into, GroundAt ground, float[] heights, float deck, float origin,
		float rise, int width, float half, float edge, int last, Result result)
	{
		for (int s = 0; s <= last; s++)
		foreach (float across in new[] { -edge, edge })
			Add(into, BeamPrefab, across, rise + BeamRise, s * Module, 90f);

		foreach (int leg in result.Legs)
		foreach (float across in new[] { -edge, edge })
		{
			Add(into, RailPrefab, across, rise + RailRise, leg);
			Add(into, PolePrefab, across, rise + RoofPostRise, leg);
		}

		// Width 3 gives half 2, over 2 and ridge 4. Width 4 gives half 3, over 1 and ridge 5.
		// Width 1 gives ridge 3.
		float over = width % 2 == 1 ? Module : PoleHalf;
		float ridge = width > 1
			? SlopeRise + (half - over) / 2f + 1f
			: NarrowRidgeRise;

		foreach (float across in ColumnsAcross(width, half))
		foreach (int leg in result.Legs)
			Column(into, across, rise + RoofOver(across, width, half, ridge),
				GroundUnder(ground, across, leg, heights[leg / Probe]) - origin, leg);

		// Roof rows run one module past each end per tread, so the stairs stay covered.
		for (int gable = -result.NearTreads; gable <= last + result.FarTreads; gable++)
		{
			if (width > 1)
				for (int a = 0; a < width; a++)
				{
					float across = a * Module - half;
					if (Math.Abs(across) < .01f) continue;
					// Slope rows step up toward the centre. At width 5, where half is 4, tiles at
					// ±2 sit 1 higher than tiles at ±4.
					float bite = (half - Math.Abs(across)) / 2f;
					Add(into, SlopePrefab, across, rise + SlopeRise + bite,
						gable * Module, across < 0f ? -90f : 90f);
				}

			if (width % 2 == 1)
				Add(into, RidgePrefab, 0f, rise + ridge, gable * Module, -90f);
		}

		foreach (float side in new[] { -1f, 1f })
		{
			int treads = side < 0f ? result.NearTreads : result.FarTreads;
			for (int i = 1; i <= treads; i++)
			{
				float along = side < 0f ? -i * Module : (last + i) * Module;
				// Each stair column ends above the tread below it. For i=1 the top is 1 below the
				// floor, and for i=2 it is about 2.01 below.
				float drop = Math.Max(0f, (i * Module - Module) / StairRun);
				float top = rise - (StairDrop + drop * StairRise);
				foreach (float across in new[] { -edge, edge })
					Column(into, across, rise + RoofOver(across, width, half, ridge), top, along);
				if (width >= 3)
					Column(into, 0f, rise + RoofOver(0f, width, half, ridge), top, along);
			}
		}

		foreach (float across in new[] { -edge, edge })
		{
			Add(into, GablePrefab, across, rise, -Module, -90f);
			Add(into, GablePrefab, across, rise, (last + 1) * Module, 90f);
		}
	}

	/// <summary>
	/// Widths under 3 get no columns. Otherwise there is a centre column plus pairs every 4 out to
	/// half - 1: width 9 gives 0 and ±4, and width 11 gives 0, ±4 and ±8.
	/// </summary>
	internal static List<float> ColumnsAcross(int width, float half)
	{
		var columns = new List<float>();
		if (width < 3) return columns;
		columns.Add(0f);
		for (float across = ColumnSpacing; across <= half - PoleHalf; across += ColumnSpacing)
		{
			columns.Add(across);
			columns.Add(-across);
		}
		return columns;
	}

	/// <summary>
	/// Gives the height of the roof underside above the floor at a cross position. One-wide roofs
	/// and the centre of odd-width roofs use the ridge. Elsewhere it is 3 + (half - |across|)/2,
	/// clamped at the edge, so width 5 gives 3 at across 4 or 5 and 4 at across 2.
	/// </summary>
	internal static float RoofOver(float across, int width, float half, float ridge)
	{
		if (width < 2) return ridge;
		if (width % 2 == 1 && Math.Abs(across) < .01f) return ridge;

		float off = Math.Min(Math.Abs(across), half);
		return SlopeRise + (half - off) / 2f;
	}

	/// <summary>
	/// Stacks 2-high pieces down from top + 0.5 to bottom, rounding up, and adds nothing when
	/// bottom is at or above that top.
	/// </summary>
	private static void Column(List<Piece> into, float across, float top, float bottom, float along)
	{
		top += RailRise;
		float height = top - bottom;
		if (height <= 0f) return;

		int steps = (int)Math.Ceiling(height / Module);
		for (int i = 0; i < steps; i++)
			Add(into, PolePrefab, across, top - PoleHalf - i * Module, along);
	}

	private static void Add(List<Piece> into, string prefab, float across, float up, float along, float yaw = 0f)
	{
		into.Add(new Piece
		{
			Prefab = prefab,
			Across = across,
			Up = up,
			Along = along,
			Yaw = yaw,
		});
	}

	/// <summary>
	/// Orders pieces lowest first. Array.Sort is not stable, so the original index breaks ties and
	/// keeps the list order among pieces of equal height.
	/// </summary>
	private static void Sort(List<Piece> pieces)
	{
		var order = new int[pieces.Count];
		for (int i = 0; i < order.Length; i++) order[i] = i;

		var copy = pieces.ToArray();
		Array.Sort(order, (a, b) =>
		{
			int by = copy[a].Up.CompareTo(copy[b].Up);
			return by != 0 ? by : a.CompareTo(b);
		});

		for (int i = 0; i < order.Length; i++) pieces[i] = copy[order[i]];
	}

	internal sealed class Result
	{
		internal readonly List<int> Legs = new List<int>();
		internal int Sections;
		internal bool Stands;
		internal int NearTreads;
		internal int FarTreads;
		internal bool Hanging;

		/// <summary>
		/// A value of -1 means unset. GapFrom and GapTo are probe indices of a span no leg could
		/// cross.
		/// </summary>
		internal int GapFrom = -1;
		internal int GapTo = -1;
		internal int UnloadedAt = -1;

		/// <summary>
		/// Counts the legs between the two end legs.
		/// </summary>
		internal int Piers => Math.Max(0, Legs.Count - 2);
	}

	internal struct Piece
	{
		internal string Prefab;
		internal float Across;
		internal float Up;
		internal float Along;
		internal float Yaw;
	}

	/// <summary>
	/// Gives the absolute ground height at a point, or returns false when the height cannot be
	/// read.
	/// </summary>
	internal delegate bool GroundAt(float across, float along, out float height);

	/// <summary>
	/// Parallel tables read by SpanFor. The heights must ascend, and both arrays must have the same
	/// length.
	/// </summary>
	private static readonly float[] LegHeights = { 2, 4, 6, 8, 10, 12, 14 };
	private static readonly float[] LegSpans = { 16, 14, 10, 10, 6, 4, 2 };
}
