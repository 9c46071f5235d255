/*
 * Sorts the map's trees into an 8×8 grid of blocks, splits each block into 2×2 sub-blocks, and
 * builds one MultiMesh node for each sub-block and kind. Each block also gets a far MultiMesh per
 * kind that holds all of its trees with simplified meshes. Near nodes take the block's first far
 * node as their visibility parent, so Godot's visibility-range chain swaps detail for silhouette
 * by distance. Build must run first. SetRanges then rewrites the far ranges and the near shadow
 * settings.
 */
using System.Collections.Generic;
using Godot;
using LORNEREX.Sim;

namespace LORNEREX.Client.World {
/// Trees as per-(block,subblock,kind) MultiMeshes, with one simplified far MultiMesh per (block,kind).
public partial class TreeRenderer : Node3D {
    /// <summary>
    /// The grid covers 8 × 256 world units per side. Each block splits into 2×2 sub-blocks of 128
    /// units.
    /// </summary>
    private const float BlockSize = 256f, SubSize = 128f; private const int BlocksPerSide = 8, SubPerBlock = 2, Kinds = 4;
    /// <summary>
    /// Bamboo near nodes are kept apart from _near so SetRanges can switch their shadows
    /// separately.
    /// </summary>
    private readonly List<MultiMeshInstance3D> _far = new(), _near = new(), _nearBamboo = new();
    public int[] CountByKind { get; } = new int[Kinds];

    public void Build(WorldMap map) {
        var shader = GD.Load<Shader>("res://shaders/tree.gdshader");
        var mat = new ShaderMaterial { Shader = shader };                      // pine, sakura, maple
        var bambooMat = new ShaderMaterial { Shader = shader };
        bambooMat.SetShaderParameter("wind_strength", 0.035f);                 // bamboo's own sway strength
        Mesh[] meshes = { WorldMeshes.BlackPine(), WorldMeshes.Sakura(), WorldMeshes.Bamboo(), WorldMeshes.Maple() };
        Mesh[] far = { WorldMeshes.BlackPineFar(), WorldMeshes.SakuraFar(), WorldMeshes.BambooFar(), WorldMeshes.MapleFar() };   // far variants
        // Each cell holds indices into map.Trees and stays null until a tree lands in it.
        var groups = new List<int>[BlocksPerSide * BlocksPerSide, SubPerBlock * SubPerBlock, Kinds];
        for (int i = 0; i < map.Trees.Count; i++) {
            var t = map.Trees[i];
            float x = t.Pos.X + WorldMap.Half, z = t.Pos.Z + WorldMap.Half;
            // Shifting by WorldMap.Half moves positions into grid space. For example, a shifted x
            // of 300 gives bx = 1, then (300 − 256) / 128 gives sx = 0. Clamping puts trees
            // outside the grid into edge cells.
            int bx = Mathf.Clamp((int)(x / BlockSize), 0, BlocksPerSide - 1), bz = Mathf.Clamp((int)(z / BlockSize), 0, BlocksPerSide - 1);
            int sx = Mathf.Clamp((int)((x - bx * BlockSize) / SubSize), 0, SubPerBlock - 1), sz = Mathf.Clamp((int)((z - bz * BlockSize) / SubSize), 0, SubPerBlock - 1);
            // Out-of-range kinds are clamped to 0..3, so they still get a valid mesh slot and
            // count.
            int k = Mathf.Clamp(t.Kind, 0, Kinds - 1);
            CountByKind[k]++;
            (groups[bz * BlocksPerSide + bx, sz * SubPerBlock + sx, k] ??= new()).Add(i);
        }
        for (int block = 0; block < BlocksPerSide * BlocksPerSide; block++) {
            int bx = block % BlocksPerSide, bz = block / BlocksPerSide;
            var blockCenter = new Vector3((bx + 0.5f) * BlockSize - WorldMap.Half, 0, (bz + 0.5f) * BlockSize - WorldMap.Half);
            // far silhouette: one node per block and kind, shown between the detail and far ranges.
            MultiMeshInstance3D farNode = null;
            for (int k = 0; k < Kinds; k++) {
                var all = new List<int>();
                // Merges the four sub-block lists so one far node covers the whole block for this
                // kind.
                for (int j = 0; j < SubPerBlock * SubPerBlock; j++) if (groups[block, j, k] != null) all.AddRange(groups[block, j, k]);
                if (all.Count == 0) continue;
                var f = Make(map, all, far[k], k == TreeKinds.Bamboo ? bambooMat : mat, blockCenter, $"TreesFar{block}_{k}");
                f.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;     // far versions never cast shadows
                _far.Add(f);
                // Only the first kind with trees becomes the gate. Every far node gets the same
                // ranges, so it stands in for all kinds.
                farNode ??= f;
            }
            // near detail per subblock and kind, gated by the block's first far node as visibility parent.
            if (farNode != null)
            for (int sz = 0; sz < SubPerBlock; sz++) for (int sx = 0; sx < SubPerBlock; sx++) for (int k = 0; k < Kinds; k++) {
                var ids = groups[block, sz * SubPerBlock + sx, k]; if (ids == null) continue;
                // Offsets from the block centre are ±64: sx = 0 gives 0.5 × 128 − 128 = −64, and
                // sx = 1 gives +64.
                var center = blockCenter + new Vector3((sx + 0.5f) * SubSize - SubSize, 0, (sz + 0.5f) * SubSize - SubSize);
                var m = Make(map, ids, meshes[k], k == TreeKinds.Bamboo ? bambooMat : mat, center, $"Trees{block}_{sz * SubPerBlock + sx}_{k}");
                // Both nodes are children of this renderer, so the path is a sibling path. Godot
                // then shows the near node only while the parent is hidden for being closer than
                // its begin range.
                m.VisibilityParent = m.GetPathTo(farNode);
                (k == TreeKinds.Bamboo ? _nearBamboo : _near).Add(m);
            }
        }
        // Near nodes get no ranges of their own and rely on their far parent.
        ApplyRanges();
    }

    /// Runtime settings → vis ranges + shadows.
    public float DetailRange { get; private set; } = 300f;
    public float FarRange { get; private set; } = 1500f;
    /// <summary>
    /// Shadow settings only reach nodes already built, so this takes effect only after Build.
    /// </summary>
    public void SetRanges(float detail, float far, bool castShadows, bool bambooShadows = false) {
        DetailRange = detail; FarRange = far;
        foreach (var m in _near) m.CastShadow = castShadows ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off;
        foreach (var m in _nearBamboo) m.CastShadow = bambooShadows ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off;
        ApplyRanges();
    }
    private void ApplyRanges() {
        foreach (var m in _far) {   // far nodes show from the detail range out to the far range
            m.VisibilityRangeBegin = DetailRange; m.VisibilityRangeBeginMargin = 16f;
            m.VisibilityRangeEnd = FarRange; m.VisibilityRangeEndMargin = 32f;
        }
    }

    private MultiMeshInstance3D Make(WorldMap map, List<int> ids, Mesh mesh, Material mat, Vector3 center, string name) {
        // Holds one Stride-sized run of floats per instance. The whole buffer goes to the
        // MultiMesh in one assignment.
        var buf = new float[ids.Count * MultiMeshUtil.Stride];
        for (int j = 0; j < ids.Count; j++) {
            var t = map.Trees[ids[j]];
            // The hash gives each tree a stable 0..1 value that shifts its tint and is also stored
            // in alpha.
            float h = Hash(ids[j]);
            var tint = t.Kind switch { TreeKinds.Pine => new Color(0.85f + h * 0.25f, 0.9f + h * 0.2f, 0.85f + h * 0.15f, h),    // green crowns
                TreeKinds.Sakura => new Color(0.95f + h * 0.08f, 0.92f + h * 0.1f, 0.95f + h * 0.08f, h),                           // sakura pink
                TreeKinds.Bamboo => new Color(0.88f + h * 0.2f, 0.92f + h * 0.12f, 0.85f + h * 0.15f, h),                           // bamboo greens
                _ => new Color(0.9f + h * 0.15f, 0.8f + h * 0.35f, 0.85f + h * 0.2f, h) };                           // maple autumn ramp
            // Positions are relative to center because the node itself sits at center. Scale is
            // uniform, equal to the tree's height.
            MultiMeshUtil.WriteYawScale(buf, j, GdConv.ToGd(t.Pos) - center, t.Yaw, Vector3.One * t.Height, tint);
        }
        var mm = MultiMeshUtil.Create(mesh, ids.Count); mm.Buffer = buf;
        var node = new MultiMeshInstance3D { Multimesh = mm, MaterialOverride = mat, Position = center, Name = name };
        AddChild(node);
        return node;
    }
    /// <summary>
    /// Multiply and xor-shift steps mix the index, then only the low 16 bits are kept. The result
    /// lies in 0..1 and repeats for the same index, and index 0 gives 0.
    /// </summary>
    private static float Hash(int i) { uint h = (uint)i * 0x85EBCA77u; h = (h ^ (h >> 15)) * 0xC2B2AE3Du; return ((h ^ (h >> 13)) & 0xFFFF) / 65535f; }
}
}
