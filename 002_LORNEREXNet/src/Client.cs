using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using LORNEREX.Sim;

namespace LORNEREX.Net;

/// <summary>Interpolation history for one remote entity. Ticks arrive in increasing order; older ones are dropped.</summary>
public sealed class RemoteEntity
{
    public const int BufferSize = 16;   // ~260 ms at 60 Hz; keeps InterpDelayTicks up to ~13

    public readonly int Id;
    private readonly uint[] _ticks = new uint[BufferSize];
    private readonly PlayerState[] _states = new PlayerState[BufferSize];
    private int _count;

    public PlayerState Render;       // what the camera/visuals use this frame
    public uint LastTick { get; private set; }   // newest server tick received; prune staleness
    public bool Extrapolating { get; private set; }

    public RemoteEntity(int id) => Id = id;

    public void Push(uint tick, in PlayerState s)
    {
        // Samples must arrive in strictly increasing tick order; a duplicate or older tick is
        // dropped, so a reordered snapshot never rewinds the history.
        if (_count > 0 && tick <= LastTick) return;
        // Teleport (respawn) between consecutive samples — discard history so we snap instead of gliding.
        if (_count > 0 && Vector3.DistanceSquared(_states[_count - 1].Pos, s.Pos) > 100f)
        {
            // Snapping Render here means a teleport shows at once instead of waiting for Sample,
            // and the emptied buffer keeps Lerp from gliding across the gap.
            _count = 0;   Render = s;
        }
        // When full, the oldest sample shifts out so the buffer stays sorted oldest→newest in
        // slots 0.._count-1.
        if (_count == BufferSize)
        {
            Array.Copy(_ticks, 1, _ticks, 0, BufferSize - 1);
            Array.Copy(_states, 1, _states, 0, BufferSize - 1);
            _count--;
        }
        _ticks[_count] = tick;   _states[_count] = s;   _count++;
        // LastTick is only ever raised, because the early return above rejects anything not newer.
        LastTick = tick;
    }

    public void Sample(double renderTick)
    {
        // When StateAt fails (empty buffer), Render keeps its last value instead of resetting to
        // default.
        if (StateAt(renderTick, out var s, out bool extrap)) { Render = s; Extrapolating = extrap; }
    }

    /// <summary>Interpolated state at an arbitrary tick. False if the buffer is empty.</summary>
    public bool StateAt(double tick, out PlayerState result, out bool extrapolating)
    {
        result = default; extrapolating = false;
        if (_count == 0) return false;

        // Ticks before the oldest sample clamp to it, so a render tick behind the buffer holds the
        // first pose instead of failing.
        if (tick <= _ticks[0]) { result = _states[0]; return true; }

        // Find the bracket, newest → oldest.
        for (int i = _count - 1; i >= 0; i--)
        {
            // Scanning from the newest end means a current render tick usually matches within the
            // first step or two.
            if (_ticks[i] > tick) continue;

            if (i == _count - 1)
            {
                // Past the newest sample: hold, then predict along velocity for a short window.
                extrapolating = true;
                // Extrapolation is capped at 0.25 s; for example, 30 ticks past the newest sample
                // at 60 Hz would be 0.5 s but moves only 0.25 s along velocity.
                float dtx = MathF.Min((float)(tick - _ticks[i]) * Protocol.TickDt, 0.25f);
                result = _states[i];
                result.Pos += new Vector3(result.Vel.X, 0, result.Vel.Z) * dtx;   // gravity not sim'd for remotes
                result.ActionTime += dtx;
                return true;
            }

            ref readonly var a = ref _states[i];
            ref readonly var b = ref _states[i + 1];
            // The earlier branch ensures tick ≥ _ticks[0] and Push keeps ticks strictly
            // increasing, so the divisor is never zero; t falls in [0, 1).
            float t = (float)((tick - _ticks[i]) / (_ticks[i + 1] - _ticks[i]));
            result = a;
            result.Pos   = Vector3.Lerp(a.Pos, b.Pos, t);
            result.Vel   = Vector3.Lerp(a.Vel, b.Vel, t);
            result.Yaw   = SimMath.LerpAngle(a.Yaw, b.Yaw, t);
            result.Pitch = SimMath.Lerp(a.Pitch, b.Pitch, t);
            // ActionTime is lerped only when both samples share the same action and attack;
            // otherwise the older sample's phase is advanced by elapsed ticks so the animation
            // doesn't blend between unrelated phases.
            if (a.Action == b.Action && a.AttackSerial == b.AttackSerial)
                result.ActionTime = SimMath.Lerp(a.ActionTime, b.ActionTime, t);
            else
                result.ActionTime = a.ActionTime + (float)(tick - _ticks[i]) * Protocol.TickDt;       // phase changed inside the gap
            return true;
        }
        // This is reached only when no sample's tick is ≤ tick, which the clamp above rules out
        // while the buffer is non-empty.
        return false; // tick older than our whole history
    }
}

/// <summary>
/// Networking diagnostics for a port's overlay. Plain data.
/// </summary>
public sealed class ClientStats
{
    public int RttMs;                       // transport round-trip estimate
    public float LossPercent;
    public long BytesInPerSec, BytesOutPerSec;
    public int SnapshotsPerSec;
    public int CorrectionsPerSec;           // how often the server disagreed with our prediction
    public float AvgCorrection;             // m, over corrections this second
    public float MaxCorrection;             // m, worst this second
    public int ExtrapolatingEntities;       // remotes currently extrapolating
    public int ServerInputQueue;            // server-side input backlog, from the latest snapshot
    public int UnackedInputs;               // Seq - last acked
    public float InterpDelayMs;
    public float TickOffset;                // RenderTick - LastSnapshotTick
    public int Remotes;
    public long TotalCorrections, TotalSnapshots;
}

/// <summary>
/// The headless network client. Drive it from the host's per-frame callback; it owns the fixed-step
/// accumulator. Handed to ports: a predicted local state, remote poses with stats, and one event queue.
/// </summary>
public sealed class GameClient
{
    /// <summary>
    /// The ring index is Seq % HistorySize, so an unacked span of HistorySize or more would
    /// overwrite inputs still needed for replay; Reconcile hard-snaps in that case.
    /// </summary>
    public const int HistorySize = 256;          // inputs kept for replay; at 60 Hz this is ~4.3 s, far more than the send window

    private readonly IClientTransport _transport;
    private readonly Hello _hello;

    public bool Welcomed { get; private set; }
    public int LocalId { get; private set; } = -1;
    public string? DisconnectReason { get; private set; }
    public MatchMode Mode { get; private set; }
    public MatchInfo MatchInfo;

    public WorldMap World { get; private set; } = null!;     // built on welcome from the seed
    public ZoneState Zone;                                   // authoritative

    /// <summary>Local predicted state; after prediction, never overwritten by snapshots.</summary>
    public PlayerState Predicted;
    /// <summary>Accumulated correction offset the port bleeds off into the camera. Decays exponentially in Update.</summary>
    public Vector3 VisualOffset;

    public double RenderTick { get; private set; }
    public double ServerTickEstimate { get; private set; }

    public readonly Dictionary<int, RosterEntry> Roster = new();
    public readonly Dictionary<int, RemoteEntity> Remotes = new();
    public readonly List<Pickup> Pickups = new();
    public readonly Queue<GameEvent> Events = new();
    public readonly ClientStats Stats = new();

    /// <summary>Delay behind server tip. 6 ticks = 100 ms default.</summary>
    public int InterpDelayTicks = 6;

    public Func<PlayerState, InputCmd>? InputSource;         // null ⇒ keep-alive inputs
    public BotBrain? Autopilot;                              // if set, drives inputs instead of InputSource
    public Func<int, WorldMap> WorldFactory = WorldMap.Generate;

    /// <summary>Port hook for local-only presentation of corrections.</summary>
    public Action<PlayerState, PlayerState, uint>? OnCorrection;   // (predicted, server, ackedSeq)

    // --- accessors for ports ---
    public bool Connected => _transport.IsConnected;
    public uint LastSnapshotTick { get; private set; }
    public uint Seq => _seq;
    public int SquadId => Roster.TryGetValue(LocalId, out var e) ? e.Squad : -1;

    // --- internals ---
    private const int MaxBodies = 8;   // remote bodies recorded per input
    private readonly InputCmd[] _inputs = new InputCmd[HistorySize];
    private readonly PlayerState[] _predictedAt = new PlayerState[HistorySize];
    /// <summary>
    /// Flattened as [input slot * MaxBodies + body], so each input slot owns a fixed block of
    /// MaxBodies positions.
    /// </summary>
    private readonly Vector3[] _bodiesAt = new Vector3[HistorySize * MaxBodies];    // who was where, per input tick
    private readonly byte[] _bodyCountAt = new byte[HistorySize];
    private readonly NetWriter _w = new(256);
    private readonly BotPerception _perception = new();
    private uint _seq, _lastAck;
    private double _accum;
    private bool _haveState;

    // stats accumulation
    private double _statClock;
    private long _lastIn, _lastOut;
    private int _snapThisSec, _corrThisSec;
    private float _corrSum, _corrMax;

    public GameClient(IClientTransport transport, Hello hello)
    {
        _transport = transport;   _hello = hello;
        _transport.OnData = HandleData;
        _transport.OnDisconnected = reason => DisconnectReason = reason;
    }

    public void Connect(string host, int port) => _transport.Connect(host, port, Protocol.WriteHello(_hello));
    public void Disconnect() => _transport.Disconnect();

    /// <summary>Call once per rendered frame with wall-clock dt.</summary>
    public void Update(double dt)
    {
        _transport.Poll();
        // Snapshots can arrive before the welcome; nothing is simulated until both the welcome
        // flag and the world exist.
        if (!Welcomed || World == null) return;   // World guards against snapshots racing ahead of construction

        ServerTickEstimate += dt * Protocol.TickRate;
        _accum += dt;
        int steps = 0;
        // MaxBodies doubles as the cap on fixed steps per frame, so one frame runs at most 8
        // ticks.
        while (_accum >= Protocol.TickDt && steps < MaxBodies)
        {
            _accum -= Protocol.TickDt;
            ClientTick();
            steps++;
        }
        // After a capped frame the leftover time is discarded, so a long stall skips ticks instead
        // of catching up over later frames.
        if (steps == MaxBodies) _accum = 0;   // spiral-of-death guard

        // Remotes render InterpDelayTicks behind the estimated server tick, so there is usually a
        // newer sample to interpolate toward.
        RenderTick = ServerTickEstimate - InterpDelayTicks;
        int extrap = 0;
        foreach (var r in Remotes.Values)
        { r.Sample(RenderTick); if (r.Extrapolating) extrap++; }

        // Bleed corrections away over ~150 ms.
        float k = 1f - MathF.Exp(-12f * (float)dt);
        // For example, at 60 fps k ≈ 0.18, so about 82% of the offset remains each frame.
        VisualOffset *= 1f - k;

        _statClock += dt;
        if (_statClock >= 1) RollStats(extrap);
    }

    private void RollStats(int extrap)
    {
        // Subtracting 1 instead of zeroing keeps the leftover fraction, so the stats window
        // doesn't drift against wall time.
        _statClock -= 1;
        var ts = _transport.Stats;
        Stats.RttMs = _transport.RttMs;
        Stats.LossPercent = _transport.PacketLossPercent;
        Stats.BytesInPerSec = ts.BytesReceived - _lastIn;       _lastIn = ts.BytesReceived;
        Stats.BytesOutPerSec = ts.BytesSent - _lastOut;         _lastOut = ts.BytesSent;
        Stats.SnapshotsPerSec = _snapThisSec;
        Stats.CorrectionsPerSec = _corrThisSec;
        Stats.AvgCorrection = _corrThisSec > 0 ? _corrSum / _corrThisSec : 0;
        Stats.MaxCorrection = _corrMax;
        Stats.ExtrapolatingEntities = extrap;
        // Unsigned subtraction, so the count stays correct after _seq wraps past uint.MaxValue.
        Stats.UnackedInputs = (int)(_seq - _lastAck);
        Stats.InterpDelayMs = InterpDelayTicks * Protocol.TickDt * 1000;
        Stats.TickOffset = (float)(RenderTick - LastSnapshotTick);
        Stats.Remotes = Remotes.Count;
        _snapThisSec = _corrThisSec = 0;
        _corrSum = _corrMax = 0;
    }

    /// <summary>
    /// Build this tick's input, predict with it, record it for replay and send the unacked tail.
    /// </summary>
    private void ClientTick()
    {
        InputCmd input;
        if (Autopilot != null) { BuildPerception(_perception); input = Autopilot.Think(_perception, LocalId, Protocol.TickDt); }
        else                   { input = InputSource != null ? InputSource(Predicted) : new InputCmd { Yaw = Predicted.Yaw }; }

        input.Seq = ++_seq;
        // RenderTick can be negative right after joining; it is clamped before the unsigned cast.
        input.ViewTick = (uint)Math.Max(0, RenderTick);   // what the player was looking at
        input = Protocol.Quantize(input);                 // predict with exactly what we send, so corrections measure net error, not quantization

        int idx = (int)(input.Seq % HistorySize);
        _inputs[idx] = input;

        // Remote bodies close to us at the view tick, recorded for replay.
        int n = 0;
        var bodies = _bodiesAt.AsSpan(idx * MaxBodies, MaxBodies);
        foreach (var r in Remotes.Values)
        {
            if (n >= MaxBodies) break;
            // The body set is sampled at the view tick, the same poses the player saw, so replay
            // meets the same obstacles.
            if (!r.StateAt(input.ViewTick, out var st, out _)) continue;
            if (st.Life == Life.Dead || SimMath.HorizontalDistanceSq(st.Pos, Predicted.Pos) > 9f
                                     || MathF.Abs(st.Pos.Y - Predicted.Pos.Y) > 2f) continue; // only bodies close enough to collide with
            bodies[n++] = st.Pos;
        }
        _bodyCountAt[idx] = (byte)n;

        // Before the first authoritative state nothing is stepped, but the input and pose are
        // still recorded for later replay.
        if (_haveState) PlayerSim.Step(ref Predicted, ref input, World, bodies[..n], Protocol.TickDt);
        _predictedAt[idx] = Predicted;

        // Send the unacked tail (at most the last 4 inputs), capped by HistorySize.
        _w.Reset();
        _w.U8((byte)MsgType.Input);
        // For example, with _seq = 10 and _lastAck = 8 the range is 9..10; with nothing acked it
        // is the last 4 inputs, 7..10.
        uint first = Math.Max(_lastAck + 1, _seq >= Protocol.InputRedundancy ? _seq - Protocol.InputRedundancy + 1 : 1);
        if (_seq - first >= HistorySize) first = _seq - HistorySize + 1;   // hard cap
        // The count fits in one byte because at most 4 inputs are sent.
        _w.U8((byte)(_seq - first + 1));
        for (uint s = first; s <= _seq; s++)
            Protocol.WriteInput(_w, _inputs[(int)(s % HistorySize)]);
        _transport.Send(_w.Span, Delivery.Unreliable);
    }

    /// <summary>Port-facing world view for a bot-driven client.</summary>
    public void BuildPerception(BotPerception p)
    {
        p.Tick = (uint)Math.Max(0, RenderTick);
        p.Phase = MatchInfo.Phase;
        p.Zone = Zone;
        p.World = World;
        p.Pickups = Pickups;
        p.Players.Clear();
        if (LocalId >= 0) p.Players.Add(new BotPlayerInfo(LocalId, SquadId, Predicted));
        foreach (var r in Remotes.Values)
            p.Players.Add(new BotPlayerInfo(r.Id, Roster.TryGetValue(r.Id, out var e) ? e.Squad : -1, r.Render));
    }

    private void HandleData(ReadOnlySpan<byte> data)
    {
        try
        {
            var r = new NetReader(data);
            switch ((MsgType)r.U8())
            {
                case MsgType.Welcome: ReadWelcome(ref r); break;
                case MsgType.Snapshot: ReadSnapshot(ref r); break;
                case MsgType.Events: ReadEvents(ref r); break;
                case MsgType.Roster: ReadRoster(ref r); break;
            }
        }
        catch (FormatException) { /* malformed datagram ⇒ drop */ }
    }

    private void ReadWelcome(ref NetReader r)
    {
        // On a version mismatch the client disconnects before reading anything else, so Welcomed
        // stays false.
        if (r.U8() != Protocol.Version) { DisconnectReason = "protocol mismatch"; _transport.Disconnect(); return; }
        LocalId = r.U8();
        int seed = r.I32();
        uint tick = r.U32();
        r.U8();                       // tickHz
        int snapshotInterval = r.U8();   // ticks between snapshots (GameServer's SnapshotInterval)
        Mode = (MatchMode)r.U8();
        r.F32();                      // friendly fire multiplier
        // Reuse an already built world if the seed matches.
        if (World == null || World.Seed != seed) World = WorldFactory(seed);
        ServerTickEstimate = tick;   // hard-snap on join
        // Three snapshot intervals of delay; it only grows here, e.g. an interval of 4 raises it
        // to 12 ticks.
        InterpDelayTicks = Math.Max(InterpDelayTicks, snapshotInterval * 3);
        Welcomed = true;
    }

    private void ReadRoster(ref NetReader r)
    {
        Roster.Clear();
        int n = r.U8();
        for (int i = 0; i < n; i++)
        {
            int id = r.U8(), squad = r.U8();
            bool bot = r.Bool();
            string name = r.Str();
            Roster[id] = new RosterEntry(id, squad, bot, name);
        }
        // Prune remote entities that left.
        foreach (int id in Remotes.Keys.Where(id => !Roster.ContainsKey(id)).ToList()) Remotes.Remove(id);
    }

    private void ReadEvents(ref NetReader r)
    {
        int count = r.U16();
        for (int i = 0; i < count; i++)
        {
            var ev = Protocol.ReadEvent(ref r);

            // Maintain client-side pickup mirror; the slot index is ev.A.
            if (ev.Kind == EventKind.PickupsReset) Pickups.Clear();
            else if (ev.Kind == EventKind.PickupSpawned)
            {
                (var kind, var weapon, byte amount) = Match.UnpackPickup(ev.B);
                while (Pickups.Count <= ev.A) Pickups.Add(new Pickup {Id = (ushort)Pickups.Count});
                Pickups[ev.A] = new Pickup { Id = (ushort)ev.A, Kind = kind, Weapon = weapon, Count = amount, Pos = ev.Pos, Active = true };
            }
            else if (ev.Kind == EventKind.PickupRemoved && ev.A < Pickups.Count)
            { var p = Pickups[ev.A]; p.Active = false; Pickups[ev.A] = p; }

            Events.Enqueue(ev);
            // Port drains; cap growth if it doesn't.
            while (Events.Count > 2048) Events.Dequeue();
        }
    }

    private void ReadSnapshot(ref NetReader r)
    {
        uint tick = r.U32();
        uint ack = r.U32();
        byte packet = r.U8();   // 0 ⇒ our own full state follows
        Stats.ServerInputQueue = r.U8();

        if (packet == 0)
        {
            // A snapshot at or before the last one is dropped whole once a state exists, including
            // the remotes it carries.
            if (tick <= LastSnapshotTick && _haveState) return;
            LastSnapshotTick = tick; _snapThisSec++; Stats.TotalSnapshots++;

            MatchInfo = Protocol.ReadMatchInfo(ref r);
            Zone = Protocol.ReadZone(ref r);
            var me = Protocol.ReadFullState(ref r);
            Reconcile(me, ack);
            SyncClock(tick);
        }

        int n = r.U8();
        for (int i = 0; i < n; i++)
        {
            int id = r.U8();
            var rs = Protocol.ReadRemoteState(ref r);
            // An entry for our own id is skipped, so the local player never gets a RemoteEntity.
            if (id == LocalId) continue;   // our own state comes via packet 0
            if (!Remotes.TryGetValue(id, out var e))
                Remotes[id] = e = new RemoteEntity(id);
            e.Push(tick, rs);
        }

        if (packet == 0)
        {
            // Clean up remotes not updated in a while.
            foreach (int id in Remotes.Where(kv => tick - kv.Value.LastTick > 90 && kv.Value.LastTick < tick).Select(kv => kv.Key).ToList())
                Remotes.Remove(id);
        }
    }

    /// <summary>Gentle drift correction on small offsets; hard-snaps if > 30 ticks off.</summary>
    private void SyncClock(uint tick)
    {
        // Kept in double: with the 0.05 drift correction an f32 estimate stalls once its step size exceeds the
        // correction, and drifts from there on.
        double snap = tick;
        double offset = snap - ServerTickEstimate;
        // For example, an offset of 10 ticks moves the estimate by 0.5 now and the rest over later
        // snapshots; beyond 30 it jumps.
        if (Math.Abs(offset) > 30) ServerTickEstimate = snap;
        else ServerTickEstimate += offset * 0.05;
    }

    private void Reconcile(in PlayerState server, uint ack)
    {
        // A zero ack, or an ack whose inputs the ring has already overwritten, cannot be replayed,
        // so the server state is taken as is.
        if (!_haveState || ack == 0 || _seq - ack >= HistorySize)
        {
            // Spawn / resync: hard-snap, no correction reported.
            Predicted = server;
            _haveState = true;
            _lastAck = ack;
            return;
        }

        // A snapshot with an older ack is skipped; an equal ack is replayed again.
        if (ack < _lastAck) return; // ignore reordered older snapshot
        _lastAck = ack;

        var before = Predicted;

        // Measure the error against what we predicted for the acked input.
        var ackSim = _predictedAt[(int)(ack % HistorySize)];
        float measured = Vector3.Distance(ackSim.Pos, server.Pos);
        // A mismatch in action or life state still counts as a correction when the position
        // agrees.
        bool stateMismatch = ackSim.Action != server.Action || ackSim.Life != server.Life;

        // Major divergence (> 5 m) is treated as a teleport, not reported as a correction.
        bool major = measured > 5f;

        Predicted = server;
        // Replay re-simulates each unacked input against the bodies recorded when it was first
        // predicted and overwrites the stored predictions.
        for (uint s = ack + 1; s <= _seq; s++)
        {
            // Replay every input after the ack against the bodies recorded for it.
            int re = (int)(s % HistorySize);
            ref var input = ref _inputs[re];
            PlayerSim.Step(ref Predicted, ref input, World, _bodiesAt.AsSpan(re * MaxBodies, _bodyCountAt[re]), Protocol.TickDt);
            _predictedAt[(int)(s % HistorySize)] = Predicted;
        }

        if (!major && (measured > 0.01f || stateMismatch))
        {
            OnCorrection?.Invoke(ackSim, server, ack);
            _corrThisSec++; Stats.TotalCorrections++;
            _corrSum += measured;
            _corrMax = MathF.Max(_corrMax, measured);
        }

        // Visual offset absorbs the jump between the old and the new prediction.
        var delta = Predicted.Pos - before.Pos;
        // A jump over 2 m is not smoothed; the camera snaps with the player.
        if (delta.Length() > 2f) VisualOffset = Vector3.Zero; // treat as teleport
        else VisualOffset -= delta;
    }

    /// <summary>Current render-pose of a remote, or null.</summary>
    public PlayerState? GetRemote(int id) => Remotes.TryGetValue(id, out var e) ? e.Render : null;
}
