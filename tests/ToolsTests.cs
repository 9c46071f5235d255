/*
 * Runs the preview scenes through GodotRun with their flags and checks the exit code, the logged
 * lines and the files they write. These are the character bench, the character crowd, the world
 * flythrough and the default atmosphere. Each run that writes files gets its own temporary
 * directory, and IsPng tests that a written screenshot is a real PNG.
 */
using Xunit;

namespace LORNEREX.Tests;

[Collection("game")]
public class ToolsTests
{
    /// <summary>
    /// Compares the first four bytes with the start of the PNG signature; a missing file, or one
    /// shorter than four bytes, throws instead of returning false.
    /// </summary>
    static bool IsPng(string path) => File.ReadAllBytes(path)[..4].SequenceEqual(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' });

    [Fact]
    public void CharacterPreviewBenchFightsAndWritesItsShotsAndJson()
    {
        // A fresh temporary directory per run keeps files from earlier runs from satisfying the
        // checks.
        var dir = Directory.CreateTempSubdirectory("lornerex-cp").FullName;
        var run = new GodotRun().Run(["res://src/Character/Preview/CharacterPreview.cs"],
            ["--duration", "3.2", "--debug", "--screenshot", Path.Combine(dir, "one.png"), "--shots", Path.Combine(dir, "shots"),
             "--perf-out", Path.Combine(dir, "perf.json")], []);
        Assert.Equal(0, run.ExitCode);
        // The script's first slash starts at 2 s into the cycle of bench character 0.
        Assert.Matches(@"cyc=2\.\d\d act=Windup", run.Text);
        var json = File.ReadAllText(Path.Combine(dir, "perf.json"));
        // The perf JSON is also logged with the scene's prefix, and the log copy must match the
        // file word for word.
        Assert.Contains("[CharacterPreview] " + json, run.Text);
        Assert.Contains("\"mode\":\"bench\"", json);
        Assert.Contains("\"characters\":6", json);
        Assert.True(IsPng(Path.Combine(dir, "one.png")));
        // bench_000.png is the first file in the shots directory.
        Assert.True(IsPng(Path.Combine(dir, "shots", "bench_000.png")));
    }

    [Fact]
    public void CharacterPreviewCrowdRunsSixtyBotsThroughTheMatch()
    {
        // Crowd mode writes no files, so only the logged JSON counts are checked.
        var run = new GodotRun().Run(["res://src/Character/Preview/CharacterPreview.cs"], ["--crowd", "--duration", "3"], []);
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("\"mode\":\"crowd\"", run.Text);
        Assert.Contains("\"characters\":60", run.Text);
    }

    [Fact]
    public void WorldPreviewFliesTheRouteWritesShotsScreenshotAndPerfThenQuits()
    {
        var dir = Directory.CreateTempSubdirectory("lornerex-wp").FullName;
        var run = new GodotRun().Run(["res://src/Tools/WorldPreview.cs"],
            ["--seed", "5", "--flythrough", "--duration", "9", "--shots", Path.Combine(dir, "shots"),
             "--screenshot", Path.Combine(dir, "one.png"), "--perf-out", Path.Combine(dir, "perf.csv")], []);
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("[WorldPreview] seed=5 gen=", run.Text);
        Assert.Contains("[WorldPreview] SUMMARY frames=", run.Text);
        // The aerial segment's one shot falls at half its 15.6 s.
        Assert.True(IsPng(Path.Combine(dir, "shots", "medium_aerial_50.png")));
        Assert.True(IsPng(Path.Combine(dir, "one.png")));
        // The CSV starts with its header row of time, frame and GPU milliseconds.
        Assert.StartsWith("t,frame_ms,gpu_ms", File.ReadAllText(Path.Combine(dir, "perf.csv")));
        // A perf.json is written next to the requested perf.csv even though only the CSV path was
        // passed.
        Assert.Contains("\"segments\"", File.ReadAllText(Path.Combine(dir, "perf.json")));
    }

    [Fact]
    public void TheStylizedSunDirectionPointsUpTowardTheSun()
    {
        // Without the world assets the atmosphere takes the stylized look, its sun 26° above the horizon.
        var sky = new LORNEREX.Client.World.Atmosphere();
        // _Ready is called directly, with no scene tree, to set up the atmosphere.
        sky._Ready();
        Assert.False(sky.Realistic);
        // For a unit sun direction the Y component is the sine of its elevation, sin 26°, about
        // 0.438.
        Assert.Equal(MathF.Sin(26f * MathF.PI / 180f), sky.SunDirection.Y, 3);
    }
}
