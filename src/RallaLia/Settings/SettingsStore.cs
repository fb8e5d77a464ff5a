/*
 * Loads and saves AppSettings as indented camelCase JSON, with AppPaths supplying the locations.
 * Load never throws: a missing file, unreadable or malformed JSON, or a null result all give a
 * fresh AppSettings with defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RallaLia.Settings;

public static class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string SettingsPath => AppPaths.SettingsPath;

    public static AppSettings Load()
    {
        try
        {
            // Load reads whatever path ResolveConfigFile picks, while Save always writes
            // SettingsPath directly.
            var path = AppPaths.ResolveConfigFile(SettingsPath, "settings.json");
            if (!File.Exists(path))
                return new AppSettings();
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        // Unlike Load, Save lets I/O and serialization exceptions reach the caller.
        Directory.CreateDirectory(AppPaths.DataDirectory);
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(SettingsPath, json);
    }
}
