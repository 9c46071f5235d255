using Godot;
using LORNEREX.Sim;

namespace LORNEREX.Client.Game;

/// Samples mouse+keyboard into a fixed-rate InputCmd. Polled, so the movement keys are read at
/// the sim's tick rate rather than per render frame; mouse buttons and key presses are latched
/// from the event stream so a click between two ticks isn't lost. Owns the cursor capture too —
/// gameplay aim and menu clicks can't share the cursor, so it flips between FPS-style capture
/// and free UI.
public partial class PlayerInput : Node
{
    public float Sensitivity = 0.0022f;

    /// False while a menu is on screen, so menu clicks can't fire the local weapon. The
    /// latched state is cleared too, so releasing a menu never injects a stale click.
    public bool Enabled = true;

    public float Yaw;
    public float Pitch;

    /// True while the local player is dead and spectates: LMB asks for the next POV instead of firing.
    public bool Spectating;

    /// Spectator-mode ask for the next-pov control; the client applies it on its fixed tick.
    public event System.Action SpectateNext;

    public bool Captured => Input.MouseMode == Input.MouseModeEnum.Captured;

    public void Capture(bool on) =>
        Input.MouseMode = on ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible;

    /// Re-seed the look angles from the server's authoritative facing — on capture and on
    /// respawn/spectate — so reclaiming the cursor doesn't jerk the camera back to wherever it
    /// was last held (or an older POV, while spectating).
    public void SyncTo(float yaw, float pitch)
    {
        Yaw = yaw;
        Pitch = pitch;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (!Enabled)
            return;
        if (e is InputEventMouseMotion m && Captured)
        {
            // Turning right gives a negative mouse X delta here, so yaw decreases; the result is
            // rewrapped each event so it never drifts without bound.
            Yaw = SimMath.WrapAngle(Yaw - m.Relative.X * Sensitivity);
            // Mouse down pitches the view down; clamped to ±80°.
            Pitch = Mathf.Clamp(Pitch - m.Relative.Y * Sensitivity, -1.3962634f, 1.3962634f);
        }
        else if (e is InputEventMouseButton mb && mb.Pressed)
        {
            // The first left click on a free cursor only captures it and is not latched, so
            // reclaiming the view never fires a shot.
            if (!Captured)
            {
                if (mb.ButtonIndex == MouseButton.Left)
                    Capture(true);
            }
            else if (Spectating && mb.ButtonIndex == MouseButton.Left)
                SpectateNext?.Invoke();
            else
                _latched |= mb.ButtonIndex switch
                {
                    MouseButton.Left => Buttons.Slash,
                    MouseButton.Right => Buttons.Parry,      // LMB=slash, RMB=parry, MMB/wheel=stab/overhead.
                    MouseButton.Middle => Buttons.Stab,
                    MouseButton.WheelUp => Buttons.Overhead,
                    MouseButton.WheelDown => Buttons.Stab,
                    _ => 0,
                };
        }
        else if (e is InputEventKey k && k.Pressed && !k.Echo)
        {
            // Echo repeats are filtered above, so holding a key latches it once per press; held
            // state comes from polling in Sample.
            _latched |= k.PhysicalKeycode switch
            {
                Key.Space => Buttons.Jump,
                Key.Key4 => Buttons.UsePlate,
                Key.Key5 or Key.H => Buttons.UseBandage,
                Key.E => Buttons.Interact,
                Key.F => Buttons.Kick,
                Key.Q => Buttons.Feint,
                Key.R => Buttons.Overhead,
                _ => 0,
            };
        }
    }

    /// Build this tick's command from current key state plus any latched presses.
    public InputCmd Sample(PlayerState s)
    {
        var cmd = new InputCmd { Yaw = Yaw, Pitch = Pitch };
        // Look angles still go out while disabled or uncaptured, but with no movement or buttons;
        // dropping the latch here keeps a press made in a menu from firing later.
        if (!Enabled || !Captured)
        {
            _latched = 0;
            return cmd;
        }
        // Physical keyboard layout, not logical: WASD keeps sitting under the left hand on
        // AZERTY/Dvorak/etc. too.
        float fwd = 0, right = 0;
        // Opposite keys cancel to 0, so each axis stays in -1..1.
        if (Input.IsPhysicalKeyPressed(Key.W)) fwd += 1;
        if (Input.IsPhysicalKeyPressed(Key.S)) fwd -= 1;
        if (Input.IsPhysicalKeyPressed(Key.D)) right += 1;
        if (Input.IsPhysicalKeyPressed(Key.A)) right -= 1;
        cmd.MoveForward = fwd;
        cmd.MoveRight = right;

        Buttons b = 0;
        if (Input.IsPhysicalKeyPressed(Key.Shift)) b |= Buttons.Sprint;
        if (Input.IsPhysicalKeyPressed(Key.Space)) b |= Buttons.Jump;
        if (Input.IsPhysicalKeyPressed(Key.E))     b |= Buttons.Interact;
        if (Input.IsPhysicalKeyPressed(Key.Ctrl))  b |= Buttons.Crouch;
        // While spectating, LMB is consumed as a next-POV request, so held mouse buttons must not
        // reach the command either.
        if (!Spectating)   // Alive: mouse held → slash / parry / stab.
        {
            if (Input.IsMouseButtonPressed(MouseButton.Left))   b |= Buttons.Slash;
            if (Input.IsMouseButtonPressed(MouseButton.Right))  b |= Buttons.Parry;
            if (Input.IsMouseButtonPressed(MouseButton.Middle)) b |= Buttons.Stab;
        }
        if (Input.IsPhysicalKeyPressed(Key.R)) b |= Buttons.Overhead;
        if (Input.IsPhysicalKeyPressed(Key.Q)) b |= Buttons.Feint;
        if (Input.IsPhysicalKeyPressed(Key.F))  b |= Buttons.Kick;
        // Polled state covers held keys; the latch adds presses that began and ended between two
        // samples.
        cmd.Buttons = b | _latched;
        // Cleared after every sample so each latched press lands in exactly one command.
        _latched = 0;
        return cmd;
    }

    private Buttons _latched;   // mouse + key presses since last sample, so they can't be missed between ticks
}
