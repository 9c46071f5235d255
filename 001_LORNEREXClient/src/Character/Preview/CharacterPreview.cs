/*
 * Runs a Godot scene that shows CharacterView instances in one of three modes, chosen once in
 * _Ready from the user command-line arguments. Bench mode runs scripted fighters through PlayerSim
 * at fixed ticks, pose mode shows a row of frozen poses, and crowd mode simulates a 60-bot Match.
 * Each _Process call advances the chosen mode, places an orbit or first-person camera, records
 * render statistics once the first two seconds have passed, and saves screenshots. Finish turns
 * the recorded frame times into percentiles, prints them as JSON, can also write them to a file,
 * and then quits. It runs on Escape or after --duration. Bench and crowd mode share the _accum
 * tick accumulator, but only one mode runs per session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORNEREX.Sim;
using Godot;

namespace LORNEREX.Client.Character.Preview;

/// <summary>
/// Character preview and benchmark scene. Command-line flags pick a bench line-up,
/// a row of held poses or a simulated bot crowd; frame statistics are printed on exit.
/// </summary>
public partial class CharacterPreview : Node3D
{
	/// <summary>
	/// Has and Arg search this array on every call, including several times per frame from
	/// _Process.
	/// </summary>
	string[] _args = System.Array.Empty<string>();

	WorldMap _map = null!;
	Camera3D _cam = null!;
	/// <summary>
	/// Orbit angles are in radians and _dist is in world units; each setup method overwrites these
	/// for its layout, and mouse input changes them afterwards.
	/// </summary>
	float _time, _shotTimer, _yawOrbit = 0.6f, _pitchOrbit = -0.25f, _dist = 9f;
	Vector3 _focus = new(0, 1.1f, 0);
	/// <summary>
	/// A _focusIndex of -1 means no character is focused; keys 1 to 9 set it to 0 to 8.
	/// </summary>
	int _shotIndex, _focusIndex = -1;
	bool _screenshotDone;
	/// <summary>
	/// Per-frame samples appended by Record after warm-up and reduced to averages and percentiles
	/// in Finish; _hqActive grows only in crowd mode.
	/// </summary>
	readonly List<double> _frameMs = [];
	readonly List<int> _drawCalls = [];
	readonly List<long> _prims = [];
	readonly List<double> _gpuMs = [], _cpuMs = [];
	readonly List<int> _hqActive = [];

	string _mode = "bench";

	// bench mode
	sealed class Bench
	{
		/// <summary>
		/// Each bench fighter has two positions. State is simulated pinned at the anchor, while
		/// RenderPos accumulates its horizontal velocity around Home for display. Offset shifts the
		/// fighter within the script cycle, and Approach is an extra distance along -Z that shrinks
		/// over time.
		/// </summary>
		public CharacterView View = null!;
		public PlayerState State;
		public Vector3 Home, RenderPos;
		public float Approach, Offset;
	}
	readonly List<Bench> _bench = [];
	/// <summary>
	/// Flat terrain point where every bench state is simulated; its Y is subtracted before drawing,
	/// so views stand on the flat ground plane at height zero.
	/// </summary>
	System.Numerics.Vector3 _anchor;
	/// <summary>
	/// Real time in seconds not yet consumed by fixed SimConst.Dt ticks.
	/// </summary>
	double _accum;

	// pose mode
	readonly List<(CharacterView View, PlayerState State)> _poses = [];
	float _poseT = 0.5f;

	// crowd mode
	Match _match = null!;
	Vector3 _crowdCenter;
	/// <summary>
	/// Total wall-clock milliseconds spent in Match.Step; Finish divides it by _simSteps.
	/// </summary>
	double _simMs;
	/// <summary>
	/// Keyed by player id and filled lazily in StepCrowd; hit events and crowd focusing look views
	/// up by that id.
	/// </summary>
	readonly Dictionary<int, CharacterView> _views = new();
	/// <summary>
	/// _hotTimer counts down to the next densest-clump search, whose result is stored in _hot.
	/// </summary>
	float _hotTimer, _vfxTimer;
	Vector3 _hot;
	int _simSteps;

	/// <summary>
	/// Length in seconds of one pass of the bench script; every time in Script must stay below it.
	/// </summary>
	const float Cycle = 17f;

	public override void _Ready()
	{
		_args = OS.GetCmdlineUserArgs();
		// Set before any CharacterView is created, so --low affects every view.
		CharacterView.HighQuality = !Has("--low");
		int seed = int.TryParse(Arg("--seed", "1337"), out var s) ? s : 1337;
		_map = WorldMap.Generate(seed);
		BuildEnvironment();
		if (Has("--no-vsync"))
			DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
		RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);
		_cam = new Camera3D { Fov = 60, Far = 600 };
		AddChild(_cam);
		// --crowd wins if both mode flags are given; without either, bench mode runs.
		if (Has("--crowd")) { _mode = "crowd"; SetupCrowd(); }
		else if (Has("--pose")) { _mode = "pose"; SetupPose(); }
		else SetupBench();
		if (int.TryParse(Arg("--focus", "-1"), out var fi)) _focusIndex = fi;
		GD.Print($"[CharacterPreview] mode={_mode} args={string.Join(' ', _args)}");
	}

	bool Has(string flag) => Array.IndexOf(_args, flag) >= 0;
	/// <summary>
	/// Returns the token after the flag, or def when the flag is missing or is the last token; with
	/// "--grid 30", Arg("--grid", "0") gives "30".
	/// </summary>
	string Arg(string flag, string def)
		=> Array.IndexOf(_args, flag) is var i && i >= 0 && i + 1 < _args.Length ? _args[i + 1] : def;

	void BuildEnvironment()
	{
		var sky = new Sky
		{
			// clear sun, soft blue sky
			SkyMaterial = new ProceduralSkyMaterial
			{
				SkyTopColor = new Color(0.32f, 0.50f, 0.78f),
				SkyHorizonColor = new Color(0.75f, 0.80f, 0.85f),
				GroundBottomColor = new Color(0.25f, 0.22f, 0.20f),
				GroundHorizonColor = new Color(0.60f, 0.60f, 0.58f)
			}
		};
		var env = new Godot.Environment
		{
			BackgroundMode = Godot.Environment.BGMode.Sky,
			Sky = sky,
			AmbientLightSource = Godot.Environment.AmbientSource.Sky,
			AmbientLightEnergy = 0.8f,
			TonemapMode = Godot.Environment.ToneMapper.Filmic,
			// light distance fog
			FogEnabled = true,
			FogLightColor = new Color(0.72f, 0.77f, 0.84f),
			FogDensity = 0.0025f
		};
		AddChild(new WorldEnvironment { Environment = env });
		var sun = new DirectionalLight3D
		{
			ShadowEnabled = true,
			LightEnergy = 1.25f,
			LightColor = new Color(1.0f, 0.95f, 0.86f),
			DirectionalShadowMaxDistance = 90,
			DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel2Splits,
			RotationDegrees = new Vector3(-52, 35, 0)
		};
		AddChild(sun);
	}

	/// <summary>
	/// Posts go on an 11 by 11 grid, 8 units apart, wherever gx+gz is a multiple of 3. C# % keeps
	/// the sign, so a sum of -3 qualifies and -1 does not.
	/// </summary>
	void AddFlatGround()
	{
		var mat = new StandardMaterial3D { AlbedoColor = new Color(0.36f, 0.45f, 0.24f), Roughness = 0.95f };
		var plane = new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(200, 200), Material = mat } };
		AddChild(plane);
		var crateMesh = new BoxMesh { Size = new Vector3(0.15f, 1, 0.15f), Material = new StandardMaterial3D { AlbedoColor = new Color(0.5f, 0.42f, 0.3f) } };
		for (int gx = -5; gx <= 5; gx++)
			for (int gz = -5; gz <= 5; gz++)
				if ((gx + gz) % 3 == 0)
					AddChild(new MeshInstance3D { Mesh = crateMesh, Position = new Vector3(gx * 8, 0.5f, gz * 8 - 6) });
	}

	void SetupBench()
	{
		// the simulation runs at a deterministic flat spot of the generated terrain
		AddFlatGround();
		// Deterministic for a given seed, so every run of the same map simulates at the same spot.
		_anchor = FindFlatSpot();
		var weapons = new[]
		{
			WeaponId.Wakizashi, WeaponId.Katana, WeaponId.Nodachi, WeaponId.Yari, WeaponId.Kanabo, WeaponId.Katana
		};
		// Six fighters by default, one per weapon entry; --grid replaces the count and cycles
		// through the weapons.
		int n = weapons.Length;
		// --grid N layout: ten to a row, further rows farther back
		if (int.TryParse(Arg("--grid", "0"), out var grid) && grid > 0)
			n = grid;
		for (int i = 0; i < n; i++)
		{
			var character = new CharacterView();
			AddChild(character);
			int c = i % weapons.Length;
			// Index 0 is Self, 1 to 3 are Squad and the rest are Enemy; the third argument groups
			// fighters four at a time.
			character.Setup(i, i == 0 ? Relation.Self : i < 4 ? Relation.Squad : Relation.Enemy, i / 4);
			// With six fighters they form one row 3.2 apart, so i=0 sits at x=-8 and i=5 at x=8.
			// Otherwise rows hold ten, 2.6 apart, each 2.8 farther back. --grid 6 also takes the
			// single-row branch.
			Vector3 home = n == weapons.Length
				? new Vector3((i - 2.5f) * 3.2f, 0, 0)
				: new Vector3((i % 10 - 4.5f) * 2.6f, 0, -(i / 10) * 2.8f);
			var state = PlayerState.Spawn(_anchor, MathF.PI, weapons[c]);
			state.Plates = 3;
			_bench.Add(new Bench { View = character, State = state, Home = home, RenderPos = home, Offset = i * 0.35f,
				Approach = Has("--approach") ? 150f + (i % 7) * 9f : 0f });
		}
		_dist = 14; _focus = new Vector3(0, 1.0f, 0); _yawOrbit = 0.0f; _pitchOrbit = -0.18f;
		if (n != weapons.Length) // grid layouts: camera framed back
		{
			// Grid focus moves back with the row count; n=30 gives z=-4.2.
			_dist = 22; _focus = new Vector3(0, 1.0f, -(n / 10) * 1.4f); _pitchOrbit = -0.30f;
		}
		if (Has("--fp") || Has("--fpcam"))
			_bench[0].View.SetFirstPerson(true);
	}

	/// <summary>
	/// Searches rings 13 units apart, starting at the origin and stepping 0.4 rad around each ring.
	/// It returns the first point at least 3 high, with a normal Y of at least 0.995, and not
	/// blocked within ClearRadius. If no point qualifies it falls back to the origin terrain
	/// height.
	/// </summary>
	System.Numerics.Vector3 FindFlatSpot()
	{
		for (float r = 0; r < 900; r += 13f)
			for (float a = 0; a < MathF.PI * 2f; a += 0.4f)
			{
				float x = MathF.Cos(a) * r, z = MathF.Sin(a) * r;
				float y = _map.TerrainHeight(x, z);
				if (y >= 3f && _map.TerrainNormal(x, z).Y >= 0.995f)
				{
					var p = new System.Numerics.Vector3(x, y, z);
					if (!_map.IsBlocked(p, ClearRadius, 2f))
					{
						// stand on the ground height just above the spot
						var g = p;
						g.Y = _map.GroundHeight(p + new System.Numerics.Vector3(0f, 0.1f, 0f), 0.2f);
						return g;
					}
				}
			}
		return new System.Numerics.Vector3(0, _map.TerrainHeight(0, 0), 0);
	}

	void StepBench(double dt)
	{
		_accum += dt;
		int guard = 0;
		// At most six ticks run per frame; time left in _accum carries over, so a long frame
		// spreads its ticks over later frames.
		while (_accum >= SimConst.Dt && guard++ < 6)
		{
			_accum -= SimConst.Dt;
			// Script time for this tick, so ticks within one frame get increasing times. For
			// example, _time 5.0 with 0.01 left gives 4.99.
			float t = _time - (float)_accum;
			foreach (var b in _bench)
			{
				// A positive modulo keeps c in [0, Cycle); t=20 with Offset 0.7 gives 3.7.
				float c = ((t + b.Offset) % Cycle + Cycle) % Cycle;
				if (c < SimConst.Dt) b.RenderPos = b.Home; // cycle restart: snap home
				var state = b.State;
				var cmd = Script(b, c, ref state);
				// The state is pinned horizontally to the anchor every tick, so all fighters
				// simulate on the same flat ground and only their velocity moves RenderPos.
				state.Pos = new System.Numerics.Vector3(_anchor.X, state.Pos.Y, _anchor.Z);
				PlayerSim.Step(ref state, in cmd, _map, default, SimConst.Dt);
				b.RenderPos += new Vector3(state.Vel.X, 0, state.Vel.Z) * SimConst.Dt;
				b.State = state;
			}
		}
		// Prints at most once for each quarter-second boundary that _time crosses.
		if (Has("--debug") && _bench.Count > 0 && (int)(_time * 4) != (int)((_time - dt) * 4))
		{
			var b = _bench[0];
			GD.Print($"t={_time:F2} cyc={_time % Cycle:F2} act={b.State.Action} life={b.State.Life} vel={b.State.Vel} rpos={b.RenderPos} flags={b.State.Flags}");
		}
		if (Has("--approach")) CheckLods((float)dt);
		foreach (var b in _bench)
		{
			var state = b.State;
			// Approach drops by ApproachRate units per second and stops at zero.
			b.Approach = MathF.Max(0f, b.Approach - ApproachRate * (float)dt);
			// Builds a display copy of the state with X and Z taken from RenderPos, pushed back by
			// Approach, and Y taken relative to the anchor. b.State itself keeps its simulated
			// position.
			state.Pos = new System.Numerics.Vector3(b.RenderPos.X, b.State.Pos.Y - _anchor.Y, b.RenderPos.Z - b.Approach);
			b.View.Apply(state, (float)dt);
		}
	}

	/// <summary>
	/// The scripted bench fight, one pass per <see cref="Cycle"/>: step in, slash, overhead, stab,
	/// a feinted slash, parry, kick, take a blow, plate up, jump, step back, go down and get up.
	/// No opponent is simulated, so the blow and the fall are written into the state here.
	/// </summary>
	InputCmd Script(Bench b, float c, ref PlayerState s)
	{
		// every pass starts whole (no armor, three plates), so each cycle plays the same
		if (c < SimConst.Dt) { s = PlayerState.Spawn(s.Pos, MathF.PI, s.Weapon); s.Plates = 3; }
		// presses span a few ticks, and PlayerSim acts on the first; the gaps outlast the slowest weapon
		bool At(float t) => c >= t && c < t + 0.05f;
		// The fighter always faces yaw π. It walks forward from 1 to 2 s and backward from 13.2 to
		// 14.2 s.
		var cmd = new InputCmd { Yaw = MathF.PI, MoveForward = c is >= 1f and < 2f ? 1f : c is >= 13.2f and < 14.2f ? -1f : 0f };
		if (At(2f) || At(7.2f)) cmd.Buttons |= Buttons.Slash;
		if (At(3.8f)) cmd.Buttons |= Buttons.Overhead;
		if (At(5.7f)) cmd.Buttons |= Buttons.Stab;
		if (At(7.4f)) cmd.Buttons |= Buttons.Feint;
		if (At(8f)) cmd.Buttons |= Buttons.Parry;
		if (At(8.9f)) cmd.Buttons |= Buttons.Kick;
		if (At(10.6f)) cmd.Buttons |= Buttons.UsePlate;
		if (At(12.5f)) cmd.Buttons |= Buttons.Jump;
		// The Stagger check stops later ticks in the same 0.05 s window from repeating the
		// 30-point blow while the stagger lasts.
		if (At(10f) && s.Action != ActionState.Stagger) { PlayerSim.SetAction(ref s, ActionState.Stagger, CombatTuning.FlinchStagger); s.Health -= 30f; }
		if (At(14.8f)) { PlayerSim.SetAction(ref s, ActionState.Idle, 0f); s.Life = Life.Downed; }
		// Revives at 16.2 s, leaving 0.8 s before the next pass resets the state.
		if (At(16.2f)) { s.Life = Life.Alive; s.Health = SimConst.ReviveHealth; }
		return cmd;
	}

	/// <summary>
	/// Radius kept clear of obstacles around the bench spot in FindFlatSpot.
	/// </summary>
	const float ClearRadius = 4.0f;

	float _lodCheckTimer;
	void CheckLods(float dt)
	{
		_lodCheckTimer += dt;
		if (_time > 20 && _time < 20.6f) _cam.Position += new Vector3(0, 300, 400);
		// Once 26 s have passed, checks once per second, counting only characters within 55 units
		// of the camera.
		if (_lodCheckTimer < 1.0f || _time < 26) return;
		_lodCheckTimer = 0;
		int bad = 0, usedNear = 0;
		foreach (var b in _bench)
		{
			float d = _cam.GlobalPosition.DistanceTo(b.View.GlobalPosition);
			if (d > 55f) continue;
			usedNear++;
			var lod = b.View.CurrentLod;
			// near characters must show the detail LOD; the default LOD passes in high quality
			if ((lod != CharacterView.Lod.Detail) && !(lod == default && CharacterView.HighQuality))
			{
				bad++;
				GD.Print($"LOD_CHECK bad: char {b.View.PlayerId} d={d:F1} lod={lod}");
			}
		}
		GD.Print(bad == 0 ? $"LOD_CHECK ok ({usedNear} near)" : $"LOD_CHECK FAIL ({bad}/{usedNear})");
	}

	void SetupPose()
	{
		AddFlatGround();
		// --t is read with the invariant culture, so "0.5" parses the same way under every locale.
		if (float.TryParse(Arg("--t", "0.5"), NumberStyles.Float, CultureInfo.InvariantCulture, out var pt)) _poseT = pt;
		// int.Parse throws on a missing or non-numeric value; the default "1" is cast straight to
		// WeaponId.
		var weapon = (WeaponId)int.Parse(Arg("--weapon", "1"));
		// Freezes a state partway through an action with ActionTime = progress × dur; progress 0.5
		// on a 0.4 s release gives 0.2.
		PlayerState Make(ActionState a, AttackType t, byte side, float progress, float dur)
		{
			var st = PlayerState.Spawn(default, MathF.PI, weapon);
			st.Action = a; st.Attack = t; st.AttackSide = side; st.ActionDur = dur;
			st.ActionTime = progress * dur;
			return st;
		}
		var wpn = Weapons.Get(weapon);
		// Seven action poses plus one downed state, in the order they appear left to right.
		var list = new List<PlayerState>
		{
			Make(ActionState.Release, AttackType.Slash, 0, _poseT, wpn.Slash.Release),
			Make(ActionState.Release, AttackType.Slash, 1, _poseT, wpn.Slash.Release),
			Make(ActionState.Release, AttackType.Overhead, 0, _poseT, wpn.Overhead.Release),
			Make(ActionState.Release, AttackType.Stab, 0, _poseT, wpn.Stab.Release),
			Make(ActionState.Parry, AttackType.Slash, 0, 0.30f, 0.35f),
			Make(ActionState.Windup, AttackType.Slash, 0, 0.85f, wpn.Slash.Windup),
			Make(ActionState.Stagger, AttackType.Slash, 0, 0.3375f, 0.80f),
		};
		var down = PlayerState.Spawn(default, MathF.PI, weapon);
		down.Life = Life.Downed;
		list.Add(down);
		for (int i = 0; i < list.Count; i++)
		{
			var character = new CharacterView();
			AddChild(character);
			character.Setup(i, i == 0 ? Relation.Self : Relation.Enemy, i);
			var st = list[i];
			// Centres the row on x=0 with a spacing of 2.6; for eight poses, i=0 is at -9.1 and
			// i=7 at 9.1.
			st.Pos = new System.Numerics.Vector3((i - (list.Count - 1) / 2f) * 2.6f, 0, 0);
			_poses.Add((character, st));
		}
		_dist = 13; _focus = new Vector3(0, 1.0f, 0); _yawOrbit = 0.0f; _pitchOrbit = -0.12f;
	}

	/// <summary>
	/// Units per second by which the bench Approach distance shrinks.
	/// </summary>
	const float ApproachRate = 9f;

	void StepPose(float dt)
	{
		// held poses apply as they are; attacks replay their last 0.12 s at the fixed step
		foreach (var (view, st) in _poses)
		{
			if (st.Action == ActionState.Release)
			{
				// Each frame, release poses are reapplied from 0.12 s before the target time up to
				// the target in Dt steps. The time is clamped at zero for poses that are less than
				// 0.12 s into the action.
				for (float pre = 0.12f; pre >= 0f; pre -= SimConst.Dt)
				{
					var pretime = st;
					pretime.ActionTime = MathF.Max(0f, st.ActionTime - pre);
					view.Apply(pretime, SimConst.Dt);
				}
			}
			else view.Apply(st, dt);
		}
	}

	void SetupCrowd()
	{
		// The Match seed is fixed at 1337, while the map itself comes from --seed.
		var opts = new MatchOptions { Mode = MatchMode.BattleRoyale, FillBotsTo = 60, AllowBotOnlyMatch = true, Seed = 1337, RespawnTime = 3f };
		_match = new Match(_map, opts);
		for (int i = 0; i < 60; i++)
			_match.AddPlayer($"Bot{i:D2}", "", isBot: true);
		// centre on the point of interest nearest the origin
		var c = _map.Pois.OrderBy(p => new System.Numerics.Vector2(p.Center.X, p.Center.Z).Length()).First().Center;
		_crowdCenter = Conv.ToGodot(c);
		// Terrain, boxes and trees are built only within 180 units of the centre; pickups are
		// limited to 160 so they sit inside the built patch.
		BuildTerrainPatch(_crowdCenter, CrowdPatchHalf);
		// pickups near the crowd
		foreach (var p in _match.Pickups)
			if (p.Active && Conv.ToGodot(p.Pos).DistanceTo(_crowdCenter) < CrowdPatchHalf - 20)
				AddChild(PickupVisuals.Create(p));
		_dist = 12; _pitchOrbit = -0.32f; _focus = _crowdCenter + new Vector3(0, 1, 0);
	}

	void BuildTerrainPatch(Vector3 center, float half)
	{
		// local terrain patch around the crowd (2-unit grid within `half`)
		var st = new SurfaceTool();
		st.Begin(Mesh.PrimitiveType.Triangles);
		// The height grid maps index i to world coordinate i×2-1024. For centre x=100 and
		// half=180, cx=(100-180+1024)/2=472.
		int cx = (int)((center.X - half + 1024) / 2), cz = (int)((center.Z - half + 1024) / 2);
		// half cells of 2 units each side, covering 2×half units; 180 gives 180 cells across 360
		// units.
		int n = (int)(half * 2 / 2);
		Vector3 H(int ix, int iz) => new(ix * 2 - 1024, _map.GridHeight(ix, iz), iz * 2 - 1024);
		Color grass = new(0.36f, 0.46f, 0.24f);
		for (int z = 0; z < n; z++)
			for (int x = 0; x < n; x++)
			{
				int ix = cx + x, iz = cz + z;
				Vector3 p00 = H(ix, iz), p10 = H(ix + 1, iz), p11 = H(ix + 1, iz + 1), p01 = H(ix, iz + 1);
				foreach (var (a, b, d) in new[] { (p00, p10, p11), (p00, p11, p01) })
				{
					var nrm = (d - a).Cross(b - a).Normalized();
					// The normal is flipped upward where needed, and the colour blends toward rock
					// with steepness; a normal Y of 0.9 blends 40% of the way.
					if (nrm.Y < 0) nrm = -nrm;
					var col = grass.Lerp(new Color(0.45f, 0.42f, 0.36f), Math.Clamp((1 - nrm.Y) * 4, 0, 1));
					foreach (var v in new Vector3[] { a, b, d }) { st.SetColor(col); st.SetNormal(nrm); st.AddVertex(v); }
				}
			}
		// Culling is disabled, so faces stay visible whatever their winding.
		var mat = new StandardMaterial3D { VertexColorUseAsAlbedo = true, VertexColorIsSrgb = true, Roughness = 0.95f, CullMode = BaseMaterial3D.CullModeEnum.Disabled };
		AddChild(new MeshInstance3D { Mesh = st.Commit(), MaterialOverride = mat });
		// boxes and trees via MultiMesh
		var bmm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = new BoxMesh { Size = Vector3.One } };
		var bxs = _map.Boxes.Where(b => new Vector3(b.Center.X, center.Y, b.Center.Z).DistanceTo(center) < half).ToList();
		bmm.InstanceCount = bxs.Count;
		for (int i = 0; i < bxs.Count; i++)
		{
			var b = bxs[i];
			// Unit cubes are scaled by twice each half extent and turned by the box yaw about the
			// up axis.
			bmm.SetInstanceTransform(i, new Transform3D(new Basis(Vector3.Up, b.Yaw).Scaled(new Vector3(b.Half.X * 2, b.Half.Y * 2, b.Half.Z * 2)), Conv.ToGodot(b.Center)));
		}
		AddChild(new MultiMeshInstance3D { Multimesh = bmm, MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.62f, 0.58f, 0.52f) } });
		var tmm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = new CylinderMesh { TopRadius = 0, BottomRadius = 1.6f, Height = 1, RadialSegments = 7 } };
		var trs = _map.Trees.Where(t => new Vector3(t.Pos.X, center.Y, t.Pos.Z).DistanceTo(center) < half).ToList();
		tmm.InstanceCount = trs.Count;
		for (int i = 0; i < trs.Count; i++)
		{
			var t = trs[i];
			// Unit-height cones are stretched to the tree height and lifted by half of it, so the
			// base rests at the tree position.
			tmm.SetInstanceTransform(i, new Transform3D(Basis.Identity.Scaled(new Vector3(1, t.Height, 1)), Conv.ToGodot(t.Pos) + new Vector3(0, t.Height * 0.5f, 0)));
		}
		AddChild(new MultiMeshInstance3D { Multimesh = tmm, MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.2f, 0.36f, 0.2f) } });
	}

	const float CrowdPatchHalf = 180f;

	void StepCrowd(double dt)
	{
		_accum += dt;
		int steps = 0;
		// At most four match steps run per frame. When that cap is hit, the leftover time is
		// dropped, so the crowd slows below real time instead of catching up.
		while (_accum >= SimConst.Dt && steps < 4)
		{
			_accum -= SimConst.Dt;
			steps++;
			ulong t0 = Time.GetTicksUsec();
			_match.Step();
			_simMs += (Time.GetTicksUsec() - t0) / 1000.0;
			_simSteps++;
			foreach (var ev in _match.Events)
			{
				switch (ev.Kind)
				{
					case EventKind.Hit: // effect plus a flash on the hit character
						Vfx.Spawn(this, ev.Kind, Conv.ToGodot(ev.Pos), Vector3.Up);
						if (_views.TryGetValue(ev.B, out var v)) v.Flash(1);
						break;
					case EventKind.Parry:
					case EventKind.Glance:
					case EventKind.Downed:
					case EventKind.GuardBreak:
					case EventKind.ItemUsed:
						Vfx.Spawn(this, ev.Kind, Conv.ToGodot(ev.Pos), Vector3.Up); break;
				}
			}
			// Events are cleared after each step, so none is spawned twice.
			_match.Events.Clear();
		}
		if (steps == 4) _accum = 0;
		// hot spot: densest clump among living
		_hotTimer -= (float)dt;
		if (_hotTimer <= 0)
		{
			// Every 2.5 s a pairwise search picks the living player with the most living players
			// within 12 units (144 squared), counting itself. With a tie, the earlier player in
			// the list stays.
			_hotTimer = 2.5f;
			int best = -1;
			foreach (var a in _match.Players!)
			{
				if (a == null || a.State.Life == Life.Dead) continue;
				int count = 0;
				foreach (var q in _match.Players!)
					if (q != null && q.State.Life != Life.Dead && System.Numerics.Vector3.DistanceSquared(a.State.Pos, q.State.Pos) < 144) count++;
				if (count > best) { best = count; _hot = Conv.ToGodot(a.State.Pos); }
			}
		}
		// views + centroid for camera
		var centroid = Vector3.Zero; int n = 0;
		foreach (var p in _match.Players!)
		{
			if (p == null) continue;
			// Views are created the first time a player id appears; squad 0 shows as Squad and all
			// other squads as Enemy.
			if (!_views.TryGetValue(p.Id, out var v))
			{
				v = new CharacterView();
				AddChild(v);
				v.Setup(p.Id, p.Squad == 0 ? Relation.Squad : Relation.Enemy, p.Squad);
				_views[p.Id] = v;
			}
			v.Apply(p.State, (float)dt);
			// Dead players still get their state applied, but only living ones count toward n.
			if (p.State.Life != Life.Dead) { centroid += Conv.ToGodot(p.State.Pos); n++; }
		}
		if (n > 0 && _focusIndex < 0)
			_focus = _focus.Lerp(_hot + new Vector3(0, 1, 0), 1f - MathF.Exp(-2f * (float)dt));
		// In crowd mode _focusIndex is used as a player id, not a list position.
		if (_focusIndex >= 0 && _views.TryGetValue(_focusIndex, out var fv))
			_focus = fv.GlobalPosition + new Vector3(0, 1.1f, 0);
	}

	public override void _Process(double delta)
	{
		float dt = (float)delta;
		_time += dt;
		switch (_mode)
		{
			// The crowd camera orbits at 0.12 rad/s.
			case "crowd": StepCrowd(delta); _yawOrbit += dt * 0.12f; break;
			case "pose": StepPose(dt); break;
			default: StepBench(delta); break;
		}
		// bench/pose: focus (1-9) on bench character i / pose character i
		if (_mode != "crowd" && _focusIndex >= 0)
		{
			Node3D fv = _mode == "pose"
				? (_focusIndex < _poses.Count ? _poses[_focusIndex].View : null)
				: (_focusIndex < _bench.Count ? _bench[_focusIndex].View : null);
			if (fv != null)
			{
				_focus = fv.GlobalPosition + new Vector3(0, 1.1f, 0);
				// Focusing caps the distance at 3.6; unfocusing with key 0 does not restore the
				// earlier distance.
				_dist = Mathf.Min(_dist, 3.6f);
			}
		}
		if (Has("--vfx"))
		{
			_vfxTimer -= dt;
			if (_vfxTimer <= 0)
			{
				_vfxTimer = 0.5f;
				// Every half second, one effect of each of the six kinds is spawned in a fixed
				// row, independent of the mode.
				var kinds = new[] { EventKind.Hit, EventKind.Parry, EventKind.Glance, EventKind.Downed, EventKind.GuardBreak, EventKind.ItemUsed };
				for (int i = 0; i < kinds.Length; i++)
					Vfx.Spawn(this, kinds[i], new Vector3((i - 2.5f) * 1.6f, 1.3f, 2.5f), Vector3.Up);
			}
		}
		// Runs after the mode step, so the camera follows positions updated in this frame.
		UpdateCamera();
		Record(delta);
		Shots(dt);
		// --duration: print the statistics and quit after the given time
		if (float.TryParse(Arg("--duration", "-1"), NumberStyles.Float, CultureInfo.InvariantCulture, out var dur) && dur > 0 && _time >= dur)
			Finish();
	}

	void UpdateCamera()
	{
		// Only bench mode has fighters; in pose and crowd mode _bench is empty, so the orbit
		// camera is used.
		if (Has("--fpcam") && _bench.Count > 0)
		{
			// first-person check: a camera at the eye, looking along the player's yaw, slightly down
			var b = _bench[0];
			var eyes = b.View.GlobalPosition + new Vector3(0, SimConst.EyeHeight, 0);
			var fwd = Conv.ToGodot(SimMath.Forward(b.State.Yaw));
			_cam.Position = eyes;
			_cam.LookAt(eyes + fwd + new Vector3(0, -0.35f, 0));
			return;
		}
		// Unit direction from focus to camera; a negative pitch gives a positive Y, so -0.25
		// places the camera about 0.25 of _dist above the focus.
		var dir = new Vector3(MathF.Sin(_yawOrbit) * MathF.Cos(_pitchOrbit), -MathF.Sin(_pitchOrbit), MathF.Cos(_yawOrbit) * MathF.Cos(_pitchOrbit));
		var cam = _focus + dir * _dist;
		if (_mode == "crowd")
		{
			// lift the camera until its ray clears the terrain along the view direction
			float lift = 0;
			// Samples the ray from 30% to 100% of the distance. Raising the camera end by L raises
			// the sample at k by k×L, so the needed clearance is divided by k: a 1-unit shortfall
			// at k=0.5 lifts the camera by 2.
			for (float k = 0.3f; k <= 1.001f; k += 0.1f)
			{
				var p = _focus + dir * _dist * k;
				float needed = _map.TerrainHeight(p.X, p.Z) + 1.5f - p.Y;
				lift = MathF.Max(lift, needed / k); // applied at the focus distance
			}
			cam.Y += lift;
		}
		_cam.Position = cam;
		_cam.LookAt(_focus, Vector3.Up);
	}

	public override void _UnhandledInput(InputEvent e)
	{
		if (e is InputEventMouseMotion m && (m.ButtonMask & MouseButtonMask.Right) != 0)
		{
			_yawOrbit -= m.Relative.X * 0.006f;
			// Right-drag orbits; pitch stays between -1.4 and 0.4 rad and the wheel zooms 10% per
			// notch between 1.5 and 120.
			_pitchOrbit = Mathf.Clamp(_pitchOrbit - m.Relative.Y * 0.006f, -1.4f, 0.4f);
		}
		else if (e is InputEventMouseButton b && b.Pressed)
		{
			if (b.ButtonIndex == MouseButton.WheelUp) _dist = MathF.Max(1.5f, _dist * 0.9f);
			if (b.ButtonIndex == MouseButton.WheelDown) _dist = MathF.Min(120f, _dist * 1.1f);
		}
		else if (e is InputEventKey k && k.Pressed)
		{
			if (k.Keycode >= Key.Key1 && k.Keycode <= Key.Key9) _focusIndex = (int)(k.Keycode - Key.Key1);
			if (k.Keycode == Key.Key0) _focusIndex = -1;
			if (k.Keycode == Key.Escape) Finish();
		}
	}

	void Record(double delta)
	{
		// The first two seconds are warm-up and are not recorded.
		if (_time < 2) return;
		_frameMs.Add(delta * 1000);
		_drawCalls.Add((int)RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TotalDrawCallsInFrame));
		_prims.Add((long)RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TotalPrimitivesInFrame));
		var vp = GetViewport().GetViewportRid();
		_gpuMs.Add(RenderingServer.ViewportGetMeasuredRenderTimeGpu(vp));
		// CPU time adds the viewport render time to the process time, which the monitor reports in
		// seconds.
		_cpuMs.Add(RenderingServer.ViewportGetMeasuredRenderTimeCpu(vp) + Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000);
		if (_mode == "crowd")
		{
			int hq = 0;
			foreach (var v in _views.Values) if (v.HqActive) hq++;
			_hqActive.Add(hq);
		}
	}

	void Shots(float dt)
	{
		string shot = Arg("--screenshot", "");
		// A single screenshot is taken after 2 s; --shots instead saves numbered images every 1.5
		// s, such as bench_000.png.
		if (shot != "" && !_screenshotDone && _time > 2f) { Save(shot); _screenshotDone = true; }
		string dir = Arg("--shots", "");
		if (dir != "")
		{
			_shotTimer += dt;
			if (_shotTimer >= 1.5f && _time > 1f)
			{
				_shotTimer = 0;
				Save(System.IO.Path.Combine(dir, $"{_mode}_{_shotIndex++:D3}.png"));
			}
		}
	}

	void Save(string path)
	{
		var dir = System.IO.Path.GetDirectoryName(path);
		// Creates the target folder first; a bare file name has no directory part and skips this.
		if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
		GetViewport().GetTexture().GetImage().SavePng(path);
	}

	void Finish()
	{
		// If the run quits before any frame is recorded, nothing is printed and the tree simply
		// quits.
		if (_frameMs.Count > 0)
		{
			var sorted = new List<double>(_frameMs);
			sorted.Sort();
			// Percentiles index the sorted list by truncation; with 200 frames, q=0.95 picks index
			// (int)(0.95×199)=189.
			double P(double q) => sorted[Math.Clamp((int)(q * (sorted.Count - 1)), 0, sorted.Count - 1)];
			var result = new Dictionary<string, object>
			{
				["mode"] = _mode,
				["frames"] = sorted.Count,
				["avg_ms"] = Math.Round(_frameMs.Average(), 3),
				["p50_ms"] = Math.Round(P(0.5), 3),
				["p95_ms"] = Math.Round(P(0.95), 3),
				["p99_ms"] = Math.Round(P(0.99), 3),
				["max_ms"] = Math.Round(sorted[^1], 3),
				["draw_calls_avg"] = (int)_drawCalls.Average(),
				["draw_calls_max"] = _drawCalls.Max(),
				["primitives_avg"] = (long)_prims.Average(),
				["characters"] = _mode == "crowd" ? _views.Count : (_mode == "pose" ? _poses.Count : _bench.Count),
				["sim_ms_per_step"] = _simSteps > 0 ? Math.Round(_simMs / _simSteps, 4) : 0.0,
				["vfx_active_end"] = Vfx.Active,
				["gpu_ms_avg"] = Math.Round(_gpuMs.Average(), 3),
				["gpu_ms_p95"] = Math.Round(_gpuMs.OrderBy(x => x).ElementAt((int)(0.95 * (_gpuMs.Count - 1))), 3),
				["cpu_ms_avg"] = Math.Round(_cpuMs.Average(), 3),
				["hq_active_avg"] = _hqActive.Count > 0 ? Math.Round(_hqActive.Average(), 1) : 0.0,
				["video_mem_mb"] = Math.Round(RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.VideoMemUsed) / 1048576.0, 1)
			};
			var json = System.Text.Json.JsonSerializer.Serialize(result);
			GD.Print("[CharacterPreview] " + json);
			string perfOut = Arg("--perf-out", "");
			if (perfOut != "")
			{
				var dir = System.IO.Path.GetDirectoryName(perfOut);
				if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
				System.IO.File.WriteAllText(perfOut, json);
			}
		}
		GetTree().Quit();
	}
}
