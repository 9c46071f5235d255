using System;
using Godot;

namespace LORNEREX.Client.Character;

/// <summary>
/// Builds one low-poly mesh out of Godot SurfaceTool primitives: oriented
/// frustums with flat caps, boxes, capped cones, spheres and a flat ring.
/// Each solid is placed by the transform it is given. Colour goes in as
/// per-vertex colours rather than materials.
/// </summary>
internal sealed class MeshBuilder
{
    readonly SurfaceTool _st = new();

    public MeshBuilder() => _st.Begin(Mesh.PrimitiveType.Triangles);

    public ArrayMesh Commit() => _st.Commit();

    void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc, Color col)
    {
        // Vertices go in as a, c, b so each triangle winds the way Godot treats as front-facing
        // for the outward order callers pass; swapping back would cull every solid's outside.
        _st.SetColor(col); _st.SetNormal(na); _st.AddVertex(a);
        _st.SetColor(col); _st.SetNormal(nc); _st.AddVertex(c);
        _st.SetColor(col); _st.SetNormal(nb); _st.AddVertex(b);
    }

    // Flat quad a→b→c→d: two tris at one facet normal.
    void FlatQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color col)
    {
        var n = (b - a).Cross(c - a);
        // When a and b coincide, as when a frustum end shrinks to a point, the first cross product
        // is zero, so the normal comes from the other triangle instead.
        if (n.LengthSquared() < 1e-12f) n = (c - a).Cross(d - a);
        n = n.Normalized();
        Tri(a, b, c, n, n, n, col);
        Tri(a, c, d, n, n, n, col);
    }

    /// <summary>
    /// Frustum along the part's +Y: quad corners of side half-extent hx0/hz0
    /// at y0 and hx1/hz1 at y1, each quad flat-shaded, plus flat caps —
    /// 12 tris.
    /// </summary>
    public void Frustum(Transform3D xf, float y0, float y1, float hx0, float hz0, float hx1, float hz1, Color col)
    {
        Vector3 P(float x, float y, float z) => xf * new Vector3(x, y, z);
        var p00 = P(-hx0, y0, -hz0); var p10 = P(hx0, y0, -hz0);
        var p11 = P(hx0, y0, hz0); var p01 = P(-hx0, y0, hz0);
        var t00 = P(-hx1, y1, -hz1); var t10 = P(hx1, y1, -hz1);
        var t11 = P(hx1, y1, hz1); var t01 = P(-hx1, y1, hz1);
        FlatQuad(p00, p10, p11, p01, col); // base
        FlatQuad(t01, t11, t10, t00, col); // top
        FlatQuad(p01, p11, t11, t01, col); // side (+z)
        FlatQuad(p10, p00, t00, t10, col); // side (-z)
        FlatQuad(p11, p10, t10, t11, col); // side (+x)
        FlatQuad(p00, p01, t01, t00, col); // side (-x)
    }

    /// <summary>Box of half-extents <paramref name="half"/> about <paramref name="center"/>, 6 flat quads.</summary>
    public void Box(Transform3D xf, Vector3 center, Vector3 half, Color col)
        => Frustum(xf * new Transform3D(Basis.Identity, center), -half.Y, half.Y, half.X, half.Z, half.X, half.Z, col);

    /// <summary>
    /// Truncated cone along the part's local +Y with radii r0 at y0 and
    /// r1 at y1; 2*seg side tris plus, when capped, up to 2*seg cap tris.
    /// Side normals are tilted by the cone's slope.
    /// </summary>
    public void Cylinder(Transform3D xf, float y0, float y1, float r0, float r1, int seg, Color col, bool caps = true)
    {
        var basis = xf.Basis;
        // Side normals lean up by (r0 - r1) / height; for r0 = 1, r1 = 0.5 over height 1 the slope
        // is 0.5. The 1e-4 floor keeps a zero or inverted height from dividing by zero.
        float slope = (r0 - r1) / MathF.Max(1e-4f, y1 - y0);
        for (int s = 0; s < seg; s++)
        {
            float a0 = s * MathF.PI * 2f / seg, a1 = (s + 1) * MathF.PI * 2f / seg;
            var ra = new Vector3(MathF.Cos(a0), 0, MathF.Sin(a0));
            var rb = new Vector3(MathF.Cos(a1), 0, MathF.Sin(a1));
            var pa0 = xf * (ra * r0 + new Vector3(0, y0, 0));
            var pb0 = xf * (rb * r0 + new Vector3(0, y0, 0));
            var pa1 = xf * (ra * r1 + new Vector3(0, y1, 0));
            var pb1 = xf * (rb * r1 + new Vector3(0, y1, 0));
            // The normal goes through the basis only, not the full transform, so translation never
            // shifts it; Normalized restores unit length after scaling.
            var na = (basis * (ra + new Vector3(0, slope, 0))).Normalized();
            var nb = (basis * (rb + new Vector3(0, slope, 0))).Normalized();
            Tri(pa0, pa1, pb1, na, na, nb, col);
            Tri(pa0, pb1, pb0, na, nb, nb, col);
            if (caps)
            {
                var bot = xf * new Vector3(0, y0, 0);
                var top = xf * new Vector3(0, y1, 0);
                var nDown = (basis * Vector3.Down).Normalized();
                var nUp = (basis * Vector3.Up).Normalized();
                // A radius at or below 1e-4 collapses that end to a point, so its cap fan is
                // skipped rather than emitting zero-area triangles.
                if (r0 > 1e-4f) Tri(bot, pa0, pb0, nDown, nDown, nDown, col);
                if (r1 > 1e-4f) Tri(top, pb1, pa1, nUp, nUp, nUp, col);
            }
        }
    }

    /// <summary>UV sphere with per-axis radii.</summary>
    public void Sphere(Transform3D xf, Vector3 center, Vector3 radii, int rings, int seg, Color col)
    {
        var basis = xf.Basis;
        Vector3 Vert(int ring, int s, out Vector3 n)
        {
            float phi = ring * MathF.PI / rings, th = s * MathF.PI * 2f / seg;
            var u = new Vector3(MathF.Sin(phi) * MathF.Cos(th), MathF.Cos(phi), MathF.Sin(phi) * MathF.Sin(th));
            // Dividing the unit direction by the radii gives the true ellipsoid normal; scaling by
            // the radii would tilt normals the wrong way on a squashed sphere.
            n = (basis * new Vector3(u.X / radii.X, u.Y / radii.Y, u.Z / radii.Z)).Normalized();
            return xf * (center + u * radii);
        }
        // Ring 0 and ring `rings` are the poles, so their quads collapse to one real triangle plus
        // one of zero area.
        for (int ring = 0; ring < rings; ring++)
        for (int s = 0; s < seg; s++)
        {
            var v00 = Vert(ring, s, out var n00);
            var v10 = Vert(ring + 1, s, out var n10);
            var v11 = Vert(ring + 1, s + 1, out var n11);
            var v01 = Vert(ring, s + 1, out var n01);
            Tri(v00, v01, v11, n00, n01, n11, col);
            Tri(v00, v11, v10, n00, n11, n10, col);
        }
    }

    /// <summary>Flat annulus in the mesh's XZ plane at the origin, coloured
    /// from <paramref name="inner"/> at r0 to <paramref name="outer"/> at r1.</summary>
    public void Ring(float r0, float r1, int seg, Color inner, Color outer)
    {
        var up = Vector3.Up;
        for (int s = 0; s < seg; s++)
        {
            float a0 = s * MathF.PI * 2f / seg, a1 = (s + 1) * MathF.PI * 2f / seg;
            var p0 = new Vector3(MathF.Cos(a0), 0, MathF.Sin(a0));
            var p1 = new Vector3(MathF.Cos(a1), 0, MathF.Sin(a1));
            // This bypasses Tri and writes vertices in the given order with no transform, so the
            // ring always sits at the mesh origin in its XZ plane.
            _st.SetNormal(up); _st.SetColor(inner); _st.AddVertex(p0 * r0);
            _st.SetNormal(up); _st.SetColor(outer); _st.AddVertex(p0 * r1);
            _st.SetNormal(up); _st.SetColor(outer); _st.AddVertex(p1 * r1);
            _st.SetNormal(up); _st.SetColor(inner); _st.AddVertex(p0 * r0);
            _st.SetNormal(up); _st.SetColor(outer); _st.AddVertex(p1 * r1);
            _st.SetNormal(up); _st.SetColor(inner); _st.AddVertex(p1 * r0);
        }
    }
}
