/*
 * Tracks a 2D aim as a whole-degree index from 0 to 359 that sits 45 degrees behind the vector
 * angle, driven by facing changes, key presses and a per-tick Step call. Normal mode clamps aim to
 * within 45 degrees of the facing centre and recentres whenever facing changes. Pin mode rotates
 * freely and keeps aim across facing changes. Auto mode (pin and auto together) copies the
 * direction of the target passed to Step. Verify replays these rules and throws on the first
 * mismatch.
 */
using System;
using Godot;
using GC = Godot.Collections;

namespace Fia;

public sealed class AimController {
	public int Index { get; private set; } = 315;
	public int Facing { get; private set; } = 3;
	public bool Pin { get; private set; }
	public bool Auto { get; private set; }
	public int Speed { get; private set; }         // +/-2 low, +/-3 normal, +/-4 high
	/// <summary>
	/// With Godot's y-down axes, the centres for facings 0, 1, 2 and 3 point up, down, left and
	/// right; for example, 315 plus 45 gives angle 0, which is (1, 0).
	/// </summary>
	public Vector2 Aim => Vector2.FromAngle(Mathf.DegToRad(Index + 45));
	public string Mode => Auto && Pin ? "AUTO" : (Pin ? "PIN" : "NORMAL");

	public void Reset() { Index = 315; Facing = 3; Pin = false; Auto = false; Speed = 0; }
	public void Face(int direction) {
		if (direction == Facing) return;
		Facing = direction;
		if (!Pin) Center();
	}
	/// <summary>
	/// Facing must be 0 to 3, or the array lookup throws.
	/// </summary>
	private int CenterIndex => new[] { 225, 45, 135, 315 }[Facing];
	private void Center() => Index = CenterIndex;

	public void Key(Key key) {
		// Leaving pin also leaves auto and snaps aim back to the facing centre.
		if (key == Godot.Key.Alt) { Pin = !Pin; if (!Pin) { Auto = false; Center(); } }
		else if (key == Godot.Key.Ctrl) {
			// Ctrl cycles normal, then pin, then auto, and back to normal, recentring on that last
			// step.
			if (Auto) { Auto = false; Pin = false; Center(); }
			else if (Pin) Auto = true;
			else Pin = true;
		} else if (key == Godot.Key.Key1) Speed = 0;
		else if (key == Godot.Key.Key2) Speed = 1;
		else if (key == Godot.Key.Key3) Speed = 2;
	}

	public void Point(Vector2 direction) {
		// This is the inverse of Aim, and adding 720 keeps the remainder non-negative:
		// Vector2.Down has angle 90, so the index is (90 - 45 + 720) % 360 = 45. Near-zero vectors
		// leave aim unchanged.
		if (direction.LengthSquared() > 0.001f) Index = ((int)Math.Round(Mathf.RadToDeg(direction.Angle())) - 45 + 720) % 360;
	}

	// Verified original rule: Z rotates counterclockwise, X clockwise.
	public void Step(bool z, bool x, Vector2? target = null) {
		// In auto mode the Z and X keys are ignored, and a null target leaves aim where it is.
		if (Pin && Auto) { if (target != null) Point((Vector2)target); return; }
		if (!x && !z) return;
		// X wins when both keys are held; speeds 0, 1 and 2 give steps of 2, 3 and 4 degrees.
		int amount = x ? Speed + 2 : -(Speed + 2);
		if (!Pin) {
			// This gives the signed offset from the centre in the range -180 to 179. For centre
			// 315 and index 0: (0 - 315 + 540) % 360 - 180 = 45, so further clockwise steps stay
			// clamped at 45.
			int relative = ((Index - CenterIndex + 540) % 360) - 180;
			Index = (CenterIndex + Math.Clamp(relative + amount, -45, 45) + 360) % 360;
			return;
		}
		Index += amount;
		// Overshoot lands exactly on 359 or 0, not on a remainder: 359 plus 4 becomes 0, and 0
		// minus 4 becomes 359.
		if (Index < 0) Index = 359; else if (Index > 359) Index = 0;
	}
	public static void Verify() {
		static void Check(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
		foreach (int facing in new[] { 0, 1, 2, 3 }) {
			AimController c = new();
			c.Face(facing);
			int center = c.Index;
			c.Step(true, false); Check(c.Index == (center - 2 + 360) % 360, "Normal Z must rotate");
			c.Step(false, true); Check(c.Index == center, "Normal X must rotate");
			c.Key(Godot.Key.Key3);
			for (int i = 0; i < 100; i++) c.Step(true, false);
			Check(c.Index == (center - 45 + 360) % 360, "Normal counterclockwise limit");
			for (int i = 0; i < 100; i++) c.Step(false, true);
			Check(c.Index == (center + 45) % 360, "Normal clockwise limit, including wrap");
			c.Step(false, false);
			c.Face(facing);
			Check(c.Index == (center + 45) % 360, "Released keys / same facing must retain aim");
			c.Step(true, false); Check(c.Index == (center + 41) % 360, "Must rotate back from clockwise limit");
			c.Face((facing + 1) % 4);
			Check(c.Index == c.CenterIndex, "Direction change must recenter normal aim");
		}
		AimController p = new();
		p.Key(Godot.Key.Alt);
		p.Step(true, false); Check(p.Index == 313, "Z must rotate counterclockwise");
		p.Face(0); Check(p.Index == 313, "Pin lost aim while moving");
		p.Step(true, true); Check(p.Index == 315, "X must win simultaneous keys");
		p.Key(Godot.Key.Key3);
		p.Step(false, true); Check(p.Index == 319, "Speed 3 must advance four degrees");
		p.Key(Godot.Key.Alt);
		Check(!p.Pin && p.Index == 225, "Leaving pin must face movement direction");
		p.Key(Godot.Key.Ctrl); Check(p.Pin && !p.Auto, "Ctrl must enter pin");
		p.Key(Godot.Key.Ctrl); p.Step(false, false, Vector2.Down); Check(p.Auto && p.Index == 45, "Ctrl automatic target");
		p.Key(Godot.Key.Ctrl); Check(!p.Auto && !p.Pin, "Ctrl must return to normal");
		p.Key(Godot.Key.Alt);
		p.Point(Vector2.FromAngle(Mathf.DegToRad(44)));
		p.Step(false, true); Check(p.Index == 0, "Clockwise wrap");
		p.Step(true, false); Check(p.Index == 359, "Counterclockwise wrap");
		p.Key(Godot.Key.Ctrl); p.Key(Godot.Key.Alt);
		p.Step(true, false, Vector2.Down); Check(!p.Pin && p.Index == 221, "Normal rotation must not auto-target after leaving auto with Alt");
		GD.Print("PASS: normal Z/X +/-45 degrees in all four directions, release, recenter, pin lock, Alt/Ctrl, speed and wrap");
	}
}
