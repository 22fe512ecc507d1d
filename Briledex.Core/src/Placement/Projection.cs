using UnityEngine;

namespace Briledex.Core.Placement
{

internal sealed class Projection
{
	/// <summary>
	/// Sixteen steps make a full turn, so an unsnapped heading always lands on one of sixteen
	/// directions.
	/// </summary>
	internal const float TurnStep = 22.5F;

	// One click is a little lift.
	internal const float LiftStep = 0.5F;

	// The arrows nudge by one meter, and by a quarter with Shift.
	internal const float NudgeStep = 1.0F;
	internal const float FineNudgeStep = 0.25F;

	// Eleven meters ahead is where it starts.
	internal const float DefaultDistance = 11.0F;

	// After a click the hands stay held a moment longer, so the same click
	// does not also swing.
	private const float HandsHeldAfterClick = 0.3F;

	/// <summary>
	/// Only one projection exists at a time, and Driver ticks only this one.
	/// </summary>
	internal static Projection Current { get; private set; }

	internal readonly Transform Root;
	internal readonly string Label;

	// Each way of projecting says its own reach.
	internal float Distance = DefaultDistance;
	/// <summary>
	/// When set, this is asked every frame and wins over Distance.
	/// </summary>
	internal System.Func<float> Reach;

	// The extra turn and lift on top of the player's own.
	internal float Turn;
	internal float Lift;

	internal System.Action<Projection, bool> Place;
	internal System.Action<Projection> Redraw;
	internal System.Action<Projection> Adjust;

	// null when the thing can be turned.
	internal string NoTurning;

	// null when Shift lifts it instead. When set, "make it a bit bigger or smaller".
	internal System.Action<Projection, float> Resize;

	private bool _pinned;
	private Vector3 _pinnedAt;
	private float _pinnedHeading;
	private bool _pinnedExact;

	// Where it is right now, pinned or not.
	private Vector3 _base;
	private float _heading;
	private bool _exact;

	// What it points at, while it points at something.
	internal delegate bool Aimer(Player player, out Vector3 at, out float yaw);
	/// <summary>
	/// Returning false falls back to the spot ahead of the player at Reach or Distance.
	/// </summary>
	internal Aimer Aim;

	// The frame Escape put a projection away on, and the last frame something
	// else had the keys.
	private static int _escapeFrame = -1;
	private static int _busyFrame = -1;
	private static float _handsFreeAt;

	private Projection(string label)
	{
		Label = label;
		Root = new GameObject("Briledex projection").transform;
	}

	// One at a time. Starting another takes the first one down.
	internal static Projection Start(string label, float distance = DefaultDistance)
	{
		if (Current != null) Current.Drop();
		Current = new Projection(label) { Distance = distance };

		var player = Player.m_localPlayer;
		if (player != null) Current.Follow(player);
		return Current;
	}

	// The hands let go; the thing stays and the next choice can be made.
	internal void Release()
	{
		if (Current == this) Current = null;
		// Root is left in the world, and the hands stay held for HandsHeldAfterClick even though
		// Current is now empty.
		_handsFreeAt = Time.time + HandsHeldAfterClick;
	}

	internal void Drop()
	{
		if (Current == this) Current = null;
		// Drop takes the projection down and does not stamp the escape frame, so the menu's Esc is
		// not swallowed.
		if (Root != null) Object.Destroy(Root.gameObject);
	}

	// The thing was handed over or thrown away — unlike Drop, this does
	// not count as the menu being left behind for somebody else's.
	internal void Finish()
	{
		Release();
		if (Root != null) Object.Destroy(Root.gameObject);
	}

	internal sealed class Driver : MonoBehaviour
	{
		private void Update()
		{
			if (Current != null) Current.Tick();
		}
	}

	// A projection holds whatever is in the hands so a click that also lands
	// on the world behind it is not also used — and only while something is
	// pointing, so a leftover projection the build does not know about cannot
	// keep stealing the weapon.
	internal static bool HoldsHands
	{
		// The second half keeps the hands held for a moment after Release, even with no projection
		// left.
		get { return (Current != null && !Busy()) || Time.time < _handsFreeAt; }
	}

	// The same for the menu's Esc, so Esc only steps back to the start screen
	// when there is nothing here being projected.
	// One keypress, and also the click that put a projection away — the
	// menu's Esc does not close when a projection was only just closed.
	internal static bool TakesEscape
	{
		get { return (Current != null && !Busy()) || _escapeFrame == Time.frameCount; }
	}

	private static bool Busy()
	{
		// Any open window, chat, console or map counts as something else having the keys, and so
		// does having no local player.
		return Player.m_localPlayer == null
			|| InventoryGui.IsVisible()
			|| (Chat.instance != null && Chat.instance.HasFocus())
			|| Console.IsVisible()
			|| Menu.IsVisible()
			|| TextInput.IsVisible()
			|| StoreGui.IsVisible()
			|| Minimap.IsOpen();
	}

	private void Tick()
	{
		// Root can be destroyed from outside; the projection then clears itself instead of drawing
		// into a missing object.
		if (Root == null) { if (Current == this) { Current = null; } return; }
		var player = Player.m_localPlayer;
		if (player == null) { Drop(); return; }

		bool blocked = Busy();
		if (blocked) _busyFrame = Time.frameCount;

		// What the world just handed came from that same click. Do not place
		// it again on the frame it arrives — wait for a frame that did not
		// include it.
		bool engaged = !blocked && Time.frameCount > _busyFrame + 1;

		if (!blocked)
		{
			bool shift = ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true);
			if (engaged)
			{
				if (ZInput.GetKeyDown(KeyCode.Escape, true))
				{
					// Stamped before Drop so TakesEscape still swallows the menu's Esc on this
					// same frame.
					_escapeFrame = Time.frameCount;
					Drop();
					Ui.Notice.Say("Проекция убрана");
					return;
				}
				// Q and E turn it; with Shift they lift it, or resize it.
				if (ZInput.GetKeyDown(KeyCode.P, true)) Pin(player);
				if (ZInput.GetKeyDown(KeyCode.Q, true)) Step(shift, -1f);
				if (ZInput.GetKeyDown(KeyCode.E, true)) Step(shift, +1f);
				// Arrows move only a pinned projection; unpinned it follows the player anyway.
				if (_pinned) Nudge(shift);
			}
			// Follow runs before Adjust and Place so both see this frame's position.
			Follow(player);
			if (Adjust != null) Adjust(this);

			if (engaged && ZInput.GetButtonDown("Attack") && Place != null) { Place(this, shift); }
		}

		// Only while the projection is still up — Place may have put it
		// away, and a drawing left after that would float where the hands
		// are.
		if (Current == this && Root != null && Redraw != null) Redraw(this);
	}

	private void Step(bool lift, float way)
	{
		if (lift)
		{
			if (Resize != null) Resize(this, way);
			else Lift += way * LiftStep;
		}
		else if (NoTurning != null) Ui.Notice.Say(NoTurning);
		else Turn += way * TurnStep;
	}

	internal bool Pinned { get { return _pinned; } }
	internal Vector3 PinnedAt { get { return _pinnedAt; } }

	internal void PinAt(Vector3 at, float heading, bool exact)
	{
		_pinned = true; _pinnedAt = at; _pinnedHeading = heading; _pinnedExact = exact;
	}

	private void Pin(Player player)
	{
		// P toggles; pinning captures wherever the projection is at this moment, snapped or not.
		_pinned = !_pinned;
		if (_pinned)
		{
			_pinnedAt = _base; _pinnedHeading = _heading; _pinnedExact = _exact;
			Ui.Notice.Say("Закреплено: стрелки — сдвиг, P — открепить");
		}
		else Ui.Notice.Say("Проекция снова за тобой");
	}

	private void Nudge(bool fine)
	{
		// Nudging is relative to where the camera looks, flattened, so Up always means away from
		// the view.
		var camera = GameCamera.instance != null ? GameCamera.instance.transform : Root;
		var ahead = Flat(camera.forward);
		var aside = Flat(camera.right);
		float step = fine ? FineNudgeStep : NudgeStep;

		if (ZInput.GetKeyDown(KeyCode.UpArrow, true))    _pinnedAt += ahead * step;
		if (ZInput.GetKeyDown(KeyCode.DownArrow, true))  _pinnedAt -= ahead * step;
		if (ZInput.GetKeyDown(KeyCode.RightArrow, true)) _pinnedAt += aside * step;
		if (ZInput.GetKeyDown(KeyCode.LeftArrow, true))  _pinnedAt -= aside * step;
	}

	private void Follow(Player player)
	{
		if (_pinned)
		{
			_base = _pinnedAt;
			_heading = _pinnedHeading;
			_exact = _pinnedExact;
		}
		else if (Aim != null && Aim(player, out var hit, out float heading))
		{
			_base = hit;
			_heading = heading;
			_exact = true;
		}
		else
		{
			float reach = Reach != null ? Reach() : Distance;
			_base = player.transform.position + Flat(player.transform.forward) * reach;
			_heading = player.transform.eulerAngles.y;
			_exact = false;
		}

		var position = _base;

		// A place it snapped to keeps its height; anything else sits on the ground.
		if (!_exact && ZoneSystem.instance != null) position.y = ZoneSystem.instance.GetGroundHeight(position);
		position.y += Lift;

		// A part that snapped on has a heading of its own — rounding it to
		// the turn step would throw the snap away.
		float yaw = _exact ? _heading + Turn : Mathf.Round((_heading + Turn) / TurnStep) * TurnStep;
		Root.SetPositionAndRotation(position, Quaternion.Euler(0F, yaw, 0F));
	}

	private static Vector3 Flat(Vector3 v)
	{
		v.y = 0F;
		// Looking straight up or down leaves no horizontal part, so forward stands in instead of a
		// zero vector.
		return v.sqrMagnitude < 0.000001F ? Vector3.forward : v.normalized;
	}
}

}
