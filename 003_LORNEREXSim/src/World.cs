/*
 * Builds a seeded square world (a heightfield plus lists of boxes, trees, points of interest and
 * loot spots) and answers physics questions against it: ground height, cylinder push-out, blocking
 * tests, raycasts and line of sight. Generate fills the lists through WorldGen.Build and then
 * builds the spatial hash, so every query depends on that order. Box and tree queries go through a
 * fixed 128×128 grid over the XZ plane, and collision and ray methods use the returned indices.
 * ZoneState separately holds a circular zone, tested in XZ against world positions.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace LORNEREX.Sim;

public sealed class WorldMap
{
    public const float Size = 2048f;
    public const float Half = Size / 2f;
    public const int GridRes = 1024;             // terrain cell resolution
    public const float Cell = Size / GridRes;    // 2m
    /// <summary>
    /// A grid of GridRes cells per side has one more vertex per side, so 1024 cells give 1025
    /// vertices.
    /// </summary>
    public const int Verts = GridRes + 1;
    public const float WaterLevel = 0f;
    /// <summary>Half of the playable square (map is 2032 m wide); the rest is ocean.</summary>
    public const float PlayableHalf = 1016f;

    public readonly int Seed;
    /// <summary>
    /// Row-major by Z: the vertex (ix, iz) is at iz * Verts + ix.
    /// </summary>
    public readonly float[] Heights = new float[Verts * Verts];
    public readonly List<Box> Boxes = [];
    public readonly List<Tree> Trees = [];
    public readonly List<Poi> Pois = [];
    public readonly List<LootSpot> LootSpots = [];

    // Spatial hash over the XZ plane for boxes and trees (built once after generation).
    private const float HashCell = 16f;
    /// <summary>
    /// 128 cells of 16 m span 2048 m, matching Size. Coordinates outside that range are clamped
    /// into the edge cells.
    /// </summary>
    private const int HashDim = 128;             // covers x,z in [-1024, 1024]
    /// <summary>
    /// CSR layout: the items of cell c are _boxCellItems[_boxCellStart[c] .. _boxCellStart[c+1]),
    /// so each start array has HashDim*HashDim+1 entries.
    /// </summary>
    private int[] _boxCellStart = [], _boxCellItems = [];
    private int[] _treeCellStart = [], _treeCellItems = [];

    // Per-thread visit stamps for dedup in QueryBoxes.
    [ThreadStatic] private static int[]? t_boxStamp;
    [ThreadStatic] private static int t_stampId;

    private WorldMap(int seed) { Seed = seed; }

    public static WorldMap Generate(int seed)
    {
        // The spatial hash snapshots Boxes and Trees, so it must be built after generation, and
        // any later change to those lists leaves it stale.
        var map = new WorldMap(seed);
        WorldGen.Build(map);
        map.BuildSpatialHash();
        return map;
    }

    public float GridHeight(int ix, int iz)
        => Heights[Math.Clamp(iz, 0, GridRes) * Verts + Math.Clamp(ix, 0, GridRes)];

    /// <summary>Bilinear terrain sample.</summary>
    public float TerrainHeight(float x, float z)
    {
        float fx = (x + Half) / Cell;
        float fz = (z + Half) / Cell;
        // The upper clamp keeps ix+1 and iz+1 within GridRes. For example, x = -1023 gives fx =
        // (−1023+1024)/2 = 0.5, so ix = 0 and tx = 0.5.
        fx = Math.Clamp(fx, 0f, GridRes - 1e-4f);
        fz = Math.Clamp(fz, 0f, GridRes - 1e-4f);
        int ix = (int)fx, iz = (int)fz;
        float tx = fx - ix, tz = fz - iz;
        float h00 = Heights[iz * Verts + ix];
        float h10 = Heights[iz * Verts + ix + 1];
        float h01 = Heights[(iz + 1) * Verts + ix];
        float h11 = Heights[(iz + 1) * Verts + ix + 1];
        // Split along the lower-right diagonal (matches the terrain mesh triangulation).
        return tx >= tz
            ? h00 + (h10 - h00) * tx + (h11 - h10) * tz
            : h00 + (h11 - h01) * tx + (h01 - h00) * tz;
    }

    public Vector3 TerrainNormal(float x, float z)
    {
        // Central differences over 1.5 m. The normal (−dx, 2e, −dz) is normalized, so flat ground
        // gives (0, 1, 0).
        float e = 0.75f;
        float dx = TerrainHeight(x + e, z) - TerrainHeight(x - e, z);
        float dz = TerrainHeight(x, z + e) - TerrainHeight(x, z - e);
        return Vector3.Normalize(new Vector3(-dx, 2f * e, -dz));
    }

    public static bool InBounds(float x, float z) => MathF.Abs(x) < PlayableHalf && MathF.Abs(z) < PlayableHalf;

    // ------------------------------------------------------------------
    // Spatial hash
    // ------------------------------------------------------------------
    internal void BuildSpatialHash()
    {
        (_boxCellStart, _boxCellItems) = BuildCsr(Boxes.Count, i =>
        {
            // The rotated box is hashed by its axis-aligned XZ extent, so cells may hold boxes
            // whose real footprint misses them. Callers recheck in box-local space.
            Box b = Boxes[i]; Vector2 h = b.AabbHalfXZ;
            return (b.Center.X - h.X, b.Center.Z - h.Y, b.Center.X + h.X, b.Center.Z + h.Y);
        });
        (_treeCellStart, _treeCellItems) = BuildCsr(Trees.Count, i =>
        {
            Tree t = Trees[i];
            return (t.Pos.X - t.Radius, t.Pos.Z - t.Radius, t.Pos.X + t.Radius, t.Pos.Z + t.Radius);
        });
    }

    private static (int[] start, int[] items) BuildCsr(int count, Func<int, (float x0, float z0, float x1, float z1)> bounds)
    {
        var counts = new int[HashDim * HashDim + 1];
        // Pass 0 counts the cells each item covers into counts[c+1] and prefix-sums them into
        // start offsets. Pass 1 writes item indices at those offsets through a copy, so the
        // offsets stay intact.
        for (int pass = 0; pass < 2; pass++)
        {
            var items = pass == 1 ? new int[counts[^1]] : null;
            var fill = pass == 1 ? (int[])counts.Clone() : null;
            for (int i = 0; i < count; i++)
            {
                var (x0, z0, x1, z1) = bounds(i);
                CellRange(x0, z0, x1, z1, out int cx0, out int cz0, out int cx1, out int cz1);
                for (int cz = cz0; cz <= cz1; cz++)
                    for (int cx = cx0; cx <= cx1; cx++)
                    {
                        int c = cz * HashDim + cx;
                        // Example: a box spanning x 0..20 covers X cells (0+1024)/16 = 64 through
                        // (20+1024)/16 = 65.25, truncated to 65, so it is counted in two cells.
                        if (pass == 0) counts[c + 1]++;
                        else items![fill![c]++] = i;
                    }
            }
            if (pass == 0)
                for (int c = 0; c < HashDim * HashDim; c++) counts[c + 1] += counts[c];
            else
                return (counts, items!);
        }
        // Pass 1 always returns, so this line is reached only if the loop structure changes.
        throw new InvalidOperationException();
    }

    private static void CellRange(float x0, float z0, float x1, float z1,
        out int cx0, out int cz0, out int cx1, out int cz1)
    {
        cx0 = Math.Clamp((int)((x0 + Half) / HashCell), 0, HashDim - 1);
        cz0 = Math.Clamp((int)((z0 + Half) / HashCell), 0, HashDim - 1);
        cx1 = Math.Clamp((int)((x1 + Half) / HashCell), 0, HashDim - 1);
        cz1 = Math.Clamp((int)((z1 + Half) / HashCell), 0, HashDim - 1);
    }

    /// <summary>Box indices whose XZ footprint overlaps the query rect. Deduplicated (a box
    /// spanning 4 cells would otherwise be yielded 4×), but NOT sorted — callers must only
    /// take order-independent reductions over the results (max/min/any/fixed-slot). The visit
    /// stamp uses pre-increment, so a fresh array's 0 entries never match.</summary>
    public int QueryBoxes(float x0, float z0, float x1, float z1, Span<int> results)
    {
        // The stamp array is per thread, so concurrent queries on different threads do not share
        // visit marks. It grows when Boxes outgrows it.
        var stamp = t_boxStamp ??= new int[Math.Max(1, Boxes.Count)];
        if (stamp.Length < Boxes.Count) t_boxStamp = stamp = new int[Boxes.Count];
        // Each query gets a new generation. Entries stamped by earlier queries differ from it, so
        // no clearing is needed between calls.
        int gen = ++t_stampId;
        if (gen == int.MaxValue) // re-baseline: clear once (≈2B queries per thread)
        {
            Array.Clear(stamp);
            t_stampId = gen = 1;
        }
        CellRange(x0, z0, x1, z1, out int cx0, out int cz0, out int cx1, out int cz1);
        int n = 0;
        for (int cz = cz0; cz <= cz1; cz++)
            for (int cx = cx0; cx <= cx1; cx++)
            {
                int c = cz * HashDim + cx;
                for (int k = _boxCellStart[c]; k < _boxCellStart[c + 1]; k++)
                {
                    int idx = _boxCellItems[k];
                    if (stamp[idx] == gen) continue;
                    stamp[idx] = gen;
                    // Indices beyond the span's capacity are dropped, but they are still stamped.
                    // The return value never exceeds results.Length.
                    if (n < results.Length) results[n++] = idx;
                }
            }
        return n;
    }

    public int QueryTrees(float x0, float z0, float x1, float z1, Span<int> results)
    {
        CellRange(x0, z0, x1, z1, out int cx0, out int cz0, out int cx1, out int cz1);
        int n = 0;
        for (int cz = cz0; cz <= cz1; cz++)
            for (int cx = cx0; cx <= cx1; cx++)
            {
                int c = cz * HashDim + cx;
                // No stamp is used here, so a tree covering several cells appears once per cell.
                // Output stops when the span is full.
                for (int k = _treeCellStart[c]; k < _treeCellStart[c + 1] && n < results.Length; k++)
                    results[n++] = _treeCellItems[k];
            }
        return n;
    }

    // ------------------------------------------------------------------
    // Collision
    // ------------------------------------------------------------------

    /// <summary>Highest solid surface under a point (terrain and boxes), never above
    /// <paramref name="pos"/>.y + <paramref name="stepUp"/>.</summary>
    public float GroundHeight(Vector3 pos, float stepUp)
    {
        float best = TerrainHeight(pos.X, pos.Z);
        // At most 64 candidate boxes are considered per point.
        Span<int> buf = stackalloc int[64];
        int n = QueryBoxes(pos.X, pos.Z, pos.X, pos.Z, buf);
        for (int i = 0; i < n; i++)
        {
            Box b = Boxes[buf[i]];
            float top = b.MaxY;
            // A box top counts only if it is above the current best and within stepUp of the feet,
            // so higher ledges are not snapped onto.
            if (top <= best || top > pos.Y + stepUp) continue;
            Vector3 lp = b.ToLocal(pos);
            // The footprint test runs in box-local space, so rotated boxes are handled exactly.
            if (MathF.Abs(lp.X) <= b.Half.X && MathF.Abs(lp.Z) <= b.Half.Z) best = top;
        }
        return best;
    }

    /// <summary>Resolve a vertical cylinder (feet at pos.y) against boxes and trunks due to
    /// horizontal motion. Multi-iteration; handles corners. Returns whether movement was blocked.</summary>
    public bool ResolveCylinder(ref Vector3 pos, float radius, float height, float stepUp)
    {
        bool blocked = false;
        Span<int> buf = stackalloc int[64];
        // Up to three passes, because pushing out of one obstacle can push into another, as in
        // corners. The loop ends early after a pass with no push.
        for (int iter = 0; iter < 3; iter++)
        {
            bool moved = false;
            int n = QueryBoxes(pos.X - radius, pos.Z - radius, pos.X + radius, pos.Z + radius, buf);
            for (int i = 0; i < n; i++)
            {
                Box b = Boxes[buf[i]];
                // Boxes entirely above the head, or whose top is within stepUp of the feet (and so
                // can be stepped onto), are ignored.
                if (pos.Y + height <= b.MinY || pos.Y + stepUp >= b.MaxY) continue;
                Vector3 lp = b.ToLocal(pos);
                float cx = Math.Clamp(lp.X, -b.Half.X, b.Half.X);
                float cz = Math.Clamp(lp.Z, -b.Half.Z, b.Half.Z);
                // (cx, cz) is the closest footprint point to the center. The push moves the center
                // to exactly radius from it, along that direction.
                float dx = lp.X - cx, dz = lp.Z - cz;
                float d2 = dx * dx + dz * dz;
                if (d2 >= radius * radius) continue;
                Vector3 push;
                if (d2 > 1e-8f)
                {
                    float d = MathF.Sqrt(d2);
                    push = new Vector3(dx, 0f, dz) / d * (radius - d);
                }
                else
                {
                    // Center inside the footprint: eject through nearest face.
                    float ox = b.Half.X - MathF.Abs(lp.X) + radius;
                    // Inside the footprint, ox is the distance to the nearer X face plus radius.
                    // Example: Half.X = 2, lp.X = 1.5, radius 0.5 gives ox = 1, moving lp.X to
                    // 2.5, which is radius beyond the face.
                    float oz = b.Half.Z - MathF.Abs(lp.Z) + radius;
                    push = ox < oz
                        ? new Vector3(MathF.Sign(lp.X == 0 ? 1 : lp.X) * ox, 0f, 0f)
                        : new Vector3(0f, 0f, MathF.Sign(lp.Z == 0 ? 1 : lp.Z) * oz);
                }
                // The push is computed in box-local axes and rotated back to world before it is
                // applied.
                pos += b.ToWorldDir(push);
                moved = true; blocked = true;
            }
            n = QueryTrees(pos.X - radius, pos.Z - radius, pos.X + radius, pos.Z + radius, buf);
            for (int i = 0; i < n; i++)
            {
                Tree t = Trees[buf[i]];
                // Only trees whose height range overlaps the cylinder's height range push it.
                if (pos.Y > t.Pos.Y + t.Height || pos.Y + height < t.Pos.Y) continue;
                float dx = pos.X - t.Pos.X, dz = pos.Z - t.Pos.Z;
                float dmin = radius + t.Radius;
                float d2 = dx * dx + dz * dz;
                if (d2 >= dmin * dmin) continue;
                float d = MathF.Sqrt(d2);
                // If the centers coincide, the push goes along +X so the division is defined.
                if (d < 1e-4f) { dx = 1f; dz = 0f; d = 1f; }
                pos.X += dx / d * (dmin - d);
                pos.Z += dz / d * (dmin - d);
                moved = true; blocked = true;
            }
            if (!moved) break;
        }
        return blocked;
    }

    public bool IsBlockedByBoxesOnly(Vector3 pos, float radius)
    {
        Span<int> buf = stackalloc int[64];
        int n = QueryBoxes(pos.X - radius, pos.Z - radius, pos.X + radius, pos.Z + radius, buf);
        for (int i = 0; i < n; i++)
        {
            Box b = Boxes[buf[i]];
            Vector3 lp = b.ToLocal(pos);
            // Distance in box-local XZ from the point to the footprint rectangle, zero inside.
            // Height is not tested at all.
            float dx = MathF.Max(MathF.Abs(lp.X) - b.Half.X, 0f);
            float dz = MathF.Max(MathF.Abs(lp.Z) - b.Half.Z, 0f);
            if (dx * dx + dz * dz < radius * radius) return true;
        }
        return false;
    }

    public bool IsBlocked(Vector3 pos, float radius, float height)
    {
        var p = pos;
        // Works on a copy, so the caller's position is unchanged. Any push means the spot is
        // occupied, with only 0.05 m allowed as a step.
        return ResolveCylinder(ref p, radius, height, 0.05f);
    }

    // ------------------------------------------------------------------
    // Rays
    // ------------------------------------------------------------------

    /// <param name="terrain">When false, the heightfield is skipped.</param>
    public bool Raycast(Vector3 origin, Vector3 dir, float maxDist, out float hitDist,
        bool terrain = true, bool trees = true)
    {
        // Distances are in units of dir, so they are metres only when dir is unit length.
        hitDist = maxDist;
        bool hit = false;
        Span<int> buf = stackalloc int[256];
        // March the XZ segment in steps of 12 m, cast against the hash cells it spans.
        const float step = 12f;
        // Each 12 m chunk queries only the hash cells under its XZ bounding rectangle. The loop
        // stops once a hit is closer than the next chunk start.
        for (float st = 0; st < maxDist && st < hitDist; st += step)
        {
            float seg = MathF.Min(st + step, maxDist);
            Vector3 a = origin + dir * st, b = origin + dir * seg;
            float x0 = MathF.Min(a.X, b.X), x1 = MathF.Max(a.X, b.X);
            float z0 = MathF.Min(a.Z, b.Z), z1 = MathF.Max(a.Z, b.Z);
            int n = QueryBoxes(x0, z0, x1, z1, buf);
            for (int i = 0; i < n; i++)
                if (RayBox(origin, dir, Boxes[buf[i]], out float t) && t < hitDist) { hitDist = t; hit = true; }
            if (trees)
            {
                // Trees are queried with a 1 m margin, because they are hashed by trunk extent and
                // the ray may pass just outside the chunk rectangle.
                n = QueryTrees(x0 - 1f, z0 - 1f, x1 + 1f, z1 + 1f, buf);
                for (int i = 0; i < n; i++)
                    if (RayTree(origin, dir, Trees[buf[i]], out float t) && t < hitDist) { hitDist = t; hit = true; }
            }
        }
        // Terrain is marched only up to the nearest object hit, which bounds its cost.
        if (terrain && RayTerrain(origin, dir, hitDist, out float tt)) { hitDist = tt; hit = true; }
        return hit;
    }

    public bool SegmentBlocked(Vector3 a, Vector3 b, bool terrain = true, bool trees = true)
    {
        var d = b - a; float len = d.Length();
        // Coincident points are treated as unblocked.
        if (len < 1e-4f) return false;
        return Raycast(a, d / len, len, out _, terrain, trees);
    }

    /// <summary>Line of sight between two points against terrain and boxes; trees are ignored.</summary>
    public bool HasLineOfSight(Vector3 a, Vector3 b) => !SegmentBlocked(a, b, trees: false);

    private static bool RayBox(Vector3 o, Vector3 dir, in Box b, out float dist)
    {
        Vector3 lo = b.ToLocal(o);
        // The direction is rotated about Y by the box's Cos and Sin only, with no translation.
        Vector3 ld = new(dir.X * b.Cos - dir.Z * b.Sin, dir.Y, dir.X * b.Sin + dir.Z * b.Cos);
        // Slab method. Starting tmin at 0 rejects hits behind the origin and gives 0 when the
        // origin is inside the box.
        float tmin = 0f, tmax = float.MaxValue;
        for (int axis = 0; axis < 3; axis++)
        {
            float p = axis == 0 ? lo.X : axis == 1 ? lo.Y : lo.Z;
            float dcomp = axis == 0 ? ld.X : axis == 1 ? ld.Y : ld.Z;
            float h = axis == 0 ? b.Half.X : axis == 1 ? b.Half.Y : b.Half.Z;
            if (MathF.Abs(dcomp) < 1e-8f)
            {
                // A ray parallel to a slab misses unless its origin lies between that slab's
                // faces.
                if (p < -h || p > h) { dist = 0f; return false; }
            }
            else
            {
                float inv = 1f / dcomp;
                float t1 = (-h - p) * inv, t2 = (h - p) * inv;
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = MathF.Max(tmin, t1); tmax = MathF.Min(tmax, t2);
                if (tmin > tmax) { dist = 0f; return false; }
            }
        }
        dist = tmin;
        return true;
    }

    private static bool RayTree(Vector3 o, Vector3 dir, in Tree t, out float dist)
    {
        dist = 0f;
        float ox = o.X - t.Pos.X, oz = o.Z - t.Pos.Z;
        // The trunk is an infinite vertical circle in XZ. A purely vertical ray (a ≈ 0) is never
        // reported as hitting it.
        float a = dir.X * dir.X + dir.Z * dir.Z;
        if (a < 1e-8f) return false;
        float bq = 2f * (ox * dir.X + oz * dir.Z);
        float c = ox * ox + oz * oz - t.Radius * t.Radius;
        float disc = bq * bq - 4f * a * c;
        if (disc < 0f) return false;
        float s = (-bq - MathF.Sqrt(disc)) / (2f * a);
        // The nearer root being negative means the hit is behind the origin. If the origin is
        // inside the trunk (c < 0), the hit is at distance 0.
        if (s < 0f) { if (c < 0f) s = 0f; else return false; }
        // height check against canopy start
        float y = o.Y + dir.Y * s;
        // Only the lower 60% of the tree's height counts as blocking trunk.
        if (y < t.Pos.Y || y > t.Pos.Y + t.Height * 0.6f) return false;
        dist = s;
        return true;
    }

    private bool RayTerrain(Vector3 o, Vector3 dir, float maxDist, out float dist)
    {
        dist = 0f;
        const float step = 1f;
        float prev = 0f;
        bool above = o.Y >= TerrainHeight(o.X, o.Z);
        // An origin below the surface reports a hit at distance 0.
        if (!above) return true; // starting inside terrain
        // Samples every 1 m, clamping the last sample to maxDist. Terrain features narrower than a
        // step can be crossed without a hit.
        for (float t = step; t <= maxDist + step; t += step)
        {
            float tt = MathF.Min(t, maxDist);
            Vector3 p = o + dir * tt;
            if (p.Y < TerrainHeight(p.X, p.Z))
            {
                // refine by bisection between prev and tt
                float lo = prev, hi = tt;
                // Eight halvings of the 1 m bracket give about 4 mm precision. The returned hi is
                // the first point known to be below ground.
                for (int i = 0; i < 8; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    Vector3 pm = o + dir * mid;
                    if (pm.Y < TerrainHeight(pm.X, pm.Z)) hi = mid; else lo = mid;
                }
                dist = hi;
                return true;
            }
            prev = tt;
            if (tt >= maxDist) break;
        }
        return false;
    }
}

// ----------------------------------------------------------------------
// Zone
// ----------------------------------------------------------------------
public struct ZoneState
{
    public bool Active;
    public int Phase;
    public bool Shrinking;
    public float Timer;
    public Vector2 Center;
    public float Radius;
    public Vector2 FromCenter;
    public float FromRadius;
    public Vector2 TargetCenter;
    public float TargetRadius;
    public float Dps;
    public bool FixedCenter;

    public readonly bool IsOutside(Vector3 p)
    {
        if (!Active) return false;
        // Center is in XZ, so Center.Y holds the world Z coordinate.
        float dx = p.X - Center.X, dz = p.Z - Center.Y;
        // Squared distances avoid a square root. A point exactly on the edge counts as inside.
        return dx * dx + dz * dz > Radius * Radius;
    }
    public readonly float DistanceToEdge(Vector3 p)
    {
        float dx = p.X - Center.X, dz = p.Z - Center.Y;
        // Positive inside, negative outside. Unlike IsOutside, this ignores Active.
        return Radius - MathF.Sqrt(dx * dx + dz * dz);
    }
}
