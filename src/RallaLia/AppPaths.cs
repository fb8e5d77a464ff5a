namespace RallaLia;

/// <summary>Ścieżki plików aplikacji: wszystko w folderze data/ obok programu.</summary>
public static class AppPaths
{
    public static string DataDirectory => Path.Combine(AppContext.BaseDirectory, "data");
    public static string SettingsPath => Path.Combine(DataDirectory, "settings.json");
    public static string PartyCpPath => Path.Combine(DataDirectory, "party_cp.json");
    public static string DebugCropsDirectory => Path.Combine(DataDirectory, "debug_crops");
    public static string ModelsV5Directory => Path.Combine(DataDirectory, "models", "v5");

    /// <summary>Plik z data/, a gdy go nie ma — plik o tej nazwie obok programu (jeśli istnieje).</summary>
    public static string ResolveConfigFile(string path, string fileName)
    {
        if (File.Exists(path))
            return path;
        var besideProgram = Path.Combine(AppContext.BaseDirectory, fileName);
        return File.Exists(besideProgram) ? besideProgram : path;
    }
}
