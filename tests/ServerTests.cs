/*
 * Starts a dedicated server with three bots on a free port and joins one client to that port and
 * one to the next. It checks that the first port serves a battle royale and the second an arena,
 * and that the battle roster reaches the three requested bots.
 */
using LORNEREX.Net;
using LORNEREX.Sim;
using Xunit;

namespace LORNEREX.Tests;

public class ServerTests
{
    [Fact]
    public void TheDedicatedServerHostsTheBattleOnThePortAndTheYardOnTheNext()
    {
        int port = NetTests.FreePort();
        using var server = DedicatedServer.Start(new[] { "--port", port.ToString(), "--bots", "3" });
        Assert.Contains($"UDP {port}", server.Banner);
        var world = server.Battle.Server.Match.World;
        var battle = NetTests.Join(port, "Ann", out var tb, world);
        var yard = NetTests.Join(port + 1, "Bo", out var ty, world);
        using (tb) using (ty)
        {
            Assert.True(NetTests.Pump(() => battle.Welcomed && yard.Welcomed, 5, battle, yard));
            Assert.Equal(MatchMode.BattleRoyale, battle.Mode);
            Assert.Equal(MatchMode.Arena, yard.Mode);
            // The roster check runs only after both clients are welcomed, and its count equals the
            // --bots value of 3.
            Assert.True(NetTests.Pump(() => battle.Roster.Count == 3, 3, battle, yard));
        }
    }
}
