using System.Runtime.CompilerServices;

namespace Peldevik.Timing.Tests;

internal static class TestEnvironment
{
    /// <summary>SettingsStore's folder (LocalApplicationData) lives in a fresh temporary folder.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("peldevik-").FullName);
}
