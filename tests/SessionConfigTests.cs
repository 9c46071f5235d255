/*
 * Builds a session config from command-line flags and checks how they rank. --connect beats the
 * other mode flags, and a port in its address beats --port unless that port is bad. --yard beats
 * --host, and the defaults are Host mode with 59 bots.
 */
using LORNEREX.Client;
using Xunit;

namespace LORNEREX.Tests;

public class SessionConfigTests
{
    [Fact]
    public void ConnectWinsOverTheOtherModesAndItsPortOverridesPortUnlessItIsBad()
    {
        // The "--connect=value" form is read like "--connect value", and --warmup parses as a
        // float.
        var c = SessionConfig.FromArgs(new Args(["--sandbox", "--port", "5", "--connect=play.example:9000", "--warmup", "2.5"]));
        Assert.Equal(SessionMode.Join, c.Mode);
        Assert.Equal(("play.example", 9000, 2.5f), (c.Address, c.Port, c.Warmup));
        // "x" is not a number, so the address keeps only the host part and the port comes from
        // --port 5.
        c = SessionConfig.FromArgs(new Args(["--connect", "host:x", "--port", "5"]));
        Assert.Equal(("host", 5), (c.Address, c.Port));
        // With nothing before the colon, the whole text stays as the address and the port falls
        // back to the default 7777.
        c = SessionConfig.FromArgs(new Args(["--connect", ":9000"]));
        Assert.Equal((":9000", 7777), (c.Address, c.Port));
        // --yard wins over --host, and yard mode brings 3 bots.
        c = SessionConfig.FromArgs(new Args(["--yard", "--host"]));
        Assert.Equal((SessionMode.Yard, 3), (c.Mode, c.Bots));
        // No mode flag means Host, and no --bots means 59.
        Assert.Equal((SessionMode.Host, 59), (SessionConfig.FromArgs(new Args(["--name"])).Mode, SessionConfig.FromArgs(new Args([])).Bots));
    }
}
