using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LORNEREX.Client.World;
using LORNEREX.Sim;
using Godot;

namespace LORNEREX.Client.Tools;

/// <summary>
/// Materialises the deterministic world (LORNEREX.Sim) and flies a camera over it.
///
/// Automation surface:
/// <code>
///   --seed=N              --quality=Low|Medium|High
///   --screenshot=PATH     save one PNG after 90 frames
///   --shots=DIR           screenshot every flythrough shot, then quit
///   --perf-out=PATH       per-frame timings for the run
///   --duration=SECONDS    quit after this long (else: flythrough duration, or never)
///   --flythrough          follow the scripted camera route
///   --pose=x,y,z,tx,ty,tz place the camera manually
///   --poi=NAME[,DIST,H]   aim at the named POI (prefix match, or a kind: Town, Dungeon…)
///   --no-zone             hide the preview safe-zone marker
///   --resolution=WxH      window size
///   --fullscreen          fullscreen window (--exclusive: exclusive fullscreen)
///   --stylized            force the stylized render path
/// </code>
/// Keys while running: F1/F2/F3 quality, F4 stats, Tab capture mouse, WASD/QE fly,
/// Shift fast, G walk, Esc quit.
/// </summary>
public partial class WorldPreview : Node3D
{
    private Args _args = null!;
    private WorldView _world = null!;
    private FlyCamera _cam = null!;
    private PerfRecorder _perf = null!;
    private Flythrough? _fly;
    private Label _stats = null!;

    private double _elapsed;
    private int _frame;
    private float _duration;
    private string? _shotsDir;
    private readonly HashSet<string> _shotsTaken = new();
    private readonly Queue<(string Path, int Frame)> _pendingShots = new();
    private string? _screenshot;
    private string? _perfOut;
    private long _genMs, _buildMs;
    private bool _finishing;

    public override void _Ready()
    {
        _args = Args.FromOS();
        int seed = _args.Int("seed", 1337);
        var quality = WorldView.ParseQuality(_args.Get("quality"));
        _duration = _args.Float("duration", 0f);
        _perfOut = SessionConfig.OutPath(_args.Get("perf-out"));
        _screenshot = SessionConfig.OutPath(_args.Get("screenshot"));
        _shotsDir = SessionConfig.OutPath(_args.Get("shots"));
        if (_shotsDir != null) Directory.CreateDirectory(_shotsDir);

        // Optional window size, given as WIDTHxHEIGHT.
        var res = _args.Get("resolution");
        if (res != null)
        {
            var p = res.Split('x');
            // Input with any other shape is ignored. Non-numeric parts make int.Parse throw.
            if (p.Length == 2)
                DisplayServer.WindowSetSize(new Vector2I(int.Parse(p[0]), int.Parse(p[1])));
        }
        if (_args.Has("fullscreen"))
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
        // If both flags are given, exclusive fullscreen wins because it is applied last.
        if (_args.Has("exclusive"))
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.ExclusiveFullscreen);

        // Benchmarks must not be capped by the display refresh rate.
        if (_perfOut != null)
        {
            DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
            // A value of 0 removes the engine frame cap, so frame times reflect rendering cost
            // alone.
            Engine.MaxFps = 0;
        }
        // Keep the window above others during capture and benchmark runs.
        if (_perfOut != null || _shotsDir != null || _screenshot != null)
            DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.AlwaysOnTop, true);

        // Benchmark arm: force the stylized path.
        WorldView.ForceStylized = _args.Has("stylized");

        var sw = Stopwatch.StartNew();
        var map = WorldMap.Generate(seed);
        _genMs = sw.ElapsedMilliseconds;
        sw.Restart();
        _world = new WorldView { Name = "World" };
        AddChild(_world);
        _world.Build(map, quality);
        _buildMs = sw.ElapsedMilliseconds;
        GD.Print($"[WorldPreview] screen={DisplayServer.ScreenGetSize()} scale={DisplayServer.ScreenGetScale()} window={DisplayServer.WindowGetSize()} vsync={DisplayServer.WindowGetVsyncMode()} refresh={DisplayServer.ScreenGetRefreshRate()}");
        GD.Print($"[WorldPreview] seed={seed} gen={_genMs}ms build={_buildMs}ms ({_world.BuildReport})");

        // The far plane follows the world's view distance, so geometry beyond it is clipped.
        _cam = new FlyCamera { Map = map, Near = 0.1f, Far = _world.ViewDistance, Fov = 75, Name = "Camera" };
        AddChild(_cam);
        _cam.MakeCurrent();

        // Start the fly a touch low over the spawn point, facing the region. The world names no
        // spawn POI, so the first one stands in.
        var spawn = map.Pois[0];
        _cam.Position = GdConv.ToGd(spawn.Center) + new Vector3(0, 40, 90);
        _cam.LookYawPitch(0f, -0.35f);

        // Show the preview safe zone: a disc placed past the spawn point,
        // on the side facing the world centre.
        if (!_args.Has("no-zone"))
        {
            // The small X offset keeps the vector non-zero when the spawn sits exactly at the
            // world centre, since normalising a zero vector gives NaN.
            var towardCentre = System.Numerics.Vector3.Normalize(
                new System.Numerics.Vector3(-spawn.Center.X, 0, -spawn.Center.Z)
                + new System.Numerics.Vector3(0.001f, 0, 0));
            // The disc centre lies 365 units past the spawn towards the world centre; no next ring.
            var centre = spawn.Center + towardCentre * 365f;
            _world.SetZone(centre, 400f, 0f, centre);
        }

        if (_args.Get("pose") is { } pose)
        {
            var fields = pose.Split(',');
            // Any pose that does not have exactly six fields is ignored and the default spawn view
            // is kept.
            if (fields.Length == 6)
            {
                // The invariant culture makes "." the decimal point whatever the system locale is.
                var v = Array.ConvertAll(fields, s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture));
                AimAt(new Vector3(v[0], v[1], v[2]), new Vector3(v[3], v[4], v[5]));
            }
        }
        if (_args.Get("poi") is { } wanted)
        {
            var parts = wanted.Split(',');
            // The first POI whose name contains the text, or whose kind equals it, is chosen, so a
            // kind name such as Town picks the first POI of that kind in list order.
            var poi = map.Pois.FirstOrDefault(p => p.Name.Contains(parts[0], StringComparison.OrdinalIgnoreCase)
                                                || p.Kind.ToString().Equals(parts[0], StringComparison.OrdinalIgnoreCase));
            if (poi != null)
            {
                float dist = parts.Length > 1 ? float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : 50f;
                float height = parts.Length > 2 ? float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture) : 20f;
                var tgt = GdConv.ToGd(poi.Center);
                // The camera sits diagonally off the POI, 0.7·dist along both X and Z (about
                // 0.99·dist horizontally), and looks at a point 6 units above the POI centre.
                AimAt(tgt + new Vector3(dist * 0.7f, height, dist * 0.7f), tgt + new Vector3(0, 6, 0));
            }
        }
        if (_args.Has("flythrough"))
        {
            _fly = new Flythrough(map);
            _cam.Manual = false;
            // With no explicit duration, the run ends when the route ends; an explicit --duration
            // overrides this.
            if (_duration <= 0) _duration = _fly.TotalDuration;
        }

        _perf = new PerfRecorder { Name = "Perf" };
        AddChild(_perf);

        var layer = new CanvasLayer();
        AddChild(layer);
        _stats = new Label { Position = new Vector2(10, 8) };
        _stats.AddThemeColorOverride("font_color", Colors.White);
        _stats.AddThemeColorOverride("font_outline_color", Colors.Black);
        _stats.AddThemeConstantOverride("outline_size", 4);
        layer.AddChild(_stats);
    }

    private void AimAt(Vector3 from, Vector3 to)
    {
        _cam.Position = from;
        var d = to - from;
        // Yaw is measured with -Z as forward, matching Godot's camera convention; pitch is the
        // elevation angle above the horizontal plane.
        _cam.LookYawPitch(Mathf.Atan2(-d.X, -d.Z), Mathf.Atan2(d.Y, new Vector2(d.X, d.Z).Length()));
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is not InputEventKey { Pressed: true, Echo: false } k) return;
        switch (k.Keycode)
        {
            case Key.Escape: Finish(); break;
            case Key.F1: SetQuality(WorldView.QualityLevel.Low); break;
            case Key.F2: SetQuality(WorldView.QualityLevel.Medium); break;
            case Key.F3: SetQuality(WorldView.QualityLevel.High); break;
            case Key.F4: _stats.Visible = !_stats.Visible; break;
        }
    }

    private void SetQuality(WorldView.QualityLevel q)
    {
        _world.SetQuality(q);
        // Quality changes can alter view distance, so the far plane is reset to match it.
        _cam.Far = _world.ViewDistance;
    }

    public override void _Process(double delta)
    {
        // Flushing first, before the frame number advances, gives shots queued on earlier frames
        // the chance to save before any new ones are queued.
        FlushShots();
        _elapsed += delta;
        _frame++;

        if (_fly != null)
        {
            var p = _fly.Evaluate((float)_elapsed);
            _cam.Position = p.Position;
            _cam.LookYawPitch(p.Yaw, p.Pitch);
            var seg = _fly.Segments[p.Segment];
            _perf.Segment = seg.Name;
            if (_shotsDir != null)
                foreach (float at in seg.ShotsAt)
                    if (p.Fraction >= at && _shotsTaken.Add($"{seg.Name}_{(int)(at * 100):D2}"))
                        TakeShot(System.IO.Path.Combine(_shotsDir, $"{_world.Quality.ToString().ToLowerInvariant()}_{seg.Name}_{(int)(at * 100):D2}.png"));
        }

        // Waiting 90 frames lets the world settle before the single screenshot is captured.
        if (_screenshot != null && _frame == 90)
            TakeShot(_screenshot);

        // Stats are refreshed every 10th frame to cut down text updates.
        if (_frame % 10 == 0 && _stats.Visible)
        {
            var pos = _cam.Position;
            _stats.Text = $"{Engine.GetFramesPerSecond():F0} fps  {_world.Quality}  draws {Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame):F0}  " +
                          $"prims {Performance.GetMonitor(Performance.Monitor.RenderTotalPrimitivesInFrame) / 1000:F0}k  " +
                          $"pos ({pos.X:F0},{pos.Y:F0},{pos.Z:F0})  {_perf.Segment}\n" +
                          $"F1/F2/F3 quality · Tab mouse · WASD/QE · Shift fast · G walk · Esc quit";
        }

        // A duration of zero or less means the run never ends on its own.
        if (_duration > 0 && _elapsed >= _duration) Finish();
    }

    /// <summary>
    /// Queues a screenshot to be saved on a later frame and has the perf
    /// recorder skip the next few frames around the capture.
    /// </summary>
    private void TakeShot(string path)
    {
        // Saving a PNG stalls the frame, so the frames around a capture are kept out of the timing
        // data.
        _perf.SkipFrames(3);
        _pendingShots.Enqueue((path, Engine.GetFramesDrawn()));
    }

    /// <summary>
    /// Saves queued screenshots once further frames have been drawn after they
    /// were queued. <paramref name="force"/> is for quitting, when no further
    /// frames come.
    /// </summary>
    private void FlushShots(bool force = false)
    {
        // A shot queued on frame N is saved only once frame N+2 has been drawn, so the viewport
        // texture already holds the pose set when it was queued; with force set, anything still
        // queued is saved from whatever the texture holds now.
        while (_pendingShots.Count > 0 && (force || Engine.GetFramesDrawn() > _pendingShots.Peek().Frame + 1))
        {
            var (path, _) = _pendingShots.Dequeue();
            if (force) GD.PrintErr($"[WorldPreview] warning: {path} captured without a fresh frame");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var image = GetViewport().GetTexture().GetImage();
            var err = image.SavePng(path);
            GD.Print($"[WorldPreview] screenshot {path} {err} frames_drawn={Engine.GetFramesDrawn()} size={image.GetSize()}");
        }
    }

    private void Finish()
    {
        // Escape, the duration check and repeated key presses can all reach this point; the flag
        // makes the flush, summary, file write and quit happen only once.
        if (_finishing) return;
        _finishing = true;
        // No further frames are drawn after Quit, so pending shots must be written now or they are
        // lost.
        FlushShots(force: true);
        var size = GetViewport().GetVisibleRect().Size;
        var vp = GetViewport();
        var meta = new Dictionary<string, string>
        {
            ["quality"] = _world.Quality.ToString(),
            ["resolution"] = $"{size.X}x{size.Y}",
            ["scale_3d"] = vp.Scaling3DScale.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["gen_ms"] = _genMs.ToString(),
            ["build_ms"] = _buildMs.ToString(),
            ["build_report"] = _world.BuildReport,
            ["adapter"] = RenderingServer.GetVideoAdapterName(),
        };
        var summary = _perf.Summary(
            $"quality={_world.Quality} res={size.X}x{size.Y} scale3d={vp.Scaling3DScale} gen={_genMs}ms build={_buildMs}ms");
        GD.Print("[WorldPreview] SUMMARY " + summary);
        if (_perfOut != null)
        {
            _perf.Write(_perfOut, meta);
            GD.Print("[WorldPreview] wrote " + _perfOut);
        }
        GetTree().Quit();
    }
}
