using System.Collections.Generic;
using System.Linq;
using Godot;

namespace LORNEREX.Client.World {
/// Textures from the external library + exporter-baked GLBs. The external PBR sets are named per-role maps
/// (albedo/normal/roughness/ao/displacement) reached through one lookup; lookups that find nothing return null.
public static class WorldAssets {
    public const string Ext = "res://assets/ext/";
    public const string Gen = "res://assets/gen/";

    private static readonly Dictionary<string, Texture2D> TexCache = new();
    private static readonly Dictionary<string, Mesh> MeshCache = new();
    /// <summary>
    /// Null until the first read, then fixed for the rest of the run.
    /// </summary>
    private static bool? _available;

    /// Whether the external texture set + exporter bakes are present (checked once).
    public static bool Available => _available ??= ResourceLoader.Exists($"{Ext}leafy_grass/albedo.jpg")
        && ResourceLoader.Exists($"{Ext}qwantani_late_afternoon_puresky/sky.hdr")
        && ResourceLoader.Exists($"{Gen}trees/pine_lod0.glb")
        && ResourceLoader.Exists($"{Gen}kit/kit.glb");

    /// One PBR role of an external texture set (<c>id</c> = set folder name, <c>role</c> = map name), or null.
    public static Texture2D Tex(string id, string role) {
        string key = id + "/" + role;
        // Misses are cached as null too, so absent files are not probed again.
        if (TexCache.TryGetValue(key, out var t)) return t;
        t = null;
        // Extensions are tried in the order jpg, png, hdr. For each one, the set folder is checked
        // before the baked path.
        foreach (var ext in new[] { "jpg", "png", "hdr" }) {
            string path = $"{Ext}{id}/{role}.{ext}";
            if (ResourceLoader.Exists(path)) { t = GD.Load<Texture2D>(path); break; }
            path = $"{Gen}textures/{id}.{ext}";          // exporter-baked textures
            // The baked path is only used for role "gen".
            if (role == "gen" && ResourceLoader.Exists(path)) { t = GD.Load<Texture2D>(path); break; }
        }
        TexCache[key] = t;
        return t;
    }

    public static Texture2D GenTex(string name) => Tex(name, "gen");

    /// Stack per-terrain layers into a texture array. If the layers differ in format, size or mipmaps, each is
    /// converted to RGBA8 at the first layer's size with fresh mipmaps (missing layers become blank images).
    public static Texture2DArray Array(IReadOnlyList<Texture2D> layers) {
        var images = layers.Select(t => t?.GetImage()).ToList();
        var first = images.FirstOrDefault(i => i != null) ?? throw new System.InvalidOperationException("no layers");
        // A single missing layer makes the set non-uniform and forces every layer through
        // conversion.
        bool uniform = images.All(i => i != null && i.GetFormat() == first.GetFormat() && i.GetSize() == first.GetSize() && i.HasMipmaps() == first.HasMipmaps());
        var normalized = new Godot.Collections.Array<Image>();
        foreach (var source in images) {
            if (uniform) { normalized.Add(source); continue; }
            // The layer is duplicated before the in-place conversion below. Missing layers become
            // blank RGBA8 images at the first layer's size.
            var image = source != null ? (Image)source.Duplicate() : Image.CreateEmpty(first.GetWidth(), first.GetHeight(), false, Image.Format.Rgba8);
            if (image.IsCompressed()) image.Decompress();
            image.Convert(Image.Format.Rgba8);
            // Layers are resized to the first present layer's dimensions, because the array needs
            // equal sizes.
            if (image.GetSize() != first.GetSize()) image.Resize(first.GetWidth(), first.GetHeight(), Image.Interpolation.Bilinear);
            image.GenerateMipmaps();
            normalized.Add(image);
        }
        var arr = new Texture2DArray();
        arr.CreateFromImages(normalized);
        return arr;
    }

    /// First mesh in a baked GLB (optionally by node or mesh name), cached; null if the file or mesh is missing.
    public static Mesh GlbMesh(string path, string node = null) {
        // A null node gives the key "path#", so each node name gets its own cache entry, and
        // misses are cached as null.
        string key = path + "#" + node;
        if (MeshCache.TryGetValue(key, out var m)) return m;
        m = null;
        if (ResourceLoader.Exists(path)) {
            var scene = GD.Load<PackedScene>(path).Instantiate();
            m = Find(scene, node);
            // The instance is only used to find the mesh and is then freed. The returned mesh is a
            // resource, not a node.
            scene.Free();
        }
        MeshCache[key] = m;
        return m;
    }

    private static Mesh Find(Node n, string name) {
        // Depth-first search where the first match wins. A match is either the node name or the
        // mesh's resource name.
        if (n is MeshInstance3D mi && (name == null || n.Name.ToString() == name || mi.Mesh?.ResourceName == name)) return mi.Mesh;
        foreach (var c in n.GetChildren()) { var found = Find(c, name); if (found != null) return found; }
        return null;
    }

    /// <summary>
    /// Returns "" when the surface has no material.
    /// </summary>
    public static string SurfaceMaterialName(Mesh mesh, int surface) => mesh.SurfaceGetMaterial(surface)?.ResourceName ?? "";

    /// Approximate sun direction from an equirect panorama: the brightest (luminance) pixel of the upper half,
    /// sampled every other pixel and row.
    public static Vector3 PanoramaSunDirection(Texture2D pano) {
        var img = pano.GetImage(); if (img.IsCompressed()) img.Decompress();
        int w = img.GetWidth(), h = img.GetHeight();
        float best = -1f; int bx = 0, by = 0;
        // Only the upper half is searched, because the sun is taken to be above the horizon.
        // Stepping by 2 cuts the work to a quarter. On equal luminance, the earliest pixel wins.
        for (int y = 0; y < h / 2; y += 2) for (int x = 0; x < w; x += 2) {
            var c = img.GetPixel(x, y);
            float lum = c.R * 0.2126f + c.G * 0.7152f + c.B * 0.0722f;
            if (lum > best) { best = lum; bx = x; by = y; }
        }
        // Sampling is at pixel centres. For example, w = 2048 and bx = 512 give u ≈ 0.25, so az ≈
        // π/2.
        float u = (bx + 0.5f) / w, v = (by + 0.5f) / h;
        float az = u * Mathf.Tau, el = v * Mathf.Pi;        // v top→bottom = elevation π/2→−π/2
        // el is measured from straight up: v = 0 gives y = 1, and v = 0.25 gives y ≈ 0.707.
        return new Vector3(Mathf.Sin(el) * Mathf.Sin(az), Mathf.Cos(el), -Mathf.Sin(el) * Mathf.Cos(az)).Normalized();
    }
}
}
