/*
 * Draws a squad roster panel listing every member of the local player's squad except the local
 * player, ordered by Id. It draws nothing when the local player has no squad or no other members.
 * Each row shows the name, marks bots, and uses the member's current state when the session has
 * one. Depending on that state, the row shows "far", "fallen", downed health with revive progress,
 * or health, armor and weapon name.
 */
using System.Linq;
using LORNEREX.Sim;
using Godot;

namespace LORNEREX.Client.UI;

public partial class SquadPanel : HudWidget
{
    private readonly Game.GameSession _s;
    public SquadPanel(Game.GameSession s) { _s = s; }

    public override void _Draw()
    {
        var c = _s.Client;
        int squad = c.SquadId;
        // A negative squad id means the local player is in no squad.
        if (squad < 0) return;
        // Sorting by Id keeps row order stable between frames regardless of roster iteration
        // order.
        var mates = c.Roster.Values.Where(r => r.Squad == squad && r.Id != c.LocalId)
                              .OrderBy(r => r.Id).ToList();
        if (mates.Count == 0) return;
        Text(new Vector2(0, 16), "SQUAD", 14, Ui.Paper);
        float y = 28;
        foreach (var r in mates)
        {
            DrawStyleBox(Ui.Panel(null, null, 1, 2, 4), new Rect2(0, y, 240, 46));
            // A member with no state in the session is shown dimmed and labelled "far".
            bool has = _s.TryGetState(r.Id, out var st);
            Color name = has && st.Life != Life.Dead ? Ui.Indigo : Ui.SumiDim;
            Ink(new Vector2(8, y + 18), r.Name + (r.IsBot ? " (bot)" : ""), 15, name);
            // Right-aligned text in a 232-wide box ends 8 pixels inside the 240-wide row.
            if (!has) { Ink(new Vector2(0, y + 18), "far", 13, Ui.SumiDim, HorizontalAlignment.Right, 232); }
            else if (st.Life == Life.Dead) Ink(new Vector2(0, y + 18), "fallen", 13, Ui.SumiDim, HorizontalAlignment.Right, 232);
            else if (st.Life == Life.Downed)
            {
                Ink(new Vector2(0, y + 18), "DOWNED", 13, Ui.Vermilion, HorizontalAlignment.Right, 232);
                // Bar fill is the value divided by its maximum, e.g. half of the downed health
                // maximum fills half the bar.
                Bar(new Rect2(8, y + 26, 224, 6), st.DownedHealth / SimConst.DownedHealthMax, Ui.Vermilion);
                if (st.ReviveProgress > 0f)
                    Bar(new Rect2(8, y + 35, 224, 5), st.ReviveProgress / SimConst.ReviveTime, Ui.Indigo);
            }
            else
            {
                Bar(new Rect2(8, y + 26, 224, 7), st.Health / SimConst.MaxHealth, Ui.Health);
                Bar(new Rect2(8, y + 36, 224, 4), st.Armor / SimConst.MaxArmor, Ui.Armor);
                Ink(new Vector2(0, y + 18), Weapons.Get(st.Weapon).Name, 12, Ui.SumiDim, HorizontalAlignment.Right, 232);
            }
            // Rows advance by 52: the 46-high box plus a 6-pixel gap.
            y += 52;
        }
    }
}
