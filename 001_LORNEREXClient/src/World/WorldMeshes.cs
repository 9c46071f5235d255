using System.Linq;
using Godot;

namespace LORNEREX.Client.World;

/// <summary>
/// Procedural, vertex-coloured meshes for the world, built with
/// <see cref="FlatMeshBuilder"/> and scaled per instance.
/// </summary>
public static class WorldMeshes
    {
    static readonly Color White = Colors.White;
    static readonly Color Vermilion = new(0.80f, 0.20f, 0.10f);
    static readonly Color Lacquer = new(0.09f, 0.08f, 0.08f);

    static readonly Color Bark = new(0.28f, 0.22f, 0.18f, 0.20f);
    static readonly Color BarkDark = new(0.20f, 0.15f, 0.13f, 0.20f);
    static readonly Color PineA = new(0.17f, 0.30f, 0.20f);
    static readonly Color PineB = new(0.22f, 0.37f, 0.23f);
    static readonly Color SakuraA = new(0.97f, 0.74f, 0.82f);
    static readonly Color SakuraB = new(0.99f, 0.86f, 0.90f);
    static readonly Color MapleA = new(0.80f, 0.22f, 0.10f);
    static readonly Color MapleB = new(0.93f, 0.48f, 0.13f);
    static readonly Color BambooA = new(0.40f, 0.52f, 0.25f);
    static readonly Color BambooB = new(0.46f, 0.58f, 0.29f);
    static readonly Color BambooLeaf = new(0.30f, 0.48f, 0.21f);

    public static ArrayMesh Cube()
        {
        var cube = new FlatMeshBuilder();
        cube.Box(new Vector3(-.5f, -.5f, -.5f), new Vector3(.5f, .5f, .5f), White);
        return cube.Commit();
        }

    /// <summary>
    /// Building walls: a unit box whose top is narrower than its bottom along
    /// one axis.
    /// </summary>
    public static ArrayMesh BatteredCube(bool taperX, float inset = 0.06f)
        {
        // Wall box of unit size: the bottom is widened by inset and the top narrowed by inset on
        // the tapered axis only, so the unscaled width stays 1 at mid height. With inset 0.06,
        // bottom half-width 0.56, top 0.44.
        var mb = new FlatMeshBuilder();
        float bx = taperX ? .5f + inset : .5f, tx = taperX ? .5f - inset : .5f;
        float bz = taperX ? .5f : .5f + inset, tz = taperX ? .5f : .5f - inset;
        // Corner helpers: pass x and z as ±1 and they are multiplied by the bottom or top
        // half-extent.
        Vector3 B(float x, float z) => new(x * bx, -.5f, z * bz);
        Vector3 T(float x, float z) => new(x * tx, .5f, z * tz);

        // The last argument to Quad is a reference point shared by every face. Here it is the box
        // centre.
        Vector3 interior = Vector3.Zero;
        mb.Quad(T(-1, -1), T(1, -1), T(1, 1), T(-1, 1), White, interior);
        mb.Quad(B(-1, -1), B(1, -1), B(1, 1), B(-1, 1), White, interior);
        mb.Quad(B(-1, 1), B(1, 1), T(1, 1), T(-1, 1), White, interior);
        mb.Quad(B(-1, -1), B(1, -1), T(1, -1), T(-1, -1), White, interior);
        mb.Quad(B(1, -1), B(1, 1), T(1, 1), T(1, -1), White, interior);
        mb.Quad(B(-1, -1), B(-1, 1), T(-1, 1), T(-1, -1), White, interior);

        return mb.Commit();
        }

    /// <summary>
    /// Gable roof prism: ridge along Z at <paramref name="y1"/>, eaves at
    /// <paramref name="y0"/> on both sides. Scaled per instance.
    /// </summary>
    public static ArrayMesh Prism(float y0, float y1)
        {
        var mb = new FlatMeshBuilder();
        // Reference point sits inside the prism, 30% of the way from eave to ridge. With y0 0 and
        // y1 1 it is at height 0.3.
        Vector3 interior = new(0, y0 + (y1 - y0) * 0.3f, 0);
        Vector3 a = new(-.5f, y0, -.5f), b = new(-.5f, y0, .5f),
                c = new(.5f, y0, -.5f), d = new(.5f, y0, .5f);
        Vector3 r1 = new(0, y1, -.5f), r2 = new(0, y1, .5f);
        // Two sloped faces meet at the ridge (r1, r2). The two triangles close the gable ends and
        // the final quad is the flat underside.
        mb.Quad(a, b, r2, r1, White, interior);
        mb.Quad(c, d, r2, r1, White, interior);
        mb.Tri(a, c, r1, White, interior);
        mb.Tri(b, d, r2, White, interior);
        mb.Quad(a, c, d, b, White, interior);
        return mb.Commit();
        }

    /// <summary>
    /// Hip roof for the pavilion: four rings rising to a ridge along X at
    /// height 1, sloping on all four sides, with the lower corners lifted by
    /// <paramref name="cornerLift"/>. Scaled per instance;
    /// <paramref name="ridgeHalf"/> is the ridge half-length in local units.
    /// </summary>
    public static ArrayMesh HipRoof(float ridgeHalf,
        float cornerLift = 0.14f)
        {
        // Ring q runs from 0 (eave, half-extent 0.5 on both axes) to 4 (ridge, half-width
        // ridgeHalf, depth 0). Height follows f^1.3, so the roof ends at height 1.
        Vector3[] Ring(int q)
            {
            float f = q / 4f;
            float ease = Mathf.Pow(f, 1.3f);
            float hw = Mathf.Lerp(.5f, ridgeHalf, f);
            float hd = Mathf.Lerp(.5f, 0f, f);
            // Only the two lowest rings are lifted, giving upturned corners. Ring 0 gets the full
            // cornerLift and ring 1 gets 35% of it (0.049 with the default 0.14).
            float lift = q == 0 ? cornerLift : q == 1 ? cornerLift * .35f : 0f;
            return new[]
            {
                new Vector3(-hw, ease + lift, -hd), new Vector3(hw, ease + lift, -hd),
                new Vector3(hw, ease + lift, hd), new Vector3(-hw, ease + lift, hd)
            };
            }

        var mb = new FlatMeshBuilder();
        Vector3 interior = new(0, .25f, 0);
        Vector3[] prev = Ring(0);
        // Each pass joins the previous ring to the next one. At the top ring its depth is 0, so
        // edges along X collapse.
        for (int q = 1; q <= 4; q++)
            {
            Vector3[] ring = Ring(q);
            for (int i = 0; i < 4; i++)
                {
                int j = (i + 1) % 4;
                Vector3 p0 = prev[i], p1 = prev[j], r1 = ring[j], r0 = ring[i];
                // The upper edge can collapse to a point: at q = 4 the end edges have zero length,
                // and every edge collapses when ridgeHalf is 0. A triangle then replaces the
                // degenerate quad.
                if (r1.DistanceSquaredTo(r0) < 1e-8f)
                    mb.Tri(p0, p1, r1, White, interior);
                else
                    mb.Quad(p0, p1, r1, r0, White, interior);
                }
            prev = ring;
            }

        // Underside cap across the eave ring.
        Vector3[] eave = Ring(0);
        // The reference point is raised to 0.6 for the cap only, above the eave ring.
        mb.Quad(eave[0], eave[1], eave[2], eave[3], White, new Vector3(0, .6f, 0));
        return mb.Commit();
        }

    public static ArrayMesh Rock(int seed)
    {
        var mb = new FlatMeshBuilder();
        mb.Blob(Vector3.Zero, new Vector3(.62f, .55f, .62f), 1, White, seed,
            0.18f);
        return mb.Commit();
    }

    /// <summary>
    /// Column: unit height and diameter with <paramref name="sides"/> faces,
    /// centred on the origin.
    /// </summary>
    public static ArrayMesh Cylinder(int sides)
        {
        var mb = new FlatMeshBuilder();
        // The rotation offset of π/sides turns the polygon half a face from the builder's starting
        // angle.
        mb.Frustum(new Vector3(0, -.5f, 0), .5f, 1f, .5f, sides, White,
            Mathf.Pi / sides);
        return mb.Commit();
        }

    /// <summary>
    /// One-unit-long cylinder along X (x -0.5..0.5), unit diameter.
    /// </summary>
    public static ArrayMesh CylinderX(int sides)
        {
        var mb = new FlatMeshBuilder();
        mb.Tube(new Vector3(-.5f, 0, 0), new Vector3(.5f, 0, 0), .5f, .5f, sides, White);
        return mb.Commit();
        }

    /// <summary>
    /// Gateway top beam (kasagi): a vermilion lower layer and a lacquer upper
    /// layer, both swept upward toward the ends. Unit length along X.
    /// </summary>
    public static ArrayMesh Kasagi()
        {
        // Cubic upsweep with 0 at the centre and 0.55 at the ends (|x| = 0.5 gives 0.55 * 1³).
        // Both layers use it, so they stay stacked.
        static float Curve(float x) => 0.55f * Mathf.Pow(Mathf.Abs(x) * 2f, 3f);
        static Vector3 V(float x, float c, float y, float z) =>
            new(x, y + c, z);

        var mb = new FlatMeshBuilder();
        // Sliced into ten steps along X so the upswept ends follow the curve.
        void Layer(float y0, float y1, float zHalf, Color col)
            {
            for (int st = 0; st < 10; st++)
                {
                float ax = -.5f + st / 10f, cx = -.5f + (st + 1) / 10f;
                float ac = Curve(ax), cc = Curve(cx);
                // The reference point follows the slice's mid-curve height, keeping it inside each
                // bent slice rather than at one fixed centre.
                Vector3 interior = new((ax + cx) / 2f, (y0 + y1) / 2f + (ac + cc) / 2f, 0f);
                mb.Quad(V(ax, ac, y1, -zHalf), V(cx, cc, y1, -zHalf),
                    V(cx, cc, y1, zHalf), V(ax, ac, y1, zHalf), col, interior);
                mb.Quad(V(ax, ac, y0, -zHalf), V(cx, cc, y0, -zHalf),
                    V(cx, cc, y0, zHalf), V(ax, ac, y0, zHalf), col, interior);
                mb.Quad(V(ax, ac, y0, zHalf), V(cx, cc, y0, zHalf),
                    V(cx, cc, y1, zHalf), V(ax, ac, y1, zHalf), col, interior);
                mb.Quad(V(ax, ac, y0, -zHalf), V(cx, cc, y0, -zHalf),
                    V(cx, cc, y1, -zHalf), V(ax, ac, y1, -zHalf), col, interior);
                // End caps are added only on the outermost slices. Interior slice boundaries are
                // shared and need no face.
                if (st == 0 || st == 9)
                    {
                    float ex = st == 0 ? ax : cx, ec = st == 0 ? ac : cc;
                    mb.Quad(V(ex, ec, y0, -zHalf), V(ex, ec, y0, zHalf),
                        V(ex, ec, y1, zHalf), V(ex, ec, y1, -zHalf), col, interior);
                    }
                }
            }

        // The vermilion layer is narrower in Z (0.42 against 0.5) and sits below the lacquer
        // layer. The layers meet at y 0.05.
        Layer(-.5f, .05f, .42f, Vermilion);
        Layer(.05f, .5f, .5f, Lacquer);
        return mb.Commit();
        }

    /// <summary>
    /// Japanese stone lantern (ishidoro): hexagonal base, an octagonal post,
    /// a hexagonal lip, a box firebox with glowing windows, a hexagonal cap
    /// and a small finial.
    /// </summary>
    public static ArrayMesh Lantern()
        {
        var mb = new FlatMeshBuilder();
        var light = new Color(0.62f, 0.61f, 0.57f);      // #9E9B91
        var dark = new Color(0.50f, 0.49f, 0.46f);       // #7F7D75
        var glow = new Color(0.95f, 0.80f, 0.45f);

        // Parts are stacked bottom-up. The base spans -0.5 to -0.42, the post starts at -0.42 and
        // reaches 0, the lip runs 0 to 0.07, and the firebox spans 0.07 to 0.27, where the cap
        // begins.
        mb.Frustum(new Vector3(0, -.5f, 0), .48f, .08f, .40f, 6, dark, 0.26f); // base
        mb.Frustum(new Vector3(0, -.42f, 0), .16f, .42f, .14f, 8, light, 0.2f); // post
        mb.Frustum(new Vector3(0, 0, 0), .30f, .07f, .40f, 6, dark, 0.26f); // underlip
        mb.Box(new Vector3(-.27f, .07f, -.27f), new Vector3(.27f, .27f, .27f), light);
        // The glow boxes stick out 0.01 past the firebox on Z and then on X, so the windows show
        // on all four sides.
        mb.Box(new Vector3(-.16f, .10f, -.28f), new Vector3(.16f, .24f, .28f), glow);
        mb.Box(new Vector3(-.28f, .10f, -.16f), new Vector3(.28f, .24f, .16f), glow);
        mb.Frustum(new Vector3(0, .27f, 0), .55f, .16f, .08f, 6, dark, 0.26f); // cap
        mb.Blob(new Vector3(0, .46f, 0), new Vector3(.07f, .06f, .07f), 0, light, 3);   // finial
        return mb.Commit();
        }

    /// <summary>
    /// Black pine: a bent three-segment trunk with layered needle pads on
    /// short branches rising along it.
    /// </summary>
    public static ArrayMesh BlackPine()
        {
        var mb = new FlatMeshBuilder();
        Vector3 root = Vector3.Zero;
        Vector3 j1 = new(0.07f, 0.33f, 0.02f);
        Vector3 j2 = new(-0.03f, 0.60f, 0.05f);
        Vector3 tip = new(0.06f, 0.86f, -0.02f);
        mb.Tube(root, j1, .040f, .032f, 6, Bark, false);
        mb.Tube(j1, j2, .032f, .024f, 6, Bark, false);
        mb.Tube(j2, tip, .024f, .014f, 5, Bark, false);

        var pads = new (Vector3 at, Vector3 size)[]
        {
            (new Vector3(0.24f, 0.46f, -.06f), new Vector3(.17f, .045f, .13f)),
            (new Vector3(-.20f, 0.58f, .08f), new Vector3(.16f, .05f, .14f)),
            (new Vector3(0.17f, 0.72f, .10f), new Vector3(.15f, .045f, .12f)),
            (new Vector3(-.10f, 0.83f, -.08f), new Vector3(.13f, .045f, .11f)),
            (new Vector3(0.05f, 0.95f, 0f), new Vector3(.12f, .05f, .10f)),
        };
        // Each pad gets its own seed, so the pads differ in shape while the tree stays the same on
        // every build.
        int seed = 1;
        foreach (var (at, size) in pads)
            {
            // Each branch starts part-way between the trunk axis just below the pad and the upper
            // trunk joint j2. The point is 30% toward j2.
            Vector3 branchBase = new Vector3(0, at.Y - .04f, 0).Lerp(j2, 0.3f);
            mb.Tube(branchBase, at, 0.012f, 0.007f, 4, Bark, false);
            mb.Blob(at, size, 1, PineA, seed++, 0.12f, PineB);
            }
        return mb.Commit();
        }

    /// <summary>
    /// Low-detail pine for distant placements.
    /// </summary>
    public static ArrayMesh BlackPineFar()
    {
        var mb = new FlatMeshBuilder();
        mb.Tube(Vector3.Zero, new Vector3(.03f, .62f, 0), .045f, .025f, 3, Bark, false);
        mb.Blob(new Vector3(0.08f, .52f, 0), new Vector3(.27f, .09f, .21f), 0, PineA, 1);
        mb.Blob(new Vector3(-.04f, .75f, .02f), new Vector3(.23f, .09f, .18f), 0, PineB, 2);
        mb.Blob(new Vector3(.02f, .92f, 0), new Vector3(.15f, .08f, .13f), 0, PineA, 3);
        return mb.Commit();
    }

    /// <summary>
    /// Sakura: short trunk, three branches from one fork, and a crown of
    /// blossom blobs in two alternating pinks.
    /// </summary>
    public static ArrayMesh Sakura()
        {
        var mb = new FlatMeshBuilder();

        var fork = new Vector3(.02f, .38f, 0f);
        mb.Tube(Vector3.Zero, fork, .05f, .04f, 6, BarkDark, false);
        mb.Tube(fork, new Vector3(.26f, .60f, .08f), .030f, .015f, 5, BarkDark, false);
        mb.Tube(fork, new Vector3(-.24f, .62f, -.10f), .030f, .015f, 5, BarkDark, false);
        mb.Tube(fork, new Vector3(.02f, .74f, .12f), .030f, .015f, 5, BarkDark, false);

        // The crown is built first and overlaps the three branch ends. The last arguments are the
        // seed, a jitter amount and an optional second colour.
        mb.Blob(new Vector3(0, .68f, 0), new Vector3(.46f, .20f, .42f), 1, SakuraA,
            7, .14f, SakuraB);
        mb.Blob(new Vector3(.28f, .60f, .10f), new Vector3(.24f, .16f, .24f), 1, SakuraB,
            9, .14f, SakuraA);
        mb.Blob(new Vector3(-.26f, .62f, -.12f), new Vector3(.24f, .16f, .22f), 1, SakuraA,
            13, .14f, SakuraB);
        mb.Blob(new Vector3(.04f, .84f, .06f), new Vector3(.26f, .13f, .24f), 0, SakuraB,
            17, .10f);
        return mb.Commit();
        }

    public static ArrayMesh SakuraFar()
    {
        var mb = new FlatMeshBuilder();
        mb.Tube(Vector3.Zero, new Vector3(0, .45f, 0), .05f, .04f, 3, BarkDark, false);
        mb.Blob(new Vector3(0, .68f, 0), new Vector3(.5f, .24f, .46f), 0, SakuraA, 7, .08f);
        return mb.Commit();
    }

    public static ArrayMesh Maple()
        {
        var mb = new FlatMeshBuilder();
        mb.Tube(Vector3.Zero, new Vector3(-.02f, .5f, .02f), .045f, .03f, 6, Bark, false);
        mb.Blob(new Vector3(0, .6f, 0), new Vector3(.32f, .20f, .32f), 1, MapleA, 21, .16f, MapleB);
        mb.Blob(new Vector3(.12f, .78f, -.06f), new Vector3(.22f, .15f, .22f), 1, MapleB,
            23, .14f, MapleA);
        mb.Blob(new Vector3(-.15f, .7f, .10f), new Vector3(.20f, .14f, .20f), 0, MapleA,
            29, .12f);
        return mb.Commit();
        }

    public static ArrayMesh MapleFar()
    {
        var mb = new FlatMeshBuilder();
        mb.Tube(Vector3.Zero, new Vector3(0, .45f, 0), .05f, .03f, 3, Bark, false);
        mb.Blob(new Vector3(0, .66f, 0), new Vector3(.34f, .26f, .34f), 0, MapleA, 5, .1f);
        return mb.Commit();
    }

    /// <summary>
    /// Bamboo culm (unit height, thins toward the top) with a few leaf
    /// clusters.
    /// </summary>
    public static ArrayMesh Bamboo()
        {
        // Four segments in two alternating greens read as joints.
        var mb = new FlatMeshBuilder();
        for (int s = 0; s < 4; s++)
            {
            // Segments fill the lower 92% of the unit height, each 0.23 tall. The leaf clusters
            // sit above them.
            float y0 = s / 4f * .92f, y1 = (s + 1) / 4f * .92f;
            // Radius narrows from 0.009 to 0.005 by height, and each segment's top is shrunk
            // another 8%. This leaves a step at each joint.
            float r0 = Mathf.Lerp(.009f, .005f, y0), r1 = Mathf.Lerp(.009f, .005f, y1);
            mb.Frustum(new Vector3(0, y0, 0), r0, y1 - y0, r1 * .92f, 3,
                (s % 2 == 0 ? BambooA : BambooB), s * .7f, false);
            }

        for (int k = 0; k < 6; k++)
            {
            // A turn of 2.4 radians between clusters spreads six leaves around the culm without
            // lining them up. Heights run from 0.66 to 0.935.
            float ang = k * 2.4f;
            float hy = .66f + k * .055f;
            var at = new Vector3(Mathf.Cos(ang) * .04f, hy, Mathf.Sin(ang) * .04f);
            mb.Blob(at, new Vector3(.055f, .012f, .03f), 0, BambooLeaf, k + 1);
            }

        return mb.Commit();
        }
    public static ArrayMesh BambooFar()
    {
        var mb = new FlatMeshBuilder();
        mb.Frustum(Vector3.Zero, .012f, .6f, .008f, 3, BambooA, 0f, false);
        mb.Blob(new Vector3(0, .8f, 0), new Vector3(.06f, .2f, .06f), 0, BambooLeaf, 4);
        return mb.Commit();
    }

    /// <summary>
    /// A grass clump: seven blades scattered around the origin, each a single
    /// triangle from a wide root to a tip, with a fixed seed so every clump
    /// is the same.
    /// </summary>
    public static ArrayMesh GrassClump()
        {
        var mb = new FlatMeshBuilder();
        // The fixed seed makes every call produce the same clump. Changing the seed, or the order
        // of the Randf calls, changes its shape.
        var r = new RandomNumberGenerator { Seed = 1234 };
        const int blades = 7;
        for (int i = 0; i < blades; i++)
            {
            float ang = r.Randf() * Mathf.Tau;
            var root = new Vector3(r.RandfRange(-0.22f, 0.22f), 0f,
                r.RandfRange(-0.22f, 0.22f));
            var side = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) *
                r.RandfRange(0.025f, 0.045f);
            float h = r.RandfRange(0.22f, 0.55f);
            var tip = root + new Vector3(r.RandfRange(-0.10f, 0.10f), h,
                r.RandfRange(-0.10f, 0.10f));
            // Tapered triangle: wide at the root, narrowing to the tip.
            var faceN = root + new Vector3(-side.Z, 0.1f, side.X);
            mb.Tri(root - side, root + side, tip, Colors.White, faceN);
            }
        return mb.Commit();
        }
    /// <summary>
    /// A sakura petal: a small tear shape in the XY plane.
    /// </summary>
    public static ArrayMesh Petal()
        {
        var mb = new FlatMeshBuilder();
        var sk = new Color(1f, 0.82f, 0.88f);
        // Two triangles forming a tear (blunt at the attachment, point at the tip).
        mb.Tri(new Vector3(-0.03f, 0f, 0f), new Vector3(0.03f, 0f, 0f), new Vector3(0f, 0.05f, 0f), sk, new Vector3(0f, 0.02f, -0.1f));
        mb.Tri(new Vector3(-0.03f, 0f, 0f), new Vector3(0.03f, 0f, 0f), new Vector3(0f, -0.03f, 0f), sk, new Vector3(0f, -0.01f, -0.1f));
        return mb.Commit();
        }
    }
