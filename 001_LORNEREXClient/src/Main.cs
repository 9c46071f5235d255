/*
 * Starts a game session straight away when the command line asks for one, and otherwise builds the
 * title menu in code. Menu buttons save the typed fields to a user config file and turn them into
 * a SessionConfig, which starts a GameSession as a child node. When the session raises Ended, a
 * fresh menu is rebuilt and shows the reason. The menu layer and the session are each non-null
 * only while that node exists, and starting one frees the other. MenuBackdrop paints the menu's
 * background and repaints whenever it is resized.
 */
using System.Threading.Tasks;
using LORNEREX.Client.Character;
using LORNEREX.Client.Game;
using LORNEREX.Client.World;
using Godot;

namespace LORNEREX.Client;

/// <summary>
/// Root node: builds the title menu in code, hands over to a GameSession on start, and
/// back to the menu when the session reports an end.
/// </summary>
public partial class Main : Node
{
    /// <summary>
    /// Only one of these is alive at a time: StartSession frees the menu, and BackToMenu frees the
    /// session.
    /// </summary>
    private CanvasLayer? _menu;
    private GameSession? _session;
    /// <summary>
    /// Assigned in BuildMenu and read by Go, so Go must only run from menu buttons after BuildMenu
    /// has run.
    /// </summary>
    private LineEdit _name = null!;
    private LineEdit _squad = null!;
    private LineEdit _address = null!;
    private OptionButton _quality = null!;
    private Label _status = null!;

    private const string SettingsPath = "user://settings.cfg";
    private const string DefaultServer = "play.example:7777";

    /// <summary>
    /// Yard games from "Join Dueling Yard" use the configured port+1, keeping the
    /// big battle on the bare configured port.
    /// </summary>
    public const int YardPortOffset = 1;

    public override void _Ready()
    {
        // --no-hq turns off high-quality character rendering.
        CharacterView.HighQuality = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--no-hq") < 0;
        // Any one of the four session flags skips the menu entirely, so menu-shot is only honoured
        // when the menu is actually built.
        var args = Args.FromOS();
        if (args.Has("host") || args.Has("sandbox") || args.Has("yard") || args.Has("connect"))
        {
            StartSession(SessionConfig.FromArgs(args));
            return;
        }
        BuildMenu();
        var shot = args.Get("menu-shot");
        // The task is discarded on purpose, so _Ready returns while the capture waits for later
        // frames.
        if (!string.IsNullOrEmpty(shot)) _ = MenuShot(shot);
    }

    /// <summary>Screenshot the rendered menu to a PNG, then quit.</summary>
    private async Task MenuShot(string path)
    {
        // Gives the newly built controls five processed frames, then waits for a finished draw so
        // the viewport texture holds the rendered menu.
        for (var i = 0; i < 5; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        GetViewport().GetTexture().GetImage().SavePng(path);
        GetTree().Quit(0);
    }

    /// <summary>
    /// Public because _Ready also calls it with a config built from command-line args, with no menu
    /// present.
    /// </summary>
    public void StartSession(SessionConfig cfg)
    {
        _menu?.QueueFree();
        _menu = null;
        _session = new GameSession(cfg) { Name = "Session" };
        // BackToMenu runs deferred rather than inside the Ended raise, and it must stay
        // Godot-callable by name.
        _session.Ended += reason => CallDeferred(nameof(BackToMenu), reason);
        AddChild(_session);
    }

    private void BackToMenu(string reason)
    {
        _session?.QueueFree();
        _session = null;
        Input.MouseMode = Input.MouseModeEnum.Visible;
        BuildMenu();
        // _status is only valid here because BuildMenu on the line above has just recreated it.
        _status.Text = reason;
    }

    private void BuildMenu()
    {
        _menu = new CanvasLayer { Name = "Menu" };
        AddChild(_menu);
        // Paper backdrop: pale sky band, a vermilion sun, and layered ink hills.
        var backdrop = new MenuBackdrop();
        backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _menu.AddChild(backdrop);

        var center = new CenterContainer();
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _menu.AddChild(center);

        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", Ui.Panel(new Color(Ui.Paper, 0.97f), Ui.Sumi, pad: 28));
        panel.Theme = Ui.PaperTheme();
        center.AddChild(panel);

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 10);
        panel.AddChild(box);

        var title = Ui.Label("BB — Sengoku Royale", 46, Ui.Sumi, title: true);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        box.AddChild(title);
        var sub = Ui.Label("squads of four · steel · a shrinking province", 16, Ui.Vermilion);
        sub.HorizontalAlignment = HorizontalAlignment.Center;
        box.AddChild(sub);
        box.AddChild(new HSeparator());

        // A missing or unreadable file is not treated as an error: the config stays empty and
        // every GetValue below falls back to its default.
        var cfgFile = new ConfigFile();
        cfgFile.Load(SettingsPath);
        // The default name is the USER environment variable when it is non-empty, otherwise
        // "Samurai".
        _name = Ui.Field((string)cfgFile.GetValue("player", "name",
            OS.GetEnvironment("USER") is { Length: > 0 } u ? u : "Samurai"), 18);
        _squad = Ui.Field((string)cfgFile.GetValue("player", "squad", "alpha"), 18);
        _address = Ui.Field((string)cfgFile.GetValue("player", "server", DefaultServer), 18);
        _quality = new OptionButton();
        foreach (var name in new[] { "Low", "Medium", "High" }) _quality.AddItem(name);
        // Index 1 (Medium) is the default. Go casts the selected index straight to
        // WorldView.QualityLevel, so the item order here carries meaning.
        _quality.Selected = (int)cfgFile.GetValue("player", "quality", 1);

        box.AddChild(Row("Name", _name));
        box.AddChild(Row("Squad code", _squad));
        box.AddChild(Row("Server", _address));
        box.AddChild(Row("Quality", _quality));
        box.AddChild(new HSeparator());

        var join = Ui.Button("Join server", 20);
        join.Pressed += () => Go(SessionMode.Join);
        var yard = Ui.Button("Join Dueling Yard (2v2)", 20);
        yard.Pressed += () => Go(SessionMode.Join, yardPort: true);
        var host = Ui.Button("Host game on this Mac (fill with bots)", 20);
        host.Pressed += () => Go(SessionMode.Host);
        var practiceYard = Ui.Button("Dueling Yard practice (vs bots)", 20);
        practiceYard.Pressed += () => Go(SessionMode.Yard);
        var practice = Ui.Button("Sandbox (duel practice)", 20);
        practice.Pressed += () => Go(SessionMode.Sandbox);
        var quit = Ui.Button("Quit", 20);
        quit.Pressed += () => GetTree().Quit();
        box.AddChild(join);
        box.AddChild(yard);
        box.AddChild(host);
        box.AddChild(practiceYard);
        box.AddChild(practice);
        box.AddChild(quit);
        _status = Ui.Label("", 14, Ui.Vermilion);
        _status.HorizontalAlignment = HorizontalAlignment.Center;
        box.AddChild(_status);
        var help = Ui.Label(
            "LMB slash · Wheel↑/R overhead · Wheel↓/MMB stab · RMB parry · Q feint · F kick · E interact · " +
            "4 plate · 5 bandage · V camera · Tab scores · M map · F3 net", 13, Ui.SumiDim);
        help.HorizontalAlignment = HorizontalAlignment.Center;
        help.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        help.CustomMinimumSize = new Vector2(440, 0);
        box.AddChild(help);
    }

    /// <summary>
    /// The fixed 130-pixel label width lines the fields up across rows, and each field expands to
    /// fill the rest of the row.
    /// </summary>
    private static HBoxContainer Row(string label, Control field)
    {
        var row = new HBoxContainer();
        var lab = Ui.Label(label, 18, Ui.Sumi);
        lab.CustomMinimumSize = new Vector2(130, 0);
        row.AddChild(lab);
        field.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(field);
        return row;
    }

    /// <summary>
    /// The file is reloaded before the four keys are overwritten, so any other keys already stored
    /// in it are kept.
    /// </summary>
    private void Go(SessionMode mode, bool yardPort = false)
    {
        var cfgFile = new ConfigFile();
        cfgFile.Load(SettingsPath);
        cfgFile.SetValue("player", "name", _name.Text.Trim());
        cfgFile.SetValue("player", "squad", _squad.Text.Trim());
        cfgFile.SetValue("player", "server", _address.Text.Trim());
        cfgFile.SetValue("player", "quality", _quality.Selected);
        cfgFile.Save(SettingsPath);

        var cfg = new SessionConfig
        {
            Mode = mode,
            Name = _name.Text.Trim().Length > 0 ? _name.Text.Trim() : "Samurai",
            Squad = _squad.Text.Trim(),
            Quality = (WorldView.QualityLevel)_quality.Selected,
            Bots = mode == SessionMode.Sandbox || mode == SessionMode.Yard ? 3 : 59,
        };
        if (mode == SessionMode.Join)
        {
            var text = _address.Text.Trim();
            // "host:7777" gives Address "host" and Port 7777. An unparsable port keeps cfg.Port's
            // initial value. No colon, or a colon at index 0 as in ":7777", uses the whole text as
            // the address.
            var colon = text.LastIndexOf(':');
            if (colon > 0)
            {
                cfg.Address = text[..colon];
                cfg.Port = int.TryParse(text[(colon + 1)..], out var p) ? p : cfg.Port;
            }
            else cfg.Address = text;
            // Applied after parsing, so "host:7777" from the yard button connects on 7778.
            if (yardPort) cfg.Port += YardPortOffset;
        }
        StartSession(cfg);
    }
}

/// <summary>Paper sky, a vermilion sun, and three layers of ink hills.</summary>
public partial class MenuBackdrop : Control
{
    /// <summary>
    /// Draws 24 horizontal bands shading from pale to darker toward the bottom. Each band is one
    /// pixel taller than its slot so rounding leaves no seams between them.
    /// </summary>
    public override void _Draw()
    {
        var size = Size;
        const int bands = 24;
        for (var i = 0; i < bands; i++)
        {
            var t = i / (float)(bands - 1);
            var color = new Color(0.93f, 0.88f, 0.78f).Lerp(new Color(0.78f, 0.62f, 0.5f), t);
            DrawRect(new Rect2(0, size.Y * i / bands, size.X, size.Y / bands + 1), color);
        }
        // The sun sits at 74% of the width and 34% of the height, with a radius of 16% of the
        // height, so it scales with the window's height.
        DrawCircle(new Vector2(size.X * 0.74f, size.Y * 0.34f), size.Y * 0.16f, Ui.Vermilion);
        for (var layer = 0; layer < 3; layer++)
        {
            var pts = new System.Collections.Generic.List<Vector2>();
            // Baselines fall at 62%, 74% and 86% of the height, so later layers are drawn lower
            // and over earlier ones.
            var baseY = size.Y * (0.62f + layer * 0.12f);
            for (var i = 0; i <= 64; i++)
            {
                var u = i / 64f;
                // Two sine waves plus 0.6 give a factor from -0.1 to 1.3. It is scaled by 12%,
                // 9.5% and 7% of the height for layers 0, 1 and 2.
                var y = baseY - (Mathf.Sin(u * 7.1f + layer * 2f) * 0.5f + Mathf.Sin(u * 17.3f + layer) * 0.2f
                    + 0.6f) * size.Y * (0.12f - layer * 0.025f);
                pts.Add(new Vector2(u * size.X, y));
            }
            // These bottom corners close each ridge line into a filled hill shape.
            pts.Add(new Vector2(size.X, size.Y));
            pts.Add(new Vector2(0, size.Y));
            // Alpha is 0.35, 0.6 and 0.85, so the lower, nearer hills are darker.
            DrawColoredPolygon(pts.ToArray(), new Color(Ui.Sumi, 0.35f + layer * 0.25f));
        }
    }

    public override void _Notification(int what)
    {
        // Everything in _Draw is derived from Size, so it must be redrawn after every resize.
        if (what == NotificationResized) QueueRedraw();
    }
}
