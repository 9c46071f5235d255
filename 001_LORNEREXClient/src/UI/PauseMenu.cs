/*
 * Builds the Esc pause panel once in _Ready, with controls that write straight into the session:
 * sensitivity into the input handler, quality into the world view and the camera rig's far
 * distance, and the first-person flag into the rig, plus audio settings and resume, disconnect and
 * quit buttons. Each control is seeded from the session's current value when it is built.
 */
using Godot;
using LORNEREX.Client.Game;

namespace LORNEREX.Client.UI;

/// <summary>Esc: resume, sensitivity, graphics, view, audio, disconnect, quit.</summary>
public partial class PauseMenu : CenterContainer
{
    private readonly GameSession _s;

    public PauseMenu(GameSession s) { _s = s; SetAnchorsPreset(LayoutPreset.FullRect); }
    public override void _Ready()
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", Ui.Panel(Ui.Paper with { A = 0.97f }, Ui.Vermilion, 2, 2, 22));
        panel.Theme = Ui.PaperTheme();
        AddChild(panel);
        var vb = new VBoxContainer(); vb.AddThemeConstantOverride("separation", 10); vb.CustomMinimumSize = new Vector2(360, 0);
        panel.AddChild(vb);
        vb.AddChild(Ui.Label("PAUSED", 30, Ui.Vermilion, title: true));

        vb.AddChild(Ui.Label("Mouse sensitivity"));
        // Sensitivity ranges from 0.0005 to 0.006 in steps of 0.0001.
        var sens = new HSlider { MinValue = 0.0005, MaxValue = 0.006, Step = 0.0001, Value = _s.Input.Sensitivity };
        sens.ValueChanged += v => _s.Input.Sensitivity = (float)v;
        vb.AddChild(sens);

        vb.AddChild(Ui.Label("Graphics quality"));
        var quality = new OptionButton();
        foreach (var n in new[] { "Low", "Medium", "High" }) quality.AddItem(n);
        // The enum value is used as the item index, so item order must match the enum's order.
        quality.Selected = (int)_s.Config.Quality;
        quality.ItemSelected += idx =>
        {
            // Without a world view, picking a quality changes nothing.
            if (_s.WorldView == null) return;
            _s.WorldView.SetQuality((LORNEREX.Client.World.WorldView.QualityLevel)(int)idx);
            // Far is read after SetQuality, so it picks up the new view distance.
            _s.Rig.Far = _s.WorldView.ViewDistance;
        };
        vb.AddChild(quality);

        var fp = new CheckButton { Text = "First person (V)", ButtonPressed = _s.Rig.FirstPerson };
        fp.Toggled += on => _s.Rig.FirstPerson = on;
        vb.AddChild(fp);

        LORNEREX.Client.Audio.AudioSettingsUi.AddTo(vb);

        // Resume goes through the HUD's pause toggle rather than hiding the menu directly.
        var resume = Ui.Button("Resume", 20); resume.Pressed += () => _s.Hud.TogglePause(); vb.AddChild(resume);
        var disc = Ui.Button("Disconnect", 20); disc.Pressed += () => _s.Leave(); vb.AddChild(disc);
        var quit = Ui.Button("Quit to desktop", 20); quit.Pressed += () => GetTree().Quit(); vb.AddChild(quit);
    }
}
