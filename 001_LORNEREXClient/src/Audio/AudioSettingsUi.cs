/*
 * Builds one labeled row per audio bus inside the given container, each holding a slider that
 * starts at the bus's stored volume.
 */
using Godot;

namespace LORNEREX.Client.Audio;

/// <summary>The settings screen's Sound tab: one slider per bus, live → save.</summary>
public static class AudioSettingsUi
{
    public static void AddTo(Container parent)
    {
        // Each bus string is the key looked up in AudioBuses.Volumes and passed to AudioBuses.Set.
        foreach (var (bus, label) in new (string bus, string label)[]
        {
            ("Master", "Master volume"), ("SFX", "Effects"), ("Ambience", "Ambience"),
            ("Music", "Music"), ("UI", "Interface"),
        })
        {
            var row = new HBoxContainer();
            var l = new Label { Text = label, CustomMinimumSize = new Vector2(130, 0) };
            // The 0 to 1 range in 0.05 steps gives 21 positions per bus.
            var s = new HSlider { MinValue = 0, MaxValue = 1, Step = 0.05, Value = AudioBuses.Volumes[bus], SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            s.ValueChanged += v => AudioBuses.Set(bus, (float)v);
            // Volume changes take effect live while dragging, but are written out only once, when
            // the drag ends.
            s.DragEnded += _ => AudioBuses.Save();
            row.AddChild(l); row.AddChild(s); parent.AddChild(row);
        }
    }
}
