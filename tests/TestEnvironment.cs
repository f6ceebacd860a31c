using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

// The engine and the settings share one data folder: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Peldevik.Timing.Tests;

internal static class TestEnvironment
{
    /// <summary>SettingsStore's folder (LocalApplicationData) lives in a fresh temporary folder.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("peldevik-").FullName);

    /// <summary>A loopback TCP port nothing listens on.</summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
