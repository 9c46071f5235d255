// A stand-in for the Godot engine's C# API (scene tree, viewport, engine and OS services); it renders nothing.
namespace Godot;

public class MainLoop : GodotObject
{
}

public class SceneTree : MainLoop
{
    public delegate void NodeAddedEventHandler(Node node);

    public class SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
    }

    /// <summary>The tree the frame loop runs; code that asks for a tree outside it gets this one.</summary>
    internal static SceneTree? Current;

    /// <summary>Deferred calls and queued frees, run at the end of each frame on the frame loop's thread; any thread may queue, as in Godot.</summary>
    internal static readonly System.Collections.Concurrent.ConcurrentQueue<Action> Deferred = new();

    private readonly List<SceneTreeTimer> _timers = new();

    internal Window Root { get; }
    internal int? ExitCode { get; private set; }

    public event NodeAddedEventHandler? NodeAdded;

    internal SceneTree()
    {
        Current = this;
        Root = new Window { Name = "root" };
        Root.EnterTree(this);
    }

    internal void RaiseNodeAdded(Node node) => NodeAdded?.Invoke(node);

    /// <summary>
    /// The three flags are ignored: every timer counts down by the raw frame delta passed to
    /// Iterate, whereas Godot honors pausing, physics-frame timing and time scale as these flags
    /// ask.
    /// </summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var t = new SceneTreeTimer { TimeLeft = timeSec };
        _timers.Add(t);
        return t;
    }

    public void Quit(int exitCode = 0) => ExitCode ??= exitCode;

    /// <summary>One frame in Godot's order: process_frame, _Process, timers, deferred calls and frees, drawing, frame_post_draw.</summary>
    internal void Iterate(double delta)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        EmitSignalCore(SignalName.ProcessFrame);
        Root.PropagateProcess(delta);
        Performance.ProcessTime = System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalSeconds;
        foreach (var t in _timers.ToArray())
        {
            t.TimeLeft -= delta;
            if (t.TimeLeft > 0) continue;
            _timers.Remove(t);
            GD.Guard(t.Fire);
        }
        FlushDeferred();
        CanvasItem.DrawQueued(Root);
        Engine.FramesDrawn++;
        RenderingServer.Singleton.EmitSignalCore(RenderingServer.SignalName.FramePostDraw);
        FlushDeferred();
    }

    internal static void FlushDeferred()
    {
        for (int guard = 0; guard < 100000 && Deferred.TryDequeue(out var call); guard++) GD.Guard(call);
    }
}

public class SceneTreeTimer : RefCounted
{
    public class SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    internal double TimeLeft;

    public event Action? Timeout;

    internal void Fire()
    {
        Timeout?.Invoke();
        EmitSignalCore(SignalName.Timeout);
    }
}

public class Viewport : Node
{
    public enum Msaa { Disabled = 0, Msaa2X = 1, Msaa4X = 2, Msaa8X = 3 }
    public enum Scaling3DModeEnum { Bilinear = 0, Fsr = 1, Fsr2 = 2, MetalfxSpatial = 3, MetalfxTemporal = 4 }
    public enum ScreenSpaceAAEnum { Disabled = 0, Fxaa = 1 }

    internal Camera3D? Camera;
    internal bool InputHandled;

    public Msaa Msaa3D { get; set; }
    public Scaling3DModeEnum Scaling3DMode { get; set; }
    public ScreenSpaceAAEnum ScreenSpaceAA { get; set; }
    public float Scaling3DScale { get; set; } = 1f;

    public Camera3D GetCamera3D() => Camera!;
    public ViewportTexture GetTexture() => new();
    /// <summary>
    /// Returns an empty Rid, unlike Godot, which gives the viewport's valid rendering-server RID.
    /// </summary>
    public Rid GetViewportRid() => new();

    public Rect2 GetVisibleRect()
    {
        var s = DisplayServer.WindowGetSize();
        return new Rect2(0, 0, s.X, s.Y);
    }

    public void SetInputAsHandled() => InputHandled = true;
}

public class Window : Viewport
{
}

public class Texture : Resource
{
}

public class Texture2D : Texture
{
    public virtual Image GetImage() => null!;
}

/// <summary>What the viewport shows: nothing is rendered, so its image is blank at the window's size.</summary>
public class ViewportTexture : Texture2D
{
    public override Image GetImage()
    {
        var s = DisplayServer.WindowGetSize();
        return Image.CreateEmpty(s.X, s.Y, false, Image.Format.Rgba8);
    }
}

public class PackedScene : Resource
{
    public enum GenEditState { Disabled = 0, Instance = 1, Main = 2, MainInherited = 3 }

    /// <summary>
    /// The scene file is never read: the result is a bare Node named after the resource, with no
    /// children, whereas Godot builds the saved node tree with its own root type.
    /// </summary>
    public Node Instantiate(GenEditState editState = GenEditState.Disabled) => new Node { Name = ResourceName };

    /// <summary>
    /// When a Node cannot be cast to T this returns null, while Godot's generic Instantiate throws
    /// an InvalidCastException.
    /// </summary>
    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (Instantiate(editState) as T)!;
}

public static class Engine
{
    internal static int FramesDrawn;
    internal static double Fps;

    public static int MaxFps { get; set; }
    public static int GetFramesDrawn() => FramesDrawn;
    public static double GetFramesPerSecond() => Fps;
}

public static class OS
{
    internal static string[] UserArgs = System.Array.Empty<string>();

    public static string[] GetCmdlineUserArgs() => (string[])UserArgs.Clone();
    public static string GetEnvironment(string variable) => System.Environment.GetEnvironmentVariable(variable) ?? "";
    /// <summary>
    /// Reports the .NET managed heap size from the garbage collector, not the engine's static
    /// memory as Godot does.
    /// </summary>
    public static ulong GetStaticMemoryUsage() => (ulong)GC.GetTotalMemory(false);
}

public static class Time
{
    /// <summary>
    /// Counts from when this class is initialized, not from engine start as Godot's ticks do.
    /// </summary>
    private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
    public static ulong GetTicksUsec() => (ulong)(Clock.ElapsedTicks * 1_000_000.0 / System.Diagnostics.Stopwatch.Frequency);
}

public static class DisplayServer
{
    public enum VSyncMode { Disabled = 0, Enabled = 1, Adaptive = 2, Mailbox = 3 }
    public enum WindowFlags { ResizeDisabled = 0, Borderless = 1, AlwaysOnTop = 2 }
    public enum WindowMode { Windowed = 0, Minimized = 1, Maximized = 2, Fullscreen = 3, ExclusiveFullscreen = 4 }

    private static Vector2I _windowSize = new(1280, 720);
    private static VSyncMode _vsync = VSyncMode.Enabled;

    /// <summary>
    /// Screen queries give fixed values, not the real display's refresh rate, scale and size as in
    /// Godot.
    /// </summary>
    public static float ScreenGetRefreshRate(int screen = -1) => 60f;
    public static float ScreenGetScale(int screen = -1) => 1f;
    public static Vector2I ScreenGetSize(int screen = -1) => new(1920, 1080);
    public static Vector2I WindowGetSize(int windowId = 0) => _windowSize;
    public static VSyncMode WindowGetVsyncMode(int windowId = 0) => _vsync;
    /// <summary>
    /// Window flags and window mode are accepted and dropped; Godot applies them to the window.
    /// </summary>
    public static void WindowSetFlag(WindowFlags flag, bool enabled, int windowId = 0) { }
    public static void WindowSetMode(WindowMode mode, int windowId = 0) { }
    public static void WindowSetSize(Vector2I size, int windowId = 0) => _windowSize = size;
    public static void WindowSetVsyncMode(VSyncMode vsyncMode, int windowId = 0) => _vsync = vsyncMode;
}

public static class Performance
{
    public enum Monitor
    {
        TimeFps = 0,
        TimeProcess = 1,
        MemoryStatic = 3,
        RenderTotalObjectsInFrame = 13,
        RenderTotalPrimitivesInFrame = 14,
        RenderTotalDrawCallsInFrame = 15,
        RenderVideoMemUsed = 16,
    }

    internal static double ProcessTime;

    /// <summary>
    /// Only these three monitors report anything; every other one, render counts included, gives
    /// zero, unlike Godot.
    /// </summary>
    public static double GetMonitor(Monitor monitor) => monitor switch
    {
        Monitor.TimeFps => Engine.Fps,
        Monitor.TimeProcess => ProcessTime,
        Monitor.MemoryStatic => OS.GetStaticMemoryUsage(),
        _ => 0,
    };
}

/// <summary>Maps res:// to the client folder and user:// to the per-user data folder named after the application.</summary>
internal static class ProjectPaths
{
    private static string? _res;
    private static string? _user;

    internal static string ResRoot
    {
        get => _res ??= FindProjectDir();
        set => _res = value;
    }

    internal static string UserRoot
    {
        get
        {
            if (_user != null) return _user;
            string data = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x
                ? x : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share");
            _user = Path.Combine(data, "godot", "app_userdata", AppName());
            Directory.CreateDirectory(_user);
            return _user;
        }
        set => _user = value;
    }

    internal static string Globalize(string path)
    {
        if (path.StartsWith("res://")) return Path.Combine(ResRoot, path[6..]);
        if (path.StartsWith("user://")) return Path.Combine(UserRoot, path[7..]);
        return path;
    }

    /// <summary>Reads a value of project.godot, e.g. ("application", "config/name").</summary>
    internal static string? Setting(string section, string key)
    {
        var file = Path.Combine(ResRoot, "project.godot");
        if (!File.Exists(file)) return null;
        var cfg = new ConfigFile();
        if (cfg.Load(file) != Error.Ok) return null;
        var v = cfg.GetValue(section, key);
        return v.Obj?.ToString();
    }

    private static string AppName() => Setting("application", "config/name") ?? "Godot";

    private static string FindProjectDir()
    {
        for (var dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "project.godot"))) return dir.FullName;
            var sub = Path.Combine(dir.FullName, "001_LORNEREXClient");
            if (File.Exists(Path.Combine(sub, "project.godot"))) return sub;
        }
        return Directory.GetCurrentDirectory();
    }
}

public static class ResourceLoader
{
    public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectPaths.Globalize(path));

    /// <summary>Loads what exists as an instance of the asked type (a shader keeps its text in Code); like Godot, reports and returns null otherwise.</summary>
    internal static Resource? Load(string path, Type type)
    {
        var file = ProjectPaths.Globalize(path);
        if (!File.Exists(file))
        {
            GD.PrintErr($"ERROR: Cannot open file '{path}'.\nERROR: Failed loading resource: {path}.");
            return null;
        }
        if (type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null || !typeof(Resource).IsAssignableFrom(type))
        {
            GD.PrintErr($"ERROR: No loader found for resource: {path} (expected type: {type.Name})");
            return null;
        }
        // The file's content is not parsed, so the instance holds the type's defaults, and each
        // call makes a new one, whereas Godot loads the saved data and by default returns its
        // cached instance.
        var res = (Resource)Activator.CreateInstance(type)!;
        res.ResourcePath = path;
        if (type.GetProperty("Code") is { PropertyType: var pt } code && pt == typeof(string))
            code.SetValue(res, File.ReadAllText(file));
        return res;
    }
}
