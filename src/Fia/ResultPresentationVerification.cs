/*
 * Drives the match-results panel through a scripted finished match and fails the process unless
 * its timing, outcome labels, rendering and dismissal rules hold. _Ready loads nine character
 * sprites, attaches the panel and starts Verify without awaiting it. Verify rewrites the shared
 * _state snapshot, calls View, injects input through the viewport and saves screenshots through
 * Capture. _Draw paints a backdrop and every sprite at the current _frame, so changing _frame
 * between captures is what animates them. The process exits with 0 on a pass and with 1 on the
 * first failed check or exception.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Colyseus;
using Godot;

namespace Fia;

public partial class ResultPresentationVerification : Node2D
{
    /// <summary>
    /// Panel under test, added as a child in _Ready before Verify starts using it.
    /// </summary>
    private readonly MatchResults _panel = new();
    /// <summary>
    /// Shared animation frame index for all sprites; it starts at 0 and is set to 3 between the two
    /// victory captures.
    /// </summary>
    private int _frame;
    private LegacySprite[] _sprites = Array.Empty<LegacySprite>();
    /// <summary>
    /// Finished-match snapshot whose result ended at tick 120 with team 0 winning. Verify changes
    /// tick, tickRate, phase and result fields in place, so each step depends on the state left by
    /// the ones before it.
    /// </summary>
    private readonly Snapshot _state = new()
    {
        phase = "finished",
        tickRate = 60,
        tick = 120,
        resultRemainingTicks = 900,
        winnerTeam = 0,
        result = new MatchResult
        {
            round = 1,
            finishedTick = 120,
            winnerTeam = 0,
            reason = "knockout",
            rows =
            [
                new ResultRow { id = "win", name="Winner", team=0, outcome="win", rank=1, score=6 },
                new ResultRow { id = "loss", name="Loser", team=1, outcome="loss", rank=2, score=1 },
            ],
        },
    };

    public override void _Ready()
    {
        // Character folders 0 through 8 give nine sprites, which _Draw lays out as two rows of
        // five columns.
        _sprites = Enumerable.Range(0, 9).Select(i => LegacySprite.Load($"res://assets/legacy/characters/{i}")).ToArray();
        AddChild(_panel);
        _ = Verify();
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(0, 0, 1120, 800), new Color("cddfeb"));
        // Action 28 is drawn for each sprite, and Math.Min clamps _frame to that action's last
        // frame so a shorter animation holds its final pose instead of indexing past the end.
        // Positions step 190 px across and 170 px down, so sprite 6 lands at (350, 590).
        for (var i = 0; i < _sprites.Length; i++)
            _sprites[i].DrawFrame(this, 28, Math.Min(_frame, _sprites[i].Actions[28].Frames.Length - 1), new Vector2(160 + i % 5 * 190, 420 + i / 5 * 170));
    }

    private void Check(bool value, string message) { if (!value) throw new Exception(message); }
    private async Task<Image> Capture(string name)
    {
        _panel.QueueRedraw();
        QueueRedraw();
        // Waiting for a process frame and then for the post-draw signal makes the viewport texture
        // hold the redraws queued above before it is read back.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var image = GetViewport().GetTexture().GetImage();
        // Screenshots go to an artifacts folder one level above the project root, and a failed
        // save aborts the run like any other check.
        Check(image.SavePng(ProjectSettings.GlobalizePath($"res://../artifacts/results-{name}.png")) == Error.Ok, "capture");
        return image;
    }
    private async Task Verify()
    {
        try
        {
            var returns = 0;
            // Counts return requests instead of contacting a server, so each later check can tell
            // whether an input triggered a return.
            _panel.ReturnToWaiting = () => { returns++; return Task.CompletedTask; };
            var close = _panel.GetNode<Button>("CloseResults");
            // For each rate the celebration must still run at finishedTick + 5*rate - 1 and be
            // over at finishedTick + 5*rate: at 30 Hz that is tick 269 against 270, and at 60 Hz
            // tick 419 against 420.
            foreach (var rate in new[] { 30, 60 })
            {
                _state.tickRate = rate;
                _state.tick = 120 + 5 * rate - 1;
                Check(MatchResults.Celebrating(_state), "presentation ended early");
                _state.tick++;
                Check(!MatchResults.Celebrating(_state), "results did not appear at five seconds");
            }
            _state.tickRate = 60; _state.tick = 120;
            _panel.View(_state, "win");
            Check(!close.Visible, "close must wait for result table");
            // During the celebration an Escape press must not trigger a return.
            GetViewport().PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
            Check(returns == 0, "celebration Escape must not dismiss");
            Check(MatchResults.Outcome(_state, "win") == "WIN" && MatchResults.Outcome(_state, "loss") == "LOSS", "team outcome");

            using var first = await Capture("win-first");
            _frame = 3;
            using var next = await Capture("win");
            // Counts differing pixels in a band that covers both sprite rows (centres at y 420 and
            // 590, x 160 to 920). More than 100 shows that the sprites drew and changed between
            // frame 0 and frame 3.
            var changed = 0;
            for (var y = 310; y < 650; y++)
                for (var x = 80; x < 1060; x++)
                    if (first.GetPixel(x, y) != next.GetPixel(x, y)) changed++;
            Check(changed > 100, "victory sprites must be visible and animate");
            _panel.View(_state, "loss");
            using var loss = await Capture("loss");
            // Turns the result into a draw: no winning team, and every row is marked as a draw.
            _state.result.winnerTeam = -1; foreach (var row in _state.result.rows) row.outcome = "draw";
            Check(MatchResults.Outcome(_state, "loss") == "DRAW", "draw outcome");
            _panel.View(_state, "loss");
            using var draw = await Capture("draw");

            // Restores the win and moves to tick 420, exactly five seconds after finishedTick at
            // 60 Hz, so the panel shows the score table instead of the celebration.
            _state.result.winnerTeam = 0; _state.result.rows[0].outcome = "win"; _state.result.rows[1].outcome = "loss";
            _state.tick = 420; _state.resultRemainingTicks = 600;
            _panel.View(_state, "win");
            using var table = await Capture("table");
            // The centre pixel must differ from the earlier arena capture, which shows that the
            // table is drawn over the arena.
            Check(table.GetPixel(560, 500) != next.GetPixel(560, 500), "results must cover arena after presentation");
            Check(close.Visible && !close.Disabled, "result close button missing");
            // An echoed Escape is key repeat and must not count. The first real press counts once
            // and disables the button, and a further press must add nothing while the return is
            // pending.
            GetViewport().PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true, Echo = true });
            Check(returns == 0, "ignore key repeat");
            GetViewport().PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
            Check(returns == 1 && close.Disabled, "Escape must request immediate waiting return");
            GetViewport().PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
            Check(returns == 1, "duplicate return while awaiting server");
            // Passing through the waiting phase and back to finished precedes the click below,
            // which must count as a second return.
            _state.phase = "waiting"; _panel.View(_state, "win");
            _state.phase = "finished"; _panel.View(_state, "win");
            var center = close.GlobalPosition + close.Size / 2;
            // A press and release at the button centre simulate a left click.
            GetViewport().PushInput(new InputEventMouseButton { Position = center, ButtonIndex = MouseButton.Left, Pressed = true });
            GetViewport().PushInput(new InputEventMouseButton { Position = center, ButtonIndex = MouseButton.Left });
            Check(returns == 2, "close button must request waiting return");
            // In the waiting phase with no result, the panel must hide and must also ignore
            // Escape.
            _state.phase = "waiting"; _state.result = null; _panel.View(_state, "win");
            Check(!_panel.Visible, "stale results on waiting");
            GetViewport().PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
            Check(returns == 2, "hidden results must ignore Escape");
            GD.Print($"PASS result presentation: WIN/LOSS/DRAW, five-second boundary at 30/60Hz, nine victory sprites changedPixels={changed}, score table and waiting reset");
            GetTree().Quit(0);
        }
        catch (Exception ex) { GD.PushError(ex.ToString()); GetTree().Quit(1); }
    }

    /// <summary>
    /// Releases the sprites loaded in _Ready.
    /// </summary>
    public override void _ExitTree() { foreach (var sprite in _sprites) sprite.Dispose(); }
}
