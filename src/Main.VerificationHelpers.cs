/*
 * Part of the Main node: it holds the node's shared fields and the helpers that the scripted
 * verification modes use to drive and check a live session. Each mode has its own helpers to find
 * the local player in the latest snapshot, poll a condition with a deadline, assert and send
 * input. The input senders all advance the same _sequence counter, so calls from any mode keep
 * sequence numbers unique and rising. The scene-tree timer and ProcessFrame signal pace the waits,
 * and FramePostDraw pauses until a frame is fully drawn before a screenshot is saved. Descendants
 * and PressButton reach UI buttons by their label.
 */
using Colyseus;
using Fia;
using Godot;
using System;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading.Tasks;

public partial class Main : Node2D
{
    private readonly GameAudio _audio = new GameAudio();
    private readonly WorldDrawLayer _hud = new WorldDrawLayer();
    private readonly GameConnection _network = new GameConnection();
    private readonly LocalMovement _prediction = new LocalMovement();
    private readonly ItemVisual _items = new ItemVisual();
    private readonly CharacterVisual _characters = new CharacterVisual();
    private readonly SnowPresentation _snow = new SnowPresentation();
    private readonly Node2D _worldLayers = new Node2D();
    private readonly List<WorldDrawLayer> _drawLayers = new List<WorldDrawLayer>();
    private int _requestedCharacter = -1;
    private readonly Dictionary<string, int> _seenCharacters = new Dictionary<string, int>();
    private readonly LegacyMovementInput _moveKeys = new LegacyMovementInput();
    private int _lastItemTick = -1;
    private int _trainingRound = -1;
    private int _expectedPlayers = 2;
    private int _requestedTeam = -1;
    private string _joinRoom = "";
    private string _mapKey = "";
    private Snapshot _state = new Snapshot();
    private ArenaMap _map = new ArenaMap();
    private string _playerId = "";
    private string _roomId = "";
    private string _status = "Create a room or join a waiting room.";
    private readonly Dictionary<string, Vector2> _positions = new Dictionary<string, Vector2>();
    private readonly WeaponVisual _weapons = new WeaponVisual();
    private readonly AimController _controls = new AimController();
    private readonly HashSet<int> _seenActions = new HashSet<int>();
    private readonly HashSet<int> _seenDestroyedWalls = new HashSet<int>();
    private readonly Dictionary<string, (int action, double age)> _animations = new Dictionary<string, (int action, double age)>();
    private readonly Dictionary<string, bool> _moving = new Dictionary<string, bool>();
    /// <summary>
    /// Starts as a unit vector, so there is an aim direction before any aim input arrives.
    /// </summary>
    private Vector2 _aim = Vector2.Right;
    private string _capture = "";
    private int _captureAction = -1;

    private static readonly Color Ink = new Color("dceaf9");
    private static readonly Color Muted = new Color("8199b8");
    private static readonly Color Blue = new Color("42c5f5");
    private static readonly Color Coral = new Color("ff8b79");

    private PlayerView BoundSelf()
    {
        // Single throws when no player, or more than one, has _playerId, so a check fails at once
        // if the local player is missing from _state or listed twice.
        return _state.players.Single(p => p.id == _playerId);
    }

    /// <summary>
    /// The deadline is 15000 ms after the current engine tick count; for example, a call at 2000 ms
    /// fails after 17000 ms. The condition is tested before each 0.02 s timer wait, so it returns
    /// at once if already true. On timeout it throws with the label after a "Bound: " prefix.
    /// </summary>
    private async Task BoundUntil(Func<bool> check, string label) { double end = Time.GetTicksMsec() + 15000.0; while (!check()) { if (Time.GetTicksMsec() > end) throw new Exception("Bound: " + label); await Wait(.02); } }

    internal static void BoundRequire(bool ok, string label) { if (!ok) throw new Exception("Bound: " + label); }

    /// <summary>
    /// Sends the current _sequence and then increments it, so each call uses the next number. Only
    /// x and fire vary; the other three arguments are always 0, 1 and 0.
    /// </summary>
    private Task BoundInput(bool fire = false, float x = 0) { return _network.Input(_sequence++, x, 0, 1, 0, fire); }

    /// <summary>
    /// Throws InvalidOperationException with the bare message, unlike the prefixed Exception thrown
    /// by the mode-specific checks.
    /// </summary>
    internal static void LocalRequire(bool value, string what) { if (!value) throw new InvalidOperationException(what); }

    private PlayerView RewardsSelf()
    {
        return _state.players.Single(p => p.id == _playerId);
    }

    /// <summary>
    /// This poll has the longest deadline here, 30000 ms, and the finest interval, 0.005 s.
    /// </summary>
    private async Task RewardsUntil(Func<bool> check, string label) { double end = Time.GetTicksMsec() + 30000; while (!check()) { if (Time.GetTicksMsec() > end) throw new Exception("Rewards: " + label); await Wait(.005); } }

    private Task RewardsInput(bool fire = false, float x = 0)
    {
        return _network.Input(_sequence++, x, 0, 1, 0, fire);
    }

    private PlayerView SpecialSelf()
    {
        return _state.players.Single(p => p.id == _playerId);
    }

    /// <summary>
    /// Same polling as BoundUntil, but with a 25000 ms deadline and a "Special: " prefix.
    /// </summary>
    private async Task SpecialUntil(Func<bool> check, string label) { double end = Time.GetTicksMsec() + 25000; while (!check()) { if (Time.GetTicksMsec() > end) throw new Exception("Special: " + label); await Wait(.02); } }

    internal static void SpecialRequire(bool ok, string label) { if (!ok) throw new Exception("Special: " + label); }

    private Task SpecialInput(bool fire = false, float x = 0) { return _network.Input(_sequence++, x, 0, 1, 0, fire); }

    private PlayerView StealthSelf()
    {
        return _state.players.Single(p => p.id == _playerId);
    }

    /// <summary>
    /// 25000 ms deadline polled every 0.01 s, with a "Stealth: " prefix on the failure message.
    /// </summary>
    private async Task StealthUntil(Func<bool> check, string label) { double end = Time.GetTicksMsec() + 25000; while (!check()) { if (Time.GetTicksMsec() > end) throw new Exception("Stealth: " + label); await Wait(.01); } }

    private Task StealthInput(bool fire = false, float x = 0) { return _network.Input(_sequence++, x, 0, 1, 0, fire); }

    /// <summary>
    /// Throws a plain Exception whose message is the text exactly as given, with no prefix.
    /// </summary>
    internal static void SelectionRequire(bool value, string what) { if (!value) throw new Exception(what); }

    /// <summary>
    /// One scene-timer delay, shared by the verification modes.
    /// </summary>
    private async Task Wait(double seconds) { await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout); }

    /// <summary>
    /// Checks the condition once a frame, failing after 15 seconds like the other waits.
    /// </summary>
    private async Task Wait(Func<bool> condition) { ulong end = Time.GetTicksMsec() + 15000; while (!condition()) { if (Time.GetTicksMsec() > end) throw new TimeoutException("Wait timeout"); await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); } }

    /// <summary>
    /// A count of zero or less returns without waiting.
    /// </summary>
    private async Task WaitFrames(int frames) { for (int i = 0; i < frames; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); }

    /// <summary>
    /// Saves the next drawn frame as res://../artifacts/NAME.png.
    /// </summary>
    private async Task Shot(string name)
    {
        // Waits for FramePostDraw so the viewport texture holds a finished frame rather than one
        // still being drawn.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        string folder = ProjectSettings.GlobalizePath("res://../artifacts");
        // Creates the folder and any missing parents, so the first screenshot can be saved to a
        // new location.
        DirAccess.MakeDirRecursiveAbsolute(folder);
        using Image image = GetViewport().GetTexture().GetImage();
        // A failed save throws InvalidOperationException with "screenshot " and the name.
        LocalRequire(image.SavePng($"{folder}/{name}.png") == Error.Ok, "screenshot " + name);
    }

    /// <summary>
    /// Waits until the gauge drawn under the local player shows this much snow, the ammunition HUD.
    /// </summary>
    private Task WaitForGaugeSnow(int snow) => WaitForTraining(() => _characterGauge.Drawn.TryGetValue(_playerId, out var drawn) && drawn.snow == snow);

    /// <summary>
    /// Instructor courses render a hit on the instructor; the dodge course renders hazards past
    /// their first frames.
    /// </summary>
    private async Task RenderDrawings(string course)
    {
        // Any course name other than exactly "dodge" returns once the instructor hit is seen, and
        // no screenshot is taken here.
        if (course != "dodge") { await WaitForInstructorHit(course); return; }
        // Waits until at least one hazard has advanced past frame 1, so the screenshot shows
        // moving hazards and not ones just spawned.
        await WaitForTraining(() => _state.training.hazards.Any(h => h.frame > 1));
        await Shot(course + "-hazards");
    }

    /// <summary>
    /// Walks depth first, yielding each child before that child's own descendants; the root itself
    /// is not yielded.
    /// </summary>
    internal static IEnumerable<Node> Descendants(Node root) { foreach (Node n in root.GetChildren()) { yield return n; foreach (Node c in Descendants(n)) yield return c; } }

    /// <summary>
    /// Single throws unless exactly one Button in the tree has this exact text. Emitting Pressed
    /// runs the connected handlers directly, without any pointer input.
    /// </summary>
    internal static void PressButton(Node root, string text) { Descendants(root).OfType<Button>().Single(b => b.Text == text).EmitSignal(BaseButton.SignalName.Pressed); }

    private bool IsLocalPlayer(Fia.PlayerView p)
    {
        // Compares the player's id with the id stored in _playerId, the same test the Self lookups
        // use.
        return p.id == _playerId;
    }
}
