// A stand-in for the Godot engine's C# API (animation resources and mixers); it animates nothing.
#nullable disable
using System.Collections.Generic;

namespace Godot;

public class Animation : Resource
{
    public enum LoopModeEnum { None = 0, Linear = 1 }

    public LoopModeEnum LoopMode { get; set; }
}

/// <summary>Animations by name, in the order they were added.</summary>
public class AnimationLibrary : Resource
{
    readonly Dictionary<string, Animation> _animations = new();

    public Error AddAnimation(StringName name, Animation animation)
    {
        _animations[name.ToString()] = animation;
        return Error.Ok;
    }

    public Animation GetAnimation(StringName name) => _animations.GetValueOrDefault(name.ToString());

    public Godot.Collections.Array<StringName> GetAnimationList()
    {
        var list = new Godot.Collections.Array<StringName>();
        foreach (var name in _animations.Keys) list.Add(name);
        return list;
    }
}

/// <summary>Libraries by name; Advance moves nothing, since no skeleton is posed here.</summary>
public class AnimationMixer : Node
{
    public enum AnimationCallbackModeProcess { Physics = 0, Idle = 1, Manual = 2 }

    readonly Dictionary<string, AnimationLibrary> _libraries = new();

    public bool Active { get; set; } = true;
    public AnimationCallbackModeProcess CallbackModeProcess { get; set; } = AnimationCallbackModeProcess.Idle;

    public Error AddAnimationLibrary(StringName name, AnimationLibrary library)
    {
        _libraries[name.ToString()] = library;
        return Error.Ok;
    }

    public AnimationLibrary GetAnimationLibrary(StringName name) => _libraries.GetValueOrDefault(name.ToString());

    public void Advance(double delta) { }
}

public class AnimationPlayer : AnimationMixer
{
}

public class AnimationTree : AnimationMixer
{
    public AnimationRootNode TreeRoot { get; set; }
}

public class AnimationNode : Resource
{
}

public class AnimationRootNode : AnimationNode
{
}

public class AnimationNodeSync : AnimationNode
{
}

public class AnimationNodeAnimation : AnimationRootNode
{
    public StringName Animation { get; set; }
}

public class AnimationNodeBlend2 : AnimationNodeSync
{
}

public class AnimationNodeTimeScale : AnimationNode
{
}

public class AnimationNodeTimeSeek : AnimationNode
{
}

/// <summary>Keeps its points; nothing is blended.</summary>
public class AnimationNodeBlendSpace2D : AnimationRootNode
{
    readonly List<(AnimationRootNode node, Vector2 pos)> _points = new();

    public Vector2 MinSpace { get; set; } = new(-1, -1);
    public Vector2 MaxSpace { get; set; } = new(1, 1);

    /// <summary>The name parameter is newer than the GodotSharp on NuGet; the client names its points.</summary>
    public void AddBlendPoint(AnimationRootNode node, Vector2 pos, int atIndex = -1, StringName name = default)
    {
        if (atIndex < 0 || atIndex > _points.Count) _points.Add((node, pos));
        else _points.Insert(atIndex, (node, pos));
    }
}

/// <summary>Keeps its nodes and connections; nothing is blended.</summary>
public class AnimationNodeBlendTree : AnimationRootNode
{
    readonly Dictionary<string, AnimationNode> _nodes = new();
    readonly Dictionary<(string, int), string> _connections = new();

    public void AddNode(StringName name, AnimationNode node, Vector2? position = null) => _nodes[name.ToString()] = node;

    public void ConnectNode(StringName inputNode, int inputIndex, StringName outputNode) =>
        _connections[(inputNode.ToString(), inputIndex)] = outputNode.ToString();
}
