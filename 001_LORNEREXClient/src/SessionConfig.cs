using LORNEREX.Client.World;
using LORNEREX.Net;

namespace LORNEREX.Client;

/// <summary>Everything a launch request needs, resolved from CLI/launch flags.</summary>
public sealed class SessionConfig
{
    public SessionMode Mode;
    public string Address = "127.0.0.1";
    public int Port = Protocol.DefaultPort;
    public string Name = "Knight";
    public string Squad = "alpha";
    public int Seed = 1337, Bots = 59;
    public float Warmup = 30, ZoneScale = 1.0f;
    public bool Autoplay;
    public WorldView.QualityLevel Quality = WorldView.QualityLevel.Medium;
    public bool FirstPerson, SpectateCam;
    public string? ShotsDir;
    public float ShotEvery = 5, Duration;               // capture cadence (s); auto-stop after Duration (0=run forever)
    public string? PerfOut;                              // perf output path (resolved vs PWD)
    public bool LogNet;                                  // enable network diagnostics
    public int SimLatencyMs;                              // artificial one-way latency
    public int SimLossPercent;                            // artificial packet-loss %

    public static SessionConfig FromArgs(Args a)
    {
        // Mode precedence is connect, then sandbox, then yard, then host, so "--connect" wins when
        // several are given. Sandbox and yard default to 3 bots, other modes to 59.
        var c = new SessionConfig
        {
            Mode = a.Has("connect") ? SessionMode.Join : a.Has("sandbox") ? SessionMode.Sandbox : a.Has("yard") ? SessionMode.Yard : SessionMode.Host,
            Port = a.Int("port", Protocol.DefaultPort), Name = a.Get("name", "Knight"), Squad = a.Get("squad", "alpha"),
            Seed = a.Int("seed", 1337), Bots = a.Int("bots", (a.Has("sandbox") || a.Has("yard")) ? 3 : 59),
            Warmup = a.Float("warmup", 30f), ZoneScale = a.Float("zone-scale", 1f),
            Autoplay = a.Has("autoplay"), Quality = WorldView.ParseQuality(a.Get("quality")), FirstPerson = a.Has("fp"),
            SpectateCam = a.Has("spectate-cam"), ShotsDir = OutPath(a.Get("shots")), ShotEvery = a.Float("shot-every", 5f),
            Duration = a.Float("duration", 0f), PerfOut = OutPath(a.Get("perf-out")),
            LogNet = a.Has("log-net"), SimLatencyMs = a.Int("sim-latency", 0), SimLossPercent = a.Int("sim-loss", 0),
        };
        // A value after "--connect" overrides "--port" when it carries a port. A port that fails
        // to parse keeps the "--port" value.
        var connect = a.Get("connect");                  // `host:port` (or just host)
        if (connect is { Length: > 0 })
        {
            var i = connect.LastIndexOf(':');
            // When i is 0, as in ":9000", the check fails and the whole string becomes the
            // address.
            if (i > 0) { c.Address = connect[..i]; c.Port = int.TryParse(connect[(i + 1)..], out var p) ? p : c.Port; }
            else c.Address = connect;
        }
        return c;
    }

    /// <summary>Resolve a (possibly relative) path against the launch cwd (PWD) so relative shot/perf dirs land
    /// where the user ran from.</summary>
    internal static string? OutPath(string? p)
    {
        // Null, empty and rooted paths are returned unchanged. Only relative paths are resolved.
        if (string.IsNullOrEmpty(p) || System.IO.Path.IsPathRooted(p)) return p;
        var pwd = System.Environment.GetEnvironmentVariable("PWD");
        // If PWD is unset, the relative path is left for the process working directory to resolve.
        return string.IsNullOrEmpty(pwd) ? p : System.IO.Path.GetFullPath(System.IO.Path.Combine(pwd, p));
    }
}
