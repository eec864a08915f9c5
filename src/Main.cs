/*
 * Sets up the Godot root node of the game client. On ready it reads command-line user arguments
 * and either runs one self-check mode, which usually ends with exit code 0 or 1, or builds the
 * lobby, audio, results, training and entry-flow UI. It then wires callbacks between those panels
 * and the network client. Network events drive most state: Welcomed loads map-dependent assets and
 * resets per-room state, Updated applies each newer snapshot to prediction, audio, snow and the
 * lobby view and writes bot log lines, and Closed clears state and refreshes the lobby. Connect
 * lets only one connection attempt run at a time.
 */
using Fia;
using Godot;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

public partial class Main : Node2D
{
	public override void _Ready()
	{
			// UDP options are read before any check mode can return, so they apply in every run
			// mode; the slice drops the prefix, so "--udp=x" yields "x".
			foreach (var a in OS.GetCmdlineUserArgs())
		{
			if (a.StartsWith("--udp=")) _network.UdpEndpoint = a[6..];
			if (a.StartsWith("--udp-ca=")) _network.UdpCaFile = a[9..];
			if (a == "--require-udp") _network.RequireUdp = true;
		}
		DisplayServer.WindowSetTitle("Final Ice Age");
		// Results-rendering and export checks return before audio, world layers and HUD are added,
		// so they run without them and with processing turned off.
		if (OS.GetCmdlineUserArgs().Contains("--verify-results-rendering"))
		{
			SetProcess(false); SetPhysicsProcess(false);
			AddChild(new ResultPresentationVerification());
			return;
		}
		if (OS.GetCmdlineUserArgs().Contains("--verify-export"))
		{
			SetProcess(false); SetPhysicsProcess(false);
			// The exit code is 0 on success and 1 on any exception, with the full exception text
			// pushed as an error.
			try { ExportVerification.Run(); GetTree().Quit(0); }
			catch (Exception e) { GD.PushError(e.ToString()); GetTree().Quit(1); }
			return;
		}
		// Children draw in the order they are added, so audio and world layers come first and the
		// HUD ends up on top.
		AddChild(_audio);
		AddChild(_worldLayers);
		// Interpolated sprites draw only in scene-tree order. HUD must remain above them.
		AddChild(_hud);
		// The checks from here on run after audio, world layers and HUD exist, and _Ready returns
		// before any lobby or network UI is built.
		if (OS.GetCmdlineUserArgs().Contains("--verify-rewards-rendering"))
		{
			AddChild(new RewardsRenderingVerification());
			return;
		}
		if (OS.GetCmdlineUserArgs().Contains("--verify-invisibility"))
		{
			AddChild(new InvisibilityRenderingVerification());
			return;
		}
		if (OS.GetCmdlineUserArgs().Contains("--verify-refraction"))
		{
			AddChild(new RefractionVerification());
			return;
		}
		if (OS.GetCmdlineUserArgs().Contains("--verify-teams"))
		{
			try { TeamPaletteVerification.Run(); GetTree().Quit(0); }
			catch (Exception e) { GD.PushError(e.ToString()); GetTree().Quit(1); }
			return;
		}
		if (OS.GetCmdlineUserArgs().Contains("--verify-audio"))
		{
			// Audio and music checks receive this node and the audio player; _Ready returns here
			// without quitting.
			AudioVerification.Run(this, _audio);
			return;
		}
		if (OS.GetCmdlineUserArgs().Contains("--verify-music"))
		{
			MusicVerification.Run(this, _audio);
			return;
		}
		if (OS.GetCmdlineUserArgs().Contains("--verify-inventory"))
		{
			try { LegacyMovementInput.Verify(); GetTree().Quit(0); }
			catch (Exception e) { GD.PushError(e.ToString()); GetTree().Quit(1); }
			return;
		}
		if (OS.GetCmdlineUserArgs().Contains("--verify-movement"))
		{
			try { LocalMovement.Verify(); GetTree().Quit(0); }
			catch (Exception e) { GD.PushError(e.ToString()); GetTree().Quit(1); }
			return;
		}
		if (OS.GetCmdlineUserArgs().Contains("--verify-controls"))
		{
			try { AimController.Verify(); GetTree().Quit(0); }
			catch (Exception e) { GD.PushError(e.Message); GetTree().Quit(1); }
			return;
		}
		if (OS.GetCmdlineUserArgs().Contains("--verify-snow"))
		{
			try { SnowPresentation.Verify(); GetTree().Quit(0); }
			catch (Exception e) { GD.PushError(e.ToString()); GetTree().Quit(1); }
			return;
		}
		if (OS.GetCmdlineUserArgs().Contains("--verify-ai-ui"))
		{
			// The returned task is discarded because VerifyAiUi catches its own exceptions and
			// sets the exit code itself.
			_ = VerifyAiUi();
			return;
		}
		TextureFilter = TextureFilterEnum.Nearest;
		// With auto-accept off, a window close request does not end the app by itself.
		GetTree().AutoAcceptQuit = false;
		// A missing character sprite only warns and leaves _sprite null; Welcomed later rejects
		// maps with legacy gameplay when it is null.
		try { _sprite = LegacySprite.Load("res://assets/legacy/hani"); }
		catch (Exception error) { GD.PushWarning("Sprite unavailable: " + error.Message); }
		_galleryButton = ButtonAt(new Vector2(914, 735), new Vector2(142, 34), "Sprite gallery", LeaveToGallery);
		_server = Field(new Vector2(430, 40), new Vector2(250, 36), "wss://game-server.example:2567");
		_name = Field(new Vector2(692, 40), new Vector2(130, 36), "Player");
		// The same button disconnects when connected and otherwise refreshes the room list.
		_connect = ButtonAt(new Vector2(834, 40), new Vector2(110, 36), "Lobby", async () =>
		{
			if (_network.Connected) await _network.Disconnect();
			else await RefreshLobby();
		});
		_audio.Initialize(persist: true);
		_audioPanel = _audio.BuildControls();
		AddChild(_audioPanel);
		_characterGauge = new CharacterGauge();
		_lobby = new();
		AddChild(_lobby);
		_lobby.Build();
		_musicPanel = _audio.BuildMusicControls();
		AddChild(_musicPanel);
		_settingsButton = ButtonAt(new Vector2(16, 698), new Vector2(142, 34), "소리 설정",
			() => { _settingsOpen = !_settingsOpen; return Task.CompletedTask; });
		_playNotice = new Label { Position = new Vector2(16, 606), Size = new Vector2(142, 82), AutowrapMode =
			TextServer.AutowrapMode.WordSmart, MouseFilter = Control.MouseFilterEnum.Ignore };
		_playNotice.AddThemeFontSizeOverride("font_size", 12);
		AddChild(_playNotice);
		_results = new MatchResults { ReturnToWaiting = _network.Rematch };
		AddChild(_results);
		// Canvas layer 50 keeps the training panel above the base canvas; the entry flow uses
		// layer 100, so it sits above both.
		var trainingLayer = new CanvasLayer { Layer = 50 };
		AddChild(trainingLayer);
		_trainingPanel = new TrainingPanel();
		trainingLayer.AddChild(_trainingPanel);
		_trainingPanel.Command = _network.Training;
		// _entry is null in auto-lobby and network-check runs because it is created only near the
		// end of _Ready, hence the null-conditional call.
		_trainingPanel.Leave = async () => {
			await _network.Disconnect();
			_entry?.ShowStage("hall");
		};
		_trainingVisual = new TrainingVisual();
		try { _audio.StartMusic(); }
		catch (Exception e) { GD.PushWarning("Music unavailable: " + e.Message); }
		_lobby.Refresh = RefreshLobby;
		_lobby.Create = title => Connect("create", title: title);
		_lobby.ChangeMap = _network.Map;
		_lobby.RandomMap = _network.RandomMap;
		_lobby.Join = id => Connect("join", id);
		_lobby.Ai = _network.ConfigureAi;
		_lobby.Character = _network.Character;
		_lobby.Prepare = _network.Prepare; _lobby.Team = _network.Team; _lobby.Start = _network.Start;
		// One server notice feeds three places: the on-screen notice, the status text and the
		// lobby panel.
		_network.Notice += message => { PlayNotice(message); _status = message; _lobby.ServerNotice(message); };
		_network.Welcomed += w =>
		{
			// Any exception while loading assets rejects the whole map. The catch returns before
			// the player, map and room fields are assigned, so the previous values stay in place,
			// and a bot exits with code 3.
			try
			{
				// Switching rooms replaces the whole requested-art set, so stale
				// decorative textures cannot survive after their room leaves.
				_mapVisual?.Dispose();
				_mapVisual = null;
				// The field is cleared before Load so that, if Load throws, it does not keep
				// pointing at the visual just disposed.
				_mapVisual = LegacyMapVisual.Load(w.map);
				_snowSprite?.Dispose();
				_snowSprite = null;
				// Snowball and aim sprites load only for maps with legacy gameplay; otherwise
				// _snowSprite stays null and _aimSprite is left as it was.
				if (w.map.legacy?.gameplay != null)
				{
					_snowSprite = LegacySprite.Load("res://assets/legacy/snowball");
					_aimSprite?.Dispose();
					_aimSprite = LegacySprite.Load("res://assets/legacy/aim-arrow");
					if (_sprite == null || _snowSprite == null)
						throw new InvalidOperationException("Missing hani/snowball sprites. Regenerate assets.");
					// Map and sprites are separate files. Reject their mixed combinations;
					// otherwise normal math can look right while the snowball path is wrong.
					if (_sprite.SourceHash != w.map.legacy.gameplay.sources["hani"] ||
						_snowSprite.SourceHash != w.map.legacy.gameplay.sources["snowball"])
						throw new InvalidOperationException("Character/projectile assets differ from server. Regenerate matching assets.");
				}
				_weapons.Load(w.map);
				_items.Load(w.map);
				_audio.Load(w.map);
				_characters.Load(w.map);
				_lobby.Characters(w.map.legacy?.characters ?? Array.Empty<CharacterDefinition>(), _characters);
			}
			catch (Exception e)
			{
				_status = e.Message; GD.PushError("FIA_MAP_REJECTED " + e.Message);
				_network.Disconnect(); _connect.Disabled = false;
				if (_bot) GetTree().Quit(3);
				return;
			}
			// Training validation runs only after every asset load above has succeeded.
			_trainingVisual.Validate(w.map);
			_playerId = w.playerId; _map = w.map; _roomId = w.roomId;
			_prediction.Reset(_map); _snow.Reset();
			_lastItemTick = -1;
			_positions.Clear();
			_animations.Clear(); _moving.Clear(); _moveKeys.Reset();
			_keyboardMove = Vector2.Zero;
			// The fresh snapshot keeps tick and round, so the tick check below still drops
			// snapshots older than before, while the old player list is dropped.
			_state = new Snapshot { tick = _state.tick, round = _state.round };
			_lobby.Maps(w.maps); _status = "Choose a team and prepare in the waiting room.";
			GD.Print($"FIA_WELCOME player={_playerId} room={_roomId} map={_map.id} revision={_map.revision}");
		};
			_network.Updated += s =>
		{
			// The tick check rejects older snapshots and repeats of the current tick.
			if (_shuttingDown || s.tick <= _state.tick) return;  // Ignore stale/duplicate UDP.
				// A round starts on a switch into "playing" or when the round number changes while
				// playing, for example playing round 2 followed by playing round 3.
				bool roundStarted = s.phase == "playing" &&
					(_state.phase != "playing" || s.round != _state.round);
			if (s.phase != _state.phase)
				_status = s.phase == "playing" ? "Match in progress. Move, aim and throw!" :
					s.phase == "finished" ? "Round finished: " + s.reason : "Waiting for everyone to prepare.";
			if (s.round != _state.round)
			{
				// A new round clears cached positions, animations and movement flags and lets the
				// moved and finished log lines fire again.
				_movedLogged = false; _positions.Clear();
				_animations.Clear(); _moving.Clear(); _finishedLogged = false;
			}
			// Presentation-only movement state: the server sends none of this.
			foreach (var p in s.players)
			{
				// A player counts as moving only if it is playing and moved more than 0.1 units
				// since the previous snapshot; a step of (0.05, 0.05) has squared length 0.005 and
				// does not count.
				var previous = _state.players.FirstOrDefault(old => old.id == p.id);
				_moving[p.id] = s.phase == "playing" && previous != null &&
					new Vector2(p.x - previous.x, p.y - previous.y).LengthSquared() > 0.01f;
			}
			// Controls reset once per training round; EnterTraining sets _trainingRound to -1, so
			// the first round always triggers the reset. A pinned course then presses Alt.
			if (s.training != null && roundStarted && s.round != _trainingRound)
			{
				_trainingRound = s.round; _controls.Reset();
				if (s.training.pin) _controls.Key(Key.Alt);
			}
			var me = s.players.FirstOrDefault(p => p.id == _playerId);
			if (me != null)
			{
				_prediction.Receive(s, me);
				// A changed non-negative itemTick marks a new pickup; Welcomed resets
				// _lastItemTick to -1 so the first pickup in a room is reported.
				if (me.itemTick >= 0 && me.itemTick != _lastItemTick)
				{
					_lastItemTick = me.itemTick;
					_status = "Picked up: " + ItemVisual.Name(me.lastItem);
					GD.Print($"FIA_ITEM_PICKED kind={me.lastItem} move={me.moveLevel} range={me.rangeLevel} speed={me.snowSpeedLevel} pick={me.pickLevel} size={me.snowLevel}");
				}
			}
			_audio.Receive(s, _playerId); _snow.Receive(s);
			// roundStarted and the movement flags above compare against the previous snapshot, so
			// this assignment has to come after them.
			_state = s;
			if (_bot) foreach (var p in s.players)
			{
				// A character line is logged only the first time a player is seen or when its
				// character id changes.
				if (!_seenCharacters.TryGetValue(p.id, out int previous) || previous != p.characterId)
				{
					_seenCharacters[p.id] = p.characterId;
					GD.Print($"FIA_CHARACTER player={p.id} selected={p.characterId}");
				}
			}
			if (s.players.Length != _rosterLogged)
			{
				_rosterLogged = s.players.Length; GD.Print($"FIA_ROSTER count={_rosterLogged} room={_roomId}");
			}
				_lobby.View(
					s,
					_playerId,
					_network.Connected);
			// At round start, GUI focus is released and held movement keys are cleared so keys
			// pressed in the lobby do not carry into play.
			if (roundStarted) { GetViewport().GuiReleaseFocus(); _moveKeys.Reset(); _keyboardMove = Vector2.Zero; _aimTime = 0; }
			// The HashSets are never cleared here, so each destroyed wall id and each action id is
			// logged once per process.
			if (_bot) foreach (var wall in s.buildings)
				if (wall.hp == 0 && _seenDestroyedWalls.Add(wall.id))
					GD.Print($"FIA_WALL_DESTROYED id={wall.id} tick={wall.hitTick}");
			if (_bot) foreach (var p in s.players)
				if (p.action >= 0 && _seenActions.Add(p.action))
					GD.Print($"FIA_ACTION action={p.action} frame={p.frame} ammo={p.ammo}");
			var ack = s.players.FirstOrDefault(p => p.id == _playerId);
			// The bot logs once per round when it is at least 30 units from its slot's spawn;
			// spawn (100,100) and position (124,118) give exactly 30, which logs.
			if (_bot && ack != null && !_movedLogged && _map.legacy != null)
			{ var spawn = _map.spawns[ack.slot]; if (new Vector2(ack.x - spawn.x, ack.y - spawn.y).Length() >= 30f)
				{ _movedLogged = true; GD.Print($"FIA_MOVED x={ack.x} y={ack.y}"); } }
			if (s.phase == "finished" && !_finishedLogged)
			{
				_finishedLogged = true;
				GD.Print($"FIA_FINISHED winner={s.winner} team={s.winnerTeam} players={s.players.Length} reason={s.reason}");
				// Ordinary bots quit once a round finishes, while the inventory bot and full-up
				// capture keep running.
				if (_bot && !_inventoryBot && !_captureFullup) QuitCleanly(true);
			}
			// The inventory bot waits for "waiting" after a finished round and expects every item
			// count at 0, shieldTicks at 0 and healTick at -1; anything else exits with code 3.
			if (_inventoryBot && _finishedLogged && s.phase == "waiting")
			{
				var player = s.players.FirstOrDefault(p => p.id == _playerId);
				if (player == null || player.inventory.Any(i => i.count != 0) ||
					player.shieldTicks != 0 || player.healTick != -1)
				{ GD.PushError("Inventory waiting reset failed"); GetTree().Quit(3); return; }
				GD.Print("PASS Godot inventory waiting reset");
				QuitCleanly(false);
			}
		};
		_network.Closed += message =>
		{
			// While _exiting is set, close events are ignored so state is not torn down again.
			if (_exiting) return;
			if (_captureFullup && _captured) QuitCleanly(false);
			_audio.Reset(); _snow.Reset();
			_playerId = _roomId = "";
			_status = message; _connect.Disabled = false;
			_state = new Snapshot(); _positions.Clear();
			_animations.Clear(); _moving.Clear();
			_lobby.View(_state, "", false);
			_ = RefreshLobby();
		};
		// Options are read here because _server and _name exist only from this point. Any "--bot="
		// value turns on bot mode, a value ending in "attack" also enables firing, and a
		// non-numeric value for a numeric option throws out of _Ready.
		foreach (var arg in OS.GetCmdlineUserArgs())
		{
			if (arg.StartsWith("--server=")) _server.Text = arg[9..];
			if (arg.StartsWith("--name=")) _name.Text = arg[7..];
			if (arg.StartsWith("--bot=")) { _bot = true; _botFire = arg.EndsWith("attack"); }
			if (arg == "--bot=inventory") _inventoryBot = true;
			if (arg == "--capture-burst") _captureBurst = true;
			if (arg == "--capture-fullup") _captureFullup = true;
			if (arg == "--capture-inventory") _captureInventory = true;
			if (arg.StartsWith("--capture=")) _capture = arg[10..];
			if (arg.StartsWith("--capture-action=")) _captureAction = int.Parse(arg[17..]);
			if (arg == "--capture-playing") _capturePlaying = true;
			if (arg == "--capture-items") _captureItems = true;
			if (arg == "--capture-waiting") _captureWaiting = true;
			if (arg == "--capture-wall") _captureWall = true;
			if (arg.StartsWith("--expected=")) _expectedPlayers = int.Parse(arg[11..]);
			// The AI count is clamped to 0..7, so "--ai-count=12" becomes 7.
			if (arg.StartsWith("--ai-count=")) _requestedAi = Math.Clamp(int.Parse(arg[11..]), 0, 7);
			if (arg.StartsWith("--character=")) _requestedCharacter = int.Parse(arg[12..]);
			if (arg.StartsWith("--team=")) _requestedTeam = int.Parse(arg[7..]);
			if (arg.StartsWith("--room=")) _joinRoom = arg[7..];
			if (arg.StartsWith("--map=")) _mapKey = arg[6..];
		}
		_autoLobby = _bot || OS.GetCmdlineUserArgs().Contains("--connect");
		_network.Token = OS.GetEnvironment("FIA_SESSION_TOKEN");
// Network check modes force auto-lobby and return before the entry flow exists, leaving _entry
// null.
if (OS.GetCmdlineUserArgs().Contains("--verify-rewards-network"))
{
	_autoLobby = true;
	VerifyRewardsNetwork();
	return;
}
if (OS.GetCmdlineUserArgs().Contains("--verify-stealth-network"))
{
	_autoLobby = true;
	VerifyStealthNetwork();
	return;
}
if (OS.GetCmdlineUserArgs().Contains("--verify-special-network"))
{
	_autoLobby = true;
	VerifySpecialNetwork();
	return;
}
if (OS.GetCmdlineUserArgs().Contains("--verify-bound-network"))
{
	_autoLobby = true;
	VerifyBoundNetwork();
	return;
}
if (_autoLobby)
{
	// Mode choice: a room id means join, "--create" means create, otherwise quick match.
	_ = Connect(_joinRoom.Length > 0 ? "join" : OS.GetCmdlineUserArgs().Contains("--create") ? "create" : "quick", _joinRoom, mapKey: _mapKey);
	return;
}
		// The hall button calls _entry without a null check; _entry is assigned a few lines below,
		// before any press can happen.
		_hallButton = ButtonAt(new Vector2(850, 735), new Vector2(205, 34),
			"홀로 돌아가기", () => { _entry.ShowStage("hall"); return Task.CompletedTask; });
		var entryLayer = new CanvasLayer { Layer = 100 };
		AddChild(entryLayer);
		// Entry and training-network checks turn off the automatic guide.
		_entry = new EntryFlow {
			Server = _server.Text,
			AutoGuide = !OS.GetCmdlineUserArgs().Any(a => a == "--verify-entry" ||
				a == "--verify-training-network")
		};
		entryLayer.AddChild(_entry);
		// An expired account only shows the expired state. On success, _trainingSession stays
		// true; on failure it is reset and the exception is rethrown to ButtonAt's handler, while
		// finally always clears _connecting.
		_entry.EnterTraining = async (course, stage) => {
			if (!await _entry.Accounts.Validate()) { _entry.Expired(); return; }
			_server.Text = _entry.Accounts.Endpoint; _name.Text = _entry.Accounts.Name;
			_network.Token = _entry.Accounts.Token; _trainingSession = true;
			_connecting = true; _trainingRound = -1;
			_state = new Snapshot(); _sequence = 0; _itemSequence = 0;
			try {
				await _network.ConnectTraining(_server.Text, course, stage);
				_entry.ShowStage("rooms"); GetViewport().GuiReleaseFocus();
			}
			catch { _trainingSession = false; throw; }
			finally { _connecting = false; }
		};
		// Entering rooms copies the validated account's endpoint, name and token before
		// refreshing, so the lobby request goes to the account's server.
		_entry.EnterRooms = async () => {
			if (!await _entry.Accounts.Validate()) {
				_entry.Expired(); return;
			}
			_server.Text = _entry.Accounts.Endpoint; _name.Text = _entry.Accounts.Name;
			_network.Token = _entry.Accounts.Token; _entry.ShowStage("rooms"); await RefreshLobby();
		};
		// Signing out disconnects first, then clears the token and shows an empty lobby with no
		// player.
		_entry.SignedOut = async () => {
			await _network.Disconnect(); _network.Token = "";
			_state = new Snapshot(); _lobby.View(_state, "", false);
		};
		if (OS.GetCmdlineUserArgs().Contains("--verify-entry")) VerifyEntryFlow();
		if (OS.GetCmdlineUserArgs().Contains("--verify-training-network")) VerifyTrainingNetwork();
	}

	private async Task VerifyAiUi()
	{
		try { await LobbyPanel.VerifyAiUi(this); GetTree().Quit(0); }
		catch (Exception e) { GD.PushError(e.ToString()); GetTree().Quit(1); }
	}

	private LineEdit Field(Vector2 pos, Vector2 size, string value)
	{
		var edit = new LineEdit { Position = pos, Size = size, Text = value };
		AddChild(edit); return edit;
	}

	/// <summary>
	/// Buttons never take focus, so they do not capture keyboard input. The Pressed handler is
	/// async void, so its catch is the only place where action failures become status text.
	/// </summary>
	private Button ButtonAt(Vector2 pos, Vector2 size, string text, Func<Task> action)
	{
		var button = new Button { Position = pos, Size = size, Text = text,
			FocusMode = Control.FocusModeEnum.None };
		button.Pressed += async () => { try { await action(); } catch (Exception e) { _status = e.Message; GD.PushError(e.Message); } };
		AddChild(button); return button;
	}

	/// <summary>
	/// The early return blocks a second attempt while one is running or already connected. The
	/// Lobby button is re-enabled here only on failure; otherwise Closed or a map rejection
	/// re-enables it, and a failing bot exits with code 1.
	/// </summary>
	private async Task Connect(string mode = "quick", string roomId = "", string title = "Snow room", string mapKey = "")
	{
		if (_connecting || _network.Connected) return;
		_connecting = true; _connect.Disabled = true; _status = "Connecting…";
		_state = new Snapshot(); _sequence = 0;
		try
		{
			await _network.Connect(_server.Text.Trim(), _name.Text.Trim(), mode, roomId, title, mapKey);
			GetViewport().GuiReleaseFocus();
		}
		catch (Exception e)
		{ _status = "Connection failed: " + e.Message; _lobby.Notice(_status); _connect.Disabled = false; GD.PushError(_status); if (_bot) GetTree().Quit(1); }
		finally { _connecting = false; }
	}
}
