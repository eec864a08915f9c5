/*
 * Drives the Main node frame by frame. Each rendered frame polls the network, sets which entry,
 * lobby, settings, results and training controls are visible and where they sit, and smooths each
 * player's position toward server coordinates. It also picks each player's animation key, and once
 * when the capture flags' conditions hold it saves a screenshot. Each physics tick reads keys and
 * steps aim, then sends a numbered input packet after applying the same input to local prediction.
 * Drawing paints the map, walls and items, then interleaves players and buildings by depth into
 * separate layers. Several verify command-line flags cut these paths short.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Fia;
using Godot;
using Colyseus.Schema;

public partial class Main : Node2D
{
    /// <summary>
    /// Step rate for the aim controls: every 1/60 s of accumulated time in UpdateAim advances
    /// _controls by one step.
    /// </summary>
    const double DisplayRate = 60;

    public override void _Process(double delta)
    {
        _network.Poll();
        // With any of these flags present, the network is still polled but no UI, interpolation,
        // capture or redraw happens this frame.
        if (OS.GetCmdlineUserArgs().Any(a => a is "--verify-rewards-rendering" or "--verify-invisibility" or "--verify-refraction" or "--verify-teams" or "--verify-audio" or "--verify-music" or "--verify-ai-ui" or "--verify-controls" or "--verify-movement" or "--verify-inventory" or "--verify-snow")) return;
        bool entryOpen = _entry?.Visible == true;
        // A training session ends once the connection is gone and no connect attempt is running.
        if (_trainingSession && !_network.Connected && !_connecting)
        {
            _trainingSession = false;
            _trainingPanel.Hide();
        }
        if (_entry != null)
        {
            // The lobby shows only while the entry screen is closed and the client is either
            // disconnected or the room is still waiting.
            _lobby.Visible = !entryOpen && (!_network.Connected || _state.phase == "waiting");
            _server.Visible = !entryOpen; _name.Visible = !entryOpen;
            _connect.Visible = !entryOpen;
            _hallButton.Visible = !entryOpen && !_network.Connected;
        }
        _elapsed += delta; _snow.Advance(delta);
        _connect.Disabled = _connecting; _connect.Text = _network.Connected ? "Leave" : "Lobby";
        // Server and name fields are editable only with no entry screen, no connection and no
        // attempt in progress; the name field copies the server field's state.
        _server.Editable = _entry == null && !_network.Connected && !_connecting; _name.Editable = _server.Editable;
        _lobby.View(_state, _playerId, _network.Connected);
        // Main owns the lobby, so keep the AI editor mutually exclusive at every frame.
        if (entryOpen || _trainingSession) _lobby.Hide();
        // The lobby's visibility is final at this point, including the hide above, so the audio
        // panel and gallery button can follow it.
        _audioPanel.Visible = !_lobby.Visible && !entryOpen;
        if (_galleryButton != null) _galleryButton.Visible = !entryOpen && !_lobby.Visible;
        _results.View(_state, _playerId);
        _trainingPanel.View(_state);
        if (_trainingSession)
        {
            // These hides run after the View calls so they override whatever those calls showed
            // during training.
            _results.Hide(); _server.Hide(); _name.Hide();
            _connect.Hide(); if (_galleryButton != null) _galleryButton.Hide();
        }
        _audio.LayoutMusicControls(!_lobby.Visible);
        _worldLayers.Position = WorldOffset; _worldLayers.Scale = Vector2.One * WorldScale;
        _hud.SetPaint(PlayingView ? DrawGameHud : null); _settingsButton.Visible = PlayingView; _playNotice.Visible = PlayingView && !_settingsOpen && _elapsed < _noticeUntil;
        // Whatever earlier steps set, the server field, name field and gallery button end up
        // hidden at this point every frame.
        _server.Hide(); _name.Hide(); if (_galleryButton != null) _galleryButton.Hide();
        if (PlayingView)
        {
            // During play the connect button becomes a bottom-left leave button, and it is hidden
            // in training.
            _connect.Position = new Vector2(16, 746); _connect.Size = new Vector2(142, 34); _connect.Text = "나가기";
            _connect.Visible = !_trainingSession;
            _audioPanel.Position = new Vector2(16, 462); _musicPanel.Position = new Vector2(16, 574);
            _audioPanel.Visible = _settingsOpen; _musicPanel.Visible = _settingsOpen;
        }
        else
        {
            _connect.Position = new Vector2(834, 40); _connect.Size = new Vector2(110, 36);
            // Outside play the settings flag is cleared, so the next match starts with its audio
            // and music panels closed.
            _audioPanel.Visible = false; _musicPanel.Visible = !entryOpen; _settingsOpen = false;
        }
        _refreshTime += delta;
        // The timer resets to 0 rather than subtracting 2, so refreshes come slightly more than 2
        // s apart.
        if (_refreshTime > 2) { _refreshTime = 0; if (!_autoLobby) RefreshLobby(); }
        foreach (var p in _state.players)
        {
            var target = new Vector2(p.x, p.y);
            // The local player uses the predicted position, and others move a
            // framerate-independent share of the gap each frame: at delta 1/60, 1-exp(-0.333) is
            // about 0.28. A player seen for the first time snaps to the target.
            _positions[p.id] = p.id == _playerId ? _prediction.Position :
                (_positions.TryGetValue(p.id, out var current) ? current.Lerp(target, 1 - Mathf.Exp(-20 * (float)delta)) : target);
            if (_sprite != null)
            {
                // Facing comes from the larger aim axis, and ties go vertical: aim (-0.6, 0.5)
                // gives left, while (0.5, -0.5) gives up.
                string facing = Mathf.Abs(p.aimX) > Mathf.Abs(p.aimY) ? (p.aimX < 0 ? "left" : "right") : (p.aimY < 0 ? "up" : "down");
                // Members of the winning team show "win" once finished; otherwise dead players use
                // the dead key and living ones walk or stand, each with the facing appended.
                string key = (_state.phase == "finished" && _state.winnerTeam >= 0 && _state.winnerTeam == p.team) ? "win" :
                    p.hp <= 0 ? ("dead\\" + facing) : ((_moving.GetValueOrDefault(p.id) ? "walk\\" : "stand\\") + facing);
                int action = _sprite.FindAction(key);
                if (action >= 0)
                {
                    var animation = _animations.GetValueOrDefault(p.id, (action: -1, age: 0.0));
                    // Age restarts at 0 when the action changes and grows by delta while it stays
                    // the same; a key with no action leaves the old entry untouched.
                    _animations[p.id] = (action, animation.action == action ? animation.age + delta : 0);
                }
            }
        }
           // A bot run that lasts too long, 100 s or 180 s with item capture, exits with code 2.
           if (_bot && _elapsed > (_captureItems ? 180 : 100)) {
            GD.PushError("FIA_BOT_TIMEOUT"); GetTree().Quit(2);
        }
        // Every enabled condition must hold at once, any disabled flag passes its clause, and at
        // least 2 s must have elapsed. _captured limits this to one shot. The full-up check needs
        // a full-up within 60 ticks, and the wall check needs a hit at least 8 ticks old.
        if (_capture.Length > 0 && !_captured && _elapsed > 2 &&
            (!_captureBurst || _snow.Samples(_snowSprite, _weapons.Sprite).Any(b => b.action >= 0 && b.action % 2 == 1 && b.frame >= 1)) &&
            (!_captureFullup || _state.players.Any(p => p.fullupTick >= 0 && _state.tick - p.fullupTick < 60)) &&
            (!_captureInventory || _state.players.Any(p => p.id == _playerId && p.shieldTicks > 0 && p.healTick >= 0)) &&
            (!_captureItems || (_state.items.Length > 0 && _state.players.Any(p => p.pickLevel > 1 && p.snowLevel > 1))) &&
            (!_capturePlaying || _state.phase == "playing") &&
            (!_captureWaiting || (_state.phase == "waiting" && _state.players.Length >= _expectedPlayers &&
                (_requestedCharacter < 0 || _state.players.Select(p => p.characterId).Distinct().Count() == _expectedPlayers))) &&
                   (!_captureWall || _state.buildings.Any(b => b.hitTick >= 0 && _state.tick - b.hitTick >= 8)) &&
            (_captureAction < 0 || _state.players.Any(p => p.action == _captureAction && p.frame >= 2))) { _captured = true; Capture(); }
        // Requesting a redraw every frame keeps _Draw in step with the state changes above.
        QueueRedraw();
    }

    public override void _PhysicsProcess(double delta)
    {
        if (OS.GetCmdlineUserArgs().Any(a => a is "--verify-bound-network" or "--verify-special-network" or "--verify-stealth-network" or "--verify-rewards-network" or "--verify-training-network"))
            return;
        // Skipped before the lobby exists and during exit or shutdown.
        if (_lobby == null || _exiting || _shuttingDown) return;
        // Bots set _aim inside SendInput instead of from keys.
        if (!_bot) UpdateAim(delta);
        // SendInput is not awaited, so its own catch is what records send failures.
        if (_network.Connected) SendInput((float)delta);
    }

    async Task Capture() {
        // Waiting for the post-draw signal lets the viewport texture hold the frame just rendered.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        GetViewport().GetTexture().GetImage().SavePng(_capture);
        if (_captureItems) foreach (var p in _state.players) GD.Print($"FIA_ITEM_STATE player={p.id} pick={p.pickLevel} size={p.snowLevel} ammo={p.ammo}");
        GD.Print("FIA_CAPTURE " + _capture);
        // Inventory and full-up captures keep running after the shot; other captures quit.
        if (!_captureInventory && !_captureFullup) QuitCleanly(false);
    }

    async Task SendInput(float seconds)
    {
        try
        {
            Vector2 direction = Vector2.Zero; var fire = false;
            var me = _state.players.FirstOrDefault(p => p.id == _playerId);
            // Auto-lobby acts at most once per 0.4 s and takes only the first matching step. The
            // host adds AI, then the player fixes character, then team, then marks ready, and last
            // the host starts once everyone is ready.
            if (_autoLobby && _state.phase == "waiting" && _state.room != null && (_elapsed - _lobbyActionTime) > 0.4)
            {
                _lobbyActionTime = _elapsed;
                // New AI take character index players.Length modulo the character count, at least
                // 1: with 3 players and 2 characters that is index 1.
                if (_state.room.hostId == _playerId && _state.players.Count(p => p.ai) < _requestedAi && _state.players.Length < _state.room.capacity)
                    await _network.ConfigureAi("add", "", _state.players.Length % Mathf.Max(1, _map.legacy?.characters.Length ?? 1), 1, "normal");
                else if (me != null && _requestedCharacter >= 0 && me.characterId != _requestedCharacter)
                    await _network.Character(_requestedCharacter);
                else if (me != null && _requestedTeam >= 0 && me.team != _requestedTeam)
                    await _network.Team(_requestedTeam);
                else if (!_captureWaiting && _state.players.Length >= _expectedPlayers &&
                    !_state.room.ready.Contains(_playerId)) await _network.Prepare(true);
                else if (!_captureWaiting && _state.players.Length >= _expectedPlayers &&
                    _state.room.hostId == _playerId && _state.room.ready.Length == _state.players.Length) await _network.Start();
            }
            if (_inventoryBot && me != null && _state.phase == "playing")
            {
                // The inventory bot walks right until it holds 4 items in total, uses kind 13 once
                // while hurt, then uses kind 12 once the heal tick is set. A FindIndex result of
                // -1 is rejected in UseInventory.
                if (me.inventory.Sum(s => s.count) >= 4) _inventoryCollected = true;
                if (!_inventoryCollected) direction = Vector2.Right;
                else if (!_inventoryHealed && me.hp < _state.maxHp) { _inventoryHealed = true; await UseInventory(Array.FindIndex(me.inventory, s => s.kind == 13)); }
                else if (_inventoryHealed && !_inventoryShielded && me.healTick >= 0)
                {
                    _inventoryShielded = true;
                    await UseInventory(Array.FindIndex(me.inventory, s => s.kind == 12));
                }
            }
            else if (_bot)
            {
                // The default aim points left for slot 1 and right for any other slot.
                _aim = me?.slot == 1 ? Vector2.Left : Vector2.Right;
                var opponent = _state.players.FirstOrDefault(p => p.id != _playerId && p.hp > 0 && p.team != me?.team);
                // With gameplay data and firing enabled, TrainingBot chooses direction, aim and
                // fire together.
                if (_map.legacy?.gameplay != null && me != null && opponent != null && _botFire)
                {
                    (direction, _aim, fire) = TrainingBot.Input(_map, _state, me, opponent);
                }
                else if (_map.legacy != null && me != null && opponent != null)
                {
                    // Without gameplay data, a firing bot moves down until 60 px below its spawn
                    // and aims straight at the opponent.
                    if (_botFire && me.y < _map.spawns[me.slot].y + 60) direction = Vector2.Down;
                    _aim = new Vector2(opponent.x - me.x, opponent.y - me.y).Normalized();
                }
                // With no gameplay data, the bot fires only while standing still.
                if (_map.legacy?.gameplay == null) fire = _botFire && direction == Vector2.Zero;
            }
            else if (GetViewport().GuiGetFocusOwner() == null && DisplayServer.WindowIsFocused())
            {
                // Human input counts only when no GUI control has focus and the window is focused.
                direction = _keyboardMove;
                fire = Input.IsPhysicalKeyPressed(Key.Space);
                // A left click inside the map aims from a point 28 px above the player's position
                // and also fires.
                if (Input.IsMouseButtonPressed(MouseButton.Left) && me != null &&
                    new Rect2(Vector2.Zero, new Vector2(_map.width, _map.height)).HasPoint(MouseWorld)) { _controls.Point(MouseWorld - new Vector2(me.x, me.y - 28)); _aim = _controls.Aim; fire = true; }
            }
            // The same sequence number goes to the local prediction and to the outgoing packet.
            var sequence = _sequence++;
            _prediction.Predict(sequence, direction, fire, seconds);
            await _network.Input(sequence, direction.X, direction.Y, _aim.X, _aim.Y, fire);
        }
        catch (Exception e) { _status = "Send failed: " + e.Message; }
    }

    static bool Pressed(Key a, Key b)
    {
        return Input.IsPhysicalKeyPressed(a) || Input.IsPhysicalKeyPressed(b);
    }

    public override void _UnhandledKeyInput(InputEvent inputEvent) {
        // Bots, a focused GUI control or an unfocused window make keys fall through.
        if (_bot || GetViewport().GuiGetFocusOwner() != null || !DisplayServer.WindowIsFocused()) return;
        // Only fresh presses count, not repeats, and right-side modifier keys are ignored. Slot
        // keys use items and mark the event handled, and other keys go to the controls.
        if (inputEvent is InputEventKey { Pressed: true, Echo: false } key && key.Location != KeyLocation.Right) {
            int slot = InventoryControls.Slot(key.PhysicalKeycode);
            if (slot >= 0) { UseInventory(slot); GetViewport().SetInputAsHandled(); }
            else _controls.Key(key.PhysicalKeycode);
        }
    }

    async Task UseInventory(int slot)
    {
        var me = _state.players.FirstOrDefault(p => p.id == _playerId);
        // Slots 0 to 3 index the inventory, and slot 4 is the equipped item.
        if (!_network.Connected || _state.phase != "playing" || me == null || me.hp <= 0 || slot is < 0 or > 4) return;
        var item = slot == 4 ? me.equipped : me.inventory.ElementAtOrDefault(slot);
        if (item == null || item.count < 1) return;
        // _itemSequence advances even when the call throws.
        try { await _network.UseItem(_itemSequence++, _state.round, slot, item.kind); }
        catch (Exception e) { _status = "Item use failed: " + e.Message; PlayNotice(_status); }
    }

    void UpdateAim(double delta)
    {
        _keyboardMove = Vector2.Zero;
        // Losing focus clears the aim accumulator and the move keys so no movement carries over.
        if (GetViewport().GuiGetFocusOwner() != null || !DisplayServer.WindowIsFocused()) { _aimTime = 0; _moveKeys.Reset(); return; }
        _keyboardMove = _moveKeys.Read(Input.IsPhysicalKeyPressed);
        var me = _state.players.FirstOrDefault(p => p.id == _playerId);
        // Facing codes are 2 for left, 3 for right, 0 for up and 1 for down, with horizontal
        // movement winning. It is skipped for actions 8 and above.
        if (_keyboardMove != Vector2.Zero && (me == null || me.action < 8)) _controls.Face(_keyboardMove.X < 0 ? 2 : _keyboardMove.X > 0 ? 3 : _keyboardMove.Y < 0 ? 0 : 1);
        Vector2? auto = null;
        if (me != null)
        {
            // The auto-aim target is the nearest living, visible enemy by squared distance.
            var nearest = _state.players.Where(p => p.id != _playerId && p.hp > 0 && p.team != me.team && p.invisibleTicks == 0)
                .OrderBy(p => Math.Pow(p.x - me.x, 2) + Math.Pow(p.y - me.y, 2)).FirstOrDefault();
            if (nearest != null) auto = new Vector2(nearest.x - me.x, nearest.y - me.y);
        }
        // Capping delta at 0.1 s limits catch-up to 6 steps after a stall; a 0.05 s frame gives 3
        // steps.
        _aimTime += Math.Min(delta, 0.1);
        while (_aimTime >= 1 / DisplayRate)
        {
            _controls.Step(Input.IsPhysicalKeyPressed(Key.Z), Input.IsPhysicalKeyPressed(Key.X), auto);
            _aimTime -= 1 / DisplayRate;
        }
        _aim = _controls.Aim;
    }

    void Text(Vector2 at, string text, int size, Color color)
    {
        // A width of -1 leaves the text unclipped.
        DrawString(ThemeDB.FallbackFont, at, text, HorizontalAlignment.Left, -1, size, color);
    }

    public override void _Draw()
    {
        if (OS.GetCmdlineUserArgs().Contains("--verify-results-rendering")) return;
        if (OS.GetCmdlineUserArgs().Any(a => a is "--verify-rewards-rendering" or "--verify-refraction" or "--verify-invisibility")) return;
        // Layers stay in place when hidden so one layer can never paint into another.
        _drawLayerCount = 0; foreach (var layer in _drawLayers) layer.SetPaint(null);
        if (!PlayingView) return;
        // World drawing uses the offset and scale until the transform is reset at the end.
        DrawSetTransform(WorldOffset, 0, Vector2.One * WorldScale);
        DrawRect(new Rect2(Origin, new Vector2(_map.width, _map.height)), new Color("cddfeb"));
        // Without a map visual, a checkerboard of 32 px tiles is drawn instead.
        if (_mapVisual != null) _mapVisual.DrawBase(this, Origin, _state);
        else for (int y = 0; y < _map.height; y += 32)
            for (int x = 0; x < _map.width; x += 32)
                if ((x / 32 + y / 32) % 2 == 0) DrawRect(new Rect2(Origin + new Vector2(x, y), new Vector2(32, 32)), new Color("d3e4ee"));
        foreach (var wall in _map.walls)
        {
            var pos = Origin + new Vector2(wall.x, wall.y);
            // Each wall gets a shadow offset by (5, 7), then its body, then an 8 px top highlight
            // drawn over the body.
            DrawRect(new Rect2(pos + new Vector2(5, 7), new Vector2(wall.w, wall.h)), new Color("a1bacc"));
            DrawRect(new Rect2(pos, new Vector2(wall.w, wall.h)), new Color("8cacbf"));
            DrawRect(new Rect2(pos, new Vector2(wall.w, 8)), new Color("f1f9ff"));
        }
        _items.Draw(this, Origin, _state);
        // A player's sprite is above gameplay lines but below a building
        // block that is nearer the viewer.
        if (_mapVisual != null && _map.legacy != null)
        {
            // Buildings start in index order at their bottom edge. Each player goes before the
            // first entry deeper than it, or after existing entries of equal depth.
            var order = _map.legacy.buildings.Select((b, i) => (depth: b.bottom, index: i, player: (PlayerView)null)).ToList();
            foreach (var player in _state.players)
            {
                // Action numbers are normalised: 28 stays 28, 8 to 15 become 8, and the rest round
                // down to a multiple of 4, so 22 becomes 20.
                int eventAction = player.action < 0 ? -1 : (player.action == 28 ? 28 : (player.action is >= 8 and < 16 ? 8 : player.action / 4 * 4));
                // The depth offset is collision[1] of that action in the character's profile, or
                // in the shared gameplay data; without an action it is -13 while moving and -12
                // otherwise.
                float offset = eventAction >= 0 && _map.legacy.gameplay != null ?
                    (_map.legacy.characters.FirstOrDefault(c => c.id == player.characterId)?.profile ?? _map.legacy.gameplay).actions[eventAction].collision[1] :
                    (_moving.GetValueOrDefault(player.id) ? -13f : -12f);
                // Depth uses the smoothed position when there is one, so sorting matches what is
                // drawn.
                float depth = _positions.GetValueOrDefault(player.id, new Vector2(player.x, player.y)).Y + offset;
                int insert = order.FindIndex(item => depth < item.depth);
                order.Insert(insert < 0 ? order.Count : insert, (depth, -1, player));
            }
            foreach (var item in order)
                if (item.player != null) Layer((canvas, effect) => DrawPlayer(canvas, effect, item.player));
                else Layer((canvas, effect) => _mapVisual.DrawBuilding(canvas, Origin, item.index, _state));
        }
        else foreach (var player in _state.players) Layer((canvas, effect) => DrawPlayer(canvas, effect, player));

        // The after-world layer is added last, above every player and building.
        Layer(DrawAfterWorld);
        DrawSetTransform(Vector2.Zero);
    }
}
