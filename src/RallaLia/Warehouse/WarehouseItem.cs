/*
 * Plain data shapes for the item catalog: a catalog file holds a schema version, a chronicle name
 * and its items, each item carries an id, names, aliases and classification fields, and ItemMatch
 * pairs a matched catalog item with the reason it was chosen and whether the match was
 * approximate.
 */
using System.Text.Json;

namespace RallaLia.Warehouse;

public sealed class WarehouseItem
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public List<string> Aliases { get; set; } = [];
    public string Grade { get; set; }
    public string Type { get; set; } = "etcitem";
    public string Subtype { get; set; }
    public bool? Stackable { get; set; }
    public bool Enabled { get; set; } = true;
    public string Icon { get; set; }
    /// <summary>Waluta — L2 trzyma ją w OSOBNYM oknie magazynu, nie w ustandardowych 80 slotach.</summary>
    public bool Currency { get; set; }
}

public sealed class WarehouseCatalogFile
{
    public int SchemaVersion { get; set; } = 1;
    public string Chronicle { get; set; } = "interlude";
    public List<WarehouseItem> Items { get; set; } = [];
}

/// <summary>Wynik dopasowania OCR → katalog.</summary>
public sealed record ItemMatch(WarehouseItem Item, string Reason, bool Approximate = false);
