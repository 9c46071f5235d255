using Godot;

namespace LORNEREX.Client.Audio;

/// <summary>
/// A single sound event definition: which file(s) to play, on which bus,
/// with how much volume, how much pitch variation, the max distance for
/// spatial attenuation, its priority and whether it loops.
/// </summary>
public sealed record SoundDef(
    string Id,
    string[] Files,
    AudioBus Bus,
    float VolumeDb,
    float PitchVar,
    float MaxDistance,
    float UnitSize,
    int Priority,
    bool Loop = false
);
