/*
 * Loads the high-detail character assets once and keeps them in static state for the rest of the
 * client. It holds the samurai scene, its animation library with loop modes set, per-clip speeds
 * from JSON, a layered locomotion blend tree, weapon meshes, and a catalogue of materials keyed by
 * GLB material name. Load must succeed before Tree, Weapon, MaterialFor, ApplyMaterials or
 * Invisible are useful; until then they are null or empty. ApplyMaterials then swaps surface
 * materials on instanced meshes using that catalogue.
 */
using LORNEREX.Sim;
using Godot;
using System.Collections.Generic;
using System.Text.Json;

namespace LORNEREX.Client.Character.Hq;

// HQ (hi-poly, PBR-textured) samurai + weapon set exported from Blender. The textured materials
// below (CC0 1K maps, see assets/ext) are built from base color + roughness/metallic/uv scale.
public static class HqAssets
{
	public const string ScenePath = "res://assets/gen/character/samurai.glb";
	public const string WeaponsPath = "res://assets/gen/character/weapons.glb";
	public const string ClipsPath = "res://assets/gen/character/clips.json";
	/// <summary>
	/// Texture root read by T, which expects each set in its own folder named after the set id.
	/// </summary>
	const string Tex = "res://assets/ext/character/textures/";

	/// <summary>
	/// Becomes true only after every step of Load has run. It stays false when the scene or its
	/// animation library is missing.
	/// </summary>
	public static bool Available { get; private set; }
	public static PackedScene Scene { get; private set; }
	public static AnimationLibrary Library { get; private set; }
	public static AnimationNodeBlendTree Tree { get; private set; }
	// Replaces the GLB's stray helper objects (cameras/empties/a grid plane) — fully transparent,
	// no shadow, so neither side renders the Blender scene/rig markers.
	public static Material Invisible { get; private set; }
	// Per-clip speeds from clips.json so the root-motion scale mirrors mocap tempo.
	public static readonly Dictionary<string, float> ClipSpeed = new();

	/// <summary>
	/// Set before any check, so a failed load is never retried during the session.
	/// </summary>
	static bool _tried;
	public static bool Load()
	{
		if (_tried) return Available; _tried = true;
		if (!ResourceLoader.Exists(ScenePath)) { GD.Print("[HQ] samurai.glb missing; HQ characters disabled"); return false; }
		Scene = GD.Load<PackedScene>(ScenePath);
		// The scene is instantiated only to reach its AnimationPlayer and is freed right after.
		// Library is a resource, so the reference kept here outlives the freed nodes.
		var inst = Scene.Instantiate();
		// Searches recursively, including unowned nodes, and takes the default empty-named
		// library; a missing player or library leaves null.
		Library = (inst.FindChild("AnimationPlayer", true, false) as AnimationPlayer)?.GetAnimationLibrary("");
		inst.Free();
		if (Library == null) { GD.PrintErr("[HQ] no animation library in samurai.glb"); return false; }
		// Every clip loops except "jump", which plays once so the jump_seek node can position it
		// directly.
		foreach (StringName n in Library.GetAnimationList())
			Library.GetAnimation(n).LoopMode = n == (StringName)"jump" ? Animation.LoopModeEnum.None : Animation.LoopModeEnum.Linear;
		if (FileAccess.FileExists(ClipsPath))
		{
			using var cj = JsonDocument.Parse(FileAccess.GetFileAsString(ClipsPath));
			// Each top-level key is a clip name whose object needs a numeric "speed"; a clip
			// absent from the file simply has no ClipSpeed entry.
			foreach (JsonProperty c in cj.RootElement.EnumerateObject()) ClipSpeed[c.Name] = c.Value.GetProperty("speed").GetSingle();
		}
		// Weapons and materials load after the animation data, so a missing library skips them as
		// well.
		Tree = BuildTree();
		LoadWeapons();
		BuildMaterials();
		Available = true;
		return true;
	}

	// locomotion blend space: clip, (lateral, +right; forward, +ahead) target
	public static readonly (string clip, Vector2 pt)[] LocoPoints =
	{
		("idle", new(0, 0)),
		("walk", new(0, 1.6f)), ("run", new(0, 4.6f)), ("sprint", new(0, 7f)),
		("walk_back", new(0, -1.6f)), ("walk_back", new(0, -3.4f)),
		("strafe_left", new(-1.6f, 0)), ("strafe_left", new(-4, 0)),
		("strafe_right", new(1.6f, 0)), ("strafe_right", new(4, 0)),
	};

	/// <summary>
	/// Chains loco, loco_ts, b_kneel, b_air, b_down and then output, so each later Blend2 overrides
	/// everything before it. At full b_down the crawl clip replaces kneel, jump and locomotion
	/// alike. Callers drive the blends through these node names.
	/// </summary>
	static AnimationNodeBlendTree BuildTree()
	{
		var t = new AnimationNodeBlendTree();
		// The range of plus or minus 8 encloses the farthest point, sprint at 7 ahead. A forward
		// value of 3.1 sits halfway between walk (1.6) and run (4.6).
		var bs = new AnimationNodeBlendSpace2D { MinSpace = new(-8, -8), MaxSpace = new(8, 8) };
		for (int i = 0; i < LocoPoints.Length; i++)
			bs.AddBlendPoint(new AnimationNodeAnimation { Animation = LocoPoints[i].clip }, LocoPoints[i].pt, -1, $"{LocoPoints[i].clip}_{i}");
		t.AddNode("loco", bs);
		t.AddNode("loco_ts", new AnimationNodeTimeScale());
		t.ConnectNode("loco_ts", 0, "loco");

		t.AddNode("kneel", new AnimationNodeAnimation { Animation = "kneel" });
		t.AddNode("b_kneel", new AnimationNodeBlend2());
		t.ConnectNode("b_kneel", 0, "loco_ts"); t.ConnectNode("b_kneel", 1, "kneel");

		t.AddNode("jump", new AnimationNodeAnimation { Animation = "jump" });
		t.AddNode("jump_seek", new AnimationNodeTimeSeek());
		t.ConnectNode("jump_seek", 0, "jump");
		t.AddNode("b_air", new AnimationNodeBlend2());
		t.ConnectNode("b_air", 0, "b_kneel"); t.ConnectNode("b_air", 1, "jump_seek");

		t.AddNode("crawl", new AnimationNodeAnimation { Animation = "crawl" });
		t.AddNode("crawl_ts", new AnimationNodeTimeScale());
		t.ConnectNode("crawl_ts", 0, "crawl");
		t.AddNode("b_down", new AnimationNodeBlend2());
		t.ConnectNode("b_down", 0, "b_air"); t.ConnectNode("b_down", 1, "crawl_ts");
		t.ConnectNode("output", 0, "b_down");
		return t;
	}

	/// <summary>
	/// Filled by LoadWeapons; if weapons.glb is absent it stays empty and Weapon returns null for
	/// every id.
	/// </summary>
	static readonly Dictionary<WeaponId, Mesh> _weapons = new();
	static void LoadWeapons()
	{
		if (!ResourceLoader.Exists(WeaponsPath)) return;
		var inst = GD.Load<PackedScene>(WeaponsPath).Instantiate();
		// Node names must match WeaponId member names exactly, since Enum.Parse converts them.
		// Nodes that are missing or are not MeshInstance3D are skipped.
		foreach (var wn in new[] { "Wakizashi", "Katana", "Nodachi", "Yari", "Kanabo" })
			if (inst.FindChild(wn, true, false) is MeshInstance3D mi) _weapons[System.Enum.Parse<WeaponId>(wn)] = mi.Mesh;
		inst.Free();
	}
	public static Mesh Weapon(WeaponId id) => _weapons.TryGetValue(id, out var m) ? m : null;

	static readonly Dictionary<string, Material> _mats = new();
	/// <summary>
	/// Returns null for names outside the catalogue, which ApplyMaterials treats as "keep the
	/// mesh's own material".
	/// </summary>
	public static Material MaterialFor(string name) => _mats.TryGetValue(name, out var m) ? m : null;

	static Texture2D T(string id, string map)
	{
		// For example, T("dark_wood", "diff") resolves to the dark_wood folder's
		// dark_wood_diff_1k.jpg. A missing file returns null, so the material falls back to its
		// flat parameters.
		string p = $"{Tex}{id}/{id}_{map}_1k.jpg";
		return ResourceLoader.Exists(p) ? GD.Load<Texture2D>(p) : null;
	}

	// tex = CC0 folder id (diff/nor/arm); uv = UV tiles per mesh unit
	static ShaderMaterial Armor(Color baseColor, float rough, float metal = 0f, string tex = null, float uv = 4f,
		float team = 0f, float clearcoat = 0f, float wear = 0f, Color? wearColor = null,
		float sheen = 0f, float normal = 1f, float desat = 0f)
	{
		// Each call builds a separate material instance, so entries in _mats never share parameter
		// state.
		var m = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/character/hq_armor.gdshader") };
		m.SetShaderParameter("base_color", baseColor);
		m.SetShaderParameter("roughness", rough);
		m.SetShaderParameter("metallic", metal);
		m.SetShaderParameter("uv_scale", uv);
		m.SetShaderParameter("team_mix", team);
		m.SetShaderParameter("clearcoat", clearcoat);
		m.SetShaderParameter("wear_strength", wear);
		m.SetShaderParameter("sheen", sheen);
		m.SetShaderParameter("normal_strength", normal);
		m.SetShaderParameter("tex_desaturate", desat);
		// Left unset when no wear color is passed, so the shader's own default applies.
		if (wearColor != null) m.SetShaderParameter("wear_color", wearColor.Value);
		if (tex != null)
		{
			// Each map enables its own use_ flag independently, so a partial texture set still
			// renders with whatever maps exist.
			if (T(tex, "diff") is { } d) { m.SetShaderParameter("albedo_tex", d); m.SetShaderParameter("use_albedo_tex", true); }
			if (T(tex, "nor") is { } n) { m.SetShaderParameter("normal_tex", n); m.SetShaderParameter("use_normal_tex", true); }
			if (T(tex, "arm") is { } a) { m.SetShaderParameter("arm_tex", a); m.SetShaderParameter("use_arm_tex", true); }
		}
		return m;
	}

	static void BuildMaterials()
	{
		// Skin and blade rely entirely on their shaders' defaults; no parameters are set here.
		_mats["skin"] = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/character/hq_skin.gdshader") };
		_mats["eye"] = new StandardMaterial3D { AlbedoColor = new Color(0.04f, 0.03f, 0.03f), Roughness = 0.08f };
		// lacquer = clear-coated black with red-brown wear; the red variant wears toward black.
		_mats["lacquer"] = Armor(new Color(0.03f, 0.026f, 0.025f), rough: 0.35f, clearcoat: 1f, wear: 0.9f, wearColor: new Color(0.28f, 0.11f, 0.05f), normal: 1f);
		_mats["lacquer_red"] = Armor(new Color(0.36f, 0.05f, 0.035f), rough: 0.35f, clearcoat: 0.8f, wear: 0.6f, wearColor: new Color(0.05f, 0.03f, 0.02f));
		// Lacing and the banner are the only entries with a nonzero team_mix, so they are the ones
		// tinted per team.
		_mats["lacing"] = Armor(Colors.White, rough: 0.55f, tex: "crepe_satin", uv: 7f, team: 0.9f, sheen: 0.8f, normal: 1f, desat: 1f);
		_mats["gold"] = Armor(new Color(1f, 0.76f, 0.38f), rough: 0.22f, metal: 1f);
		_mats["iron"] = Armor(new Color(0.32f, 0.31f, 0.3f), rough: 0.6f, metal: 0.7f, tex: "rusty_metal_02", uv: 3f, normal: 1f, desat: 0.7f);
		// baked-UV organics (cloth/leather/straw/wood): the CC0 material maps carry all of them
		_mats["cloth_hakama"] = Armor(new Color(0.16f, 0.16f, 0.22f), rough: 0.95f, tex: "caban", uv: 3.5f, sheen: 0.6f, normal: 1f, desat: 1f);
		_mats["cloth_kote"] = Armor(new Color(0.1f, 0.13f, 0.27f), rough: 0.9f, tex: "caban", uv: 4f, sheen: 0.5f, normal: 1f, desat: 1f);
		_mats["cloth_kyahan"] = Armor(new Color(0.42f, 0.4f, 0.36f), rough: 0.95f, tex: "hessian_230", uv: 5f, sheen: 0.3f, normal: 1f, desat: 1f);
		_mats["tabi"] = Armor(new Color(0.62f, 0.6f, 0.56f), rough: 0.9f, tex: "crepe_satin", uv: 6f, sheen: 0.3f, normal: 1f, desat: 1f);
		_mats["straw"] = Armor(new Color(1f, 0.95f, 0.8f), rough: 0.95f, tex: "hessian_230", uv: 6f, normal: 1f);
		_mats["wood"] = Armor(new Color(0.8f, 0.7f, 0.65f), rough: 0.6f, tex: "dark_wood", uv: 2f, normal: 1f);
		// banners: the team-tinted cloth carries the color difference, white is the contrast
		_mats["banner"] = Armor(Colors.White, rough: 0.85f, tex: "crepe_satin", uv: 2.5f, team: 1f, sheen: 0.3f, normal: 1f, desat: 1f);
		_mats["banner_white"] = Armor(new Color(0.6f, 0.59f, 0.56f), rough: 0.85f, tex: "crepe_satin", uv: 2.5f, normal: 1f, desat: 1f);
		_mats["leather"] = Armor(Colors.White, rough: 0.6f, tex: "brown_leather", uv: 4f, normal: 1f);
		_mats["blade"] = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/character/hq_blade.gdshader") };
		_mats["habaki"] = Armor(new Color(0.9f, 0.62f, 0.32f), rough: 0.3f, metal: 1f);
		_mats["tsuba"] = Armor(new Color(0.3f, 0.3f, 0.32f), rough: 0.5f, metal: 0.9f, tex: "rusty_metal_02", uv: 8f, normal: 0.6f);
		_mats["fittings"] = Armor(new Color(0.35f, 0.32f, 0.3f), rough: 0.4f, metal: 0.9f);
		// same: fine, desaturated micro-detail with stronger normals
		_mats["same"] = Armor(new Color(0.55f, 0.53f, 0.5f), rough: 0.6f, tex: "caban", uv: 30f, normal: 1.5f, desat: 1f);
		_mats["ito"] = Armor(new Color(0.07f, 0.07f, 0.12f), rough: 0.6f, tex: "crepe_satin", uv: 20f, sheen: 0.6f, normal: 1f, desat: 1f);
		_mats["shaft"] = Armor(new Color(0.25f, 0.06f, 0.035f), rough: 0.3f, clearcoat: 1f);
		_mats["kanabo_wood"] = Armor(new Color(0.6f, 0.5f, 0.45f), rough: 0.6f, tex: "dark_wood", uv: 3f, normal: 1f);
		// Discards every fragment and casts no shadow, so any surface given this material draws
		// nothing.
		Invisible = new ShaderMaterial
		{
			Shader = new Shader
			{
				Code = "shader_type spatial; render_mode unshaded, shadows_disabled; void fragment() { discard; }"
			}
		};
	}

	// Apply per-surface materials by their GLB material name; an override wins over the
	// catalogue, and unmatched surfaces keep the mesh's own material.
	public static void ApplyMaterials(MeshInstance3D mi, System.Func<string, Material> overrideFn = null)
	{
		var mesh = mi.Mesh;
		for (int i = 0; i < mesh.GetSurfaceCount(); i++)
		{
			// Matching uses the original material's ResourceName; a surface with no material
			// yields an empty name, which matches only if the override handles it.
			string name = mesh.SurfaceGetMaterial(i)?.ResourceName ?? "";
			// A null from the override falls through to the catalogue rather than hiding the
			// surface.
			var mat = overrideFn?.Invoke(name) ?? MaterialFor(name);
			// Overrides are set on this instance only, leaving the shared mesh resource unchanged.
			if (mat != null) mi.SetSurfaceOverrideMaterial(i, mat);
		}
	}
}
