/*
 * Godot control for the end-of-round results, refreshed by calling View with each snapshot and the
 * local player id. It is visible only while the phase is "finished" and a result exists. For the
 * first PresentationSeconds after the result's finishedTick it only draws a centered outcome
 * banner, lets mouse input pass through, and hides the close button and ignores Esc. After that it
 * draws a full score table, and the button or Esc calls CloseResults, which awaits the
 * ReturnToWaiting callback once at a time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace Fia;

public partial class MatchResults : Control
{
    /// <summary>
    /// Converted to ticks by multiplying with the snapshot tick rate in Celebrating.
    /// </summary>
    public const int PresentationSeconds = 5;

    Snapshot _state = new();
    string _me = "";
    /// <summary>
    /// Set by the owner; while it is null, closing does nothing.
    /// </summary>
    public Func<System.Threading.Tasks.Task> ReturnToWaiting;
    /// <summary>
    /// Guards against starting a second return while one is awaited; cleared when the panel hides
    /// or the callback throws.
    /// </summary>
    private bool _returning;
    private readonly Button _close = new()
    {
        Name = "CloseResults",
        Text = "닫기 (Esc)",
        Position = new Vector2(806, 18),
        Size = new Vector2(162, 38),
        FocusMode = FocusModeEnum.None,
    };

    /// <summary>
    /// Example: tickRate 20 gives a 100-tick window, so finishedTick 500 celebrates through tick
    /// 599; Math.Max turns a tick rate of 0 into a 5-tick window instead of none.
    /// </summary>
    public static bool Celebrating(Snapshot state) => state.phase == "finished" &&
        state.result != null && state.tick - state.result.finishedTick <
        PresentationSeconds * Math.Max(1, state.tickRate);

    /// <summary>
    /// Prefers the viewer's own row outcome, upper-cased; with no result or no row for me it falls
    /// back to the winning team, or "DRAW" when winnerTeam is negative.
    /// </summary>
    public static string Outcome(Snapshot state, string me)
    {
        return state.result?.rows.FirstOrDefault(row => row.id == me)?.outcome.ToUpperInvariant() ??
               (state.winnerTeam >= 0 ? $"TEAM {state.winnerTeam + 1} WINS" : "DRAW");
    }

    public MatchResults()
    {
        Name = "MatchResults";
        Position = new Vector2(64, 114);
        Size = new Vector2(992, 612);
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;
        AddChild(_close);
        // The task is discarded; CloseResults catches callback failures itself.
        _close.Pressed += () => _ = CloseResults();
    }

    public void View(Snapshot state, string me)
    {
        _state = state;
        _me = me;
        Visible = state.phase == "finished" && state.result != null;
        // Resetting here lets the next result panel start with an enabled button.
        if (!Visible) _returning = false;
        _close.Visible = Visible && !Celebrating(state);
        _close.Disabled = _returning;
        // During the banner, clicks fall through to whatever is beneath.
        MouseFilter = Celebrating(state) ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
        QueueRedraw();
    }

    private async Task CloseResults()
    {
        if (!IsVisibleInTree() || Celebrating(_state) || _returning ||
            ReturnToWaiting == null) return;
        _returning = true;
        _close.Disabled = true;
        try
        {
            await ReturnToWaiting();
        }
        catch (Exception error)
        {
            // Re-enables the button so the player can retry after the error is logged.
            _returning = false;
            _close.Disabled = false;
            GD.PushError("Waiting room return failed: " + error.Message);
        }
    }

    public override void _Input(InputEvent inputEvent)
    {
        if (IsVisibleInTree() && !Celebrating(_state) && inputEvent is InputEventKey key &&
            key.Pressed && !key.Echo && (key.Keycode == Key.Escape ||
            key.PhysicalKeycode == Key.Escape))
        {
            // Consumes Esc so other nodes don't also react to it.
            GetViewport().SetInputAsHandled();
            _ = CloseResults();
        }
    }

    private void Text(float x, float y, string value, int size, Color color)
    {
        DrawString(ThemeDB.FallbackFont, new Vector2(x, y), value, HorizontalAlignment.Left,
            -1, size, color);
    }

    public override void _Draw()
    {
        var result = _state.result;
        if (result == null) return;
        var bright = new Color("edf6ff");
        var muted = new Color("acc3da");
        var accent = new Color("79e5ff");
        if (Celebrating(_state))
        {
            string outcome = Outcome(_state, _me);
            // Only the exact texts "WIN" and "LOSS" get special colors; any other outcome,
            // including the team fallback, uses light blue.
            var color = new Color(outcome == "WIN" ? "ffe083" : outcome == "LOSS" ? "ff9292" : "bde8ff");
            DrawRect(new Rect2(252, 42, 488, 112), new Color("101d2ee6"));
            var font = ThemeDB.FallbackFont;
            float width = font.GetStringSize(outcome, HorizontalAlignment.Left, -1, 44).X;
            // Centered horizontally: with Size.X 992 and a text width of 200, x is 396.
            Text((Size.X - width) / 2, 96, outcome, 44, color);
            string winner = result.winnerTeam < 0 ? "ROUND DRAW" :
                $"TEAM {result.winnerTeam + 1} WINS";
            float winnerWidth = font.GetStringSize(winner, HorizontalAlignment.Left, -1, 16).X;
            Text((Size.X - winnerWidth) / 2, 132, winner, 16, bright);
            return;
        }
        DrawRect(new Rect2(Vector2.Zero, Size), new Color("101d2e"));
        DrawRect(new Rect2(Vector2.Zero, Size), new Color("688fac"), false, 2);
        Text(24, 38, result.winnerTeam < 0 ? "ROUND DRAW" : $"TEAM {result.winnerTeam + 1} WINS", 26, accent);
        string reason = result.reason == "time-limit" ? "Time limit" : result.reason == "opponent-left" ? "Opponent left" : "Match complete";
        Text(24, 65, $"ROUND {result.round:00}  /  {reason}", 14, muted);
        string[] headers = { "RANK", "PLAYER", "TEAM", "RESULT", "DEALT", "TAKEN", "KOs", "SCORE", "FICE" };
        float[] columns = { 24, 88, 340, 405, 510, 590, 670, 745, 850 };
        for (int i = 0; i < headers.Length; i++) Text(columns[i], 100, headers[i], 13, muted);
        // At most 8 rows are drawn, at y 112 to 392 in 40-pixel steps.
        for (int shown = 0; shown < Math.Min(8, result.rows.Length); shown++)
        {
            ResultRow row = result.rows[shown];
            float y = 112 + shown * 40;
            DrawRect(new Rect2(16, y, 928, 36), new Color(row.id == _me ? "244a63" : shown % 2 == 0 ? "192d42" : "152639"));
            // Names up to 21 characters stay whole; a 25-character name becomes its first 20 plus
            // an ellipsis.
            string name = row.name.Length > 21 ? row.name.Substring(0, 20) + "…" : row.name;
            // The AI tag wins over the YOU tag.
            if (row.ai) name += " [AI]"; else if (row.id == _me) name += " [YOU]";
            string[] values = { row.rank.ToString(), name, $"{row.team + 1}", row.outcome.ToUpperInvariant(), row.damageDealt.ToString(), row.damageTaken.ToString(), row.kills.ToString(), row.score.ToString(), row.gemMoney.ToString() };
            // SCORE (column 7) is larger and in the accent color; TEAM (column 2) uses the team
            // color with the index clamped into 0..7.
            for (int col = 0; col < values.Length; col++) Text(columns[col], y + 24, values[col], col == 7 ? 18 : 15, col == 7 ? accent : col == 2 ? LobbyPanel.TeamColors[Math.Clamp(row.team, 0, 7)] : bright);
        }
        // Rounded up: 45 ticks left at 20 ticks per second is 2.25, shown as 3s.
        int seconds = (int)Math.Ceiling(_state.resultRemainingTicks / (double)Math.Max(1, _state.tickRate));
        Text(24, 548, $"Returning to Waiting Room in {seconds}s", 19, accent);
        Text(24, 582, "Score: dealt + KOs x5 + win 6 / other 1. FICE: gems x10, this round only.", 13, muted);
    }
}
