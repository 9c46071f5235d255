using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LORNEREX.Client.Tools;

/// Captures frame and GPU render metrics per segment and writes them as a
/// CSV of samples plus a JSON summary next to it.
public partial class PerfRecorder : Node
{
    private double _t;
    private int _skip;
    private int _lastDrawn;
    private Rid _viewport;
    public float WarmupSeconds { get; set; } = 2f;
    /// Frames re-sampled without a new renderer draw. Reported separately
    /// rather than pooled in — otherwise an idle interval manufactures
    /// arbitrarily many zero-cost samples from one real event.
    public int UnrenderedFrames { get; private set; }
    public string Segment { get; set; } = "";
    private readonly List<Sample> _samples = [];

    private readonly record struct Sample(double T, double FrameMs, double GpuMs,
        double CpuRenderMs, int DrawCalls, int Primitives, int Objects, string Segment);

    public override void _Ready()
    {
        _viewport = GetViewport().GetViewportRid();
        // Measurement must be enabled on this viewport before the GPU and CPU render times read in
        // _Process are reported.
        RenderingServer.ViewportSetMeasureRenderTime(_viewport, true);
    }

    /// Excludes at least the next n frames from sampling.
    public void SkipFrames(int n) => _skip = Math.Max(_skip, n);

    public override void _Process(double delta)
    {
        // Time keeps accumulating during skipped frames, so skips also count toward the warmup.
        _t += delta;
        // Draw counter: ticks only for each new frame the renderer actually
        // draws. Samples with an unchanged count are our own extra ticks
        // and are counted as unrendered instead of sampled.
        int drawn = Engine.GetFramesDrawn();
        // _lastDrawn is updated before the skip and warmup returns. The first frame after them
        // compares against the previous tick, not a stale count.
        bool renderAdvanced = drawn != _lastDrawn;
        _lastDrawn = drawn;
        // Frames requested via SkipFrames are dropped so they do not drag
        // the tail percentile.
        if (_skip > 0)
        {
            _skip--;
            return;
        }
        if (_t < WarmupSeconds)
            return;
        if (!renderAdvanced)
        {
            UnrenderedFrames++;
            return;
        }
        _samples.Add(new Sample(
            _t,
            delta * 1000.0,
            RenderingServer.ViewportGetMeasuredRenderTimeGpu(_viewport),
            RenderingServer.ViewportGetMeasuredRenderTimeCpu(_viewport),
            (int)Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame),
            (int)Performance.GetMonitor(Performance.Monitor.RenderTotalPrimitivesInFrame),
            (int)Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame),
            Segment));
    }

    public string Summary(string extra = "")
    {
        if (_samples.Count == 0)
            return "no samples";
        // Sorted copies are needed for Pct. frames[^1] is then the maximum.
        double[] frames = _samples.Select(s => s.FrameMs).OrderBy(x => x).ToArray();
        double[] gpu = _samples.Select(s => s.GpuMs).OrderBy(x => x).ToArray();
        // Placeholder 14 is appended last but printed second, so new arguments must keep their
        // indices in step.
        return string.Format(CultureInfo.InvariantCulture,
            "frames={0} unrendered={14} avg={1:F2}ms ({2:F0} fps) p50={3:F2} p95={4:F2} p99={5:F2} max={6:F2}"
            + " gpu_avg={7:F2} gpu_p99={8:F2} draws_avg={9:F0} draws_max={10}"
            + " prims_avg={11:F0} vram={12:F0}MB {13}",
            frames.Length, frames.Average(), 1000.0 / frames.Average(),
            Pct(frames, 0.50), Pct(frames, 0.95), Pct(frames, 0.99), frames[^1],
            gpu.Average(), Pct(gpu, 0.99),
            _samples.Average(s => s.DrawCalls), _samples.Max(s => s.DrawCalls),
            _samples.Average(s => s.Primitives),
            Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed) / 1048576.0,
            extra, UnrenderedFrames);
    }

    /// One CSV row per sample; the JSON holds overall stats plus stats per
    /// distinct Segment.
    /// Frame intervals on a capped display pile up at multiples of the
    /// refresh period (16.67 / 33.34 / 50); an average over those
    /// samples is an average of the VSync cap, not of the work, so the
    /// cap is detected and its fraction reported.
    public void Write(string csvPath, Dictionary<string, string> meta)
    {
        // The path is made absolute first, so a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(csvPath))!);
        StringBuilder csv = new("t,frame_ms,gpu_ms,cpu_render_ms,draw_calls,primitives,objects,segment\n");
        foreach (Sample s in _samples)
            csv.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "{0:F3},{1:F3},{2:F3},{3:F3},{4},{5},{6},{7}",
                s.T, s.FrameMs, s.GpuMs, s.CpuRenderMs, s.DrawCalls, s.Primitives, s.Objects, s.Segment));
        File.WriteAllText(csvPath, csv.ToString());
        // The CSV, header only when empty, is always written. Only the JSON depends on having
        // samples.
        if (_samples.Count == 0)
        {
            // A run that never logged a frame gets no JSON summary.
            return;
        }

        Godot.Collections.Dictionary json = [];
        // Meta keys are written first, so a stat with the same name overwrites them.
        foreach ((string k, string v) in meta) json[k] = v;
        void Stat(string prefix, IEnumerable<double> values)
        {
            double[] a = values.OrderBy(x => x).ToArray();
            json[prefix + "_avg"] = a.Average();
            json[prefix + "_p50"] = Pct(a, 0.50);
            json[prefix + "_p95"] = Pct(a, 0.95);
            json[prefix + "_p99"] = Pct(a, 0.99);
            json[prefix + "_max"] = a[^1];
        }
        Stat("frame_ms", _samples.Select(s => s.FrameMs));
        Stat("gpu_ms", _samples.Select(s => s.GpuMs));
        Stat("cpu_render_ms", _samples.Select(s => s.CpuRenderMs));
        Stat("draw_calls", _samples.Select(s => (double)s.DrawCalls));
        Stat("primitives", _samples.Select(s => (double)s.Primitives));
        // Refresh rates below 30 Hz, including a zero or negative report, are floored to 30 Hz. So
        // 60 Hz gives 16.67 ms and anything under 30 Hz gives 33.33 ms.
        double refreshMs = 1000.0 / Math.Max(30.0, DisplayServer.ScreenGetRefreshRate());
        json["refresh_ms"] = refreshMs;
        // Only samples within 0.2 ms of one refresh period count as capped. Intervals at 2× or 3×
        // the period stay in the uncapped set.
        var uncapped = _samples.Where(s => Math.Abs(s.FrameMs - refreshMs) > 0.2).Select(s => s.FrameMs).ToList();
        // For example, 900 of 1000 samples on the cap gives 0.9. The earlier return guarantees the
        // divisor is non-zero.
        json["capped_fraction"] = 1.0 - (double)uncapped.Count / _samples.Count;
        // Stats over the samples that were NOT sitting on the cap, next
        // to the headline numbers so a capped cell is still usable.
        if (uncapped.Count > 10) Stat("uncapped_frame_ms", uncapped);
        json["frames"] = _samples.Count;
        json["unrendered_frames"] = UnrenderedFrames;
        json["video_mem_mb"] = Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed) / 1048576.0;
        json["static_mem_mb"] = Performance.GetMonitor(Performance.Monitor.MemoryStatic) / 1048576.0;
        // Managed heap, not OS RSS.
        json["managed_mem_mb"] = GC.GetTotalMemory(false) / 1048576.0;
        Godot.Collections.Dictionary segments = [];
        foreach (var group in _samples.GroupBy(s => s.Segment))
        {
            double[] f = group.Select(s => s.FrameMs).OrderBy(x => x).ToArray();
            segments[group.Key] = new Godot.Collections.Dictionary
            {
                ["frame_ms_avg"] = f.Average(),
                ["frame_ms_p99"] = f[Math.Clamp((int)(0.99 * (f.Length - 1)), 0, f.Length - 1)],
                ["gpu_ms_avg"] = group.Average(s => s.GpuMs),
                ["draw_calls_avg"] = group.Average(s => s.DrawCalls),
            };
        }
        json["segments"] = segments;
        File.WriteAllText(Path.ChangeExtension(csvPath, ".json"),
            Json.Stringify(json, "  "));
    }

    /// <summary>
    /// Nearest-rank percentile by floored index, with no interpolation. For 100 sorted samples,
    /// p=0.99 gives (int)(0.99*99)=98, the second-largest value. The array must be sorted and
    /// non-empty, or the index is out of range.
    /// </summary>
    internal static double Pct(double[] a, double p)
        => a[Math.Clamp((int)(p * (a.Length - 1)), 0, a.Length - 1)];
}
