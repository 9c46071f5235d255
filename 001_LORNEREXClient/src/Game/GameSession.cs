/*
 * Runs one match session in the scene. In every mode except Join it first builds a Match, hosts it
 * on a local UDP ServerHost and connects to itself over loopback. StartAsync does this setup and
 * then sets _started; until then _Process does nothing. After that, each frame advances the
 * GameClient and copies its state into scene nodes: characters, pickups, effects, the zone, the
 * camera rig and the HUD. Fail ends the session at most once, either by quitting the process or by
 * raising Ended, and _ExitTree disconnects the client and disposes the host.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using LORNEREX.Client.Audio;
using LORNEREX.Client.Character;
using LORNEREX.Client.World;
using LORNEREX.Net;
using LORNEREX.Sim;
using Godot;

namespace LORNEREX.Client.Game;

public partial class GameSession : Node3D
{
    /// <summary>
    /// Raised at most once, by Fail, with the reason text; when Duration or Autoplay is set the
    /// tree quits instead and this never fires.
    /// </summary>
    public event Action<string>? Ended;
    public readonly SessionConfig Config;

    public GameClient Client { get; private set; } = null!;
    public ServerHost? Host { get; private set; }
    public WorldMap Map { get; private set; } = null!;
    public WorldView WorldView { get; private set; } = null!;
    public PlayerInput Input { get; private set; } = null!;
    public CameraRig Rig { get; private set; } = null!;
    public UI.Hud Hud { get; private set; } = null!;

    /// <summary>
    /// Requires both an assigned local id and a received snapshot with a nonzero tick; _Process
    /// stops before any per-frame syncing until this holds.
    /// </summary>
    public bool HasLocalState => Client.LocalId >= 0 && Client.LastSnapshotTick != 0u;

    /// <summary>
    /// Returns the predicted local state with the client's VisualOffset added to Pos; this is what
    /// views, HUD queries and TryGetState use for the local player.
    /// </summary>
    public PlayerState LocalDisplayed
    {
        get
        {
            var s = Client.Predicted;
            s.Pos += Client.VisualOffset;
            return s;
        }
    }

    private Node3D _charRoot = null!, _pickupRoot = null!, _vfxRoot = null!;
    private CanvasLayer _loadingLayer = null!;
    private Label _loading = null!;
    private AudioDirector? _audio;
    /// <summary>
    /// Character views keyed by player id; entries whose id is not updated in a frame are freed by
    /// SyncCharacters.
    /// </summary>
    private readonly Dictionary<int, CharacterView> _chars = new();
    /// <summary>
    /// Session time at which each player was first seen dead, used to hide corpses after a delay.
    /// </summary>
    private readonly Dictionary<int, double> _deadSince = new();
    /// <summary>
    /// Keyed by index into Client.Pickups, not by any pickup id.
    /// </summary>
    private readonly Dictionary<int, Node3D> _pickupNodes = new();
    /// <summary>
    /// Sum of clamped frame times; drives the connection timeout and corpse hiding.
    /// </summary>
    private double _time;
    /// <summary>
    /// Zero means no frame has been timed yet.
    /// </summary>
    private ulong _lastUsec;
    private bool _started;
    private bool _endedFired;
    /// <summary>
    /// Starts as Dead so the first live local state counts as a spawn and aim gets synced.
    /// </summary>
    private Life _lastLocalLife = Life.Dead;
    private readonly HashSet<int> _seen = new();

    public GameSession(SessionConfig config) => Config = config;

    public override void _Ready()
    {
        _charRoot = new Node3D { Name = "Characters" };
        _pickupRoot = new Node3D { Name = "Pickups" };
        _vfxRoot = new Node3D { Name = "Vfx" };
        AddChild(_charRoot);
        AddChild(_pickupRoot);
        AddChild(_vfxRoot);

        Input = new PlayerInput { Name = "Input" };
        AddChild(Input);
        Rig = new CameraRig { Name = "Camera" };
        AddChild(Rig);
        Rig.FirstPerson = Config.FirstPerson;
        Rig.OrbitMode = Config.SpectateCam;
        Input.SpectateNext += () => Rig.CycleSpectate(this);

        _loadingLayer = new CanvasLayer { Layer = 50 };
        AddChild(_loadingLayer);
        var bg = Ui.FullRect<ColorRect>(new ColorRect { Color = new Color(0.09f, 0.07f, 0.05f) });
        _loadingLayer.AddChild(bg);
        _loading = Ui.Label("Forging the world…", 28, Ui.Gold, true);
        _loading.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _loading.GrowHorizontal = Control.GrowDirection.Both;
        _loadingLayer.AddChild(_loading);
        // The QA runner is added only when at least one automation option is set.
        if (Config.ShotsDir != null || Config.Duration > 0 || Config.PerfOut != null || Config.LogNet)
            AddChild(new QaRunner(this) { Name = "QA" });

        // Fire-and-forget; _started stays false until it finishes, so _Process is inert meanwhile.
        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        // Lets two process frames pass before any of the setup below begins.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        string address = Config.Address;
        if (Config.Mode != SessionMode.Join)
        {
            Map = WorldCache.Get(Config.Seed);
            var opts = Config.Mode == SessionMode.Yard
                ? MatchOptions.Arena(Config.Seed)
                : new MatchOptions
                {
                    Seed = Config.Seed,
                    Mode = Config.Mode == SessionMode.Sandbox ? MatchMode.Sandbox : MatchMode.BattleRoyale,
                    WarmupTime = Config.Warmup,
                    ZoneTimeScale = Config.ZoneScale,
                };
            // Counts the local player as well: with Bots = 3 the match fills to 4.
            opts.FillBotsTo = Config.Bots + 1;
            // Yard warmup is capped at 8: a configured 20 becomes 8, while 5 stays 5.
            if (Config.Mode == SessionMode.Yard) opts.WarmupTime = MathF.Min(Config.Warmup, 8f);
            var match = new Match(Map, opts);
            // Sandbox adds its bots explicitly, named Sparring1 through SparringN.
            if (Config.Mode == SessionMode.Sandbox)
            {
                for (int i = 0; i < Config.Bots; i++)
                    match.AddPlayer($"Sparring{i + 1}", null!, isBot: true);
            }
            // On failure Fail runs and the method returns with _started still false, so no frame
            // logic ever runs.
            try { Host = ServerHost.StartUdp(match, Config.Port, simLatencyMs: Config.SimLatencyMs, simLossPercent: Config.SimLossPercent); }
            catch (Exception e)
            {
                Fail($"Could not host on port {Config.Port}: {e.Message}");
                return;
            }
            address = "127.0.0.1";
            GD.Print($"[bb] hosting on UDP {Config.Port} ({opts.Mode}, {Config.Bots} bots)");
        }

        // Only a joining client simulates latency and loss on its own transport; a host passes
        // these settings to the server instead.
        var transport = Config.Mode == SessionMode.Join
            ? new LiteNetClientTransport(Config.SimLatencyMs, Config.SimLossPercent)
            : new LiteNetClientTransport();
        Client = new GameClient(transport, new Hello(Config.Name, Config.Squad, Config.Autoplay))
        {
            WorldFactory = WorldCache.Get,
            InputSource = Input.Sample,
        };
        // String hash codes are randomized per process in .NET, so this seed differs between runs
        // even with the same name and seed.
        if (Config.Autoplay)
            Client.Autopilot = new BotBrain(Config.Name.GetHashCode() ^ Config.Seed, 0.8f);
        try { Client.Connect(address, Config.Port); }
        catch (Exception e)
        {
            Fail("Connect failed: " + e.Message);
            return;
        }
        _loading.Text = $"Connecting to {address}:{Config.Port}…";
        // Created hidden; BuildWorld shows it once the world exists.
        Hud = new UI.Hud(this) { Name = "Hud" };
        AddChild(Hud);
        Hud.Visible = false;
        // Set last, so _Process only runs once Client and Hud are both assigned.
        _started = true;
    }

    /// <summary>
    /// Always logs the reason, but only the first call acts; automated runs exit with code 2.
    /// </summary>
    private void Fail(string reason)
    {
        GD.PrintErr("[bb] " + reason);
        if (_endedFired) return;
        _endedFired = true;
        if (Config.Duration > 0 || Config.Autoplay) GetTree().Quit(2);
        else Ended?.Invoke(reason);
    }

    public void Leave() => Fail("Disconnected.");

    public override void _Process(double delta)
    {
        if (!_started) return;
        ulong now = Godot.Time.GetTicksUsec();
        // Frame time comes from the microsecond clock, clamped to 0.25 s, so a 1 s hitch advances
        // the client by only 0.25. The sync calls below use the engine's delta instead.
        double dt = _lastUsec == 0 ? delta : Math.Min(0.25, (now - _lastUsec) / 1e6);
        _lastUsec = now;
        _time += dt;

        Client.Update(dt);

        if (Client.DisconnectReason != null && !Client.Connected) { Fail("Disconnected: " + Client.DisconnectReason); return; }
        // The 10 second limit counts accumulated _time from the first started frame.
        if (!Client.Welcomed) { if (_time > 10) Fail("Timed out connecting."); return; }

        // Built once, on the first frame the client has a World.
        if (WorldView == null && Client.World != null) BuildWorld(Client.World);
        if (!HasLocalState) return;

        var local = Client.Predicted;
        // A change from Dead to any other state snaps input aim to the spawned yaw and pitch.
        if (local.Life != Life.Dead && _lastLocalLife == Life.Dead)
            Input.SyncTo(local.Yaw, local.Pitch);   // sync aim on (re)spawn
        _lastLocalLife = local.Life;

        ApplyTurnCap(in local);
        SyncCharacters((float)delta);
        _audio?.Tick((float)delta);
        SyncPickups();
        DrainEvents();
        UpdateZone();
        Rig.UpdateRig(this, (float)delta);
        Hud.Refresh((float)delta);
    }

    private void BuildWorld(WorldMap map)
    {
        Map = map;
        WorldView = new WorldView { Name = "World" };
        AddChild(WorldView);
        WorldView.Build(map, Config.Quality);
        Rig.Far = WorldView.ViewDistance;
        // Audio is skipped when the user arguments contain --no-audio.
        if (Array.IndexOf(OS.GetCmdlineUserArgs(), "--no-audio") < 0)
            AddChild(_audio = new AudioDirector(this));
        _loadingLayer.QueueFree();
        Hud.Visible = true;
        Hud.OnWorldReady(map);
        // Autoplay only hides the cursor; manual play captures the mouse.
        if (Config.Autoplay) Godot.Input.MouseMode = Godot.Input.MouseModeEnum.Hidden;
        else Input.Capture(true);
    }

    private void ApplyTurnCap(in PlayerState s)
    {
        // Applies only to manual play during the Release action. Example: if input yaw leads the
        // predicted yaw by 0.2 rad, it is pulled back to s.Yaw plus the cap.
        if (Config.Autoplay || s.Action != ActionState.Release) return;
        // During a release the sim turns at most 330°/s (one tick's worth here), so the input yaw
        // may lead the predicted yaw by at most this many radians, in either direction.
        float cap = 0.09599311f;
        float d = SimMath.AngleDiff(Input.Yaw, s.Yaw);
        if (MathF.Abs(d) > cap) Input.Yaw = SimMath.WrapAngle(s.Yaw + MathF.Sign(d) * cap);
    }

    public Relation RelationOf(int id)
    {
        if (id == Client.LocalId) return Relation.Self;
        int sq = Client.SquadId;
        // Squad needs a valid local squad id and a roster entry with the same squad; ids missing
        // from the roster count as Enemy.
        return sq >= 0 && Client.Roster.TryGetValue(id, out var r) && r.Squad == sq ? Relation.Squad : Relation.Enemy;
    }
    /// <summary>
    /// Negative ids name the zone; non-negative ids not in the roster show as #id.
    /// </summary>
    public string NameOf(int id) => id >= 0 && Client.Roster.TryGetValue(id, out var r) ? r.Name : (id >= 0 ? $"#{id}" : "the zone");

    public bool TryGetState(int id, out PlayerState s)
    {
        // The local player resolves to LocalDisplayed and remotes to their Render state; unknown
        // ids return false with a default state.
        if (id == Client.LocalId) { s = LocalDisplayed; return true; }
        if (Client.Remotes.TryGetValue(id, out var re)) { s = re.Render; return true; }
        s = default; return false;
    }

    private void SyncCharacters(float dt)
    {
        // Mark-and-sweep: UpdateCharacter marks each id, and unmarked views are freed along with
        // their dead timer.
        _seen.Clear();
        // local first so HUD distances have a fresh reference
        int lid = Client.LocalId;
        var lp = LocalDisplayed;
        UpdateCharacter(lid, in lp, dt);
        foreach (var r in Client.Remotes.Values)
            UpdateCharacter(r.Id, in r.Render, dt);
        foreach (var id in new List<int>(_chars.Keys))
            if (!_seen.Contains(id)) { _chars[id].QueueFree(); _chars.Remove(id); _deadSince.Remove(id); }

        if (_chars.TryGetValue(Client.LocalId, out var own))
            own.SetFirstPerson(Rig.IsFirstPersonOnLocal);
    }

    private void UpdateCharacter(int id, in PlayerState s, float dt)
    {
        _seen.Add(id);
        var rel = RelationOf(id);
        // A view whose relation no longer matches is freed and rebuilt, so Setup runs again with
        // the new relation and squad.
        if (_chars.TryGetValue(id, out var cv) && cv.Relation != rel)
        { cv.QueueFree(); _chars.Remove(id); cv = null; }
        if (cv == null)
        {
            cv = new CharacterView { Name = $"P{id}" };
            int sq = Client.Roster.TryGetValue(id, out var r) ? r.Squad : -1;
            cv.Setup(id, rel, sq);
            _charRoot.AddChild(cv);
            _chars[id] = cv;
        }
        // dead bodies linger briefly then vanish
        if (s.Life == Life.Dead)
        {
            if (!_deadSince.ContainsKey(id)) _deadSince[id] = _time;
            // Stays visible for 2.5 s from first seen dead: death at _time 10 hides it from 12.5.
            // The timer is cleared on revival, so the next death restarts it.
            cv.Visible = (_time - _deadSince[id]) < 2.5;
        }
        else { _deadSince.Remove(id); cv.Visible = true; }
        // Hidden views skip Apply entirely.
        if (cv.Visible) cv.Apply(in s, dt);
    }

    private void SyncPickups()
    {
        var ps = Client.Pickups;
        for (int i = 0; i < ps.Count; i++)
        {
            var p = ps[i];
            bool have = _pickupNodes.TryGetValue(i, out var n);
            // A node is created when a slot turns active and freed when it turns inactive, so each
            // active index has exactly one node.
            if (p.Active && !have)
            {
                n = PickupVisuals.Create(in p);
                n.Position = p.Pos.ToGodot();
                SetVisibilityRange(n, 90f);
                _pickupRoot.AddChild(n);
                _pickupNodes[i] = n;
            }
            else if (!p.Active && have)
            {
                n.QueueFree();
                _pickupNodes.Remove(i);
            }
        }
        // drop nodes beyond count (shouldn't happen)
        if (_pickupNodes.Count > 0 && ps.Count < _pickupNodes.Count + 1)
            foreach (int k in new List<int>(_pickupNodes.Keys))
                if (k >= ps.Count) { _pickupNodes[k].QueueFree(); _pickupNodes.Remove(k); }
    }

    private static void SetVisibilityRange(Node n, float end)
    {
        // Applies the range end and an 8 unit margin to every GeometryInstance3D in the subtree,
        // recursively.
        if (n is GeometryInstance3D gi) { gi.VisibilityRangeEnd = end; gi.VisibilityRangeEndMargin = 8f; }
        foreach (Node c in n.GetChildren()) SetVisibilityRange(c, end);
    }

    private void DrainEvents()
    {
        // Drains the whole queue each frame; every event goes to audio and HUD, and hit-type
        // events also spawn effects.
        while (Client.Events.TryDequeue(out var e))
        {
            _audio?.OnEvent(in e);
            if (e.Kind is EventKind.Hit or EventKind.Parry or EventKind.Glance or EventKind.Downed)
                Vfx.Spawn(_vfxRoot, e.Kind, e.Pos.ToGodot(), Godot.Vector3.Up, struckLocal: e.B == Client.LocalId);
            Hud.OnEvent(in e);
        }
    }

    private void UpdateZone()
    {
        if (WorldView == null) return;
        var z = Client.Zone;
        if (!z.Active) { WorldView.HideZone(); return; }
        // The zone's 2D X and Y map to world X and Z at height zero.
        var c = new System.Numerics.Vector3(z.Center.X, 0, z.Center.Y);
        var t = new System.Numerics.Vector3(z.TargetCenter.X, 0, z.TargetCenter.Y);
        WorldView.SetZone(c, z.Radius, z.TargetRadius, t);
    }

    public override void _ExitTree()
    {
        // Client exists only after StartAsync completes, so disconnecting is gated on _started;
        // the mouse is made visible again in every case.
        if (_started) { Client.Disconnect(); Client.Update(0); }
        Host?.Dispose();
        Host = null;
        Godot.Input.MouseMode = Godot.Input.MouseModeEnum.Visible;
    }
}
