// A stand-in for the Godot engine's C# API (Skeleton3D, SkeletonModifier3D); it poses and draws nothing.
#nullable disable
using System.Collections.Generic;

namespace Godot;

/// <summary>Bones by name with their poses as last set; global poses are stored, not derived from parents.</summary>
public class Skeleton3D : Node3D
{
    readonly List<string> _bones = new();
    readonly Dictionary<int, Transform3D> _poses = new();
    readonly Dictionary<int, Transform3D> _globalPoses = new();

    public int AddBone(string name)
    {
        _bones.Add(name);
        return _bones.Count - 1;
    }

    public int FindBone(string name) => _bones.IndexOf(name);

    public Transform3D GetBonePose(int boneIdx) => _poses.GetValueOrDefault(boneIdx, Transform3D.Identity);
    public void SetBonePose(int boneIdx, Transform3D pose) => _poses[boneIdx] = pose;
    public Transform3D GetBoneGlobalPose(int boneIdx) => _globalPoses.GetValueOrDefault(boneIdx, Transform3D.Identity);
    public void SetBoneGlobalPose(int boneIdx, Transform3D pose) => _globalPoses[boneIdx] = pose;
}

/// <summary>A modifier works on the skeleton it is a child of, as in Godot.</summary>
public class SkeletonModifier3D : Node3D
{
    public Skeleton3D GetSkeleton() => GetParent() as Skeleton3D;

    /// <summary>Godot 4.5's per-frame hook, newer than the GodotSharp on NuGet; no skeleton calls it here.</summary>
    public virtual void _ProcessModificationWithDelta(double delta) { }
}
