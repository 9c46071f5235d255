using System;
using System.Collections.Generic;
using LORNEREX.Sim;
using Godot;
using V3 = System.Numerics.Vector3;

namespace LORNEREX.Client.Tools;

/// <summary>
/// A scripted camera path through one world: a list of segments, sampled by time
/// with <see cref="Evaluate"/>.
/// </summary>
public sealed class Flythrough
{
    private readonly WorldMap _map;
    public float TotalDuration { get; }

    public readonly List<Segment> Segments = new();

    public Flythrough(WorldMap map)
    {
        _map = map;

        // eerie, panning map shot
        Segments.Add(new Segment("aerial",
            From: new Vector3(-650f, 300f, 650f),
            To: new Vector3(450f, 230f, -450f),
            Speed: 100f, Ground: false, Pitch: -0.42f, ShotsAt: new[] { 0.5f }
            ));

        // inside the castle
        var castle = FindPoi(PoiKind.Castle);
        if (castle is not null)
            Segments.Add(WalkThrough("castle", castle, 60.0f, new[] { 0.12f, 0.5f, 0.85f }));

        // Through the torii gate, towards the temple's centre.
        var temple = FindPoi(PoiKind.Temple);
        if (temple is not null && FindTorii(temple) is { } tgate)
        {
            // Starts 14 m beyond the gate on its far side and ends 8 m past the centre, so the
            // walk passes through the gate.
            var reach = SimMath.HorizontalDistance(tgate, temple.Center) + 14f;
            var toGate = V3.Normalize(new V3(tgate.X - temple.Center.X, 0, tgate.Z - temple.Center.Z));
            Segments.Add(Walk("temple", temple.Center + toGate * reach, temple.Center - toGate * 8f, 0.04f, new[] { 0.15f, 0.55f, 0.95f }));
        }

        // And past the village, through its gate, across the square.
        var village = FindPoi(PoiKind.Village);
        if (village is not null && FindTorii(village) is { } vgate)
        {
            var toGate = V3.Normalize(new V3(vgate.X - village.Center.X, 0, vgate.Z - village.Center.Z));
            // The walk runs the other way here: from 32 m opposite the gate, across the square, to
            // 6.5 m before the centre on the gate side.
            Segments.Add(Walk("village", village.Center - toGate * 32f, village.Center + toGate * 6.5f, -0.02f, new[] { 0.30f, 0.97f }));
        }
        else if (village is not null)
            // No gate in this map — walk straight through instead.
            Segments.Add(WalkThrough("village", village, 55.0f, new[] { 0.2f, 0.5f }));


        var bambooAt = FindDensest(cultivar: TreeKinds.Bamboo);
        Segments.Add(new Segment("bamboo",
            bambooAt - new Vector3(25, 0, 8), bambooAt + new Vector3(25, 0, 8),
            Speed: 5f, Ground: true, Pitch: 0.12f, ShotsAt: new[] { 0.5f }));

        var sakura = FindDensest(cultivar: TreeKinds.Sakura);
        Segments.Add(new Segment("sakura",
            sakura - new Vector3(22, 0, 14), sakura + new Vector3(8, 0, 4),
            Speed: 4f, Ground: true, Pitch: 0.02f, ShotsAt: new[] { 0.6f }));

        if (FindCliff() is { } cliff) Segments.Add(cliff);

        if (FindBeach() is { } beach) Segments.Add(beach);

        // Durations are summed once here. Segments is a public mutable list, but later changes to
        // it do not update TotalDuration.
        float total = 0f;
        foreach (var s in Segments) total += s.Duration;
        TotalDuration = total;
    }

    private Poi? FindPoi(PoiKind kind)
    {
        foreach (var p in _map.Pois) if (p.Kind == kind) return p;
        return null;
    }

    /// <summary>
    /// Walk straight through a feature, along the direction with the fewest blocked
    /// samples on the way in and on the way out.
    /// </summary>
    private Segment WalkThrough(string name, Poi poi, float reach, float[] shots)
    {
        var c = poi.Center;
        // Find a direction the camera can actually stand in — not through stone.
        float best = float.MaxValue, bestAngle = 0f;
        for (int i = 0; i < 48; i++)
        {
            float a = i * (MathF.PI * 2) / 48f;
            var probe = new V3(MathF.Cos(a), 0, MathF.Sin(a));
            // Blocking on the way in counts double, since the approach fills most of the shot. The
            // way out is 0.8 of reach, matching the segment built below.
            float blocked = Blocked(c + probe * reach, c) * 2 + Blocked(c, c - probe * reach * 0.8f);
            // Strict less-than keeps the first angle among ties, so with nothing blocked the walk
            // starts at angle 0, on the +X side.
            if (blocked < best) { best = blocked; bestAngle = a; }
        }

        var d = new V3(MathF.Cos(bestAngle), 0, MathF.Sin(bestAngle));
        var from = c + d * reach;
        var to = c - d * reach * 0.8f;
        return new Segment(name, new Vector3(from.X, 0, from.Z), new Vector3(to.X, 0, to.Z),
            Speed: 6.5f, Ground: true, Pitch: -0.06f, ShotsAt: shots);
    }

    private float Blocked(V3 a, V3 b)
    {
        float n = 0;
        for (int i = 0; i < 8; i++)
        {
            var p = V3.Lerp(a, b, i / 8f);
            var q = V3.Lerp(a, b, (i + 1) / 8f);
            // Each sample sits 1.2 above the terrain, about body height, so low ground clutter
            // does not count as blocking.
            p.Y = _map.TerrainHeight(p.X, p.Z) + 1.2f;
            q.Y = _map.TerrainHeight(q.X, q.Z) + 1.2f;
            if (_map.SegmentBlocked(p, q, terrain: true, trees: false)) n++;
        }
        return n;
    }

    /// <summary>
    /// Find the steepest place the map has and walk towards it. Could give null (aka no steep place),
    /// in which case nothing adds to the ride.
    /// </summary>
    private Segment? FindCliff()
    {
        var rng = new SimRng(91);
        var best = default(V3);
        float bestNormal = 1f;
        // The fixed seed makes the same map always give the same cliff. Only points at least 12
        // high compete.
        for (int i = 0; i < 4000; i++)
        {
            var p = rng.InsideCircle(850f);
            float h = _map.TerrainHeight(p.X, p.Y);
            if (h < 12f) continue; // a "cliff" at the waterline is just a bank :/~
            float n = _map.TerrainNormal(p.X, p.Y).Y;
            if (n < bestNormal)
            {
                bestNormal = n;
                best = new V3(p.X, h, p.Y);
            }
        }
        // A normal's Y near 1 means flat ground. If even the steepest sample has Y above 0.85,
        // there is no cliff worth the flight.
        if (bestNormal > 0.85f) return null; // the map has no cliffs worth the flight.

        var normal = _map.TerrainNormal(best.X, best.Z);
        // The horizontal part of the normal points down the slope, away from the face, so from and
        // to both stand in front of it.
        var outward = V3.Normalize(new V3(normal.X, 0, normal.Z));

        // From 45 m out in to 12 m from the face.
        var from = best + outward * 45f;
        var to = best + outward * 12f;
        return Walk("cliffs", from, to, 0.25f, new[] { 0.5f, 0.95f });
    }

    private Segment? FindBeach()
    {
        var rng = new SimRng(17);
        for (int i = 0; i < 6000; i++)
        {
            var p = rng.InsideCircle(1000f);
            float h = _map.TerrainHeight(p.X, p.Y);
            // Keeps only points just above the waterline, between 0.5 and 1.6 high.
            if (h < 0.5f || h > 1.6f) continue;

            var n = _map.TerrainNormal(p.X, p.Y);
            // The tiny X nudge keeps Normalize from dividing by zero on perfectly flat ground,
            // where the normal has no horizontal part.
            var seaward = V3.Normalize(new V3(n.X, 0, n.Z) + new V3(0.0001f, 0, 0));
            var at = new V3(p.X, h, p.Y);

            // 15 m seaward of here, the bed must already be under water.
            float ahead = _map.TerrainHeight(at.X + seaward.X * 15f, at.Z + seaward.Z * 15f);
            if (ahead > -0.5f) continue;

            // Perpendicular to seaward, so the walk runs along the shore, 50 m in total.
            var along = new V3(-seaward.Z, 0, seaward.X);
            var start = at - seaward * 4f; // a little on the dry side of the waterline
            return Walk("beach", start - along * 25f, start + along * 25f, -0.02f, new[] { 0.5f });
        }
        return null;
    }

    private static Segment Walk(string name, V3 from, V3 to, float pitch, float[] shots) => new(name,
        new Vector3(from.X, 0, from.Z), new Vector3(to.X, 0, to.Z),
        Speed: 5.5f, Ground: true, Pitch: pitch, ShotsAt: shots);

    // The average centre of the torii boxes near a Poi, or null when it has none.
    private V3? FindTorii(Poi poi)
    {
        var sum = V3.Zero;
        int count = 0;
        foreach (var b in _map.Boxes)
        {
            if (b.Kind is BoxKind.ToriiPost or BoxKind.ToriiBeam && SimMath.HorizontalDistance(b.Center, poi.Center) < poi.Radius + 10f)
            { sum += b.Center; count++; }
        }
        return count > 0 ? sum / count : null;
    }

    // Centre the flight in a dense stand of one cultivar.
    private Vector3 FindDensest(byte cultivar)
    {
        var rng = new SimRng(42 + cultivar);
        var best = V3.Zero;
        var bestScore = -1;
        // QueryTrees is given room for 1024 ids, and the count it returns is used to read them.
        Span<int> ids = stackalloc int[1024];
        // Checks the tree count before drawing any tree. With no trees, or no sampled tree of this
        // cultivar, the result is the origin.
        for (int i = 0; i < 600 && _map.Trees.Count > 0; i++)
        {
            var seed = _map.Trees[rng.Range(0, _map.Trees.Count)];
            if (seed.Kind != cultivar) continue;
            int c = _map.QueryTrees(seed.Pos.X - 20, seed.Pos.Z - 20, seed.Pos.X + 20, seed.Pos.Z + 20, ids);
            int score = 0;
            for (int k = 0; k < c; k++) if (_map.Trees[ids[k]].Kind == cultivar) score++;
            if (score > bestScore) { bestScore = score; best = seed.Pos; }
        }
        if (bestScore < 0) return Vector3.Zero;
        // The 1.5 offset moves the centre off the seed tree's trunk.
        return new Vector3(best.X + 1.5f, 0, best.Z + 1.5f);
    }

    /// <summary><paramref name="Pitch"/> is radians; positive looks up.</summary>
    public sealed record Segment(string Name, Vector3 From, Vector3 To,
        float Speed, bool Ground, float Pitch, float[] ShotsAt)
    {
        public float Length => From.DistanceTo(To);

        /// <summary>
        /// Zero when From equals To. Speed must be nonzero, or Duration becomes infinite or NaN.
        /// </summary>
        public float Duration => Length / Speed;
    }

    public readonly struct Pose
    {
        public readonly Vector3 Position;
        public readonly float Yaw;
        public readonly float Pitch;
        public readonly int Segment;
        public readonly float Fraction;

        public Pose(Vector3 p, float yaw, float pitch, int seg, float frac)
        {
            Position = p;
            Yaw = yaw;
            Pitch = pitch;
            Segment = seg;
            Fraction = frac;
        }
    }

    /// <summary>Eye above the terrain.</summary>
    private const float EyeHeight = 1.7f;

    public Pose Evaluate(float t)
    {
        // Wraps time so the tour loops; the 0.001 floor keeps the modulo defined when no segment
        // has length, which makes TotalDuration zero.
        t %= MathF.Max(TotalDuration, 0.001f);

        for (int i = 0; i < Segments.Count; i++)
        {
            var s = Segments[i];
            // Uses strict greater-than, so a time exactly at a segment's end still belongs to that
            // segment. The last segment never skips, so leftover time clamps onto it.
            if (t > s.Duration && i < Segments.Count - 1) { t -= s.Duration; continue; }

            // The clamp covers a zero-length segment, where t / Duration is NaN or infinite, and
            // time beyond the last segment's end.
            float f = Mathf.Clamp(t / s.Duration, 0f, 1f);
            var p = s.From.Lerp(s.To, f);
            // Face along 'To - From', with -Z as forward.
            var dir = s.To - s.From;
            float yaw = Mathf.Atan2(-dir.X, -dir.Z);
            float pitch = s.Pitch;

            if (s.Ground)
            {
                // Probes from 0.6 above the terrain so the ground query can find a surface the
                // camera stands on, not only the bare heightmap.
                float ground = _map.GroundHeight(new V3(p.X, _map.TerrainHeight(p.X, p.Z) + 0.6f, p.Z), 0.6f);
                // The -0.5 floor keeps a walking camera from sinking far below a water bed.
                // Example: ground -3 gives an eye at -0.5 + 1.7 = 1.2.
                p.Y = MathF.Max(ground, -0.5f) + EyeHeight;

                // Gentle side-to-side sway
                yaw += MathF.Sin(t * 0.6f) * 0.35f;
            }

            return new Pose(p, yaw, pitch, i, f);
        }

        return new Pose(Vector3.Zero, 0, 0, 0, 0);
    }
}
