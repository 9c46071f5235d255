// A stand-in for the Godot engine's C# API (audio streams and players); it plays nothing.
#nullable disable
using System.IO;

namespace Godot;

public class AudioStream : Resource
{
    public virtual double GetLength() => 0;

    // Shared by both players: a stream of length 0 (unknown) or one that loops plays until stopped.
    internal static bool Start(AudioStream stream, float from, out double left)
    {
        left = stream == null ? 0 : stream.GetLength() - from;
        return stream != null;
    }

    internal static bool Run(AudioStream stream, ref double left, double step) =>
        stream == null || stream.GetLength() <= 0 || stream is AudioStreamOggVorbis { Loop: true } || (left -= step) > 0;
}

/// <summary>Knows its file's length; nothing is decoded or heard.</summary>
public class AudioStreamOggVorbis : AudioStream
{
    double _length;

    public bool Loop { get; set; }

    public override double GetLength() => _length;

    /// <summary>A stream for an existing file (a res:// or user:// path must be globalized first), or null.</summary>
    public static AudioStreamOggVorbis LoadFromFile(string path)
    {
        if (!File.Exists(path)) return null;
        return new AudioStreamOggVorbis { _length = OggLength(File.ReadAllBytes(path)) };
    }

    // Length = the last page's granule position (samples) over the rate in the Vorbis
    // identification header; 0 when the file is not Ogg Vorbis.
    static double OggLength(byte[] d)
    {
        if (d.Length < 28 || d[0] != 'O' || d[1] != 'g' || d[2] != 'g' || d[3] != 'S') return 0;
        int id = 27 + d[26];
        if (id + 16 > d.Length || d[id] != 1) return 0;
        uint rate = BitConverter.ToUInt32(d, id + 12);
        for (int p = d.Length - 27; p >= 0; p--)
        {
            if (d[p] != 'O' || d[p + 1] != 'g' || d[p + 2] != 'g' || d[p + 3] != 'S') continue;
            long granule = BitConverter.ToInt64(d, p + 6);
            return rate == 0 || granule <= 0 ? 0 : (double)granule / rate;
        }
        return 0;
    }
}

/// <summary>Playing is set by Play (when there is a stream, as in Godot) and cleared by Stop or when a
/// non-looping stream of known length has run out; nothing is heard.</summary>
public class AudioStreamPlayer : Node
{
    public AudioStream Stream { get; set; }
    public StringName Bus { get; set; } = "Master";
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;
    public bool Playing { get; set; }

    double _left;

    public void Play(float fromPosition = 0) => Playing = AudioStream.Start(Stream, fromPosition, out _left);
    public void Stop() => Playing = false;

    public override void _Process(double delta) => Playing = Playing && AudioStream.Run(Stream, ref _left, delta * PitchScale);
}

/// <summary>Playing is set by Play (when there is a stream, as in Godot) and cleared by Stop or when a
/// non-looping stream of known length has run out; nothing is heard.</summary>
public class AudioStreamPlayer3D : Node3D
{
    public enum AttenuationModelEnum { InverseDistance = 0 }
    public enum DopplerTrackingEnum { Disabled = 0 }

    public AudioStream Stream { get; set; }
    public StringName Bus { get; set; } = "Master";
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;
    public float UnitSize { get; set; } = 10f;
    public float MaxDistance { get; set; }
    public float PanningStrength { get; set; } = 1f;
    public AttenuationModelEnum AttenuationModel { get; set; }
    public float AttenuationFilterCutoffHz { get; set; } = 5000f;
    public float AttenuationFilterDb { get; set; } = -24f;
    public DopplerTrackingEnum DopplerTracking { get; set; }
    public bool Playing { get; set; }

    double _left;

    public void Play(float fromPosition = 0) => Playing = AudioStream.Start(Stream, fromPosition, out _left);
    public void Stop() => Playing = false;

    public override void _Process(double delta) => Playing = Playing && AudioStream.Run(Stream, ref _left, delta * PitchScale);
}
