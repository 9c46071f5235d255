/*
 * Draws the heads-up panel for the locally displayed player from the game session: the held
 * weapon's name, a short label for the current action, two armor bars, health and stamina bars,
 * and item counts.
 */
using Godot;

namespace LORNEREX.Client.UI;

/// <summary>HUD panel: bars, held weapon/action, item counts.</summary>
public partial class StatusPanel : HudWidget
{
    /// <summary>
    /// W sets the bar widths and the right-aligned label limit below.
    /// </summary>
    public const float W = 360f, H = 132f;
    private readonly Game.GameSession _s;
    public StatusPanel(Game.GameSession s) => _s = s;

    public override void _Draw()
    {
        var me = _s.LocalDisplayed;
        DrawStyleBox(Ui.Panel(), new Rect2(Vector2.Zero, Size));
        var w = Sim.Weapons.Get(me.Weapon);
        Ink(new Vector2(14, 30), w.Name.ToUpperInvariant(), 22, Ui.Vermilion, font: Ui.Title);
        // During Windup, the riposte suffix wins over combo; when idle, the label reads "riposte
        // ready" only while RiposteWindow is positive.
        var state = me.Action switch
        {
            Sim.ActionState.Windup => me.Attack.ToString().ToLowerInvariant()
                + ((me.Flags & Sim.PlayerFlags.Riposte) != 0 ? " (riposte)" : (me.Flags & Sim.PlayerFlags.Combo) != 0 ? " (combo)" : ""),
            Sim.ActionState.Release => "swing!", Sim.ActionState.Parry => "parry",
            Sim.ActionState.Stagger => (me.Flags & Sim.PlayerFlags.GuardBroken) != 0 ? "guard broken" : "staggered",
            Sim.ActionState.UseItem => me.UsingItem == Sim.ItemKind.Plate ? "plating…" : "bandaging…",
            Sim.ActionState.Kick => "kick",
            _ => me.RiposteWindow > 0 ? "riposte ready" : ""
        };
        // Right-aligned to W - 14, so the label sits opposite the weapon name with matching
        // margins.
        Ink(new Vector2(0, 30), state, 16, Ui.SumiDim, HorizontalAlignment.Right, W - 14);

        // With W 360, barW is 332 and each armor half is 163, leaving a 6 px gap.
        float x = 14, y0 = 44, barW = W - 28; float halfW = (barW - 6) / 2;
        for (int h = 0; h < 2; h++)   // armor = two plates: the first covers 0–50, the second 50–100
        {
            // If PlateArmor is 50 and Armor is 70, plate 0 fills to 1 and plate 1 to 0.4.
            float armorPart = Mathf.Clamp((me.Armor - h * Sim.SimConst.PlateArmor) / Sim.SimConst.PlateArmor, 0f, 1f);
            Bar(new Rect2(x + h * (halfW + 6), y0, halfW, 10), armorPart, Ui.Armor);
        }
        Bar(new Rect2(x, y0 + 16, barW, 18), me.Health / Sim.SimConst.MaxHealth, Ui.Health);
        Text(new Vector2(x + 6, y0 + 16 + 15), $"{Mathf.CeilToInt(me.Health)}", 15, Ui.Paper);
        // The stamina bar switches to vermilion once stamina drops below 20.
        Bar(new Rect2(x, y0 + 40, barW, 8), me.Stamina / Sim.SimConst.MaxStamina, me.Stamina < 20 ? Ui.Vermilion : Ui.Stamina);
        Ink(new Vector2(x, y0 + 74), $"[4] Armor plates {me.Plates}     [5] Bandages {me.Bandages}", 14);
    }
}
