/*
 * Godot scene that loads one sprite set and draws every action animating in a six-column grid.
 * Command-line user arguments can switch on a smoke check or a PNG capture. Either one waits until
 * each action has looped, checks that every frame was shown, and then quits with a status code: 1
 * for a load problem, 2 for missed frames, 3 for a failed save and 0 for success.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fia;
using Godot;
using GC = Godot.Collections;

public partial class SpriteGallery : Node2D {
	private LegacySprite? _sprite;
	private double _elapsed;
	private readonly HashSet<string> _visited = new();
	private bool _smoke, _done;
	private string _capture = "";

	public override void _Ready() {
		TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
		// A thrown load error quits at once; a null sprite only quits when smoke or capture was
		// requested, and otherwise the gallery shows a conversion hint.
		try { _sprite = LegacySprite.Load("res://assets/legacy/hani"); }
		catch (System.Exception e) { GD.PushError(e.Message); GetTree().Quit(1); return; }
		foreach (string a in OS.GetCmdlineUserArgs()) {
			if (a == "--sprite-smoke") _smoke = true;
			else if (a.StartsWith("--capture=")) _capture = a[10..];
		}
		if (_sprite == null && (_smoke || _capture.Length > 0)) {
			GD.PushError("Convert hani.ksp before sprite verification.");
			GetTree().Quit(1);
		}
	}

	public override void _Process(double delta) {
		_elapsed += delta;
		if (Input.IsPhysicalKeyPressed(Key.Escape)) { GetTree().ChangeSceneToFile("res://Main.tscn"); return; }
		if (_sprite != null) {
			// Keys of the form "action:frame" are deduplicated by the set, so its count equals the
			// distinct frames seen so far.
			for (int i = 0; i < _sprite.Actions.Length; i++) _visited.Add($"{i}:{_sprite.FrameIndex(i, _elapsed)}");
			// This is the longest action loop in seconds: 8 frames at 100 ms gives 0.8, so the
			// check runs once elapsed passes 2.6 seconds.
			double longestLoop = _sprite.Actions.Max(a => a.DurationMs * a.Frames.Length) / 1000.0;
			if (!_done && (_smoke || _capture.Length > 0) && _elapsed > longestLoop * 2.0 + 1.0) {
				_done = true;
				if (_visited.Count != _sprite.FrameCount) { GD.PushError($"Sprite playback missed frames: {_visited.Count}/{_sprite.FrameCount}"); GetTree().Quit(2); return; }
				GD.Print($"FIA_SPRITE_PLAYBACK actions={_sprite.Actions.Length} visited={_visited.Count} total={_sprite.FrameCount}");
				// Capture is not awaited; _done stops later frames from starting it again.
				if (_capture.Length > 0) _ = Capture(); else GetTree().Quit(0);
			}
		}
		QueueRedraw();
	}

	private async Task Capture() {
		// Waiting for the post-draw signal makes sure the viewport texture holds a fully drawn
		// frame before it is read.
		await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
		using Image img = GetViewport().GetTexture().GetImage();
		Error err = img.SavePng(_capture);
		if (err != Error.Ok) { GD.PushError("Sprite capture failed: " + err); GetTree().Quit(3); return; }
		GD.Print("FIA_SPRITE_CAPTURE " + _capture);
		GetTree().Quit(0);
	}

	public override void _ExitTree() { _sprite?.Dispose(); }
	private void Text(Vector2 at, string value, int size, Color color) => DrawString(ThemeDB.FallbackFont, at, value, HorizontalAlignment.Left, -1, size, color);

	public override void _Draw() {
		Text(new Vector2(30, 43), "FINAL ICE AGE  /  HANI", 26, new Color("e4f2ff"));
		Text(new Vector2(30, 72), "29 original actions  ·  269 frames  ·  green color key → alpha", 16, new Color("8caecb"));
		Text(new Vector2(30, 98), "Asset timing preview  /  Cross marks the original actor position  /  ESC returns to duel", 14, new Color("8caecb"));
		if (_sprite == null) { Text(new Vector2(30, 170), "Convert hani.ksp first. See README: assets:sprite.", 20, Colors.White); return; }
		for (int i = 0; i < _sprite.Actions.Length; i++) {
			// Cells are 171 by 119 with a step of 181 by 129: action 7 lands in column 1, row 1,
			// at (206, 247).
			Vector2 at = new(25 + (i % 6) * 181, 118 + (i / 6) * 129);
			DrawRect(new Rect2(at, new Vector2(171, 119)), new Color("cadce7"));
			// The cross marks the point handed to the sprite as its drawing origin.
			Vector2 origin = at + new Vector2(85, 80);
			DrawLine(origin + new Vector2(-7, 0), origin + new Vector2(7, 0), new Color("87a5b8"));
			DrawLine(origin + new Vector2(0, -7), origin + new Vector2(0, 7), new Color("87a5b8"));
			_sprite.Draw(this, i, _elapsed, origin);
			var a = _sprite.Actions[i];
			Text(at + new Vector2(7, 98), $"{i:00}  {a.Name.Replace('\\', '/')}", 13, new Color("18344b"));
			Text(at + new Vector2(7, 114), $"{a.Frames.Length} frames  /  {a.DurationMs} ms", 11, new Color("47677c"));
		}
	}
}
