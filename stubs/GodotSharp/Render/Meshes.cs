// A stand-in for the Godot engine's C# API (meshes, MultiMesh, SurfaceTool); it renders nothing.
#nullable disable
using System.Collections.Generic;

namespace Godot;

/// <summary>Holds one material slot per surface; the geometry itself is not kept.</summary>
public class Mesh : Resource
{
    public enum ArrayType { Vertex = 0, Normal = 1, Color = 3, Index = 12, Max = 13 }
    public enum PrimitiveType { Triangles = 3, TriangleStrip = 4 }
    [Flags] public enum ArrayFormat { }

    private protected List<Material> _surfaces = new();

    /// <summary>A duplicate gets its own material slots, so setting one leaves the original alone.</summary>
    public override Resource Duplicate(bool subresources = false)
    {
        var copy = (Mesh)base.Duplicate(subresources);
        copy._surfaces = new(_surfaces);
        return copy;
    }

    public int GetSurfaceCount() => _surfaces.Count;
    public Material SurfaceGetMaterial(int surfIdx) => surfIdx >= 0 && surfIdx < _surfaces.Count ? _surfaces[surfIdx] : null;
    public void SurfaceSetMaterial(int surfIdx, Material material)
    {
        if (surfIdx >= 0 && surfIdx < _surfaces.Count) _surfaces[surfIdx] = material;
    }
}

public class ArrayMesh : Mesh
{
    /// <summary>Each call adds one surface, as in Godot; the arrays are not kept.</summary>
    public void AddSurfaceFromArrays(PrimitiveType primitive, Godot.Collections.Array arrays,
        Godot.Collections.Array<Godot.Collections.Array> blendShapes = null, Godot.Collections.Dictionary lods = null,
        ArrayFormat flags = 0) => _surfaces.Add(null);
}

/// <summary>A primitive always has exactly one surface.</summary>
public class PrimitiveMesh : Mesh
{
    public PrimitiveMesh() => _surfaces.Add(null);
    public Material Material { get => _surfaces[0]; set => _surfaces[0] = value; }
}

public class BoxMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = new(1, 1, 1);
}

public class CylinderMesh : PrimitiveMesh
{
    public float TopRadius { get; set; } = .5f;
    public float BottomRadius { get; set; } = .5f;
    public float Height { get; set; } = 2f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 4;
    public bool CapTop { get; set; } = true;
    public bool CapBottom { get; set; } = true;
}

public class PlaneMesh : PrimitiveMesh
{
    public Vector2 Size { get; set; } = new(2, 2);
    public int SubdivideWidth { get; set; }
    public int SubdivideDepth { get; set; }
}

public class QuadMesh : PlaneMesh
{
}

/// <summary>Counts the surfaces drawn between ClearSurfaces calls; vertices go nowhere.</summary>
public class ImmediateMesh : Mesh
{
    public void ClearSurfaces() => _surfaces.Clear();
    public void SurfaceBegin(PrimitiveType primitive, Material material = null) => _surfaces.Add(material);
    public void SurfaceSetColor(Color color) { }
    public void SurfaceAddVertex(Vector3 vertex) { }
    public void SurfaceEnd() { }
}

/// <summary>Commit yields a mesh with one more surface; the vertices are not kept.</summary>
public class SurfaceTool : RefCounted
{
    public void Begin(Mesh.PrimitiveType primitive) { }
    public void SetColor(Color color) { }
    public void SetNormal(Vector3 normal) { }
    public void SetUV(Vector2 uV) { }
    public void AddVertex(Vector3 vertex) { }

    public ArrayMesh Commit(ArrayMesh existing = null, ulong flags = 0)
    {
        var mesh = existing ?? new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, new Godot.Collections.Array());
        return mesh;
    }
}

/// <summary>Keeps the instance count and transforms so they read back as written.</summary>
public class MultiMesh : Resource
{
    public enum TransformFormatEnum { Transform3D = 1 }

    Transform3D[] _transforms = [];
    int _visible = -1;

    public TransformFormatEnum TransformFormat { get; set; }
    public bool UseColors { get; set; }
    public bool UseCustomData { get; set; }
    public Mesh Mesh { get; set; }
    public float[] Buffer { get; set; } = [];

    /// <summary>Resizing keeps the transforms that still fit.</summary>
    public int InstanceCount
    {
        get => _transforms.Length;
        set => System.Array.Resize(ref _transforms, Math.Max(0, value));
    }

    /// <summary>-1 means all instances are visible, as in Godot.</summary>
    public int VisibleInstanceCount { get => _visible; set => _visible = value; }

    public void SetInstanceTransform(int instance, Transform3D transform) => _transforms[instance] = transform;
    public Transform3D GetInstanceTransform(int instance) => _transforms[instance];
}
