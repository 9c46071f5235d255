/*
 * Places the 3D camera each frame from the session's local player. It uses a smoothed
 * over-the-shoulder view that is pulled in front of walls and lifted above terrain, a first-person
 * eye view, or a slow orbit. When the local player is dead, it follows a living remote entity,
 * preferring squad members, and orbits the body if none is left. UpdateRig needs the frame's
 * elapsed time; it sets the session's spectating input flag and the _squeezed state that
 * IsFirstPersonOnLocal reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using LORNEREX.Client.Character;
using LORNEREX.Sim;

namespace LORNEREX.Client.Game;

public partial class CameraRig : Camera3D
{
    public int SpectateTarget { get; private set; } = -1;
    /// <summary>
    /// Also true when the last update pushed the shoulder camera within 1.1 units of its pivot, so
    /// callers can treat that view as first person.
    /// </summary>
    public bool IsFirstPersonOnLocal => SpectateTarget < 0 && !OrbitMode && (FirstPerson || _squeezed);

    public bool FirstPerson;
    public bool OrbitMode;

    bool _squeezed;
    Vector3 _pivot;
    bool _hasPivot;
    float _orbitAngle;
    const float Distance = 3.3f, Shoulder = 0.85f;

    public override void _Ready()
    {
        Fov = 80f;
        Near = 0.05f;
        Far = 2500f;
        Current = true;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is InputEventKey k && k.Pressed && !k.Echo && k.PhysicalKeycode == Key.V)
            FirstPerson = !FirstPerson;
    }

    public void CycleSpectate(GameSession s)
    {
        // Squad first, living entities only.
        var candidates = Candidates(s);
        if (candidates.Count == 0) { SpectateTarget = -1; return; }
        int idx = candidates.IndexOf(SpectateTarget);
        // A target not in the list gives index -1, so the first candidate is picked; the last
        // candidate wraps back to the first.
        SpectateTarget = candidates[(idx + 1) % candidates.Count];
    }

    static List<int> Candidates(GameSession s)
    {
        var cl = s.Client;
        var squad = cl.Remotes.Values.Where(r => s.RelationOf(r.Id) == Relation.Squad
                                                 && r.Render.Life != Life.Dead)
            .Select(r => r.Id).OrderBy(i => i).ToList();
        if (squad.Count > 0) return squad;
        return cl.Remotes.Values.Where(r => r.Render.Life != Life.Dead)
            .Select(r => r.Id).OrderBy(i => i).ToList();
    }

    public void UpdateRig(GameSession s, float dt)
    {
        var player = s.LocalDisplayed;
        s.Input.Spectating = player.Life == Life.Dead;
        float yaw, pitch;
        if (player.Life == Life.Dead)
        {
            // A missing, dead or unset target is cleared and replaced by the next candidate.
            if (SpectateTarget < 0 || !s.Client.Remotes.TryGetValue(SpectateTarget, out var spec)
                || spec.Render.Life == Life.Dead)
            { SpectateTarget = -1; CycleSpectate(s); }
            if (SpectateTarget >= 0 && s.Client.Remotes.TryGetValue(SpectateTarget, out var tgt))
            { player = tgt.Render; yaw = player.Yaw; pitch = player.Pitch; }
            else { Orbit(Conv.ToGodot(player.Pos), dt, 10f, 5f); return; }
        }
        else
        {
            SpectateTarget = -1;
            bool auto = s.Client.Autopilot != null;
            yaw = auto ? player.Yaw : s.Input.Yaw;
            pitch = auto ? player.Pitch : s.Input.Pitch;
        }

        if (OrbitMode) { Orbit(Conv.ToGodot(player.Pos), dt, 6.5f, 2.6f); return; }

        Rotation = new Vector3(pitch, yaw, 0);

        if (FirstPerson && SpectateTarget < 0)
        {
            Position = Conv.ToGodot(player.EyePos) + Conv.ToGodot(SimMath.Forward(yaw)) * 0.12f;
            _hasPivot = false;
            return;
        }

        // The pivot drops from 1.75 to 0.8 above the feet while the player is downed.
        var head = Conv.ToGodot(player.Pos) + new Vector3(0, player.Life == Life.Downed ? 0.8f : 1.75f, 0);
        // Jumps over 5 units snap; otherwise smoothing is frame-rate independent: at dt = 1/60 the
        // pivot moves about 31% of the gap (1 - e^-0.367).
        if (!_hasPivot || _pivot.DistanceTo(head) > 5f) _pivot = head;
        else _pivot = _pivot.Lerp(head, 1f - Mathf.Exp(-22f * dt));
        _hasPivot = true;

        Vector3 f = Conv.ToGodot(SimMath.LookDir(yaw, pitch));
        Vector3 right = Conv.ToGodot(SimMath.Right(yaw));
        // Sits 3.3 units back along the look direction, 0.85 to the right and 0.25 up.
        Vector3 desired = _pivot - f * Distance + right * Shoulder + Vector3.Up * 0.25f;
        Vector3 to = desired - _pivot;
        float dist = to.Length();
        var map = s.Map;
        if (map != null && dist > 0.01f)
        {
            var dir = to / dist;
            if (map.Raycast(Conv.ToSim(_pivot), Conv.ToSim(dir), dist + 0.3f, out float ft, true, true))
                desired = _pivot + dir * Mathf.Max(0.3f, ft - 0.3f);
        }
        if (map != null)
        {
            // Terrain height below zero counts as zero, and the camera stays 0.25 above it.
            float floor = Mathf.Max(map.TerrainHeight(desired.X, desired.Z), 0f) + 0.25f;
            if (desired.Y < floor) desired.Y = floor;
        }
        _squeezed = SpectateTarget < 0 && desired.DistanceTo(_pivot) < 1.1f;
        Position = desired;
    }

    void Orbit(Vector3 center, float dt, float radius, float height)
    {
        // Turns at 0.25 radians per second of elapsed time.
        _orbitAngle += dt * 0.25f;
        Position = center + new Vector3(Mathf.Sin(_orbitAngle) * radius, height, Mathf.Cos(_orbitAngle) * radius);
        LookAt(center + Vector3.Up * 1.2f, Vector3.Up);
    }
}
