/*
 * Draws two gem variants, a reward readout and a hidden-enemy readout in a fixed layout, then
 * samples the screenshot to confirm that each area draws as expected. _Ready loads the forest map
 * into ItemVisual and starts Verify. _Draw rebuilds the item list in _state on every redraw.
 * Verify waits, reads the viewport, counts pixels, saves a PNG and quits with 0 or 1.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;

namespace Fia;

// Visual checks for reward rendering.
public partial class RewardsRenderingVerification : Node2D
{
	private readonly ItemVisual _items = new();
	/// <summary>
	/// Only phase, tickRate and tick are set here; _Draw fills in the items on each redraw.
	/// </summary>
	private readonly Snapshot _state = new() { phase = "playing", tickRate = 60, tick = 30 };

	public override void _Ready()
	{
		using JsonDocument document = JsonDocument.Parse(FileAccess.GetFileAsString("res://assets/legacy/forest/map.json"));
		// The map's "map" property is deserialized into an ArenaMap, which ItemVisual loads before
		// anything is drawn.
		_items.Load(JsonSerializer.Deserialize<ArenaMap>(document.RootElement.GetProperty("map")));
		_ = Verify();
	}

	public override void _Draw()
	{
		DrawRect(new Rect2(0, 0, 1120, 800), new Color("102030"));
		DrawString(ThemeDB.FallbackFont, new(60, 90), "Gem variants / original combo digits / hidden enemy label",
			HorizontalAlignment.Left, -1, 25);
		// Two kind-15 items that differ only in variant, placed at x 140 and 400 so they fall in
		// the first and second sample columns.
		_state.items =
		[
			new ItemView { id = -1, kind = 15, variant = 0, x = 140, y = 320 },
			new ItemView { id = -2, kind = 15, variant = 1, x = 400, y = 320 },
		];
		_items.Draw(this, Vector2.Zero, _state);
		// The same player data is drawn twice. The call with the last argument true sits in the
		// fourth column, which must stay empty.
		var me = new PlayerView { hp = 5, combo = 12, comboTick = 0, comboTicks = 150, gemTick = 10 };
		_items.DrawRewards(this, new Vector2(660, 380), me, _state, false);
		_items.DrawRewards(this, new Vector2(920, 380), me, _state, true);
		string[] labels = ["GEM A", "GEM B", "12 COMBO + 10 FICE", "Invisible enemy: hidden"];
		for (var i = 0; i < labels.Length; i++)
			DrawString(ThemeDB.FallbackFont, new(65 + i * 260, 470), labels[i], HorizontalAlignment.Left, -1, 16);
	}

	private async Task Verify()
	{
		try
		{
			QueueRedraw();
			// A half-second wait followed by the post-draw signal ensures the captured frame
			// includes the _Draw output.
			await ToSignal(GetTree().CreateTimer(.5), SceneTreeTimer.SignalName.Timeout);
			await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
			using Image image = GetViewport().GetTexture().GetImage();
			var background = new Color("102030");
			int[] visible = new int[4];
			// Samples four 180x200 columns starting at x 50, 310, 570 and 830. A pixel counts as
			// visible when its summed RGB difference from the background exceeds 0.05. Each gem
			// column needs 30 such pixels, the rewards column 100, and the fourth column exactly
			// zero.
			for (var i = 0; i < 4; i++)
				for (var y = 220; y < 420; y++)
					for (var x = 50 + i * 260; x < 230 + i * 260; x++)
					{
						Color c = image.GetPixel(x, y);
						if (Math.Abs(c.R - background.R) + Math.Abs(c.G - background.G) +
							Math.Abs(c.B - background.B) > .05) visible[i]++;
					}
			var variantDifference = 0;
			for (var y = 220; y < 420; y++)
				for (var x = 50; x < 230; x++)
				{
					// Compares each pixel of the first gem column with the pixel 260 px to the
					// right. At least 20 pairs must differ by more than 0.1, or the two variants
					// are taken as identical.
					Color a = image.GetPixel(x, y), b = image.GetPixel(x + 260, y);
					if (Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) > .1) variantDifference++;
				}
			if (variantDifference < 20) throw new Exception("Gem variants are identical");
			// Hidden enemies intentionally draw nothing.
			if (visible[0] < 30 || visible[1] < 30 || visible[2] < 100 || visible[3] != 0)
				throw new Exception($"Rewards visibility: {string.Join(",", visible)}");
			if (image.SavePng(ProjectSettings.GlobalizePath("res://../artifacts/rewards/rendering.png")) != Error.Ok)
				throw new Exception("Capture failed");
			GD.Print($"PASS rewards rendering pixels={string.Join(",", visible)}");
			GetTree().Quit(0);
		}
		catch (Exception exception) { GD.PushError(exception.ToString()); GetTree().Quit(1); }
	}

	/// <summary>
	/// Releases the resources held by ItemVisual.
	/// </summary>
	public override void _ExitTree() => _items.Dispose();
}
