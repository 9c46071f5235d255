/*
 * Interfaces that keep the game apart from a concrete network library. The client connects with a
 * hello payload and exchanges raw byte spans. The server identifies peers by integer connection
 * ids, and both sides report traffic totals through TransportStats.
 */
namespace LORNEREX.Net;

/// <summary>Delivery mode for a connection.</summary>
public enum Delivery : byte { Unreliable, Reliable }

/// <summary>
/// A ReadOnlySpan can't be stored on the heap, so a handler that needs the data after returning
/// must copy it.
/// </summary>
public delegate void ConnDataHandler(int conn, ReadOnlySpan<byte> data);
public delegate void DataHandler(ReadOnlySpan<byte> data);

public interface IClientTransport : IDisposable
{
    /// <summary>
    /// The hello bytes are the payload that reaches the server's OnConnect along with the new
    /// connection id.
    /// </summary>
    void Connect(string host, int port, byte[] hello);
    void Poll();
    void Send(ReadOnlySpan<byte> data, Delivery delivery);
    void Disconnect();
    bool IsConnected { get; }
    int RttMs { get; }
    float PacketLossPercent { get; }
    TransportStats Stats { get; }
    Action? OnConnected { get; set; }
    Action<string>? OnDisconnected { get; set; }
    DataHandler? OnData { get; set; }
}

public interface IServerTransport : IDisposable
{
    void Start(int port);
    void Poll();
    void Send(int conn, ReadOnlySpan<byte> data, Delivery delivery);
    void Disconnect(int conn);
    /// <summary>Connection probe RTT in milliseconds, or -1 if unknown.</summary>
    int RttMs(int conn);
    TransportStats Stats { get; }
    /// <summary>
    /// Receives the connection id and the hello bytes the client passed to Connect, and returns a
    /// bool.
    /// </summary>
    Func<int, byte[], bool>? OnConnect { get; set; }
    Action<int>? OnDisconnect { get; set; }
    ConnDataHandler? OnData { get; set; }
}

public struct TransportStats
{
    public long BytesSent, BytesReceived, PacketsSent, PacketsReceived;
}
