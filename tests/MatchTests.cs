using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace LORNEREX.Tests;

/// <summary>In a match and the QA flags, through Main and GameSession under the stand-in host.</summary>
[Collection("game")]
public class MatchTests
{
    /// <summary>The screens a run printed with `tree`, in order.</summary>
    static string[] Trees(GodotRun run) => run.Text.Split("root (Window)")[1..];

    /// <summary>The F3 overlay's own line: id, life/action and position.</summary>
    static Match Me(string tree) => Assert.Single(Regex.Matches(tree, @"me #(\d+) squad \S+  (\w+/\w+) .*pos (\S+)"));

    /// <summary>Visible meshes of the local player's figure (stderr lines may fall between tree lines).</summary>
    static int OwnMeshes(string tree)
    {
        var lines = tree.Split('\n').Where(l => l.StartsWith(' ')).ToList();
        int at = lines.FindIndex(l => l.Trim() == $"Player{Me(tree).Groups[1].Value} (CharacterView)");
        int depth = lines[at].Length - lines[at].TrimStart().Length;
        return lines.Skip(at + 1).TakeWhile(l => l.Length - l.TrimStart().Length > depth).Count();
    }

    [Fact]
    public void InMatchKeysMoveAttackPauseAndSaveTheAudioSliders()
    {
        var run = new GodotRun().Run([], ["--sandbox", "--port", "7860", "--warmup", "2", "--bots", "1", "--log-net"],
        [
            ("\"hp\":100", "key F3"),
            ("0.3", "tree"),
            ("0.2", "hold W"),
            ("2.5", "tree"),
            ("0.1", "release W"),
            ("0.1", "hold Tab"),
            ("0.3", "tree"),
            ("0.1", "release Tab"),
            ("0.1", "key M"),
            ("0.3", "tree"),
            ("0.1", "key M"),
            ("0.3", "click left"),
            ("0.15", "tree"),
            ("1", "key V"),
            ("0.3", "tree"),
            ("0.5", "click right"),
            ("0.1", "tree"),
            ("1", "key Escape"),
            ("0.3", "pick 0 0"),
            ("0.3", "tree"),
            ("0.1", "slide 1 0.5"),
            ("0.2", "press Resume"),
            ("0.3", "tree"),
            ("0.1", "key Escape"),
            ("0.3", "press Quit to desktop"),
        ]);
        Assert.Equal(0, run.ExitCode);
        Assert.DoesNotContain("Exception", run.Text);
        var t = Trees(run);
        Assert.Equal(9, t.Length);
        Assert.Contains("Audio (AudioDirector)", t[0]);
        // F3 shows the overlay; W held walks the player away from where it stood.
        Assert.NotEqual(Me(t[0]).Groups[3].Value, Me(t[1]).Groups[3].Value);
        Assert.DoesNotContain("Scoreboard (Scoreboard)", t[1]);
        Assert.Contains("Scoreboard (Scoreboard)", t[2]);
        Assert.Contains("MapView2 (MapView)", t[3]);
        Assert.DoesNotContain("MapView2 (MapView)", t[4]);
        // A click swings the blade: the action leaves Idle for its windup or release.
        Assert.Matches("Alive/(Windup|Release)", Me(t[4]).Groups[2].Value);
        // V: first person hides all of the own figure but the arms.
        Assert.True(OwnMeshes(t[5]) < OwnMeshes(t[4]));
        Assert.Equal("Alive/Parry", Me(t[6]).Groups[2].Value);
        // The pause menu; Low quality drops the petals.
        Assert.Contains("text=\"PAUSED\"", t[7]);
        Assert.Contains("text=\"Master volume\"", t[7]);
        Assert.Contains("OptionButton (OptionButton) text=\"Low\"", t[7]);
        Assert.Contains("SakuraPetals (SakuraPetals)", t[6]);
        Assert.DoesNotContain("SakuraPetals (SakuraPetals)", t[7]);
        Assert.DoesNotContain("PauseMenu (PauseMenu)", t[8]);
        var settings = File.ReadAllText(run.Settings);
        Assert.Contains("[audio]", settings);
        Assert.Contains("master=0.5", settings);
    }

    [Fact]
    public void TheFallenWatchAnotherFighterAndLeftClickCyclesTheView()
    {
        // Six squads in the Dueling Yard keep the round going; walking back out of the yard lets the zone
        // take the player down well before it ends.
        var run = new GodotRun().Run([], ["--yard", "--port", "7862", "--warmup", "2", "--bots", "11", "--log-net", "--duration", "90"],
        [
            ("\"phase\":\"Live\"", "hold S"),
            ("\"life\":\"Dead\"", "tree"),
            ("0.1", "click left"),
            ("0.3", "tree"),
            ("0.1", "quit"),
        ]);
        Assert.Equal(0, run.ExitCode);
        var t = Trees(run);
        Assert.Equal(2, t.Length);
        foreach (var tree in t)
            Assert.Matches(@"text=""you fell — watching Bot\d+ \(LMB: next\)""", tree);
    }

    [Fact]
    public void QaFlagsWriteShotsPerfAndNetLinesThenExitAfterTheDuration()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string shots = Path.Combine(dir, "s"), perf = Path.Combine(dir, "p.json");
        var run = new GodotRun().Run([], ["--sandbox", "--port", "7861", "--warmup", "2", "--bots", "1", "--duration", "40",
            "--shots", shots, "--shot-every", "5", "--perf-out", perf, "--log-net"], []);
        Assert.Equal(0, run.ExitCode);
        Assert.True(Regex.Matches(run.Text, @"^\[net\] \{", RegexOptions.Multiline).Count >= 5);
        Assert.True(Directory.GetFiles(shots, "shot_*.png").Length >= 2);
        Assert.Contains($"[perf] avg", run.Text);
        using var json = JsonDocument.Parse(File.ReadAllText(perf));
        Assert.True(json.RootElement.GetProperty("frames").GetInt32() > 0);
        Assert.Equal("Warmup", json.RootElement.GetProperty("net").GetProperty("phase").GetString());
        // Nothing but the audio director writes [audio] here: it saves the settings as the session starts.
        Assert.Contains("[audio]", File.ReadAllText(run.Settings));
        Assert.DoesNotContain("Exception", run.Text);
    }

    [Fact]
    public void AudioCheckReportsEveryMissingSoundFileAndExits1()
    {
        var report = Path.Combine(Directory.CreateTempSubdirectory().FullName, "audio.json");
        var run = new GodotRun().Run([], ["--audio-check", "--audio-check-out", report], []);
        Assert.Equal(1, run.ExitCode);
        Assert.Contains("[audio-check] {", run.Text);
        var summary = JsonDocument.Parse(File.ReadAllText(report)).RootElement.GetProperty("summary");
        Assert.True(summary.GetProperty("files").GetInt32() > 0);
        Assert.Equal(summary.GetProperty("files").GetInt32(), summary.GetProperty("missing").GetInt32());
        Assert.Equal(0, summary.GetProperty("played").GetInt32());
    }
}
