/*
 * Draws the local player's downed screen from the session's displayed state: a title, a bar of
 * remaining downed health, a bleed-out countdown or revive notice, and a revive bar while someone
 * is reviving.
 */
using Godot;
using LORNEREX.Client.Game;
using LORNEREX.Sim;

namespace LORNEREX.Client.UI;

/// <summary>Full-screen "you are down" treatment — every pixel of feedback about your state on your screen.</summary>
public partial class DownedOverlay : HudWidget
{
    private readonly GameSession _s;

    public DownedOverlay(GameSession s) { _s = s; }
    public override void _Draw()
    {
        var ps = _s.LocalDisplayed;
        // Draws nothing unless the displayed state is Downed, so the widget can stay in the HUD
        // permanently.
        if (ps.Life != LORNEREX.Sim.Life.Downed) return;

        var center = new Vector2(Size.X / 2, Size.Y * 0.68f);
        Text(new Vector2(0, center.Y - 30), "YOU ARE DOWN", 30, Ui.EnemyColor, HorizontalAlignment.Center, Size.X);

        // Health bar — drains rapidly.
        float frac = ps.DownedHealth / SimConst.DownedHealthMax;
        Bar(new Rect2(center.X - 180, center.Y - 10, 360, 12), frac, Ui.EnemyColor);

        // Assumes a steady bleed, and F0 rounds: 4.6 health at 1 per second shows "5s".
        float bleedSec = ps.DownedHealth / SimConst.BleedPerSecond;
        string msg = ps.ReviveProgress > 0 ? "Being revived…" : $"Bleeding out in {bleedSec:F0}s — crawl to your squad";
        Text(new Vector2(0, center.Y + 24), msg, 18, Ui.Ink, HorizontalAlignment.Center, Size.X);

        // The revive bar fills as ReviveProgress approaches ReviveTime.
        if (ps.ReviveProgress > 0)
            Bar(new Rect2(center.X - 180, center.Y + 34, 360, 8), ps.ReviveProgress / SimConst.ReviveTime, Ui.SquadColor);
    }
}
