using System;
using UnityEngine;

namespace Briledex.Core.Net
{

// Orders for long roads and bridges, and the news sent back about how they
// are laid.
internal static class LongRoads
{
	/// <summary>
	/// Sent first in every package; a reader with a different number rejects the package.
	/// </summary>
	internal const int Format = 1;

	internal const float Past = 100F;

	internal const float Most = 10000F;

	// What arrives of an order — how it went — as one package back to the
	// people who asked for it.
	internal enum News
	{
		Taken,
		Progress,
		Done,
		Stopped,
		Failed,
		Refused,
		Undone,
		UndoLater,
		Going,
	}

	internal static Func<Order, Taking> Taker;

	internal static ZPackage Say(int id, News news, string text, Vector3 end,
		float laid, float total)
	{
		// The write order here must match Hear field for field.
		var package = new ZPackage();
		package.Write(Format);
		package.Write(id);
		package.Write((int)news);
		package.Write(text ?? "");
		package.Write(end);
		package.Write(laid);
		package.Write(total);
		return package;
	}

	internal static bool Hear(ZPackage package, out int id, out News news, out string text,
		out Vector3 end, out float laid, out float total)
	{
		id = 0;
		// On a failed read the caller sees Refused with empty values rather than half-read ones.
		news = News.Refused;
		text = "";
		end = Vector3.zero;
		laid = 0F;
		total = 0F;
		try
		{
			// Any short or broken package ends in the catch as false instead of throwing.
			if (package.ReadInt() != Format) return false;
			id = package.ReadInt();
			news = (News)package.ReadInt();
			text = package.ReadString();
			end = package.ReadVector3();
			laid = package.ReadSingle();
			total = package.ReadSingle();
			return true;
		}
		catch (Exception) { return false; }
	}

	// Raised where a laid road ended, or where one was undone.
	internal static event Action<Vector3> Ended;
	internal static event Action<Vector3> Undone;

	internal static void End(Vector3 at) { if (Ended != null) Ended(at); }

	internal static void Unmake(Vector3 at) { if (Undone != null) Undone(at); }

	internal sealed class Order
	{
		internal int Id;
		internal Vector3 From;
		internal Vector3 To;
		internal float Bend;
		internal float Width;
		internal bool Paved;
		internal bool Smooth;
		internal bool Clear;
		internal bool Round;
		internal int Torch;
		internal float Spacing;
		internal bool Forever;

		// Who asked for it.
		internal long Creator;

		internal string Platform = "";
		internal bool Bridge;
		internal bool BridgeRoof;

		internal bool Solid;
		internal ZPackage Pack()
		{
			// Field order must match Read; new fields may only be appended at the end.
			var package = new ZPackage();
			package.Write(Format);
			package.Write(Id);
			package.Write(From);
			package.Write(To);
			package.Write(Bend);
			package.Write(Width);
			package.Write(Paved);
			package.Write(Smooth);
			package.Write(Clear);
			package.Write(Round);
			package.Write(Torch);
			package.Write(Spacing);
			package.Write(Forever);
			package.Write(Creator);
			package.Write(Platform ?? "");
			package.Write(Bridge);
			package.Write(BridgeRoof);
			package.Write(Solid);
			return package;
		}

		internal static Order Read(ZPackage package)
		{
			// A different format yields null, so callers must check for it.
			if (package.ReadInt() != Format) return null;
			var order = new Order
			{
				Id = package.ReadInt(),
				From = package.ReadVector3(),
				To = package.ReadVector3(),
				Bend = package.ReadSingle(),
				Width = package.ReadSingle(),
				Paved = package.ReadBool(),
				Smooth = package.ReadBool(),
				Clear = package.ReadBool(),
				Round = package.ReadBool(),
				Torch = package.ReadInt(),
				Spacing = package.ReadSingle(),
				Forever = package.ReadBool(),
				Creator = package.ReadLong(),
				Platform = package.ReadString(),
			};
			// An order written before the later fields existed reads as a
			// plain road.
			if (package.GetPos() < package.Size()) order.Bridge = package.ReadBool();
			// Each optional field is read only when bytes remain, and they are read in the same
			// order they are written.
			if (package.GetPos() < package.Size()) order.BridgeRoof = package.ReadBool();
			if (package.GetPos() < package.Size()) order.Solid = package.ReadBool();
			return order;
		}

		// A Vector3 off the network can carry NaN or infinity in any field, and
		// a loop driven by such a number never ends.
		internal bool Finite()
		{
			// Creator and the flags cannot hold such values, so only the floats are checked.
			return Real(From.x) && Real(From.y) && Real(From.z)
				&& Real(To.x) && Real(To.y) && Real(To.z)
				&& Real(Bend) && Real(Width) && Real(Spacing);
		}

		private static bool Real(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
	}

	internal enum Taking { NotMine, Taken, Kept }
}
}
