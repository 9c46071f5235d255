using System;
using LORNEREX.Sim;
using Godot;

namespace LORNEREX.Client.World;

/// <summary>
/// Per-vertex normal, colour and surface classification for the whole
/// island, computed once, plus the dirt and forest weights behind the
/// splatmap control texture.
/// </summary>
public sealed partial class TerrainPalette
{
    public readonly Vector3[] Normals;
    public readonly Color[] Colors;
    public readonly Surface[] Surfaces;

    public TerrainPalette(WorldMap map)
    {
        // The grid has 1025 points per side at 2 m spacing, covering -1024..1024 m on both axes.
        // Index i = iz * 1025 + ix matches map.Heights.
        int n = WorldMap.Verts;
        Normals = new Vector3[n * n];
        Colors = new Color[n * n];
        Surfaces = new Surface[n * n];

        // Dirt weight per vertex is kept for the splatmap builder.
        DirtWeight = new float[n * n];

        var pois = map.Pois.ToArray();
        float[] h = map.Heights;
        int seed = map.Seed;

        // Each iz row writes only its own slots in the arrays, so rows can run in parallel without
        // locks.
        System.Threading.Tasks.Parallel.For(0, n, iz =>
        {
            for (int ix = 0; ix < n; ix++)
            {
                int i = iz * n + ix;
                float cL = map.GridHeight(ix - 1, iz);
                float cR = map.GridHeight(ix + 1, iz);
                float cD = map.GridHeight(ix, iz - 1);
                float cU = map.GridHeight(ix, iz + 1);
                // Central differences across two cells (4 m). The Y term of 4 matches that span,
                // so a 4 m rise across it gives a 45 degree normal.
                var nrm = new Vector3(cL - cR, 4f, cD - cU).Normalized();
                float x = ix * WorldMap.Cell - WorldMap.Half;
                float z = iz * WorldMap.Cell - WorldMap.Half;

                Normals[i] = nrm;
                (Colors[i], Surfaces[i]) = Classify(h[i], nrm.Y, x, z, pois, seed);
                // Holds only the POI clearings for now. BuildControlImage later overwrites it with
                // clearings plus trails.
                DirtWeight[i] = PoiDirt(x, z, pois, seed);
            }
        });
    }

    private static readonly Color Seabed = new(0.40f, 0.40f, 0.33f);
    private static readonly Color Sand = new(0.90f, 0.86f, 0.73f);
    private static readonly Color GrassA = new(0.44f, 0.58f, 0.32f);
    private static readonly Color GrassB = new(0.54f, 0.65f, 0.38f);
    private static readonly Color Dry = new(0.68f, 0.66f, 0.44f);
    private static readonly Color Dirt = new(0.62f, 0.56f, 0.44f);
    private static readonly Color Rock = new(0.36f, 0.35f, 0.34f);
    private static readonly Color RockDark = new(0.26f, 0.26f, 0.27f);
    private static readonly Color Snow = new(0.94f, 0.95f, 0.97f);
    private static readonly Color Alpine = new(0.42f, 0.50f, 0.36f);

    /// <summary>
    /// Colour and surface of the ground at one grid point. Height bands decide first (seabed,
    /// beach), then slope (rock), then the high ground (snow, alpine), then the
    /// POI clearings (dirt); what is left is grass, lush or dry by a broad noise field.
    /// </summary>
    private static (Color, Surface) Classify(float h, float normalY, float x, float z, Poi[] pois, int seed)
    {
        // One broad noise field (about -1..1) moves every band edge by a few metres, so beaches
        // and snow lines wander instead of following the contours.
        float wander = LORNEREX.Sim.Noise.Fbm(x / 140f, z / 140f, seed + 911, 3, 2f);
        // Under the water the ground darkens from wet sand to seabed over the first 3 m of depth.
        if (h < WorldMap.WaterLevel) return (Sand.Lerp(Seabed, Math.Clamp(-h / 3f, 0f, 1f)), Surface.Seabed);
        // The beach tops out between 1.0 and 2.2 m, the band the footstep sounds treat as sand.
        if (h < 1.6f + wander * 0.6f) return (Sand, Surface.Sand);
        // Normal Y 0.8 (about 37°) is where WorldGen stops planting trees; steeper ground is bare
        // rock, darker the steeper it gets.
        if (normalY < 0.8f) return (Rock.Lerp(RockDark, Math.Clamp((0.8f - normalY) / 0.25f, 0f, 1f)), Surface.Rock);
        // Peaks top out near 85 m: snow caps the highest few metres, alpine meadow the band below.
        if (h > 70f + wander * 6f) return (Snow, Surface.Snow);
        if (h > 50f + wander * 6f) return (Alpine, Surface.Alpine);
        float dirt = PoiDirt(x, z, pois, seed);
        if (dirt > 0.55f) return (Dirt, Surface.Dirt);
        Color grass = GrassA.Lerp(GrassB, LORNEREX.Sim.Noise.Perlin(x / 45f, z / 45f, seed + 913) * 0.5f + 0.5f);
        // Where the broad field runs high the meadow dries out, fading in over 0.35..0.65.
        bool dry = wander > 0.35f;
        if (dry) grass = grass.Lerp(Dry, Math.Clamp((wander - 0.35f) / 0.3f, 0f, 1f));
        // The rim of a clearing tints the grass toward dirt before it turns to bare dirt.
        return (grass.Lerp(Dirt, dirt), dry ? Surface.DryGrass : Surface.Grass);
    }

    public readonly float[] DirtWeight;     // same layout as Normals/Colors: n*n

    private static float PoiDirt(float x, float z, Poi[] pois, int seed)
    {
        // Noise modulates a soft falloff around each POI so clearings read as
        // irregular patches rather than hard circles.
        float best = 0;
        // One noise sample per point scales every POI's falloff by 0.55..1.15, so a clearing's
        // edge shifts with position rather than staying a fixed circle.
        float modulation = LORNEREX.Sim.Noise.Perlin(x / 23f, z / 23f, seed + 907) * 0.5f + 0.5f;
        foreach (var p in pois)
        {
            float dx = x - p.Center.X, dz = z - p.Center.Z;
            float d = MathF.Sqrt(dx * dx + dz * dz);
            // Beyond 1.1 times the radius the smoothstep is already zero, so skipping saves the
            // work. Full weight holds inside 0.45 times the radius.
            if (d > p.Radius * 1.1f) continue;
            float influence = (1f - Mathf.SmoothStep(p.Radius * 0.45f, p.Radius * 1.1f, d))
                * (0.55f + modulation * 0.6f);
            // Overlapping POIs take the strongest weight instead of adding up, so a point never
            // goes past 1.
            best = MathF.Max(best, Math.Clamp(influence, 0f, 1f));
        }
        return best;
    }

    // --- Splatmap control texture -------------------------------------
    // (R=dirt, G=forest, B=shoreline, A=unused) at the same grid
    // resolution as the height grid.
    public float[] ForestWeight;

    public Image BuildControlImage(WorldMap map)
    {
        int n = WorldMap.Verts;
        // Works on a copy so trails can be stamped on top of the clearings, then copies the result
        // back. Calling this twice stamps trails over trails that are already there.
        var dirt = (float[])DirtWeight.Clone();
        var forest = new float[n * n];

        // Forest density: each tree stamps a soft disc.
        foreach (var tr in map.Trees)
            StampDisc(forest, tr.Pos.X, tr.Pos.Z, tr.Kind == TreeKinds.Bamboo ? 2.5f : 5f, tr.Kind == TreeKinds.Bamboo ? 0.12f : 0.30f);

        // Trail network: a minimum spanning tree over the POIs (grown by
        // nearest horizontal distance), each edge laid as a gently
        // wandering dirt path.
        var pois = map.Pois;
        // With 0 or 1 POIs there are no edges. The loop adds one edge per step, so it ends with
        // Count - 1 edges.
        if (pois.Count > 1)
        {
            var joined = new bool[pois.Count];
            joined[0] = true;
            for (int e = 1; e < pois.Count; e++)
            {
                int src = -1, dst = -1;
                float bestDist = float.MaxValue;
                for (int r = 0; r < pois.Count; r++)
                {
                    if (!joined[r]) continue;
                    for (int s = 0; s < pois.Count; s++)
                    {
                        if (joined[s]) continue;
                        float dd = SimMath.HorizontalDistance(pois[r].Center, pois[s].Center);
                        if (dd < bestDist) { bestDist = dd; src = r; dst = s; }
                    }
                }
                // Prim's step: the closest pair between the joined and unjoined sets becomes an
                // edge.
                joined[dst] = true;
                var a = pois[src].Center;
                var b = pois[dst].Center;
                var dir = new System.Numerics.Vector2(b.X - a.X, b.Z - a.Z);
                float dist = dir.Length();
                // POIs with identical X and Z give dist 0, so dir becomes NaN. The t loop then
                // does not run, so nothing is stamped.
                dir /= dist;
                var perp = new System.Numerics.Vector2(-dir.Y, dir.X);
                for (float t = 0; t < dist; t += 1f)
                {
                    float drift = LORNEREX.Sim.Noise.Fbm(t / 90f, src * 7.3f + dst, map.Seed + 5, 2, 2f) * 30f
                        * MathF.Sin(MathF.PI * t / dist);
                    float x = a.X + dir.X * t + perp.X * drift, z = a.Z + dir.Y * t + perp.Y * drift;
                    if (map.TerrainHeight(x, z) < 1.5f) continue;   // no dirt on beach/water
                    StampDisc(dirt, x, z, 2.2f, 0.6f);
                }
            }
        }
        System.Array.Copy(dirt, DirtWeight, dirt.Length);
        ForestWeight = forest;

        var bytes = new byte[n * n * 4];
        int seed = map.Seed;
        System.Threading.Tasks.Parallel.For(0, n, iz =>
        {
            for (int ix = 0; ix < n; ix++)
            {
                int i = iz * n + ix;
                float x = ix * WorldMap.Cell - WorldMap.Half;
                float z = iz * WorldMap.Cell - WorldMap.Half;
                // Maps noise fBm (about -1..1) to 0..1, subtracts 0.5 and scales by 3, so only the
                // top third of the range reaches full shoreline weight.
                float shore = Math.Clamp((LORNEREX.Sim.Noise.Fbm(x / 90f, z / 90f, seed + 901, 3, 2f) * 0.5f + 0.5f - 0.5f) * 3f, 0f, 1f);
                bytes[i * 4 + 0] = (byte)(Math.Clamp(dirt[i], 0f, 1f) * 255f);
                bytes[i * 4 + 1] = (byte)(Math.Clamp(forest[i], 0f, 1f) * 255f);
                bytes[i * 4 + 2] = (byte)(shore * 255f);
                bytes[i * 4 + 3] = 255;
            }
        });
        return Image.CreateFromData(n, n, false, Image.Format.Rgba8, bytes);

        void StampDisc(float[] grid, float x, float z, float radius, float amount)
        {
            // Converts world metres to grid indices. The 2 m spacing also halves the radius, so a
            // 5 m disc spans 2.5 cells.
            float cx = (x + WorldMap.Half) / WorldMap.Cell, cz = (z + WorldMap.Half) / WorldMap.Cell;
            float r = radius / WorldMap.Cell;
            int minX = Math.Max(0, (int)(cx - r)), maxX = Math.Min(n - 1, (int)(cx + r) + 1);
            int minZ = Math.Max(0, (int)(cz - r)), maxZ = Math.Min(n - 1, (int)(cz + r) + 1);
            for (int iz = minZ; iz <= maxZ; iz++)
                for (int ix = minX; ix <= maxX; ix++)
                {
                    float d = MathF.Sqrt((ix - cx) * (ix - cx) + (iz - cz) * (iz - cz)) / r;
                    if (d >= 1f) continue;
                    // Falloff is 1 - d² from the centre to the rim, and the cell is capped at 1
                    // however many discs overlap.
                    grid[iz * n + ix] = MathF.Min(1f, grid[iz * n + ix] + amount * (1f - d * d));
                }
        }
    }
}
