// A stand-in for the `godot` executable: it loads the client assembly, runs its scene tree at 60 frames a
// second with no window, and renders nothing. A person's input comes as lines on standard input.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using Godot;
using Godot.NativeInterop;

namespace GodotHost;

/// <summary>
/// Usage: godot [--path DIR] [--resolution WxH] [res://path/Script.cs | Full.Class.Name] [-- user flags].
/// The project is the folder holding project.godot (default: 001_LORNEREXClient found above the working
/// directory); the root class defaults to LORNEREX.Client.Main.
/// </summary>
internal static class Program
{
    private const string DefaultRoot = "LORNEREX.Client.Main";

    private static readonly ConcurrentQueue<string> Lines = new();
    private static readonly List<Action> NextFrame = new();

    private static int Main(string[] argv)
    {
        int sep = Array.IndexOf(argv, "--");
        string[] engineArgs = sep < 0 ? argv : argv[..sep];
        OS.UserArgs = sep < 0 ? Array.Empty<string>() : argv[(sep + 1)..];

        string? rootArg = null;
        for (int i = 0; i < engineArgs.Length; i++)
        {
            string a = engineArgs[i];
            if (a == "--path" && i + 1 < engineArgs.Length) ProjectPaths.ResRoot = Path.GetFullPath(engineArgs[++i]);
            else if (a == "--resolution" && i + 1 < engineArgs.Length && ParseSize(engineArgs[++i]) is { } size) DisplayServer.WindowSetSize(size);
            else if (!a.StartsWith('-') && rootArg == null) rootArg = a;
        }

        string projectDir = ProjectPaths.ResRoot;
        if (!File.Exists(Path.Combine(projectDir, "project.godot")))
        {
            Console.Error.WriteLine($"ERROR: No project.godot found in {projectDir} (use --path).");
            return 1;
        }
        var project = new ConfigFile();
        project.Load(Path.Combine(projectDir, "project.godot"));
        string asmName = (string)project.GetValue("dotnet", "project/assembly_name", "LORNEREX.Client");

        string? dll = FindClientDll(projectDir, asmName);
        if (dll == null)
        {
            Console.Error.WriteLine($"ERROR: {asmName}.dll not found under {Path.Combine(projectDir, "bin")}; build the client first.");
            return 1;
        }
        string dllDir = Path.GetDirectoryName(dll)!;
        AssemblyLoadContext.Default.Resolving += (ctx, name) =>
        {
            string p = Path.Combine(dllDir, name.Name + ".dll");
            return File.Exists(p) ? ctx.LoadFromAssemblyPath(p) : null;
        };
        Assembly client = AssemblyLoadContext.Default.LoadFromAssemblyPath(dll);
        if (!InitGameAssembly(client)) return 1;

        var tree = new SceneTree();
        foreach (var (name, path) in Autoloads(projectDir))
        {
            var type = ResolveScript(client, path);
            // An autoload that points at a scene file finds no class here and is skipped with an
            // error, whereas Godot instances autoload scenes as well as scripts.
            if (type == null) { Console.Error.WriteLine($"ERROR: Autoload {name}: no class for {path}."); continue; }
            var node = (Node)Activator.CreateInstance(type)!;
            node.Name = name;
            tree.Root.AddChild(node);
        }

        // With no root argument this stub takes a fixed class name, whereas Godot starts the
        // run/main_scene set in project.godot.
        var rootType = rootArg == null ? client.GetType(DefaultRoot) : ResolveScript(client, rootArg);
        if (rootType == null)
        {
            Console.Error.WriteLine($"ERROR: No root class for {rootArg ?? DefaultRoot}.");
            return 1;
        }
        tree.Root.AddChild((Node)Activator.CreateInstance(rootType)!);

        // Godot reads no input from standard input; here the only input is these lines, queued by
        // a background thread and applied by Run at most one a frame.
        new Thread(ReadStdin) { IsBackground = true, Name = "stdin" }.Start();
        int code = Run(tree);
        Console.Out.Flush();
        System.Environment.Exit(code);
        return code;
    }

    /// <summary>Calls the exported entry godotsharp_game_main_init the way the engine does: through an unmanaged pointer.</summary>
    private static unsafe bool InitGameAssembly(Assembly client)
    {
        var method = client.GetType("GodotPlugins.Game.Main")?.GetMethod("InitializeFromGameProject", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
        if (method == null)
        {
            Console.Error.WriteLine("ERROR: GodotPlugins.Game.Main.InitializeFromGameProject not found in the client assembly.");
            return false;
        }
        var init = (delegate* unmanaged<IntPtr, IntPtr, IntPtr, int, godot_bool>)method.MethodHandle.GetFunctionPointer();
        if (init(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0) == godot_bool.True) return true;
        Console.Error.WriteLine("ERROR: The client's init entry failed.");
        return false;
    }

    private static string? FindClientDll(string projectDir, string asmName)
    {
        string file = asmName + ".dll";
        string beside = Path.Combine(AppContext.BaseDirectory, file);
        if (File.Exists(beside)) return beside;
        string bin = Path.Combine(projectDir, "bin");
        if (!Directory.Exists(bin)) return null;
        return Directory.EnumerateFiles(bin, file, SearchOption.AllDirectories)
            .Where(p => !p.Split(Path.DirectorySeparatorChar).Contains("ref"))
            .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
    }

    /// <summary>The [autoload] entries in file order; a leading * marks a singleton node, which is all this host makes.</summary>
    private static IEnumerable<(string Name, string Path)> Autoloads(string projectDir)
    {
        bool inSection = false;
        foreach (var raw in File.ReadAllLines(Path.Combine(projectDir, "project.godot")))
        {
            string line = raw.Trim();
            if (line.StartsWith('[')) { inSection = line == "[autoload]"; continue; }
            int eq = line.IndexOf('=');
            if (!inSection || eq <= 0) continue;
            yield return (line[..eq].Trim(), line[(eq + 1)..].Trim().Trim('"').TrimStart('*'));
        }
    }

    /// <summary>A res://….cs path names the class declared in that file (namespace from the file, class from the file name); anything else is a full class name.</summary>
    private static Type? ResolveScript(Assembly client, string script)
    {
        if (!script.EndsWith(".cs")) return client.GetType(script);
        string className = Path.GetFileNameWithoutExtension(script);
        string file = ProjectPaths.Globalize(script);
        if (File.Exists(file) && Regex.Match(File.ReadAllText(file), @"^\s*namespace\s+([\w.]+)", RegexOptions.Multiline) is { Success: true } m
            && client.GetType(m.Groups[1].Value + "." + className) is { } exact)
            return exact;
        return client.GetTypes().FirstOrDefault(t => t.Name == className && typeof(Node).IsAssignableFrom(t));
    }

    private static Vector2I? ParseSize(string s)
    {
        var p = s.Split('x');
        return p.Length == 2 && int.TryParse(p[0], out int w) && int.TryParse(p[1], out int h) ? new Vector2I(w, h) : null;
    }

    private static int Run(SceneTree tree)
    {
        // Frames are held to 60 a second by sleeping, with no window, vsync or rendering, whereas
        // Godot paces frames by its vsync and max_fps settings and draws each one.
        const double frame = 1.0 / 60;
        var clock = Stopwatch.StartNew();
        double last = clock.Elapsed.TotalSeconds - frame, next = clock.Elapsed.TotalSeconds, fpsStart = 0;
        int fpsFrames = 0;
        while (tree.ExitCode == null)
        {
            foreach (var a in NextFrame.ToArray()) { NextFrame.Remove(a); a(); }
            if (Lines.TryDequeue(out var line)) Apply(tree, line);

            double now = clock.Elapsed.TotalSeconds;
            tree.Iterate(now - last);
            last = now;

            fpsFrames++;
            if (now - fpsStart >= 1)
            {
                Engine.Fps = fpsFrames / (now - fpsStart);
                fpsStart = now;
                fpsFrames = 0;
            }
            next += frame;
            double wait = next - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            else if (wait < -frame) next = clock.Elapsed.TotalSeconds;
        }
        foreach (var n in tree.Root.Children.Reverse().ToArray()) tree.Root.RemoveChild(n);
        SceneTree.FlushDeferred();
        return tree.ExitCode.Value;
    }

    private static void ReadStdin()
    {
        try
        {
            while (Console.In.ReadLine() is { } line) Lines.Enqueue(line);
        }
        catch (IOException) { }
    }

    /// <summary>Applies one line of input; one line a frame, so each action sees a frame before the next.</summary>
    private static void Apply(SceneTree tree, string line)
    {
        var parts = line.Trim().Split(' ', 2);
        string cmd = parts[0], rest = parts.Length > 1 ? parts[1] : "";
        switch (cmd)
        {
            case "":
                break;
            case "press":
                var button = Visible<Button>(tree).FirstOrDefault(b => b is not OptionButton && b.Text.StartsWith(rest, StringComparison.Ordinal));
                if (button != null) button.Click();
                else Console.Error.WriteLine($"[godot] no visible button starting with '{rest}'");
                break;
            case "type":
                var typeArgs = rest.Split(' ', 2);
                if (Nth<LineEdit>(tree, typeArgs[0]) is { } edit) edit.Text = typeArgs.Length > 1 ? typeArgs[1] : "";
                break;
            case "pick":
                var pickArgs = rest.Split(' ');
                if (Nth<OptionButton>(tree, pickArgs[0]) is { } option && pickArgs.Length > 1 && int.TryParse(pickArgs[1], out int item))
                {
                    if (item >= 0 && item < option.ItemCount) option.Pick(item);
                    else Console.Error.WriteLine($"[godot] option {pickArgs[0]} has no item {item}");
                }
                break;
            case "slide":
                var slideArgs = rest.Split(' ');
                if (Nth<Slider>(tree, slideArgs[0]) is { } slider && slideArgs.Length > 1
                    && double.TryParse(slideArgs[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                {
                    double before = slider.Value;
                    slider.Value = v;
                    slider.EndDrag(slider.Value != before);
                }
                break;
            case "key":
                if (ParseKey(rest) is { } tap)
                {
                    SendKey(tap, true);
                    NextFrame.Add(() => SendKey(tap, false));
                }
                break;
            case "hold":
                if (ParseKey(rest) is { } hold) SendKey(hold, true);
                break;
            case "release":
                if (ParseKey(rest) is { } release) SendKey(release, false);
                break;
            case "mouse":
                var d = rest.Split(' ');
                if (d.Length == 2 && float.TryParse(d[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float dx)
                    && float.TryParse(d[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float dy))
                    Input.ParseInputEvent(new InputEventMouseMotion { Relative = new Vector2(dx, dy) });
                break;
            case "click":
                if (Enum.TryParse<MouseButton>(rest, true, out var mb) && mb is MouseButton.Left or MouseButton.Right or MouseButton.Middle)
                {
                    Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = mb, Pressed = true });
                    NextFrame.Add(() => Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = mb, Pressed = false }));
                }
                else Console.Error.WriteLine($"[godot] unknown mouse button '{rest}'");
                break;
            case "wheel":
                var wheel = rest == "up" ? MouseButton.WheelUp : rest == "down" ? MouseButton.WheelDown : MouseButton.None;
                if (wheel == MouseButton.None) { Console.Error.WriteLine($"[godot] unknown wheel direction '{rest}'"); break; }
                Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = wheel, Pressed = true });
                Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = wheel, Pressed = false });
                break;
            case "tree":
                PrintTree(tree.Root, 0);
                Console.Out.Flush();
                break;
            case "quit":
                tree.Quit(0);
                break;
            default:
                Console.Error.WriteLine($"[godot] unknown input line '{line}'");
                break;
        }
    }

    private static Key? ParseKey(string name)
    {
        name = name.Trim();
        if (name.Length == 1 && char.IsDigit(name[0])) name = "Key" + name;
        if (Enum.TryParse<Key>(name, true, out var key) && !int.TryParse(name, out _)) return key;
        Console.Error.WriteLine($"[godot] unknown key '{name}'");
        return null;
    }

    private static void SendKey(Key key, bool pressed) =>
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = pressed });

    private static T? Nth<T>(SceneTree tree, string index) where T : Node
    {
        var all = Visible<T>(tree).ToList();
        if (int.TryParse(index, out int n) && n >= 0 && n < all.Count) return all[n];
        Console.Error.WriteLine($"[godot] no visible {typeof(T).Name} number {index} ({all.Count} visible)");
        return null;
    }

    /// <summary>The nodes of a type that are on screen, in tree order; a hidden item hides its subtree.</summary>
    private static IEnumerable<T> Visible<T>(SceneTree tree) where T : Node
    {
        var stack = new Stack<Node>();
        stack.Push(tree.Root);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            if (Hidden(n)) continue;
            if (n is T t) yield return t;
            for (int i = n.Children.Count - 1; i >= 0; i--) stack.Push(n.Children[i]);
        }
    }

    private static bool Hidden(Node n) => n is CanvasItem { Visible: false } or CanvasLayer { Visible: false } or Node3D { Visible: false };

    private static void PrintTree(Node n, int depth)
    {
        if (Hidden(n)) return;
        string line = new string(' ', depth * 2) + n.Name + " (" + n.GetType().Name + ")";
        line += n switch
        {
            Label l => $" text=\"{l.Text}\"",
            Button b => $" text=\"{b.Text}\"",
            LineEdit e => $" text=\"{e.Text}\"",
            Godot.Range r => $" value={r.Value.ToString("G15", CultureInfo.InvariantCulture)}",
            _ => "",
        };
        Console.WriteLine(line);
        foreach (var c in n.Children.ToArray()) PrintTree(c, depth + 1);
    }
}
