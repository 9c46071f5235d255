/*
 * Sorts the map's trees into 256 m blocks, 64 m sub-cells and kinds. It then builds one impostor
 * MultiMesh for each block and kind, and a LOD0 and a LOD1 MultiMesh for each sub-cell and kind,
 * all added as children of this node. Each LOD instance uses the block's first impostor as its
 * visibility parent, so Godot's visibility-range hierarchy switches between impostor and detail
 * meshes. Ranges set through SetRanges before Build are kept, because Build ends by applying the
 * current range properties. Materials are cached statically per species and shared by every mesh
 * of that species.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LORNEREX.Sim;
using Godot;

namespace LORNEREX.Client.World;

/// <summary>
/// 実木の描画: ブロック256m×サブグリッド64m の Visibility 階層と、
/// 種別ごとの Impostor / LOD0 / LOD1 MultiMesh。
/// </summary>
public partial class RealTreeRenderer : Node3D
{
	/// <summary>
	/// The index into this array is the tree Kind, and Prepare builds asset file names from these
	/// strings.
	/// </summary>
	private static readonly string[] Species = { "pine", "sakura", "bamboo", "maple" }; // Kind: 0,1,2,3
	/// <summary>
	/// Make divides each tree's height by this per-kind value to get a uniform scale. For example,
	/// a 14 m pine gets a scale of 14/12 ≈ 1.17.
	/// </summary>
	private static readonly float[] RefHeight = { 12f, 7f, 12f, 9f };
	/// <summary>
	/// The cache is static, so it is shared across renderer instances. Keys are "leaf", "bark" or
	/// "imp" plus the species name.
	/// </summary>
	private static readonly Dictionary<string, Material> MatCache = new();
	private readonly List<MultiMeshInstance3D> _imp = new();
	private readonly List<MultiMeshInstance3D> _lod0 = new();
	private readonly List<MultiMeshInstance3D> _lod1 = new();
	/// <summary>
	/// Only LOD0 and LOD1 instances go in this list, because impostors always have shadow casting
	/// off.
	/// </summary>
	private readonly List<(MultiMeshInstance3D inst, int kind)> _shadowCasters = new();

	private const float BlockSize = 256f;
	private const float SubSize = 64f;
	/// <summary>
	/// Together the blocks span 2048 m per side. Trees outside that span are clamped into the edge
	/// blocks and sub-cells.
	/// </summary>
	private const int BlocksPerSide = 8; // 8×8 = 2048m
	private const int SubPerBlock = 4; // 4×4 = 16 sub-grid/block
	private const int Kinds = 4;

	/// <summary>種類別の本数。</summary>
	public int[] CountByKind { get; } = new int[Kinds];
	/// <summary>
	/// ApplyRanges uses these defaults until SetRanges replaces them.
	/// </summary>
	public float DetailRange { get; private set; } = 260f;
	public float Lod0Range { get; private set; } = 55f;
	public float FarRange { get; private set; } = 1500f;
	public string Timing { get; private set; } = "";

	public void Build(WorldMap map)
	{
		var sw = Stopwatch.StartNew();
		var meshes = new Godot.Mesh[Kinds, 3];
		for (int k = 0; k < Kinds; k++)
		{
			meshes[k, 0] = Prepare(Species[k], "lod0");
			meshes[k, 1] = Prepare(Species[k], "lod1");
			meshes[k, 2] = Prepare(Species[k], "imp");
		}

		long loadMs = sw.ElapsedMilliseconds;
		// buckets[block, sub, kind] = tree indices
		var buckets = new List<int>[BlocksPerSide * BlocksPerSide, SubPerBlock * SubPerBlock, Kinds];
		for (int ti = 0; ti < map.Trees.Count; ti++)
		{
			LORNEREX.Sim.Tree tr = map.Trees[ti];
			// Shifting by WorldMap.Half makes grid coordinates start at zero. For example, wx =
			// 300 gives bx = 1 and sx = (300 − 256) / 64 = 0.
			float wx = tr.Pos.X + WorldMap.Half;
			float wz = tr.Pos.Z + WorldMap.Half;
			int bx = Mathf.Clamp((int)(wx / BlockSize), 0, BlocksPerSide - 1);
			int bz = Mathf.Clamp((int)(wz / BlockSize), 0, BlocksPerSide - 1);
			int sx = Mathf.Clamp((int)((wx - bx * BlockSize) / SubSize), 0, SubPerBlock - 1);
			int sz = Mathf.Clamp((int)((wz - bz * BlockSize) / SubSize), 0, SubPerBlock - 1);
			// Out-of-range kinds fall into kind 0 or kind 3, which also keeps the RefHeight lookup
			// in bounds.
			int k = Mathf.Clamp(tr.Kind, 0, Kinds - 1);
			CountByKind[k]++;
			int bi = bz * BlocksPerSide + bx;
			int si = sz * SubPerBlock + sx;
			buckets[bi, si, k] ??= new List<int>();
			buckets[bi, si, k].Add(ti);
		}

		for (int bi = 0; bi < BlocksPerSide * BlocksPerSide; bi++)
		{
			int bx = bi % BlocksPerSide;
			int bz = bi / BlocksPerSide;
			// Instances are positioned at this centre and store tree positions relative to it.
			Vector3 blockCenter = new((bx + 0.5f) * BlockSize - WorldMap.Half, 0f, (bz + 0.5f) * BlockSize - WorldMap.Half);
			// This stays null only when the block has no trees at all. In that case no LOD meshes
			// are made for the block.
			MultiMeshInstance3D impAnchor = null;
			for (int k = 0; k < Kinds; k++)
			{
				var allIds = new List<int>();
				for (int si = 0; si < SubPerBlock * SubPerBlock; si++)
				{
					if (buckets[bi, si, k] != null)
						allIds.AddRange(buckets[bi, si, k]);
				}
				if (allIds.Count == 0)
					continue;
				// The block's impostor gathers every sub-cell's trees of this kind into a single
				// MultiMesh.
				var impInst = Make(map, allIds, meshes[k, 2], k, blockCenter, $"Imp{bi}_{k}");
				impInst.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
				_imp.Add(impInst);
				if (impAnchor == null)
					impAnchor = impInst;
			}
			// LOD buckets: 4×4 = 16 sub-grids per block.
			if (impAnchor == null)
				continue;
			for (int si = 0; si < SubPerBlock * SubPerBlock; si++)
			{
				int sx = si % SubPerBlock;
				int sz = si / SubPerBlock;
				// The offset runs from −96 m to +96 m around the block centre; for example, sx = 0
				// gives 0.5 × 64 − 128 = −96.
				Vector3 subCenter = blockCenter + new Vector3((sx + 0.5f) * SubSize - BlockSize / 2f, 0f,
					(sz + 0.5f) * SubSize - BlockSize / 2f);
				for (int k = 0; k < Kinds; k++)
				{
					var list = buckets[bi, si, k];
					if (list == null)
						continue;
					var lod0 = Make(map, list, meshes[k, 0], k, subCenter, $"L0_{bi}_{si}_{k}");
					var lod1 = Make(map, list, meshes[k, 1], k, subCenter, $"L1_{bi}_{si}_{k}");
					// Both nodes are already children of this node, so the path resolves as a
					// sibling path. It ties the detail meshes to the impostor's visibility range
					// instead of each fading independently.
					lod0.VisibilityParent = lod0.GetPathTo(impAnchor, false);
					lod1.VisibilityParent = lod1.GetPathTo(impAnchor, false);
					_lod0.Add(lod0);
					_lod1.Add(lod1);
					_shadowCasters.Add((lod0, k));
					_shadowCasters.Add((lod1, k));
				}
			}
		}

		ApplyRanges();

		long instanceMs = sw.ElapsedMilliseconds - loadMs;
		Timing = $"load {loadMs} ms, instances {instanceMs} ms, nodes {_imp.Count + _lod0.Count + _lod1.Count}";
		GD.Print("[RealTrees] " + Timing);
	}

	/// <summary>
	/// LOD0/詳細/遠景の可視距離と影の設定を更新する。
	/// </summary>
	public void SetRanges(float lod0, float detail, float far, bool castShadows, bool bambooShadows)
	{
		Lod0Range = lod0;
		DetailRange = detail;
		FarRange = far;
		foreach (var (inst, kind) in _shadowCasters)
		{
			// Bamboo casts shadows only when both flags are true.
			bool cast = castShadows && (kind != TreeKinds.Bamboo || bambooShadows);
			inst.CastShadow = cast ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off;
		}
		ApplyRanges();
	}

	/// <summary>
	/// With the defaults, LOD0 shows from 0 to 55 m, LOD1 from 55 m with no end of its own, and
	/// impostors from 260 m to 1500 m. The margins widen each switch distance.
	/// </summary>
	private void ApplyRanges()
	{
		foreach (var imp in _imp)
		{
			imp.VisibilityRangeBegin = DetailRange;
			imp.VisibilityRangeBeginMargin = 16f;
			imp.VisibilityRangeEnd = FarRange;
			imp.VisibilityRangeEndMargin = 32f;
		}
		foreach (var l0 in _lod0)
		{
			l0.VisibilityRangeEnd = Lod0Range;
			l0.VisibilityRangeEndMargin = 6f;
		}
		foreach (var l1 in _lod1)
		{
			l1.VisibilityRangeBegin = Lod0Range;
			l1.VisibilityRangeBeginMargin = 6f;
		}
	}

	private static Godot.Mesh Prepare(string species, string lod)
	{
		string path = "res://assets/gen/" + "trees/" + species + "_" + lod + ".glb";
		Godot.Mesh mesh = WorldAssets.GlbMesh(path);
		if (mesh == null)
			throw new InvalidOperationException("missing tree mesh " + species + "_" + lod);
		// Materials are assigned on a duplicate, so the mesh returned by GlbMesh keeps its own
		// surfaces.
		mesh = (Godot.Mesh)mesh.Duplicate();
		for (int s = 0; s < mesh.GetSurfaceCount(); s++)
		{
			string mat = WorldAssets.SurfaceMaterialName(mesh, s);
			Material mm;
			// The surface material name's prefix picks the material. Any name not starting with
			// "leaf" or "imp" gets bark.
			if (mat.StartsWith("leaf"))
				mm = LeafMaterial(species);
			else if (mat.StartsWith("imp"))
				mm = ImpostorMaterial(species);
			else
				mm = BarkMaterial(species);
			mesh.SurfaceSetMaterial(s, mm);
		}
		return mesh;
	}

	private static Godot.Material LeafMaterial(string species)
	{
		if (MatCache.TryGetValue("leaf" + species, out Godot.Material m))
			return m;
		var sm = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/tree_leaf.gdshader") };
		// Pine uses an albedo_alpha texture from Tex, while the other species use generated
		// textures from GenTex.
		Texture2D tex = species == "pine" ? WorldAssets.Tex("pine_tree_01", "albedo_alpha") :
			WorldAssets.GenTex(species == "sakura" ? "sakura_blossom" : species == "maple" ? "maple_leaves" : "bamboo_leaves");
		sm.SetShaderParameter("albedo_tex", tex);
		sm.SetShaderParameter("tint", species == "pine" ? new Color(0.82f, 0.9f, 0.78f, 1f) :
			species == "bamboo" ? new Color(0.66f, 0.76f, 0.56f, 1f) : Colors.White);
		sm.SetShaderParameter("translucency", species == "sakura" ? 0.35f : 0.6f);
		sm.SetShaderParameter("flutter", species == "bamboo" ? 0.06f : 0.03f);
		sm.SetShaderParameter("bend_strength", species == "bamboo" ? 0.06f : 0.03f);
		MatCache["leaf" + species] = sm;
		return sm;
	}

	private static Godot.Material BarkMaterial(string species)
	{
		if (MatCache.TryGetValue("bark" + species, out Godot.Material m))
			return m;
		var sm = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/tree_bark.gdshader") };
		// Bamboo has no bark texture set; it is flagged for the shader and given a flat tint
		// instead.
		string pat = species == "bamboo" ? null :
			(species == "pine" ? "pine_bark" : (species == "sakura" ? "japanese_hackberry_bark" : "japanese_zelkova_bark"));
		if (species == "bamboo")
		{
			sm.SetShaderParameter("bamboo", true);
			sm.SetShaderParameter("tint", new Color(0.46f, 0.56f, 0.28f, 1f));
			sm.SetShaderParameter("bend_strength", 0.06f);
		}
		else
		{
			sm.SetShaderParameter("albedo_tex", WorldAssets.Tex(pat, "albedo"));
			sm.SetShaderParameter("normal_tex", WorldAssets.Tex(pat, "normal"));
			sm.SetShaderParameter("arm_tex", WorldAssets.Tex(pat, "arm"));
			sm.SetShaderParameter("tint", species == "sakura" ? new Color(0.7f, 0.62f, 0.62f, 1f) : Colors.White);
		}
		MatCache["bark" + species] = sm;
		return sm;
	}

	private static Godot.Material ImpostorMaterial(string species)
	{
		if (MatCache.TryGetValue("imp" + species, out Godot.Material m))
			return m;
		var sm = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/tree_imp.gdshader") };
		sm.SetShaderParameter("albedo_tex", WorldAssets.GenTex(species + "_imp"));
		sm.SetShaderParameter("tint", species == "pine" ? new Color(0.85f, 0.92f, 0.82f, 1f) : Colors.White);
		MatCache["imp" + species] = sm;
		return sm;
	}

	private MultiMeshInstance3D Make(WorldMap map, List<int> ids, Godot.Mesh mesh, int kind,
		Vector3 center, string name)
	{
		// The buffer holds 16 floats per tree: three transform rows plus the custom colour.
		var buf = new float[ids.Count * MultiMeshUtil.Stride];
		for (int i = 0; i < ids.Count; i++)
		{
			LORNEREX.Sim.Tree tr = map.Trees[ids[i]];
			// The jitter depends only on the tree's index, so each tree keeps the same colour in
			// every MultiMesh that contains it.
			float jitter = Hash(ids[i]);
			// Alpha carries the raw jitter for the shader. For example, a pine with jitter 0.5
			// gets custom (1.0, 0.995, 0.94, 0.5).
			Godot.Color custom = kind switch
			{
				TreeKinds.Pine => new Color(0.9f + jitter * 0.2f, 0.92f + jitter * 0.15f, 0.88f + jitter * 0.12f, jitter), // pine
				TreeKinds.Sakura => new Color(0.97f + jitter * 0.05f, 0.94f + jitter * 0.08f, 0.96f + jitter * 0.06f, jitter), // sakura
				TreeKinds.Bamboo => new Color(0.9f + jitter * 0.2f, 0.94f + jitter * 0.12f, 0.88f + jitter * 0.15f, jitter), // bamboo
				_ => new Color(0.92f + jitter * 0.12f, 0.75f + jitter * 0.4f, 0.85f + jitter * 0.2f, jitter), // maple
			};
			float uni = tr.Height / RefHeight[kind];
			var scale = Vector3.One * uni;
			// The origin is written relative to the centre, since the instance itself is placed at
			// the centre.
			MultiMeshUtil.WriteYawScale(buf, i, GdConv.ToGd(tr.Pos) - center, tr.Yaw, scale, custom);
		}
		var multimesh = MultiMeshUtil.Create(mesh, ids.Count);
		multimesh.Buffer = buf;
		var inst = new MultiMeshInstance3D { Multimesh = multimesh };
		inst.Position = center;
		inst.Name = name;
		AddChild(inst);
		return inst;
	}

	/// <summary>木ごとの 0..1 の擬似乱数（色ゆらぎ用）。</summary>
	private static float Hash(int i)
	{
		// The hash mixes the index by multiplication, shifts and xors. Its low 16 bits are then
		// divided by 65535, giving a value from 0 to 1 inclusive.
		int h = (i * unchecked((int)0x85EBCA77) ^ (i * unchecked((int)0x85EBCA77)) >>> 15) * unchecked((int)0xC2B2AE3D);
		return (uint)((h ^ (h >>> 13)) & 0xFFFF) / 65535f;
	}
}
