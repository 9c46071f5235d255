/*
 * Turns game state into sound through a pool of 32 positional and 10 flat players plus a handful
 * of volume-faded loops. Each frame the owner calls Tick, which moves the listener to the active
 * camera, diffs every nearby player's state against the previous frame to fire combat and movement
 * cues, then updates the health, zone, match-flow and ambience layers in that order. OnEvent plays
 * the discrete server events and shares the listener position, the voice pool and the end-of-match
 * guard with that frame path. The pools are filled in _Ready, so no sound can play before the node
 * enters the tree. With --audio-log every play is printed and a summary of counts and timings is
 * written on exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LORNEREX.Client.Game;
using LORNEREX.Net;
using LORNEREX.Sim;
using Godot;

namespace LORNEREX.Client.Audio;

public partial class AudioDirector : Node3D
{
    /// <summary>
    /// When all 32 are busy, Play3D either steals the lowest-scored voice or drops the new sound.
    /// </summary>
    public const int Voices3D = 32;
    /// <summary>
    /// When all 10 are busy, Play2D cuts off a randomly chosen one.
    /// </summary>
    public const int Voices2D = 10;
    /// <summary>
    /// Remote players farther than this from the listener lose their tracker, so on return their
    /// first state only seeds a new one and fires nothing.
    /// </summary>
    public const float TrackRange = 50f;

    private readonly GameSession _s;
    private readonly bool _log;
    /// <summary>
    /// Sum of frame deltas in seconds; every ambience timer is compared against it.
    /// </summary>
    private double _time;
    /// <summary>
    /// Last camera position; used for distance culling, occlusion rays, tracking range and ambience
    /// placement.
    /// </summary>
    private Vector3 _listener;
    /// <summary>
    /// Reset to 6 each tick; once used up, further sounds that frame count as unoccluded.
    /// </summary>
    private int _occlusionBudget;
    /// <summary>
    /// Played counts both pools; culled means beyond MaxDistance; stolen replaced a busy voice;
    /// dropped lost to higher-scored playing voices.
    /// </summary>
    private long _played, _culled, _stolen, _dropped;
    /// <summary>
    /// Busy voices are sampled at tick start, before that frame's new sounds; a saturated frame had
    /// all 32 busy.
    /// </summary>
    private int _maxBusy, _saturatedFrames;
    private double _tickMsSum, _tickMsMax;
    private long _ticks;

    private AudioStreamPlayer _wind;
    private AudioStreamPlayer _water;
    private AudioStreamPlayer _heartbeat;
    private AudioStreamPlayer _revive;
    private AudioStreamPlayer _crackle;
    private AudioStreamPlayer3D _zoneHum;
    private float _coast;
    private float _windGain;
    private double _nextAmbienceScan;
    private double _nextBird;
    private double _nextBamboo;
    private Poi _temple;
    /// <summary>
    /// Previous frame's shrinking state, so the warning fires only on the change to shrinking.
    /// </summary>
    private bool _lastShrinking;
    private MatchPhase _lastPhase;
    /// <summary>
    /// Keeps the victory or eliminated sting to one per match; OnEvent and UpdateMatchFlow both set
    /// it and only the switch to Live clears it.
    /// </summary>
    private bool _playedEnd;
    /// <summary>
    /// Current muffle amount, eased toward a target rather than set directly.
    /// </summary>
    private float _muffle;

    private readonly AudioStreamPlayer3D[] _v3 = new AudioStreamPlayer3D[Voices3D];
    /// <summary>
    /// Score of the sound last started on the voice of the same index; it stays after the voice
    /// ends, which is harmless because idle voices are picked before scores are compared.
    /// </summary>
    private readonly float[] _v3Score = new float[Voices3D];
    private readonly AudioStreamPlayer[] _v2 = new AudioStreamPlayer[Voices2D];
    /// <summary>
    /// Fixed seed, so the same sequence of calls gives the same pitch, volume and timing variation.
    /// </summary>
    private readonly Random _rng = new Random(1234);
    private readonly Dictionary<int, Tracker> _trackers = new Dictionary<int, Tracker>();
    private readonly Dictionary<string, int> _counts = new Dictionary<string, int>();
    /// <summary>
    /// Base volume from each loop's bank entry; SetLoop adds its gain on top of this.
    /// </summary>
    private readonly Dictionary<AudioStreamPlayer, float> _loopBaseDb = new Dictionary<AudioStreamPlayer, float>();
    /// <summary>
    /// The first temple bell cannot ring before 20 s of accumulated time.
    /// </summary>
    private double _nextBell = 20;
    private readonly List<System.Numerics.Vector3> _bamboo = new List<System.Numerics.Vector3>();
    /// <summary>
    /// -1 means not in countdown, so the first countdown second always counts as new.
    /// </summary>
    private int _lastCountdownSec = -1;

    /// <summary>
    /// Per-player memory between frames: Has is false until the first sample, StepAccum is
    /// horizontal distance since the last footstep, and StepCount numbers the footsteps for the
    /// every-third-stride rattle.
    /// </summary>
    private sealed class Tracker
    {
        public PlayerState Prev;
        public bool Has;
        public float StepAccum;
        public System.Numerics.Vector3 LastPos;
        public int StepCount;
    }

    public AudioDirector(GameSession s)
    {
        _s = s;
        // Looks only among user arguments, the ones Godot passes after "--".
        _log = Array.IndexOf(OS.GetCmdlineUserArgs(), "--audio-log") >= 0;
    }

    public override void _Ready()
    {
        Name = "Audio";
        AudioBuses.Ensure();
        AudioBuses.Save();
        foreach (var def in AudioBank.All) AudioBank.Load(def); // precache
        for (int i = 0; i < Voices3D; i++)
        {
            // Shared settings for every 3D voice; bus, range, unit size, volume and pitch are set
            // per play.
            _v3[i] = new AudioStreamPlayer3D
            {
                AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
                DopplerTracking = AudioStreamPlayer3D.DopplerTrackingEnum.Disabled,
                AttenuationFilterDb = -12f,
                PanningStrength = 0.9f,
            };
            AddChild(_v3[i]);
        }
        for (int i = 0; i < Voices2D; i++) { _v2[i] = new AudioStreamPlayer(); AddChild(_v2[i]); }
        // MakeLoop returns null for an unknown id; SetLoop, the revive pitch line and the wind
        // start all check for null.
        _wind = MakeLoop("loop.wind");
        _water = MakeLoop("loop.water");
        _heartbeat = MakeLoop("loop.heartbeat");
        _revive = MakeLoop("loop.revive");
        _crackle = MakeLoop("loop.crackle");
        // The zone hum is a 3D player so it can be placed on the zone edge; it is skipped entirely
        // if the bank has no entry.
        if (AudioBank.TryGet("loop.zone_hum", out var zh))
        {
            _zoneHum = new AudioStreamPlayer3D
            {
                Stream = AudioBank.Load(zh).FirstOrDefault(),
                Bus = AudioBank.BusName(zh.Bus),
                VolumeDb = -80f,
                MaxDistance = zh.MaxDistance,
                UnitSize = zh.UnitSize,
                AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
            };
            AddChild(_zoneHum);
        }
        // Wind starts at -80 dB; because it is already playing, SetLoop fades it up from there
        // instead of jumping to -40.
        if (_wind != null) _wind.Play();
        UiSounds.SetInGame(true);
    }

    public override void _ExitTree()
    {
        // Clears the in-game UI flag and the muffle so neither outlasts this node.
        UiSounds.SetInGame(false);
        AudioBuses.SetMuffle(0f);
        if (_log)
        {
            // Ids sorted by play count, highest first, as "id":count pairs.
            var top = string.Join(",", _counts.OrderByDescending(kv => kv.Value).Select(kv => $"\"{kv.Key}\":{kv.Value}"));
            GD.Print($"[audio-summary] {{\"seconds\":{_time:F1},\"played\":{_played},\"culled\":{_culled},\"stolen\":{_stolen},\"dropped\":{_dropped}," +
                     $"\"maxVoices\":{_maxBusy},\"tickMsAvg\":{(_ticks > 0 ? _tickMsSum / _ticks : 0):F4},\"tickMsMax\":{_tickMsMax:F3},\"saturatedFrames\":{_saturatedFrames},\"counts\":{{{top}}}}}");
        }
    }

    private AudioStreamPlayer MakeLoop(string id)
    {
        // Loops start silent on their definition's bus with the first loaded stream, and only
        // SetLoop raises them.
        if (!AudioBank.TryGet(id, out var def)) return null;
        var p = new AudioStreamPlayer
        {
            Stream = AudioBank.Load(def).FirstOrDefault(),
            Bus = AudioBank.BusName(def.Bus),
            VolumeDb = -80f,
        };
        AddChild(p);
        _loopBaseDb[p] = def.VolumeDb;
        return p;
    }

    // ---------- voice pool ----------
    public bool Play3D(string id, Vector3 pos, float gainDb = 0f, float pitch = 1f)
    {
        // Returns false for an unknown id, a source beyond MaxDistance, an entry with no streams,
        // or a pool where every voice outscores the new sound.
        if (!AudioBank.TryGet(id, out var def)) { GD.PrintErr("[audio] unknown sound " + id); return false; }
        float dist = _listener.DistanceTo(pos);
        if (dist > def.MaxDistance) { _culled++; return false; }
        var streams = AudioBank.Load(def);
        if (streams.Length == 0) return false;

        // Example: priority 2, 25 m away with MaxDistance 50, gain 2 dB gives 20 + 5 + 1 = 26.
        float score = def.Priority * 10f + (1f - dist / def.MaxDistance) * 10f + gainDb * 0.5f;
        int idx = -1;
        float lowest = float.MaxValue;
        // Takes the first idle voice; only if none is idle does idx end on the lowest-scored busy
        // one.
        for (int i = 0; i < Voices3D; i++)
        {
            if (!_v3[i].Playing) { idx = i; break; }
            if (_v3Score[i] < lowest) { lowest = _v3Score[i]; idx = i; }
        }
        if (_v3[idx].Playing)
        {
            // A tie keeps the playing sound; only a strictly higher score steals.
            if (lowest >= score) { _dropped++; return false; }
            _stolen++;
        }
        // Sources within 8 m skip the ray, which also saves the per-tick budget for farther
        // sounds.
        bool occluded = dist > 8f && Occluded(pos);
        var p = _v3[idx];
        p.Stop();
        p.Stream = streams[_rng.Next(streams.Length)];
        p.Bus = AudioBank.BusName(def.Bus);
        p.MaxDistance = def.MaxDistance;
        p.UnitSize = def.UnitSize;
        // Base plus caller gain, plus a random ±1 dB, minus 6 dB when occluded.
        p.VolumeDb = def.VolumeDb + gainDb + (float)(_rng.NextDouble() * 2 - 1) * 1f - (occluded ? 6f : 0f);
        // Random pitch within ±PitchVar as a fraction, e.g. PitchVar 0.05 gives 0.95 to 1.05 times
        // the requested pitch.
        p.PitchScale = pitch * (1f + (float)(_rng.NextDouble() * 2 - 1) * def.PitchVar);
        // Occluded sounds are filtered down to 1100 Hz instead of 9000 Hz.
        p.AttenuationFilterCutoffHz = occluded ? 1100f : 9000f;
        p.GlobalPosition = pos;
        p.Play();
        _v3Score[idx] = score;
        Count(id, dist, occluded);
        return true;
    }

    /// <summary>
    /// No distance culling or scoring: first idle voice, otherwise a random busy one is cut off.
    /// </summary>
    public void Play2D(string id, float gainDb = 0f, float pitch = 1f)
    {
        if (!AudioBank.TryGet(id, out var def)) { GD.PrintErr("[audio] unknown sound " + id); return; }
        var streams = AudioBank.Load(def);
        if (streams.Length == 0) return;
        AudioStreamPlayer pick = null;
        foreach (var p in _v2) if (!p.Playing) { pick = p; break; }
        pick ??= _v2[_rng.Next(Voices2D)];
        pick.Stop();
        pick.Stream = streams[_rng.Next(streams.Length)];
        pick.Bus = AudioBank.BusName(def.Bus);
        pick.VolumeDb = def.VolumeDb + gainDb;
        pick.PitchScale = pitch * (1f + (float)(_rng.NextDouble() * 2 - 1) * def.PitchVar);
        pick.Play();
        Count(id, 0f, false);
    }

    private void Count(string id, float dist, bool occluded)
    {
        _played++;
        // Tallied whether or not logging is on, and printed only in the exit summary.
        _counts[id] = _counts.GetValueOrDefault(id) + 1;
        if (_log)
        {
            // Scans all 3D voices on each play, only when logging.
            int busy = _v3.Count(p => p.Playing);
            GD.Print($"[audio] t={_time:F2} id={id} d={dist:F1}{(occluded ? " occl" : "")} voices={busy}/{Voices3D}");
        }
    }

    private bool Occluded(Vector3 pos)
    {
        // Returns false with no map or an empty budget; each real check spends one unit.
        if (_occlusionBudget <= 0 || _s.Map == null) return false;
        _occlusionBudget--;
        // The ray runs from the listener to 0.3 m above the source point, in simulation
        // coordinates.
        return _s.Map.SegmentBlocked(Conv.ToSim(_listener), Conv.ToSim(pos + new Vector3(0, 0.3f, 0)), true, false);
    }

    // ---------- per-frame ----------
    public void Tick(float dt)
    {
        // Wall-clock time of TickInner feeds the average and peak in the summary.
        long t0 = Stopwatch.GetTimestamp();
        TickInner(dt);
        double ms = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        _tickMsSum += ms;
        _tickMsMax = Math.Max(_tickMsMax, ms);
        _ticks++;
    }

    private void TickInner(float dt)
    {
        _time += dt;
        _occlusionBudget = 6;
        // With no 3D camera the listener stays where it last was.
        var cam = GetViewport()?.GetCamera3D();
        if (cam != null) _listener = cam.GlobalPosition;
        var c = _s.Client;
        // No local player yet: time still advances, but tracking, loops and ambience wait.
        if (c.LocalId < 0) return;

        int busy = 0;
        foreach (var v in _v3) if (v.Playing) busy++;
        _maxBusy = Math.Max(_maxBusy, busy);
        if (busy >= Voices3D) _saturatedFrames++;

        // Remote/local event detection via state deltas.
        var seen = new HashSet<int>();
        // The local player is diffed from its Predicted state, remotes from their Render state.
        Track(c.LocalId, c.Predicted, true);
        seen.Add(c.LocalId);
        foreach (var re in c.Remotes.Values)
        {
            if (Conv.ToGodot(re.Render.Pos).DistanceTo(_listener) > TrackRange) { _trackers.Remove(re.Id); continue; }
            Track(re.Id, re.Render, false);
            seen.Add(re.Id);
        }
        // Trackers of players absent this frame are dropped; ToList copies the keys because the
        // dictionary is changed in the loop.
        foreach (var gone in _trackers.Keys.Where(k => !seen.Contains(k)).ToList()) _trackers.Remove(gone);

        UpdateLocalLoops(dt, c);
        UpdateZone(dt, c);
        UpdateMatchFlow(c);
        UpdateAmbience(dt);
    }

    /// <summary>
    /// Squad cues are 3 dB down, enemies 2 dB up, anyone else 1 dB down.
    /// </summary>
    private float RelationGain(int id)
    {
        var rel = _s.RelationOf(id);
        return rel == Character.Relation.Squad ? -3f : rel == Character.Relation.Enemy ? 2f : -1f;
    }

    private void Track(int id, PlayerState s, bool isLocal)
    {
        if (!_trackers.TryGetValue(id, out var t)) _trackers[id] = t = new Tracker();
        // The first sample only seeds, since there is nothing to diff against yet.
        if (!t.Has) { t.Prev = s; t.Has = true; t.LastPos = s.Pos; return; }
        var p = t.Prev;
        bool alive = s.Life == Life.Alive;
        var head = Conv.ToGodot(s.Pos) + new Vector3(0, 1.3f, 0);
        var feet = Conv.ToGodot(s.Pos) + new Vector3(0, 0.1f, 0);
        float relGain = RelationGain(id);
        // A changed AttackSerial means a new attack even when Action is unchanged, so chained
        // windups or releases still re-trigger.
        bool newAttack = p.AttackSerial != s.AttackSerial;

        if (alive)
        {
            // Windup start: attack tell, cloth layer 2 dB under it, and a riposte cue when that
            // flag is set.
            if (s.Action == ActionState.Windup && (p.Action != ActionState.Windup || newAttack))
            {
                Play3D(TellId(s.Attack), head, relGain);
                Play3D("tell.cloth", head, relGain - 2);
                if ((s.Flags & PlayerFlags.Riposte) != 0) Play3D("riposte", head, relGain);
            }
            else if (s.Action == ActionState.Windup && p.Action == ActionState.Windup && !newAttack && s.Attack != p.Attack)
            {
                Play3D(TellId(s.Attack), head, relGain - 3); // predicted earlier, confirmed later
            }
            // Release whoosh pitch follows how fast this release runs compared with the weapon's
            // nominal timing.
            if (s.Action == ActionState.Release && (p.Action != ActionState.Release || newAttack))
                Play3D(WhooshId(s.Weapon, s.Attack), head, relGain, WhooshPitch(s));
            if (p.Action == ActionState.Windup && !newAttack && (s.Action == ActionState.Idle || s.Action == ActionState.Parry))
                Play3D("feint", head, relGain); // windup cancelled into idle or parry = feint
            if (s.Action == ActionState.Parry && p.Action != ActionState.Parry)
                Play3D("parry.guard", head, relGain - 2);
            if (s.Action == ActionState.Kick && (p.Action != ActionState.Kick || newAttack))
                Play3D("whoosh.kick", head, relGain);
            if (s.Action == ActionState.UseItem && p.Action != ActionState.UseItem)
                Play3D(s.UsingItem == ItemKind.Plate ? "item.plate.start" : "item.bandage.start", head, isLocal ? 0f : -4f);
            // Leaving the ground counts as a jump only with an upward speed above 2 m/s.
            if (p.Grounded && !s.Grounded && s.Vel.Y > 2f)
                Play3D("jump", feet, isLocal ? 0f : -3f);
            // Landing volume grows with fall speed: falling at 8 m/s gives (8 - 4.5) * 1.2 = 4.2
            // dB; 6 dB is reached at 9.5 m/s.
            if (!p.Grounded && s.Grounded && p.Vel.Y < -4.5f)
                Play3D("land", feet, Math.Clamp((-p.Vel.Y - 4.5f) * 1.2f, 0f, 6f));
        }
        // Outside the alive block because the new state is already Downed.
        if (p.Life == Life.Alive && s.Life == Life.Downed) Play3D("downed", feet, 2f);

        // Runs for every life state; Footsteps handles dead, airborne and downed itself.
        Footsteps(t, s, feet, isLocal);
        t.Prev = s;
    }

    /// <summary>
    /// Uses horizontal movement between samples; LastPos is updated first so skipped frames never
    /// add their distance later.
    /// </summary>
    private void Footsteps(Tracker t, in PlayerState s, Vector3 feet, bool isLocal)
    {
        var d = s.Pos - t.LastPos;
        d.Y = 0;
        float dist = d.Length();
        t.LastPos = s.Pos;
        // Dead players, or a jump of more than 3 m between samples, clear the accumulator instead
        // of counting strides.
        if (s.Life == Life.Dead || dist > 3f) { t.StepAccum = 0; return; }
        if (!s.Grounded) return;
        float speed = new Vector2(s.Vel.X, s.Vel.Z).Length();
        if (speed < 0.4f) { t.StepAccum = 0.45f; return; } // just-started gait fires a step
        t.StepAccum += dist;
        // Stride lengthens with speed: at 4 m/s it is 0.72 + 0.76 = 1.48 m; downed crawling uses a
        // fixed 0.55 m.
        float stride = s.Life == Life.Downed ? 0.55f : 0.72f + 0.19f * speed;
        if (t.StepAccum < stride) return;
        // Subtracting keeps the leftover distance, so cadence does not drift with frame size.
        t.StepAccum -= stride;
        t.StepCount++;
        // Far steps still advance the accumulator and StepCount but play nothing.
        if (feet.DistanceTo(_listener) > 22f) return;
        // The local player's own steps are 2 dB quieter.
        float g = isLocal ? -2f : 0f;
        if (s.Life == Life.Downed) { Play3D("crawl", feet, g); return; }
        // In water, standing deeper than -1.1 switches from wading to swimming.
        if ((s.Flags & PlayerFlags.InWater) != 0) { Play3D(s.Pos.Y < -1.1f ? "swim" : "step.water", feet, g); return; }
        bool heavy = (s.Flags & PlayerFlags.Sprinting) != 0;
        Play3D(Surface(s.Pos), feet, g + (heavy ? 2f : 0f), heavy ? 1.05f : 1f);
        // Every third sprinting step adds an armor rattle 1 m above the feet.
        if (heavy && t.StepCount % 3 == 0) Play3D("armor.rattle", feet + new Vector3(0, 1f, 0), g);
    }

    private static string TellId(AttackType a) => a == AttackType.Overhead ? "tell.overhead"
        : a == AttackType.Stab ? "tell.stab" : "tell.slash";

    private static string WhooshId(WeaponId w, AttackType a)
    {
        // Heavy weapons stab with the medium whoosh; everything else stabs with the stab whoosh.
        if (a == AttackType.Stab) return w == WeaponId.Kanabo || w == WeaponId.Nodachi ? "whoosh.medium" : "whoosh.stab";
        return w switch { WeaponId.Wakizashi => "whoosh.light", WeaponId.Kanabo or WeaponId.Nodachi => "whoosh.heavy", _ => "whoosh.medium" };
    }

    private static float WhooshPitch(in PlayerState s)
    {
        var attack = Weapons.Get(s.Weapon).Get(s.Attack);
        // Ratio of the weapon's nominal release time to the actual action duration: 0.3 over 0.25
        // gives 1.2, the ceiling; the 0.05 floor avoids dividing by zero.
        return Math.Clamp((attack.Release) / MathF.Max(0.05f, s.ActionDur), 0.85f, 1.2f);
    }

    private string Surface(System.Numerics.Vector3 pos)
    {
        var map = _s.Map;
        if (map == null) return "step.grass";
        Span<int> buf = stackalloc int[16];
        // Candidate boxes go into a 16-slot stack buffer; the first one that really holds the foot
        // decides the sound.
        int n = map.QueryBoxes(pos.X, pos.Z, pos.X, pos.Z, buf);
        for (int i = 0; i < n; i++)
        {
            // Reads the box by reference straight from the list's backing span.
            ref readonly var b = ref System.Runtime.InteropServices.CollectionsMarshal.AsSpan(map.Boxes)[buf[i]];
            // The box top must be within 0.12 m of foot height, so standing beside a box does not
            // count.
            if (MathF.Abs(b.MaxY - pos.Y) > 0.12f) continue;
            var l = b.ToLocal(pos);
            if (MathF.Abs(l.X) > b.Half.X || MathF.Abs(l.Z) > b.Half.Z) continue;
            return b.Kind switch
            {
                BoxKind.Crate or BoxKind.Stair or BoxKind.Roof or BoxKind.Fence => "step.wood",
                _ => "step.stone",
            };
        }
        // Without a box: low terrain under 2.2 is sand, a slope with normal Y under 0.82 is stone,
        // inside any point of interest is dirt, otherwise grass.
        if (map.TerrainHeight(pos.X, pos.Z) < 2.2f) return "step.sand";
        if (map.TerrainNormal(pos.X, pos.Z).Y < 0.82f) return "step.stone";
        foreach (var poi in map.Pois) if (SimMath.HorizontalDistanceSq(poi.Center, pos) < poi.Radius * poi.Radius) return "step.dirt";
        return "step.grass";
    }

    private string GlanceSurface(System.Numerics.Vector3 pos)
    {
        var map = _s.Map;
        if (map == null) return "glance.wood";
        Span<int> tb = stackalloc int[32];
        int n = map.QueryTrees(pos.X - 1.5f, pos.Z - 1.5f, pos.X + 1.5f, pos.Z + 1.5f, tb);
        // 2.25 is 1.5 squared: any tree within 1.5 m horizontally makes the glance wood.
        for (int i = 0; i < n; i++) if (SimMath.HorizontalDistanceSq(map.Trees[tb[i]].Pos, pos) < 2.25f) return "glance.wood";
        n = map.QueryBoxes(pos.X - 1f, pos.Z - 1f, pos.X + 1f, pos.Z + 1f, tb);
        if (n > 0)
        {
            // Only the first box found in the 1 m query decides between stone and wood; with
            // nothing nearby it is stone.
            var k = map.Boxes[tb[0]].Kind;
            return k == BoxKind.StoneBase || k == BoxKind.Wall || k == BoxKind.Rock || k == BoxKind.Lantern || k == BoxKind.Pillar
                ? "glance.stone" : "glance.wood";
        }
        return "glance.stone";
    }

    public void OnEvent(in GameEvent e)
    {
        var c = _s.Client;
        int me = c.LocalId;
        int mySq = c.SquadId;
        var p = Conv.ToGodot(e.Pos);
        bool mine = e.A == me || e.B == me;
        // Events involving the local player as either party are 2 dB louder.
        float gain = mine ? 2f : 0f;
        switch (e.Kind)
        {
            case EventKind.Hit:
            {
                // Armored means the victim's state is known, still alive and has Armor above 0.5;
                // unarmored hits add a slice layer.
                bool armored = _s.TryGetState(e.B, out var vs) && vs.Armor > 0.5f && vs.Life == Life.Alive;
                Play3D(armored ? "hit.armor" : "hit.flesh", p, gain);
                if (!armored) Play3D("hit.slice", p, gain - 2f);
                if (e.Extra == 1) Play3D("hit.head", p, gain);
                // A head hit, Extra 1, gives a 2 dB louder, 1.3 times higher hitmarker.
                if (e.A == me) Play2D("ui.hitmarker", e.Extra == 1 ? 2f : 0f, e.Extra == 1 ? 1.3f : 1f);
                if (e.B == me) Play2D("ui.damage");
                break;
            }
            case EventKind.Parry:
                Play3D("parry", p, gain);
                break;
            case EventKind.GuardBreak:
                Play3D("guardbreak", p, gain);
                break;
            case EventKind.Glance:
                Play3D(GlanceSurface(e.Pos), p, gain);
                break;
            case EventKind.Kick:
                Play3D("kick.thud", p, gain);
                Play3D("kick.body", p, gain - 2);
                // With Extra 1 the kick adds a guard impact 6 dB up at pitch 0.8.
                if (e.Extra == 1) Play3D("parry.guard", p, gain + 6, 0.8f);
                break;
            case EventKind.Downed:
                // Credit sound when the local player downed someone else; otherwise an alert when
                // a squadmate other than the local player goes down.
                if (e.A == me && e.B != me) Play2D("ui.down");
                else if (e.B != me && InSquad(e.B, mySq)) Play2D("ui.squad_alert", 0f);
                break;
            case EventKind.Killed:
                if (e.A == me && e.B != me) Play2D("ui.kill");
                else if (e.B != me && InSquad(e.B, mySq)) Play2D("ui.squad_alert", -3f);
                break;
            case EventKind.Revived:
                if (mine || InSquad(e.B, mySq)) Play2D("ui.revived");
                break;
            case EventKind.PickedUp:
                // e.B is a pickup index here and is bounds-checked before use.
                if (e.B < 0 || e.B >= c.Pickups.Count) break;
                string id = c.Pickups[e.B].Kind switch { PickupKind.Weapon => "pickup.weapon", PickupKind.Plate => "pickup.plate", _ => "pickup.bandage" };
                Play3D(id, p + new Vector3(0, 1f, 0), e.A == me ? 2f : -4f);
                break;
            case EventKind.ItemUsed:
                // Plays at the user's current position; skipped when that player's state is
                // unknown.
                if (!_s.TryGetState(e.A, out var us)) break;
                Play3D(e.Extra == 1 ? "item.plate.done" : "item.bandage.done", Conv.ToGodot(us.Pos) + new Vector3(0, 1.2f, 0),
                    e.A == me ? 0f : -4f);
                break;
            case EventKind.SquadEliminated:
                // Only the local squad's elimination counts, and not after another end sting.
                if (e.A != mySq || _playedEnd) break;
                _playedEnd = true;
                Play2D("ui.eliminated");
                break;
            case EventKind.MatchWon:
                if (e.A == mySq && !_playedEnd) { _playedEnd = true; Play2D("ui.victory"); }
                break;
        }
    }

    /// <summary>
    /// False when the local player has no squad (negative id) or the player is not in the roster.
    /// </summary>
    private bool InSquad(int id, int squad) => squad >= 0 && _s.Client.Roster.TryGetValue(id, out var r) && r.Squad == squad;

    private void UpdateLocalLoops(float dt, GameClient c)
    {
        var s = c.Predicted;
        bool downed = s.Life == Life.Downed;
        // Low-health muffle: health 10 gives (1 - 0.4) * 0.5 = 0.3; at 25 or above it is 0, and
        // downed uses 0.85.
        float low = s.Life == Life.Alive ? Mathf.Clamp(1f - s.Health / 25f, 0f, 1f) * 0.5f : 0f;
        float target = downed ? 0.85f : low;
        // Eases at 1.5 per second, so going from 0 to 0.85 takes about 0.57 s.
        _muffle = Mathf.MoveToward(_muffle, target, dt * 1.5f);
        AudioBuses.SetMuffle(_muffle);
        // Heartbeat plays while downed at full base volume, or while alive below 20 health 6 dB
        // down.
        SetLoop(_heartbeat, downed || s.Health < 20f && s.Life == Life.Alive, downed ? 0f : -6f, dt);

        // Revive channel relief: being revived, or reviving.
        float relief = 0f;
        bool helping = false;
        // Relief is the local revive progress when downed; when reviving, the highest progress
        // among downed squadmates within 3 m.
        if (downed && s.ReviveProgress > 0)
        {
            relief = s.ReviveProgress;
            helping = true;
        }
        else if ((s.Flags & PlayerFlags.Reviving) != 0)
        {
            helping = true;
            foreach (var re in c.Remotes.Values)
            {
                if (re.Render.Life != Life.Downed || !InSquad(re.Id, c.SquadId)) continue;
                if (Conv.ToGodot(re.Render.Pos).DistanceTo(Conv.ToGodot(s.Pos)) < 3f)
                    relief = MathF.Max(relief, re.Render.ReviveProgress);
            }
        }
        SetLoop(_revive, helping, 0f, dt);
        // Pitch rises from 0.8 to 1.5 as relief goes from 0 to 3.5; relief 1.75 gives 1.15.
        if (_revive != null) _revive.PitchScale = 0.8f + 0.7f * Mathf.Clamp(relief / 3.5f, 0f, 1f);
        // Crackle plays while flagged out of zone and not dead.
        SetLoop(_crackle, (s.Flags & PlayerFlags.OutOfZone) != 0 && s.Life != Life.Dead, 0f, dt);
    }

    private void UpdateZone(float dt, GameClient c)
    {
        var z = c.Zone;
        if (_zoneHum != null)
        {
            if (!z.Active) { if (_zoneHum.Playing) _zoneHum.Stop(); }
            else
            {
                var center = new Vector3(z.Center.X, _listener.Y, z.Center.Y);
                var dir = _listener - center;
                dir.Y = 0;
                // The hum sits on the zone edge at the point nearest the listener and at the
                // listener's height; at the exact center it falls back to Forward.
                _zoneHum.GlobalPosition = center + (dir.LengthSquared() < 0.01f ? Vector3.Forward : dir.Normalized()) * z.Radius;
                // Volume is reset from the bank entry every frame; -3 dB is used only if the
                // lookup fails.
                _zoneHum.VolumeDb = AudioBank.TryGet("loop.zone_hum", out var zd) ? zd.VolumeDb : -3f;
                if (!_zoneHum.Playing) _zoneHum.Play();
            }
        }
        // The warning and drum play once when shrinking starts, not on every shrinking frame.
        if (z.Active && z.Shrinking && !_lastShrinking)
        {
            Play2D("ui.zone_warning");
            Play2D("ui.taiko", -3f);
        }
        _lastShrinking = z.Active && z.Shrinking;
    }

    private void UpdateMatchFlow(GameClient c)
    {
        var m = c.MatchInfo;
        if (m.Phase == MatchPhase.Countdown)
        {
            // Ceiling turns 4.2 s left into second 5, so a drum hits as each of the last five
            // whole seconds begins.
            int sec = (int)MathF.Ceiling(m.PhaseTimer);
            if (sec != _lastCountdownSec && sec <= 5 && sec >= 1) Play2D("ui.taiko");
            _lastCountdownSec = sec;
        }
        else _lastCountdownSec = -1;
        if (m.Phase != _lastPhase)
        {
            // Entering Live plays the start cue and clears _playedEnd for this match.
            if (m.Phase == MatchPhase.Live) { Play2D("ui.taiko_big"); Play2D("ui.zone_warning", -6f); _playedEnd = false; }
            if (m.Phase == MatchPhase.Ended && !_playedEnd)
            {
                _playedEnd = true;
                // The victory sting needs a valid squad that matches the winner; anything else
                // counts as elimination.
                Play2D(m.WinnerSquad == c.SquadId && c.SquadId >= 0 ? "ui.victory" : "ui.eliminated");
            }
            if (m.Phase == MatchPhase.Ended) UiSounds.SetEndScreenMusic(true);
            if (m.Phase == MatchPhase.Warmup) UiSounds.SetEndScreenMusic(false);
            _lastPhase = m.Phase;
        }
    }

    /// <summary>
    /// Ambience around the listener. Once a second a scan measures how much sea surrounds it and
    /// how high it is, and collects the bamboo stems and the temple within earshot; between scans
    /// the wind and water loops fade toward that and the one-shots fire at random intervals.
    /// </summary>
    private void UpdateAmbience(float dt)
    {
        var map = _s.Map;
        if (map == null) return;
        var at = Conv.ToSim(_listener);
        if (_time >= _nextAmbienceScan)
        {
            _nextAmbienceScan = _time + 1.0;
            // Coast is the share of twelve points on a 40 m ring that lie below sea level, so the
            // surf swells as the shore closes in rather than switching on at the waterline.
            int wet = 0;
            for (int k = 0; k < 12; k++)
            {
                float a = k * MathF.Tau / 12f;
                // A ring point counts as wet when the terrain there is below WorldMap.WaterLevel.
                if (map.TerrainHeight(at.X + MathF.Cos(a) * 40f, at.Z + MathF.Sin(a) * 40f) < WorldMap.WaterLevel) wet++;
            }
            _coast = wet / 12f;
            // Wind runs from -4 dB at sea level to +4 dB at 80 m and above: exposed heights are
            // windier.
            _windGain = Math.Clamp(at.Y / 80f, 0f, 1f) * 8f - 4f;
            _bamboo.Clear();
            // 30 m is the bamboo cues' audible range.
            Span<int> tb = stackalloc int[64];
            // Stems go into a 64-slot stack buffer.
            int n = map.QueryTrees(at.X - 30f, at.Z - 30f, at.X + 30f, at.Z + 30f, tb);
            for (int i = 0; i < n; i++)
                if (map.Trees[tb[i]].Kind == TreeKinds.Bamboo) _bamboo.Add(map.Trees[tb[i]].Pos);
            // The nearest temple within the bell's 600 m range rings; farther ones stay silent.
            _temple = null;
            float best = 600f * 600f;
            foreach (var poi in map.Pois)
            {
                float d2 = SimMath.HorizontalDistanceSq(poi.Center, at);
                if (poi.Kind == PoiKind.Temple && d2 < best) { best = d2; _temple = poi; }
            }
        }
        // Wind is always on; only its gain changes with altitude.
        SetLoop(_wind, true, _windGain, dt);
        // Water is 12 dB down with a single wet sample's worth of coast, full with sea all round.
        SetLoop(_water, _coast > 0f, (_coast - 1f) * 12f, dt);
        // Birds are scheduled every 5 to 15 s; the timer advances even when too much sea
        // suppresses the call.
        if (_time >= _nextBird)
        {
            _nextBird = _time + 5 + _rng.NextDouble() * 10;
            // Birds sing from the treetops somewhere around the listener, not out at sea.
            if (_coast < 0.5f)
            {
                float a = (float)(_rng.NextDouble() * MathF.Tau);
                Play3D("amb.birds", _listener + new Vector3(MathF.Cos(a) * 20f, 8f, MathF.Sin(a) * 20f));
            }
        }
        if (_bamboo.Count > 0 && _time >= _nextBamboo)
        {
            // The next bamboo sound comes 2 to 7 s later.
            _nextBamboo = _time + 2 + _rng.NextDouble() * 5;
            // The knock or creak comes from one random stem, 3 m up where the culms touch.
            var stem = Conv.ToGodot(_bamboo[_rng.Next(_bamboo.Count)]) + new Vector3(0, 3f, 0);
            Play3D(_rng.Next(2) == 0 ? "amb.bamboo.knock" : "amb.bamboo.creak", stem);
        }
        if (_temple != null && _time >= _nextBell)
        {
            // The next bell comes 45 to 75 s later; time away from a temple does not make it ring
            // early.
            _nextBell = _time + 45 + _rng.NextDouble() * 30;
            Play3D("amb.temple_bell", Conv.ToGodot(_temple.Center) + new Vector3(0, 6f, 0));
        }
    }

    /// <summary>
    /// Fades at 40 dB per second toward base plus gain when on, or -60 dB when off; fading from -10
    /// dB to -60 takes 1.25 s.
    /// </summary>
    private void SetLoop(AudioStreamPlayer p, bool on, float gainDb, float dt)
    {
        if (p == null) return;
        float target = on ? _loopBaseDb.GetValueOrDefault(p) + gainDb : -60f;
        p.VolumeDb = Mathf.MoveToward(p.VolumeDb, target, dt * 40f);
        // A loop that is turned on restarts at -40 dB and fades up; an off loop is stopped only
        // once it is nearly silent.
        if (on && !p.Playing) { p.VolumeDb = -40f; p.Play(); }
        else if (!on && p.Playing && p.VolumeDb <= -59f) p.Stop();
    }
}
