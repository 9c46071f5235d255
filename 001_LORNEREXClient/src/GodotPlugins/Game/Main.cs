using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;

namespace GodotPlugins.Game;

/// <summary>The entry point Godot calls to start this assembly: installs the Godot DLL import resolver,
/// initializes the native interop functions, creates the managed callbacks and registers the scripts
/// found in this assembly.</summary>
[SuppressMessage("ReSharper", "UnusedType.Global")]
internal static class Main
{
    /// <summary>
    /// Godot looks up this exported name to start the assembly, so the entry point string must not
    /// change. It runs from native code, so no exception may escape; every failure is turned into a
    /// false return.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
    [SuppressMessage("ReSharper", "RedundantAssignment")]
    [SuppressMessage("ReSharper", "UnusedParameter.Local")]
    private static godot_bool InitializeFromGameProject(IntPtr godotDllHandle, IntPtr outManagedCallbacks,
        IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
    {
        try
        {
            // The resolver must be installed before any Godot interop call, because later steps
            // call into the Godot native library.
            DllImportResolver resolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;
            NativeLibrary.SetDllImportResolver(typeof(GodotObject).Assembly, resolver);
            // Native functions are initialized before the managed callbacks and script lookup,
            // which depend on them.
            NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);
            ManagedCallbacks.Create(outManagedCallbacks);
            ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);
            return godot_bool.True;
        }
        catch (Exception e)
        {
            // Errors go to stderr because a throw across the unmanaged boundary cannot be caught
            // by the caller.
            Console.Error.WriteLine(e);
            return false.ToGodotBool();
        }
    }
}
