/*
 * Plain settings classes with public get/set properties and default values, grouped under
 * AppSettings, which nests the OCR, warehouse, party region and Kuznia sections. SettingsStore
 * turns this graph into JSON and back. Property initializers supply the defaults for any key or
 * section missing from a loaded file, because the deserializer only sets the keys it finds.
 */
namespace RallaLia.Settings;

public sealed class PartyRegionSettings
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

public sealed class WarehouseSettings
{
    /// <summary>
    /// The warehouse keeps its own interval, monitor and capture rectangle, separate from the
    /// top-level IntervalSeconds and MonitorIndex.
    /// </summary>
    public decimal IntervalSeconds { get; set; } = 0.7m;
    public int MonitorIndex { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int ConfirmFrames { get; set; } = 2;
    public int OcrScale { get; set; } = 4;
}

public sealed class KuzniaSettings
{
    public string Url { get; set; } = "https://kuznia.example/api/inventory";
    public string Token { get; set; } = "";
}

/// <summary>Persisted user configuration. Serialized to settings.json.</summary>
public sealed class AppSettings
{
    public decimal IntervalSeconds { get; set; } = 1.0m;
    public int MonitorIndex { get; set; }
    public OcrSettings Ocr { get; set; } = new();
    public WarehouseSettings Warehouse { get; set; } = new();
    public PartyRegionSettings PartyRegion { get; set; } = new();
    public KuzniaSettings Kuznia { get; set; } = new();
    public int PresenceGraceSeconds { get; set; } = 60;
}

public sealed class OcrSettings
{
    public int ScaleSmall { get; set; } = 5;
    public int ScaleNormal { get; set; } = 4;
    public int SmallCropHeight { get; set; } = 18;
    public int Padding { get; set; } = 12;
    public bool WhiteTextOnly { get; set; } = true;
    public int MaxChroma { get; set; } = 40;
    public int StabilityFrames { get; set; } = 3;
}
