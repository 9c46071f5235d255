// A stand-in for the Godot engine's C# API (AudioServer and its effects); it plays nothing.
#nullable disable
using System.Collections.Generic;

namespace Godot;

/// <summary>
/// The bus layout as the code builds it: names, sends, volumes, mutes and effects are kept so they
/// read back as set. Starts with the one "Master" bus Godot always has.
/// </summary>
public static class AudioServer
{
    sealed class Bus
    {
        public string Name = "";
        public string Send = "";
        public float VolumeDb;
        public bool Mute;
        public readonly List<AudioEffect> Effects = new();
    }

    static readonly List<Bus> _buses = new() { new Bus { Name = "Master" } };

    public static int BusCount
    {
        get => _buses.Count;
        set
        {
            while (_buses.Count > Math.Max(1, value)) _buses.RemoveAt(_buses.Count - 1);
            while (_buses.Count < value) AddBus();
        }
    }

    public static void AddBus(int atPosition = -1)
    {
        var bus = new Bus { Name = NewBusName(), Send = "Master" };
        if (atPosition < 0 || atPosition > _buses.Count) _buses.Add(bus);
        else _buses.Insert(atPosition, bus);
    }

    // Godot names new buses "New Bus", then "New Bus 2", "New Bus 3"...
    static string NewBusName()
    {
        string name = "New Bus";
        for (int n = 2; _buses.Exists(b => b.Name == name); n++) name = $"New Bus {n}";
        return name;
    }

    public static int GetBusIndex(StringName busName) => _buses.FindIndex(b => b.Name == busName.ToString());
    public static string GetBusName(int busIdx) => _buses[busIdx].Name;
    public static void SetBusName(int busIdx, string name) => _buses[busIdx].Name = name;
    public static void SetBusSend(int busIdx, StringName send) => _buses[busIdx].Send = send.ToString();
    public static float GetBusVolumeDb(int busIdx) => _buses[busIdx].VolumeDb;
    public static void SetBusVolumeDb(int busIdx, float volumeDb) => _buses[busIdx].VolumeDb = volumeDb;
    public static bool IsBusMute(int busIdx) => _buses[busIdx].Mute;
    public static void SetBusMute(int busIdx, bool enable) => _buses[busIdx].Mute = enable;

    public static void AddBusEffect(int busIdx, AudioEffect effect, int atPosition = -1)
    {
        var effects = _buses[busIdx].Effects;
        if (atPosition < 0 || atPosition > effects.Count) effects.Add(effect);
        else effects.Insert(atPosition, effect);
    }

    public static int GetBusEffectCount(int busIdx) => _buses[busIdx].Effects.Count;
}

public class AudioEffect : Resource
{
}

public class AudioEffectFilter : AudioEffect
{
    public float CutoffHz { get; set; } = 2000f;
    public float Resonance { get; set; } = .5f;
}

public class AudioEffectLowPassFilter : AudioEffectFilter
{
}

public class AudioEffectReverb : AudioEffect
{
    public float RoomSize { get; set; } = .8f;
    public float Damping { get; set; } = .5f;
    public float Spread { get; set; } = 1f;
    public float Dry { get; set; } = 1f;
    public float Wet { get; set; } = .5f;
}

public class AudioEffectHardLimiter : AudioEffect
{
    public float CeilingDb { get; set; } = -.3f;
    public float PreGainDb { get; set; }
}
