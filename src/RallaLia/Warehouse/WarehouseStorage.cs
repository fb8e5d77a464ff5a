using System.Text;
using System.Text.Json;

namespace RallaLia.Warehouse;

/// <summary>
/// Writes warehouse files without leaving a half-written file behind.
/// Writes to a sibling <c>.tmp</c> and moves it into place once written, so the previous
/// file remains whole if the process dies mid-write.
/// </summary>
public static class WarehouseStorage
{
    public static void WriteAtomic<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temporary file sits beside the target. A leftover one from an earlier run is simply
        // overwritten.
        var temp = path + ".tmp";
        // UTF-8 without a byte order mark.
        File.WriteAllText(temp, JsonSerializer.Serialize(value, WarehouseCatalog.JsonOptions), new UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
    }
}
