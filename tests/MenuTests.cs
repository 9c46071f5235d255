/*
 * Drives the title menu through the host's input lines, then checks the printed trees, the
 * settings the menu saved and a PNG written on request.
 */
using Xunit;

namespace LORNEREX.Tests;

/// <summary>Game runs share the machine's ports and cores, so they run one at a time.</summary>
[Collection("game")]
public class MenuTests
{
    [Fact]
    public void TitleMenuShowsItsFieldsSavesThePlayerAndReportsAFailedJoin()
    {
        // A port that takes packets and never answers: the transport gives up and the menu shows why.
        using var silent = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        // The silent socket stays bound until the test ends, so the join below targets a port that
        // takes packets but never answers.
        string server = $"127.0.0.1:{((System.Net.IPEndPoint)silent.Client.LocalEndPoint!).Port}";
        // "type 0" and "type 2" fill the first and third visible LineEdit in tree order; the 8 s
        // wait gives the transport time to give up before the last tree.
        var run = new GodotRun().Run([], [],
        [
            ("3", "tree"),
            ("0.5", "type 0 Tester"),
            ("0.2", $"type 2 {server}"),
            ("0.2", "press Join server"),
            ("1", "tree"),
            ("8", "tree"),
            ("0.5", "press Quit"),
        ]);
        Assert.Equal(0, run.ExitCode);
        var text = run.Text;
        foreach (var shown in new[] { "UiSounds (UiSounds)", "BB — Sengoku Royale", "text=\"Name\"", "text=\"Squad code\"",
                     "text=\"play.example:7777\"", "text=\"Medium\"", "Join server", "Join Dueling Yard (2v2)",
                     "Host game on this Mac (fill with bots)", "Dueling Yard practice (vs bots)", "Sandbox (duel practice)",
                     "text=\"Quit\"", "LMB slash", $"Connecting to {server}", "Label3 (Label) text=\"Disconnected: ConnectionFailed\"" })
            Assert.Contains(shown, text);
        var settings = File.ReadAllText(run.Settings);
        Assert.Contains("[player]", settings);
        Assert.Contains("name=\"Tester\"", settings);
        Assert.Contains($"server=\"{server}\"", settings);
    }

    [Fact]
    public void MenuShotWritesAPngAndExits()
    {
        var png = Path.Combine(Directory.CreateTempSubdirectory().FullName, "menu.png");
        var run = new GodotRun().Run([], ["--menu-shot", png], []);
        Assert.Equal(0, run.ExitCode);
        // Only the first four bytes of the PNG signature are compared, enough to tell a PNG from
        // an empty or text file.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png)[..4]);
    }
}
