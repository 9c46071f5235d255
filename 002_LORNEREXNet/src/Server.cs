/*
 * Holds the server's networking settings (snapshot interval, distance radii) and plain counters
 * describing server tick time, traffic and load.
 */
namespace LORNEREX.Net;

/// <summary>Networking knobs.</summary>
public sealed class ServerOptions
{
    /// <summary>
    /// A client sets its interpolation delay to at least three snapshot intervals, so 2 gives 6
    /// ticks.
    /// </summary>
    public int SnapshotInterval = 2; // every 2nd tick → 30 Hz
    public float NearRadius = 160f;
    public float FarRadius = 420f;
    public int FarEvery = 3;
    public float EventRadius = 160f;
}

public sealed class ServerStats
{
    public double TickMsAvg, TickMsMax;
    public long BytesOutPerSec, BytesInPerSec, PacketsOutPerSec;
    public int Clients, Players, Bots;
    public double SnapshotBytesAvg;
    public int EntitiesPerSnapshotAvg;
    public int MaxInputQueue;
}
