/*
 * Drives scripted checks against a running training session and refreshes the room lobby. The
 * sound check opens the settings panel, samples rendered frames for one second, requires a fixed
 * screen region to hash the same on every frame, then closes the panel. The instructor-hit wait
 * steers and fires at the nearest active target through _network.Input, bumping the shared
 * _sequence counter on each input, until a target shows a hit animation or 14 seconds pass. Lobby
 * refresh blocks overlapping calls with _refreshing and clears the token on an unauthorized
 * response.
 */
using Godot;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Fia;

public partial class Main : Node2D
{
    private async Task VerifyStableSoundControls(string phase)
    {
        // The same button press opens and closes the panel, so it must start closed for the second
        // press to close it.
        LocalRequire(!_settingsOpen, "sound settings should begin closed");
        _settingsButton.EmitSignal(BaseButton.SignalName.Pressed);
        string previousHash = null;
        int frames = 0;
        // Sampling runs for one second of wall-clock time, and the frame count is checked only
        // after the panel closes, needing at least 10 frames.
        ulong deadline = Time.GetTicksMsec() + 1000uL;
        while (Time.GetTicksMsec() < deadline)
        {
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            LocalRequire(_audioPanel.IsVisibleInTree(), $"sound controls hidden during {phase}");
            LocalRequire(!_lobby.IsVisibleInTree(), $"lobby visible during training {phase}");
            using Image image = GetViewport().GetTexture().GetImage();
            using Image region = image.GetRegion(new Rect2I(16, 462, 142, 108));
            // Hashing the 142 by 108 region at (16, 462) makes any changed pixel between frames
            // fail the check; the first frame only sets the baseline.
            string hash = Convert.ToHexString(SHA256.HashData(region.GetData()));
            LocalRequire(previousHash is null || previousHash == hash, $"sound pixels changed during {phase}");
            previousHash = hash;
            frames += 1;
        }
        _settingsButton.EmitSignal(BaseButton.SignalName.Pressed);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        LocalRequire(!_audioPanel.IsVisibleInTree(), "sound settings close");
        LocalRequire(frames >= 10, $"insufficient rendered frames during {phase}");
        GD.Print($"PASS stable sound controls: {phase}, {frames} rendered frames");
    }

    private async Task WaitForInstructorHit(string course)
    {
        ulong deadline = Time.GetTicksMsec() + 14000uL;
        bool fired = false;
        while (Time.GetTicksMsec() < deadline)
        {
            // A hit counts only once its animation has passed frame 1 with action 20 or more.
            TrainingTarget hit = _state.training.targets.FirstOrDefault(t => t.state == "hit" && t.action >= 20 && t.frame > 1);
            if (hit is not null)
            {
                // A neutral aim-right input with no fire is sent before the screenshot.
                await _network.Input(_sequence++, 0f, 0f, 1f, 0f, false);
                await Shot($"{course}-hit");
                GD.Print($"PASS instructor damage animation: {course}, action={hit.action}, frame={hit.frame}");
                return;
            }

            PlayerView player = _state.players.Single(p => p.id == _playerId);
            TrainingTarget target = _state.training.targets
                .Where(t => t.visible && t.state == "active")
                .OrderBy(t => Math.Pow(t.x - player.x, 2) + Math.Pow(t.y - player.y, 2))
                .FirstOrDefault();
            if (target is not null)
            {
                // On the timing course the aim point moves 30 units along the target's direction:
                // direction 3 adds 30 to dx, direction 0 subtracts 30 from dy.
                float lead = course == "timing" ? 30f : 0f;
                int direction = target.direction;
                float dx = target.x - player.x + direction switch { 3 => lead, 2 => -lead, _ => 0f };
                float dy = target.y - player.y - 6f + direction switch { 1 => lead, 0 => -lead, _ => 0f };
                Vector2 aim = new Vector2(dx, dy).Normalized();
                // After a firing input the next one is false, so fire goes out at most every other
                // tick, and only while player.action is below 8.
                fired = player.action < 8 && !fired;
                await _network.Input(_sequence++, 0f, 0f, aim.X, aim.Y, fired);
            }
            else
            {
                fired = false;
                await _network.Input(_sequence++, 0f, 0f, 1f, 0f, false);
            }
            // Inputs are polled every 50 ms rather than every frame.
            await ToSignal(GetTree().CreateTimer(0.05), SceneTreeTimer.SignalName.Timeout);
        }
        throw new Exception("Instructor hit timeout: " + course);
    }

    private async Task WaitForTraining(Func<bool> condition)
    {
        ulong deadline = Time.GetTicksMsec() + 15000uL;
        while (!condition())
        {
            // The condition is tested before the deadline, so a condition that is already true
            // returns even after time runs out.
            if (Time.GetTicksMsec() > deadline)
                throw new Exception($"Training timeout: {_state.training?.title} {_state.training?.status}");
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    private async Task LeaveToGallery()
    {
        // Repeat calls do nothing, because the flag is never cleared before the scene changes.
        if (_shuttingDown) return;
        _shuttingDown = true;
        _audio.StopMusic();
        _audio.Reset();
        await ToSignal(GetTree().CreateTimer(0.15), SceneTreeTimer.SignalName.Timeout);
        GetTree().AutoAcceptQuit = true;
        GetTree().ChangeSceneToFile("res://SpriteGallery.tscn");
    }

    private async Task RefreshLobby()
    {
        // When an entry flow exists, the refresh runs only on the rooms stage and only with a
        // non-empty account token.
        if (_entry is not null && (_entry.Stage != "rooms" || _entry.Accounts.Token.Length == 0)) return;
        if (_refreshing || _network.Connected || _exiting) return;
        _refreshing = true;
        try
        {
            try
            {
                _lobby.Listing(await GameConnection.List(_server.Text.Trim(), _network.Token));
            }
            catch (HttpRequestException error) when (error.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A 401 clears the token and marks the entry session expired; other failures only
                // show a notice.
                _network.Token = "";
                _entry?.Expired();
            }
            catch (Exception error)
            {
                _lobby.Notice("Server unavailable: " + error.Message);
            }
        }
        finally
        {
            _refreshing = false;
        }
    }
}
