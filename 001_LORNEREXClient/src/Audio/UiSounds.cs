using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;

namespace LORNEREX.Client.Audio;

/// <summary>
/// UI clicks + the koto music loop. AudioStreamPlayer (not 3D) so they're
/// stereo and non-positional; process-after-pause so the menu still clicks.
///
/// `--audio-check` (headless smoke): every registered stream is loaded, its
/// decoded length read and briefly played, and the results written to a JSON
/// report; a missing or broken file makes the run exit with code 1.
/// </summary>
public partial class UiSounds : Node
{
    private AudioStreamPlayer _ui = null!;
    private AudioStreamPlayer _music = null!;
    private static UiSounds? _instance;
    private static bool _inGame;
    private static bool _endScreen;
    private float _musicTarget = -80f;
    private readonly System.Random _rng = new();

    /// <summary>Music plays outside a match and on the end screen.</summary>
    public static void SetInGame(bool inGame)
    {
        _inGame = inGame;
        // Leaving a match also clears the end-screen flag, so music resumes from the normal
        // outside-a-match rule rather than a stale end-screen state.
        if (!inGame) _endScreen = false;
    }

    public static void SetEndScreenMusic(bool on) => _endScreen = on;

    public override void _Ready()
    {
        _instance = this;
        // Always-process keeps clicks and the music fade running while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        AudioBuses.Ensure();
        _ui = new AudioStreamPlayer { Bus = "UI" };
        _music = new AudioStreamPlayer { Bus = "Music", VolumeDb = -80 };
        AddChild(_ui);
        AddChild(_music);
        // Only the first loaded stream of the music entry is used; if none loads the stream stays
        // null and _Process never starts playback.
        if (AudioBank.TryGet("music.koto", out var m)) _music.Stream = AudioBank.Load(m).FirstOrDefault();

        // Any button added anywhere gets click + hover for free; sliders don't.
        GetTree().NodeAdded += OnNodeAdded;

        var args = OS.GetCmdlineUserArgs();
        // A check that throws still ends the run, with exit code 1, instead of leaving it waiting.
        if (args.Contains("--audio-check"))
            _ = RunCheck().ContinueWith(t => { GD.PrintErr("[audio-check] " + t.Exception!.GetBaseException().Message); GetTree().Quit(1); },
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
    }

    private void OnNodeAdded(Node n)
    {
        // Sliders derive from Range, not BaseButton, so this check only matters for any
        // slider-like button subclass; everything else that is a BaseButton gets both handlers.
        if (n is not BaseButton b || n is Slider) return;
        b.Pressed += () => Play("ui.click");
        b.MouseEntered += () => Play("ui.hover");
    }

    private void Play(string id)
    {
        if (!AudioBank.TryGet(id, out var def)) return;
        var s = AudioBank.Load(def);
        if (s.Length == 0) return;
        // One variant is picked at random per press; the Length check above keeps Next from being
        // called with zero.
        _ui.Stream = s[_rng.Next(s.Length)];
        _ui.VolumeDb = def.VolumeDb;
        // Pitch spreads symmetrically around 1: with PitchVar 0.1 the scale falls anywhere in 0.9
        // to 1.1.
        _ui.PitchScale = 1f + ((float)(_rng.NextDouble() * 2 - 1)) * def.PitchVar;
        _ui.Play();
    }

    public override void _Process(double delta)
    {
        // Music fades to its own level when it should play, -60dB (inaudible
        // but not -inf) when it shouldn't.
        bool want = !_inGame || _endScreen;
        // An unregistered music entry targets -60 even when music is wanted.
        float target = want && AudioBank.TryGet("music.koto", out var md) ? md.VolumeDb : -60f;
        _musicTarget = target;
        // Fade rate is dB per second: fading in at 12 dB/s from -40 to -10 takes 2.5 s; fading out
        // at 20 dB/s from -10 to -60 takes 2.5 s.
        _music.VolumeDb = Mathf.MoveToward(_music.VolumeDb, target, (float)delta * (want ? 12 : 20));
        // A fresh start jumps to -40 so the fade-in begins audible-but-quiet instead of from the
        // -80 initial level.
        if (want && !_music.Playing && _music.Stream is not null) { _music.VolumeDb = -40f; _music.Play(); }
        else if (!want && _music.Playing && _music.VolumeDb <= -59f) _music.Stop();
    }

    private async Task RunCheck()
    {
        var args = OS.GetCmdlineUserArgs();
        var oi = System.Array.IndexOf(args, "--audio-check-out");
        var rawOut = oi >= 0 && oi + 1 < args.Length ? args[oi + 1] : "out/audio-check.json";
        // Relative output paths resolve against PWD, falling back to the process's current
        // directory when it is unset.
        var outPath = Path.IsPathRooted(rawOut) ? rawOut : Path.Combine(System.Environment.GetEnvironmentVariable("PWD") ?? ".", rawOut);

        // Fold in the offline report so one artifact covers every file.
        var report = new Dictionary<string, JsonElement>();
        if (Godot.FileAccess.FileExists("res://assets/audio/report.json"))
        {
            using var doc = JsonDocument.Parse(Godot.FileAccess.GetFileAsString("res://assets/audio/report.json"));
            // Entries are keyed by file name with extension, matching the f + ".ogg" lookup below.
            foreach (var f in doc.RootElement.GetProperty("files").EnumerateArray())
                report[f.GetProperty("file").GetString()!] = f.Clone();
        }

        var all = new List<object>();
        var levels = new List<double>();
        int fileCount = 0, missing = 0, broken = 0, played = 0;
        var checkPlayer = new AudioStreamPlayer { Bus = "UI", VolumeDb = -30 };
        AddChild(checkPlayer);

        foreach (var def in AudioBank.All.OrderBy(d => d.Id))
        {
            var perFile = new List<object>();
            foreach (var f in def.Files)
            {
                var path = $"res://assets/audio/{f}.ogg";
                bool exists = ResourceLoader.Exists(path);
                double seconds = 0;
                if (exists)
                {
                    var st = GD.Load<AudioStream>(path);
                    seconds = st?.GetLength() ?? 0;
                    // A stream that loads but reports zero length counts as broken and is not
                    // played.
                    if (st is null || seconds <= 0) { broken++; }
                    else
                    {
                        checkPlayer.Stream = st;
                        checkPlayer.Play();
                        played++;
                        // 30 ms per file is enough to start playback without making the run slow.
                        await ToSignal(GetTree().CreateTimer(0.03), SceneTreeTimer.SignalName.Timeout);
                    }
                }
                else missing++;
                // Counts every registered file, including missing and broken ones, not only good
                // ones.
                fileCount++;
                report.TryGetValue(f + ".ogg", out var rep);
                // Looping entries are left out of the level range; rmsDb plus the entry's gain
                // gives its effective level.
                if (rep.ValueKind == JsonValueKind.Object && !def.Loop)
                    levels.Add(rep.GetProperty("rmsDb").GetDouble() + def.VolumeDb);
                perFile.Add(new
                {
                    file = f,
                    exists,
                    seconds = Math.Round(seconds, 3),
                    peakDb = rep.ValueKind == JsonValueKind.Object ? rep.GetProperty("peakDb").GetDouble() : null as double?,
                    rmsDb = rep.ValueKind == JsonValueKind.Object ? rep.GetProperty("rmsDb").GetDouble() : null as double?,
                    clipped = rep.ValueKind == JsonValueKind.Object ? rep.GetProperty("clipped").GetInt32() : null as int?,
                });
            }
            all.Add(new { id = def.Id, bus = def.Bus.ToString(), volumeDb = def.VolumeDb, maxDistance = def.MaxDistance, priority = def.Priority, loop = def.Loop, files = perFile });
        }

        var summary = new
        {
            events = all.Count,
            files = fileCount,
            missing,
            broken,
            played,
            // The range the mix actually has to live in: the spread between the quietest and
            // loudest one-shot going off together at default bus volumes.
            levelRangeDb = levels.Count > 0 ? Math.Round(levels.Max() - levels.Min(), 1) : 0,
            levelMaxDb = levels.Count > 0 ? Math.Round(levels.Max(), 1) : 0,
            clipped = report.Values.Count(v => v.GetProperty("clipped").GetInt32() > 0),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
        File.WriteAllText(outPath, JsonSerializer.Serialize(new { summary, events = all }, new JsonSerializerOptions { WriteIndented = true }));
        GD.Print("[audio-check] ", JsonSerializer.Serialize(summary), " → ", outPath);
        // Exit code 1 on any missing or broken file so a CI step fails.
        GetTree().Quit(missing + broken > 0 ? 1 : 0);
    }
}
