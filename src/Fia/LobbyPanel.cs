/*
 * Builds a two-screen lobby control: a room list with a create form, and a waiting room with
 * seats, map menus, team, character and AI settings. Build must run first, since every control is
 * created there. Server state comes in through Listing and View, which redraw. User actions go out
 * through the public delegates, and Safe turns their exceptions into a notice. A map change is
 * held in _requestedMap until a snapshot confirms it, a server notice rejects it or the send
 * fails; while it is pending, the map menus and Start are blocked. VerifyAiUi drives real controls
 * through that whole cycle.
 */
using Godot;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Fia;

public partial class LobbyPanel : Control
{
	Control _listView, _waiting;
	ItemList _rooms;
	LineEdit _title;
	OptionButton _maps, _themes, _team, _character;
	Label _mapStatus;
	/// <summary>
	/// ChangeMap receives a fixed map key. RandomMap receives a theme name, or null when the theme
	/// menu is on Random.
	/// </summary>
	public Func<string,Task> ChangeMap, RandomMap;
	/// <summary>
	/// _requestedMap is the selection key sent but not yet confirmed, and is empty when nothing is
	/// pending. _shownMap and _shownHost record the key and host the menus were last built for.
	/// Clearing _shownMap forces UpdateMaps to rebuild them.
	/// </summary>
	string _requestedMap = "", _shownMap = "", _shownHost = "";
	/// <summary>
	/// _filteredMaps holds the chosen theme's maps in menu order after the Random entry, so _maps
	/// item i is _filteredMaps[i-1].
	/// </summary>
	MapSummary[] _mapChoices = Array.Empty<MapSummary>(), _filteredMaps = Array.Empty<MapSummary>();
	Button _join, _create, _ready, _start;
	Label _heading, _details, _notice;
	readonly TextureRect[] _portraits = new TextureRect[8];
	CharacterDefinition[] _characters = Array.Empty<CharacterDefinition>();
	CharacterVisual _visual;
	Label _special;
	/// <summary>
	/// Arguments are action ("add", "update" or "remove"), AI id (empty for add), character id,
	/// team index and lowercase difficulty.
	/// </summary>
	public Func<string,string,int,int,string,Task> Ai;
	Button _addAi, _removeAi;
	readonly Button[] _aiButtons = new Button[8];
	PopupPanel _aiDialog;
	OptionButton _aiCharacter, _aiTeam, _aiDifficulty;
	/// <summary>
	/// Empty while the dialog is adding a new AI.
	/// </summary>
	string _editingAi = "";
	public Func<int,Task> Character;
	public Func<Task> Refresh;
	public Func<string,Task> Join, Create;
	/// <summary>
	/// Prepare receives the ready state being requested, not the current one.
	/// </summary>
	public Func<bool,Task> Prepare;
	public Func<int,Task> Team;
	public Func<Task> Start;
	/// <summary>
	/// Replaces the roster and gives each menu item an id equal to its character id. View and
	/// EditAi select by that id. Needs Build to have run first.
	/// </summary>
	public void Characters(CharacterDefinition[] characters, CharacterVisual visual)
	{
		_characters = characters;
		_visual = visual;
		_character.Clear();
		foreach (var c in characters) _character.AddItem(c.name, c.id);
		_character.Disabled = characters.Length == 0;
	}
	readonly Label[] _slots = new Label[8];
	/// <summary>
	/// Eight team colours, lightened by 0.3 and indexed by team number. View clamps the team into
	/// 0..7 before indexing.
	/// </summary>
	public static readonly Color[] TeamColors = new[]
	{
		"b53429","316194","5a7d42","b57d10","845542","e76dad","8c51a5","ef7121"
	}.Select(c => new Color(c).Lightened(0.3f)).ToArray();
	LobbyListing _listing = new();
	string _hint = "";
	/// <summary>
	/// The last snapshot and the local player id. Most handlers read these instead of taking
	/// arguments.
	/// </summary>
	Snapshot _state = new();
	string _me = "";

	/// <summary>
	/// Positions are absolute within this control, which sits at (64, 114). The list view and
	/// waiting view overlap, and View shows only one of them.
	/// </summary>
	public void Build() {
		Position = new(64, 114);
		Size = new(992, 580);
		_listView = new Control();
		AddChild(_listView);
		Backdrop(_listView, "BackGround");
		Card(_listView, new Rect2(0, 0, 604, 570));
		Card(_listView, new Rect2(624, 0, 368, 570));
		LabelAt(_listView, new(24, 20), "ROOM LOBBY", 24);
		LabelAt(_listView, new(24, 56), "Choose a waiting room or create your own.", 14);
		_rooms = new ItemList { Position = new(24, 98), Size = new(556, 368), FixedColumnWidth = 550 };
		_listView.AddChild(_rooms);
		_rooms.AddThemeFontSizeOverride("font_size", 16);
		_rooms.ItemSelected += _ => UpdateJoin();
		// Double-clicking obeys the same rule as the Join button, so a full or started room cannot
		// be joined this way.
		_rooms.ItemActivated += async _ => { if (!_join.Disabled) await Safe(() => Join?.Invoke(SelectedRoom())); };
		ButtonAt(_listView, new(24, 490), new(150, 44), "Refresh", () => Refresh?.Invoke());
		_join = ButtonAt(_listView, new(356, 490), new(224, 44), "Join selected room", () => Join?.Invoke(SelectedRoom()));
		_join.Disabled = true;
		LabelAt(_listView, new(648, 20), "CREATE ROOM", 22);
		LabelAt(_listView, new(648, 84), "Room name", 14);
		_title = new LineEdit { Position = new(648, 110), Size = new(320, 40), Text = "Snowball match", MaxLength = 40 };
		_listView.AddChild(_title);
		LabelAt(_listView, new(648, 176), "Choose the map in the waiting room\nafter creating your room.", 14);
		LabelAt(_listView, new(648, 280), "Up to 8 players\n8 selectable teams\nEveryone ready, then host starts", 16);
		_create = ButtonAt(_listView, new(648, 404), new(320, 48), "Create room", () => Create?.Invoke(_title.Text));
		// Stays disabled until a listing that contains maps arrives.
		_create.Disabled = true;

		_waiting = new Control { Visible = false };
		AddChild(_waiting);
		Backdrop(_waiting, "ReadyBack"); Card(_waiting, new Rect2(0, 0, 992, 570));
		_heading = LabelAt(_waiting, new(24, 20), "WAITING ROOM", 24);
		_details = LabelAt(_waiting, new(24, 57), "", 14);
		_addAi = ButtonAt(_waiting, new(800, 20), new(168, 36), "Add AI", () => { EditAi(""); return Task.CompletedTask; });
		LabelAt(_waiting, new(24, 93), "Theme", 14);
		_themes = new OptionButton { Name = "MapTheme", Position = new(90, 84), Size = new(180, 38) };
		_waiting.AddChild(_themes);
		LabelAt(_waiting, new(286, 93), "Map", 14);
		_maps = new OptionButton { Name = "MapLayout", Position = new(330, 84), Size = new(448, 38) };
		_waiting.AddChild(_maps);
		// The theme refill passes an empty selection, so FillMaps picks the first map that fits
		// the seated players. The change is then sent at once.
		_themes.ItemSelected += async i => { FillMaps(_themes.GetItemText((int)i), ""); GetViewport().GuiReleaseFocus(); await Safe(ChangeSelectedMap); };
		_maps.ItemSelected += async _ => { GetViewport().GuiReleaseFocus(); await Safe(ChangeSelectedMap); };
		_mapStatus = LabelAt(_waiting, new(800, 93), "Applied", 14);
		_mapStatus.Name = "MapStatus";

		// Eight compact slots show any team assignment without a second screen.
		for (int i = 0; i < 8; i++) {
			// Two columns of four rows; for example, slot 5 gives x=1, y=2, so its card starts at
			// (506, 290).
			int x = i % 2, y = i / 2;
			Card(_waiting, new Rect2(24 + x * 482, 142 + y * 74, 460, 68), new Color("45372fee"));
			_portraits[i] = new TextureRect { Position = new(34 + x * 482, 148 + y * 74), Size = new(44, 56), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered };
			_waiting.AddChild(_portraits[i]);
			_slots[i] = LabelAt(_waiting, new(88 + x * 482, 154 + y * 74), "", 14); _slots[i].Size = new(274, 48); _slots[i].ClipText = true;
			// Copying i gives each handler its own slot. Otherwise every button would see the
			// final value 8.
			int slot = i;
			// The AI is looked up at press time, so the button follows whoever holds the slot in
			// the latest snapshot.
			_aiButtons[i] = ButtonAt(_waiting, new(370 + x * 482, 161 + y * 74), new(96, 32), "AI settings", () => { var p = _state.players.FirstOrDefault(p=>p.slot==slot&&p.ai); if(p!=null) EditAi(p.id); return Task.CompletedTask; });
		}
		LabelAt(_waiting, new(24, 448), "Your team", 14);
		_team = new OptionButton { Position = new(24, 474), Size = new(158, 44) };
		_waiting.AddChild(_team);
		for (int i=0;i<8;i++) _team.AddItem($"TEAM {i+1}", i);
		_team.ItemSelected += async i => { await Safe(() => Team?.Invoke((int)i)); GetViewport().GuiReleaseFocus(); };
		// Sends true when the local player is not yet ready, so the button toggles.
		_ready = ButtonAt(_waiting, new(204, 474), new(200, 44), "Ready", () => Prepare?.Invoke(!_state.room.ready.Contains(_me)));
		_start = ButtonAt(_waiting, new(718, 474), new(250, 44), "Start match", () => Start?.Invoke());
		LabelAt(_waiting, new(430, 448), "Character", 14);
		_character = new OptionButton { Position = new(430, 474), Size = new(264, 44), Disabled = true };
		_waiting.AddChild(_character);
		_character.ItemSelected += async i => { await Safe(() => Character?.Invoke(_character.GetItemId((int)i))); GetViewport().GuiReleaseFocus(); };
		_special = LabelAt(_waiting, new(24, 534), "", 13);
		_notice = LabelAt(this, new(0, 590), "", 14);
		// An AI is a room seat, so both creation and subsequent changes happen in
		// the same waiting room rather than in match-only debug controls.
		_aiDialog = new PopupPanel { Size = new Vector2I(424, 340) }; AddChild(_aiDialog);
		// The pad's minimum size gives the popup content its size.
		var pad=new Control{CustomMinimumSize=new Vector2(424,340)}; _aiDialog.AddChild(pad);
		LabelAt(pad,new(20,14),"AI PLAYER",22); LabelAt(pad,new(20,68),"Character",15);
		_aiCharacter=new OptionButton{Position=new(154,60),Size=new(246,38)}; pad.AddChild(_aiCharacter);
		LabelAt(pad,new(20,120),"Team",15); _aiTeam=new OptionButton{Position=new(154,112),Size=new(246,38)}; pad.AddChild(_aiTeam);
		for(int i=0;i<8;i++) _aiTeam.AddItem($"TEAM {i+1}",i);
		LabelAt(pad,new(20,172),"Difficulty",15); _aiDifficulty=new OptionButton{Position=new(154,164),Size=new(246,38)}; pad.AddChild(_aiDifficulty);
		foreach(var d in new[]{"Easy","Normal","Hard"}) _aiDifficulty.AddItem(d);
		LabelAt(pad,new(20,222),"AI plays on the server for everyone in this room.",13);
		ButtonAt(pad,new(20,276),new(114,40),"Cancel",()=>{_aiDialog.Hide();return Task.CompletedTask;});
		// Remove sends fixed placeholder character, team and difficulty values. If Ai throws, Safe
		// catches it before Hide and the dialog stays open.
		_removeAi=ButtonAt(pad,new(148,276),new(114,40),"Remove",async()=>{await(Ai?.Invoke("remove",_editingAi,0,0,"normal")??Task.CompletedTask);_aiDialog.Hide();});
		// The action is "add" when no AI is being edited, otherwise "update". The difficulty menu
		// index 0..2 maps to the lowercase names.
		ButtonAt(pad,new(276,276),new(124,40),"Apply",async()=>{await(Ai?.Invoke(_editingAi.Length==0?"add":"update",_editingAi,_aiCharacter.GetSelectedId(),_aiTeam.GetSelectedId(),new[]{"easy","normal","hard"}[_aiDifficulty.Selected])??Task.CompletedTask);_aiDialog.Hide();});
	}
	// Open the seat editor populated from the existing AI when editing one.
	// Only the host can open it. Character availability is intentionally a pure
	// roster check; map size is not mixed into AI seat editing.
	void EditAi(string id)
	{
		// Only the host can open the dialog, and only in the waiting phase.
		if(_state.room?.hostId!=_me||_state.phase!="waiting")return;
		_editingAi=id; var existing=_state.players.FirstOrDefault(p=>p.id==id&&p.ai);
		_aiCharacter.Clear(); foreach(var c in _characters)_aiCharacter.AddItem(c.name,c.id);
		if(_characters.Length==0)_aiCharacter.AddItem("Prototype",0);
		// First free seat index; when every seat is taken, FirstOrDefault yields 0. With players
		// in slots 0 and 1, a new AI defaults to team 2 and to the character at roster position 2.
		var slot=Enumerable.Range(0,_state.room.capacity).FirstOrDefault(slot=>!_state.players.Any(p=>p.slot==slot));
		// An existing AI keeps its own character. The Math.Max keeps an empty roster from dividing
		// by zero, giving 0, the Prototype placeholder id.
		int selectedCharacter=existing?.characterId??(slot%Math.Max(1,_characters.Length));
		for(int i=0;i<_aiCharacter.ItemCount;i++)if(_aiCharacter.GetItemId(i)==selectedCharacter)_aiCharacter.Select(i);
		_aiTeam.Select(existing?.team??slot);
		// An unknown difficulty gives IndexOf -1, which is clamped to Easy.
		_aiDifficulty.Select(Math.Max(0,Array.IndexOf(new[]{"easy","normal","hard"},existing?.aiDifficulty??"normal")));
		_removeAi.Visible=existing!=null; _aiDialog.PopupCentered();
	}
	// Headless regression: real Godot controls receive the same signals a host
	// mouse interaction delivers. Send failures restore the confirmed selection.
	// "ai" create/update/remove requests carry only the chosen values.
	public static async Task VerifyAiUi(Node owner)
	{
		// Loads the forest map file only to obtain a real character roster for the menus.
		var panel=new LobbyPanel(); owner.AddChild(panel); panel.Build();
		using var document=JsonDocument.Parse(FileAccess.GetFileAsString("res://assets/legacy/forest/map.json"));
		var map=JsonSerializer.Deserialize<ArenaMap>(document.RootElement.GetProperty("map").GetRawText());
		using var visual=new CharacterVisual();
		panel.Characters(map.legacy.characters,visual);
		(string, string, int, int, string)? sent=null;
		panel.Ai=(action,id,character,team,difficulty)=>{sent=(action,id,character,team,difficulty);return Task.CompletedTask;};
		// The host "human" sits in default slot 0 and the AI in slot 1. The AI is already ready,
		// and the human is not.
		var state=new Snapshot{phase="waiting",room=new RoomState{hostId="human",capacity=8,ready=new[]{"ai:1"}},players=new[]{
			new PlayerView{id="human",name="Human"},new PlayerView{id="ai:1",name="AI 1",slot=1,ai=true,characterId=6,team=1,aiDifficulty="normal"}}};
		state.room.mapKey="forest";
		// Three themes, one map each. Training holds only 2, so it becomes unusable once three
		// seats are filled.
		panel.Maps(new[]{new MapSummary{key="forest",name="Forest",theme="China",capacity=8},
			new MapSummary{key="xmas_xmas_0",name="Christmas",theme="Christmas",capacity=8},
			new MapSummary{key="training",name="Training",theme="Training",capacity=2}});
		string selectedMap="";
		panel.ChangeMap=key=>{selectedMap=key;return Task.CompletedTask;};
			panel.View(state,"human",true); Assert(!panel._addAi.Disabled,"host can add");
			// Random plus three distinct themes makes four theme items.
			Assert(panel._themes.ItemCount==4&&panel._themes.GetItemText(0).Contains("Random")&&panel._maps.GetItemText(0).Contains("Random")&&panel._mapStatus.Text=="Applied","current map and random choices");
		state.room.ready=new[]{"human","ai:1"};
		panel.View(state,"human",true);
		Assert(!panel._ready.Disabled&&!panel._start.Disabled,"applied map can start when ready");
		// Theme item 2 is Christmas, because themes appear in first-seen order. Its map menu is
		// Random plus one map, and the first fitting map is sent immediately.
		panel._themes.Select(2); panel._themes.EmitSignal(OptionButton.SignalName.ItemSelected,2L); Assert(selectedMap=="xmas_xmas_0"&&panel._maps.ItemCount==2,"theme selection immediately sends map");
		Assert(!panel._ready.Disabled&&panel._start.Disabled&&panel._themes.Disabled&&panel._maps.Disabled,"request waits for server confirmation");
		// A snapshot still showing forest does not match the pending key, so the request stays
		// pending.
		panel.View(state,"human",true);
		Assert(panel._themes.Selected==2&&panel._mapStatus.Text=="Changing…","old snapshot preserves pending map");
		state.room.mapKey="xmas_xmas_0";
		panel.View(state,"human",true);
		Assert(!panel._ready.Disabled&&!panel._themes.Disabled&&!panel._start.Disabled&&panel._details.Text.Contains("Current map: Christmas"),"server applies map with existing readiness");
		state.room.ready=new[]{"human","ai:1"};
		panel.View(state,"human",true);
		Assert(!panel._start.Disabled,"new map starts after readiness");
		selectedMap="";
		// Map item 1 is the already confirmed Christmas map, so its key equals the room's key and
		// nothing is sent.
		panel._maps.EmitSignal(OptionButton.SignalName.ItemSelected,1L);
		Assert(selectedMap==""&&!panel._start.Disabled,"same map does not send or reset readiness");
		panel._themes.Select(1); panel._themes.EmitSignal(OptionButton.SignalName.ItemSelected,1L);
		// Any server notice during a pending request counts as a rejection and rebuilds the menus
		// from the confirmed snapshot.
		panel.ServerNotice("Map rejected");
		Assert(!panel._themes.Disabled&&panel.SelectedMap()=="xmas_xmas_0"&&panel._notice.Text=="Map rejected","server rejection restores confirmed selection");
		// A faulted send task takes the catch path in ChangeSelectedMap, and Safe shows the
		// message.
		panel.ChangeMap=_=>Task.FromException(new("Send failed"));
		panel._themes.Select(1); panel._themes.EmitSignal(OptionButton.SignalName.ItemSelected,1L);
		Assert(!panel._themes.Disabled&&panel.SelectedMap()=="xmas_xmas_0"&&panel._notice.Text=="Send failed","send failure restores confirmed selection");
		panel.ChangeMap=key=>{selectedMap=key;return Task.CompletedTask;};
		// Capacity counts AI seats; the client disables rather than sending an
		// invalid composition.
		selectedMap="";
		var oldPlayers=state.players;
		// Three seats now exceed Training's capacity of 2.
		state.players=new[]{oldPlayers[0],oldPlayers[1],new PlayerView{id="third",slot=2}};
		panel.View(state,"human",true);
		Assert(panel._themes.IsItemDisabled(3),"undersized theme disabled");
		// FillMaps finds no fitting Training map and falls back to the disabled Random item.
		// ChangeSelectedMap then refuses to send.
		panel._themes.Select(3); panel._themes.EmitSignal(OptionButton.SignalName.ItemSelected,3L);
		Assert(panel._maps.IsItemDisabled(0)&&selectedMap==""&&panel._start.Disabled,"capacity includes AI and sends no map");
		state.players=oldPlayers;
		// Forces the menus to rebuild after the player list shrinks back.
		panel._shownMap="";
		panel.View(state,"human",true);
		bool randomSent=false;string randomTheme="unset";
		panel.RandomMap=theme=>{randomSent=true;randomTheme=theme;return Task.CompletedTask;};
		// Random map under Christmas gives key "*|Christmas" and calls RandomMap with "Christmas".
		panel._maps.Select(0); panel._maps.EmitSignal(OptionButton.SignalName.ItemSelected,0L);
		Assert(randomSent&&randomTheme=="Christmas"&&panel._start.Disabled&&!panel._ready.Disabled,"scoped random waits for acknowledgement");
		state.room.randomMap=new RandomMapState{theme="Christmas"};
		panel.View(state,"human",true);
		Assert(panel._maps.Selected==0&&!panel._start.Disabled&&!panel._themes.Disabled,"random acknowledgement enables start");
		await CaptureMapMenu("map-random-menu",panel._maps);
		panel._themes.Select(0); panel._themes.EmitSignal(OptionButton.SignalName.ItemSelected,0L);
		Assert(randomTheme==null&&panel._start.Disabled,"random theme sends server selection");
		// A random state with no theme produces key "*|", which matches the theme menu's Random
		// item.
		state.room.randomMap=new RandomMapState();
		panel.View(state,"human",true); Assert(panel._themes.Selected==0&&panel._maps.Selected==0&&panel._maps.Disabled&&!panel._start.Disabled,"random theme persists and implies random map");
		await CaptureMapMenu("theme-random-menu",panel._themes);
		// With no menu given, the helper only captures the current screen.
		await CaptureMapMenu("all-random");
		panel._themes.Select(1); panel._themes.EmitSignal(OptionButton.SignalName.ItemSelected,1L);
		// Choosing China sent forest. This snapshot confirms it and clears random mode.
		state.room.randomMap=null; state.room.mapKey="forest";
		panel.View(state,"human",true); Assert(panel._themes.Selected==1&&panel._maps.Selected==1&&!panel._start.Disabled,"fixed map restores from random mode");
		panel._addAi.EmitSignal(Button.SignalName.Pressed);
		Assert(panel._aiDialog.Visible,"add opens settings popup");
		panel._aiCharacter.Select(8); panel._aiTeam.Select(2); panel._aiDifficulty.Select(2);
		// Finds the Apply button by its text among the popup pad's children.
		var apply=panel._aiDialog.GetChild(0).GetChildren().OfType<Button>().Single(b=>b.Text=="Apply");
		apply.EmitSignal(Button.SignalName.Pressed); Assert(sent==("add","",8,2,"hard"),"add sends selected values");
		panel._aiButtons[1].EmitSignal(Button.SignalName.Pressed);
		Assert(panel._aiCharacter.GetSelectedId()==6&&panel._aiTeam.GetSelectedId()==1&&panel._aiDifficulty.Selected==1,"existing settings populated");
		panel._aiDifficulty.Select(0); apply.EmitSignal(Button.SignalName.Pressed);
		Assert(sent==("update","ai:1",6,1,"easy"),"update addresses selected AI");
		panel._aiButtons[1].EmitSignal(Button.SignalName.Pressed);
		panel._removeAi.EmitSignal(Button.SignalName.Pressed);
		Assert(sent?.Item1=="remove"&&sent?.Item2=="ai:1","remove addresses AI");
		panel.View(state,"guest",true);
		Assert(panel._addAi.Disabled&&panel._aiButtons[1].Disabled,"guest cannot configure");
		Assert(panel._themes.Disabled&&panel._maps.Disabled,"guest cannot change map");
		panel.View(state,"human",true);panel._aiButtons[1].EmitSignal(Button.SignalName.Pressed);
		// Leaving the waiting phase hides the whole waiting view and closes the dialog.
		state.phase="playing"; panel.View(state,"human",true); Assert(!panel._aiDialog.Visible,"match closes settings");
		// Waits one frame so the queued panel is freed before the method reports success.
		panel.QueueFree(); await owner.ToSignal(owner.GetTree(),SceneTree.SignalName.ProcessFrame);
		GD.Print("PASS AI and map lobby controls: random theme/map selections, server confirmation, fixed-map reset, immediate apply, rejection recovery, capacity, host-only, AI add/update/remove, playing close");

		// Waits for a processed frame and then a finished draw, so the saved viewport image
		// includes the open popup. It then writes a PNG beside the project folder.
		async Task CaptureMapMenu(string name,OptionButton menu=null)
		{
			menu?.ShowPopup();
			await owner.ToSignal(owner.GetTree(),SceneTree.SignalName.ProcessFrame);
			await owner.ToSignal(RenderingServer.Singleton,RenderingServer.SignalName.FramePostDraw);
			var folder=ProjectSettings.GlobalizePath("res://../artifacts/random-maps");
			DirAccess.MakeDirRecursiveAbsolute(folder);
			using var image=owner.GetViewport().GetTexture().GetImage();
			Assert(image.SavePng($"{folder}/{name}.png")==Error.Ok,"map screenshot");
			menu?.GetPopup().Hide();
		}
	}

	internal static void Assert(bool value,string message)
	{
		if(!value)throw new Exception($"AI UI: {message}");
	}
	/// <summary>
	/// Quietly does nothing when the image is missing. The offset (-64, -114) cancels this
	/// control's position, so the art and the two dark bands cover the window from its origin.
	/// </summary>
	static void Backdrop(Control parent, string name) {
		var path = "res://assets/legacy/ui/" + name + ".png";
		if (!FileAccess.FileExists(path)) return;
		using var art = LegacyImage.LoadPng(path);
		parent.AddChild(new TextureRect {
			Texture = ImageTexture.CreateFromImage(art),
			Position = new(-64, -114), Size = new(1120, 800), ZIndex = -2,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			MouseFilter = MouseFilterEnum.Ignore
		});
		parent.AddChild(new ColorRect { Color = new Color("241c2aee"), Position = new(-64, -114), Size = new(1120, 100), ZIndex = -1, MouseFilter = MouseFilterEnum.Ignore });
		parent.AddChild(new ColorRect { Color = new Color("241c2aee"), Position = new(-64, 580), Size = new(1120, 106), ZIndex = -1, MouseFilter = MouseFilterEnum.Ignore });
	}
	/// <summary>
	/// Cards ignore the mouse so that they never block the controls drawn over them.
	/// </summary>
	static void Card(Control parent, Rect2 rect, Color? color = null) {
		var panel = new Panel { Position = rect.Position, Size = rect.Size, MouseFilter = MouseFilterEnum.Ignore };
		var style = new StyleBoxFlat { BgColor = color ?? new Color("332b32ed"), BorderColor = new Color("b59668"), BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2, BorderWidthBottom = 2, CornerRadiusTopLeft = 12, CornerRadiusTopRight = 12, CornerRadiusBottomLeft = 12, CornerRadiusBottomRight = 12 };
		panel.AddThemeStyleboxOverride("panel", style);
		parent.AddChild(panel);
	}
	static Label LabelAt(Control parent, Vector2 pos, string text, int size) {
		var label = new Label { Position = pos, Text = text };
		label.AddThemeFontSizeOverride("font_size", size);
		parent.AddChild(label);
		return label;
	}
	Button ButtonAt(Control parent, Vector2 pos, Vector2 size, string text, Func<Task> action) {
		// With FocusMode None, a click does not take keyboard focus. Every press runs through
		// Safe.
		var button = new Button { Position = pos, Size = size, Text = text, FocusMode = FocusModeEnum.None };
		parent.AddChild(button);
		button.Pressed += async () => await Safe(action);
		return button;
	}
	/// <summary>
	/// A null task, as returned by ?.Invoke on an unset delegate, counts as finished. Both
	/// synchronous throws and faulted tasks become notices.
	/// </summary>
	async Task Safe(Func<Task> action) { try { var task = action(); if (task != null) await task; } catch (Exception e) { Notice(e.Message); } }
	public void Notice(string message) { _notice.Text = message.Length > 120 ? message[..120] : message; }
	/// <summary>
	/// A notice arriving while a map request is pending drops that request and rebuilds the menus
	/// from the last snapshot before showing the text.
	/// </summary>
	public void ServerNotice(string message) { if (_requestedMap.Length>0) { _requestedMap=""; _shownMap=""; View(_state,_me,true); } Notice(message); }
	/// <summary>
	/// Maps the first selected row to its room id. Returns empty when nothing is selected or the
	/// index is past the listing.
	/// </summary>
	string SelectedRoom() => _rooms.GetSelectedItems() is [var i, ..] ? _listing.rooms.ElementAtOrDefault(i)?.id ?? "" : "";
	/// <summary>
	/// Join is allowed only for a listed room still in the waiting phase with fewer clients than
	/// capacity.
	/// </summary>
	void UpdateJoin() { var selected = _listing.rooms.FirstOrDefault(r => r.id == SelectedRoom()); _join.Disabled = selected == null || selected.phase != "waiting" || selected.clients >= selected.capacity; }
	public void Listing(LobbyListing listing) {
		// The selection is saved by id before Clear, so a refresh keeps the same room selected
		// even if the order changes.
		string selected = SelectedRoom();
		_listing = listing;
		// Maps clears the shown keys, so the next View rebuilds both menus from the new map list.
		Maps(listing.maps);
		_rooms.Clear();
		foreach (var room in listing.rooms) {
			_rooms.AddItem($"{room.title}   |   {room.mapName}   {room.clients}/{room.capacity}   [{room.phase}]");
			if (room.id == selected) _rooms.Select(_rooms.ItemCount - 1);
		}
		_create.Disabled = listing.maps.Length == 0;
		UpdateJoin();
		Notice(listing.rooms.Length == 0 ? "No rooms yet. Create the first room." : $"{listing.rooms.Length} room(s) · refreshes automatically");
	}
	public void Maps(MapSummary[] maps){
		_mapChoices=maps;_shownMap="";_shownHost="";
	}
	/// <summary>
	/// A fixed map yields its key, and random mode yields "*|" plus the theme, or just "*|" for a
	/// null theme. SelectedMap uses the same format, so the two compare directly.
	/// </summary>
	static string SelectionKey(RoomState room)=>room.randomMap==null?room.mapKey:"*|"+room.randomMap.theme;
	string SelectedMap()
	{
		// Theme Random means random over every theme, whatever the map menu shows.
		if(_themes.Selected==0)return "*|";
		if(_maps.Selected==0)return "*|"+_themes.GetItemText(_themes.Selected);
		// Returns empty when the map index is out of range.
		return _filteredMaps.ElementAtOrDefault(_maps.Selected-1)?.key??"";
	}
	async Task ChangeSelectedMap()
	{
		// Only the host in the waiting phase can send, and only one request may be pending at a
		// time.
		if(_state.room==null||_state.phase!="waiting"||_state.room.hostId!=_me||_requestedMap.Length>0)return;
		string key=SelectedMap();
		var selected=_filteredMaps.ElementAtOrDefault(_maps.Selected-1);
		// Rejects an empty key, the already confirmed key, or a choice with no room for every
		// seat, AI included. Random needs some map in its scope to fit, and a fixed map must fit
		// itself. For example, 3 seats with Training (capacity 2) is rejected. A rejection redraws
		// so the display returns to what is valid.
		if(key.Length==0||key==SelectionKey(_state.room)||(key.StartsWith("*|")
			? !(_themes.Selected==0? _mapChoices:_filteredMaps).Any(m=>m.capacity>=_state.players.Length)
			: selected==null||selected.capacity<_state.players.Length))
		{View(_state,_me,true);return;}
		// Marked pending before sending, so the redraw disables the map menus and Start while the
		// send is awaited.
		_requestedMap=key;View(_state,_me,true);
		try {
			await ((key.StartsWith("*|") ? RandomMap?.Invoke(_themes.Selected==0?null:_themes.GetItemText(_themes.Selected)) : ChangeMap?.Invoke(key)) ?? Task.CompletedTask);
		} catch { _requestedMap="";_shownMap="";View(_state,_me,true);throw; }
	}
	/// <summary>
	/// selected is a map key to reselect, "*" for random, or empty to let capacity decide.
	/// </summary>
	void FillMaps(string theme,string selected){
		_filteredMaps=_mapChoices.Where(m=>m.theme==theme).ToArray();
		_maps.Clear();_maps.AddItem("랜덤 / Random",-1);
		foreach(var m in _filteredMaps){_maps.AddItem($"{m.name}  ({m.capacity} players)",-1);if(m.key==selected)_maps.Select(_maps.ItemCount-1);}
		if(selected=="*"||theme.Length==0){_maps.Select(0);return;}
		// With 3 seats and only a 2-player map in the theme, FindIndex gives -1 and the Random
		// item is selected.
		if(selected.Length==0){int first=Array.FindIndex(_filteredMaps,m=>m.capacity>=_state.players.Length);_maps.Select(first<0?0:first+1);}
	}
	void UpdateMaps(bool host){
		var room=_state.room;
		// Rebuilds only when the confirmed selection or the host changes. Otherwise each snapshot
		// would overwrite the host's menu choice.
		if(_shownMap!=SelectionKey(room)||_shownHost!=room.hostId){
			_shownMap=SelectionKey(room);_shownHost=room.hostId;
			var current=_mapChoices.FirstOrDefault(m=>m.key==room.mapKey);
			// Random mode uses its own theme, which may be null for all themes. A fixed map uses
			// its map's theme, or the first listed theme when the key is not in the list.
			var theme=room.randomMap==null?current?.theme??_mapChoices.FirstOrDefault()?.theme:room.randomMap.theme;
			_themes.Clear();_themes.AddItem("랜덤 / Random",-1);
			foreach(var t in _mapChoices.Select(m=>m.theme).Distinct()){_themes.AddItem(t);if(t==theme)_themes.Select(_themes.ItemCount-1);}
			if(theme==null)_themes.Select(0);
			FillMaps(theme??"",room.randomMap==null?room.mapKey:"*");
		}
		_themes.Disabled=!host||_mapChoices.Length==0||_requestedMap.Length>0;
		// The map menu is locked when the theme menu is on Random, since that always means random
		// maps.
		_maps.Disabled=!host||_themes.Selected==0||_filteredMaps.Length==0||_requestedMap.Length>0;
		for(int i=0;i<_themes.ItemCount;i++)
			_themes.SetItemDisabled(i,!_mapChoices.Any(m=>(i==0||m.theme==_themes.GetItemText(i))&&m.capacity>=_state.players.Length));
		// Random within a theme is disabled only when none of that theme's maps fits.
		_maps.SetItemDisabled(0,_themes.Selected!=0&&!_filteredMaps.Any(m=>m.capacity>=_state.players.Length));
		for(int i=0;i<_filteredMaps.Length;i++)_maps.SetItemDisabled(i+1,_filteredMaps[i].capacity<_state.players.Length);
		var pending=_filteredMaps.ElementAtOrDefault(_maps.Selected-1);
		// "Applied" means the menus show the confirmed selection; "Changing…" means a request is
		// still pending.
		_mapStatus.Text=_requestedMap.Length>0?"Changing…":
			SelectedMap()==_shownMap?"Applied":pending!=null&&pending.capacity<_state.players.Length?"Room too large":"Select a map";
	}
	public void View(Snapshot state, string me, bool connected) {
		// A disconnect drops any pending map request, since no confirmation can come.
		if(!connected)_requestedMap="";
		_state = state; _me = me;
		// While connected, the panel shows only in the waiting phase.
		Visible = !connected || state.phase == "waiting";
		_listView.Visible = !connected; _waiting.Visible = connected && state.phase == "waiting";
		if (!_waiting.Visible || state.room == null) { _aiDialog.Hide(); return; }
		bool host = me == state.room.hostId;
		// The request clears once the snapshot confirms it, or when this client is no longer host.
		if (!host || _requestedMap==SelectionKey(state.room)) _requestedMap="";
		UpdateMaps(host);
		_addAi.Disabled = !host || state.players.Length >= state.room.capacity;
		// The dialog closes if host rights are lost or the AI being edited has left the room.
		if (!host || (_editingAi.Length > 0 && !state.players.Any(p => p.id == _editingAi && p.ai))) _aiDialog.Hide();
		var current = state.room.randomMap==null?
			_mapChoices.FirstOrDefault(m => m.key == state.room.mapKey)?.name ?? state.room.mapKey:
			(state.room.randomMap.theme??"Random theme")+" / Random map";
		_heading.Text = state.room.title; _details.Text = $"{state.players.Length}/{state.room.capacity} players   ·   Current map: {current}   ·   Same team = allies";
		for (int i = 0; i < 8; i++) {
			var p = state.players.FirstOrDefault(p => p.slot == i);
			// Seats at or beyond the room's capacity are labelled unavailable rather than open.
			_slots[i].Text = p == null ? $"SLOT {i + 1}   {(i < state.room.capacity ? "OPEN" : "UNAVAILABLE ON THIS MAP")}" : $"{i + 1}. {p.name} {(p.id == state.room.hostId ? "[HOST]" : "")} {(p.id == me ? "[YOU]" : "")}\nTEAM {p.team + 1}  {_characters.FirstOrDefault(c => c.id == p.characterId)?.name ?? "Hani"}  {(state.room.ready.Contains(p.id) ? "READY" : "NOT READY")}";
			// AI seats replace the text, are always labelled READY, and fall back to the name
			// Prototype.
			_aiButtons[i].Visible=p?.ai==true;if(p?.ai==true)_slots[i].Text=$"{i+1}. {p.name} [AI / {p.aiDifficulty}]\nTEAM {p.team+1}  {_characters.FirstOrDefault(c=>c.id==p.characterId)?.name ?? "Prototype"}  READY";
			_aiButtons[i].Disabled=!host;
			// _visual stays null until Characters is called, and then the portraits stay empty.
			_portraits[i].Texture = p == null ? null : _visual?.Portrait(p.characterId, p.team);
			_slots[i].Modulate = p == null ? new Color("647b92") : TeamColors[Math.Clamp(p.team, 0, 7)];
		}
		var mine = state.players.FirstOrDefault(p => p.id == me);
		// The character menu is selected by roster position found by id, since ids need not equal
		// positions.
		if (mine != null) { _team.Select(mine.team); var index = Array.FindIndex(_characters, c => c.id == mine.characterId); if (index >= 0) _character.Select(index); _special.Text = CharacterVisual.Description(_characters.FirstOrDefault(c => c.id == mine.characterId)); }
		_ready.Text = state.room.ready.Contains(me) ? "Cancel ready" : "Ready";
		// Counts as a transition when the host has a pending request or the menus differ from the
		// confirmed selection.
		bool transition=host&&(_requestedMap.Length>0||SelectedMap()!=SelectionKey(state.room));
		// Start needs the host, at least two players, every player ready, and at least two
		// distinct teams.
		_ready.Disabled = false; _start.Disabled = transition || me != state.room.hostId || state.players.Length < 2 || state.room.ready.Length != state.players.Length || state.players.Select(p => p.team).Distinct().Count() < 2;
		var pendingMap=_filteredMaps.ElementAtOrDefault(_maps.Selected-1);
		string hint=transition
			? (pendingMap!=null&&pendingMap.capacity<state.players.Length
				?"This map is too small for the current players and AI. Choose a larger map."
				:"Changing the map for everyone. Please wait before starting.")
			:host?"You are the host. Start when everyone is ready on at least two teams.":"Choose your team and press Ready. The host starts the match.";
		// The hint is re-sent only when it changes, so snapshots do not keep overwriting other
		// notices.
		if (hint != _hint) { _hint = hint; Notice(hint); }
	}
}
