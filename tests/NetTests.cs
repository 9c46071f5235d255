/*
 * Starts real servers on loopback UDP ports and joins them with LiteNet client transports, then
 * steps the clients at 60 Hz through Pump until a condition holds or time runs out. Hosts and
 * clients share one generated map, so both sides simulate on the same terrain. The telemetry test
 * ticks a GameServer directly in a loop with no client, and the last test only parses command-line
 * arguments.
 */
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text.Json;
using LORNEREX.Net;
using LORNEREX.Sim;
using Xunit;

namespace LORNEREX.Tests;

public class NetTests
{
    /// <summary>
    /// Built once from a fixed seed; Host uses it, and Join hands it to clients unless a test
    /// passes its own map.
    /// </summary>
    internal static readonly WorldMap World = WorldMap.Generate(1337);

    /// <summary>A UDP port on loopback that nothing holds right now.</summary>
    internal static int FreePort()
    {
        // Binding port 0 lets the system pick a free port; disposing the probe releases it so a
        // host can bind it next.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    internal static GameClient Join(int port, string name, out LiteNetClientTransport transport, WorldMap? world = null)
    {
        transport = new LiteNetClientTransport();
        // The factory ignores its argument and always returns the chosen map.
        var c = new GameClient(transport, new Hello(name, "", false)) { WorldFactory = _ => world ?? World };
        c.Connect("127.0.0.1", port);
        return c;
    }

    /// <summary>Runs the clients' frames at 60 Hz until the condition holds or the seconds run out.</summary>
    internal static bool Pump(Func<bool> done, double seconds, params GameClient[] clients)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end)
        {
            // Each step advances the clients by a fixed 1/60 s regardless of the real time passed,
            // so 5 s allows roughly 300 steps at 16 ms sleeps.
            foreach (var c in clients) c.Update(1 / 60.0);
            Thread.Sleep(16);
        }
        // The condition is checked once more, so one met on the last step still counts as success.
        return done();
    }

    /// <summary>
    /// Four slots filled with bots; with one human joined, three of them stay bots, as the roster
    /// check below expects.
    /// </summary>
    static ServerHost Host(int port) => ServerHost.StartUdp(new Match(World, new MatchOptions { FillBotsTo = 4 }), port);

    [Fact]
    public void ClientJoinsAMatchWithBotsAndItsPredictionAgreesWithTheServer()
    {
        int port = FreePort();
        using var host = Host(port);
        var c = Join(port, "Ann", out var t);
        using var _ = t;
        Assert.True(Pump(() => c.Welcomed && c.Roster.ContainsKey(c.LocalId) && c.Stats.TotalSnapshots > 5, 5, c));
        Assert.Equal(MatchMode.BattleRoyale, c.Mode);
        Assert.Equal("Ann", c.Roster[c.LocalId].Name);
        Assert.True(Pump(() => c.Roster.Values.Count(r => r.IsBot) == 3, 3, c));

        Vector3 start = c.Predicted.Pos;
        // Walk forward for 1.5 s, then stand still for 0.7 s so the server has handled every input
        // before positions are compared.
        c.InputSource = s => new InputCmd { MoveForward = 1, Yaw = 0.5f };
        Pump(() => false, 1.5, c);
        c.InputSource = null;
        Pump(() => false, 0.7, c);
        // Standing still again, the client's prediction is where the server has the player.
        Vector3 server = host.Locked(s => s.Match.Players[c.LocalId].State.Pos);
        Assert.True(SimMath.HorizontalDistance(start, server) > 3f, $"moved {start} → {server}");
        // Within 5 cm, and with no corrections counted, the prediction never drifted from the
        // server.
        Assert.True(Vector3.Distance(c.Predicted.Pos, server) < 0.05f, $"{c.Predicted.Pos} vs {server}");
        Assert.Equal(0, c.Stats.TotalCorrections);
    }

    [Fact]
    public void ASecondClientAppearsInTheFirstOnesRoster()
    {
        int port = FreePort();
        using var host = Host(port);
        var a = Join(port, "Ann", out var ta);
        var b = Join(port, "Bo", out var tb);
        using (ta) using (tb)
            Assert.True(Pump(() => a.Roster.Values.Any(r => r.Name == "Bo" && !r.IsBot && r.Id == b.LocalId), 5, a, b));
    }

    [Fact]
    public void AMalformedPacketIsIgnored()
    {
        int port = FreePort();
        using var host = Host(port);
        var c = Join(port, "Ann", out var t);
        using var _ = t;
        Assert.True(Pump(() => c.Stats.TotalSnapshots > 0, 5, c));
        // An input message that claims three commands and carries two bytes.
        t.Send(new byte[] { (byte)MsgType.Input, 3, 1, 2 }, Delivery.Reliable);
        long seen = c.Stats.TotalSnapshots;
        Assert.True(Pump(() => c.Stats.TotalSnapshots > seen + 10, 3, c));
        Assert.True(c.Connected);
        Assert.Equal(0, host.Errors);
    }

    [Fact]
    public void ADisposedHostFreesItsPort()
    {
        int port = FreePort();
        // Disposed at once, so the second host must be able to bind the same port.
        Host(port).Dispose();
        using var again = Host(port);
        var c = Join(port, "Ann", out var t);
        using var _ = t;
        Assert.True(Pump(() => c.Welcomed, 5, c));
    }

    [Fact]
    public void TelemetryWritesServerEventAndMatchLines()
    {
        string path = Path.Combine(Path.GetTempPath(), $"lornerex-telemetry-{Guid.NewGuid():N}.jsonl");
        // Bot-only matches are allowed because no client joins; six bots fill the match.
        var match = new Match(World, new MatchOptions { FillBotsTo = 6, AllowBotOnlyMatch = true, WarmupTime = 1f, ZoneTimeScale = 0.05f });
        using (var transport = new LiteNetServerTransport())
        using (var log = new Telemetry(path))
        {
            var server = new GameServer(transport, match);
            bool ended = false;
            // Hooked the way the dedicated server hooks its hosts.
            server.OnEvent = e =>
            {
                log.Event(match, e);
                if (e.Kind == EventKind.MatchWon) { log.Summary(match); ended = true; }
            };
            // Capped at 600 simulated seconds of ticks, stopping early once MatchWon is seen.
            for (int i = 0; i < 600 * SimConst.TickRate && !ended; i++)
            {
                server.Tick();
                // One server line a simulated second: whenever the match tick is a multiple of the
                // tick rate.
                if (match.Tick % SimConst.TickRate == 0) log.ServerSecond(server);
            }
            Assert.True(ended);
        }
        var lines = File.ReadAllLines(path).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        File.Delete(path);
        // Six bots and no human, so the server line reports six bots.
        Assert.Contains(lines, l => l.GetProperty("kind").GetString() == "server" && l.GetProperty("bots").GetInt32() == 6);
        Assert.Contains(lines, l => l.GetProperty("kind").GetString() == "event" && l.GetProperty("type").GetString() == "SquadEliminated");
        var summary = Assert.Single(lines, l => l.GetProperty("kind").GetString() == "match");
        Assert.Equal(6, summary.GetProperty("participants").GetInt32());
        Assert.True(summary.GetProperty("duration_s").GetDouble() > 0);
    }

    [Fact]
    public void CliArgsReadsSpacedAndEqualsForms()
    {
        // "--port 7801" is the spaced form and "--seed=42" the equals form; "map.bin" takes no
        // dash so it is positional, and the absent "bots" falls back to its default of 5.
        var a = new CliArgs(new[] { "map.bin", "--port", "7801", "--seed=42", "--verbose" });
        Assert.Equal(7801, a.Int("port", 0));
        Assert.Equal(42, a.Int("seed", 0));
        Assert.True(a.Has("verbose"));
        Assert.Equal(5, a.Int("bots", 5));
        Assert.Equal(new[] { "map.bin" }, a.Positional);
    }
}
