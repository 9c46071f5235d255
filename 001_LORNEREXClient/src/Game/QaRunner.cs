using Godot;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;

namespace LORNEREX.Client.Game;

/// Optional, arg-driven automation for hands-off (agent) test runs. All off unless asked:
///   --duration <s>       quit cleanly after <s> seconds (0 = run until quit)
///   --shots <dir>        save the framebuffer as PNG to <dir> every --shot-every s
///   --log-net            one-line JSON net/perf snapshot per second on stdout
///   --perf-out <path>    while running: release the VSync/FPS caps (so the frame-time samples
///                        reflect the costs, not the monitor cap), sample _Process deltas; on
///                        quit write avg/p50/p95/p99 + RenderingServer draw-call/primitive and
///                        memory counters + a network snapshot as JSON. The repeatable benchmark path.
public partial class QaRunner : Node
{
    private readonly GameSession _s;
    private double _t, _inGameT;   // wall clock since launch / accumulated in-match (perf excludes pre/post match)
    private double _nextShot;
    private double _nextLog = 1;
    private ulong _lastUsec;
    private int _shotIndex;
    private readonly List<float> _frameMs = new();   // _Process dt samples → avg/p50/p95/p99
    private bool _quitting;

    private const double PerfWarmup = 5;   // seconds of in-match play before timing samples start (warm-up excluded)

    public QaRunner(GameSession s) => _s = s;

    public override void _Ready()
    {
        if (_s.Config.ShotsDir != null)
            Directory.CreateDirectory(_s.Config.ShotsDir);
        _nextShot = _s.Config.ShotEvery;
        if (_s.Config.PerfOut != null)
        {
            // Measure the game, not the monitor refresh: with V-Sync on every frame blocks to
            // the display signal regardless of actual cost; with it off, dt reflects what the
            // client really spends per frame.
            DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
            Godot.Engine.MaxFps = 0;
        }
    }

    public override void _Process(double delta)
    {
        if (_quitting)   // Quit already requested; ignore further ticks.
            return;
        ulong now = Godot.Time.GetTicksUsec();
        // The first frame has no previous timestamp, so it keeps the engine delta instead of a
        // bogus interval from zero.
        if (_lastUsec != 0)
            delta = (now - _lastUsec) / 1e6;   // real frame time beats the smoothed engine delta
        _lastUsec = now;
        _t += delta;
        // A duration of 0 or less disables the timed quit.
        if (_s.Config.Duration > 0 && _t >= _s.Config.Duration)
        {
            Finish();
            return;
        }
        bool inGame = _s.WorldView != null && _s.HasLocalState;   // match running (not menus/loading/end-screen)
        if (inGame)
            _inGameT += delta;
        // Only in-match frames past the warm-up are sampled, so loading hitches and menus don't
        // skew the percentiles.
        if (inGame && _inGameT > PerfWarmup)
            _frameMs.Add((float)(delta * 1000.0));
        if (_s.Config.ShotsDir != null && inGame && _t >= _nextShot)
        {
            // Scheduled from the current time, not the previous target, so a long frame delays
            // later shots instead of firing a burst to catch up.
            _nextShot = _t + _s.Config.ShotEvery;
            Image img = GetViewport().GetTexture().GetImage();
            string p = System.IO.Path.Combine(_s.Config.ShotsDir, $"shot_{_shotIndex++:D3}.png");
            img.SavePng(p);
        }
        if (_s.Config.LogNet && _t >= _nextLog)
        {
            // Snapshot errors are caught and logged so one bad read can't break the per-second
            // loop.
            _nextLog = _t + 1;
            // Skip before the connection handshake completes — early samples have RTT 0 etc.
            // and would pollute recording telemetry with garbage.
            if (_s.Client != null && _s.Client.Welcomed)
            {
                try { Console.WriteLine("[net] " + JsonSerializer.Serialize(NetSnapshot())); }
                catch (Exception e) { Console.WriteLine("[net] error " + e.Message); }
                Console.Out.Flush();
            }
        }
    }

    /// Round for the JSON reports so files stay deterministic/diffable — float formatting
    /// otherwise prints full shortest-roundtrip digits.
    private static double R(double v, int digits = 2) => double.IsFinite(v) ? Math.Round(v, digits) : 0;

    private Dictionary<string, object> NetSnapshot()
    {
        var c = _s.Client;
        var st = c.Stats;
        var d = new Dictionary<string, object>
        {
            ["t"] = Math.Round(_t, 1),
            ["fps"] = Godot.Engine.GetFramesPerSecond(),
            ["rtt"] = st.RttMs, ["loss"] = R(st.LossPercent),
            ["kbIn"] = Math.Round(st.BytesInPerSec / 1024.0, 1), ["kbOut"] = Math.Round(st.BytesOutPerSec / 1024.0, 1),
            ["snaps"] = st.SnapshotsPerSec,
            ["corr"] = st.CorrectionsPerSec, ["corrAvg"] = R(st.AvgCorrection, 3),
            ["corrMax"] = R(st.MaxCorrection, 3),
            ["extrap"] = st.ExtrapolatingEntities, ["unacked"] = st.UnackedInputs, ["srvQ"] = st.ServerInputQueue,
            ["remotes"] = st.Remotes,
            ["phase"] = c.MatchInfo.Phase.ToString(), ["alive"] = c.MatchInfo.AlivePlayers,
            ["life"] = c.Predicted.Life.ToString(), ["hp"] = R(c.Predicted.Health, 0),
            ["weapon"] = c.Predicted.Weapon.ToString(),
            ["mode"] = c.Autopilot?.Current.ToString() ?? "human",
        };
        // Server counters exist only when this process also hosts the server.
        if (_s.Host != null)
        {
            var ss = _s.Host.Server.Stats;
            d["srvTickMs"] = R(ss.TickMsAvg, 3); d["srvTickMax"] = R(ss.TickMsMax);
            d["srvKbOut"] = Math.Round(ss.BytesOutPerSec / 1024.0, 1);
        }
        return d;
    }

    private void Finish()
    {
        // Set first so that frames arriving before Quit takes effect can't call Finish again.
        _quitting = true;
        try
        {
            // A failed perf write is logged but still lets the process quit, so automated runs
            // never hang.
            if (_s.Config.PerfOut != null)
                WritePerf(_s.Config.PerfOut);
        }
        catch (Exception e) { Console.WriteLine("[perf] error " + e.Message); }
        GetTree().Quit();
    }

    private void WritePerf(string path)
    {
        float[] sorted = _frameMs.OrderBy(x => x).ToArray();
        // Nearest-rank percentile: with 200 samples, P(0.95) reads index 190 and P(0.99) index
        // 198; the Min keeps q=1 in range, and an empty list gives 0.
        float P(double q) => sorted.Length == 0 ? 0 : sorted[Math.Min(sorted.Length - 1, (int)(q * sorted.Length))];
        var d = new Dictionary<string, object>
        {
            ["frames"] = sorted.Length,
            ["avgMs"] = sorted.Length == 0 ? 0 : Math.Round(sorted.Average(), 3),
            ["p50Ms"] = Math.Round(P(0.50), 3), ["p95Ms"] = Math.Round(P(0.95), 3),
            ["p99Ms"] = Math.Round(P(0.99), 3), ["maxMs"] = sorted.Length == 0 ? 0 : Math.Round(sorted[^1], 3),
            // render-work counters at the final frame
            ["drawCalls"] = RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TotalDrawCallsInFrame),
            ["primitives"] = RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TotalPrimitivesInFrame),
            ["videoMemMB"] = Math.Round(RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.VideoMemUsed) / 1048576.0, 1),
            ["staticMemMB"] = Math.Round(OS.GetStaticMemoryUsage() / 1048576.0, 1),
            ["quality"] = _s.Config.Quality.ToString(),
            ["characters"] = _s.Client.Remotes.Count + 1,
            ["net"] = NetSnapshot(),
            ["gpu"] = RenderingServer.GetVideoAdapterName(),
        };
        // GetFullPath first so a bare file name still yields a directory to create.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
        Console.Out.Flush();
        Console.WriteLine($"[perf] avg {d["avgMs"]} ms p99 {d["p99Ms"]} ms draws {d["drawCalls"]} → {path}");
    }
}
