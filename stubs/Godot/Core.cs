// Engine stand-in (not Godot): objects, signals, variants and the engine's global services.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Host")]

namespace Godot
{
    public enum Error { Ok = 0, Failed = 1, Unavailable = 2, FileNotFound = 7, FileCantOpen = 12, FileCantWrite = 13, FileCorrupt = 16, CantOpen = 19, CantCreate = 20, InvalidData = 30 }
    public enum Key : long { None = 0, Space = 32, Key1 = 49, Key2 = 50, Key3 = 51, A = 65, D = 68, E = 69, F = 70, Q = 81, R = 82, S = 83, W = 87, X = 88, Z = 90,
        Escape = 4194305, Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322, Shift = 4194325, Ctrl = 4194326, Alt = 4194328 }
    public enum KeyLocation : long { Unspecified, Left, Right }
    public enum MouseButton : long { None, Left, Right, Middle }
    public enum HorizontalAlignment : long { Left, Center, Right, Fill }
    public enum VerticalAlignment : long { Top, Center, Bottom, Fill }

    public class TextServer
    {
        public enum AutowrapMode : long { Off, Arbitrary, Word, WordSmart }
        [Flags] public enum JustificationFlag : long { None = 0, Kashida = 1, WordBound = 2 }
        public enum Direction : long { Auto, Ltr, Rtl, Inherited }
        public enum Orientation : long { Horizontal, Vertical }
    }

    public sealed class StringName : IEquatable<StringName>
    {
        readonly string _s;
        public StringName(string s) => _s = s ?? "";
        public static implicit operator StringName(string s) => new(s);
        public static implicit operator string(StringName n) => n?._s ?? "";
        public static bool operator ==(StringName? a, StringName? b) => a?._s == b?._s;
        public static bool operator !=(StringName? a, StringName? b) => !(a == b);
        public bool Equals(StringName? o) => o?._s == _s;
        public override bool Equals(object? o) => o is StringName n && Equals(n);
        public override int GetHashCode() => _s.GetHashCode();
        public override string ToString() => _s;
    }

    public sealed class NodePath
    {
        readonly string _s;
        public NodePath(string s) => _s = s ?? "";
        public static implicit operator NodePath(string s) => new(s);
        public override string ToString() => _s;
    }

    /// <summary>A tagged value; holds bool, long, double, string or an object.</summary>
    public readonly struct Variant
    {
        public enum Type : long { Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Object = 24 }
        readonly object? _v;
        public Type VariantType { get; }
        Variant(Type t, object? v) { VariantType = t; _v = v; }
        public bool AsBool() => _v switch { bool b => b, long l => l != 0, double d => d != 0, string s => s.Length > 0, null => false, _ => true };
        public long AsInt64() => _v switch { bool b => b ? 1 : 0, long l => l, double d => (long)d, string s => long.TryParse(s, out var l) ? l : 0, _ => 0 };
        public int AsInt32() => (int)AsInt64();
        public double AsDouble() => _v switch { bool b => b ? 1 : 0, long l => l, double d => d, string s => double.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0, _ => 0 };
        public float AsSingle() => (float)AsDouble();
        public string AsString() => _v switch { null => "<null>", bool b => b ? "true" : "false", double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture), _ => _v.ToString()! };
        public T As<T>() => _v is T t ? t : (T)Convert.ChangeType(_v, typeof(T), System.Globalization.CultureInfo.InvariantCulture)!;
        public static implicit operator Variant(bool v) => new(Type.Bool, v);
        public static implicit operator Variant(int v) => new(Type.Int, (long)v);
        public static implicit operator Variant(long v) => new(Type.Int, v);
        public static implicit operator Variant(float v) => new(Type.Float, (double)v);
        public static implicit operator Variant(double v) => new(Type.Float, v);
        public static implicit operator Variant(string v) => new(Type.String, v);
        public static implicit operator Variant(GodotObject? v) => v == null ? default : new(Type.Object, v);
        public static explicit operator bool(Variant v) => v.AsBool();
        public static explicit operator int(Variant v) => v.AsInt32();
        public override string ToString() => AsString();
    }

    /// <summary>What awaiting a signal gives: completes with the arguments of the next emission.</summary>
    public interface IAwaiter<out TResult> : INotifyCompletion
    {
        bool IsCompleted { get; }
        TResult GetResult();
    }

    public sealed class SignalAwaiter : IAwaiter<Variant[]>
    {
        Action? _continuation;
        Variant[] _result = [];
        public bool IsCompleted { get; private set; }
        public IAwaiter<Variant[]> GetAwaiter() => this;
        public Variant[] GetResult() => _result;
        public void OnCompleted(Action continuation) => _continuation = continuation;
        internal void Complete(Variant[] args) { _result = args; IsCompleted = true; _continuation?.Invoke(); }
    }

    public class GodotObject : IDisposable
    {
        static ulong _lastId;
        readonly ulong _id = System.Threading.Interlocked.Increment(ref _lastId);
        readonly List<(StringName Signal, SignalAwaiter Awaiter)> _waiters = [];
        internal bool Freed;

        public ulong GetInstanceId() => _id;
        public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance.Freed;
        /// <summary>
        /// Free only sets a flag in this stub, so the object keeps working; in Godot the native
        /// object is destroyed and any later use of it fails.
        /// </summary>
        public virtual void Free() => Freed = true;
        /// <summary>
        /// Dispose does nothing in this stub; in Godot it releases the native object held by the C#
        /// wrapper.
        /// </summary>
        public void Dispose() { }
        public virtual void _Notification(int what) { }

        public SignalAwaiter ToSignal(GodotObject source, StringName signal)
        {
            var awaiter = new SignalAwaiter();
            source._waiters.Add((signal, awaiter));
            return awaiter;
        }

        /// <summary>Raises the signal's C# event, then completes the awaiters of ToSignal; handler exceptions are printed, as the engine does.</summary>
        public Error EmitSignal(StringName signal, params Variant[] args)
        {
            Safe(() => Raise(signal, args));
            var due = _waiters.Where(w => w.Signal == signal).ToList();
            _waiters.RemoveAll(w => w.Signal == signal);
            foreach (var w in due) Safe(() => w.Awaiter.Complete(args));
            // Always Ok here, even for a signal that nothing declares; Godot reports an error and
            // returns Unavailable for a signal the object does not have.
            return Error.Ok;
        }

        /// <summary>Invokes the C# event of a signal; classes with signals override this.</summary>
        internal virtual void Raise(StringName signal, Variant[] args) { }

        internal static void Safe(Action action)
        {
            try { action(); }
            catch (Exception e) { GD.PushError(e.ToString()); }
        }
    }

    public static class GD
    {
        public static void Print(string what) { Console.Out.WriteLine(what); Console.Out.Flush(); }
        public static void PushError(string message) { Console.Error.WriteLine("ERROR: " + message); Console.Error.Flush(); }
        public static void PushWarning(string message) { Console.Error.WriteLine("WARNING: " + message); Console.Error.Flush(); }
    }

    public static class OS
    {
        internal static string[] UserArgs = [];
        public static string[] GetCmdlineUserArgs() => UserArgs;
        public static string GetEnvironment(string variable) => Environment.GetEnvironmentVariable(variable) ?? "";
    }

    public static class Time
    {
        internal static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Counts milliseconds since this stub's stopwatch started, which happens at the class's
        /// static initialization rather than at engine start as in Godot.
        /// </summary>
        public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
    }

    /// <summary>No input devices: nothing is ever pressed.</summary>
    public static class Input
    {
        public static bool IsPhysicalKeyPressed(Key keycode) => false;
        public static bool IsMouseButtonPressed(MouseButton button) => false;
    }

    /// <summary>No window: never focused, the title goes nowhere.</summary>
    public static class DisplayServer
    {
        public static bool WindowIsFocused(int windowId = 0) => false;
        public static void WindowSetTitle(string title, int windowId = 0) { }
    }

    public sealed class RenderingServerInstance : GodotObject { }

    public static class RenderingServer
    {
        public static RenderingServerInstance Singleton { get; } = new();
        public static class SignalName { public static readonly StringName FramePostDraw = "frame_post_draw"; }
    }
}

namespace Godot.Collections
{
    public sealed class Array
    {
        readonly List<Variant> _items;
        public Array(IEnumerable<Variant> items) => _items = items.ToList();
        public Variant this[int index] => _items[index];
    }

    public sealed class Array<T> : IEnumerable<T>
    {
        readonly List<T> _items;
        public Array(IEnumerable<T> items) => _items = items.ToList();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
