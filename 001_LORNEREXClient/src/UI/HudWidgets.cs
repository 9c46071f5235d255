/*
 * Draws the world map and provides shared drawing helpers for HUD elements. The static
 * BuildTexture bakes a WorldMap's heights, trees and structures into a 512×512 relief image.
 * SetMap hands MapView that map and texture, and nothing is drawn until both are set. Each frame,
 * _Draw shows a window of the texture and overlays POI names, the zone circles, squadmates and the
 * local player's arrow; in big mode, _Process first resizes the control to a centred square.
 * HudWidget is an abstract base that gives derived widgets outlined text, plain ink text and a
 * progress bar, and ignores mouse input.
 */
using LORNEREX.Client.Character;
using LORNEREX.Client.Game;
using LORNEREX.Sim;
using Godot;

namespace LORNEREX.Client.UI;

/// <summary>
/// Map screen: the generated continent rendered as relief, POI names, the
/// shrink circle, squadmates and the player heading — a small corner inset or a
/// large window over the world.
/// </summary>
public partial class MapView : Control
{
    private readonly GameSession _s;
    private readonly bool _big;
    private const int TexSize = 512;
    private const float MiniWindow = 520f;     // world metres the inset shows
    private WorldMap _map;
    private ImageTexture _tex;

    public MapView(GameSession s, bool big) { _s = s; _big = big; MouseFilter = MouseFilterEnum.Ignore; ClipContents = true; }

    public void SetMap(WorldMap map, ImageTexture tex) { _map = map; _tex = tex; }

    public static ImageTexture BuildTexture(WorldMap map)
    {
        var paper = new Color(0.93f, 0.90f, 0.82f, 1f);
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        // Pixel (c, r) samples the height grid at (2c, 2r), so the image covers every second grid
        // point.
        const int s = 2;
        for (int r = 0; r < TexSize; r++)
            for (int c = 0; c < TexSize; c++)
            {
                int wx = c * s, wz = r * s;
                float h = map.GridHeight(wx, wz);
                Color col;
                if (h < 0)
                {
                    // Water deepens linearly to full depth at -22. For example, h = -11 gives
                    // depth 0.5, a half blend between the two blues.
                    float depth = Mathf.Clamp(-h / 22f, 0f, 1f);
                    col = new Color(0.62f, 0.68f, 0.72f, 1f).Lerp(new Color(0.36f, 0.44f, 0.52f, 1f), depth);
                }
                else
                {
                    // e normalises land height against 90. The green lowland tint weight is 1 -
                    // 3e, so it is gone by h = 30, while the rock blend keeps growing to e = 1.
                    float e = Mathf.Clamp(h / 90f, 0f, 1f);
                    col = paper.Lerp(new Color(0.80f, 0.83f, 0.72f, 1f), Mathf.Clamp(1f - e * 3f, 0f, 1f) * 0.6f);
                    col = col.Lerp(new Color(0.42f, 0.40f, 0.37f, 1f), Mathf.Pow(e, 0.80f) * 0.85f);   // sumi rock in the hills
                    // This draws a band 0.9 high every 12 height units; h > 3 keeps these lines
                    // off the shore.
                    if (Mathf.PosMod(h, 12f) < 0.9f && h > 3f) col = col.Darkened(0.1f);              // contour lines
                    // shade the relief: sun from the NW
                    float dx = map.GridHeight(wx + s, wz) - map.GridHeight(wx - s, wz);
                    float dz = map.GridHeight(wx, wz + s) - map.GridHeight(wx, wz - s);
                    // dx and dz are central differences across two samples. For example, dx + dz =
                    // -4 gives light 1.2, which is clamped to 1.15; ground rising toward +x or +z
                    // comes out darker.
                    float light = Mathf.Clamp(1f + (-dx - dz) * 0.05f, 0.65f, 1.15f);
                    col = new Color(col.R * light, col.G * light, col.B * light, 1f);
                    // The beach tint is applied after shading, so low shores stay light whatever
                    // their slope.
                    if (h < 1.4f) col = col.Lerp(new Color(0.88f, 0.84f, 0.72f, 1f), 0.6f);           // sand beach
                }
                img.SetPixel(c, r, col);
            }
        // trees: faint ink dots
        foreach (var t in map.Trees)
        {
            // This maps world -Half to texel 0, scaled by TexSize / Size. A position at exactly
            // +Half lands on TexSize and is skipped by the bounds check.
            int c = (int)((t.Pos.X + WorldMap.Half) / WorldMap.Size * TexSize), r = (int)((t.Pos.Z + WorldMap.Half) / WorldMap.Size * TexSize);
            if (c < 0 || r < 0 || c >= TexSize || r >= TexSize) continue;
            var tc = t.Kind switch { TreeKinds.Sakura => new Color(0.90f, 0.62f, 0.68f, 1f), TreeKinds.Maple => new Color(0.78f, 0.35f, 0.22f, 1f), TreeKinds.Bamboo => new Color(0.5f, 0.6f, 0.4f, 1f), _ => new Color(0.3f, 0.36f, 0.3f, 1f) };
            // A 45% blend keeps the relief visible under each tree dot.
            img.SetPixel(c, r, img.GetPixel(c, r).Lerp(tc, 0.45f));
        }
        // buildings: small marks, so named places are readable on the map
        foreach (var bx in map.Boxes)
        {
            // Props (rocks, crates, lanterns) are left off so only structures mark named places.
            if (bx.Kind is BoxKind.Rock or BoxKind.Crate or BoxKind.Lantern) continue;
            int c = (int)((bx.Center.X + WorldMap.Half) / WorldMap.Size * TexSize), r = (int)((bx.Center.Z + WorldMap.Half) / WorldMap.Size * TexSize);
            if (c < 0 || r < 0 || c >= TexSize || r >= TexSize) continue;
            // Structures overwrite the pixel outright, so they stay visible over trees.
            img.SetPixel(c, r, new Color(0.62f, 0.20f, 0.15f, 1f));
        }
        return ImageTexture.CreateFromImage(img);
    }

    public override void _Process(double delta)
    {
        if (_big)                                      // the wide screen: a square “washi” tableau
        {
            var vp = GetViewportRect().Size;
            float side = Mathf.Min(vp.X, vp.Y) * 0.86f;
            Size = new Vector2(side, side);
            // Centring uses the size just set, so the square sits in the middle of the viewport.
            Position = (vp - Size) / 2f;
        }
    }

    public override void _Draw()
    {
        if (_map == null || _tex == null) return;
        var me = _s.LocalDisplayed;
        // The big map is centred on the world origin and shows the full Size; the inset follows
        // the player.
        Vector2 center = _big ? Vector2.Zero : new Vector2(me.Pos.X, me.Pos.Z);
        float window = _big ? WorldMap.Size : MiniWindow;
        // For example, a 200 px inset over 520 m gives about 0.385 px per metre.
        float scale = Size.X / window;                 // pixels per metre
        var toScreen = (float x, float z) =>
            Size / 2f + (new Vector2(x, z) - center) * scale;

        // source rect in texture space
        var srcRect = new Rect2((center.X - window / 2f + WorldMap.Half) / WorldMap.Size * TexSize,
                                (center.Y - window / 2f + WorldMap.Half) / WorldMap.Size * TexSize,
                                window / WorldMap.Size * TexSize, window / WorldMap.Size * TexSize);
        // The ocean colour is painted first, under the texture region drawn next.
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.36f, 0.44f, 0.52f, 1f));   // ocean
        DrawTextureRectRegion(_tex, new Rect2(Vector2.Zero, Size), srcRect);

        var font = Ui.Body;
        // POIs: name
        foreach (var poi in _map.Pois)
        {
            var p = toScreen(poi.Center.X, poi.Center.Z);
            // In the inset, a name is skipped only when its centre is more than 40 px outside the
            // frame, so labels straddling the edge still show.
            if (!_big && !new Rect2(Vector2.Zero, Size).Grow(40f).HasPoint(p)) continue;
            int fs = _big ? 14 : 11;
            // The -80 offset with width 160 centres the label on the point; the paper-coloured
            // outline keeps it readable over the relief.
            DrawStringOutline(font, p + new Vector2(-80, 4), poi.Name, HorizontalAlignment.Center, 160, fs, 4, new Color(Ui.Paper, 0.85f));
            DrawString(font, p + new Vector2(-80, 4), poi.Name, HorizontalAlignment.Center, 160, fs, Ui.Sumi);
        }
        // the shrink circle
        var zone = _s.Client.Zone;
        if (zone.Active)
        {
            // The zone centre's Y component is used as the world Z coordinate.
            DrawArc(toScreen(zone.Center.X, zone.Center.Y), zone.Radius * scale, 0, Mathf.Tau, 128, Ui.Vermilion, 2.5f);
            // The target circle is shown only when it is positive and at least 0.5 m smaller than
            // the current circle.
            if (zone.TargetRadius > 0f && zone.TargetRadius < zone.Radius - 0.5f)
                DrawArc(toScreen(zone.TargetCenter.X, zone.TargetCenter.Y), zone.TargetRadius * scale, 0f, Mathf.Tau, 96, new Color(1f, 1f, 1f, 0.95f), 1.5f);
        }
        // squadmates
        foreach (var e in _s.Client.Remotes.Values)
        {
            // Only living squad members are drawn; a downed member is shown in vermilion.
            if (_s.RelationOf(e.Id) != Relation.Squad || e.Render.Life == Life.Dead) continue;
            var p = toScreen(e.Render.Pos.X, e.Render.Pos.Z);
            DrawCircle(p, _big ? 5 : 4, e.Render.Life == Life.Downed ? Ui.Vermilion : Ui.Indigo);
            DrawArc(p, _big ? 5 : 4, 0f, Mathf.Tau, 12, Colors.Black);
        }
        // me: an arrow along the facing direction
        var mp = toScreen(me.Pos.X, me.Pos.Z);
        // The yaw comes from the displayed entity under autopilot, and from local input otherwise.
        float yaw = _s.Client.Autopilot != null ? me.Yaw : _s.Input.Yaw;
        // Yaw 0 gives dir = (0, -1), which points up on screen toward -Z.
        var dir = new Vector2(-Mathf.Sin(yaw), -Mathf.Cos(yaw));
        var perp = new Vector2(-dir.Y, dir.X);
        float L = _big ? 9 : 7;
        var tip = mp + dir * L;
        // The tip sits L ahead, and the two rear corners sit 0.6L behind and 0.6L to each side.
        var pts = new[] { tip, mp - dir * L * 0.6f + perp * L * 0.6f, mp - dir * L * 0.6f - perp * L * 0.6f };
        DrawColoredPolygon(pts, Ui.Vermilion);
        DrawPolyline(new[] { pts[0], pts[1], pts[2], pts[0] }, Ui.Sumi, 1.2f);
        DrawRect(new Rect2(Vector2.Zero, Size), Ui.Sumi, false, 2f);
        // The inset gets an "N" label in its lower-left corner.
        if (!_big) DrawString(font, new Vector2(6, Size.Y - 8), "N", HorizontalAlignment.Left, -1, 12, Ui.Sumi);
    }
}

// ---------------------------------------------------------------------------------- HudWidget

/// <summary>A drawn HUD element.</summary>
public abstract partial class HudWidget : Control
{
    protected static Font F => Ui.Body;
    protected HudWidget() { MouseFilter = MouseFilterEnum.Ignore; }

    protected void Text(Vector2 pos, string s, int size, Color c, HorizontalAlignment align = HorizontalAlignment.Left, float width = -1f)
    {
        // The outline is at least 3 px thick, growing as size / 5, and its alpha follows the text
        // colour's alpha so faded text fades its outline too.
        DrawStringOutline(F, pos, s, align, width, size, Mathf.Max(3, size / 5), new Color(Ui.Sumi, 0.88f * c.A));
        DrawString(F, pos, s, align, width, size, c);
    }
    protected void Ink(Vector2 pos, string s, int size, Color? c = null, HorizontalAlignment align = HorizontalAlignment.Left, float width = -1f, Font font = null)
        => DrawString(font ?? F, pos, s, align, width, size, c ?? Ui.Sumi);
    protected void Bar(Rect2 r, float frac, Color fill, Color? back = null)
    {
        DrawRect(r, back ?? new Color(Ui.Sumi, 0.35f));
        // frac is clamped to 0..1, so overfull values draw a full bar; zero or negative values
        // draw no fill.
        if (frac > 0f) DrawRect(new Rect2(r.Position, new Vector2(r.Size.X * Mathf.Clamp(frac, 0f, 1f), r.Size.Y)), fill);
        DrawRect(r, new Color(Ui.Sumi, 0.6f), false, 1f);
    }
}
