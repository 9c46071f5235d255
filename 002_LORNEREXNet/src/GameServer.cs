using System.Diagnostics;
using System.Numerics;
using LORNEREX.Sim;

namespace LORNEREX.Net;

/// <summary>Authoritative game server. Owns a Match, accepts connections, and drives the
/// fixed-step sim. Per-client snapshot pacing implements interest management: near players and
/// teammates every tick, far players at a fraction of the rate, all over an unreliable channel
/// (loss tolerance without head-of-line blocking — staleness is naturally superseded).</summary>
public sealed class GameServer
{
    public readonly Match Match;
    public readonly ServerStats Stats = new();
    public readonly ServerOptions Options;
    /// <summary>Optional sim-side observer for every drained event (before encoding/LOD) —
    /// the host (e.g. a spectator view) hooks this for full-fidelity feedback.</summary>
    public Action<GameEvent>? OnEvent;

    private readonly IServerTransport _transport;
    private readonly Dictionary<int, Client> _clients = new();
    private bool _rosterDirty;
    private readonly NetWriter _w = new(4096);
    private readonly NetWriter _ev = new(8192);
    private readonly List<(int id, float d2)> _interest = new();
    /// <summary>
    /// Space reserved for one remote entry when deciding whether another still fits in a snapshot
    /// packet.
    /// </summary>
    private const int RemoteEntryBytes = 37;

    private readonly Stopwatch _sw = new();
    private double _tickMsSum, _tickMsMax;
    private int _tickCount;
    private long _lastBytesOut, _lastBytesIn, _lastPacketsOut;

    public GameServer(IServerTransport transport, Match match, ServerOptions? options = null)
    {
        _transport = transport;
        Match = match;
        Options = options ?? new ServerOptions();
        _transport.OnConnect = HandleConnect;
        _transport.OnDisconnect = HandleDisconnect;
        _transport.OnData = HandleData;
    }

    private sealed class Client
    {
        public int Conn;
        public int PlayerId;
        public Hello Hello;
        public int SnapshotCounter;
        public readonly HashSet<ushort> KnownPickups = new();
    }

    public int ClientCount => _clients.Count;

    // ------------------------------------------------------------- connections

    private bool HandleConnect(int conn, byte[] helloBytes)
    {
        if (!Protocol.TryReadHello(helloBytes, out Hello hello))
            return false;                       // version mismatch
        // Blank or whitespace names fall back to a per-connection name, e.g. connection 7 becomes
        // "Player7".
        string name = string.IsNullOrWhiteSpace(hello.Name) ? $"Player{conn}" : hello.Name;
        int id = Match.AddPlayer(name, hello.Squad, isBot: false);
        // A negative id means the match refused the player; returning false makes the transport
        // drop the connection.
        if (id < 0)
            return false;                       // lobby full

        var c = new Client { Conn = conn, PlayerId = id, Hello = hello };
        // Registered before the welcome is sent so the client is already in the table for this
        // tick's broadcasts.
        _clients[conn] = c;
        SendWelcome(c);
        // Late joiners get the current pickup set at once, since earlier spawn events were only
        // ever sent to clients present then.
        SendAllPickups(c);
        _rosterDirty = true;
        return true;
    }

    private void HandleDisconnect(int conn)
    {
        // Only known connections release a player slot, so a second disconnect for the same
        // connection does nothing.
        if (!_clients.Remove(conn, out Client? c)) return;
        Match.RemovePlayer(c.PlayerId);
        _rosterDirty = true;
    }

    private void HandleData(int conn, ReadOnlySpan<byte> data)
    {
        // Data from connections without a client entry (refused or already gone) is dropped.
        if (!_clients.TryGetValue(conn, out Client? c) || data.Length == 0) return;
        try
        {
            var reader = new NetReader(data);
            var type = (MsgType)reader.U8();
            if (type == MsgType.Input)
            {
                // The count is one byte but at most 16 commands are read, so an oversized count
                // cannot flood the input queue.
                int n = reader.U8();
                for (int i = 0; i < n && i < 16; i++)
                {
                    InputCmd cmd = Protocol.ReadInput(ref reader);
                    // Commands with NaN or infinite aim angles are skipped so they never reach the
                    // sim.
                    if (!float.IsFinite(cmd.Yaw) || !float.IsFinite(cmd.Pitch)) continue;
                    Match.EnqueueInput(c.PlayerId, ref cmd);
                }
            }
        }
        catch (FormatException)
        {
            // malformed packet: ignore
        }
    }

    // ---------------------------------------------------------------- sending

    private void SendWelcome(Client c)
    {
        _w.Reset();
        _w.U8((byte)MsgType.Welcome);
        _w.U8(Protocol.Version);
        _w.U8((byte)c.PlayerId);
        _w.I32(Match.World.Seed);
        _w.U32(Match.Tick);
        _w.U8(Protocol.TickRate);
        _w.U8((byte)Options.SnapshotInterval);
        _w.U8((byte)Match.Options.Mode);
        _w.F32(Match.Options.FriendlyFireMult);
        _transport.Send(c.Conn, _w.Span, Delivery.Reliable);
    }

    private void SendAllPickups(Client c)
    {
        _ev.Reset();
        _ev.U8((byte)MsgType.Events);
        // The event count is written as a placeholder and patched once the real count is known.
        int countAt = _ev.Length;
        _ev.U16(0);
        int count = 0;
        {                                       // marker first
            // The marker goes first so the client can tell the full set is arriving rather than a
            // single incremental spawn.
            var marker = new GameEvent { Kind = EventKind.PickupsReset, Tick = Match.Tick };
            Protocol.WriteEvent(_ev, marker);
            count++;
        }
        foreach (Pickup pickup in Match.Pickups)
        {
            if (!pickup.Active) continue;
            var e = new GameEvent
            {
                Kind = EventKind.PickupSpawned, Tick = Match.Tick,
                A = pickup.Id, B = Match.PackPickup(in pickup), Pos = pickup.Pos,
            };
            Protocol.WriteEvent(_ev, e);
            count++;
        }
        _ev.PatchU16(countAt, (ushort)count);
        _transport.Send(c.Conn, _ev.Span, Delivery.Reliable);
    }

    public void Tick()
    {
        _sw.Restart();
        // Poll runs before Step so inputs from this tick's packets are queued before the sim
        // consumes them.
        _transport.Poll();
        Match.Step();
        // Events are sent before the roster flag is read because sending them can set that flag.
        SendEvents();
        if (_rosterDirty) { SendRoster(); _rosterDirty = false; }
        if (Match.Tick % (uint)Options.SnapshotInterval == 0)
            SendSnapshots();
        double ms = _sw.Elapsed.TotalMilliseconds;
        _tickMsSum += ms;
        _tickMsMax = Math.Max(_tickMsMax, ms);
        _tickCount++;
        // Stats roll every 60 ticks; the byte and packet deltas below are taken over that window.
        if (Match.Tick % Protocol.TickRate == 0) RollStats();
    }

    private void RollStats()
    {
        TransportStats ts = _transport.Stats;
        Stats.TickMsAvg = _tickCount > 0 ? _tickMsSum / _tickCount : 0;
        Stats.TickMsMax = _tickMsMax;
        Stats.BytesOutPerSec = ts.BytesSent - _lastBytesOut;
        Stats.BytesInPerSec = ts.BytesReceived - _lastBytesIn;
        Stats.PacketsOutPerSec = ts.PacketsSent - _lastPacketsOut;
        Stats.Clients = _clients.Count;
        Stats.Players = Match.Players.Count(p => p != null);
        Stats.Bots = Match.BotCount;
        Stats.SnapshotBytesAvg = _snapCount > 0 ? (double)_snapBytes / _snapCount : 0;
        Stats.EntitiesPerSnapshotAvg = _snapCount > 0 ? (int)(_snapEntities / _snapCount) : 0;
        Stats.MaxInputQueue = Match.Players.Where(p => p != null && !p.IsBot)
            .Select(p => p!.Inputs.Count).DefaultIfEmpty(0).Max();
        // Transport totals are cumulative, so the last values are kept to turn them into
        // per-window deltas.
        _lastBytesOut = ts.BytesSent; _lastBytesIn = ts.BytesReceived; _lastPacketsOut = ts.PacketsSent;
        _tickMsSum = 0; _tickMsMax = 0; _tickCount = 0; _snapBytes = 0; _snapCount = 0; _snapEntities = 0;
    }

    /// <summary>Whole-roster list, sent around connects/disconnects.</summary>
    private void SendRoster()
    {
        _w.Reset();
        _w.U8((byte)MsgType.Roster);
        var present = Match.Players.Where(p => p != null).ToList();
        _w.U8((byte)present.Count);
        foreach (PlayerSlot p in present)
        {
            // The bool is the bot flag the client reads: a server bot, or a connected client whose
            // hello says it is a bot. The id byte limits the roster to ids below 256.
            bool botClient = _clients.Values.Any(c => c.PlayerId == p.Id && c.Hello.IsBot);
            _w.U8((byte)p.Id);
            _w.U8((byte)p.Squad);
            _w.Bool(p.IsBot || botClient);
            _w.Str(p.Name);
        }
        foreach (Client c in _clients.Values)
            _transport.Send(c.Conn, _w.Span, Delivery.Reliable);
    }

    private static bool IsLocalCombatEvent(EventKind k) =>
        k is EventKind.Hit or EventKind.Killed or EventKind.Glance
            or EventKind.ItemUsed or EventKind.PickedUp or EventKind.Downed or EventKind.Revived;

    private void SendEvents()
    {
        var events = Match.Events;
        if (events.Count == 0) return;
        // The observer sees every event unfiltered, before per-client distance and ownership
        // culling.
        if (OnEvent != null) foreach (GameEvent e in events) OnEvent(e);
        foreach (GameEvent e in events)     // roster change on connect/disconnect
            if (e.Kind is EventKind.PlayerJoined or EventKind.PlayerLeft)
                _rosterDirty = true;

        float evR2 = Options.EventRadius * Options.EventRadius;
        foreach (Client c in _clients.Values)
        {
            Vector3 at = ViewerPos(c);
            _ev.Reset();
            _ev.U8((byte)MsgType.Events);
            int countAt = _ev.Length;
            _ev.U16(0);
            int count = 0;
            foreach (GameEvent e in events)
            {
                if (e.Kind is EventKind.PlayerJoined or EventKind.PlayerLeft)
                    continue;          // roster broadcast instead
                if (IsLocalCombatEvent(e.Kind))
                {
                    // A client always gets combat events where it is one of the two participants,
                    // whatever the distance.
                    bool mine = e.A == c.PlayerId || e.B == c.PlayerId;
                    // Blade-on-world glances and item uses only go to the players involved.
                    if (!mine && e.Kind is EventKind.Glance or EventKind.ItemUsed) continue;
                    // Other combat events go only to clients whose viewer point is within the
                    // event radius; non-combat events go to everyone.
                    if (!mine && Vector3.DistanceSquared(e.Pos, at) > evR2) continue;
                }
                Protocol.WriteEvent(_ev, e);
                count++;
            }
            // A client with nothing relevant gets no packet this tick.
            if (count == 0) continue;
            _ev.PatchU16(countAt, (ushort)count);
            _transport.Send(c.Conn, _ev.Span, Delivery.Reliable);
        }
        // Events are cleared only after every client has been served, so each event is drained
        // once.
        events.Clear();
    }

    /// <summary>Who a client's snapshot is centered on: its own player, or — while it's downed —
    /// the first squadmate still up, else itself. Keeps that squadmate in near-LOD instead of
    /// dropping into the far bucket.</summary>
    private Vector3 ViewerPos(Client c)
    {
        PlayerSlot self = Match.Players[c.PlayerId];
        // An empty slot yields the origin as the viewer point.
        if (self == null) return Vector3.Zero;
        if (self.State.Life != Life.Downed)
            return self.State.Pos;
        foreach (int mate in Match.Squads[self.Squad].Members)
        {
            PlayerSlot p = Match.Players[mate];
            if (p != null && p.State.Life == Life.Alive)
                return p.State.Pos;
        }
        return self.State.Pos;
    }

    /// <summary>Snapshot byte and entity totals since the last stats roll.</summary>
    private long _snapBytes, _snapCount, _snapEntities;

    private void SendSnapshots()
    {
        var info = new MatchInfo
        {
            Phase = Match.Phase, PhaseTimer = Match.PhaseTimer,
            MatchNumber = Match.MatchNumber, AliveSquads = Match.AliveSquadCount(),
            AlivePlayers = Match.AlivePlayerCount(), WinnerSquad = Match.WinnerSquad,
            LiveTime = Match.LiveDuration,
        };
        if (Match.Options.Mode == MatchMode.Arena)
        {
            info.Round = Match.Round;
            info.RoundsToWin = Match.Options.RoundsToWin;
            info.Scores = Match.Squads.Where(s => s.Members.Count > 0)
                .Select(s => (s.Id, Match.RoundWins.GetValueOrDefault(s.Id))).ToArray();
        }
        foreach (Client c in _clients.Values)
            SendSnapshot(c, info);
    }

    /// <summary>Build this client's snapshot and send it as one or more unreliable packets that
    /// each stay under a 1000-byte budget: packet 0 carries the own-state block, match/zone info
    /// and the nearest interest entries; continuation packets carry further entries. Every packet
    /// carries the world tick and its packet index, so packets may be lost or reordered
    /// independently. At most 32 packets go to one client per tick.</summary>
    private void SendSnapshot(Client c, in MatchInfo info)
    {
        PlayerSlot me = Match.Players[c.PlayerId];
        if (me == null) return;
        // Counts snapshots for this client, so the far band is refreshed on every FarEvery-th
        // snapshot, e.g. every third when FarEvery is 3.
        c.SnapshotCounter++;
        Vector3 at = ViewerPos(c);
        float nearR2 = Options.NearRadius * Options.NearRadius;
        float farR2 = Options.FarRadius * Options.FarRadius;
        bool farTick = c.SnapshotCounter % Options.FarEvery == 0;

        // Interest: teammates always; others by ascending distance with a near band and
        // a thinner far band.
        _interest.Clear();
        foreach (PlayerSlot p in Match.Players)
        {
            if (p == null || p.Id == c.PlayerId) continue;
            float d2 = Vector3.DistanceSquared(p.State.Pos, at);
            bool teammate = p.Squad == me.Squad;
            if (teammate || d2 <= nearR2 || (farTick && d2 <= farR2))
                _interest.Add((p.Id, teammate ? -1f : d2));
        }
        _interest.Sort((a, b) => a.d2.CompareTo(b.d2));

        int packet = 0, idx = 0, totalBytes = 0;
        while (true)
        {
            _w.Reset();
            _w.U8((byte)MsgType.Snapshot);
            _w.U32(Match.Tick);
            _w.U32(me.LastProcessedSeq);
            _w.U8((byte)packet);
            // Tells the client how deep its server-side input queue is, clamped to fit one byte.
            _w.U8((byte)Math.Min(255, me.Inputs.Count));
            if (packet == 0)
            {
                Protocol.WriteMatchInfo(_w, info);
                Protocol.WriteZone(_w, Match.Zone);
                Protocol.WriteFullState(_w, me.State);
            }
            int countAt = _w.Length;
            _w.U8(0);
            int n = 0;
            while (idx < _interest.Count
                   && _w.Length + RemoteEntryBytes <= Protocol.MaxPacketBytes
                   && n < 255)
            {
                PlayerSlot p = Match.Players[_interest[idx].id];
                _w.U8((byte)p.Id);
                Protocol.WriteRemoteState(_w, p.State);
                idx++;
                n++;
            }
            // The real entry count replaces the placeholder written above.
            _w.PatchU8(countAt, (byte)n);

            _transport.Send(c.Conn, _w.Span, Delivery.Unreliable);
            totalBytes += _w.Length;
            packet++;
            // After 32 packets any remaining interest entries are left out of this tick's
            // snapshot.
            if (idx >= _interest.Count || packet >= 32) break;
        }
        _snapBytes += totalBytes;
        _snapCount++;
        // Counts entities chosen for interest, including any left out by the packet cap.
        _snapEntities += _interest.Count;
    }
}
