// A stand-in for the Godot engine's C# API (the node tree); it renders nothing. The tree, its names and its callbacks are real.
namespace Godot;

public class Node : GodotObject
{
    public enum InternalMode { Disabled = 0, Front = 1, Back = 2 }
    public enum ProcessModeEnum { Inherit = 0, Pausable = 1, WhenPaused = 2, Always = 3, Disabled = 4 }

    private readonly List<Node> _children = new();
    private readonly HashSet<string> _childNames = new();
    private StringName _name = "";
    private Node? _parent;
    private bool _ready;
    internal SceneTree? Tree;

    public StringName Name
    {
        get => _name;
        set
        {
            if (_parent == null) { _name = value; return; }
            _parent._childNames.Remove(_name);
            _name = value;
            _parent.MakeUniqueName(this);
        }
    }

    public ProcessModeEnum ProcessMode { get; set; }

    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _ExitTree() { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    internal IReadOnlyList<Node> Children => _children;

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node._parent != null)
        {
            GD.PrintErr($"ERROR: Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
            return;
        }
        node._parent = this;
        _children.Add(node);
        MakeUniqueName(node);
        if (Tree != null) node.EnterTree(Tree);
    }

    public void RemoveChild(Node node)
    {
        // A node that is not a child of this one returns silently here, whereas Godot prints an
        // error.
        if (node._parent != this) return;
        if (Tree != null) node.ExitTree();
        _children.Remove(node);
        _childNames.Remove(node._name);
        node._parent = null;
    }

    public Node GetParent() => _parent!;

    public Collections.Array<Node> GetChildren(bool includeInternal = false)
    {
        var list = new Collections.Array<Node>();
        list.AddRange(_children);
        return list;
    }

    /// <summary>Finds a descendant by name pattern (* and ? wildcards), depth first as Godot does; nodes here have no owner, so ownership is not checked.</summary>
    public Node FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        foreach (var c in _children)
        {
            if (Matches(c.Name.ToString(), pattern)) return c;
            if (recursive && c.FindChild(pattern, true, owned) is { } found) return found;
        }
        return null!;
    }

    private static bool Matches(string name, string pattern) =>
        System.Text.RegularExpressions.Regex.IsMatch(name,
            "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");

    /// <summary>
    /// useUniquePath is ignored in this stub.
    /// </summary>
    public NodePath GetPathTo(Node node, bool useUniquePath = false)
    {
        var mine = Ancestry(this);
        var theirs = Ancestry(node);
        int common = 0;
        while (common < mine.Count && common < theirs.Count && mine[common] == theirs[common]) common++;
        var parts = new List<string>();
        for (int i = common; i < mine.Count; i++) parts.Add("..");
        for (int i = common; i < theirs.Count; i++) parts.Add(theirs[i].Name);
        return parts.Count == 0 ? "." : string.Join("/", parts);
    }

    private static List<Node> Ancestry(Node n)
    {
        var list = new List<Node>();
        for (Node? p = n; p != null; p = p._parent) list.Insert(0, p);
        return list;
    }

    /// <summary>
    /// Outside the tree this falls back to SceneTree.Current, whereas Godot prints an error and
    /// returns null.
    /// </summary>
    public SceneTree GetTree() => Tree ?? SceneTree.Current!;

    public Viewport GetViewport()
    {
        for (Node? p = this; p != null; p = p._parent)
            if (p is Viewport v) return v;
        return GetTree()?.Root!;
    }

    public bool IsInsideTree() => Tree != null;

    public void QueueFree() => SceneTree.Deferred.Enqueue(() => { if (!Freed) FreeCore(); });

    internal override void FreeCore()
    {
        _parent?.RemoveChild(this);
        MarkFreed();
    }

    private void MarkFreed()
    {
        Freed = true;
        foreach (var c in _children.ToArray()) c.MarkFreed();
    }

    /// <summary>Godot keeps sibling names unique by numbering a clash; an unnamed node takes its class name.</summary>
    private void MakeUniqueName(Node child)
    {
        string baseName = string.IsNullOrEmpty(child._name) ? child.GetType().Name : child._name.ToString();
        string name = baseName;
        for (int n = 2; _childNames.Contains(name); n++) name = baseName + n;
        child._name = name;
        _childNames.Add(name);
    }

    /// <summary>As in Godot, the whole subtree enters the tree first, then _Ready runs children first.</summary>
    internal void EnterTree(SceneTree tree)
    {
        PropagateEnter(tree);
        PropagateReady();
    }

    private void PropagateEnter(SceneTree tree)
    {
        Tree = tree;
        OnEnterTree();
        GD.Guard(() => tree.RaiseNodeAdded(this));
        foreach (var c in _children.ToArray())
            if (c._parent == this && c.Tree == null) c.PropagateEnter(tree);
    }

    private void PropagateReady()
    {
        foreach (var c in _children.ToArray())
            if (c._parent == this && c.Tree != null) c.PropagateReady();
        if (!_ready && Tree != null)
        {
            _ready = true;
            GD.Guard(_Ready);
        }
    }

    internal virtual void OnEnterTree() { }

    /// <summary>Children leave first, last child first, as in Godot.</summary>
    internal void ExitTree()
    {
        foreach (var c in _children.ToArray().Reverse())
            if (c.Tree != null) c.ExitTree();
        GD.Guard(_ExitTree);
        OnExitTree();
        Tree = null;
    }

    internal virtual void OnExitTree() { }

    internal void PropagateProcess(double delta)
    {
        // Only Disabled is checked here, and it skips the whole subtree. Godot resolves Inherit
        // from the parent, honours pausing, and still processes a child set to Always under a
        // disabled parent.
        if (Freed || Tree == null || ProcessMode == ProcessModeEnum.Disabled) return;
        try { _Process(delta); }
        catch (Exception e) { Console.Error.WriteLine($"ERROR: {e}"); }
        if (_children.Count == 0) return;
        foreach (var c in _children.ToArray())
            if (c._parent == this) c.PropagateProcess(delta);
    }

    /// <summary>Godot hands unhandled input to the deepest, last nodes first.</summary>
    internal bool PropagateUnhandledInput(InputEvent e)
    {
        for (int i = _children.Count - 1; i >= 0; i--)
        {
            if (i >= _children.Count) continue;
            if (_children[i].PropagateUnhandledInput(e)) return true;
        }
        if (Freed || Tree == null || ProcessMode == ProcessModeEnum.Disabled) return false;
        GD.Guard(() => _UnhandledInput(e));
        return GetViewport()?.InputHandled == true;
    }
}

public class Node3D : Node
{
    private Transform3D _transform = Transform3D.Identity;

    public bool Visible { get; set; } = true;
    public NodePath VisibilityParent { get; set; } = new();

    public Transform3D Transform
    {
        get => _transform;
        set => _transform = value;
    }

    public Vector3 Position
    {
        get => _transform.Origin;
        set => _transform.Origin = value;
    }

    public Vector3 Rotation
    {
        get => _transform.Basis.GetEuler();
        set => _transform.Basis = ScaledLocal(Basis.FromEuler(value), _transform.Basis.Scale);
    }

    public Vector3 RotationDegrees
    {
        get => Rotation * (180f / Mathf.Pi);
        set => Rotation = value * (Mathf.Pi / 180f);
    }

    public Vector3 Scale
    {
        get => _transform.Basis.Scale;
        set => _transform.Basis = ScaledLocal(_transform.Basis.Orthonormalized(), value);
    }

    private static Basis ScaledLocal(Basis b, Vector3 s) => new(b.X * s.X, b.Y * s.Y, b.Z * s.Z);

    private Node3D? Parent3D => GetParent() as Node3D;

    public Transform3D GlobalTransform
    {
        // This is computed from Node3D parents even outside the tree, where Godot reports an
        // error.
        get => Parent3D is { } p ? p.GlobalTransform * _transform : _transform;
        set => _transform = Parent3D is { } p ? p.GlobalTransform.AffineInverse() * value : value;
    }

    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set { var t = GlobalTransform; t.Origin = value; GlobalTransform = t; }
    }

    public Vector3 GlobalRotation
    {
        get => GlobalTransform.Basis.GetEuler();
        set { var t = GlobalTransform; t.Basis = ScaledLocal(Basis.FromEuler(value), t.Basis.Scale); GlobalTransform = t; }
    }

    public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        var t = GlobalTransform;
        var scale = Scale;
        t.Basis = Basis.LookingAt(target - t.Origin, up ?? Vector3.Up, useModelFront);
        GlobalTransform = t;
        Scale = scale;
    }

    public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        var t = GlobalTransform;
        t.Origin = position;
        GlobalTransform = t;
        LookAt(target, up, useModelFront);
    }

    internal bool IsVisibleInTree()
    {
        for (Node? n = this; n != null; n = n.GetParent())
            if (n is Node3D { Visible: false }) return false;
        return true;
    }
}

public class Camera3D : Node3D
{
    private bool _current;

    public float Fov { get; set; } = 75f;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000f;

    public bool Current
    {
        get => _current;
        set
        {
            _current = value;
            if (value && IsInsideTree()) GetViewport().Camera = this;
        }
    }

    public void MakeCurrent() => Current = true;

    internal override void OnEnterTree()
    {
        var vp = GetViewport();
        if (vp != null && (vp.Camera == null || _current)) { vp.Camera = this; _current = true; }
    }

    internal override void OnExitTree()
    {
        var vp = GetViewport();
        if (vp != null && vp.Camera == this) vp.Camera = null;
    }

    public bool IsPositionBehind(Vector3 worldPoint)
    {
        var t = GlobalTransform;
        Vector3 eyeDir = -t.Basis.Z.Normalized();
        return eyeDir.Dot(worldPoint - t.Origin) < Near;
    }

    /// <summary>Perspective projection with the vertical field of view kept, as Godot's default keep-height aspect.</summary>
    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        // Uses the window size, whereas Godot projects into the camera's viewport size.
        var size = DisplayServer.WindowGetSize();
        float w = size.X, h = size.Y;
        Vector3 p = GlobalTransform.AffineInverse() * worldPoint;
        float f = 1f / MathF.Tan(Fov * Mathf.Pi / 360f);
        float depth = -p.Z;
        if (depth == 0) depth = 1e-6f;
        float ndcX = p.X * f / (w / h) / depth;
        float ndcY = p.Y * f / depth;
        return new Vector2((ndcX * 0.5f + 0.5f) * w, (-ndcY * 0.5f + 0.5f) * h);
    }
}

public class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
    public bool Visible { get; set; } = true;
}
