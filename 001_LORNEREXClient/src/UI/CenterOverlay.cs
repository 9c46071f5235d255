/*
 * Draws the center-screen HUD: a crosshair while the displayed local player is alive, a brief hit
 * marker, red arcs toward recent damage sources, and a fading message. HitMarker, DamageFrom and
 * Feedback set timers, Tick counts them down by the frame delta, and _Draw shows whatever is still
 * positive.
 */
using System.Collections.Generic;
using Godot;
using LORNEREX.Client.Game;

namespace LORNEREX.Client.UI;

public partial class CenterOverlay : HudWidget
{
    private readonly GameSession _s;
    private float _hit, _feedbackT;
    private bool _head, _friendly;
    private Color _feedbackColor;
    private string _feedback = "";
    private readonly List<(Vector3 from, float t)> _damage = new();

    public CenterOverlay(GameSession s) { _s = s; }

    public void HitMarker(bool head, bool friendly) { _hit = 0.30f; _head = head; _friendly = friendly; }
    public void DamageFrom(Vector3 from)
    {
        _damage.Add((from, 1.20f));
        // Only the six newest indicators are kept; the oldest sits at index 0 and is dropped
        // first.
        if (_damage.Count > 6) _damage.RemoveAt(0);
    }
    public void Feedback(string text, Color c) { _feedback = text; _feedbackColor = c; _feedbackT = 1.8f; }
    public void Tick(float dt)
    {
        _hit -= dt; _feedbackT -= dt;
        // Iterates backward so RemoveAt does not skip entries; the tuple is a copy, so the
        // decremented time is written back.
        for (var i = _damage.Count - 1; i >= 0; i--) { var d = _damage[i]; d.t -= dt; if (d.t <= 0) _damage.RemoveAt(i); else _damage[i] = d; }
    }

    public override void _Draw()
    {
        var c = Size / 2;
        var p = _s.LocalDisplayed;
        if (p.Life == LORNEREX.Sim.Life.Alive)
        {
            DrawCircle(c, 2.2f, new Color(1, 1, 1, 0.85f));
            DrawArc(c, 3.5f, 0, Mathf.Tau, 16, new Color(0, 0, 0, 0.6f), 1f);
        }
        if (_hit > 0)
        {
            var col = _friendly ? Ui.SquadColor : _head ? new Color(1, .25f, .20f, 1) : Colors.White;
            // Fades across the 0.3 s set in HitMarker, e.g. 0.15 s left gives alpha 0.5.
            col.A = Mathf.Clamp(_hit / 0.3f, 0, 1);
            float len = _head ? 14 : 10, gap = 5f;
            foreach (var (sx, sy) in new[] { (1, 1), (-1, 1), (1, -1), (-1, -1) })
                DrawLine(c + new Vector2(sx * gap, sy * gap), c + new Vector2(sx * len, sy * len), col, _head ? 3 : 2);
        }
        // Damage direction indicators, pointing toward the attacker.
        float yaw = _s.Rig.GlobalRotation.Y;
        foreach (var (from, tl) in _damage)
        {
            var to = from - Conv.ToGodot(p.Pos);
            float rel = LORNEREX.Sim.SimMath.AngleDiff(LORNEREX.Sim.SimMath.YawOf(new System.Numerics.Vector3(to.X, 0, to.Z)), yaw);
            // Maps the relative yaw to a screen angle; with rel 0 this is Atan2(-1, 0) = -π/2, the
            // top of the circle since screen y grows downward.
            float target = Mathf.Atan2(-Mathf.Cos(rel), -Mathf.Sin(rel));
            DrawArc(c, 110f, target - 0.32f, target + 0.32f, 18, new Color(.95f, .15f, .10f, Mathf.Clamp(tl, 0, 1) * 0.9f), 7f);
        }
        if (_feedbackT > 0)
        {
            // Stays opaque until the last 0.4 s, then fades linearly.
            var col = _feedbackColor; col.A = Mathf.Clamp(_feedbackT / .4f, 0, 1);
            Text(new Vector2(0, c.Y + 70), _feedback, 24, col, HorizontalAlignment.Center, Size.X);
        }
    }
}
