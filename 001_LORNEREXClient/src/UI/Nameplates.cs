/*
 * Draws a name label over each remote player's screen position every frame, using the session's
 * camera rig to project and the locally displayed player as the distance origin. Dead players,
 * enemies beyond 15 units and points behind the camera get no label. Living players get health
 * and, when present, armor bars; others get a revive-progress bar once reviving has started.
 */
using LORNEREX.Client.Character;
using LORNEREX.Sim;
using Godot;
using Gv3 = Godot.Vector3;

namespace LORNEREX.Client.UI;

public partial class Nameplates : HudWidget
{
    private readonly Game.GameSession _s;
    public Nameplates(Game.GameSession s) { _s = s; }

    public override void _Draw()
    {
        var rig = _s.Rig;
        var local = _s.LocalDisplayed;
        foreach (var r in _s.Client.Remotes.Values)
        {
            var st = r.Render;
            if (st.Life == Life.Dead) continue;
            var rel = _s.RelationOf(r.Id);
            float d = System.Numerics.Vector3.Distance(st.Pos, local.Pos);
            // Enemies are labelled only within 15 units, while squadmates are labelled at any
            // range.
            if (rel == Relation.Enemy && d > 15f) continue;
            // The anchor sits lower for a downed player (1 unit up instead of 2.15) so the label
            // follows the body to the ground.
            Gv3 world = st.Pos.ToGodot() + new Gv3(0, st.Life == Life.Downed ? 1f : 2.15f, 0);
            // Points behind the camera are skipped so no label is placed for a position the view
            // cannot show.
            if (rig.IsPositionBehind(world)) continue;
            Vector2 sp = rig.UnprojectPosition(world);
            Color c = rel == Relation.Squad ? Ui.SquadColor : Ui.EnemyColor;
            string label = _s.NameOf(r.Id) + (st.Life == Life.Downed ? "  DOWNED" : "");
            // Far squadmates also show a rounded distance, e.g. 34.6 units becomes "35m".
            if (rel == Relation.Squad && d > 20f) label += "  " + $"{d:F0}m";
            // A 300-wide box starting 150 left of the point keeps centred text centred on it.
            Text(sp + new Vector2(-150, -8), label, 15, c, HorizontalAlignment.Center, 300);
            if (st.Life == Life.Alive)
            {
                Bar(new Rect2(sp + new Vector2(-30, -2), new Vector2(60, 4)), st.Health / SimConst.MaxHealth, Ui.Health);
                if (st.Armor > 0) Bar(new Rect2(sp + new Vector2(-30, 3), new Vector2(60, 3)), st.Armor / SimConst.MaxArmor, Ui.Armor);
            }
            else if (st.ReviveProgress > 0f)
            {
                // Dead players were skipped above, so this branch shows how far a revive has
                // progressed toward the full revive time.
                Bar(new Rect2(sp + new Vector2(-30, -2), new Vector2(60, 5)), st.ReviveProgress / SimConst.ReviveTime, Ui.SquadColor);
            }
        }
    }
}
