/*
 * Holds the view geometry, the notice timer, the pooled world draw layers and two scripted
 * end-to-end checks for the game's main node. The geometry fits the map into a fixed pane beside
 * the sidebar, and ScreenToWorld inverts that fit, so mouse aiming and drawing share one
 * transform. VerifyBoundNetwork drives a two-player match through inventory, throw and rematch,
 * and waits on replicated state after each step. VerifyEntryFlow walks the account screens into a
 * game with one AI player. Either check ends the process with exit code 0 on success, or 1 for the
 * bound check and 3 for the entry check on any thrown error.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Colyseus;
using Godot;

using Fia;

public partial class Main : Node2D
{
    MatchResults _results;

    Control _audioPanel, _musicPanel;
    Button _settingsButton;
    bool _settingsOpen;
    Label _playNotice;
    /// <summary>
    /// Deadline on the _elapsed clock, set six seconds past the moment PlayNotice runs.
    /// </summary>
    double _noticeUntil;
    CharacterGauge _characterGauge;

    bool _shuttingDown;

    /// <summary>
    /// Number of pooled draw layers handed out so far in the current painting pass, and the next
    /// index Layer fills.
    /// </summary>
    int _drawLayerCount;
    bool _captureBurst; int _requestedAi; bool _captureFullup;

    LobbyPanel _lobby;

    EntryFlow _entry;
    TrainingPanel _trainingPanel;
    TrainingVisual _trainingVisual;
    bool _trainingSession;
    Button _hallButton, _galleryButton;
    bool _refreshing, _exiting, _autoLobby;
    double _refreshTime;
    double _lobbyActionTime;
    LegacySprite _sprite;
    LegacySprite _snowSprite;
    Fia.LegacySprite _aimSprite;
    double _aimTime;
    Vector2 _keyboardMove;
    Fia.LegacyMapVisual _mapVisual;
    bool _movedLogged, _captureWall, _captureWaiting, _capturePlaying, _captureItems;
    int _rosterLogged;
    LineEdit _server, _name;
    Button _connect;
    long _sequence = 0;
    long _itemSequence = 0;
    bool _inventoryBot;
    bool _inventoryCollected;
    bool _inventoryHealed, _inventoryShielded, _captureInventory;
    double _elapsed;
    bool _connecting, _bot, _botFire, _finishedLogged, _captured;

    /// <summary>
    /// Each BoundUntil waits for the server state to reach a condition, and each BoundRequire
    /// checks a condition on the spot; a failure throws into the catch block, which disconnects and
    /// exits with code 1.
    /// </summary>
    async Task VerifyBoundNetwork()
    {
        try
        {
            await Connect("join", _joinRoom, "Bound verification", "");
            await BoundUntil(() => _state.players.Length == 2, "join");
            await _network.Prepare(true);
            await BoundUntil(() => _state.phase == "playing", "start");
            await BoundInput(false, 1f);
            // The pickup has to add up to four items across all slots before the equip steps,
            // which rely on that count.
            await BoundUntil(() => BoundSelf().inventory.Sum(s => s.count) == 4, "pickup");
            await BoundInput(false, 0f);
            await Wait(.1);
            // Each Q press must add exactly one equipped item, so after the loop three are
            // equipped and one is left in slot 0.
            for (var i = 1; i <= 3; ++i)
            {
                await UseInventory(InventoryControls.Slot(Key.Q));
                await BoundUntil(() => BoundSelf().equipped.count == i, "equip");
            }
            // A fourth equip at the cap must be refused, so equipped stays at 3 and slot 0 still
            // holds 1.
            await UseInventory(0);
            await Wait(.1);
            BoundRequire(BoundSelf().equipped.count == 3 && BoundSelf().inventory[0].count == 1, "cap");
            await UseInventory(InventoryControls.Slot(Key.Shift));
            await BoundUntil(() => BoundSelf().equipped.count == 2, "return");
            BoundRequire(BoundSelf().inventory[0].count == 2, "returned one");
            // The tray has to be full again before the screenshot below, so the capture shows
            // three equipped items.
            await UseInventory(0);      // re-equip before capturing visible tray
            await BoundUntil(() => BoundSelf().equipped.count == 3, "reequip");
            // Waiting for a drawn frame makes sure the layout and transforms used next are
            // current.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            // Verify the actual window-to-world transform used by lead and aim.
            var lead = _worldLayers.ToGlobal(new Vector2(BoundSelf().x, BoundSelf().y - 28) + Vector2.Right * 80);
            // Maps a point 80 units right of the player through the world layers to screen space
            // and back; the round trip must land within 0.01 units.
            var aim = ScreenToWorld(lead) - new Vector2(BoundSelf().x, BoundSelf().y - 28);
            BoundRequire(aim.DistanceTo(Vector2.Right * 80) < .01f, "scaled world and mouse aiming coordinates agree");
            // Embedded play area and visible audio button.
            BoundRequire(WorldScale > 1 && WorldOffset.X >= 176 && WorldOffset.Y >= 0,
                "map enlarged and fully inside play area");
            BoundRequire(_settingsButton.IsVisibleInTree() &&
                _settingsButton.GetGlobalRect().Position.DistanceTo(new Vector2(16, 698)) < 1,
                "sound settings button visible in sidebar");
            using (Image image = GetViewport().GetTexture().GetImage())
            {
                var capture = ProjectSettings.GlobalizePath("res://../artifacts/bound/equipped.png");
                BoundRequire(image.SavePng(capture) == Error.Ok, "capture");
                GD.Print("FIA_BOUND_CAPTURE " + capture);
            }
            await BoundInput(true, 0f);
            await BoundUntil(() => BoundSelf().ammo > 0 && BoundSelf().action < 8, "gather");
            await BoundInput(false, 0f); await Wait(.1);
            await BoundUntil(() => !BoundSelf().safe, "safe expiry");
            await BoundInput(true, 0f);
            await BoundUntil(() => BoundSelf().action >= 8, "throw");
            // Pressing slot 4 within 0.07 s of the throw must leave the equipment unchanged.
            await UseInventory(4);  // deliberately attempt the post-throw lock
            await Wait(.07);
            BoundRequire(BoundSelf().equipped.count == 3,
                "windup lock");
            await BoundUntil(() => _state.snowballs.Any(b => b.kind == 7 && b.vx < 0),
                "reflected flight");
            // Kind 7 is the ball tested here; a negative vx shows it was turned back, and its
            // launch uses up one equipped item.
            BoundRequire(BoundSelf().equipped.count == 2, "one consumed");
            await BoundInput(false, 0f);
            await BoundUntil(() => _state.players.Any(p => p.id != _playerId && p.hp == 4),
                "reflected damage");
            await BoundUntil(() => _state.phase == "finished", "finish");
            await _network.Rematch();
            await BoundUntil(() => _state.phase == "waiting", "waiting");
            // After a rematch the player must be back to an empty tray and empty inventory.
            BoundRequire(BoundSelf().equipped.count == 0 &&
                BoundSelf().inventory.All(s => s.count == 0), "reset");
            GD.Print("PASS Godot Bound: Main inventory handler, Q/Shift mapping, cap/return, windup, flight, damage, reset, rendered equipment");
            await QuitCleanly(false);
        }
        catch (Exception exception)
        {
            GD.PushError(exception.ToString());
            await _network.Disconnect();
            GetTree().Quit(1);
        }
    }
        async Task VerifyEntryFlow()
    {
        try
        {
            LocalRequire(_entry.Stage == "login", "Login immediately on startup");
            await Shot("02-login");
            // Random names and passwords keep each run from clashing with accounts made by earlier
            // runs.
            var name = "ui_" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var password = Guid.NewGuid().ToString("N");
            _entry.ShowStage("register", "");
            await Shot("03-register");
            await _entry.VerifySubmit(name, password, true);
            LocalRequire(_entry.Stage == "login", "Registration returns to login");
            // The wrong password has to leave the flow on the login stage; only the correct one
            // reaches the hall.
            await _entry.VerifySubmit(name, password + "wrong", false);
            LocalRequire(_entry.Stage == "login", "Wrong password stays at login");
            await _entry.VerifySubmit(name, password, false);
            LocalRequire(_entry.Stage == "hall", "Authenticated hall");
            await Shot("04-hall");
            await _entry.VerifyOpenRooms();
            LocalRequire(_entry.Stage == "rooms", "Hall to list");
            await Shot("05-rooms");
            await Connect("create", "", "Entry verification", "");
            await Wait(() => _state.room != null);
            await Shot("06-waiting");
            await _network.ConfigureAi("add", "", 0, 1, "easy");
            await Wait(() => _state.players.Length == 2);
            await _network.Prepare(true);
            await Wait(() => _state.room.ready.Length == 2);
            await _network.Start();
            await Wait(() => _state.phase == "playing");
            await Shot("07-playing");
            await _network.Disconnect();
            await _entry.Logout();
            // Logout must both return to login and empty the network token.
            LocalRequire(_entry.Stage == "login" && _network.Token.Length == 0,
                "Logout clears client session");
            GD.Print("PASS Entry UI: direct-login/register/login/hall/rooms/waiting/AI/playing/logout");
            GetTree().Quit(0);
        }
        catch (Exception error)
        {
            GD.PushError("ENTRY VERIFY: " + error.Message);
            GetTree().Quit(3);
        }
    }

    private bool PlayingView
    {
        get
        {
            // A training session counts as playing even while the phase is neither playing nor
            // finished.
            return _network.Connected && (_state.phase == "playing" ||
                _state.phase == "finished" || _state.training != null);
        }
    }

    private float WorldScale
    {
        get
        {
            // Picks the smaller of the two axis scales so the whole map fits; Math.Max avoids
            // dividing by zero for an empty map. For a 472 by 400 map, scale = min(2, 2) = 2.
            return Math.Min(944f / Math.Max(1f, _map.width),
                800f / Math.Max(1f, _map.height));
        }
    }

    // The play pane lies to the right of the sidebar; the map is centred in it.
    private Vector2 WorldOffset
    {
        get
        {
            // Centres the scaled map in the 944 by 800 pane. For the 472 by 400 map at scale 2
            // this gives (176, 0); for a 472 by 200 map the scale is still 2 and the offset is
            // (176, 200).
            return new Vector2(176 + (944 - _map.width * WorldScale) / 2,
                (800 - _map.height * WorldScale) / 2);
        }
    }

    private Vector2 ScreenToWorld(Vector2 point)
    {
        // Inverse of the WorldOffset and WorldScale fit: it subtracts the offset, then divides by
        // the scale.
        return (point - WorldOffset) / WorldScale;
    }

    private Vector2 MouseWorld
    {
        get
        {
            return ScreenToWorld(GetGlobalMousePosition());
        }
    }

    private void PlayNotice(string message)
    {
        _playNotice.Text = message;
        _noticeUntil = _elapsed + 6;
    }

    private void Layer(Action<Node2D, RefractionSnow> paint)
    {
        // A new layer is made only when every pooled layer is already in use; otherwise the next
        // free one is given new paint. Layers are reused only while _drawLayerCount is set back
        // before each pass; if it is not, every call adds a new child.
        if (_drawLayerCount == _drawLayers.Count)
        {
            var layer = new WorldDrawLayer();
            _drawLayers.Add(layer);
            _worldLayers.AddChild(layer);
        }
        _drawLayers[_drawLayerCount++].SetPaint(paint);
    }

    // World rendering is scaled from a shared origin by the scene root.
    private Vector2 Origin { get { return Vector2.Zero; } }
}
