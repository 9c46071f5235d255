using System;
using System.Collections.Generic;
using LORNEREX.Sim;
using Godot;

namespace LORNEREX.Client.World;

/// <summary>
/// Splits the height grid into an 8x8 set of blocks (128 cells each), and
/// each block into 4x4 chunks (32 cells each) built at two detail levels.
/// Blocks draw beyond DetailRange and never cast shadows; full-detail chunks
/// draw up to L0Range and half-detail chunks from L0Range on. Chunks are
/// visibility children of their block, so the two tiers never overlap.
/// Every tile shares one material and carries a skirt so tile edges never
/// show the sky.
/// </summary>
public partial class TerrainRenderer : Node3D
{
    /// <summary>
    /// Eight blocks of 128 cells give 1024 cells, which exactly tiles the 1025-point grid.
    /// </summary>
    private const int BlockCells = 128;
    private const int ChunkCells = 32;
    private const int BlocksPerSide = 8;
    private const int ChunksPerBlock = 4;

    /// <summary>Where full-detail chunks hand over to the half-detail chunks.</summary>
    public float L0Range { get; private set; } = 140f;
    /// <summary>
    /// Where the chunk tiers give way to whole blocks.
    /// </summary>
    public float DetailRange { get; private set; } = 380f;

    private readonly List<MeshInstance3D> _blocks = new();
    private readonly List<MeshInstance3D> _l0 = new(), _l1 = new();
    private readonly List<MeshInstance3D> _all = new();

    /// <summary>
    /// Applies one shared material to every terrain instance.
    /// </summary>
    public void SetMaterial(Material material)
    {
        foreach (var mi in _all) mi.MaterialOverride = material;
    }

    public void Build(WorldMap map, TerrainPalette palette, Material material = null)
    {
        material ??= new ShaderMaterial
        {
            Shader = GD.Load<Shader>("res://shaders/terrain.gdshader"),
        };

        var specs = new List<(int ix0, int iz0, int cells, int step, float skirt, int band, int block)>();
        // 8x8 blocks, each split into 4x4 chunks at two detail levels:
        // 64 + 2,048 tiles in total.
        for (int bz = 0; bz < BlocksPerSide; bz++)
            for (int bx = 0; bx < BlocksPerSide; bx++)
            {
                int block = bz * BlocksPerSide + bx;
                // Blocks sample every 4th point (33 per side) with a 24 m skirt, deep enough to
                // hide gaps against finer neighbours.
                specs.Add((bx * BlockCells, bz * BlockCells, BlockCells, 4, 24f, 0, block));
                for (int z = 0; z < ChunksPerBlock; z++)
                    for (int x = 0; x < ChunksPerBlock; x++)
                    {
                        int ix0 = bx * BlockCells + x * ChunkCells, iz0 = bz * BlockCells + z * ChunkCells;
                        // Each chunk is built twice: full detail (step 1, 33 points per side) and
                        // half detail (step 2, 17 points), each with a smaller skirt.
                        specs.Add((ix0, iz0, ChunkCells, 1, 2.5f, 1, block));
                        specs.Add((ix0, iz0, ChunkCells, 2, 5f, 2, block));
                    }
            }

        // Mesh construction (the expensive bit) runs in parallel; scene node
        // creation stays on the main thread.
        var data = new MeshData[specs.Count];
        System.Threading.Tasks.Parallel.For(0, specs.Count, i =>
        {
            var s = specs[i];
            data[i] = BuildGrid(map, palette, s.ix0, s.iz0, s.cells, s.step, s.skirt);
        });

        // Sized for the 64 blocks. Each block spec is added before its chunks, so the entry is set
        // by the time the chunks look it up.
        var blockInstances = new MeshInstance3D[BlocksPerSide * BlocksPerSide];
        for (int i = 0; i < specs.Count; i++)
        {
            var s = specs[i];
            float h = s.cells * WorldMap.Cell * 0.5f;
            // The node sits at the tile's centre and the vertices are relative to it, so
            // visibility ranges are measured from the tile's middle.
            var origin = new Vector3(s.ix0 * WorldMap.Cell - WorldMap.Half + h, 0f, s.iz0 * WorldMap.Cell - WorldMap.Half + h);
            var mi = new MeshInstance3D { Mesh = ToMesh(data[i]), MaterialOverride = material, Position = origin };
            mi.Name = s.band switch { 0 => $"Block{s.block}", 1 => $"L0_{i}", _ => $"L1_{i}" };
            AddChild(mi);
            _all.Add(mi);

            if (s.band == 0)
            {
                mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                blockInstances[s.block] = mi;
                _blocks.Add(mi);
            }
            else
            {
                // While the parent block is visible its chunks are hidden, which is why the chunk
                // tiers only need their own hand-over distance.
                mi.VisibilityParent = mi.GetPathTo(blockInstances[s.block]);
                (s.band == 1 ? _l0 : _l1).Add(mi);
            }
        }
        ApplyRanges();
    }

    /// <summary>
    /// Updates the detail distances and whether the chunk tiles cast shadows.
    /// </summary>
    public void SetRanges(float l0Range, float detailRange, bool castShadows)
    {
        L0Range = l0Range;
        DetailRange = detailRange;
        // Only chunk tiles follow the shadow setting; blocks never cast.
        var shadow = castShadows ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off;
        foreach (var mi in _l0) mi.CastShadow = shadow;
        foreach (var mi in _l1) mi.CastShadow = shadow;
        ApplyRanges();
    }

    private void ApplyRanges()
    {
        // Broad block terrain shows from DetailRange out to infinity.
        foreach (var mi in _blocks) { mi.VisibilityRangeBegin = DetailRange; mi.VisibilityRangeBeginMargin = 12f; }

        // L0 chunks own 0 (full detail) - L0Range.
        foreach (var mi in _l0) { mi.VisibilityRangeEnd = L0Range; mi.VisibilityRangeEndMargin = 8f; }
        // L1 chunks (half detail) take over from L0Range until their block
        // appears.
        foreach (var mi in _l1) { mi.VisibilityRangeBegin = L0Range; mi.VisibilityRangeBeginMargin = 8f; }
    }

    private struct MeshData
    {
        public Vector3[] Pos;
        public Vector3[] Nrm;
        public Color[] Col;
        public int[] Idx;
    }

    private static MeshData BuildGrid(WorldMap map, TerrainPalette pal, int ix0, int iz0, int cells, int step, float skirt)
    {
        // Cells snapped to whatever node spacing is being asked for.
        int n = cells / step + 1;
        float half = cells * WorldMap.Cell * 0.5f;
        float cx = ix0 * WorldMap.Cell - WorldMap.Half + half, cz = iz0 * WorldMap.Cell - WorldMap.Half + half;

        // 4*n skirt vertices appended after the grid (see the skirt built
        // below) so each tile forms a solid terrain block, not a flat
        // heightfield - no sky/void visible from low orbiting angles.
        int v = n * n, vTotal = v + 4 * n;
        var pos = new Vector3[vTotal];
        var nrm = new Vector3[vTotal];
        var col = new Color[vTotal];
        for (int iz = 0; iz < n; iz++)
            for (int ix = 0; ix < n; ix++)
            {
                int gx = ix0 + ix * step, gz = iz0 + iz * step;
                // Indexes the full 1025-wide grid, so normals and colours come from the palette,
                // not recomputed per tile. Tiles that share an edge get the same shading there.
                int gi = gz * WorldMap.Verts + gx;
                int vi = iz * n + ix;
                pos[vi] = new Vector3(gx * WorldMap.Cell - WorldMap.Half - cx, map.Heights[gi], gz * WorldMap.Cell - WorldMap.Half - cz);
                nrm[vi] = pal.Normals[gi];
                col[vi] = pal.Colors[gi];
            }

        // Capacity reserves two triangles per quad plus the skirt's four triangles for each edge
        // segment.
        var idx = new List<int>((n - 1) * (n - 1) * 6 + 4 * n * 12);
        for (int iz = 0; iz < n - 1; iz++)
            for (int ix = 0; ix < n - 1; ix++)
            {
                int i00 = iz * n + ix, i10 = i00 + 1, i01 = i00 + n, i11 = i01 + 1;
                idx.Add(i00); idx.Add(i10); idx.Add(i11);
                idx.Add(i00); idx.Add(i11); idx.Add(i01);
            }

        // Drop a vertical skirt wall directly along each of the tile's four
        // edges. Without this the tile edges hang over empty space. Back and
        // front faces are both emitted so the wall reads solid from either
        // side.
        int baseIdx = v;
        void AddSkirt(int e, Func<int, int> top)
        {
            int bot = baseIdx + e * n;
            for (int k = 0; k < n; k++)
            {
                int t = top(k);
                // The skirt copies the top normal and colour, so the wall is shaded like the
                // terrain edge above it.
                pos[bot + k] = pos[t] - new Vector3(0f, skirt, 0f);
                nrm[bot + k] = nrm[t];
                col[bot + k] = col[t];
            }
            for (int k = 0; k < n - 1; k++)
            {
                int a = top(k), b = top(k + 1), c = bot + k + 1, d = bot + k;
                idx.Add(a); idx.Add(b); idx.Add(c);  // front
                idx.Add(a); idx.Add(c); idx.Add(d);
                // Reversing the winding gives each wall triangle a second face, so the wall stays
                // solid with back-face culling on.
                idx.Add(a); idx.Add(c); idx.Add(b);  // back
                idx.Add(a); idx.Add(d); idx.Add(c);
            }
        }
        AddSkirt(0, k => k);                          // N edge, iz = 0, ix = k
        AddSkirt(1, k => (n - 1) * n + k);            // S edge, iz = n - 1, ix = k
        AddSkirt(2, k => k * n);                      // W edge, ix = 0, iz = k
        AddSkirt(3, k => k * n + n - 1);              // E edge, ix = n - 1, iz = k

        return new MeshData
        {
            Pos = pos,
            Nrm = nrm,
            Col = col,
            Idx = idx.ToArray(),
        };
    }

    private static ArrayMesh ToMesh(MeshData d)
    {
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = d.Pos;
        arrays[(int)Mesh.ArrayType.Normal] = d.Nrm;
        arrays[(int)Mesh.ArrayType.Color] = d.Col;
        // Index values fit Godot's int index buffer. The largest tile, a 33x33 grid plus skirts,
        // uses 1221 vertices.
        arrays[(int)Mesh.ArrayType.Index] = d.Idx;

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }
}
