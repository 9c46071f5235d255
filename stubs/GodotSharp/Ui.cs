// A stand-in for the Godot engine's C# API (2D drawing and UI controls); it renders nothing. Texts, values, signals and _Draw calls are real.
namespace Godot;

public enum HorizontalAlignment { Left = 0, Center = 1, Right = 2, Fill = 3 }

public class CanvasItem : Node
{
    private bool _visible = true;
    private bool _redraw;

    public Material Material { get; set; } = null!;

    public bool Visible
    {
        get => _visible;
        set { if (value && !_visible) _redraw = true; _visible = value; }
    }

    public virtual void _Draw() { }

    public void QueueRedraw() => _redraw = true;

    internal override void OnEnterTree() => _redraw = true;

    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? default;

    /// <summary>
    /// Every Draw method here does nothing, even when called outside _Draw, where Godot reports an
    /// error.
    /// </summary>
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null!, Texture2D texture = null!) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
    public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, int size = 1, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) { }

    /// <summary>Whether this item and every canvas item and layer above it are visible.</summary>
    internal bool IsVisibleInTree()
    {
        for (Node? n = this; n != null; n = n.GetParent())
            if (n is CanvasItem { Visible: false } or CanvasLayer { Visible: false }) return false;
        return IsInsideTree();
    }

    /// <summary>Calls _Draw on the visible items whose redraw was queued, as Godot does once per frame.</summary>
    internal static void DrawQueued(Node node)
    {
        if (node is CanvasLayer { Visible: false }) return;
        if (node is CanvasItem ci)
        {
            if (!ci._visible) return;
            if (ci._redraw)
            {
                ci._redraw = false;
                GD.Guard(ci._Draw);
            }
        }
        if (node.Children.Count == 0) return;
        foreach (var c in node.Children.ToArray()) DrawQueued(c);
    }
}

public class Control : CanvasItem
{
    public enum GrowDirection { Begin = 0, End = 1, Both = 2 }
    public enum LayoutPreset { TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5, CenterRight = 6, CenterBottom = 7, Center = 8, FullRect = 15 }
    public enum MouseFilterEnum { Stop = 0, Pass = 1, Ignore = 2 }
    [Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    public const long NotificationResized = 40;

    private Vector2 _size;

    public event Action? MouseEntered;

    public Vector2 Size
    {
        get => _size;
        set
        {
            if (_size == value) return;
            _size = value;
            _Notification((int)NotificationResized);
        }
    }

    public Vector2 Position { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public bool ClipContents { get; set; }
    public GrowDirection GrowHorizontal { get; set; }
    public MouseFilterEnum MouseFilter { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; }
    public Theme Theme { get; set; } = null!;

    internal void RaiseMouseEntered() => MouseEntered?.Invoke();

    /// <summary>There is no layout pass; a full-rect control takes the window's size so code that reads Size sees a screen.</summary>
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        // Other presets, and keepOffsets, change nothing here, whereas Godot sets anchors and
        // offsets for each preset.
        if (preset == LayoutPreset.FullRect)
        {
            var s = DisplayServer.WindowGetSize();
            Size = new Vector2(s.X, s.Y);
        }
    }

    /// <summary>
    /// Theme overrides are dropped, so nothing reads them back, unlike Godot, which stores them on
    /// the control.
    /// </summary>
    public void AddThemeColorOverride(StringName name, Color color) { }
    public void AddThemeConstantOverride(StringName name, int constant) { }
    public void AddThemeFontOverride(StringName name, Font font) { }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { }
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) { }
}

public class Container : Control { }
public class CenterContainer : Container { }
public class PanelContainer : Container { }
public class BoxContainer : Container { }
public class HBoxContainer : BoxContainer { }
public class VBoxContainer : BoxContainer { }
public class Separator : Control { }
public class HSeparator : Separator { }

public class ColorRect : Control
{
    public Color Color { get; set; } = new(1, 1, 1);
}

public class Label : Control
{
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
}

public class LineEdit : Control
{
    public string Text { get; set; } = "";
}

public class BaseButton : Control
{
    public delegate void ToggledEventHandler(bool toggledOn);

    private bool _buttonPressed;

    public event Action? Pressed;
    public event ToggledEventHandler? Toggled;

    /// <summary>As in Godot, changing the pressed state of a toggle button emits Toggled.</summary>
    public bool ButtonPressed
    {
        get => _buttonPressed;
        set
        {
            if (_buttonPressed == value) return;
            _buttonPressed = value;
            if (ToggleMode) Toggled?.Invoke(value);
        }
    }

    /// <summary>
    /// Fixed per class here, so only CheckButton toggles; in Godot ToggleMode is a public property
    /// that any button can set.
    /// </summary>
    internal virtual bool ToggleMode => false;

    /// <summary>A click: a toggle button flips first, then Pressed is emitted.</summary>
    internal void Click()
    {
        if (ToggleMode) ButtonPressed = !ButtonPressed;
        Pressed?.Invoke();
    }
}

public class Button : BaseButton
{
    public virtual string Text { get; set; } = "";
}

public class CheckButton : Button
{
    internal override bool ToggleMode => true;
}

public class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);

    private readonly List<string> _items = new();
    private int _selected = -1;

    public event ItemSelectedEventHandler? ItemSelected;

    public int Selected
    {
        get => _selected;
        set => _selected = value >= 0 && value < _items.Count ? value : -1;
    }

    public override string Text
    {
        get => _selected >= 0 ? _items[_selected] : "";
        set { }
    }

    internal int ItemCount => _items.Count;

    public void AddItem(string label, int id = -1)
    {
        _items.Add(label);
        if (_selected < 0) _selected = 0;
    }

    /// <summary>A person's pick: selects and emits ItemSelected, which a plain Selected write does not.</summary>
    internal void Pick(int index)
    {
        Selected = index;
        ItemSelected?.Invoke(index);
    }
}

public class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);

    private double _value;

    public event ValueChangedEventHandler? ValueChanged;

    /// <summary>
    /// Changing MinValue, MaxValue or Step does not re-snap or re-clamp Value here, whereas Godot
    /// re-applies the bounds to the current value.
    /// </summary>
    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;
    public double Step { get; set; } = 1;

    /// <summary>As in Godot, the value is snapped to Step, kept within range, and a change emits ValueChanged.</summary>
    public double Value
    {
        get => _value;
        set
        {
            if (Step > 0) value = Math.Round((value - MinValue) / Step) * Step + MinValue;
            value = Math.Clamp(value, MinValue, Math.Max(MinValue, MaxValue));
            if (_value == value) return;
            _value = value;
            ValueChanged?.Invoke(value);
        }
    }
}

public class Slider : Range
{
    public delegate void DragEndedEventHandler(bool valueChanged);

    public event DragEndedEventHandler? DragEnded;

    internal void EndDrag(bool valueChanged) => DragEnded?.Invoke(valueChanged);
}

public class HSlider : Slider { }

public class Font : Resource { }

public class SystemFont : Font
{
    public string[] FontNames { get; set; } = System.Array.Empty<string>();
    public int FontWeight { get; set; } = 400;
}

public class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;
}

public class StyleBoxFlat : StyleBox
{
    /// <summary>
    /// Starts as transparent black, unlike Godot, whose flat style box defaults to an opaque grey
    /// background.
    /// </summary>
    public Color BgColor { get; set; }
    public Color BorderColor { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public Color ShadowColor { get; set; }
    public int ShadowSize { get; set; }

    /// <summary>
    /// Does nothing here; Godot sets the border width on all four sides.
    /// </summary>
    public void SetBorderWidthAll(int width) { }
}

public class Theme : Resource
{
    public Font DefaultFont { get; set; } = null!;
    public int DefaultFontSize { get; set; } = -1;

    /// <summary>
    /// Both setters drop their arguments, unlike Godot, whose theme keeps them and returns them on
    /// request.
    /// </summary>
    public void SetColor(StringName name, StringName themeType, Color color) { }
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) { }
}

public class TextServer : RefCounted
{
    public enum AutowrapMode { Off = 0, Arbitrary = 1, Word = 2, WordSmart = 3 }
    [Flags] public enum JustificationFlag : long { None = 0, Kashida = 1, WordBound = 2 }
    public enum Direction { Auto = 0, Ltr = 1, Rtl = 2, Inherited = 3 }
    public enum Orientation { Horizontal = 0, Vertical = 1 }
}
