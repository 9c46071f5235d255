/*
 * Keeps up to seven colored lines, newest on top, each expiring after seven seconds; Add and Tick
 * request a redraw and _Draw stacks them right-aligned.
 */
using System.Collections.Generic;
using Godot;

namespace LORNEREX.Client.UI;

public partial class KillFeed : HudWidget
{
    private const float Life = 7f;
    private readonly List<(string text, Color c, float t)> _items = new();

    public void Add(string text, Color c)
    {
        _items.Insert(0, (text, c, Life));
        // New entries go in at index 0, so trimming the end discards the oldest.
        if (_items.Count > 7) _items.RemoveAt(_items.Count - 1);
        QueueRedraw();
    }
    public void Tick(float dt)
    {
        for (var i = _items.Count - 1; i >= 0; i--) { var it = _items[i]; it.t -= dt; if (it.t <= 0) _items.RemoveAt(i); else _items[i] = it; }
        QueueRedraw();
    }
    public override void _Draw()
    {
        float y = 18;
        foreach (var (text, c, t) in _items)
        {
            // Alpha equals the seconds left, capped at 1, so a line fades over its final second.
            var col = c; col.A = Mathf.Clamp(t / 1.0f, 0, 1);
            Text(new Vector2(0, y), text, 16, col, HorizontalAlignment.Right, Size.X);
            y += 22;
        }
    }
}
