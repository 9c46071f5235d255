using Godot;

namespace LORNEREX.Client;

/// <summary>UI factory helpers shared by the menu and HUD — the "Wuxia Kongfu" palette (ink on xuan
/// paper, cinnabar seals, gold glyphs) and a paper Theme for a UI root. Keeps the UI files declarative.</summary>
public static class Ui
{
    // Palette (single source for all code-built widgets — change here).
    public static readonly Color Paper = new(0.95f, 0.92f, 0.85f);          // xuan paper
    public static readonly Color Sumi = new(0.11f, 0.1f, 0.09f);            // sumi ink
    public static readonly Color Vermilion = new(0.76f, 0.22f, 0.17f);      // cinnabar — your seal
    public static readonly Color Gold = new(0.86f, 0.67f, 0.26f);           // hallmark gold
    /// <summary>
    /// HUD text aliases Paper and is drawn over the scene with a sumi outline rather than on a
    /// paper panel.
    /// </summary>
    public static readonly Color Ink = Paper;                                // on-canvas HUD text
    public static readonly Color Dim = new(0.78f, 0.75f, 0.68f);
    public static readonly Color SumiDim = new(0.38f, 0.35f, 0.31f);
    public static readonly Color Indigo = new(0.17f, 0.26f, 0.55f);
    public static readonly Color Health = new(0.78f, 0.2f, 0.16f);
    public static readonly Color Armor = new(0.42f, 0.55f, 0.82f);
    public static readonly Color Stamina = new(0.86f, 0.67f, 0.26f);
    public static readonly Color SquadColor = new(0.42f, 0.6f, 1f);
    public static readonly Color EnemyColor = new(0.95f, 0.33f, 0.24f);
    public static readonly Color PanelBg = new(0.95f, 0.92f, 0.85f, 0.9f);

    /// <summary>
    /// SystemFont tries the names in order, ending in a generic family so some font always
    /// resolves.
    /// </summary>
    public static readonly Font Body = new SystemFont { FontNames = ["Avenir Next", "Helvetica Neue", "Helvetica", "sans-serif"] };
    public static readonly Font Title = new SystemFont { FontNames = ["Iowan Old Style", "Palatino", "Georgia", "serif"], FontWeight = 600 };

    /// <summary>A brush-edged paper plate.</summary>
    public static StyleBoxFlat Panel(Color? bg = null, Color? border = null, int borderW = 1, int radius = 2, int pad = 8)
    {
        // Vertical margins are 0.6 of pad, so pad 8 gives 4.8 on top and bottom and 8 at the
        // sides.
        var s = new StyleBoxFlat
        {
            BgColor = bg ?? PanelBg,
            BorderColor = border ?? new Color(Sumi, 0.7f),
            CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius, CornerRadiusBottomLeft = radius, CornerRadiusBottomRight = radius,
            ContentMarginLeft = pad, ContentMarginRight = pad, ContentMarginTop = pad * 0.6f, ContentMarginBottom = pad * 0.6f,
            ShadowColor = new Color(0, 0, 0, 0.25f), ShadowSize = 3,
        };
        // The border width is set after the initializer because StyleBoxFlat sets all four sides
        // through this call.
        s.SetBorderWidthAll(borderW);
        return s;
    }

    /// <summary>A Label in the HUD "ink over glare" style: paper text with a sumi outline so it reads outdoors.</summary>
    public static Label Label(string text = "", int size = 16, Color? color = null, bool outline = true, bool title = false)
    {
        // Labels ignore the mouse so HUD text never blocks clicks on what lies beneath.
        var l = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        l.AddThemeFontOverride("font", title ? Title : Body);
        l.AddThemeFontSizeOverride("font_size", size);
        // The default color depends on the outline: paper text with an outline for the HUD, plain
        // sumi ink for paper panels.
        l.AddThemeColorOverride("font_color", color ?? (outline ? Ink : Sumi));
        // Outline thickness scales with font size at a minimum of 3, so size 16 gives 3 and size
        // 30 gives 6.
        if (outline) { l.AddThemeConstantOverride("outline_size", Mathf.Max(3, size / 5)); l.AddThemeColorOverride("font_outline_color", new Color(Sumi, 0.9f)); }
        return l;
    }

    /// <summary>A plate-style button with a vermilion border on hover.</summary>
    public static Button Button(string text, int size = 20)
    {
        // A width of 0 lets the container size the button, while 44 keeps a fixed minimum height.
        var b = new Button { Text = text, CustomMinimumSize = new Vector2(0, 44) };
        b.AddThemeFontOverride("font", Body);
        b.AddThemeFontSizeOverride("font_size", size);
        b.AddThemeStyleboxOverride("normal", Panel(new Color(0.9f, 0.86f, 0.77f), pad: 8));
        b.AddThemeStyleboxOverride("hover", Panel(new Color(0.97f, 0.94f, 0.87f), Vermilion, 2, pad: 8));
        b.AddThemeStyleboxOverride("pressed", Panel(new Color(0.85f, 0.78f, 0.66f), Vermilion, 2, pad: 8));
        // The focus style reuses the normal fill with a vermilion border, so keyboard focus is
        // visible without looking hovered.
        b.AddThemeStyleboxOverride("focus", Panel(new Color(0.9f, 0.86f, 0.77f), Vermilion, 2, pad: 8));
        b.AddThemeColorOverride("font_color", Sumi);
        b.AddThemeColorOverride("font_hover_color", Vermilion);
        b.AddThemeColorOverride("font_pressed_color", Vermilion);
        b.AddThemeColorOverride("font_focus_color", Sumi);
        return b;
    }

    public static LineEdit Field(string text, int size = 18)
    {
        var e = new LineEdit { Text = text, CustomMinimumSize = new Vector2(260, 38) };
        e.AddThemeFontOverride("font", Body);
        e.AddThemeFontSizeOverride("font_size", size);
        e.AddThemeColorOverride("font_color", Sumi);
        e.AddThemeColorOverride("caret_color", Vermilion);
        e.AddThemeStyleboxOverride("normal", Panel(new Color(1f, 0.98f, 0.94f)));
        e.AddThemeStyleboxOverride("focus", Panel(new Color(1f, 0.98f, 0.94f), Vermilion, 2));
        return e;
    }

    /// <summary>The paper Theme for a UI root hosting our widgets: ink text by default, vermilion hover,
    /// and plate-styled dropdowns.</summary>
    public static Theme PaperTheme()
    {
        // These theme defaults apply only to controls under the root that holds this Theme.
        // Widgets built by Label, Button and Field carry their own overrides, which take
        // precedence.
        var t = new Theme { DefaultFont = Body, DefaultFontSize = 17 };
        // per-type ink text + vermilion hover
        foreach (var type in new[] { "Label", "CheckButton", "OptionButton", "PopupMenu" })
        {
            t.SetColor("font_color", type, Sumi);
            t.SetColor("font_hover_color", type, Vermilion);
        }
        // paper dropdown
        t.SetStylebox("normal", "OptionButton", Panel(new Color(0.9f, 0.86f, 0.77f), pad: 8));
        // These dropdown fills match Button's normal, hover and pressed colors, so both look
        // alike.
        t.SetStylebox("hover", "OptionButton", Panel(new Color(0.97f, 0.94f, 0.87f), Vermilion, 2, pad: 8));
        t.SetStylebox("pressed", "OptionButton", Panel(new Color(0.85f, 0.78f, 0.66f), Vermilion, 2, pad: 8));
        t.SetStylebox("panel", "PopupMenu", Panel(new Color(0.97f, 0.94f, 0.87f)));
        return t;
    }

    /// <summary>Stretches a control over its parent and lets mouse input pass through.</summary>
    public static T FullRect<T>(T c) where T : Control { c.SetAnchorsPreset(Control.LayoutPreset.FullRect); c.MouseFilter = Control.MouseFilterEnum.Ignore; return c; }

    /// <summary>Mono time readout, e.g. 65 → "1:05".</summary>
    public static string Time(float seconds) { if (seconds < 0 || float.IsInfinity(seconds)) seconds = 0; var s = Mathf.CeilToInt(seconds); return $"{s / 60}:{s % 60:00}"; }
}
