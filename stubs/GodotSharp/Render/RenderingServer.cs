// A stand-in for the Godot engine's C# API (RenderingServer); it renders nothing.
#nullable disable
namespace Godot;

/// <summary>The object behind RenderingServer.Singleton; the frame driver emits FramePostDraw on it.</summary>
public class RenderingServerInstance : GodotObject
{
}

/// <summary>Takes render settings and measures nothing: every counter reports what was drawn, which is nothing.</summary>
public static class RenderingServer
{
    public enum RenderingInfo { TotalPrimitivesInFrame = 1, TotalDrawCallsInFrame = 2, VideoMemUsed = 5 }
    public enum ShadowQuality { Hard = 0, SoftLow = 2, SoftMedium = 3 }

    public class SignalName
    {
        public static readonly StringName FramePostDraw = "frame_post_draw";
    }

    public static RenderingServerInstance Singleton { get; } = new();

    public static ulong GetRenderingInfo(RenderingInfo info) => 0;
    public static string GetCurrentRenderingDriverName() => "none";
    public static string GetVideoAdapterName() => "none";
    public static void DirectionalShadowAtlasSetSize(int size, bool is16Bits) { }
    public static void DirectionalSoftShadowFilterSetQuality(ShadowQuality quality) { }
    public static void ViewportSetMeasureRenderTime(Rid viewport, bool enable) { }
    public static double ViewportGetMeasuredRenderTimeCpu(Rid viewport) => 0;
    public static double ViewportGetMeasuredRenderTimeGpu(Rid viewport) => 0;
}
