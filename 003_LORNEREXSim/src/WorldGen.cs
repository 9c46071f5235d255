using System.Numerics;

namespace LORNEREX.Sim;

/// <summary>Deterministic world synthesis: heightfield noise → place PoIs → flatten PoI plateaus → PoI structures → rocks → spatial hash → trees → wild loot spots.</summary>
internal static class WorldGen
{
    /// <summary>
    /// Grid of 1025 samples at 2 m spacing spans exactly -1024..+1024, so sample i sits at i*2-1024
    /// and both rims land on a vertex.
    /// </summary>
    private const int Res = 1025;
    private const float CellSize = 2f;
    private const float HalfSize = 1024f;

    public static void Build(WorldMap m)
    {
        int seed = m.Seed;
        BuildHeights(m, seed);
        // The PoI/scatter stream is seeded apart from the heightfield seed, so one seed always
        // yields the same layout; every later draw depends on the exact number of earlier rng
        // calls.
        var rng = new SimRng(seed * 7 + 3);
        PlacePois(m, ref rng);
        // flatten every plateau BEFORE builders sample heights, so structures rest on flat ground.
        foreach (var p in m.Pois)
            FlattenAround(m, p.Center, p.Radius);
        // All builders share one rng passed by ref, so adding or removing a draw in any builder
        // shifts every later PoI, rock and loot spot.
        foreach (var p in m.Pois)
            BuildPoi(m, p, ref rng);
        ScatterRocks(m, ref rng);
        // The spatial hash is built after rocks and PoI boxes are in, because tree placement
        // queries boxes through IsBlockedByBoxesOnly.
        m.BuildSpatialHash();
        // Trees use hashed grid coordinates instead of rng, so their layout does not shift when
        // the rng-driven steps before them change.
        ScatterTrees(m, seed);
        ScatterWildLoot(m, ref rng);
    }

    // --- heightfield ---
    private static float RawHeight(float x, float z, int seed)
    {
        // domain warp for natural ridge networks
        float wx = x + Noise.Fbm(x / 320f, z / 320f, seed + 11, 3, 2f, 0.5f) * 140f;
        // Both warp offsets sample the same coordinates with different seeds, giving independent X
        // and Z displacement of up to about ±140 m.
        float wz = z + Noise.Fbm(x / 320f, z / 320f, seed + 23, 3, 2f, 0.5f) * 140f;
        // Radius is measured on warped coordinates, so the coastline wobbles instead of forming a
        // perfect circle.
        float r = MathF.Sqrt(wx * wx + wz * wz) / HalfSize; // 0 centre → 1 rim
        // margin is 1 inside r=0.6 and 0 beyond r=0.93; at r=0.93 of 1024 (about 952 m) the ground
        // has fully dropped to the -22 sea floor.
        float margin = 1f - SimMath.SmoothStep(0.6f, 0.93f, r);
        float hills = Noise.Fbm(x / 380f, z / 380f, seed + 31, 5, 2f, 0.5f) * 0.5f + 0.5f;
        float mtn = Noise.Fbm(x / 900f, z / 900f, seed + 47, 2, 2f, 0.5f) * 0.5f + 0.5f;
        // Remaps the mountain mask so only the upper part of its noise range raises peaks; below
        // 0.10 there are no ridges at all.
        mtn = SimMath.SmoothStep(0.10f, 0.55f, mtn);
        float ridge = Noise.Ridged(x / 520f, z / 520f, seed + 59, 4);
        // Base height runs 3..27 m from hills, plus up to 70 m of squared ridge where the mountain
        // mask is 1; squaring sharpens crests.
        float h = 3f + hills * 24f + ridge * ridge * 70f * mtn;
        // occasional river valleys
        float river = MathF.Abs(Noise.Perlin(x / 700f, z / 700f, seed + 71));
        // Near the Perlin zero line the height is scaled to 40%, reaching full height once |noise|
        // passes 0.12, which carves long valleys.
        h *= SimMath.SmoothStep(0f, 0.12f, river) * 0.6f + 0.4f;
        return SimMath.Lerp(-22f, h, margin); // ocean ring outside margin band
    }

    private static void BuildHeights(WorldMap m, int seed)
    {
        var heights = m.Heights;
        // Each row writes only its own slice of heights and RawHeight is pure, so rows can run in
        // parallel without changing the result.
        System.Threading.Tasks.Parallel.For(0, Res, iz =>
        {
            float z = iz * CellSize - HalfSize;
            for (int ix = 0; ix < Res; ix++)
            {
                float x = ix * CellSize - HalfSize;
                heights[iz * Res + ix] = RawHeight(x, z, seed);
            }
        });
    }

    private static void FlattenAround(WorldMap m, Vector3 center, float radius)
    {
        // Full flattening inside 0.95*radius, blending back to natural terrain by 1.45*radius;
        // e.g. radius 46 blends from 43.7 to 66.7 m.
        float outer = radius * 1.45f;
        // One extra cell of padding on each side; the loop bounds then clamp to the grid, so PoIs
        // near the edge never index outside it.
        int ix0 = (int)((center.X - outer + HalfSize) / CellSize) - 1;
        int ix1 = (int)((center.X + outer + HalfSize) / CellSize) + 1;
        int iz0 = (int)((center.Z - outer + HalfSize) / CellSize) - 1;
        int iz1 = (int)((center.Z + outer + HalfSize) / CellSize) + 1;
        for (int iz = Math.Max(0, iz0); iz <= Math.Min(Res - 1, iz1); iz++)
        for (int ix = Math.Max(0, ix0); ix <= Math.Min(Res - 1, ix1); ix++)
        {
            float x = ix * CellSize - HalfSize;
            float z = iz * CellSize - HalfSize;
            float d = MathF.Sqrt((x - center.X) * (x - center.X) + (z - center.Z) * (z - center.Z));
            float t = 1f - SimMath.SmoothStep(radius * 0.95f, outer, d);
            ref float cell = ref m.Heights[iz * Res + ix];
            // Ground is pulled toward the PoI centre height, so later PoIs that overlap earlier
            // ones overwrite their blend; the 150 m spacing in PlacePois keeps them apart.
            cell = SimMath.Lerp(cell, center.Y, t);
        }
    }

    // --- PoIs ---
    private static readonly string[] Prefix = { "Kuro", "Shira", "Taka", "Aka", "Ao", "Matsu", "Kita", "Minami", "Tsuru", "Hagi",
        "Iwa", "Kiri", "Fuji", "Ishi", "Kawa", "Mori", "Sakura", "Tsuki" };
    private static readonly string[] Suffix = { "saki", "yama", "oka", "hara", "zawa", "shima", "mura", "gawa", "no", "mine", "ta", "kubo" };

    private static void PlacePois(WorldMap m, ref SimRng rng)
    {
        // Order matters: large PoIs are placed first while space is free, and the list fixes how
        // many of each kind the map tries to hold.
        var kinds = new List<PoiKind>
        {
            PoiKind.Castle,
            PoiKind.Temple,
            PoiKind.Village, PoiKind.Village, PoiKind.Village,
            PoiKind.Ruins, PoiKind.Ruins,
            PoiKind.Watchtower, PoiKind.Watchtower,
            PoiKind.Camp, PoiKind.Camp,
            PoiKind.Farm, PoiKind.Farm,
            PoiKind.Ruins, PoiKind.Village,
        };
        var used = new HashSet<string>();
        foreach (var kind in kinds)
        {
            float radius = kind switch
            {
                PoiKind.Castle => 46, PoiKind.Village => 42, PoiKind.Temple => 34, PoiKind.Farm => 30,
                PoiKind.Camp => 22, PoiKind.Ruins => 26, PoiKind.Watchtower => 16, _ => 25,
            };
            // After 400 failed tries the kind is silently skipped, so a map can have fewer PoIs
            // than listed.
            for (int attempt = 0; attempt < 400; attempt++)
            {
                // pois stay within the simulation-centred region
                var p = rng.InsideCircle(720f);
                float groundY = m.TerrainHeight(p.X, p.Y);
                // groundY is sampled before flattening, and this value becomes the plateau height
                // FlattenAround targets.
                if (groundY is < 3f or > 45f) continue; // neither at the shoreline nor high up a mountain
                // plateau needs gentle slope
                float lo = groundY, hi = groundY;
                // Eight samples on the rim give a cheap slope test; a plateau needs less than 14 m
                // spread and every sample above 1.5 m.
                for (int s = 0; s < 8; s++)
                {
                    float a = s * MathF.Tau / 8f;
                    float hh = m.TerrainHeight(p.X + MathF.Cos(a) * radius, p.Y + MathF.Sin(a) * radius);
                    lo = MathF.Min(lo, hh);
                    hi = MathF.Max(hi, hh);
                }
                if (hi - lo > 14f || lo < 1.5f) continue; // too steep or too close to the sea
                var center = new Vector3(p.X, groundY, p.Y);
                bool clash = false;
                foreach (var q in m.Pois)
                    if (SimMath.HorizontalDistance(q.Center, center) < q.Radius + radius + 150f) { clash = true; break; }
                if (clash) continue;
                string name;
                // 18x12 = 216 distinct names against at most 15 PoIs, so this loop always finds an
                // unused name.
                do { name = Prefix[rng.Range(0, Prefix.Length)] + Suffix[rng.Range(0, Suffix.Length)]; }
                while (!used.Add(name));
                name = kind switch { PoiKind.Castle => name + " Castle", PoiKind.Temple => name + "-dera", PoiKind.Watchtower => name + " Yagura", PoiKind.Ruins => name + " Ruins", PoiKind.Camp => name + " Jinya", PoiKind.Farm => name + " Paddies", _ => name };
                m.Pois.Add(new Poi(name, kind, center, radius));
                break;
            }
        }
    }

    private static void BuildPoi(WorldMap m, Poi poi, ref SimRng rng)
    {
        // Each site gets a random yaw; all builder coordinates below are local to this rotated
        // frame.
        var b = new Builder(m, poi.Center, rng.Range(0f, MathF.Tau));
        switch (poi.Kind)
        {
            case PoiKind.Castle: Castle(b, ref rng); break;
            case PoiKind.Village: Village(b, ref rng); break;
            case PoiKind.Temple: Temple(b, ref rng); break;
            case PoiKind.Ruins: Ruins(b, ref rng); break;
            case PoiKind.Watchtower: Watchtower(b, ref rng); break;
            case PoiKind.Camp: Camp(b, ref rng); break;
            case PoiKind.Farm: Farm(b, ref rng); break;
        }
    }

    /// <summary>Compound with gate, keep, corner towers, interior spine and loot.</summary>
    private static void Castle(Builder b, ref SimRng rng)
    {
        const float S = 22f; // half-size of curtain area; gate gap of 4.5 in the +Z wall
        // curtain walls (base 7m up, keep archers stand on top)
        b.Add(0f, -S, S, 1.2f, -1f, 7f, BoxKind.StoneBase);           // -Z
        b.Add(-S, 0f, 1.2f, S, -1f, 7f, BoxKind.StoneBase);           // W
        b.Add(S, 0f, 1.2f, S, -1f, 7f, BoxKind.StoneBase);            // E
        // Each gate-side segment has half-length n = (22-2.25)/2 = 9.875 m, centred so the two
        // leave a 4.5 m gap at x=0.
        float n = (S - 4.5f / 2) / 2;                                 // +Z, two segments around gate
        b.Add(-S + n, S, n, 1.2f, -1f, 7f, BoxKind.StoneBase);
        b.Add(S - n, S, n, 1.2f, -1f, 7f, BoxKind.StoneBase);
        // corner towers with roofs
        foreach (var (sx, sz) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
        {
            b.Add(sx * S, sz * S, 3.2f, 3.2f, -1f, 11f, BoxKind.Tower);
            b.Add(sx * S, sz * S, 4.4f, 4.4f, 11f, 11.35f, BoxKind.Roof);
        }
        // stairs up to the walls on two opposite sides
        b.Stairs(-S + 2.4f, S - 10f, 2f, 7f, 0f);
        b.Stairs(S - 2.4f, -S + 10f, 2f, 7f, MathF.PI);
        // keep: two-storey hall behind the spine
        b.House(0f, -4f, 14f, 12f, 6f, 0f, tier: 2);
        // The z of 1+0.5 places the foot of the run just inside the keep's door at z=2; the run
        // rises 6 m toward -Z to the upper floor.
        b.Stairs(8f, 1f + 0.5f, 1.6f, 6f, 0f); // just inside the door
        // y 6.3 puts the cache on the keep roof slab (h 6 + 0.3) with a small lift so it sits
        // above the surface.
        b.Loot(0f, 6.3f + 0.05f, 0.5f, 2);    // upper floor: armour-tier guaranteed-ish
        // donjon: three-storey, two-footprint silhouette (slightly separate from the mass)
        b.Add(0f, -4f, 4.6f, 3.6f, 6.3f, 9.6f, BoxKind.Tower);
        b.Add(0f, -4f, 5.8f, 4.8f, 9.6f, 9.95f, BoxKind.Roof);  // lower eave -> short upper block
        b.Add(0f, -4f, 3.2f, 2.6f, 9.95f, 12.6f, BoxKind.Tower);
        b.Add(0f, -4f, 4.3f, 3.6f, 12.6f, 12.95f, BoxKind.Roof);
        // courtyard clutter: crates and lanterns
        for (int i = 0; i < 10; i++)
        {
            float x = rng.Range(-17f, 17), z = rng.Range(6f, 17f);
            float sz = rng.Range(0.45f, 0.7f);
            b.Add(x, z, sz, sz, -1f, sz * 2f, BoxKind.Crate, localYaw: rng.Range(0f, 1.5f));
        }
        b.Lantern(-3.5f, 14f);
        b.Lantern(3.5f, 14f);
        for (int i = 0; i < 6; i++)
            b.Loot(rng.Range(-16f, 16f), 0.05f, rng.Range(4f, 18f), 2); // courtyard rack: armour+
        // 7 m is the curtain wall top, matching the wall boxes' y1.
        b.Loot(0f, 7f + 0.05f, -22f, 2); // top of the -Z wall
        b.Loot(-22f, 7f + 0.05f, 0f, 2); // top of the west wall
    }

    private static void Village(Builder b, ref SimRng rng)
    {
        int n = rng.Range(6, 10);
        for (int i = 0; i < n; i++)
        {
            float ang = i * MathF.Tau / n + rng.Range(-0.2f, 0.2f);
            float dist = rng.Range(17f, 30f);
            float x = MathF.Cos(ang) * dist, z = MathF.Sin(ang) * dist;
            // Each house faces its own position direction so the +Z door points away from the
            // village centre.
            float yaw = SimMath.YawOf(new Vector3(x, 0, z));
            b.House(x, z, rng.Range(5.5f, 8f), rng.Range(6.5f, 9.5f), rng.Range(3.2f, 4.2f), yaw, tier: 1);
        }
        // well (thin pillar post) + loot shack
        b.Add(0, 0, 0.9f, 0.9f, -1, 1f, BoxKind.Pillar);
        b.Loot(2.5f, 0.05f, 0, 1);
        // shrine hall at the edge + torii
        float shrineAng = rng.Range(0f, MathF.Tau);
        // The shrine gets its own builder at 9 m from centre, yawed so its local +Z, and thus its
        // door and torii, point outward.
        var shrine = new Builder(b.Map, b.World(MathF.Cos(shrineAng) * 9f, 0, MathF.Sin(shrineAng) * 9f), b.Yaw + SimMath.YawOf(new Vector3(MathF.Cos(shrineAng), 0, MathF.Sin(shrineAng))));
        shrine.House(0, 0, 3.2f, 3.2f, 2.6f, 0f, tier: 1);
        shrine.Torii(0, 5f, 2.6f, 3.4f);
        shrine.Lantern(-1.8f, 3f); shrine.Lantern(1.8f, 3f);
        // fence plots (thin low posts)
        for (int i = 0; i < 5; i++)
        {
            float ang = rng.Range(0f, MathF.Tau);
            float dist = rng.Range(34f, 40f);
            b.Add(MathF.Cos(ang) * dist, MathF.Sin(ang) * dist, rng.Range(3f, 7f), 0.08f, -0.5f, 0.85f, BoxKind.Fence, localYaw: ang + MathF.PI / 2);
        }
    }

    /// <summary>Multi-tiered pagoda complex with enclosure wall and approach path.</summary>
    private static void Temple(Builder b, ref SimRng rng)
    {
        b.House(2f, -6f, 12f, 14f, 6f, 0f, tier: 2); // main hall set back
        // five-storey pagoda beside the main hall
        b.Pagoda(-12f, -8f, tiers: 5, baseHalf: 3f);
        // enclosure wall: wooden posts (2.2 tall, walk-over with a climb)
        b.Add(-20f, 0, 0.4f, 20f, -1, 2.2f, BoxKind.Wall);
        b.Add(20f, 0, 0.4f, 20f, -1, 2.2f, BoxKind.Wall);
        b.Add(-12f, 20f, 8f, 0.4f, -1, 2.2f, BoxKind.Wall);
        b.Add(12f, 20f, 8f, 0.4f, -1, 2.2f, BoxKind.Wall);
        b.Add(0f, -20f, 20f, 0.4f, -1, 2.2f, BoxKind.Wall);
        // torii approach + lantern line
        b.Torii(0, 25f, 3.6f, 4.6f);
        for (int i = 0; i < 3; i++)
        {
            b.Lantern(-2.6f, 4f + i * 4.5f);
            b.Lantern(2.6f, 4f + i * 4.5f);
        }
        // corner offerings shed
        b.House(13f, 12f, 5f, 5f, 3.5f, MathF.PI / 2, tier: 1);
        // loot caches around the grounds
        b.Loot(0, 0.05f, 10f, 1);
        b.Loot(-14f, 0.05f, 14f, 1);
        b.Loot(-12f, 0.05f, -3f, 1);
    }

    /// <summary>Fallen column stumps and toppled walls, torii gate.</summary>
    private static void Ruins(Builder b, ref SimRng rng)
    {
        int n = rng.Range(8, 16);
        for (int i = 0; i < n; i++)
        {
            var p = rng.InsideCircle(22f);
            if (rng.Chance(0.35f))
                b.Add(p.X, p.Y, 0.6f, 0.6f, -1f, rng.Range(2f, 6f), BoxKind.Pillar); // column stump
            else
                b.Add(p.X, p.Y, rng.Range(1.5f, 5f), 0.4f, -1f, rng.Range(0.8f, 4f), BoxKind.Wall, localYaw: rng.Range(0f, MathF.Tau));
        }
        if (rng.Chance(0.6f)) b.Torii(0, 24f, 3.2f, 4.2f); // weed-choked approach gate
        for (int i = 0; i < 4; i++)
        {
            var p = rng.InsideCircle(18f);
            b.Loot(p.X, 0.05f, p.Y, 1);
        }
    }

    /// <summary>Square lookout with an approach stair, a run of steps up its side and a loot cache on the roof.</summary>
    private static void Watchtower(Builder b, ref SimRng rng)
    {
        b.Add(0f, 0f, 2.5f, 2.5f, -1f, 12f, BoxKind.Tower);                                    // shaft
        b.Stairs(3.5f, 6f, 1.6f, 6f, 0f);                                                      // approach stair lower flight (path)
        // upper flight: steps rising from the landing towards the roof
        float total = 6f;
        b.Add(3.5f, -2.8f, 1f, 1f, -1f, total, BoxKind.Stair); // landing
        // Second builder turned 90° from the landing so the upper flight runs along the tower
        // side.
        var h = new Builder(b.Map, b.World(3f, 0f, -3.5f), b.Yaw + MathF.PI / 2);
        for (int i = 0; i < 15; i++)
            h.Add(0f, -i * 0.36f, 0.8f, 0.18f, total - 0.5f, Math.Min(12f, total + (i + 1) * 0.4f), BoxKind.Stair);
        b.Add(0f, 0f, 3f, 3f, 12f, 12.3f, BoxKind.Roof);
        b.Loot(0f, 12.3f + 0.05f, 0.0f, 2); // the nest: armour-tier cache up top
        b.Loot(5.5f, 0.05f, 4f, 1);       // on the ground beside the approach stair, clear of its steps
        b.Add(-4f, 3f, 0.5f, 0.5f, -1f, 1f, BoxKind.Crate);
    }

    /// <summary>A camp screened on three sides with a gated fourth side, a ring of gers, a row of posts, supply crates and loot.</summary>
    private static void Camp(Builder b, ref SimRng rng)
    {
        // gers on a ring around the centre
        for (int i = 0, n = rng.Range(4, 7); i < n; i++)
        {
            float a = i * MathF.Tau / n;
            b.Add(MathF.Cos(a) * 10f, MathF.Sin(a) * 10f, 1.6f, 2f, -1f, 2.2f, BoxKind.Tent, localYaw: a);
        }
        b.Add(0, 0, 0.8f, 0.8f, -1f, 0.3f, BoxKind.Pillar);
        // enclosure: canvas screens on three sides
        foreach (var (ex, ez, vert) in new[] { (0f, -17f, true), (-17f, 0f, false), (17f, 0f, false) })
            b.Add(ex, ez, vert ? 17f : 0.05f, vert ? 0.05f : 17f, -0.2f, 2.3f, BoxKind.Tent, 0f);
        b.Add(-10.5f, 17f, 6.5f, 0.05f, -0.2f, 2.3f, BoxKind.Tent, 0f);  // two screens flank the south gate
        b.Add(10.5f, 17f, 6.5f, 0.05f, -0.2f, 2.3f, BoxKind.Tent, 0f);
        for (int i = 0; i < 8; i++)
            b.Add(-17f + i * (17f * 2 / 7), -17.4f, 0.08f, 0.08f, -1f, 4.5f, BoxKind.Pillar); // row of posts along the -Z screen
        // supplies
        for (int i = 0; i < 6; i++)
        {
            var p = rng.InsideCircle(14f);
            b.Add(p.X, p.Y, 0.5f, 0.5f, -1f, 1f, BoxKind.Crate, localYaw: rng.Range(0, 2f));
        }
        for (int i = 0; i < 4; i++)
        {
            var p = rng.InsideCircle(12f);
            b.Loot(p.X, 0.05f, p.Y, 1);
        }
    }

    private static void Farm(Builder b, ref SimRng rng)
    {
        b.House(0f, 0f, 10f, 14f, 6f, 0f, tier: 1);
        b.House(14f, 6f, 6f, 6f, 3.5f, -MathF.PI / 2, tier: 1);
        // paddy fences: long thin post lines (climb-over)
        for (int i = 0; i < 6; i++)
        {
            float z = -20 + i * 7;
            b.Add(-14f, z, 3.4f, 0.08f, -0.5f, 0.85f, BoxKind.Fence, localYaw: MathF.PI / 2);
        }
        for (int i = 0; i < 5; i++) b.Add(rng.Range(-8f, 8f), rng.Range(10f, 18f), 0.6f, 0.6f, -1, 1.2f, BoxKind.Crate, rng.Range(0f, 2f));
        b.Loot(-8f, 0.05f, 14f, 1);
    }

    // --- wilderness scatter ---
    private static bool NearPoi(WorldMap m, float x, float z, float pad)
    {
        foreach (var p in m.Pois)
        {
            float dx = x - p.Center.X, dz = z - p.Center.Z;
            // Compares squared distances to skip a square root; pad widens every PoI's radius.
            if (dx * dx + dz * dz < (p.Radius + pad) * (p.Radius + pad)) return true;
        }
        return false;
    }

    private static void ScatterRocks(WorldMap m, ref SimRng rng)
    {
        int placed = 0;
        for (int i = 0; i < 4000 && placed < 700; i++)
        {
            var p = rng.InsideCircle(900f);
            float groundY = m.TerrainHeight(p.X, p.Y);
            if (groundY < 0.5f || NearPoi(m, p.X, p.Y, 6f)) continue;
            float size = rng.Range(0.6f, 2.6f);
            if (rng.Chance(0.15f)) size *= 1.8f; // occasional landmark boulder
            var half = new Vector3(size * rng.Range(0.8f, 1.6f), size * rng.Range(0.5f, 0.9f), size * rng.Range(0.8f, 1.4f));
            // Rock centre sits half its half-height above ground minus 0.3, so roughly a quarter
            // of it is above the terrain and the rest buried.
            m.Boxes.Add(new Box(new Vector3(p.X, groundY + half.Y * 0.5f - 0.3f, p.Y), half, rng.Range(0, MathF.Tau), BoxKind.Rock));
            placed++;
        }
    }

    /// <summary>Jittered-grid trees: sparse in open land, dense in forest pockets picked by low-frequency noise,
    /// and bamboo copses as clusters of thin stems.</summary>
    private static void ScatterTrees(WorldMap m, int seed)
    {
        // 273 cells x 7.5 m = 2047.5 m, covering the full ±1024 map.
        const int cells = 273; // ~7.5 m grid over ±1024
        const float step = 7.5f;
        for (int gz = 0; gz < cells; gz++)
        for (int gx = 0; gx < cells; gx++)
        {
            // Jitter in [0,1) keeps every tree inside its own cell, so trees never clump across
            // cell borders.
            float jx = SimMath.Hash01(gx, gz, seed + 401), jz = SimMath.Hash01(gx, gz, seed + 409);
            float x = (gx + jx) * step - HalfSize, z = (gz + jz) * step - HalfSize;
            float region = Noise.Fbm(x / 260f, z / 260f, seed + 419, 3, 2f, 0.5f);
            float patch = Noise.Fbm(x / 170f, z / 170f, seed + 433, 2, 2f, 0.5f);
            bool bamboo = patch > 0.30f && region > -0.1f;
            float density = bamboo ? 0.85f : (region > 0.12f ? 0.75f : (region > 0f ? 0.18f : 0.025f));
            if (SimMath.Hash01(gx, gz, seed + 421) > density) continue;
            float y = m.TerrainHeight(x, z);
            if (y < 1.8f || y > 85f) continue;
            // Normal Y below 0.8 means slopes steeper than about 37°, which get no trees.
            if (m.TerrainNormal(x, z).Y < 0.80f) continue;
            if (NearPoi(m, x, z, 4f)) continue;
            float r0 = SimMath.Hash01(gx, gz, seed + 431);
            if (bamboo)
            {
                // clustered copses: 5-9 stems within about a metre of the grid point
                int n = 5 + (int)(r0 * 5f);
                for (int i = 0; i < n; i++)
                {
                    float a = SimMath.Hash01(gx * 31 + i, gz, seed + 443) * MathF.Tau;
                    float d = SimMath.Hash01(gx, gz * 31 + i, seed + 449) * 1.1f;
                    var bp = new Vector3(x + MathF.Cos(a) * d, 0, z + MathF.Sin(a) * d);
                    bp.Y = m.TerrainHeight(bp.X, bp.Z) - 0.1f;
                    if (m.IsBlockedByBoxesOnly(bp, 0.3f)) continue;
                    m.Trees.Add(new Tree(bp, 0.07f + r0 * 0.04f, 9f + SimMath.Hash01(i, gx, seed + 457) * 5f, TreeKinds.Bamboo, a));
                }
            }
            else
            {
                var pos = new Vector3(x, y - 0.2f, z);
                if (m.IsBlockedByBoxesOnly(pos, 1.0f)) continue;
                // Kind 1 clusters within 70 m of PoIs; very high or low ground gets only kind 0;
                // elsewhere region picks between kinds 3, 1 and 0.
                byte kind = NearPoi(m, x, z, 70f) ? (r0 < 0.6f ? TreeKinds.Sakura : TreeKinds.Pine)
                    : (y > 35f || y < 6f ? TreeKinds.Pine : (region > 0.3f ? (r0 < 0.35f ? TreeKinds.Maple : TreeKinds.Pine) : (r0 < 0.2f ? TreeKinds.Sakura : r0 < 0.35f ? TreeKinds.Maple : TreeKinds.Pine)));
                float height = kind == TreeKinds.Pine ? 9f + r0 * 8f : kind == TreeKinds.Sakura ? 5.5f + r0 * 3f : 7f + r0 * 5f;
                m.Trees.Add(new Tree(pos, 0.28f + r0 * 0.2f, height, kind, r0 * MathF.Tau));
            }
        }
    }

    /// <summary>Wild loot spots scattered over open ground away from PoIs — the plentiful low tier you live on when not raiding.</summary>
    private static void ScatterWildLoot(WorldMap m, ref SimRng rng)
    {
        int placed = 0;
        for (int i = 0; i < 3000 && placed < 160; i++)
        {
            var p = rng.InsideCircle(880f);
            float y = m.TerrainHeight(p.X, p.Y);
            if (y < 1f || NearPoi(m, p.X, p.Y, 10f)) continue;
            m.LootSpots.Add(new LootSpot(new Vector3(p.X, y + 0.05f, p.Y), 0));
            placed++;
        }
    }

    // --- builder helper ---
    private sealed class Builder
    {
        public readonly WorldMap Map;
        public Vector3 Origin;
        public float Yaw;
        public Builder(WorldMap map, Vector3 origin, float yaw) { Map = map; Origin = origin; Yaw = yaw; }
        public void Add(float lx, float lz, float hx, float hz, float y0, float y1, BoxKind kind, float localYaw = 0f)
        {
            var c = Origin + SimMath.LocalToWorld(new Vector3(lx, 0, lz), Yaw);
            // y0 and y1 are heights relative to Origin.Y, and -1 is a common y0 so bases reach
            // below uneven ground.
            float cy = Origin.Y + (y0 + y1) * 0.5f;
            Map.Boxes.Add(new Box(new Vector3(c.X, cy, c.Z), new Vector3(hx, (y1 - y0) * 0.5f, hz), Yaw + localYaw, kind));
        }
        public Vector3 World(float lx, float ly, float lz) => Origin + SimMath.LocalToWorld(new Vector3(lx, ly, lz), Yaw);
        public void Loot(float lx, float ly, float lz, byte tier) => Map.LootSpots.Add(new LootSpot(World(lx, ly, lz), tier));
        /// <summary>Wooden house shell with a doorway in the +Z wall of its local frame, a roof and a loot spot inside; yaw turns the whole thing.</summary>
        public void House(float cx, float cz, float w, float d, float h, float yaw, byte tier)
        {
            var b = new Builder(Map, World(cx, 0, cz), Yaw + yaw);
            b.Add(0, -d / 2, w / 2, 0.175f, -1, h, BoxKind.Wall); // back
            b.Add(-w / 2, 0, 0.175f, d / 2, -1, h, BoxKind.Wall); // left
            b.Add(w / 2, 0, 0.175f, d / 2, -1, h, BoxKind.Wall);  // right
            // Each front segment fills from the corner to the 1.5 m doorway; e.g. w=10 gives
            // half-length 2.125.
            float segR = (w / 2 - 0.75f) / 2;
            b.Add(-w / 2 + segR, d / 2, segR, 0.175f, -1, h, BoxKind.Wall); // front segment left of door
            b.Add(w / 2 - segR, d / 2, segR, 0.175f, -1, h, BoxKind.Wall);  // front segment right of door
            // Lintel starts at 2.5 m, which is the doorway's clear height.
            b.Add(0, d / 2, 0.75f, 0.175f, 2.5f, h, BoxKind.Wall);          // lintel above the door
            b.Add(0, 0, w / 2 + 0.35f, d / 2 + 0.35f, h, h + 0.3f, BoxKind.Roof);
            b.Loot(0, 0.05f, 0, tier);
        }
        /// <summary>Gate of two posts and two cross-beams.</summary>
        public void Torii(float lx, float lz, float span, float height, float localYaw = 0f)
        {
            var b = new Builder(Map, World(lx, 0, lz), Yaw + localYaw);
            b.Add(-span / 2, 0, 0.22f, 0.22f, -0.5f, height, BoxKind.ToriiPost);
            b.Add(span / 2, 0, 0.22f, 0.22f, -0.5f, height, BoxKind.ToriiPost);
            b.Add(0, 0, span / 2 + 0.9f, 0.3f, height, height + 0.45f, BoxKind.ToriiBeam);
            b.Add(0, 0, span / 2 + 0.3f, 0.15f, height - 1f, height - 0.75f, BoxKind.ToriiBeam);
        }
        public void Lantern(float lx, float lz) => Add(lx, lz, 0.32f, 0.32f, -0.3f, 1.7f, BoxKind.Lantern);
        /// <summary>Stacked storeys with eaves and a finial (the temple centrepiece).</summary>
        public void Pagoda(float lx, float lz, int tiers, float baseHalf)
        {
            float y = 0;
            for (int t = 0; t < tiers; t++)
            {
                float half = baseHalf * (1f - t * 0.12f);
                float storey = t == 0 ? 3.2f : 2.4f;
                // Only the first storey extends down to -1 to meet the ground; upper storeys stack
                // on the running height.
                Add(lx, lz, half, half, t == 0 ? -1 : y, y + storey, BoxKind.Pagoda);
                y += storey;
                Add(lx, lz, half + 1.3f, half + 1.3f, y, y + 0.35f, BoxKind.Roof); // eave
                y += 0.35f;
            }
            Add(lx, lz, 0.12f, 0.12f, y, y + 3f, BoxKind.Pillar); // finial
        }
        /// <summary>A run of steps (0.4 m risers, 0.55 m treads) up to the given height.</summary>
        public void Stairs(float lx, float lz, float width, float height, float localYaw)
        {
            // Ceiling makes the last step reach the full height; e.g. 7 m gives 18 steps with the
            // top clamped to 7.
            int steps = (int)MathF.Ceiling(height / 0.4f);
            var b = new Builder(Map, World(lx, 0, lz), Yaw + localYaw);
            for (int i = 0; i < steps; i++)
                b.Add(0, -i * 0.55f, width / 2, 0.275f, -1f, Math.Min(height, (i + 1) * 0.4f), BoxKind.Stair);
        }
    }
}
