using Godot;
using LORNEREX.Sim;

namespace LORNEREX.Client.Tools;

/// <summary>
/// WorldPreview's free camera: Tab captures the mouse for looking, WASD fly along the view,
/// Q/E sink and rise, Shift is fast, G toggles walking on the ground of <see cref="Map"/>.
/// </summary>
public partial class FlyCamera : Camera3D
{
    public WorldMap? Map;
    /// <summary>False while something else (the flythrough) places the camera; input is ignored then.</summary>
    public bool Manual = true;

    private float _yaw, _pitch;
    private bool _walk;
    private const float FlySpeed = 40f, WalkSpeed = 5.5f, FastScale = 5f, EyeHeight = 1.7f, Sensitivity = 0.0022f;

    /// <summary>Yaw has −Z as forward (atan2(-dx, -dz)); pitch is the elevation, positive looks up.</summary>
    public void LookYawPitch(float yaw, float pitch)
    {
        _yaw = yaw;
        // Short of straight up or down, where the yaw would flip.
        _pitch = Mathf.Clamp(pitch, -1.5f, 1.5f);
        Rotation = new Vector3(_pitch, _yaw, 0);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (!Manual) return;
        if (e is InputEventKey { Pressed: true, Echo: false } k)
        {
            if (k.Keycode == Key.Tab)
                Input.MouseMode = Input.MouseMode == Input.MouseModeEnum.Captured ? Input.MouseModeEnum.Visible : Input.MouseModeEnum.Captured;
            else if (k.Keycode == Key.G && Map != null)
                _walk = !_walk;
        }
        else if (e is InputEventMouseMotion m && Input.MouseMode == Input.MouseModeEnum.Captured)
            LookYawPitch(_yaw - m.Relative.X * Sensitivity, _pitch - m.Relative.Y * Sensitivity);
    }

    public override void _Process(double delta)
    {
        if (!Manual) return;
        float fwd = Axis(Key.W, Key.S), right = Axis(Key.D, Key.A), up = Axis(Key.E, Key.Q);
        float step = (_walk ? WalkSpeed : FlySpeed) * (Input.IsPhysicalKeyPressed(Key.Shift) ? FastScale : 1f) * (float)delta;
        // Walking keeps to the level; flying goes where the camera looks.
        var ahead = Conv.ToGodot(_walk ? SimMath.Forward(_yaw) : SimMath.LookDir(_yaw, _pitch));
        var p = Position + (ahead * fwd + Conv.ToGodot(SimMath.Right(_yaw)) * right) * step;
        if (_walk && Map != null)
        {
            // Probe from just above the terrain so roofs and floors underfoot count, as Flythrough does.
            float ground = Map.GroundHeight(new System.Numerics.Vector3(p.X, Map.TerrainHeight(p.X, p.Z) + 0.6f, p.Z), 0.6f);
            p.Y = Mathf.Max(ground, -0.5f) + EyeHeight;
        }
        else p.Y += up * step;
        Position = p;
    }

    private static float Axis(Key plus, Key minus)
        => (Input.IsPhysicalKeyPressed(plus) ? 1f : 0f) - (Input.IsPhysicalKeyPressed(minus) ? 1f : 0f);
}
