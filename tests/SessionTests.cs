/*
 * Runs the whole game through GodotRun and checks its output text and exit code. Each run takes
 * flags plus a script of steps, and each step pairs a delay in seconds, or a piece of output text,
 * with an action: pressing a named button, typing, sending a key, dumping the node tree or
 * quitting. The tests cover hosting, the yard, the sandbox, joining a dedicated server, failure to
 * host and autoplay. They share the "game" xUnit collection, so they do not run in parallel while
 * several use the default port 7777.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using LORNEREX.Net;
using Xunit;

namespace LORNEREX.Tests;

/// <summary>Game sessions through Main and GameSession, from the menu's buttons and from the flags.</summary>
[Collection("game")]
public class SessionTests
{
    /// <summary>
    /// Prefix of the line a hosting session prints; the tests append the port, the mode and the bot
    /// count.
    /// </summary>
    const string Hosting = "[bb] hosting on UDP";

    /// <summary>
    /// Regex.Escape makes the brackets in "[bb]" match literally; the result counts non-overlapping
    /// occurrences.
    /// </summary>
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void HostFlagFillsWithBotsAndPlaysTheRoyaleToItsEnd()
    {
        // The script dumps the tree once the Live phase shows and again at Ended, then quits half
        // a second later.
        var run = new GodotRun().Run([], ["--host", "--port", "7811", "--bots", "7", "--warmup", "2", "--zone-scale", "0.05", "--log-net", "--duration", "150"],
        [
            ("\"phase\":\"Live\"", "tree"),
            ("\"phase\":\"Ended\"", "tree"),
            ("0.5", "quit"),
        ]);
        Assert.Equal(0, run.ExitCode);
        var text = run.Text;
        Assert.Contains($"{Hosting} 7811 (BattleRoyale, 7 bots)", text);
        // The client sees the seven bots and its own state from the server before the match goes live.
        Assert.Matches("\"remotes\":7,\"phase\":\"(Warmup|Countdown)\",\"alive\":8,\"life\":\"Alive\",\"hp\":100", text);
        Assert.Contains("StatusPanel (StatusPanel)", text);
        // During the live phase the status label reads either LIVE or a zone number, whichever is
        // current at the dump.
        Assert.Matches("Label \\(Label\\) text=\"(LIVE|ZONE \\d)", text);
        // The winner is not fixed, so any of the three end messages is accepted.
        Assert.Matches("Label \\(Label\\) text=\"(VICTORY|Squad of .+ wins|No survivors)", text);
    }

    [Fact]
    public void YardPracticeAndSandboxRunFromTheirButtonsAndFlags()
    {
        // Both modes are entered from the menu in one process; Escape followed by Disconnect ends
        // the first session so that Sandbox can host again on 7777.
        var menu = new GodotRun().Run([], [],
        [
            ("3", "press Dueling Yard practice"),
            ($"{Hosting} 7777 (Arena, 3 bots)", "tree"),
            ("4", "tree"),
            ("0.5", "key Escape"),
            ("0.5", "press Disconnect"),
            ("1", "press Sandbox"),
            ($"{Hosting} 7777 (Sandbox, 3 bots)", "tree"),
            ("4", "tree"),
            ("0.5", "key Escape"),
            ("0.5", "press Disconnect"),
            ("1", "press Quit"),
        ]);
        Assert.Equal(0, menu.ExitCode);
        // Depending on timing, the dump catches either the yard's intro banner or its first round
        // label.
        Assert.Matches("Label \\(Label\\) text=\"(DUELING YARD — 2v2|ROUND 1)", menu.Text);
        Assert.Contains("Label (Label) text=\"SANDBOX\"", menu.Text);

        // A round that ends shows the bots fought it out.
        var yard = new GodotRun().Run([], ["--yard", "--port", "7813", "--log-net", "--duration", "120"], [("\"phase\":\"RoundOver\"", "quit")]);
        Assert.Equal(0, yard.ExitCode);
        Assert.Contains($"{Hosting} 7813 (Arena, 3 bots)", yard.Text);
        Assert.Contains("\"phase\":\"RoundOver\"", yard.Text);

        // The sandbox run quits as soon as the client reports three remotes, the three sparring
        // bots.
        var sandbox = new GodotRun().Run([], ["--sandbox", "--port", "7815", "--log-net", "--duration", "90"], [("\"remotes\":3", "quit")]);
        Assert.Equal(0, sandbox.ExitCode);
        Assert.Contains($"{Hosting} 7815 (Sandbox, 3 bots)", sandbox.Text);
    }

    [Fact]
    public void JoinAndConnectReachTheDedicatedServerAndItsYard()
    {
        // The server takes 7821 for the battle and, as ServerTests shows, 7822 for its yard.
        using var server = DedicatedServer.Start(["--port", "7821", "--bots", "3"]);
        var menu = new GodotRun().Run([], [],
        [
            ("3", "type 2 127.0.0.1:7821"),
            ("0.2", "press Join server"),
            ("whoosh_light_0.ogg", "tree"),
            ("3", "tree"),
            ("0.5", "key Escape"),
            ("0.5", "press Disconnect"),
            ("1", "press Join Dueling Yard"),
            ("6", "tree"),
            ("0.5", "key Escape"),
            ("0.5", "press Disconnect"),
            ("1", "tree"),
            ("0.5", "press Quit"),
        ]);
        Assert.Equal(0, menu.ExitCode);
        var text = menu.Text;
        // No hosting line means the client only joined and never started a local host.
        Assert.DoesNotContain(Hosting, text);
        Assert.Contains("Label (Label) text=\"WARMUP — match starts in", text);
        // The yard's banner shows the client reached port+1, where the server runs its arena.
        Assert.Matches("Label \\(Label\\) text=\"(DUELING YARD — 2v2|ROUND \\d)", text);
        // After Disconnect the menu's Label3 shows why the session ended.
        Assert.Contains("Label3 (Label) text=\"Disconnected.\"", text);

        // --connect skips the menu and joins at once.
        var connect = new GodotRun().Run([], ["--connect", "127.0.0.1:7821", "--log-net", "--duration", "90"], [("\"remotes\":", "quit")]);
        Assert.Equal(0, connect.ExitCode);
        Assert.DoesNotContain(Hosting, connect.Text);
        Assert.Contains("\"phase\":\"Warmup\"", connect.Text);
    }

    [Fact]
    public void ASessionEndReturnsToTheMenuWithItsReasonAndHostingAgainWorks()
    {
        // Binding 7777 on loopback first makes the first Host press fail.
        var taken = new UdpClient(new IPEndPoint(IPAddress.Loopback, 7777));
        var run = new GodotRun();
        // The port is freed once the failure shows, so the next press can host.
        _ = Task.Run(() =>
        {
            // Polls every 100 ms for up to 1200 rounds, about two minutes, then releases the port
            // whether or not the failure showed.
            for (int i = 0; i < 1200 && !run.Text.Contains("Could not host on port 7777"); i++) Thread.Sleep(100);
            taken.Dispose();
        });
        run.Run([], [],
        [
            ("3", "press Host game"),
            ("Could not host on port 7777", "tree"),
            ("1", "press Host game"),
            ($"{Hosting} 7777 (BattleRoyale, 59 bots)", "tree"),
            ("4", "tree"),
            ("0.5", "key Escape"),
            ("0.5", "press Disconnect"),
            ("1", "tree"),
            ("0.5", "press Host game"),
            ("5", "key Escape"),
            ("0.5", "press Disconnect"),
            ("1", "press Quit"),
        ]);
        // Disposes again in case the poll timed out; a second Dispose on UdpClient does nothing.
        taken.Dispose();
        Assert.Equal(0, run.ExitCode);
        var text = run.Text;
        Assert.Matches("Label3 \\(Label\\) text=\"Could not host on port 7777: .+\"", text);
        Assert.Contains("Label (Label) text=\"WARMUP — match starts in", text);
        Assert.Contains("Label3 (Label) text=\"Disconnected.\"", text);
        // One failure, two successful hosts and two disconnects: the last host session is left
        // with Escape and Disconnect, like the first.
        Assert.Equal(1, Count(text, "[bb] Could not host"));
        Assert.Equal(2, Count(text, $"{Hosting} 7777 (BattleRoyale, 59 bots)"));
        Assert.Equal(2, Count(text, "[bb] Disconnected."));
    }

    [Fact]
    public void AutoplayFightsByItself()
    {
        // The run quits on the first log line showing the Fight mode; the absence of "human" shows
        // the local player was driven by itself.
        var run = new GodotRun().Run([], ["--yard", "--autoplay", "--port", "7819", "--log-net", "--duration", "90"], [("\"mode\":\"Fight\"", "quit")]);
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("\"mode\":\"Fight\"", run.Text);
        Assert.DoesNotContain("\"mode\":\"human\"", run.Text);
    }
}
