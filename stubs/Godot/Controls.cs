// Engine stand-in (not Godot): canvas items and GUI controls; they keep their state and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class CanvasItem : Node
{
    public enum TextureFilterEnum : long { ParentNode, Nearest, Linear }
    bool _visible = true;
    internal bool RedrawQueued = true;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            RedrawQueued = true;
            if (!value && Viewport.Focus != null && Viewport.Focus.Ancestors().Contains(this)) Viewport.Focus = null;
        }
    }
    public Color Modulate { get; set; } = Colors.White;
    public Material? Material { get; set; }
    public int ZIndex { get; set; }
    public TextureFilterEnum TextureFilter { get; set; }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;
    /// <summary>Visible, inside the tree, and every canvas item and window above it visible.</summary>
    public bool IsVisibleInTree() => IsInsideTree() && Ancestors().All(n => n switch { CanvasItem c => c._visible, Window w => w.Visible, _ => true });
    /// <summary>_Draw runs in the next frame's draw step.</summary>
    public void QueueRedraw() => RedrawQueued = true;
    public virtual void _Draw() { }
    /// <summary>
    /// Always zero in this stub, since there is no mouse; Godot returns the pointer position in
    /// this item's canvas coordinates.
    /// </summary>
    public Vector2 GetGlobalMousePosition() => Vector2.Zero;

    internal virtual Vector2 LocalPosition => Vector2.Zero;
    internal virtual Vector2 LocalScale => Vector2.One;
    /// <summary>Origin and scale on the canvas, from the positions and scales of the canvas items above.</summary>
    internal (Vector2 Origin, Vector2 Scale) GlobalTransform()
    {
        // Only position and per-axis scale are composed here, with no rotation, skew or pivot,
        // while Godot composes full 2D transforms.
        var (origin, scale) = Parent is CanvasItem parent ? parent.GlobalTransform() : (Vector2.Zero, Vector2.One);
        return (origin + LocalPosition * scale, scale * LocalScale);
    }

    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
    public void DrawSetTransform(Vector2 position, float rotation = 0, Vector2? scale = null) { }
    public void DrawTexture(Texture2D texture, Vector2 position, Color? modulate = null) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
}

public class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public Vector2 GlobalScale => GlobalTransform().Scale;
    public Vector2 ToGlobal(Vector2 localPoint) { var (origin, scale) = GlobalTransform(); return origin + localPoint * scale; }
    internal override Vector2 LocalPosition => Position;
    internal override Vector2 LocalScale => Scale;
}

public class BackBufferCopy : Node2D
{
    public enum CopyModeEnum : long { Disabled, Rect, Viewport }
    public CopyModeEnum CopyMode { get; set; } = CopyModeEnum.Rect;
}

public class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
}

public class Control : CanvasItem
{
    public enum FocusModeEnum : long { None, Click, All }
    public enum MouseFilterEnum : long { Stop, Pass, Ignore }
    Vector2 _size, _minimumSize;

    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    /// <summary>Never smaller than CustomMinimumSize.</summary>
    public Vector2 Size { get => _size; set => _size = new(Math.Max(value.X, _minimumSize.X), Math.Max(value.Y, _minimumSize.Y)); }
    public Vector2 CustomMinimumSize { get => _minimumSize; set { _minimumSize = value; Size = _size; } }
    public Vector2 GlobalPosition => GlobalTransform().Origin;
    public FocusModeEnum FocusMode { get; set; }
    public MouseFilterEnum MouseFilter { get; set; }
    internal override Vector2 LocalPosition => Position;
    internal override Vector2 LocalScale => Scale;

    public Rect2 GetGlobalRect() { var (origin, scale) = GlobalTransform(); return new(origin, Size * scale); }
    public void GrabFocus()
    {
        if (FocusMode == FocusModeEnum.None) GD.PushWarning("This control can't grab focus. Use set_focus_mode() to allow a control to get focus.");
        else if (IsInsideTree()) Viewport.Focus = this;
    }
    /// <summary>
    /// Theme overrides are dropped in this stub; Godot stores them and uses them when the control
    /// draws.
    /// </summary>
    public void AddThemeColorOverride(StringName name, Color color) { }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { }
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) { }
}

public class Panel : Control { }
public class PanelContainer : Control { }
public class ColorRect : Control { public Color Color { get; set; } = Colors.White; }

public class TextureRect : Control
{
    public enum ExpandModeEnum : long { KeepSize, IgnoreSize }
    public enum StretchModeEnum : long { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }
    public Texture2D? Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}

public class Label : Control
{
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public bool ClipText { get; set; }
}

public class RichTextLabel : Control
{
    public string Text { get; set; } = "";
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public bool ScrollActive { get; set; } = true;
    /// <summary>An estimate: the default 16 px font, 0.6 em a character, 23 px lines, each paragraph wrapped to the width.</summary>
    public int GetContentHeight()
    {
        int perLine = Math.Max(1, (int)(Size.X / (16 * 0.6f)));
        return 23 * Text.Split('\n').Sum(p => Math.Max(1, (p.Length + perLine - 1) / perLine));
    }
}

public class LineEdit : Control
{
    public delegate void TextSubmittedEventHandler(string newText);
    /// <summary>
    /// LineEdit does not override Raise, so nothing in this stub ever invokes TextSubmitted; in
    /// Godot it fires when Enter is pressed in the field.
    /// </summary>
    public event TextSubmittedEventHandler? TextSubmitted;
    string _text = "";
    int _maxLength;

    public LineEdit() => FocusMode = FocusModeEnum.All;
    /// <summary>Cut to MaxLength when that is set.</summary>
    public string Text { get => _text; set => _text = _maxLength > 0 && value.Length > _maxLength ? value[.._maxLength] : value; }
    public int MaxLength { get => _maxLength; set { _maxLength = value; Text = _text; } }
    public bool Editable { get; set; } = true;
    public bool Secret { get; set; }
}

public class BaseButton : Control
{
    public delegate void ToggledEventHandler(bool toggledOn);
    public event Action? Pressed;
    public event ToggledEventHandler? Toggled;
    public class SignalName { public static readonly StringName Pressed = "pressed", Toggled = "toggled"; }
    internal bool ToggleMode;
    bool _pressed;

    public BaseButton() => FocusMode = FocusModeEnum.All;
    public bool Disabled { get; set; }
    /// <summary>Only toggle buttons keep a pressed state; a change raises Toggled.</summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set { if (!ToggleMode || _pressed == value) return; _pressed = value; EmitSignal(SignalName.Toggled, value); }
    }
    internal override void Raise(StringName signal, Variant[] args)
    {
        // Pressed is raised only when code emits the pressed signal, since there is no input here;
        // in Godot a click or key press on the button emits it.
        if (signal == SignalName.Pressed) Pressed?.Invoke();
        else if (signal == SignalName.Toggled) Toggled?.Invoke(args[0].AsBool());
    }
}

public class Button : BaseButton { public string Text { get; set; } = ""; }
public class CheckButton : Button { public CheckButton() => ToggleMode = true; }

public class PopupMenu : Window { public PopupMenu() => Visible = false; }
public class PopupPanel : Window { public PopupPanel() => Visible = false; }

public class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);
    public event ItemSelectedEventHandler? ItemSelected;
    public new class SignalName : BaseButton.SignalName { public static readonly StringName ItemSelected = "item_selected"; }
    readonly List<(string Text, int Id, bool Disabled)> _items = [];
    readonly PopupMenu _popup = new();

    /// <summary>Index of the selected item, -1 for none.</summary>
    public int Selected { get; private set; } = -1;
    public int ItemCount => _items.Count;
    /// <summary>An id of -1 means the item's index; the first item that can be selected gets selected.</summary>
    public void AddItem(string label, int id = -1)
    {
        bool none = !_items.Any(i => !i.Disabled);
        _items.Add((label, id == -1 ? _items.Count : id, false));
        if (none) Selected = _items.Count - 1;
    }
    public void Clear() { _items.Clear(); Selected = -1; }
    public void Select(int idx) { if (idx < _items.Count) Selected = Math.Max(idx, -1); }
    public string GetItemText(int idx) => _items[idx].Text;
    public int GetItemId(int idx) => _items[idx].Id;
    public int GetSelectedId() => Selected < 0 ? -1 : _items[Selected].Id;
    public bool IsItemDisabled(int idx) => _items[idx].Disabled;
    public void SetItemDisabled(int idx, bool disabled) => _items[idx] = _items[idx] with { Disabled = disabled };
    public PopupMenu GetPopup() => _popup;
    public void ShowPopup() => _popup.Visible = true;
    internal override void Raise(StringName signal, Variant[] args)
    {
        if (signal == SignalName.ItemSelected) ItemSelected?.Invoke(args[0].AsInt64());
        else base.Raise(signal, args);
    }
}

public class ItemList : Control
{
    public delegate void ItemSelectedEventHandler(long index);
    public delegate void ItemActivatedEventHandler(long index);
    /// <summary>
    /// ItemList does not override Raise, so ItemSelected and ItemActivated are never invoked here;
    /// in Godot, clicking or activating an item raises them.
    /// </summary>
    public event ItemSelectedEventHandler? ItemSelected;
    public event ItemActivatedEventHandler? ItemActivated;
    readonly List<string> _items = [];
    readonly SortedSet<int> _selected = [];

    public ItemList() => FocusMode = FocusModeEnum.All;
    public int ItemCount => _items.Count;
    public int FixedColumnWidth { get; set; }
    public int AddItem(string text, Texture2D? icon = null, bool selectable = true) { _items.Add(text); return _items.Count - 1; }
    public void Clear() { _items.Clear(); _selected.Clear(); }
    /// <summary>
    /// There is no index check here, so any index, even one past the last item, is added to the
    /// selection; Godot reports an error and selects nothing for an index out of range.
    /// </summary>
    public void Select(int idx, bool single = true) { if (single) _selected.Clear(); _selected.Add(idx); }
    public int[] GetSelectedItems() => _selected.ToArray();
}

public class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);
    public event ValueChangedEventHandler? ValueChanged;
    public static class SignalName { public static readonly StringName ValueChanged = "value_changed"; }
    double _min, _max = 100, _step = 1, _value;

    public double MinValue { get => _min; set { _min = value; Value = _value; } }
    public double MaxValue { get => _max; set { _max = value; Value = _value; } }
    public double Step { get => _step; set { _step = value; Value = _value; } }
    /// <summary>Snapped to Step from MinValue and clamped to the range; a change raises ValueChanged.</summary>
    public double Value
    {
        get => _value;
        set
        {
            if (_step > 0) value = Math.Round((value - _min) / _step) * _step + _min;
            value = Math.Clamp(value, _min, Math.Max(_min, _max));
            if (value == _value) return;
            _value = value;
            EmitSignal(SignalName.ValueChanged, value);
        }
    }
    internal override void Raise(StringName signal, Variant[] args) { if (signal == SignalName.ValueChanged) ValueChanged?.Invoke(args[0].AsDouble()); }
}

public class HSlider : Range { public HSlider() => FocusMode = FocusModeEnum.All; }
