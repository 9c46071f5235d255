using Godot;
using System.Collections.Generic;

namespace LORNEREX.Client.Audio;

/// <summary>
/// The mix. Creates any missing bus at runtime, so nothing depends on
/// someone having wired default_bus_layout.tres by hand.
/// </summary>
public static class AudioBuses
{
    /// <summary>
    /// Order matters: Master comes first, so it exists before any other bus sends to it.
    /// </summary>
    public static readonly string[] Names = { "Master", "SFX", "Ambience", "UI", "Music" };

    const string SettingsPath = "user://settings.cfg";

    // Default slider positions, linear 0..1.
    static readonly Dictionary<string, float> Defaults = new()
    {
        ["Master"] = .9f, ["SFX"] = 1f, ["Ambience"] = .8f, ["UI"] = .85f, ["Music"] = .55f,
    };
    /// <summary>
    /// A copy of the defaults, so Set never changes the fallback values that Load reads.
    /// </summary>
    public static readonly Dictionary<string, float> Volumes = new(Defaults);

    static bool _ready;
    static AudioEffectLowPassFilter _muffle;

    public static void Ensure()
    {
        if (_ready) return;
        // Set before the work is done, so a second call returns early even while the first one is
        // still running.
        _ready = true;

        foreach (string n in Names)
        {
            // Existing buses are left as they are, so a hand-made layout is kept.
            if (AudioServer.GetBusIndex(n) >= 0) continue;
            AudioServer.AddBus();
            // A new bus is appended at the end, so its index is the last one.
            int i = AudioServer.BusCount - 1;
            AudioServer.SetBusName(i, n);
            AudioServer.SetBusSend(i, "Master");
        }

        // The muffler: before all effects, so it tints the reverb tails too.
        int sfx = AudioServer.GetBusIndex("SFX");
        // A cutoff of 20 kHz is effectively transparent; SetMuffle lowers it from there.
        _muffle = new AudioEffectLowPassFilter { CutoffHz = 20000f, Resonance = .5f };
        // Effect slot 0 keeps the filter ahead of the reverb added at slot 1.
        AudioServer.AddBusEffect(sfx, _muffle, 0);

        // Small room tail on the gameplay bus only, so dry one-shots don't
        // sit dead on the ears while the menu and the stingers stay clean.
        AudioServer.AddBusEffect(sfx, new AudioEffectReverb
        {
            RoomSize = .35f, Damping = .6f, Wet = .07f, Dry = 1f, Spread = .6f,
        }, 1);

        // The safety limiter. On Master, so it catches the whole mix and
        // costs nothing when nothing clips.
        AudioServer.AddBusEffect(AudioServer.GetBusIndex("Master"), new AudioEffectHardLimiter
        {
            CeilingDb = -.5f, PreGainDb = 0f,
        }, 0);

        // Applies the saved volumes only after the buses exist, because Set skips any bus it can't
        // find.
        Load();
    }

    /// <summary>0 is clear, 1 is fully muffled. The curve closes the filter quickly at first.</summary>
    public static void SetMuffle(float amount)
    {
        // Does nothing until Ensure has created the filter.
        if (_muffle == null) return;
        amount = Mathf.Clamp(amount, 0f, 1f);
        // Worked example: amount 0.5 gives 0.5^0.6 ≈ 0.66, so the cutoff is about 20000 − 0.66 ×
        // 19300 ≈ 7260 Hz.
        _muffle.CutoffHz = Mathf.Lerp(20000f, 700f, Mathf.Pow(amount, .6f));
    }

    public static void Set(string bus, float linear)
    {
        // The stored value keeps the clamped level even when the bus doesn't exist yet, so a later
        // save still writes it.
        Volumes[bus] = Mathf.Clamp(linear, 0f, 1f);
        int i = AudioServer.GetBusIndex(bus);
        if (i < 0) return;
        // -80 dB is silence, but don't pay for -inf on a zero slider.
        AudioServer.SetBusVolumeDb(i, Mathf.LinearToDb(Mathf.Max(Volumes[bus], 0.0001f)));
        // Slider values at or below 0.001 also mute the bus, because the 0.0001 floor alone still
        // leaves it at -80 dB.
        AudioServer.SetBusMute(i, Volumes[bus] <= 0.001f);
    }

    public static void Load()
    {
        var cfg = new ConfigFile();
        // A missing or unreadable file leaves the config empty, so every bus falls back to its
        // default.
        cfg.Load(SettingsPath);
        foreach (string n in Names)
            Set(n, (float)(double)cfg.GetValue("audio", n.ToLowerInvariant(), Defaults[n]));
    }

    public static void Save()
    {
        // Other settings may live in this same file; read it back first so
        // a save here can't wipe those sections out.
        var cfg = new ConfigFile();
        cfg.Load(SettingsPath);
        foreach (string n in Names) cfg.SetValue("audio", n.ToLowerInvariant(), Volumes[n]);
        cfg.Save(SettingsPath);
    }
}
