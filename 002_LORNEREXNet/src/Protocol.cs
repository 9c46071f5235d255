/*
 * Encodes and decodes the wire structures through NetWriter and NetReader. Each Read method
 * consumes fields in exactly the order its Write counterpart emits them, so a change to one side
 * must be mirrored in the other. WriteHello produces a standalone packet that starts with the
 * version and two marker bytes. The other codecs append to a writer the caller supplies, so one
 * packet can carry several sections. The player's own state travels as raw floats, while other
 * players are quantised into bit-packed bytes and fixed-point integers.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using LORNEREX.Sim;

namespace LORNEREX.Net;

/// <summary>
/// Binary codecs for the handshake, client→server input, player state, match
/// info, zone and reliable events. Remote players use a compact quantised
/// encoding (packed enums, 16-bit angles, velocity in cm/s) to keep packets small.
/// </summary>
public static class Protocol
{
    public const byte Version = 2;
    public const int DefaultPort = 7777;
    /// <summary>
    /// This budget sits 23 bytes under the hard ceiling below.
    /// </summary>
    public const int MaxPacketBytes = 1000;     // unreliable (snapshot/input) budget
    public const int MaxUnreliableBytes = 1023; // hard ceiling for LiteNet
    /// <summary>Last N input commands are redundantly included so a single lost
    /// packet does not lose a command (and the prediction stays in step).</summary>
    public const int InputRedundancy = 4;
    /// <summary>
    /// Tick timing comes from the simulation constants, so the network layer and the simulation
    /// agree on the rate.
    /// </summary>
    public const int TickRate = SimConst.TickRate;
    public const float TickDt = SimConst.Dt;

    // ---------------------------------------------------------------- hello ---
    public static byte[] WriteHello(Hello h)
    {
        var w = new NetWriter(64);
        // TryReadHello rejects any packet whose first three bytes are not this version followed by
        // two 'b' bytes.
        w.U8(Version); w.U8((byte)'b'); w.U8((byte)'b');
        w.Str(h.Name); w.Str(h.Squad); w.Bool(h.IsBot);
        return w.ToArray();
    }
    public static bool TryReadHello(ReadOnlySpan<byte> data, out Hello hello)
    {
        hello = default;
        try
        {
            var r = new NetReader(data);
            // Short-circuiting stops reading at the first byte that doesn't match.
            if (r.U8() != Version || r.U8() != 'b' || r.U8() != 'b') return false;
            // C# evaluates arguments left to right, so Name, Squad and IsBot are read in the order
            // WriteHello wrote them.
            hello = new Hello(Sanitize(r.Str()), Sanitize(r.Str()), r.Bool());
            return true;
        }
        catch (System.FormatException) { return false; }
    }
    private static string Sanitize(string s)
    {
        // Control characters are removed before trimming, then the result is capped at 20
        // characters, so "  Bob\n" becomes "Bob".
        s = new string(s.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return s.Length > 20 ? s[..20] : s;
    }

    // ----------------------------------------------------------- InputCmd ---
    // Sent on the unreliable channel.
    public static void WriteInput(NetWriter w, in InputCmd c)
    {
        w.U32(c.Seq);
        w.U32(c.ViewTick);
        // An axis in [-1, 1] is scaled to a signed byte, so 0.5 becomes round(63.5) = 64 and -1
        // becomes -127, stored as 129. The clamp keeps -128 from ever being sent.
        w.U8((byte)(sbyte)Math.Clamp(MathF.Round(c.MoveForward * 127), -127, 127));
        w.U8((byte)(sbyte)Math.Clamp(MathF.Round(c.MoveRight * 127), -127, 127));
        w.F32(c.Yaw);
        w.F32(c.Pitch);
        // Only the low 16 bits of Buttons survive.
        w.U16((ushort)c.Buttons);
    }
    /// <summary>
    /// The sbyte cast restores the sign, so a stored 129 decodes to -127 and then to -1.0.
    /// </summary>
    public static InputCmd ReadInput(ref NetReader r) => new InputCmd
    {
        Seq = r.U32(),
        ViewTick = r.U32(),
        MoveForward = (sbyte)r.U8() / 127f,
        MoveRight = (sbyte)r.U8() / 127f,
        Yaw = r.F32(),
        Pitch = r.F32(),
        Buttons = (Buttons)r.U16(),
    };
    /// <summary>The client simulates with quantised movement inputs so its
    /// prediction matches the server bit-for-bit.</summary>
    public static InputCmd Quantize(InputCmd c)
    {
        // Applies the same rounding as WriteInput, so the client simulates with the values the
        // server will decode. For example, 0.3 becomes 38/127 ≈ 0.2992.
        c.MoveForward = (sbyte)Math.Clamp(MathF.Round(c.MoveForward * 127), -127, 127) / 127f;
        c.MoveRight = (sbyte)Math.Clamp(MathF.Round(c.MoveRight * 127), -127, 127) / 127f;
        return c;
    }

    // ---------------------------------------- full state (own player only) ---
    public static void WriteFullState(NetWriter w, in PlayerState s)
    {
        // Every field goes out unquantised, PrevButtons included, so the decoded state holds the
        // server's exact values.
        w.Vec3(s.Pos); w.Vec3(s.Vel);
        w.F32(s.Yaw); w.F32(s.Pitch);
        w.Bool(s.Grounded);
        w.U8((byte)s.Life); w.U8((byte)s.Action);
        w.F32(s.ActionTime); w.F32(s.ActionDur);
        w.U8((byte)s.Attack); w.U8(s.AttackSide); w.U8(s.AttackSerial);
        w.U8((byte)s.Flags); w.U8((byte)s.UsingItem); w.F32(s.RiposteWindow);
        w.F32(s.Health); w.F32(s.Armor); w.F32(s.DownedHealth); w.F32(s.Stamina); w.F32(s.StaminaDelay);
        w.F32(s.ReviveProgress);
        w.U8((byte)s.Weapon); w.U8(s.Plates); w.U8(s.Bandages); w.U16((ushort)s.PrevButtons);
    }
    public static PlayerState ReadFullState(ref NetReader r) => new PlayerState
    {
        Pos = r.Vec3(), Vel = r.Vec3(),
        Yaw = r.F32(), Pitch = r.F32(),
        Grounded = r.Bool(),
        Life = (Life)r.U8(), Action = (ActionState)r.U8(),
        ActionTime = r.F32(), ActionDur = r.F32(),
        Attack = (AttackType)r.U8(), AttackSide = r.U8(), AttackSerial = r.U8(),
        Flags = (PlayerFlags)r.U8(), UsingItem = (ItemKind)r.U8(), RiposteWindow = r.F32(),
        Health = r.F32(), Armor = r.F32(), DownedHealth = r.F32(), Stamina = r.F32(), StaminaDelay = r.F32(),
        ReviveProgress = r.F32(),
        Weapon = (WeaponId)r.U8(), Plates = r.U8(), Bandages = r.U8(), PrevButtons = (Buttons)r.U16(),
    };

    // ------------------------------------- remote player (others, compact) ---
    public static void WriteRemoteState(NetWriter w, in PlayerState s)
    {
        w.Vec3(s.Pos);
        // Yaw is carried in 16 bits through Angle16 and read back with the matching Angle16.
        w.Angle16(s.Yaw);
        // Pitch is fixed-point in steps of 0.0001, so 0.12345 becomes 1235 (about 0.1235) and
        // anything beyond about ±3.2767 saturates.
        w.I16((short)Math.Clamp(MathF.Round(s.Pitch * 10000f), -32768, 32767));
        // Life fills the low two bits and Action the six above them, so Life must stay below 4 and
        // Action below 64.
        w.U8((byte)((int)s.Life | ((int)s.Action << 2)));
        // Bits 0–1 hold Attack, bit 2 AttackSide, bits 3–4 UsingItem and bit 5 Grounded. The
        // reader masks each field to that width, so AttackSide must be 0 or 1 and UsingItem below
        // 4.
        w.U8((byte)((int)s.Attack | (s.AttackSide << 2) | ((int)s.UsingItem << 3) | (s.Grounded ? 0x20 : 0)));
        w.UQ16(s.ActionTime, 1000);
        w.UQ16(s.ActionDur, 1000);
        w.U8(s.AttackSerial);
        w.U8((byte)s.Flags);
        w.U8((byte)s.Weapon);
        // Health, armour and downed health round up, so a player at 0.2 health shows as 1 rather
        // than 0. All three clamp to 0–255.
        w.U8((byte)Math.Clamp(MathF.Ceiling(s.Health), 0, 255));
        w.U8((byte)Math.Clamp(MathF.Ceiling(s.Armor), 0, 255));
        w.U8((byte)Math.Clamp(MathF.Ceiling(s.DownedHealth), 0, 255));
        // Stamina rounds to the nearest whole number instead of rounding up.
        w.U8((byte)Math.Clamp(MathF.Round(s.Stamina), 0, 255));
        // Revive progress is stored in steps of 1/50, so 0.5 becomes 25 and values above 5.1
        // saturate at 255.
        w.U8((byte)Math.Clamp(MathF.Round(s.ReviveProgress * 50f), 0, 255));
        // Velocity components are stored in hundredths, so 3.456 becomes 346 and decodes to 3.46.
        // The usable range is ±327.67.
        w.I16((short)Math.Clamp(MathF.Round(s.Vel.X * 100), -32768, 32767));
        w.I16((short)Math.Clamp(MathF.Round(s.Vel.Y * 100), -32768, 32767));
        w.I16((short)Math.Clamp(MathF.Round(s.Vel.Z * 100), -32768, 32767));
    }
    public static PlayerState ReadRemoteState(ref NetReader r)
    {
        var s = new PlayerState
        {
            Pos = r.Vec3(),
            Yaw = r.Angle16(),
            Pitch = r.I16() / 10000f,
        };
        // Reverses the Life/Action byte: the low two bits give Life and the remaining six give
        // Action.
        byte lifeAct = r.U8();
        s.Life = (Life)(lifeAct & 0x03);
        s.Action = (ActionState)(lifeAct >> 2);
        byte atkFlags = r.U8();
        s.Attack = (AttackType)(atkFlags & 0x03);
        s.AttackSide = (byte)((atkFlags >> 2) & 0x01);
        s.UsingItem = (ItemKind)((atkFlags >> 3) & 0x03);
        s.Grounded = (atkFlags & 0x20) != 0;
        s.ActionTime = r.UQ16(1000);
        s.ActionDur = r.UQ16(1000);
        s.AttackSerial = r.U8();
        s.Flags = (PlayerFlags)r.U8();
        s.Weapon = (WeaponId)r.U8();
        // These fields come back as whole numbers, so other clients never see fractional health,
        // armour or stamina.
        s.Health = r.U8();
        s.Armor = r.U8();
        s.DownedHealth = r.U8();
        s.Stamina = r.U8();
        s.ReviveProgress = r.U8() / 50f;
        s.Vel = new Vector3(r.I16() / 100f, r.I16() / 100f, r.I16() / 100f);
        return s;
    }

    // ------------------------------------------------------- match / world ---
    public static void WriteMatchInfo(NetWriter w, in MatchInfo m)
    {
        // The casts keep only the low bits: MatchNumber keeps 16 bits, the counts and rounds keep
        // 8, and WinnerSquad is kept as a signed 16-bit value.
        w.U8((byte)m.Phase); w.F32(m.PhaseTimer); w.U16((ushort)m.MatchNumber);
        w.U8((byte)m.AliveSquads); w.U8((byte)m.AlivePlayers); w.I16((short)m.WinnerSquad); w.F32(m.LiveTime);
        w.U8((byte)m.Round); w.U8((byte)m.RoundsToWin);
        // A null Scores array sends zero entries, entries past the eighth are dropped, and Wins
        // and Points each keep only their low byte.
        int n = Math.Min(m.Scores?.Length ?? 0, 8);
        w.U8((byte)n);
        for (int i = 0; i < n; i++) { w.U8((byte)m.Scores[i].Wins); w.U8((byte)m.Scores[i].Points); }
    }
    public static MatchInfo ReadMatchInfo(ref NetReader r)
    {
        var m = new MatchInfo
        {
            Phase = (MatchPhase)r.U8(), PhaseTimer = r.F32(), MatchNumber = r.U16(),
            AliveSquads = r.U8(), AlivePlayers = r.U8(), WinnerSquad = r.I16(), LiveTime = r.F32(),
            Round = r.U8(), RoundsToWin = r.U8(),
        };
        // The reader allocates exactly the sent count, so a null Scores on the server arrives as
        // an empty array rather than null.
        int n = r.U8();
        m.Scores = new (int Wins, int Points)[n];
        for (int i = 0; i < n; i++) m.Scores[i] = (r.U8(), r.U8());
        return m;
    }

    public static void WriteZone(NetWriter w, in ZoneState z)
    {
        // Only the current and target circles are sent. FromCenter and FromRadius are not on the
        // wire.
        w.Bool(z.Active); w.U8((byte)z.Phase); w.Bool(z.Shrinking); w.F32(z.Timer);
        w.F32(z.Center.X); w.F32(z.Center.Y); w.F32(z.Radius);
        w.F32(z.TargetCenter.X); w.F32(z.TargetCenter.Y); w.F32(z.TargetRadius);
        w.F32(z.Dps);
    }
    public static ZoneState ReadZone(ref NetReader r)
    {
        var z = new ZoneState
        {
            Active = r.Bool(), Phase = r.U8(), Shrinking = r.Bool(), Timer = r.F32(),
            Center = new Vector2(r.F32(), r.F32()),
            Radius = r.F32(),
            TargetCenter = new Vector2(r.F32(), r.F32()),
            TargetRadius = r.F32(), Dps = r.F32(),
        };
        // The unsent From fields are filled from the current circle, so a decoded zone starts out
        // with its from-circle equal to its current circle.
        z.FromCenter = z.Center; z.FromRadius = z.Radius;
        return z;
    }

    // ----------------------------------------------------- reliable events ---
    public static void WriteEvent(NetWriter w, in GameEvent e)
    {
        // Event fields are written without quantisation, in the order ReadEvent reads them.
        w.U8((byte)e.Kind);
        w.U32(e.Tick);
        w.I32(e.A); w.I32(e.B);
        w.F32(e.Value); w.U8(e.Extra);
        w.Vec3(e.Pos);
    }
    public static GameEvent ReadEvent(ref NetReader r) => new GameEvent
    {
        Kind = (EventKind)r.U8(),
        Tick = r.U32(),
        A = r.I32(), B = r.I32(),
        Value = r.F32(), Extra = r.U8(),
        Pos = r.Vec3(),
    };
}

/// <summary>Server-authoritative match phase and ticker info.</summary>
public struct MatchInfo
{
    public MatchPhase Phase;
    public float PhaseTimer;
    public int MatchNumber;
    public int AliveSquads;
    public int AlivePlayers;
    public int WinnerSquad;
    public float LiveTime;
    public int Round;
    public int RoundsToWin;
    /// <summary>Wins and points per squad; at most 8 entries are sent.</summary>
    public (int Wins, int Points)[] Scores;
}

/// <summary>What a client says about itself when it connects.</summary>
public readonly record struct Hello(string Name, string Squad, bool IsBot);

/// <summary>One player of the roster the server broadcasts on joins and leaves.</summary>
public readonly record struct RosterEntry(int Id, int Squad, bool IsBot, string Name);
