using LORNEREX.Sim;

namespace LORNEREX.Net;

/// <summary>
/// The headless server the client's "Join server" expects: a battle royale on the port and a
/// Dueling Yard on port+1, each with its own telemetry. Flags: --port (7777), --seed, --bots (the
/// battle royale's bot fill), --telemetry PATH (the yard writes PATH with ".yard" before the
/// extension).
/// </summary>
public sealed class DedicatedServer : IDisposable
{
    public readonly ServerHost Battle, Yard;
    /// <summary>The one line saying what listens where.</summary>
    public readonly string Banner;
    private readonly Telemetry _battleLog, _yardLog;

    private DedicatedServer(CliArgs a)
    {
        int port = a.Int("port", Protocol.DefaultPort);
        int seed = a.Int("seed", 1337);
        string? path = a.Str("telemetry", "") is { Length: > 0 } p ? p : null;
        string? yardPath = path is null ? null : Path.ChangeExtension(path, ".yard" + Path.GetExtension(path));

        var world = WorldMap.Generate(seed);
        var br = new MatchOptions { Seed = seed };
        br.FillBotsTo = a.Int("bots", br.FillBotsTo);
        _battleLog = new Telemetry(path);
        _yardLog = new Telemetry(yardPath);
        Battle = Host(new Match(world, br), port, _battleLog);
        Yard = Host(new Match(world, MatchOptions.Arena(seed)), port + 1, _yardLog);
        Banner = $"[server] battle royale on UDP {port} ({br.FillBotsTo} bot fill), Dueling Yard on UDP {port + 1}, seed {seed}"
               + (path is null ? ", no telemetry" : $", telemetry {path} and {yardPath}");
    }

    public static DedicatedServer Start(IEnumerable<string> args) => new(new CliArgs(args));

    private static ServerHost Host(Match match, int port, Telemetry log)
    {
        var host = ServerHost.StartUdp(match, port);
        // Both hooks run on the server thread under its lock, where the match is between ticks.
        host.AfterTick = s => { if (s.Match.Tick % SimConst.TickRate == 0) log.ServerSecond(s); };
        host.Server.OnEvent = e =>
        {
            log.Event(match, e);
            if (e.Kind == EventKind.MatchWon) { log.Summary(match); log.ResetMatch(); }
        };
        return host;
    }

    public void Dispose()
    {
        Battle.Dispose();
        Yard.Dispose();
        _battleLog.Dispose();
        _yardLog.Dispose();
    }
}
