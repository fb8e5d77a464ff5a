/*
 * Keeps one warehouse entry per item id and variant, loaded from and saved to a JSON file and
 * exportable as CSV. Load starts empty when the file is missing, and throws InvalidDataException
 * for an unreadable file, a schema version other than 1, a negative quantity, a blank name or a
 * repeated key. Apply records each accepted observation. Save and ToCsv both write entries in
 * NewestFirst order.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RallaLia.Warehouse;

public sealed record WarehouseEntry(int ItemId, string Name, long Quantity, string Variant, DateTime ConfirmedUtc);

public sealed class WarehouseInventoryFile
{
    public int SchemaVersion { get; set; } = 1;
    public List<WarehouseEntry> Entries { get; set; } = new();
}

public sealed class WarehouseInventory
{
    /// <summary>
    /// The key is the item id plus its variant text, so "+7" and unenhanced copies of one item are
    /// stored as separate entries.
    /// </summary>
    private readonly Dictionary<(int ItemId, string Variant), WarehouseEntry> _entries = new();
    public static string DefaultPath => Path.Combine(AppPaths.DataDirectory, "warehouse_inventory.json");
    public IReadOnlyCollection<WarehouseEntry> Entries => _entries.Values;
    /// <summary>
    /// Orders by confirmation time, latest first. Ties are broken by name ignoring case, then by
    /// variant with the default string comparer.
    /// </summary>
    public IEnumerable<WarehouseEntry> NewestFirst =>
        Entries.OrderByDescending(e => e.ConfirmedUtc).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Variant);

    public static WarehouseInventory Load(string path)
    {
        var result = new WarehouseInventory();
        if (!File.Exists(path)) return result;
        var file = JsonSerializer.Deserialize<WarehouseInventoryFile>(File.ReadAllText(path), WarehouseCatalog.JsonOptions)
            ?? throw new InvalidDataException("Nie można odczytać zapisanych wyników Warehouse.");
        if (file.SchemaVersion != 1 || file.Entries.Any(e => e.Quantity < 0 || string.IsNullOrWhiteSpace(e.Name)))
            throw new InvalidDataException("Nieprawidłowy plik wyników Warehouse.");
        foreach (var entry in file.Entries)
        {
            // A second entry with the same item id and variant makes the whole load fail rather
            // than keeping either entry.
            if (!result._entries.TryAdd((entry.ItemId, entry.Variant), entry))
                throw new InvalidDataException("Powtórzone pozycje w pliku Warehouse.");
        }
        return result;
    }

    public bool Apply(WarehouseObservation observation, DateTime utcNow)
    {
        if (observation.Quantity < 0) throw new ArgumentOutOfRangeException(nameof(observation));
        var key = (observation.Item.Id, observation.Variant);
        // When the same quantity and name are already stored, Apply returns false and keeps the
        // old confirmation time. For example, stored 5 then observed 5 gives false, while observed
        // 7 replaces the entry with utcNow and gives true.
        if (_entries.TryGetValue(key, out var existing) && existing.Quantity == observation.Quantity && existing.Name == observation.Item.Name)
            return false;
        _entries[key] = new WarehouseEntry(observation.Item.Id, observation.Item.Name, observation.Quantity, observation.Variant, utcNow);
        return true;
    }

    public void Clear() => _entries.Clear();

    public void Save(string path)
    {
        WarehouseStorage.WriteAtomic(path, new WarehouseInventoryFile { Entries = NewestFirst.ToList() });
    }

    public string ToCsv()
    {
        // Every text field is quoted and inner quotes are doubled, so a"b is written as "a""b".
        static string Escape(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder("item_id,name,variant,quantity,confirmed_utc\r\n");
        // Quantity uses the invariant culture and the date uses round-trip "O" format, so the
        // output does not depend on the machine's locale.
        foreach (var item in NewestFirst)
            sb.AppendLine($"{item.ItemId},{Escape(item.Name)},{Escape(item.Variant)},{item.Quantity.ToString(CultureInfo.InvariantCulture)},{item.ConfirmedUtc.ToString("O", CultureInfo.InvariantCulture)}");
        return sb.ToString();
    }
}
