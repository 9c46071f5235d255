/*
 * Builds flat-shaded low-poly meshes from simple shapes and converts vectors between
 * System.Numerics and Godot. Every FlatMeshBuilder shape method ends in Tri, which appends three
 * vertices that share one face normal and one colour to three parallel lists. Commit then packs
 * those lists into a single triangle surface. Each triangle is turned to face away from a
 * caller-given interior point, so callers need not keep a consistent vertex order.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Godot;
using LORNEREX.Sim;

namespace LORNEREX.Client.World;

public static class GdConv
{
    public static Godot.Vector3 ToGd(this System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    public static System.Numerics.Vector3 ToSys(this Godot.Vector3 v) => new(v.X, v.Y, v.Z);
}

/// <summary>Triangle soup with flat normals and baked vertex colors (flat shading, no textures).</summary>
public sealed class FlatMeshBuilder
{
    /// <summary>
    /// Parallel lists: entry k of each describes the same vertex. Tri always appends three to each,
    /// which keeps TriangleCount exact.
    /// </summary>
    private readonly List<Godot.Vector3> _pos = new(2048);
    private readonly List<Godot.Vector3> _nrm = new(2048);
    private readonly List<Godot.Color> _col = new(2048);
    public int TriangleCount => _pos.Count / 3;

    public void Tri(Godot.Vector3 a, Godot.Vector3 b, Godot.Vector3 c, Godot.Color color, Godot.Vector3 interior)
    {
        // If the cross-product normal points toward the interior point (negative dot with centroid
        // minus interior), swapping b and c reverses both the winding and the normal.
        var n = (c - a).Cross(b - a);
        var centroid = (a + b + c) / 3f;
        if (n.Dot(centroid - interior) < 0) { (b, c) = (c, b); n = -n; }   // outward winding & normal
        // A zero-area triangle has no usable normal, so Up replaces it instead of normalizing a
        // zero vector.
        n = n.LengthSquared() > 1e-12f ? n.Normalized() : Godot.Vector3.Up;
        _pos.Add(a); _pos.Add(b); _pos.Add(c);
        _nrm.Add(n); _nrm.Add(n); _nrm.Add(n);
        _col.Add(color); _col.Add(color); _col.Add(color);
    }

    public void Quad(Godot.Vector3 a, Godot.Vector3 b, Godot.Vector3 c, Godot.Vector3 d, Godot.Color color, Godot.Vector3 interior)
    {
        // Splits along the a–c diagonal, so a, b, c and d must go around the quad in order. Each
        // half is oriented on its own.
        Tri(a, b, c, color, interior);
        Tri(a, c, d, color, interior);
    }

    /// <summary>Frustum along +Y from baseCenter (radius r0 at base, r1 at top). Flat-shaded quads.</summary>
    public void Frustum(Godot.Vector3 baseCenter, float r0, float h, float r1, int sides, Godot.Color color, float phase = 0f, bool caps = true)
    {
        // A point on the axis at 35% of the height lies inside both a frustum and a cone, so it
        // works as the interior point for every side and cap.
        var interior = baseCenter + new Godot.Vector3(0, h * 0.35f, 0);
        for (int i = 0; i < sides; i++)
        {
            float a0 = phase + i * Mathf.Tau / sides, a1 = phase + (i + 1) * Mathf.Tau / sides;
            var b0 = baseCenter + new Godot.Vector3(Mathf.Cos(a0) * r0, 0, Mathf.Sin(a0) * r0);
            var b1 = baseCenter + new Godot.Vector3(Mathf.Cos(a1) * r0, 0, Mathf.Sin(a1) * r0);
            var t0 = baseCenter + new Godot.Vector3(Mathf.Cos(a0) * r1, h, Mathf.Sin(a0) * r1);
            var t1 = baseCenter + new Godot.Vector3(Mathf.Cos(a1) * r1, h, Mathf.Sin(a1) * r1);
            // With r1 near zero the top vertices meet at the apex, so one triangle replaces the
            // degenerate quad and the top cap is skipped.
            if (r1 <= 1e-5f) Tri(b0, b1, t0, color, interior);
            else Quad(b0, b1, t1, t0, color, interior);
            if (caps)
            {
                Tri(baseCenter, b0, b1, color.Darkened(0.2f), interior);
                if (r1 > 1e-5f) Tri(baseCenter + new Godot.Vector3(0, h, 0), t0, t1, color, interior);
            }
        }
    }

    /// <summary>Tube between arbitrary a/b points (branches, stems).</summary>
    public void Tube(Godot.Vector3 a, Godot.Vector3 b, float r0, float r1, int sides, Godot.Color color, bool caps = false)
    {
        var axis = (b - a).Normalized();
        // Crossing with Up fails when the axis is nearly vertical (|Y| ≥ 0.95), so Right is used
        // there instead. ortho, other and axis then form the frame that the ring is swept in.
        var ortho = Mathf.Abs(axis.Y) < 0.95f ? axis.Cross(Godot.Vector3.Up).Normalized() : axis.Cross(Godot.Vector3.Right).Normalized();
        var other = ortho.Cross(axis);
        var interior = (a + b) * 0.5f;
        for (int i = 0; i < sides; i++)
        {
            float a0 = i * Mathf.Tau / sides, a1 = (i + 1) * Mathf.Tau / sides;
            var d0 = ortho * Mathf.Cos(a0) + other * Mathf.Sin(a0);
            var d1 = ortho * Mathf.Cos(a1) + other * Mathf.Sin(a1);
            Quad(a + d0 * r0, a + d1 * r0, b + d1 * r1, b + d0 * r1, color, interior);
            if (caps) { Tri(a, a + d0 * r0, a + d1 * r0, color, interior); Tri(b, b + d0 * r1, b + d1 * r1, color, interior); }
        }
    }

    public void Box(Godot.Vector3 min, Godot.Vector3 max, Godot.Color color, Godot.Color? top = null)
    {
        // Maps a sign pattern to a box corner, e.g. (-1, 1, 1) gives (min.X, max.Y, max.Z). The
        // box centre serves as the interior point for all six faces.
        Godot.Vector3 P(float x, float y, float z) => new(x < 0 ? min.X : max.X, y < 0 ? min.Y : max.Y, z < 0 ? min.Z : max.Z);
        var c = (min + max) * 0.5f;
        Quad(P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), top ?? color, c);
        Quad(P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1), color, c);
        Quad(P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), color, c);
        Quad(P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), color, c);
        Quad(P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), color, c);
        Quad(P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), color, c);
    }

    /// <summary>Icosphere blob (the lowpoly-tree canopy look). Deterministic from seed.</summary>
    public void Blob(Godot.Vector3 center, Godot.Vector3 radii, int subdiv, Godot.Color color, int seed, float jitter = 0f, Godot.Color? altColor = null)
    {
        // The jitter factor lies in [1 − jitter, 1 + jitter] and is hashed from the unit-sphere
        // position. Vertices shared by neighbouring faces therefore move alike, and the jittered
        // surface stays closed.
        Godot.Vector3 Map(Godot.Vector3 p)
        {
            float j = 1f + (Hash(p, seed) - 0.5f) * 2f * jitter;
            return center + new Godot.Vector3(p.X * radii.X, p.Y * radii.Y, p.Z * radii.Z) * j;
        }
        var faces = new List<(Godot.Vector3, Godot.Vector3, Godot.Vector3)>();
        // Starts from an octahedron of the six axis directions. Each pass splits every face into
        // four and pushes the midpoints onto the unit sphere, so subdiv 2 gives 8 × 16 = 128
        // triangles.
        var v = new[] { Godot.Vector3.Right, Godot.Vector3.Left, Godot.Vector3.Up, Godot.Vector3.Down, Godot.Vector3.Back, Godot.Vector3.Forward };
        int[,] idx = { { 2, 0, 4 }, { 2, 4, 1 }, { 2, 1, 5 }, { 2, 5, 0 }, { 3, 4, 0 }, { 3, 1, 4 }, { 3, 5, 1 }, { 3, 0, 5 } };
        for (int i = 0; i < 8; i++) faces.Add((v[idx[i, 0]], v[idx[i, 1]], v[idx[i, 2]]));
        for (int s = 0; s < subdiv; s++)
        {
            var next = new List<(Godot.Vector3, Godot.Vector3, Godot.Vector3)>();
            foreach (var (a, b, c) in faces)
            {
                var ab = ((a + b) * .5f).Normalized(); var bc = ((b + c) * .5f).Normalized(); var ca = ((c + a) * .5f).Normalized();
                next.Add((a, ab, ca)); next.Add((ab, b, bc)); next.Add((ca, bc, c)); next.Add((ab, bc, ca));
            }
            faces = next;
        }
        foreach (var (a, b, c) in faces)
        {
            // A face takes altColor when the hash of its summed unit vertices exceeds 0.55.
            var col = altColor.HasValue && Hash(a + b + c, seed + 7) > 0.55f ? altColor.Value : color;
            Tri(Map(a), Map(b), Map(c), col, center);
        }
    }

    private static float Hash(Godot.Vector3 p, int seed)
    {
        unchecked
        {
            // Coordinates are scaled by 7919 and truncated before being mixed with large
            // multipliers. unchecked lets the products wrap instead of throwing. The low 16 bits
            // divided by 65535 give a value in [0, 1].
            int h = (int)(p.X * 7919) * 73856093 ^ (int)(p.Y * 7919) * 19349663 ^ (int)(p.Z * 7919) * 83492791 ^ seed * 2654435;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
        }
    }

    /// <summary>
    /// The lists are not cleared, so a second Commit repeats all the geometry. Passing into adds
    /// this geometry as another surface of an existing mesh, and UVs and the other array slots are
    /// left unset.
    /// </summary>
    public ArrayMesh Commit(ArrayMesh into = null)
    {
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = _pos.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = _nrm.ToArray();
        arrays[(int)Mesh.ArrayType.Color] = _col.ToArray();
        var mesh = into ?? new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }
}
