// Engine stand-in (not Godot): nodes, the scene tree, viewports and the main loop that runs them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Godot.Collections;

namespace Godot;

public partial class Node : GodotObject
{
    public const int NotificationWMCloseRequest = 1006;
    public enum InternalMode : long { Disabled, Front, Back }

    Node? _parent;
    readonly List<Node> _children = [];
    StringName _name = "";
    bool _inside, _readyNotified, _readyCalled;
    internal bool Processing = true, PhysicsProcessing = true;

    public StringName Name { get => _name; set { _name = value; _parent?.MakeNameUnique(this); } }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _ExitTree() { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledKeyInput(InputEvent @event) { }

    public bool IsInsideTree() => _inside;
    public SceneTree GetTree() => _inside ? SceneTree.Instance! : null!;
    public Viewport GetViewport() => _inside ? Ancestors().OfType<Viewport>().First() : null!;
    public void SetProcess(bool enable) => Processing = enable;
    public void SetPhysicsProcess(bool enable) => PhysicsProcessing = enable;
    /// <summary>
    /// includeInternal is ignored, and an index out of range throws, whereas Godot reports an error
    /// and returns null.
    /// </summary>
    public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? _children.Count + idx : idx];
    public Array<Node> GetChildren(bool includeInternal = false) => new(_children);

    public T GetNode<T>(NodePath path) where T : class
    {
        Node? node = this;
        // Empty parts are dropped, so a leading '/' does not start from the root as in Godot:
        // absolute paths are resolved from this node.
        foreach (string part in path.ToString().Split('/', StringSplitOptions.RemoveEmptyEntries))
            node = part == ".." ? node?._parent : part == "." ? node : node?._children.FirstOrDefault(c => c.Name == part);
        if (node == null) GD.PushError($"Node not found: \"{path}\" (relative to \"{Name}\").");
        return (T)(object)node!;
    }

    /// <summary>Adds as last child; inside the tree the child enters at once, and gets _Ready at once when this node is ready.</summary>
    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node._parent != null) { GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'."); return; }
        node._parent = this;
        _children.Add(node);
        MakeNameUnique(node);
        if (!_inside) return;
        node.Enter();
        if (_readyNotified) node.PropagateReady();
    }

    public void RemoveChild(Node node)
    {
        if (node._parent != this) { GD.PushError($"Cannot remove child '{node.Name}' as it is not a child of '{Name}'."); return; }
        if (node._inside) node.Exit();
        _children.Remove(node);
        node._parent = null;
    }

    public void QueueFree() => SceneTree.FreeQueue.Add(this);

    public override void Free()
    {
        if (Freed) return;
        _parent?.RemoveChild(this);
        foreach (var node in Subtree()) node.Freed = true;
    }

    void MakeNameUnique(Node child)
    {
        if (child._name == "") child._name = $"@{child.GetType().Name}@{child.GetInstanceId()}";
        else if (_children.Any(c => c != child && c._name == child._name)) child._name = $"@{child._name}@{child.GetInstanceId()}";
    }

    internal void Enter()
    {
        _inside = true;
        foreach (var child in _children.ToArray()) if (!child._inside && child._parent == this) child.Enter();
    }

    void PropagateReady()
    {
        _readyNotified = true;
        foreach (var child in _children.ToArray()) if (child._inside && child._parent == this) child.PropagateReady();
        if (_inside && !_readyCalled) { _readyCalled = true; Safe(_Ready); }
    }

    void Exit()
    {
        foreach (var child in Enumerable.Reverse(_children.ToArray())) if (child._inside) child.Exit();
        Safe(_ExitTree);
        _inside = _readyNotified = false;
        if (Viewport.Focus == this) Viewport.Focus = null;
    }

    internal void EnterAsRoot() { _inside = _readyNotified = _readyCalled = true; }
    internal IEnumerable<Node> Ancestors() { for (var node = this; node != null; node = node._parent) yield return node; }
    internal Node? Parent => _parent;

    /// <summary>This node and its descendants in tree order.</summary>
    internal List<Node> Subtree()
    {
        var list = new List<Node> { this };
        for (int i = 0; i < list.Count; i++) list.InsertRange(i + 1, list[i]._children);
        return list;
    }
}

public class InputEvent : GodotObject { }
public class InputEventKey : InputEvent
{
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public KeyLocation Location { get; set; }
}
public class InputEventMouse : InputEvent { public Vector2 Position { get; set; } }
public class InputEventMouseButton : InputEventMouse
{
    public bool Pressed { get; set; }
    public MouseButton ButtonIndex { get; set; }
}

public class Viewport : Node
{
    /// <summary>
    /// One focus is shared by every viewport, where Godot keeps a focus owner per viewport.
    /// </summary>
    internal static Control? Focus;
    static bool _handled;
    /// <summary>
    /// Plain viewports get a fixed size, not one that tracks a real window as in Godot.
    /// </summary>
    internal virtual Vector2I ViewSize => new(1120, 800);

    public ViewportTexture GetTexture() => new(ViewSize.X, ViewSize.Y);
    public Control GuiGetFocusOwner() => Focus!;
    public void GuiReleaseFocus() => Focus = null;
    public void SetInputAsHandled() => _handled = true;

    /// <summary>Delivers the event at once to _Input, then the unhandled calls, last node first, until one handles it.</summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        _handled = false;
        var nodes = Subtree();
        nodes.Reverse();
        void Pass(Action<Node> call) { foreach (var node in nodes) if (!_handled && node.IsInsideTree()) Safe(() => call(node)); }
        Pass(n => n._Input(@event));
        // Only _Input and, for key events, _UnhandledKeyInput run; Godot also has GUI, shortcut
        // and _UnhandledInput stages.
        if (@event is InputEventKey) Pass(n => n._UnhandledKeyInput(@event));
    }
}

public class Window : Viewport
{
    bool _visible = true;
    public Vector2I Size { get; set; }
    internal override Vector2I ViewSize => Size;
    public bool Visible
    {
        get => _visible;
        set { _visible = value; if (!value && Focus != null && Focus.Ancestors().Contains(this)) Focus = null; }
    }
    public void Hide() => Visible = false;
    public void PopupCentered(Vector2I? minsize = null)
    {
        // The window has no position here, so it is not centered; only its size grows to minsize.
        if (minsize is { } min) Size = new(Math.Max(Size.X, min.X), Math.Max(Size.Y, min.Y));
        Visible = true;
    }
}

public class SceneTreeTimer : GodotObject
{
    internal double Due;
    public static class SignalName { public static readonly StringName Timeout = "timeout"; }
}

public partial class SceneTree : GodotObject
{
    internal static SceneTree? Instance;
    internal static readonly List<Node> FreeQueue = [];
    internal readonly Window Root = new() { Name = "root", Size = new(1120, 800) };
    readonly List<SceneTreeTimer> _timers = [];
    readonly Func<string, Node?> _load;
    Node? _scene, _nextScene;
    int? _exitCode;

    public static class SignalName { public static readonly StringName ProcessFrame = "process_frame"; }
    public bool AutoAcceptQuit { get; set; } = true;

    SceneTree(Func<string, Node?> load) => _load = load;

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        // The three flags are ignored: the timer always runs on the real clock and fires in the
        // first frame whose start time has reached Due.
        var timer = new SceneTreeTimer { Due = Time.Clock.Elapsed.TotalSeconds + timeSec };
        _timers.Add(timer);
        return timer;
    }

    /// <summary>Ends the program with this code at the end of the current frame.</summary>
    public void Quit(int exitCode = 0) => _exitCode = exitCode;

    /// <summary>Makes the scene class named by the file now; it replaces the current scene at the end of the frame.</summary>
    public Error ChangeSceneToFile(string path)
    {
        var scene = _load(path);
        if (scene == null) { GD.PushError("Failed loading resource: " + path); return Error.CantOpen; }
        _nextScene = scene;
        return Error.Ok;
    }

    /// <summary>
    /// The main loop: starts the scene at scenePath under the root window and runs 60 frames a second
    /// until Quit, the frame limit (quitAfter, if not negative) or, with AutoAcceptQuit, a close request
    /// (SIGINT/SIGTERM). Returns the exit code.
    /// </summary>
    internal static int Run(string scenePath, Func<string, Node?> load, int quitAfter = -1)
    {
        var clock = Time.Clock;
        var context = new MainLoopContext();
        SynchronizationContext.SetSynchronizationContext(context);
        var tree = Instance = new SceneTree(load);
        int closeRequests = 0;
        void Close(PosixSignalContext signal) { signal.Cancel = true; Interlocked.Increment(ref closeRequests); }
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, Close);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Close);
        tree.Root.EnterAsRoot();
        if (tree.ChangeSceneToFile(scenePath) != Error.Ok) return 1;
        tree.SwapScene();
        double last = clock.Elapsed.TotalSeconds, next = last;
        for (int frame = 1; ; frame++)
        {
            double now = clock.Elapsed.TotalSeconds, delta = now - last;
            last = now;
            if (Interlocked.Exchange(ref closeRequests, 0) > 0)
            {
                foreach (var node in tree.Root.Subtree()) Safe(() => node._Notification(Node.NotificationWMCloseRequest));
                if (tree.AutoAcceptQuit) tree.Quit(0);
            }
            // Godot's order: physics, then process_frame just before _Process, then timers, draw,
            // and the queued async continuations last.
            foreach (var node in tree.Root.Subtree()) if (node.IsInsideTree() && node.PhysicsProcessing) Safe(() => node._PhysicsProcess(1 / 60.0));
            tree.EmitSignal(SignalName.ProcessFrame);
            foreach (var node in tree.Root.Subtree()) if (node.IsInsideTree() && node.Processing) Safe(() => node._Process(delta));
            foreach (var timer in tree._timers.ToArray())
                if (timer.Due <= now) { tree._timers.Remove(timer); timer.EmitSignal(SceneTreeTimer.SignalName.Timeout); }
            var freed = FreeQueue.ToArray();
            FreeQueue.Clear();
            foreach (var node in freed) node.Free();
            if (tree._nextScene != null) tree.SwapScene();
            foreach (var item in tree.Root.Subtree().OfType<CanvasItem>())
                if (item.RedrawQueued && item.IsVisibleInTree()) { item.RedrawQueued = false; Safe(item._Draw); }
            RenderingServer.Singleton.EmitSignal(RenderingServer.SignalName.FramePostDraw);
            context.Drain();
            if (tree._exitCode != null || (quitAfter >= 0 && frame >= quitAfter))
            {
                foreach (var node in Enumerable.Reverse(tree.Root.GetChildren().ToArray())) node.Free();
                return tree._exitCode ?? 0;
            }
            next = Math.Max(next + 1 / 60.0, clock.Elapsed.TotalSeconds - 0.1);
            double wait = next - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
    }

    void SwapScene()
    {
        _scene?.Free();
        _scene = _nextScene;
        _nextScene = null;
        Root.AddChild(_scene!);
    }

    /// <summary>Async continuations come back to the main loop, which runs them at the end of each frame.</summary>
    sealed class MainLoopContext : SynchronizationContext
    {
        readonly List<(SendOrPostCallback Callback, object? State)> _queue = [];
        public override void Post(SendOrPostCallback d, object? state) { lock (_queue) _queue.Add((d, state)); }
        public override SynchronizationContext CreateCopy() => this;
        public void Drain()
        {
            (SendOrPostCallback Callback, object? State)[] due;
            lock (_queue) { due = _queue.ToArray(); _queue.Clear(); }
            foreach (var (callback, state) in due) Safe(() => callback(state));
        }
    }
}
