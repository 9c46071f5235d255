using System.Diagnostics;
using System.Text;

namespace LORNEREX.Tests;

/// <summary>
/// Runs the game the way the README starts it: the stand-in godot host with the client, user flags after
/// `--`, and a person's input as timed lines on standard input. Each run gets its own user:// folder.
/// </summary>
sealed class GodotRun
{
    public int ExitCode;
    public readonly StringBuilder Output = new();
    public readonly string UserDir;
    // The output is appended from the reader threads, so it is read under the same lock.
    public string Text { get { lock (Output) return Output.ToString(); } }

    static readonly string Repo = FindRepo();

    static string FindRepo()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "LORNEREX.slnx"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public static string RepoPath(params string[] parts) => Path.Combine([Repo, .. parts]);

    public GodotRun(string? userDir = null) =>
        UserDir = userDir ?? Directory.CreateTempSubdirectory("lornerex-user").FullName;

    /// <summary>The settings file the game keeps under user://.</summary>
    public string Settings => Path.Combine(UserDir, "godot", "app_userdata", "LORNEREX", "settings.cfg");

    /// <summary>
    /// Starts the host with the given engine arguments and user flags and feeds the input lines: each waits
    /// for its When first, either a number of seconds or a text to appear in the output. Then it waits for
    /// the game to exit.
    /// </summary>
    public GodotRun Run(string[] engineArgs, string[] flags, (string When, string Line)[] input, int timeoutSeconds = 240)
    {
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name; // Debug or Release
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Repo,
        };
        psi.ArgumentList.Add(RepoPath("stubs", "godot", "bin", config, "net10.0", "godot.dll"));
        foreach (var a in engineArgs) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add("--");
        foreach (var f in flags) psi.ArgumentList.Add(f);
        psi.Environment["XDG_DATA_HOME"] = UserDir;
        using var p = Process.Start(psi)!;
        p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (Output) Output.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (Output) Output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        foreach (var (when, line) in input)
        {
            if (double.TryParse(when, System.Globalization.CultureInfo.InvariantCulture, out var seconds))
                p.WaitForExit(TimeSpan.FromSeconds(seconds));
            else
                while (!p.HasExited && DateTime.UtcNow < deadline && !Text.Contains(when)) Thread.Sleep(100);
            if (p.HasExited) break;
            p.StandardInput.WriteLine(line);
            p.StandardInput.Flush();
        }
        if (!p.WaitForExit(Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
        {
            p.Kill(true);
            throw new TimeoutException("the game did not exit:\n" + Text);
        }
        p.WaitForExit();
        ExitCode = p.ExitCode;
        return this;
    }
}
