// A stand-in for the Godot engine's C# API (input); it renders nothing. Input state is real and fed by the host's stdin lines.
namespace Godot;

public enum Key : long
{
    None = 0,
    Space = 32,
    Key0 = 48, Key1 = 49, Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53, Key6 = 54, Key7 = 55, Key8 = 56, Key9 = 57,
    A = 65, D = 68, E = 69, F = 70, G = 71, H = 72, M = 77, Q = 81, R = 82, S = 83, V = 86, W = 87,
    Escape = 4194305,
    Tab = 4194306,
    Shift = 4194325,
    Ctrl = 4194326,
    F1 = 4194332, F2 = 4194333, F3 = 4194334, F4 = 4194335,
}

public enum MouseButton : long { None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5 }

[Flags]
public enum MouseButtonMask : long { Left = 1, Right = 2, Middle = 4 }

public static class Input
{
    public enum MouseModeEnum { Visible = 0, Hidden = 1, Captured = 2, Confined = 3, ConfinedHidden = 4 }

    internal static readonly HashSet<Key> PhysicalKeys = new();
    internal static readonly HashSet<MouseButton> MouseButtons = new();

    public static MouseModeEnum MouseMode { get; set; }

    public static bool IsPhysicalKeyPressed(Key keycode) => PhysicalKeys.Contains(keycode);
    public static bool IsMouseButtonPressed(MouseButton button) => MouseButtons.Contains(button);

    internal static MouseButtonMask Mask =>
        (MouseButtons.Contains(MouseButton.Left) ? MouseButtonMask.Left : 0)
        | (MouseButtons.Contains(MouseButton.Right) ? MouseButtonMask.Right : 0)
        | (MouseButtons.Contains(MouseButton.Middle) ? MouseButtonMask.Middle : 0);

    /// <summary>Records the event in the input state, then hands it to the tree as unhandled input.</summary>
    internal static void ParseInputEvent(InputEvent e)
    {
        switch (e)
        {
            case InputEventKey k when k.Pressed: PhysicalKeys.Add(k.PhysicalKeycode); break;
            case InputEventKey k: PhysicalKeys.Remove(k.PhysicalKeycode); break;
            case InputEventMouseButton b when b.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown: break;
            case InputEventMouseButton b when b.Pressed: MouseButtons.Add(b.ButtonIndex); break;
            case InputEventMouseButton b: MouseButtons.Remove(b.ButtonIndex); break;
        }
        if (e is InputEventMouse m) m.ButtonMask = Mask;
        if (SceneTree.Current is not { } tree) return;
        tree.Root.InputHandled = false;
        // Only the unhandled-input pass runs here, unlike Godot, which first offers the event to
        // _Input and to the GUI before its unhandled pass.
        tree.Root.PropagateUnhandledInput(e);
    }
}

public class InputEvent : Resource
{
}

public class InputEventWithModifiers : InputEvent
{
}

public class InputEventKey : InputEventWithModifiers
{
    public bool Echo { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public bool Pressed { get; set; }
}

public class InputEventMouse : InputEventWithModifiers
{
    public MouseButtonMask ButtonMask { get; set; }
}

public class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

public class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}
