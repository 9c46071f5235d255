using System.Runtime.InteropServices;

namespace LORNEREX.Net;

/// <summary>Starts the dedicated server and keeps it up until Ctrl+C or SIGTERM.</summary>
public static class Program
{
    public static void Main(string[] args)
    {
        using var quit = new ManualResetEventSlim();
        // Cancelling the default handling lets Main return, so the servers and telemetry files
        // close cleanly.
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; quit.Set(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; quit.Set(); });
        using var server = DedicatedServer.Start(args);
        Console.WriteLine(server.Banner);
        quit.Wait();
    }
}
