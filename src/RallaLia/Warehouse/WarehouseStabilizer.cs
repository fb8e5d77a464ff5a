namespace RallaLia.Warehouse;

public sealed record WarehouseObservation(WarehouseItem Item, long Quantity, string Variant, string RawText);

/// <summary>
/// Accepts an OCR reading only after it repeats across frames. Tooltips animate while
/// appearing, so a single frame can yield a plausible but wrong quantity. A result counts
/// only once the same item, variant and quantity have been read in enough consecutive frames.
/// </summary>
public sealed class WarehouseStabilizer
{
    private (int ItemId, string Variant, long Quantity)? _pending;
    private int _count;

    public WarehouseObservation? Observe(WarehouseObservation? observation, int confirmFrames)
    {
        if (observation is null)
        {
            // Any frame without an observation breaks the streak.
            Reset();
            return null;
        }
        var key = (observation.Item.Id, observation.Variant, observation.Quantity);
        // The count restarts at 1 whenever item, variant or quantity changes. With confirmFrames
        // 3, the third identical reading is returned, and so is every matching reading after it.
        _count = _pending == key ? _count + 1 : 1;
        _pending = key;
        // Values below 1 are treated as 1.
        return _count >= Math.Max(1, confirmFrames) ? observation : null;
    }

    public void Reset()
    {
        _pending = null;
        _count = 0;
    }
}
