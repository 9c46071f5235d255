// A stand-in for the Godot engine's C# API (the bootstrap that GodotPlugins/Game/Main.cs calls); it renders nothing and binds to no native library.
using System.Reflection;
using System.Runtime.InteropServices;

namespace Godot.NativeInterop
{
    public enum godot_bool : byte { False = 0, True = 1 }

    public static class GodotBoolExtensions
    {
        public static godot_bool ToGodotBool(this bool @bool) => @bool ? godot_bool.True : godot_bool.False;
    }

    /// <summary>There is no native Godot library here, so nothing is resolved and the default search applies.</summary>
    public class GodotDllImportResolver
    {
        public GodotDllImportResolver(IntPtr internalHandle) { }

        public IntPtr OnResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath) => IntPtr.Zero;
    }

    public static class NativeFuncs
    {
        public static void Initialize(IntPtr unmanagedCallbacks, int unmanagedCallbacksSize) { }
    }
}

namespace Godot.Bridge
{
    public struct ManagedCallbacks
    {
        public static void Create(IntPtr outManagedCallbacks) { }
    }

    public static class ScriptManagerBridge
    {
        /// <summary>The assemblies whose scripts were registered; the host resolves autoload and root classes in them.</summary>
        internal static readonly List<Assembly> ScriptAssemblies = new();

        public static void LookupScriptsInAssembly(Assembly assembly)
        {
            if (!ScriptAssemblies.Contains(assembly)) ScriptAssemblies.Add(assembly);
        }
    }
}
