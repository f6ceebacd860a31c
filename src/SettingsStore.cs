using System.IO;
using System.Text.Json;

namespace Peldevik.Timing;

public static class SettingsStore
{
    internal static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELDEVIK", "Timing");
    private static string FilePath => Path.Combine(DirectoryPath, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            // A missing file or a JSON "null" both give default settings.
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings() : new AppSettings();
        }
        catch
        {
            // A file that does not read is kept as settings.json.bak, so the next save does not
            // lose the archived sessions and settings it holds.
            if (File.Exists(FilePath)) File.Copy(FilePath, FilePath + ".bak", true);
            return new AppSettings();
        }
    }

    public static void Save(AppSettings value)
    {
        // Creates the folder on first save; it is a no-op when the folder already exists.
        Directory.CreateDirectory(DirectoryPath);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
    }
}
