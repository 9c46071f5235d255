/*
 * Draws a scoreboard of every roster entry grouped by squad, with the local squad first and the
 * rest in key order. Squads are laid out column-major in three columns of fixed-size blocks. Each
 * row shows the name, with markers for the local player and bots, plus a right-aligned tag from
 * the session's state: downed, fallen, or rounded-up health.
 */
using System.Linq;
using Godot;
using LORNEREX.Client.Game;

namespace LORNEREX.Client.UI;

/// <summary>Hold-Tab scoreboard: every squad, every warrior, with life state.</summary>
public partial class Scoreboard : HudWidget
{
    private readonly GameSession _s;

    public Scoreboard(GameSession s) { _s = s; }
    public override void _Draw()
    {
        var c = _s.Client;
        var squads = c.Roster.Values.GroupBy(r => r.Squad)
            .OrderByDescending(g => g.Key == c.SquadId).ThenBy(g => g.Key).ToList();

        int cols = 3;
        // Height is a 60 header plus 110 per block row (four 20-pixel lines plus 30), capped at
        // viewport height minus 80; 7 squads give ceil(7/3)=3 rows, so 390.
        var panel = new Vector2(cols * 300f + 40, Mathf.Min(60 + (int)System.Math.Ceiling(squads.Count / (double)cols) * (4 * 20 + 30), GetViewportRect().Size.Y - 80));
        // A negative half-size origin centres the panel on the widget's own origin.
        var origin = -panel / 2;
        DrawStyleBox(Ui.Panel(Ui.Paper with { A = 0.95f }, Ui.Vermilion, 2, 2, 8), new Rect2(origin, panel));
        Ink(origin + new Vector2(20, 34), $"{c.Roster.Count} WARRIORS · {squads.Count} SQUADS", 20, Ui.Vermilion, HorizontalAlignment.Left, -1, Ui.Title);

        for (int i = 0; i < squads.Count; i++)
        {
            // Column-major fill: with 7 squads there are 3 per column, so squad index 4 lands at
            // column 1, row 1.
            int col = i / System.Math.Max(1, (int)System.Math.Ceiling(squads.Count / (double)cols));
            int row = i % System.Math.Max(1, (int)System.Math.Ceiling(squads.Count / (double)cols));
            var pos = origin + new Vector2(20 + col * 300f, 60 + row * (4 * 20 + 30));
            // Blocks that fall below a height-capped panel are skipped.
            if (pos.Y > origin.Y + panel.Y - 30) continue;
            bool own = squads[i].Key == c.SquadId;
            Ink(pos + new Vector2(0, 14), $"Squad {squads[i].Key}" + (own ? " (you)" : ""), 14, own ? Ui.Indigo : Ui.Vermilion);
            float y = pos.Y + 32;
            foreach (var r in squads[i].OrderBy(r => r.Id))
            {
                string tag = "";
                var nameColor = Ui.Sumi;
                // Without known state, the tag stays empty and the name keeps the default colour.
                if (_s.TryGetState(r.Id, out var ps))
                {
                    tag = ps.Life switch { LORNEREX.Sim.Life.Downed => "downed", LORNEREX.Sim.Life.Dead => "fallen", _ => Mathf.CeilToInt(ps.Health) + " hp" };
                    if (ps.Life == LORNEREX.Sim.Life.Dead) nameColor = Ui.SumiDim;
                }
                Ink(new Vector2(pos.X + 8, y), (r.Id == c.LocalId ? "▸ " : "") + r.Name + (r.IsBot ? " ·bot" : ""), 14, nameColor);
                // The tag is right-aligned within 270 pixels of the block's left edge.
                Ink(new Vector2(pos.X, y), tag, 13, Ui.SumiDim, HorizontalAlignment.Right, 300 - 30);
                y += 20;
            }
        }
    }
}
