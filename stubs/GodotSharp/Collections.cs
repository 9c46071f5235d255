// A stand-in for the Godot engine's C# API (Godot.Collections); it renders nothing.
namespace Godot.Collections;

public sealed class Array : List<Variant>, IDisposable
{
    public Error Resize(int newSize)
    {
        if (newSize < Count) RemoveRange(newSize, Count - newSize);
        while (Count < newSize) Add(default);
        return Error.Ok;
    }

    public void Dispose() { }
}

public sealed class Array<T> : List<T>
{
}

public sealed class Dictionary : Dictionary<Variant, Variant>, IDisposable
{
    public void Dispose() { }
}
