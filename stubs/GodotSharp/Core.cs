// A stand-in for the Godot engine's C# API (objects, signals, variants, collections); it renders nothing.
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("godot")]

namespace Godot;

public enum Error
{
    Ok = 0,
    Failed = 1,
    Unavailable = 2,
    FileNotFound = 7,
    FileCantOpen = 12,
    FileCantWrite = 13,
    FileCorrupt = 16,
    InvalidParameter = 31,
    ParseError = 43,
}

public class GodotObject : IDisposable
{
    private Dictionary<string, List<Action<Variant[]>>>? _signalWaiters;
    private Dictionary<string, Variant>? _setValues;
    internal bool Freed;

    public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance.Freed;

    public virtual void _Notification(int what) { }

    public void Free() => FreeCore();

    internal virtual void FreeCore() => Freed = true;

    /// <summary>Sets a C# property of that name when there is one; other names (engine parameters) are only kept.</summary>
    public void Set(StringName property, Variant value)
    {
        var prop = GetType().GetProperty(property.ToString(), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (prop != null && prop.CanWrite) prop.SetValue(this, value.ConvertTo(prop.PropertyType));
        else (_setValues ??= new())[property.ToString()] = value;
    }

    /// <summary>Queues a call of the named method for the end of the frame, like Godot's deferred calls.</summary>
    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        SceneTree.Deferred.Enqueue(() => CallByName(method.ToString(), args));
        return default;
    }

    internal void CallByName(string method, Variant[] args)
    {
        if (Freed) return;
        foreach (var m in GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            if (m.Name != method || m.GetParameters().Length != args.Length) continue;
            var ps = m.GetParameters();
            var values = new object?[args.Length];
            for (var i = 0; i < args.Length; i++) values[i] = args[i].ConvertTo(ps[i].ParameterType);
            m.Invoke(this, values);
            return;
        }
        GD.PrintErr($"ERROR: Method '{method}' not found on {GetType().Name}.");
    }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal);

    /// <summary>Runs once on the next emission of the signal; awaiters use this.</summary>
    internal void OnceOnSignal(StringName signal, Action<Variant[]> action)
    {
        _signalWaiters ??= new();
        if (!_signalWaiters.TryGetValue(signal.ToString(), out var list)) _signalWaiters[signal.ToString()] = list = new();
        list.Add(action);
    }

    internal void EmitSignalCore(StringName signal, params Variant[] args)
    {
        if (_signalWaiters == null || !_signalWaiters.TryGetValue(signal.ToString(), out var list) || list.Count == 0) return;
        var run = list.ToArray();
        list.Clear();
        foreach (var a in run) GD.Guard(() => a(args));
    }

    /// <summary>
    /// Dispose only suppresses finalization here and releases nothing, unlike Godot, where
    /// disposing the wrapper lets go of its native engine object.
    /// </summary>
    public void Dispose() { GC.SuppressFinalize(this); }
}

public class RefCounted : GodotObject
{
}

public class Resource : RefCounted
{
    public string ResourceName { get; set; } = "";
    internal string ResourcePath { get; set; } = "";

    /// <summary>
    /// The subresources flag is ignored and the copy is a shallow member-wise clone, so
    /// reference-typed fields stay shared with the original, unlike Godot, which also duplicates
    /// subresources when the flag is true.
    /// </summary>
    public virtual Resource Duplicate(bool subresources = false) => (Resource)MemberwiseClone();
}

public struct Rid : IEquatable<Rid>
{
    /// <summary>
    /// Every Rid equals every other and all hash to zero in this stub, unlike Godot, where a Rid
    /// compares and hashes by its id.
    /// </summary>
    public readonly bool Equals(Rid other) => true;
    public override readonly bool Equals(object? obj) => obj is Rid;
    public override readonly int GetHashCode() => 0;
}

public sealed class StringName : IDisposable, IEquatable<StringName?>
{
    private readonly string _name;

    public StringName() => _name = "";
    public StringName(string name) => _name = name ?? "";

    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string(StringName from) => from?._name ?? "";

    public static bool operator ==(StringName? left, StringName? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(StringName? left, StringName? right) => !(left == right);

    public bool Equals(StringName? other) => other is not null && other._name == _name;
    public override bool Equals(object? obj) => obj is StringName s && Equals(s);
    public override int GetHashCode() => _name.GetHashCode();
    public override string ToString() => _name;
    public void Dispose() { }
}

public sealed class NodePath : IDisposable, IEquatable<NodePath?>
{
    private readonly string _path;

    public NodePath() => _path = "";
    public NodePath(string path) => _path = path ?? "";

    public static implicit operator NodePath(string from) => new(from);
    public static implicit operator string(NodePath from) => from?._path ?? "";

    public bool Equals(NodePath? other) => other is not null && other._path == _path;
    public override bool Equals(object? obj) => obj is NodePath p && Equals(p);
    public override int GetHashCode() => _path.GetHashCode();
    public override string ToString() => _path;
    public void Dispose() { }
}

/// <summary>A boxed value; the conversions are those the client uses.</summary>
public readonly struct Variant : IEquatable<Variant>
{
    internal readonly object? Obj;

    private Variant(object? obj) => Obj = obj;

    internal static Variant From(object? obj) => new(obj);

    public static implicit operator Variant(bool from) => new(from);
    public static implicit operator Variant(int from) => new((long)from);
    public static implicit operator Variant(float from) => new((double)from);
    public static implicit operator Variant(double from) => new(from);
    public static implicit operator Variant(string from) => new(from);
    public static implicit operator Variant(Vector2 from) => new(from);
    public static implicit operator Variant(Color from) => new(from);
    public static implicit operator Variant(GodotObject from) => new(from);
    public static implicit operator Variant(Collections.Dictionary from) => new(from);
    public static implicit operator Variant(Vector3[] from) => new(from);
    public static implicit operator Variant(Color[] from) => new(from);
    public static implicit operator Variant(int[] from) => new(from);
    public static implicit operator Variant(float[] from) => new(from);

    public static explicit operator double(Variant from) => Convert.ToDouble(from.Obj ?? 0, CultureInfo.InvariantCulture);
    public static explicit operator int(Variant from) => from.Obj is string s ? int.Parse(s, CultureInfo.InvariantCulture) : Convert.ToInt32(from.Obj ?? 0, CultureInfo.InvariantCulture);
    public static explicit operator string(Variant from) => from.Obj == null ? null! : from.ToString();

    internal object? ConvertTo(Type type)
    {
        if (Obj == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(Obj)) return Obj;
        if (type == typeof(Variant)) return this;
        if (type == typeof(string)) return ToString();
        if (type == typeof(StringName)) return new StringName(ToString());
        if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(Obj, CultureInfo.InvariantCulture));
        return Convert.ChangeType(Obj, type, CultureInfo.InvariantCulture);
    }

    public bool Equals(Variant other) => Equals(Obj, other.Obj);
    public override bool Equals(object? obj) => obj is Variant v && Equals(v);
    public override int GetHashCode() => Obj?.GetHashCode() ?? 0;

    public override string ToString() => Obj switch
    {
        null => "<null>",
        bool b => b ? "true" : "false",
        double d => d.ToString(CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => Obj.ToString() ?? "",
    };
}

public interface IAwaiter<out TResult> : INotifyCompletion
{
    bool IsCompleted { get; }
    TResult GetResult();
}

public interface IAwaitable<out TResult>
{
    IAwaiter<TResult> GetAwaiter();
}

/// <summary>Completes on the next emission of the signal; the continuation runs on the frame loop's thread.</summary>
public class SignalAwaiter : IAwaiter<Variant[]>, IAwaitable<Variant[]>
{
    private Variant[] _result = System.Array.Empty<Variant>();
    private Action? _continuation;
    private bool _completed;

    public SignalAwaiter(GodotObject source, StringName signal)
    {
        source.OnceOnSignal(signal, args =>
        {
            _result = args;
            _completed = true;
            var c = _continuation;
            _continuation = null;
            c?.Invoke();
        });
    }

    public bool IsCompleted => _completed;
    public Variant[] GetResult() => _result;
    public IAwaiter<Variant[]> GetAwaiter() => this;

    public void OnCompleted(Action continuation)
    {
        if (_completed) continuation();
        else _continuation = continuation;
    }
}

public static class GD
{
    public static void Print(string what) => Console.WriteLine(what);
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what.Select(o => o?.ToString())));
    public static void PrintErr(string what) => Console.Error.WriteLine(what);

    public static T Load<T>(string path) where T : class => (ResourceLoader.Load(path, typeof(T)) as T)!;

    /// <summary>Godot reports an exception thrown by a script callback and carries on with the frame.</summary>
    internal static void Guard(Action action)
    {
        try { action(); }
        catch (Exception e) { Console.Error.WriteLine($"ERROR: {e}"); }
    }
}
