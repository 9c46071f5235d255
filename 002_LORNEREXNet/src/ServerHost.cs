using System.Diagnostics;
using LORNEREX.Sim;

namespace LORNEREX.Net;

/// <summary>
/// Runs the <see cref="GameServer"/> on its own thread at 60 Hz, sleeping
/// while far from the next tick and spinning when close to it.
/// </summary>
public sealed class ServerHost : IDisposable
{
    public readonly GameServer Server;
    private readonly Thread _thread;
    private volatile bool _running;
    private readonly object _lock = new();
    /// <summary>Set by StartUdp, which creates the transport and so must close it.</summary>
    private IServerTransport? _transport;
    public long Overruns { get; private set; }
    public long Errors { get; private set; }
    /// <summary>Optional per-tick hook run under the lock.</summary>
    public Action<GameServer>? AfterTick;

    public ServerHost(GameServer server)
    {
        Server = server;
        _thread = new Thread(Run) { IsBackground = true, Name = "bb-server", Priority = ThreadPriority.AboveNormal };
    }
    public static ServerHost StartUdp(Match match, int port, ServerOptions? options = null,
                                      int simLatencyMs = 0, int simLossPercent = 0)
    {
        var transport = new LiteNetServerTransport(128, simLatencyMs, simLossPercent);
        transport.Start(port);
        var host = new ServerHost(new GameServer(transport, match, options)) { _transport = transport };
        host.Start();
        return host;
    }

    public void Start()
    {
        _running = true;
        _thread.Start();
    }

    /// <summary>Run a main-thread action atomically against the simulation
    /// (commands, state dumps, analytics). The sim thread never sees a
    /// half-applied change.</summary>
    public T Locked<T>(Func<GameServer, T> f)
    {
        lock (_lock) return f(Server);
    }

    private void Run()
    {
        var sw = Stopwatch.StartNew();
        // A 60 Hz period gives about 16.67 ms per tick.
        double period = 1.0 / Protocol.TickRate;
        double next = sw.Elapsed.TotalSeconds;
        while (_running)
        {
            double now = sw.Elapsed.TotalSeconds;
            if (now < next)
            {
                double left = next - now;
                // Sleep(1) can overshoot by a few milliseconds, so it is used only while more than
                // 2 ms remain and the final stretch is spun.
                if (left > 0.002) Thread.Sleep(1); else Thread.SpinWait(50);
                continue;
            }
            // Ticks share this lock with Locked, so a main-thread action runs either wholly before
            // or wholly after a tick.
            lock (_lock)
            {
                try { Server.Tick(); AfterTick?.Invoke(Server); }
                catch (Exception ex)
                {
                    // Never let one malformed packet kill the whole session.
                    Errors++;
                    if (Errors <= 5 || Errors % 1000 == 0)
                        Console.Error.WriteLine($"[server] tick {Server.Match.Tick} error #{Errors}: {ex}");
                }
            }
            // Advancing from the previous target instead of from now keeps the average rate at 60
            // Hz despite jitter.
            next += period;
            // If we fell far behind (debugger pause, GC), resynchronise rather
            // than firing a burst of catch-up ticks.
            if (sw.Elapsed.TotalSeconds - next > 0.25) { next = sw.Elapsed.TotalSeconds; Overruns++; }
        }
    }

    public void Dispose()
    {
        _running = false;
        // Join waits at most one second, so Dispose can return while a long tick is still running.
        if (_thread.IsAlive) _thread.Join(1000);
        // Closing the socket frees the port, so the same process can host on it again.
        _transport?.Dispose();
    }
}
