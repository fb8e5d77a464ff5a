using RallaLia.Settings;

namespace RallaLia.Warehouse;

/// <summary>
/// Decides which rejected hovers get a visible notification. A partial tooltip changes
/// on every mouse-move and showing each one would spam the user, so the same
/// observation is announced at most once per burst.
/// </summary>
public sealed class WarehouseFeedback
{
    private string? _lastRejected;
    private long? _lastRejectionMs;

    /// <summary>
    /// Returns what, if anything, the user should be told about this reading.
    /// <paramref name="elapsedMs"/> drives the rate limit so the logic stays testable.
    /// </summary>
    public WarehouseFeedbackKind Observe(WarehouseReadResult result, bool saved, bool single, long elapsedMs)
    {
        if (saved)
        {
            // Clearing the key lets the same rejection be announced again after a save. The
            // timestamp is kept.
            _lastRejected = null;
            return WarehouseFeedbackKind.Saved;
        }
        // A rejection is reported only in single mode, or when text or a tooltip was seen but not
        // recognised. An empty frame falls through and forgets the last key.
        if (result.Observation is null && (single || result.RawText.Length > 0 || result.Bounds is not null))
        {
            var key = WarehouseCatalog.Normalize(result.RawText) + "/" + result.Message;
            if (_lastRejected == key)
                return WarehouseFeedbackKind.None;
            // The key is stored even when the time check below silences it, so that same reading
            // stays silent until a different reading or a clear.
            _lastRejected = key;
            // A different rejection within 1500 ms of the last shown one is dropped. With
            // rejections at 1000 and 2200 ms, only the first is shown.
            if (_lastRejectionMs is { } last && elapsedMs - last < 1500)
                return WarehouseFeedbackKind.None;
            _lastRejectionMs = elapsedMs;
            return WarehouseFeedbackKind.Rejected;
        }
        _lastRejected = null;
        return WarehouseFeedbackKind.None;
    }

    /// <summary>Clears the burst memory when warehouse mode turns off, without creating events.</summary>
    public void Reset()
    {
        _lastRejected = null;
        _lastRejectionMs = null;
    }
}
