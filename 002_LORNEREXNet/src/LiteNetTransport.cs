/*
 * Wraps LiteNetLib's UDP NetManager as a server transport and a client transport that hand raw
 * byte spans to callbacks and send them with reliable-ordered or unreliable delivery. The server
 * keys peers by LiteNetLib peer id, and that id is the connection number passed to OnConnect,
 * OnDisconnect, OnData, Send and RttMs. The server accepts a request at transport level before
 * OnConnect judges the hello bytes, and it disconnects the peer if OnConnect returns false. Both
 * sides count packets and bytes in a TransportStats value. Optional latency and loss simulation is
 * fixed at construction.
 */
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;

namespace LORNEREX.Net;

/// <summary>Server-side transport over LiteNetLib (UDP). LiteNetLib is a polled, single-thread
/// object: the owner calls Poll() from its tick. Built-in simulation hooks emulate latency and
/// loss without external tooling.</summary>
public sealed class LiteNetServerTransport : IServerTransport
{
    private readonly NetManager _net;
    private readonly EventBasedNetListener _listener = new();
    private readonly Dictionary<int, NetPeer> _peers = new();
    private TransportStats _stats;

    public Func<int, byte[], bool>? OnConnect { get; set; }
    public Action<int>? OnDisconnect { get; set; }
    public ConnDataHandler? OnData { get; set; }
    public TransportStats Stats => _stats;
    public long OversizeDrops { get; private set; }

    public LiteNetServerTransport(int maxConnections = 128, int simLatencyMs = 0, int simLossPercent = 0)
    {
        _net = new NetManager(_listener)
        {
            AutoRecycle = true,
            UpdateTime = 1,
            DisconnectTimeout = 8000,
            UnsyncedEvents = false,
        };
        if (simLatencyMs > 0)
        {
            _net.SimulateLatency = true;
            // LiteNetLib takes round-trip figures and delays each direction by half of them, so a
            // 100 ms setting gives 50 to 60 ms one way.
            _net.SimulationMinLatency = simLatencyMs;
            // The 20 ms gap between minimum and maximum adds random jitter on top of the base
            // latency.
            _net.SimulationMaxLatency = simLatencyMs + 20;
        }
        if (simLossPercent > 0)
        {
            _net.SimulatePacketLoss = true;
            _net.SimulationPacketLossChance = simLossPercent;
        }

        _listener.ConnectionRequestEvent += req =>
        {
            // The limit counts peers LiteNetLib holds as connected, so with the default of 128 the
            // 129th request is rejected before its hello is read.
            if (_net.ConnectedPeersCount >= maxConnections) { req.Reject(); return; }
            byte[] hello = req.Data.GetRemainingBytes();
            NetPeer peer = req.Accept();           // transport-level accept
            // The peer is registered before OnConnect runs, because the connect handler sends its
            // welcome and pickup messages from inside the callback, and Send ignores connections
            // not in _peers.
            _peers[peer.Id] = peer;
            if (OnConnect != null && !OnConnect(peer.Id, hello))
            {                                       // game-level (version/lobby-full) refusal
                // Removing the entry first means the later PeerDisconnectedEvent finds no entry,
                // so a refused peer never raises OnDisconnect.
                _peers.Remove(peer.Id);
                _net.DisconnectPeer(peer);
            }
        };
        _listener.PeerDisconnectedEvent += (peer, _) =>
        {
            // The Remove guard keeps OnDisconnect to one call per connection, since
            // Disconnect(conn) has already removed the entry and invoked it.
            if (_peers.Remove(peer.Id)) OnDisconnect?.Invoke(peer.Id);
        };
        _listener.NetworkReceiveEvent += (peer, reader, _, _) =>
        {
            // The span points into LiteNetLib's receive buffer, and AutoRecycle returns that
            // buffer after the handler, so OnData must finish with the bytes before it returns.
            var data = reader.RawData.AsSpan(reader.Position, reader.AvailableBytes);
            _stats.PacketsReceived++;
            _stats.BytesReceived += data.Length;
            // Packets from peers no longer in _peers still count in the stats but are not
            // forwarded.
            if (_peers.ContainsKey(peer.Id)) OnData?.Invoke(peer.Id, data);
        };
    }

    public void Start(int port)
    {
        if (!_net.Start(port))
            throw new InvalidOperationException($"could not bind UDP port {port}");
    }

    public void Poll() => _net.PollEvents();

    public void Send(int conn, ReadOnlySpan<byte> data, Delivery delivery)
    {
        if (!_peers.TryGetValue(conn, out NetPeer? peer)) return;
        var method = delivery == Delivery.Reliable ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable;
        // Only unreliable sends are checked against the single-packet limit; reliable messages go
        // through at any size. A dropped oversize packet counts in OversizeDrops but not in the
        // sent totals.
        if (method == DeliveryMethod.Unreliable && data.Length > peer.GetMaxSinglePacketSize(method))
        {
            OversizeDrops++;                        // never fragment snapshots, ever
            return;
        }
        _stats.PacketsSent++;
        _stats.BytesSent += data.Length;
        peer.Send(data, method);
    }

    public void Disconnect(int conn)
    {
        if (_peers.Remove(conn, out NetPeer? peer))
        {
            _net.DisconnectPeer(peer);
            OnDisconnect?.Invoke(conn);
        }
    }

    /// <summary>
    /// An unknown connection reports 0 rather than failing.
    /// </summary>
    public int RttMs(int conn) => _peers.TryGetValue(conn, out NetPeer? p) ? p.RoundTripTime : 0;

    public void Dispose() => _net.Stop();
}

/// <summary>Client-side mirror of LiteNetServerTransport over the same wire format.</summary>
public sealed class LiteNetClientTransport : IClientTransport
{
    private readonly NetManager _net;
    private readonly EventBasedNetListener _listener = new();
    private NetPeer? _peer;
    private TransportStats _stats;

    public bool IsConnected => _peer != null && _peer.ConnectionState == ConnectionState.Connected;
    public int RttMs => _peer?.RoundTripTime ?? 0;
    public float PacketLossPercent => _peer?.Statistics.PacketLossPercent ?? 0f;
    public TransportStats Stats => _stats;
    public Action? OnConnected { get; set; }
    public Action<string>? OnDisconnected { get; set; }
    public DataHandler? OnData { get; set; }

    public LiteNetClientTransport(int simLatencyMs = 0, int simLossPercent = 0)
    {
        _net = new NetManager(_listener)
        {
            AutoRecycle = true,
            UpdateTime = 1,
            DisconnectTimeout = 8000,
            EnableStatistics = true,
        };
        if (simLatencyMs > 0)
        {
            _net.SimulateLatency = true;
            _net.SimulationMinLatency = simLatencyMs;
            _net.SimulationMaxLatency = simLatencyMs + 20;
        }
        if (simLossPercent > 0)
        {
            _net.SimulatePacketLoss = true;
            _net.SimulationPacketLossChance = simLossPercent;
        }
        _listener.PeerConnectedEvent += _ =>
        {
            OnConnected?.Invoke();
        };
        // The disconnect reason reaches the callback as the name of LiteNetLib's enum value.
        _listener.PeerDisconnectedEvent += (_, info) => OnDisconnected?.Invoke(info.Reason.ToString());
        _listener.NetworkReceiveEvent += (_, reader, _, _) =>
        {
            var data = reader.RawData.AsSpan(reader.Position, reader.AvailableBytes);
            _stats.PacketsReceived++;
            _stats.BytesReceived += data.Length;
            OnData?.Invoke(data);
        };
    }

    public void Connect(string host, int port, byte[] hello)
    {
        _net.Start();
        // Only an IPv4 address is used, so a host that resolves only to IPv6 throws here.
        IPAddress ip = Dns.GetHostAddresses(host)
                           .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                       ?? throw new InvalidOperationException($"cannot resolve {host}");
        _peer = _net.Connect(new IPEndPoint(ip, port), hello);
    }

    public void Poll() => _net.PollEvents();

    public void Send(ReadOnlySpan<byte> data, Delivery delivery)
    {
        // Sends made before the connection is established are silently discarded and are not
        // counted.
        if (_peer == null || !IsConnected) return;
        _stats.PacketsSent++;
        _stats.BytesSent += data.Length;
        _peer.Send(data, delivery == Delivery.Reliable ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable);
    }

    public void Disconnect() => _peer?.Disconnect();

    public void Dispose() => _net.Stop();
}
